using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using Xunit;

namespace NorriTo.Tests
{
    /// <summary>The built program against the service and controller stand-ins, with readDura 1.</summary>
    public class JobsTests
    {
        [Fact]
        public void StartUpConnectsEverythingAndKeepsThePresetMeter()
        {
            using (var rig = new Rig().Start())
            {
                Assert.Contains(rig.Program.Lines, l => l.Contains("√ 连接New PLC1成功 127.0.0.1"));
                Assert.Equal(16, rig.Program.Lines.Count(l => l.Contains("√ 连接Old PLC")));
                Assert.Contains("启动完成", rig.Log);
                // Meter 8 is preset on machine 16: its rise does not bind machine 1 in stage 1.
                rig.Set("127.0.0.2:502 0 1");
                rig.Next("E01", "2", "1");
                rig.Set("127.0.0.1:5020 64 3.5");
                rig.Ticks(2);
                // An int_flowmeter of 0 means no meter is bound to E01, even though meter 8 rose
                // while E01 was in step 1.
                Assert.Equal(0, (int)rig.Next("E01", "2", "1")["int_flowmeter"]);
                // Machine 16 counts on its preset meter from the meter's total at its stage start.
                rig.Set("127.0.0.17:502 0 1");
                rig.Next("E16", "1", "1");
                rig.Set("127.0.0.1:5020 64 6.0");
                // The flow is counted from the 3.5 the meter held when E16 started: 6.0 − 3.5 =
                // 2.5, on meter 8.
                rig.Next("E16", "2", "1", "2.5", 8);
            }
        }

        [Fact]
        public void PollReadsPressuresStageAndKeepsMaxima()
        {
            using (var rig = new Rig().Start())
            {
                // Machine 3: oil in registers 4-5, glue in 36-37 of the shared controller; water in 7-8 of its own.
                rig.Set("127.0.0.1:5020 4 12.5");
                rig.Set("127.0.0.1:5020 36 3.25");
                rig.Set("127.0.0.4:502 7 1.5");
                rig.Set("127.0.0.4:502 0 4");
                // Waiting for two whole uploads after the writes lets Next skip records that may
                // have been read before them.
                rig.Ticks(2);
                JObject r = rig.Next("E03", "2", "4");
                Assert.Equal(new[] { "12.5", "3.250", "1.500" }, new[] { (string)r["c_cur_oil"], (string)r["c_cur_glue"], (string)r["c_cur_water"] });
                rig.Set("127.0.0.1:5020 4 10.0");
                rig.Ticks(2);
                r = rig.Next("E03", "2", "4");
                Assert.Equal("10.0", (string)r["c_cur_oil"]);
                Assert.Equal("12.5", (string)r["c_oil_max"]);
            }
        }

        [Fact]
        public void StageRecordsBindTheRisingMeterAndFreeItAtTheEnd()
        {
            using (var rig = new Rig().Start())
            {
                rig.Set("127.0.0.1:5020 590 120.0");
                rig.Ticks(2);
                rig.Set("127.0.0.2:502 0 1");
                rig.Set("127.0.0.3:502 0 3");
                rig.Next("E01", "1", "1");
                rig.Next("E01", "2", "1", "0", 0);
                rig.Set("127.0.0.1:5020 590 120.5");
                rig.Next("E01", "2", "1", "0.5", 1);
                rig.Set("127.0.0.1:5020 590 125.5");
                // Flow is counted from 120.0, the meter's total before the step, so 120.5 gives
                // 0.5 and 125.5 gives 5.5.
                rig.Next("E01", "2", "1", "5.5", 1);
                rig.Set("127.0.0.2:502 0 2");
                // Moving register 0 to 2 ends step 1 with a state-3 record that still carries the
                // flow and its maximum.
                Assert.Equal("5.5", (string)rig.Next("E01", "3", "1", "5.5", 1)["c_flow_max"]);
                rig.Next("E01", "1", "2");
                rig.Next("E01", "2", "2");
                rig.Set("127.0.0.2:502 0 0");
                rig.Next("E01", "3", "2");
                rig.Next("E01", "0", "0");
                // Machine 2, in stage 3 all along, keeps its own records and binds no meter.
                var second = rig.Backend.Lines.Select(Rig.Record).Where(r => r != null && (string)r["c_equipment"] == "E02" && (string)r["c_state"] != "0").ToList();
                // E02's register 0 was set to 3 above, so its records are all step 3, with state 1
                // and then 2.
                Assert.Equal(new[] { "1 3", "2 3" }, second.Select(r => r["c_state"] + " " + r["c_step"]).Distinct());
                // They carry -1, not the 0 of E01's unbound step-1 records.
                Assert.All(second, r => Assert.Equal(-1, (int)r["int_flowmeter"]));
            }
        }

