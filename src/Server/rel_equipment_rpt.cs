/*
 * Link from equipment to report; uploadRealData copies id_report into the matching PLC.
 */
namespace NorriTo.Server
{
    public class rel_equipment_rpt
    {
        public string id_equipment;
        public string id_report;
    }
}
