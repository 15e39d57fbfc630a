/*
 * Equipment record that getEquipments fills from the server's JSON list; Newtonsoft matches these
 * property names to the reply's keys.
 */
namespace NorriTo.Server
{
    public class c710
    {
        public string c710_id { get; set; }
        public int c710_int_level { get; set; }
        public string c710_id_equipment { get; set; }
        public string c710_var_equipment { get; set; }
        public string c710_id_flowmeter { get; set; }
        public string c710_var_old_plc_address { get; set; }
        public int c710_id_slave { get; set; }
        public int c710_int_flowmeter { get; set; }
        public string id_rpt03 { get; set; }
    }
}