        [Fact]
        public void StageRulesBindOnlyAFullRiseAndResetAtTheFinish()
        {
            using (var rig = new Rig().Start())
            {
                // Meter 5 (registers 560-561): a rise under 0.0069 binds nothing, 0.01 binds it.
                rig.Set("127.0.0.1:5020 560 100.0");
                rig.Ticks(2);
                rig.Set("127.0.0.5:502 0 1");
                rig.Next("E04", "2", "1", "0", 0);
                rig.Set("127.0.0.1:5020 560 100.005");
                rig.Ticks(2);
                // A rise of 0.005 stays below the threshold, so the record shows no flow and no
                // meter.
                rig.Next("E04", "2", "1", "0", 0);
                rig.Set("127.0.0.1:5020 560 100.015");
                // The 0.010 is counted from 100.005, the reading the small rise left, not from
                // 100.0.
                rig.Next("E04", "2", "1", "0.010", 5);
                // Stage 2's maxima start again after its finish.
                rig.Set("127.0.0.1:5020 8 20.0");
                rig.Set("127.0.0.6:502 0 2");
                rig.Next("E05", "2", "2");
                rig.Set("127.0.0.1:5020 8 5.0");
                rig.Ticks(2);
                rig.Set("127.0.0.6:502 0 0");
                // The finish record still holds stage 2's maximum of 20, while the idle record
                // after it starts again from the current 5.
                Assert.Equal("20", (string)rig.Next("E05", "3", "2")["c_oil_max"]);
                Assert.Equal("5", (string)rig.Next("E05", "0")["c_oil_max"]);
            }
        }

        [Fact]
        public void AStoppedControllerIsReconnectedWithinThreeTicks()
        {
            using (var rig = new Rig().Start())
            {
                rig.Plc.Dispose();
                rig.Program.WaitFor(l => l.Contains("old PLC 1Not Connected"));
                rig.StartPlc();
                rig.Set("127.0.0.2:502 0 7");
                // A record with step 7 shows that the program is reading the restarted controller
                // again, whose registers all start at zero.
                rig.Next("E01", "1", "7");
                Assert.Contains(rig.Program.Lines, l => l.Contains("old PLC 1ReConnect Success"));
            }
        }

        [Fact]
        public void UploadStoresReportIdsAndFlagsEvery24thTick()
        {
            using (var rig = new Rig().Start())
            {
                int y = rig.Backend.WaitFor(l => l.StartsWith("uploadRealData Y"), 0, 40);
                var uploads = rig.Backend.Lines.Take(y).Where(l => l.StartsWith("POST /api/Equipment/uploadRealData")).ToList();
                // Each POST line is printed before its records, so the 24 posts before the first Y
                // record include the flagged upload itself: the flag comes on the 24th.
                Assert.Equal(24, uploads.Count);
                Assert.DoesNotContain(rig.Backend.Lines.Take(y), l => l.StartsWith("uploadRealData Y"));
                string opened = rig.Backend.Lines.First(l => l.EndsWith(" for E01")).Split(' ')[3];
                // E01's first record carries no report id, and the next one carries the id the
                // Backend opened for it.
                Assert.Equal("", (string)rig.Next("E01", "0")["c_reportId"]);
                Assert.Equal(opened, (string)rig.Next("E01", "0")["c_reportId"]);
            }
        }

        [Fact]
        public void LivePushSendsTheMachineListEveryTick()
        {
            using (var rig = new Rig().Start())
            using (var client = new WebSocket("ws://127.0.0.1:5000/"))
            {
                var messages = new List<string>();
                client.OnMessage += (s, e) => { lock (messages) messages.Add(e.Data); };
                rig.Set("127.0.0.1:5020 2 7.5");
                client.Connect();
                // Waits up to 10 s, in steps of 100 ms, for two pushes, then reads the latest one.
                for (int i = 0; i < 100 && messages.Count < 2; i++) Thread.Sleep(100);
                JObject last;
                lock (messages) last = JObject.Parse(messages.Last());
                Assert.Equal("new", (string)last["type"]);
                Assert.Equal(16, ((JArray)last["data"]).Count);
                // Oil registers run two per machine, with E03 at 4 and E05 at 8, so register 2
                // belongs to E02, which is at index 1 of data.
                Assert.Equal("7.5", (string)last["data"][1]["oil_press"]);
            }
        }

        [Fact]
        public void WebSocketSessionEventsAreLogged()
        {
            using (var rig = new Rig().Start())
            {
                using (var client = new WebSocket("ws://127.0.0.1:5000/"))
                {
                    client.Connect();
                    client.Send("hello");
                    Thread.Sleep(500);
                }
                Thread.Sleep(500);
                Assert.Contains("new connect  ", rig.Log);
                Assert.Contains("receive data:hello", rig.Log);
                Assert.Contains("close connect  ", rig.Log);
            }
        }

        [Fact]
        public void ConsoleKeysClearConfirmAndQuit()
        {
            using (var rig = new Rig().Start())
            {
                var program = rig.Program;
                program.Send("x");
                Thread.Sleep(300);
                program.Send("C");
                program.WaitFor(l => l.Contains("\u001b[H\u001b[2J") || l.Contains("\u001b[2J"));
                program.Send("\u0003");
                Thread.Sleep(300);
                program.Send("a");
                int ask = program.WaitFor(l => l.Contains("是否确定退出? (y/n)"));
                program.Send("n");
                // Starting the search from the prompt's index means the cancel message counts only
                // if it comes after the prompt.
                program.WaitFor(l => l.Contains("取消退出。"), ask);
                program.Send("\u0003");
                Thread.Sleep(300);
                program.Send("a");
                // Searching from ask + 1 means the second prompt must be a new line, not the first
                // prompt again.
                program.WaitFor(l => l.Contains("是否确定退出? (y/n)"), ask + 1);
                program.Send("y");
                Assert.True(program.P.WaitForExit(10000));
            }
        }

        [Fact]
        public void ExclamationMarkEndsTheProgram()
        {
            using (var rig = new Rig().Start())
            {
                rig.Program.Send("!");
                Assert.True(rig.Program.P.WaitForExit(10000));
            }
        }
    }
}
