/*
 * Calls the program's upload, HTTP and Modbus client methods directly, each test inside a Rig that
 * starts only the Backend or Plc program it needs, and checks both the return values and the lines
 * the Backend prints.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using NorriTo.Common;
using NorriTo.Server;
using NorriTo.Utils;
using Xunit;

namespace NorriTo.Tests
{
    /// <summary>The public calls the timer doesn't use, against the stand-ins.</summary>
    public class CallsTests
    {
        [Fact]
        public void UploadRcdStoresTheNewReportIdOnTheMachine()
        {
            using (var rig = new Rig())
            {
                rig.StartBackend();
                var plc = new newPlc { id_equipment = "E05" };
                InitCommonVars.g_new_Plcs = new List<newPlc> { plc };
                var record = new uploadRcd.commonClass { c_equipment = "E05", c_reportId = "", c_step = "1", c_state = "1" };
                Assert.True(Functions.uploadRcd(record));
                // The Backend prints a line such as "uploadRcd opened report R1 for E05", so word
                // 3 is the new id, which uploadRcd must have stored on the machine.
                string opened = rig.Backend.Lines[rig.Backend.WaitFor(l => l.EndsWith(" for E05"))].Split(' ')[3];
                Assert.Equal(opened, plc.id_rpt03);
                rig.Backend.Dispose();
                // With the Backend gone, the same upload can't connect and must answer false
                // rather than throw.
                Assert.False(Functions.uploadRcd(record));
            }
        }

        [Fact]
        public void HttpGetAnswersFromTheServiceRootWithTheHeadersOfHttpPost()
        {
            using (var rig = new Rig())
            {
                rig.StartBackend();
                // HttpGet is given the api/ prefix explicitly, while HttpPost adds it itself; the
                // two lines asserted below show that both requests reach
                // /api/Equipment/getEquipments.
                JObject answer = JObject.Parse(HttpUtil.HttpGet("api/Equipment/getEquipments"));
                Assert.Equal(16, ((JArray)answer["data"]).Count);
                HttpUtil.HttpPost("Equipment/getEquipments", "");
                // A missing X-Token header prints as empty, so both helpers may leave it out, but
                // they must send client=terminal.
                Assert.Contains("GET /api/Equipment/getEquipments X-Token= client=terminal", rig.Backend.Lines);
                Assert.Contains("POST /api/Equipment/getEquipments X-Token= client=terminal", rig.Backend.Lines);
            }
        }

        [Fact]
        public void ModbusClientReadsAndWritesRegistersAndCoils()
        {
            using (var rig = new Rig())
            {
                rig.StartPlc("127.0.0.1:5020");
                var mt = new Modbus_TCP_RTU("127.0.0.1", "5020");
                Assert.False(mt.getstate());
                Assert.True(mt.Modbus_TCP_Open());
                Assert.True(mt.getstate());
                Assert.Equal(300, mt.Modbus_Write_Single_Holding_Register(1, 10, 300));
                Assert.Equal(new[] { 300 }, mt.Modbus_Read_Holding_Register(1, 10, 1).data);
                // Index 7 is the function code that follows the 7-byte MBAP header, here 16 for a
                // multiple-register write.
                Assert.Equal(16, mt.Modbus_Write_Holding_Registers(1, 20, new ushort[] { 1, 2, 65535 })[7]);
                Assert.Equal(new[] { 1, 2, 65535 }, mt.Modbus_Read_Holding_Register(1, 20, 3).data);
                Assert.True(mt.Modbus_Write_Single_Coil(1, 3, true));
                Assert.True(mt.Modbus_Write_Single_Coil(1, 4, true));
                // The result follows the coil state echoed back rather than success, so switching
                // coil 4 off answers false.
                Assert.False(mt.Modbus_Write_Single_Coil(1, 4, false));
                // Only coil 3 is still on, so index 3 alone reads "1".
                Assert.Equal(new[] { "0", "0", "0", "1", "0" }, mt.Modbus_Read_Coils_Value(1, 0, 5));
                Assert.Equal(15, mt.Modbus_Write_Coils_Value(1, 0, new[] { true })[7]);
                Assert.Equal("1", mt.Modbus_Read_Coils_Value(1, 0, 1)[0]);
                mt.Modbus_TCP_Close();
                Assert.False(mt.getstate());
                // The device restarts: the writes that find the connection closed reconnect by themselves.
                Assert.True(mt.Modbus_TCP_Open());
                rig.Plc.Dispose();
                rig.StartPlc("127.0.0.1:5020");
                for (int i = 0; i < 2; i++)
                    try { mt.Modbus_Write_Single_Holding_Register(1, 0, 7); } catch (SocketException) { }
                Assert.Equal(7, mt.Modbus_Write_Single_Holding_Register(1, 0, 7));
                // Again: a read that finds the connection closed fails, even when its reopen works.
                rig.Plc.Dispose();
                rig.StartPlc("127.0.0.1:5020");
                // Code 1 marks this failed read, unlike the -1 returned below once the reopen
                // itself fails.
                Assert.Equal(1, mt.Modbus_Read_Holding_Register(1, 0, 1).code);
                // The device goes away: once the reopen fails the read answers -1.
                rig.Plc.Dispose();
                Assert.Equal(-1, mt.Modbus_Read_Holding_Register(1, 0, 1).code);
            }
        }

        [Fact]
        public void CoilsWrittenOverSeveralBytesReadBackInPlace()
        {
            using (var rig = new Rig())
            {
                rig.StartPlc("127.0.0.1:5020");
                var mt = new Modbus_TCP_RTU("127.0.0.1", "5020");
                mt.Modbus_TCP_Open();
                bool[] coils = new bool[16];
                // Coil 9 is bit 1 of the second data byte (9/8 = 1, 9%8 = 1), so a wrong byte or
                // bit index would show up as a misplaced "1".
                coils[0] = coils[9] = true;
                mt.Modbus_Write_Coils_Value(1, 0, coils);
                Assert.Equal(coils.Select(c => c ? "1" : "0"), mt.Modbus_Read_Coils_Value(1, 0, 16));
            }
        }
    }
}
