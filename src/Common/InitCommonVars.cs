/*
 * Static fields shared across the program: the token HttpUtil sends with each request, plus the
 * equipment, PLC, report-link and flowmeter collections.
 */
using NorriTo.Utils;
using System.Collections.Generic;
using System.Net.Sockets;
using NorriTo.Server;
using Newtonsoft.Json;

namespace NorriTo.Common
{
    class InitCommonVars
    {
        public static string token;
        public static List<c710> g_equipments;
        public static List<newPlc> g_new_Plcs;
        public static List<rel_equipment_rpt> g_rel_equipment_rpt;
        public static Dictionary<int, flowmeter> flowMeterDict;
    }
}
