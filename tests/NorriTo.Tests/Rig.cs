/*
 * Starts and watches the processes the tests run against. Proc launches one process with
 * redirected input and output and keeps its stdout lines under a lock for polling. Rig starts the
 * Backend, the Plc program and a temp copy of the built NorriTo under mono, and keeps a single
 * cursor into the Backend's lines that Ticks and Next only move forward. Disposing a Rig kills the
 * processes it holds and deletes the temp folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

// The tests share ports (5000, 18080, 5020, 502): one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorriTo.Tests
{
    /// <summary>A process started as a person would, its output lines kept.</summary>
    public class Proc : IDisposable
    {
        public readonly Process P;
        readonly List<string> lines = new List<string>();

        public Proc(string file, string args, string dir)
        {
            P = new Process { StartInfo = new ProcessStartInfo(file, args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true } };
            P.StartInfo.EnvironmentVariables["TERM"] = "xterm"; // as in a person's terminal
            // OutputDataReceived runs on another thread and gives null at the end of the stream,
            // hence the null check and the lock that Lines shares.
            P.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            P.Start();
            P.BeginOutputReadLine();
        }

        /// <summary>
        /// Returns a copy, so callers can index it while new lines keep arriving.
        /// </summary>
        public string[] Lines { get { lock (lines) return lines.ToArray(); } }

        public void Send(string text)
        {
            P.StandardInput.Write(text);
            P.StandardInput.Flush();
        }

        /// <summary>The index of the first line from index from on that matches.</summary>
        public int WaitFor(Func<string, bool> match, int from = 0, int seconds = 20)
        {
            // Rescans from index from every 100 ms until the deadline; on timeout, the exception
            // lists up to the last 15 lines from there on.
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(100))
            {
                string[] now = Lines;
                for (int i = from; i < now.Length; i++)
                    if (match(now[i])) return i;
            }
            throw new TimeoutException("nothing matched; last lines:\n" + string.Join("\n", Lines.Skip(Math.Max(from, Lines.Length - 15))));
        }

        public void Dispose()
        {
            try
            {
                // pkill -P kills the direct children first, such as the mono that script starts,
                // which P.Kill alone would leave running; InvalidOperationException means P had
                // already exited.
                Process.Start("pkill", "-KILL -P " + P.Id).WaitForExit();
                P.Kill();
                P.WaitForExit();
            }
            catch (InvalidOperationException) { }
        }
    }

    /// <summary>The built program in a copy of its output folder (readDura 1), and the two stand-ins.</summary>
    public class Rig : IDisposable
    {
        /// <summary>
        /// Five levels up from tests/NorriTo.Tests/bin/&lt;configuration&gt;/net48 lies the
        /// repository root; Config is that configuration name.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        static readonly string Config = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;
        public Proc Backend, Plc, Program;
        public string Dir;
        int cursor;

        public static string Built(string project)
        {
            return Path.Combine(Root, project, "bin", Config, "net48");
        }

        public Proc StartBackend()
        {
            Backend = new Proc("mono", "Backend.exe", Built("stubs/Backend"));
            Backend.WaitFor(l => l.StartsWith("listening"));
            return Backend;
        }

        public Proc StartPlc(string devices = null)
        {
            // Range(2, 16) gives 2 to 17, so this is the shared controller plus 16 machine
            // controllers.
            devices = devices ?? "127.0.0.1:5020 " + string.Join(" ", Enumerable.Range(2, 16).Select(i => "127.0.0." + i + ":502"));
            Plc = new Proc("mono", "Plc.exe " + devices, Built("stubs/Plc"));
            Plc.WaitFor(l => l.StartsWith("listening"));
            return Plc;
        }

        public Rig Start()
        {
            StartBackend();
            StartPlc();
            StartProgram();
            Program.WaitFor(l => l.Contains("Thread End"));
            return this;
        }

        public Proc StartProgram()
        {
            Dir = Path.Combine(Path.GetTempPath(), "norrito-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            foreach (string file in Directory.GetFiles(Built("src")))
                File.Copy(file, Path.Combine(Dir, Path.GetFileName(file)));
            string config = Path.Combine(Dir, "NorriTo.exe.config");
            // Only this exact attribute text is replaced; if it is spelled otherwise, the file is
            // written back unchanged.
            File.WriteAllText(config, File.ReadAllText(config).Replace("key=\"readDura\" value=\"5\"", "key=\"readDura\" value=\"1\""));
            // script runs mono in a pseudo-terminal (-q quiet, -f flush, -e keep the exit code, -c
            // command) and sends its typescript to /dev/null.
            Program = new Proc("script", "-qfec \"mono NorriTo.exe\" /dev/null", Dir);
            return Program;
        }

        /// <summary>A standard input line of the Plc stand-in, once it is applied.</summary>
        public void Set(string line)
        {
            // Counting the lines first keeps an earlier identical set line from matching.
            int from = Plc.Lines.Length;
            Plc.Send(line + "\n");
            Plc.WaitFor(l => l == "set " + line, from);
        }

        /// <summary>Waits until n more uploads reached the service.</summary>
        public void Ticks(int n)
        {
            int from = Backend.Lines.Length;
            for (int i = 0; i < n; i++)
                from = Backend.WaitFor(l => l.StartsWith("POST /api/Equipment/uploadRealData"), from) + 1;
            cursor = Math.Max(cursor, from);
        }

        public static JObject Record(string line)
        {
            // The Backend prints each record as "uploadRealData <flag> {json}"; any other line,
            // uploadRcd ones included, gives null.
            return line.StartsWith("uploadRealData ") && line.Contains("{") ? JObject.Parse(line.Substring(line.IndexOf('{'))) : null;
        }

        /// <summary>The next record the service received, after the last one found, that matches.</summary>
        public JObject Next(string equipment, string state, string step = null, string flow = null, int meter = int.MinValue)
        {
            // A null step or flow and an int.MinValue meter match anything, and the cursor moves
            // past the match so the same record is never returned twice.
            cursor = Backend.WaitFor(l =>
            {
                JObject r = Record(l);
                return r != null && (string)r["c_equipment"] == equipment && (string)r["c_state"] == state && (step == null || (string)r["c_step"] == step)
                    && (flow == null || (string)r["c_cur_flow"] == flow) && (meter == int.MinValue || (int)r["int_flowmeter"] == meter);
            }, cursor) + 1;
            return Record(Backend.Lines[cursor - 1]);
        }

        public string Log
        {
            get
            {
                // FileShare.ReadWrite lets the log be opened while the program's logger still
                // holds it for writing.
                using (var stream = new FileStream(Path.Combine(Dir, "log", "NorriTo.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    return new StreamReader(stream).ReadToEnd();
            }
        }

        public void Dispose()
        {
            Program?.Dispose();
            Plc?.Dispose();
            Backend?.Dispose();
            if (Dir != null) Directory.Delete(Dir, true);
        }
    }
}
