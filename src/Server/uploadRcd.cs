/*
 * Payload shapes that Functions serializes to JSON: one commonClass goes to uploadRcd, and a list
 * of realDataClass goes to uploadRealData. Every value except int_flowmeter is a string, so
 * numbers reach the server as text. After a successful uploadRcd, c_equipment is the key used to
 * find the PLC that receives the returned report id.
 */
namespace NorriTo.Server
{
    public class uploadRcd
    {
        public class commonClass
        {
            public string c_equipment;
            public string c_reportId;
            public string c_step;
            public string c_date;
            public string c_state;
            public string c_flow_max;
            public string c_water_max;
            public string c_oil_max;
            public string c_glue_max;
            public string c_var_pre;
        }

        /// <summary>
        /// Carries the same fields as commonClass plus current readings and the flowmeter number.
        /// </summary>
        public class realDataClass
        {
            public string c_equipment;
            public string c_reportId;
            public string c_step;
            public string c_date;
            public string c_state;
            public string c_cur_flow;
            public string c_cur_water;
            public string c_cur_oil;
            public string c_cur_glue;
            public string c_flow_max;
            public string c_water_max;
            public string c_oil_max;
            public string c_glue_max;
            public string c_var_pre;
            public int int_flowmeter;
        }
    }
}
