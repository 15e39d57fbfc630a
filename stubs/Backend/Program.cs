// Stand-in for the central web service that the program talks to (not to be had here).
// HttpListener on the address given as the first argument (default 127.0.0.1:18080), routed by
// path whatever the method: Equipment/getEquipments answers the rows of equipments.json;
// uploadRealData and uploadRcd print each record they receive on a line, open a report for a
// record without c_reportId, and answer the report ids.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Backend
{
    class Program
    {
        static int lastReport = 0;

        static void Main(string[] args)
        {
            string address = args.Length > 0 ? args[0] : "127.0.0.1:18080";
            string equipments = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "equipments.json"));
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://" + address + "/");
            listener.Start();
            Console.WriteLine("listening on " + address);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string path = context.Request.Url.AbsolutePath;
                string body;
                using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                Console.WriteLine(context.Request.HttpMethod + " " + path + " X-Token=" + context.Request.Headers["X-Token"] + " client=" + context.Request.Headers["client"]);
                object answer;
                if (path.EndsWith("Equipment/getEquipments"))
                    answer = Result(0, JArray.Parse(equipments));
                else if (path.EndsWith("Equipment/uploadRealData"))
                    answer = Upload("uploadRealData", body, false);
                else if (path.EndsWith("Equipment/uploadRcd"))
                    answer = Upload("uploadRcd", body, true);
                else
                    answer = Result(1, null);
                byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
                context.Response.ContentType = "application/json;charset=utf-8";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        static object Result(int result, object data)
        {
            return new { var_result = result == 0 ? "00" : "01", int_result = result, data = data };
        }

        /// <summary>
        /// The form body is split at "&amp;" into fields, and "&lt;!---&gt;" turns back into "&amp;" (no URL decoding).
        /// </summary>
        static object Upload(string kind, string body, bool single)
        {
            Dictionary<string, string> fields = new Dictionary<string, string>();
            foreach (string field in body.Split('&'))
            {
                int eq = field.IndexOf('=');
                if (eq > 0) fields[field.Substring(0, eq)] = field.Substring(eq + 1).Replace("<!--->", "&");
            }
            JArray records;
            try
            {
                JToken datas = JToken.Parse(fields["datas"]);
                records = single ? new JArray(datas) : (JArray)datas;
            }
            catch (Exception ex)
            {
                Console.WriteLine(kind + " malformed datas: " + ex.Message);
                return Result(1, null);
            }
            string flag;
            fields.TryGetValue("flag_rcd", out flag);
            List<object> ids = new List<object>();
            Dictionary<string, string> opened = new Dictionary<string, string>();
            string id = null;
            foreach (JObject record in records)
            {
                Console.WriteLine(kind + " " + (flag ?? "-") + " " + record.ToString(Formatting.None));
                string equipment = (string)record["c_equipment"];
                id = (string)record["c_reportId"];
                if (string.IsNullOrEmpty(id) && !opened.TryGetValue(equipment, out id))
                {
                    id = "R" + (++lastReport);
                    Console.WriteLine(kind + " opened report " + id + " for " + equipment);
                }
                if (!opened.ContainsKey(equipment))
                {
                    opened[equipment] = id;
                    ids.Add(new { id_equipment = equipment, id_report = id });
                }
            }
            return Result(0, single ? (object)id : ids);
        }
    }
}
