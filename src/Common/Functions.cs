/*
 * Talks to the server through HttpUtil.HttpPost: it fetches the equipment list and uploads either
 * one record or a batch of real-time readings, and each reply is read as a RetResult whose
 * int_result of 0 marks success. After a successful upload, the report id from the server is
 * written into id_rpt03 of the InitCommonVars.g_new_Plcs entry whose id_equipment matches, so that
 * list must be set before any upload. Errors are caught and logged, including a failed post whose
 * empty reply cannot be read as a RetResult, and the method then returns an empty list or false.
 */
using NorriTo.Server;
using NorriTo.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorriTo.Common
{
    public class Functions
    {
        public static List<c710> getEquipments()
        {
            // Starts empty, so an error or a nonzero int_result returns an empty list rather than
            // null.
            List<c710> res = new List<c710>();
            try
            {
                var ret = HttpUtil.HttpPost("Equipment/getEquipments", "");
                //{"var_result":"00","int_result":0,"data":[]}
                RetResult o = JsonConvert.DeserializeObject<RetResult>(ret);
                if (o.int_result == 0)
                {
                    // data was parsed as an untyped JSON object, so it is turned back into JSON
                    // text and parsed again as the typed list.
                    res = JsonConvert.DeserializeObject<List<c710>>(Convert.ToString(o.data));
                }
            }
            catch (Exception ex)
            {
                Log.WriteLog("F.getEquipments", ex.Message);
            }
            return res;
        }

        public static bool uploadRcd(uploadRcd.commonClass data)
        {
            bool ret = false;
            try
            {
                var tempDatas = JsonConvert.SerializeObject(data);
                // Every & in the JSON becomes the literal marker <!--->, because a bare & would
                // split the form-encoded body into separate fields.
                var tempDatas2 = tempDatas.Replace("&", "<!--->");
                var body = string.Format("datas={0}", tempDatas2);
                Console.WriteLine(body);
                var res = HttpUtil.HttpPost("Equipment/uploadRcd", body);
                RetResult o = JsonConvert.DeserializeObject<RetResult>(res);
                //更新记录唯一键
                if (o.int_result == 0)
                {
                    // Expects data to be a JSON string; any other shape fails this cast, lands in
                    // the catch and returns false.
                    var reportId = (string)o.data;
                    // If no PLC matches, nothing is updated but the upload still counts as a
                    // success.
                    var plc = InitCommonVars.g_new_Plcs.Where(a => a.id_equipment == data.c_equipment).FirstOrDefault();
                    if (plc != null)
                    {
                        plc.id_rpt03 = reportId;
                    }
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                Log.WriteLog("F.uploadRcd", ex.Message);
            }
            return ret;
        }

        public static bool uploadRealData(List<uploadRcd.realDataClass> rdcList,bool flag_rcd)
        {
            bool ret = false;
            try
            {
                var tempDatas = JsonConvert.SerializeObject(rdcList);
                var tempDatas2 = tempDatas.Replace("&", "<!--->");
                // flag_rcd travels as Y or N next to the same escaped JSON that uploadRcd sends.
                var body = string.Format("datas={0}&flag_rcd={1}", tempDatas2,flag_rcd?"Y":"N");
                Console.WriteLine(body);
                var res = HttpUtil.HttpPost("Equipment/uploadRealData", body);
                RetResult o = JsonConvert.DeserializeObject<RetResult>(res);
                //更新记录唯一键
                if (o.int_result == 0)
                {
                    // Round-trips data through JSON into typed report links; each link updates at
                    // most the first PLC with that equipment id.
                    List<rel_equipment_rpt> erptList = JsonConvert.DeserializeObject<List<rel_equipment_rpt>>(JsonConvert.SerializeObject(o.data));
                    foreach (var rer in erptList)
                    {
                        var plc = InitCommonVars.g_new_Plcs.Where(a => a.id_equipment == rer.id_equipment).FirstOrDefault();
                        if (plc != null)
                        {
                            plc.id_rpt03 = rer.id_report;
                        }
                    }
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                Log.WriteLog("F.uploadRcd", ex.Message);
            }
            return ret;
        }
    }
}
