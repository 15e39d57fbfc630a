/*
 * Runs a console service that polls Modbus TCP controllers on a timer, tracks each device's
 * numbered stage, and reports readings both to WebSocket clients and to a backend upload call.
 * Main refuses to start a second instance, seeds eight flow meter slots, loads the equipment list
 * and builds one newPlc entry per device in InitCommonVars.g_new_Plcs. It then opens one
 * connection per device plus one shared controller through initServiceConnect, starts the timer
 * and the WebSocket server, and waits on the keyboard. Each dotime tick first calls dealNewPlc to
 * refresh oil and glue pressures and meter totals from the shared controller. It then reads every
 * device's own controller for water pressure and stage, builds start, running and end records,
 * broadcasts the whole device list as JSON, uploads the records and finally promotes the per-stage
 * flags. The device list, the meter dictionary and the connection array share one index scheme,
 * and an Interlocked flag keeps ticks from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using NorriTo.Common;
using NorriTo.Server;
using NorriTo.Utils;
using log4net.Config;
using MsgConvert;
using Newtonsoft.Json;
using SuperSocket.SocketBase.Config;
using SuperWebSocket;

namespace NorriTo
{
    /// <summary>
    /// Every member is static and shared by the main thread, the timer callback on a thread-pool
    /// thread, the console control handler and the WebSocket event handlers.
    /// </summary>
    class Program
    {
        #region 变量定义
        /// <summary>
        /// 配置参数变量
        /// </summary>
        private static string newPlcAddress1 = ConfigurationManager.AppSettings["newPlcAddress1"];
        /// <summary>
        /// Whole seconds between timer ticks, used for both the first delay and the period; when
        /// the setting is absent or empty the timer falls back to 5 seconds.
        /// </summary>
        private static string readDura = ConfigurationManager.AppSettings["readDura"];

        /// <summary>
        /// Sends the JSON snapshots to clients; its event handlers are attached in Main before
        /// Setup and Start are called.
        /// </summary>
        private static WebSocketServer server = new WebSocketServer();

        /// <summary>
        /// Written by ConsoleCtrlCheck on the thread Windows uses for console control events and
        /// read by the key loop in Main, hence volatile. Setting it does not stop anything by
        /// itself; it only makes the loop ask for confirmation after the next key press.
        /// </summary>
        private static volatile bool _closing = false;
        /// <summary>
        /// Re-entry guard for dotime: 0 means no tick is running and 1 means one is. It is swapped
        /// with Interlocked.Exchange so two overlapping timer callbacks cannot both claim it.
        /// </summary>
        private static int _lock = 0;
        /// <summary>
        /// Connection to the single shared controller that dealNewPlc reads; initServiceConnect
        /// creates it from newPlcAddress1 and leaves it unset when that setting contains no colon.
        /// </summary>
        private static Modbus_TCP_RTU mt_new1;
        /// <summary>
        /// Held in a static field so the timer stays referenced, and keeps firing, for the life of
        /// the process.
        /// </summary>
        private static System.Threading.Timer timer;

        /// <summary>
        /// One connection per device, indexed like InitCommonVars.g_new_Plcs, so slot i always
        /// talks to the address of device i; the array has room for 16 devices.
        /// </summary>
        private static Modbus_TCP_RTU[] mt_oldPlc_list = new Modbus_TCP_RTU[16];
        /// <summary>
        /// Connection state of mt_new1; it is set by the open in initServiceConnect or a later
        /// reopen, and cleared by dealNewPlc when a read fails.
        /// </summary>
        private static bool nPlc1_conn = false;
        /// <summary>
        /// Counts dealNewPlc calls made while mt_new1 is down; reaching 3 triggers a reopen attempt
        /// and resets it to 0, so a dropped link is retried on every third tick.
        /// </summary>
        private static int nPlc1_err_time = 0;
        /// <summary>
        /// Starts at 0 and climbs to 50 over the first fifty ticks; the fifty-first tick sees 50,
        /// clears the console and restarts the count, so the screen is cleared once every 50 ticks
        /// from then on.
        /// </summary>
        private static int exe_times = 0;  //用于清理控制台户
        private static int rcd_times = 0;  //最后上报时，发送的标识，暂定24次
        #endregion 变量定义
        #region Win32
        /// <summary>
        /// Console control codes as Windows passes them to the registered handler; ConsoleCtrlCheck
        /// treats every listed code except CTRL_BREAK_EVENT as an exit request.
        /// </summary>
        private enum CtrlType
        {
            CTRL_C_EVENT = 0,
            CTRL_BREAK_EVENT = 1,
            CTRL_CLOSE_EVENT = 2,
            CTRL_LOGOFF_EVENT = 5,
            CTRL_SHUTDOWN_EVENT = 6
        }
        /// <summary>
        /// Callback shape that the native SetConsoleCtrlHandler expects: it receives the event code
        /// and returns true when it has handled the event.
        /// </summary>
        private delegate bool HandlerRoutine(CtrlType CtrlType);
        // Held here so the delegate handed to native code is not collected while it is registered.
        private static HandlerRoutine ctrlHandler = ConsoleCtrlCheck;

        /// <summary>
        /// With the second argument true this adds the handler to the process's chain; Windows then
        /// calls it for console events, and a true return keeps later handlers, including the
        /// default one that ends the process, from running.
        /// </summary>
        [DllImport("Kernel32")]
        private static extern bool SetConsoleCtrlHandler(HandlerRoutine Handler, bool Add);
        #endregion Win32

        /// <summary>
        /// Startup order matters: meters must exist before equipment rows mark them occupied,
        /// g_new_Plcs must be filled before initServiceConnect creates a connection for each entry,
        /// and the timer is created only after those connections exist because dotime and
        /// dealNewPlc use them. Returning from Main at any point, including the early returns for a
        /// second instance or an empty equipment list, ends startup there.
        /// </summary>
        static void Main(string[] args)
        {
            // Registered first so that a Ctrl+C during startup already sets _closing instead of
            // ending the process; the flag is only acted on once the key loop below is running.
            SetConsoleCtrlHandler(ctrlHandler, true);

            Process currentProcess = Process.GetCurrentProcess();
            // Under the Visual Studio hosting process the name carries a .vshost suffix; removing
            // it lets a debug run and a normal run find each other under the same name.
            var scriptName = currentProcess.ProcessName.Replace(".vshost", string.Empty);
            Process[] processes = Process.GetProcessesByName(scriptName);
            // The current process is always in this list, so more than one entry means another
            // copy with the same name may be running; finding any other Id prints the warning and
            // ends this instance before anything is opened.
            if (processes.Length > 1)
            {
                foreach (Process process in processes)
                {
                    if (process.Id != currentProcess.Id)
                    {
                        Console.WriteLine("请勿重复打开");
                        return;
                    }
                }
            }

            #region 初始化全局变量
            // Eight meter slots keyed 1 to 8, each starting with zero totals and marked free;
            // dealNewPlc refreshes their totals every tick and dotime binds free ones to devices
            // in stage 1.
            InitCommonVars.flowMeterDict = new Dictionary<int, flowmeter>();
            for (int meterNum = 1; meterNum <= 8; meterNum++)
            {
                flowmeter fm = new flowmeter();
                fm.lastFlow = 0;
                fm.curFlow = 0;
                fm.occupied = false;
                InitCommonVars.flowMeterDict.Add(meterNum, fm);
            }
            #endregion

            #region 初始化日志
            var exeFile = System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase;
            exeFile = System.IO.Path.GetDirectoryName(exeFile);
            // CodeBase is a file URI, so the directory string still begins with the file: scheme
            // followed by backslashes; Substring(5) removes the scheme and TrimStart removes the
            // leading backslash, leaving a plain local path to the config file.
            var logConfig = System.IO.Path.Combine(exeFile, "log4net.Config").Substring(5).TrimStart('\\');
            // Logging is configured only when this file sits next to the executable; otherwise no
            // log4net configuration is applied here.
            if (System.IO.File.Exists(logConfig))
            {
                XmlConfigurator.Configure(new System.IO.FileInfo(logConfig));
            }
            #endregion

            #region 获取数据库数据 PLC连接参数
            // A null or empty equipment list is logged and Main returns, so nothing is polled or
            // served unless at least one device row arrives.
            List<c710> equipments = Functions.getEquipments();
            if (equipments == null || equipments.Count == 0)
            {
                Log.WriteLog("getEquipments", "后台通讯失败!");
                return;
            }

            InitCommonVars.g_equipments = equipments;
            List<newPlc> tempPlcs = new List<newPlc>();
            int plcNum = 0;
            foreach (var t in equipments)
            {
                newPlc np = new newPlc();
                np.id_equipment = t.c710_id;
                np.oldPlcAddr = t.c710_var_old_plc_address;
                np.id_slave = t.c710_id_slave;
                // equipNum is the row's position in the list, the same index later used for
                // g_new_Plcs, mt_oldPlc_list and the printed device label minus one.
                np.equipNum = plcNum;
                np.id_rpt03 = t.id_rpt03;
                np.flowMeter = t.c710_int_flowmeter;
                // A positive meter number assigned by the backend reserves that slot so dotime's
                // automatic binding never gives it to another device; the value is used as a
                // dictionary key, so when positive it has to be one of 1 to 8.
                if (np.flowMeter > 0) { InitCommonVars.flowMeterDict[np.flowMeter].occupied = true; }
                tempPlcs.Add(np);
                plcNum++;
            }
            InitCommonVars.g_new_Plcs = tempPlcs;
            #endregion

            #region websocket socket2.0
            // Attached before Start so the very first connection, message and close are already
            // logged.
            server.NewSessionConnected += server_NewSessionConnected;
            server.NewMessageReceived += server_NewMessageReceived;
            server.SessionClosed += server_SessionClosed;

            // Opens the shared controller and every device controller; it must run after
            // g_new_Plcs is filled and before the timer exists, because each tick dereferences the
            // connections it creates.
            initServiceConnect();

            // Example: readDura "10" gives a first tick after 10000 ms and then one every 10000
            // ms, while an empty setting gives 5000 ms for both; the setting has to parse as an
            // integer.
            if (string.IsNullOrEmpty(readDura))
                timer = new System.Threading.Timer(dotime, null, 5000, 5000);
            else
                timer = new System.Threading.Timer(dotime, null, Int32.Parse(readDura) * 1000, Int32.Parse(readDura) * 1000);
            try
            {
                Log.WriteLog("开始启动");
                Console.WriteLine("启动中，软件版本号：V1.0");
                ServerConfig Config = new ServerConfig()
                {
                    Name = "SSServer",
                    ServerTypeName = "SServer",
                    IdleSessionTimeOut = 600, // connects will be auto droped if no transaction over 10 min
                    Port = 5000,
                    MaxConnectionNumber = 100000
                };
                // Setup applies the port, idle timeout and connection limit before Start begins
                // listening; an exception from either lands in the catch below, after which Main
                // returns.
                server.Setup(Config);
                server.Start();
                Log.WriteLog("启动完成");
                // The first key is read outside the loop, so pressing ! first ends Main at once.
                // Inside the loop the next key is read at the top and the rest of the body still
                // runs before the ! test, so an ! typed later is followed by one timestamp and a
                // one-second pause.
                ConsoleKeyInfo key = Console.ReadKey(true);
                while (key.KeyChar != '!')
                {
                    key = Console.ReadKey(true);
                    // Only an upper-case C clears the screen, since KeyChar is compared directly
                    // with no case folding.
                    if (key.KeyChar == 'C') Console.Clear();
                    // _closing is checked only after a key arrives, so after a Ctrl+C the program
                    // keeps running until the user presses something, then asks y/n; Y returns
                    // from Main, and any other key clears the flag and carries on.
                    if (_closing)
                    {
                        Console.WriteLine("是否确定退出? (y/n)");
                        ConsoleKey exitCheck = Console.ReadKey(true).Key;
                        if (exitCheck == ConsoleKey.Y)
                        {
                            Console.WriteLine("正在退出...");
                            return;
                        }
                        else
                        {
                            Console.WriteLine("取消退出。");
                            _closing = false;
                        }
                    }
                    Console.WriteLine(DateTime.Now);
                    // The pause follows every handled key, so keys typed during it are picked up
                    // by the next ReadKey call rather than lost.
                    Thread.Sleep(1000);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from server setup, start or the key loop are logged here, after which
                // Main returns.
                Log.WriteLog("启动失败", ex);
            }
            #endregion
        }
        /// <summary>
        /// Sets _closing and returns true for Ctrl+C, close, logoff and shutdown, which tells
        /// Windows the event was handled; CTRL_BREAK_EVENT and any other code return false and pass
        /// on to the next handler in the chain.
        /// </summary>
        static bool ConsoleCtrlCheck(CtrlType ctrlType)
        {
            switch (ctrlType)
            {
                case CtrlType.CTRL_C_EVENT:
                case CtrlType.CTRL_CLOSE_EVENT:
                case CtrlType.CTRL_LOGOFF_EVENT:
                case CtrlType.CTRL_SHUTDOWN_EVENT:
                    _closing = true;
                    return true;
            }
            return false;
        }
        #region Websocket2.0 初始化
        /// <summary>
        /// 一个前端连接进来
        /// </summary>
        /// <param name="session"></param>
        private static void server_NewSessionConnected(WebSocketSession session)
        {
            // New sessions are only printed and logged; a client receives nothing until the next
            // tick broadcasts the device list.
            Console.WriteLine("new connect  " + session.SessionID);
            Log.WriteLog("new connect  " + session.SessionID);
        }
        /// <summary>
        /// 发送信息
        /// </summary>
        /// <param name="value"></param>
        private static void sendMsg(string value)
        {
            // Sends the same text to every open session; each send has its own try, so one failing
            // session only prints its error and the remaining sessions still receive the message.
            foreach (var session in server.GetAllSessions())
            {
                try
                {
                    session.Send(value);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
        }
        /// <summary>
        /// 收到websocket 数据
        /// </summary>
        /// <param name="session"></param>
        /// <param name="value"></param>
        private static void server_NewMessageReceived(WebSocketSession session, string value)
        {
            // Incoming client messages are printed and logged only; they never change device state
            // or trigger a send.
            Console.WriteLine(value);
            Log.WriteLog("receive data:" + value);
        }

        /// <summary>
        /// 断开连接事件
        /// </summary>
        /// <param name="session"></param>
        /// <param name="value"></param>
        private static void server_SessionClosed(WebSocketSession session, SuperSocket.SocketBase.CloseReason value)
        {
            // The close reason from SuperSocket is written as the second log argument alongside
            // the session id.
            Log.WriteLog("close connect  " + session.SessionID, value.ToString());
        }
        #endregion

        #region 定时器
        /// <summary>
        /// Timer callback, run on a thread-pool thread every readDura seconds. A tick builds a
        /// fresh record list stamped with one shared time string, refreshes the shared controller,
        /// walks every device, then broadcasts, uploads and promotes stage flags in that order. A
        /// failed device is skipped; an exception during the walk ends the walk, but the broadcast
        /// and upload still run with whatever records were gathered.
        /// </summary>
        private static void dotime(object o)
        {
            // Exchange writes 1 and returns the previous value; getting 1 back means an earlier
            // tick still holds the guard, so this tick prints a notice and returns without
            // touching any state. The body always returns, so the loop acts as a single test.
            while (Interlocked.Exchange(ref _lock, 1) == 1) //1是表示要设定的值，_lock是地址  
            {
                Console.WriteLine("Thread Executing...");
                return;
            }
            Console.WriteLine("Thread Begin");
            if (exe_times >= 50) { Console.Clear(); exe_times = 0; }
            exe_times++;
            //a. 拼接要上传的控制台数据
            List<uploadRcd.realDataClass> rdc = new List<uploadRcd.realDataClass>();

            //保持数据刷新时间一致
            string date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            try
            {
                // Two-register scratch buffer reused for every float decoded in the loop; both
                // slots are overwritten before each decode.
                ushort[] buffer = new ushort[2];
                float temp_floatValue = 0;
                int cur_state = -1;
                // Runs before the device loop so the oil and glue pressures, meter totals and
                // per-tick meter changes used below all come from this tick; its own failures are
                // caught inside it and leave the previous values in place.
                dealNewPlc();
                Console.WriteLine("dealNewPlc Success");
                // Index i ties together g_new_Plcs[i], mt_oldPlc_list[i] and the 1-based label
                // printed to the console and sent as c_var_pre.
                for (int i = 0; i < InitCommonVars.g_new_Plcs.Count; i++)
                {
                    Console.WriteLine("PLC" + (i + 1).ToString() + "=========");
                    #region 大循环 处理单个设备
                    #region plc没连接
                    // A disconnected device is skipped unless this is the third tick since the
                    // last reconnect attempt: errTime counts 1, 2, 3, and on 3 a reopen is tried
                    // and the counter reset to 0 whatever the outcome. When the reopen succeeds
                    // the device is read in this same tick.
                    if (!InitCommonVars.g_new_Plcs[i].connected)
                    {
                        Console.WriteLine("old PLC " + (i + 1).ToString() + "Not Connected");
                        bool reConRet = false ;
                        if ((++InitCommonVars.g_new_Plcs[i].errTime) >= 3)
                        {
                            Console.WriteLine("old PLC " + (i + 1).ToString() + "Try Connect");
                            //重新连接PLC
                            if (mt_oldPlc_list[i].Modbus_TCP_ReOpen())
                            {
                                InitCommonVars.g_new_Plcs[i].connected = true;
                                reConRet = true;
                                Console.WriteLine("old PLC " + (i + 1).ToString() + "ReConnect Success");
                            }
                            else
                            {
                                Console.WriteLine("old PLC " + (i + 1).ToString() + "ReConnect Fail");
                            }
                            InitCommonVars.g_new_Plcs[i].errTime = 0;
                        }
                        if (!reConRet)
                        {
                            continue;
                        }
                    }
                    #endregion plc没连接
                    // Reads 10 holding registers from address 0 of the device's slave id; register
                    // 0 holds the stage number and registers 7 and 8 hold the water pressure
                    // float.
                    ModbusServer.ModBus_03_ret plcGetRet = mt_oldPlc_list[i].Modbus_Read_Holding_Register(InitCommonVars.g_new_Plcs[i].id_slave, 0, 10);
                    // A non-zero code or a short reply sets the device to stage -1, marks it
                    // disconnected and skips it. last_state is left as it was, so no end record is
                    // emitted and the next good read is compared with the stage from before the
                    // failure.
                    if (plcGetRet.code != 0 || plcGetRet.data.Length < 10)
                    {
                        InitCommonVars.g_new_Plcs[i].state = -1;
                        InitCommonVars.g_new_Plcs[i].connected = false;
                        Console.WriteLine("old PLC " + (i + 1).ToString() + "Read Fail");
                        continue;
                    }

                    Console.WriteLine("old PLC " + (i + 1).ToString() + "Read Success");
                    int[] oldPlc_Registers = plcGetRet.data;
                    #region 获取各种数据
                    //获取压力
                    buffer[0] = (ushort)oldPlc_Registers[8];
                    buffer[1] = (ushort)oldPlc_Registers[7];
                    // The higher-addressed register goes into buffer[0]; every float decoded here
                    // uses that same word order and the same false flag.
                    temp_floatValue = MesConvert.getFloat(buffer, 0, false);
                    cur_state = oldPlc_Registers[0];

                    // Formatted with three decimals for display and upload, while the maximum
                    // below is kept as a decimal so Math.Max compares numbers rather than strings.
                    InitCommonVars.g_new_Plcs[i].water_press = temp_floatValue.ToString("F3");

                    // Running maximum across ticks; it is reset to -100 only when stage 2 ends, so
                    // any later reading above -100 replaces it.
                    InitCommonVars.g_new_Plcs[i].c_max_water = Math.Max(Convert.ToDecimal(temp_floatValue), InitCommonVars.g_new_Plcs[i].c_max_water);

                    // state gets the fresh stage for the broadcast, while last_state keeps the
                    // previous tick's stage until the change branch updates it.
                    InitCommonVars.g_new_Plcs[i].state = cur_state;

                    #endregion 获取各种数据

                    #region 对比状态变化，生成控制台数据
                    // An unchanged stage is reported again this tick; a changed stage closes the
                    // old stage and opens the new one.
                    if (InitCommonVars.g_new_Plcs[i].last_state == cur_state)
                    {
                        #region 没变化，略过
                        try
                        {
                            #region 实时

                            if (cur_state > 0)
                            {
                                uploadRcd.realDataClass rdc_temp = new uploadRcd.realDataClass();

                                #region 流速
                                // Flow is tracked only in stage 1; in this branch last_state
                                // equals cur_state, so this means the device was in stage 1 last
                                // tick and still is.
                                if (InitCommonVars.g_new_Plcs[i].last_state == 1)
                                {
                                    #region 如果没有绑定流量计，则寻找未绑定的流量计绑定
                                    // With no meter bound, the first free meter whose total rose
                                    // by at least 0.0069 since the previous read is bound to this
                                    // device, and flow_start takes that meter's previous total so
                                    // the triggering rise is counted. Example: lastFlow 12.30 and
                                    // curFlow 12.31 give a rise of 0.01, so the meter is bound and
                                    // flow_start becomes 12.30.
                                    if (InitCommonVars.g_new_Plcs[i].flowMeter < 1)
                                    {
                                        // Meters marked occupied are excluded, so a meter reserved
                                        // by the backend or already bound to another device is
                                        // never taken.
                                        foreach (var tf in InitCommonVars.flowMeterDict.Where(a => !a.Value.occupied))
                                        {
                                            if (tf.Value.curFlow - tf.Value.lastFlow >= 0.0069M)
                                            {
                                                tf.Value.occupied = true;
                                                InitCommonVars.g_new_Plcs[i].flowMeter = tf.Key;
                                                InitCommonVars.g_new_Plcs[i].flow_start = tf.Value.lastFlow;
                                                Log.WriteLog("flow_bind_PLC" + ((i+1).ToString()), (tf.Key.ToString() + " | " + tf.Value.lastFlow.ToString() +" | "+tf.Value.curFlow.ToString()));
                                                break;
                                            }
                                        }
                                    }
                                    #endregion
                                    // tempflows carries the meter's raw total only for the log
                                    // line below; it stays "0" when no meter is bound.
                                    string tempflows = "0";
                                    if (InitCommonVars.g_new_Plcs[i].flowMeter > 0)
                                    {
                                        flowmeter fm = InitCommonVars.flowMeterDict[InitCommonVars.g_new_Plcs[i].flowMeter];
                                        // Flow for this stage is the meter total minus the total
                                        // at binding or at stage start; a zero or negative
                                        // difference is reported as "0". Example: flow_start 12.30
                                        // and curFlow 15.05 give 2.75.
                                        decimal curFlows = fm.curFlow - InitCommonVars.g_new_Plcs[i].flow_start;
                                        tempflows = fm.curFlow.ToString();
                                        // The device's flow string feeds the broadcast, while the
                                        // record field below feeds the upload; both get the same
                                        // text.
                                        InitCommonVars.g_new_Plcs[i].flow = curFlows > 0 ? curFlows.ToString() : "0";
                                        rdc_temp.c_cur_flow = curFlows > 0 ? curFlows.ToString() : "0";
                                    }
                                    else
                                    {
                                        InitCommonVars.g_new_Plcs[i].flow = "0";
                                        rdc_temp.c_cur_flow = "0";
                                    }
                                    // The record names the bound meter, or carries whatever
                                    // non-positive value flowMeter holds when nothing is bound.
                                    rdc_temp.int_flowmeter = InitCommonVars.g_new_Plcs[i].flowMeter;
                                    Log.WriteLog("flow_doing_PLC" + ((i+1).ToString()), InitCommonVars.g_new_Plcs[i].flow_start.ToString() +" | "+tempflows +" | " + InitCommonVars.g_new_Plcs[i].flow);
                                }
                                else
                                {
                                    // Stages other than 1 report zero flow and -1 as the meter
                                    // number, even while a backend-assigned meter is still bound
                                    // to the device.
                                    rdc_temp.c_cur_flow = "0";
                                    rdc_temp.int_flowmeter = -1;
                                }
                                #endregion
                                rdc_temp.c_equipment = InitCommonVars.g_new_Plcs[i].id_equipment;
                                rdc_temp.c_reportId = InitCommonVars.g_new_Plcs[i].id_rpt03;
                                rdc_temp.c_step = cur_state.ToString();
                                rdc_temp.c_date = date;
                                // Code 2 marks a running stage; the other codes built in this
                                // method are 0 for idle, 1 for a stage start and 3 for a stage
                                // end.
                                rdc_temp.c_state = "2";
                                rdc_temp.c_cur_water = InitCommonVars.g_new_Plcs[i].water_press;
                                rdc_temp.c_cur_oil = InitCommonVars.g_new_Plcs[i].oil_press;
                                rdc_temp.c_cur_glue = InitCommonVars.g_new_Plcs[i].glue_press;
                                #region 最大值
                                // c_flow_max is "0" in running and start records; only the end
                                // record of stage 1 carries the final flow there.
                                rdc_temp.c_flow_max = "0";
                                rdc_temp.c_water_max = InitCommonVars.g_new_Plcs[i].c_max_water.ToString();
                                rdc_temp.c_oil_max = InitCommonVars.g_new_Plcs[i].c_max_oil.ToString();
                                rdc_temp.c_glue_max = InitCommonVars.g_new_Plcs[i].c_max_glue.ToString();
                                #endregion 最大值
                                // c_var_pre is the 1-based device position, not the equipment id
                                // sent in c_equipment.
                                rdc_temp.c_var_pre = (i + 1).ToString();
                                rdc.Add(rdc_temp);
                            }
                            else
                            {
                                // Idle devices, meaning stage 0 or below, still send their
                                // pressures and maxima on every tick, with step and flow "0" and
                                // meter -1.
                                uploadRcd.realDataClass rdc_temp = new uploadRcd.realDataClass();
                                rdc_temp.c_equipment = InitCommonVars.g_new_Plcs[i].id_equipment;
                                rdc_temp.c_reportId = InitCommonVars.g_new_Plcs[i].id_rpt03;
                                rdc_temp.c_step = "0";
                                rdc_temp.c_date = date;
                                rdc_temp.c_state = "0";
                                rdc_temp.c_cur_flow = "0";
                                rdc_temp.c_cur_water = InitCommonVars.g_new_Plcs[i].water_press;
                                rdc_temp.c_cur_oil = InitCommonVars.g_new_Plcs[i].oil_press;
                                rdc_temp.c_cur_glue = InitCommonVars.g_new_Plcs[i].glue_press;
                                #region 最大值
                                rdc_temp.c_flow_max = "0";
                                rdc_temp.c_water_max = InitCommonVars.g_new_Plcs[i].c_max_water.ToString();
                                rdc_temp.c_oil_max = InitCommonVars.g_new_Plcs[i].c_max_oil.ToString();
                                rdc_temp.c_glue_max = InitCommonVars.g_new_Plcs[i].c_max_glue.ToString();
                                #endregion 最大值
                                rdc_temp.c_var_pre = (i + 1).ToString();
                                rdc_temp.int_flowmeter = -1;
                                rdc.Add(rdc_temp);
                            }
                            #endregion 实时

                            #region 不断刷新时间
                            // Elapsed seconds for the running stage are recomputed from its begin
                            // string, written from this method's date text when the stage started,
                            // so both sides use local time. Example: a begin time 90 seconds
                            // before now sets the duration to 90. The records built here do not
                            // carry these durations; clients get them through the device list
                            // broadcast.
                            DateTime now = DateTime.Now;
                            if (InitCommonVars.g_new_Plcs[i].state == 1)
                            {
                                DateTime begin = DateTime.Parse(InitCommonVars.g_new_Plcs[i].feed_date_begin);
                                InitCommonVars.g_new_Plcs[i].feed_dura = (int)(now - begin).TotalSeconds;
                            }
                            else if (InitCommonVars.g_new_Plcs[i].state == 2)
                            {
                                DateTime begin = DateTime.Parse(InitCommonVars.g_new_Plcs[i].squeeze_date_begin);
                                InitCommonVars.g_new_Plcs[i].squeeze_dura = (int)(now - begin).TotalSeconds;
                            }
                            else if (InitCommonVars.g_new_Plcs[i].state == 3)
                            {
                                DateTime begin = DateTime.Parse(InitCommonVars.g_new_Plcs[i].back_flush_date_begin);
                                InitCommonVars.g_new_Plcs[i].back_flush_dura = (int)(now - begin).TotalSeconds;
                            }
                            else if (InitCommonVars.g_new_Plcs[i].state == 4)
                            {
                                DateTime begin = DateTime.Parse(InitCommonVars.g_new_Plcs[i].drawdown_press_date_begin);
                                InitCommonVars.g_new_Plcs[i].drawdown_press_drua = (int)(now - begin).TotalSeconds;
                            }
                            else if (InitCommonVars.g_new_Plcs[i].state == 5)
                            {
                                DateTime begin = DateTime.Parse(InitCommonVars.g_new_Plcs[i].single_back_flush_date_begin);
                                InitCommonVars.g_new_Plcs[i].single_back_flush_dura = (int)(now - begin).TotalSeconds;
                            }
                            else if (InitCommonVars.g_new_Plcs[i].state == 6)
                            {
                                DateTime begin = DateTime.Parse(InitCommonVars.g_new_Plcs[i].fore_blow_date_begin);
                                InitCommonVars.g_new_Plcs[i].fore_blow_dura = (int)(now - begin).TotalSeconds;
                            }
                            else if (InitCommonVars.g_new_Plcs[i].state == 7)
                            {
                                DateTime begin = DateTime.Parse(InitCommonVars.g_new_Plcs[i].left_flush_date_begin);
                                InitCommonVars.g_new_Plcs[i].left_flush_dura = (int)(now - begin).TotalSeconds;
                            }
                            else if (InitCommonVars.g_new_Plcs[i].state == 8)
                            {
                                DateTime begin = DateTime.Parse(InitCommonVars.g_new_Plcs[i].right_flush_date_begin);
                                InitCommonVars.g_new_Plcs[i].right_flush_dura = (int)(now - begin).TotalSeconds;
                            }
                            #endregion 不断刷新时间
                        }
                        catch (Exception er)
                        {
                            // A begin string that DateTime.Parse cannot read, for example an empty
                            // one, lands here; this tick's record was already added above, so only
                            // the duration update is lost.
                            Log.WriteLog("genDura", er.Message);
                        }

                        #endregion 没变化，略过
                    }
                    else
                    {
                        #region 标识一段程序完成
                        // Only a finished real stage (above 0) gets an end record; a move out of
                        // idle produces just the start record below.
                        if (InitCommonVars.g_new_Plcs[i].last_state > 0)
                        {
                            uploadRcd.realDataClass rdc_temp = new uploadRcd.realDataClass();
                            // The meter number is copied before any unbinding below, so the end
                            // record still names the meter that measured the stage.
                            rdc_temp.int_flowmeter = InitCommonVars.g_new_Plcs[i].flowMeter;
                            #region 取流策的流量
                            // Only a finished stage 1 settles flow; every other stage ends with
                            // flow and flow maximum "0".
                            if (InitCommonVars.g_new_Plcs[i].last_state == 1)
                            {
                                if (InitCommonVars.g_new_Plcs[i].flowMeter > 0)
                                {
                                    flowmeter fm = InitCommonVars.flowMeterDict[InitCommonVars.g_new_Plcs[i].flowMeter];
                                    // Final flow of the stage, sent both as current flow and as
                                    // c_flow_max. The meter is then released and flowMeter set to
                                    // -1, including a meter first assigned by the backend, which
                                    // from then on is open to automatic binding for any device.
                                    decimal curFlows = fm.curFlow - InitCommonVars.g_new_Plcs[i].flow_start;
                                    InitCommonVars.g_new_Plcs[i].flow = curFlows > 0 ? curFlows.ToString() : "0";
                                    rdc_temp.c_cur_flow = curFlows > 0 ? curFlows.ToString() : "0";
                                    rdc_temp.c_flow_max = curFlows > 0 ? curFlows.ToString() : "0";
                                    //unbind
                                    InitCommonVars.g_new_Plcs[i].flowMeter = -1;
                                    fm.occupied = false;
                                }
                                else
                                {
                                    InitCommonVars.g_new_Plcs[i].flow = "0";
                                    rdc_temp.c_cur_flow = "0";
                                    rdc_temp.c_flow_max = "0";
                                }
                            }
                            else
                            {
                                rdc_temp.c_cur_flow = "0";
                                rdc_temp.c_flow_max = "0";
                            }
                            #endregion 取流策的流量
                            rdc_temp.c_equipment = InitCommonVars.g_new_Plcs[i].id_equipment;
                            rdc_temp.c_reportId = InitCommonVars.g_new_Plcs[i].id_rpt03;
                            rdc_temp.c_step = InitCommonVars.g_new_Plcs[i].last_state.ToString();
                            rdc_temp.c_date = date;
                            // c_step in an end record is the stage that just finished, not the new
                            // one.
                            rdc_temp.c_state = "3";
                            rdc_temp.c_cur_water = InitCommonVars.g_new_Plcs[i].water_press;
                            rdc_temp.c_cur_oil = InitCommonVars.g_new_Plcs[i].oil_press;
                            rdc_temp.c_cur_glue = InitCommonVars.g_new_Plcs[i].glue_press;
                            rdc_temp.c_water_max = InitCommonVars.g_new_Plcs[i].c_max_water.ToString();
                            rdc_temp.c_oil_max = InitCommonVars.g_new_Plcs[i].c_max_oil.ToString();
                            rdc_temp.c_glue_max = InitCommonVars.g_new_Plcs[i].c_max_glue.ToString();
                            rdc_temp.c_var_pre = (i + 1).ToString();
                            rdc.Add(rdc_temp);
                        }
                        // Resets the finished stage only after its end record is built, so that
                        // record still carries the maxima and flow; the stage flag becomes 3 and
                        // is turned into 0 at the end of the tick.
                        switch (InitCommonVars.g_new_Plcs[i].last_state)
                        {
                            case 1:
                                InitCommonVars.g_new_Plcs[i].feed_state = 3;
                                InitCommonVars.g_new_Plcs[i].feed_dura = 0;
                                InitCommonVars.g_new_Plcs[i].feed_date_begin = "";
                                // c_max_flow and flow_start are cleared only when stage 1 ends;
                                // flow_start is set again by the next automatic bind or by the
                                // next stage 1 start with a preset meter.
                                InitCommonVars.g_new_Plcs[i].c_max_flow = -100;
                                InitCommonVars.g_new_Plcs[i].flow_start = 0;
                                break;
                            case 2:
                                InitCommonVars.g_new_Plcs[i].squeeze_state = 3;
                                InitCommonVars.g_new_Plcs[i].squeeze_dura = 0;
                                InitCommonVars.g_new_Plcs[i].squeeze_date_begin = "";
                                // Pressure maxima are reset only when stage 2 ends; through all
                                // the other stages they keep growing across stage boundaries.
                                InitCommonVars.g_new_Plcs[i].c_max_water = -100;
                                InitCommonVars.g_new_Plcs[i].c_max_oil = -100;
                                InitCommonVars.g_new_Plcs[i].c_max_glue = -100;
                                break;
                            case 3:
                                InitCommonVars.g_new_Plcs[i].back_flush_state = 3;
                                InitCommonVars.g_new_Plcs[i].back_flush_dura = 0;
                                InitCommonVars.g_new_Plcs[i].back_flush_date_begin = "";
                                break;
                            case 4:
                                InitCommonVars.g_new_Plcs[i].drawdown_press_state = 3;
                                InitCommonVars.g_new_Plcs[i].drawdown_press_drua = 0;
                                InitCommonVars.g_new_Plcs[i].drawdown_press_date_begin = "";
                                break;
                            case 5:
                                InitCommonVars.g_new_Plcs[i].single_back_flush_state = 3;
                                InitCommonVars.g_new_Plcs[i].single_back_flush_dura = 0;
                                InitCommonVars.g_new_Plcs[i].single_back_flush_date_begin = "";
                                break;
                            case 6:
                                InitCommonVars.g_new_Plcs[i].fore_blow_state = 3;
                                InitCommonVars.g_new_Plcs[i].fore_blow_dura = 0;
                                InitCommonVars.g_new_Plcs[i].fore_blow_date_begin = "";
                                break;
                            case 7:
                                InitCommonVars.g_new_Plcs[i].left_flush_state = 3;
                                InitCommonVars.g_new_Plcs[i].left_flush_dura = 0;
                                InitCommonVars.g_new_Plcs[i].left_flush_date_begin = "";
                                break;
                            case 8:
                                InitCommonVars.g_new_Plcs[i].right_flush_state = 3;
                                InitCommonVars.g_new_Plcs[i].right_flush_dura = 0;
                                InitCommonVars.g_new_Plcs[i].right_flush_date_begin = "";
                                break;
                        }
                        #endregion 标识一段程序完成

                        #region  一段程序开始标记
                        // Stage 0 or below starts nothing; any positive stage gets a start record,
                        // even one outside 1 to 8 that the switch below ignores.
                        if (cur_state > 0)
                        {
                            uploadRcd.realDataClass rdc_temp = new uploadRcd.realDataClass();
                            rdc_temp.c_equipment = InitCommonVars.g_new_Plcs[i].id_equipment;
                            rdc_temp.c_reportId = InitCommonVars.g_new_Plcs[i].id_rpt03;
                            rdc_temp.c_step = cur_state.ToString();
                            rdc_temp.c_date = date;
                            rdc_temp.c_state = "1";
                            rdc_temp.c_cur_flow = "0";
                            rdc_temp.c_cur_water = InitCommonVars.g_new_Plcs[i].water_press;
                            rdc_temp.c_cur_oil = InitCommonVars.g_new_Plcs[i].oil_press;
                            rdc_temp.c_cur_glue = InitCommonVars.g_new_Plcs[i].glue_press;
                            rdc_temp.c_flow_max = "0";
                            rdc_temp.c_water_max = InitCommonVars.g_new_Plcs[i].c_max_water.ToString();
                            rdc_temp.c_oil_max = InitCommonVars.g_new_Plcs[i].c_max_oil.ToString();
                            rdc_temp.c_glue_max = InitCommonVars.g_new_Plcs[i].c_max_glue.ToString();
                            rdc_temp.c_var_pre = (i + 1).ToString();
                            rdc_temp.int_flowmeter = -1;
                            rdc.Add(rdc_temp);
                        }

                        // Marks the new stage as just started (1) and stores this tick's date text
                        // as its begin time, which the duration code parses on later ticks.
                        switch (cur_state)
                        {
                            case 1:
                                InitCommonVars.g_new_Plcs[i].feed_state = 1;
                                InitCommonVars.g_new_Plcs[i].feed_date_begin = date;
                                // A meter preset by the backend counts from its total at the stage start.
                                if (InitCommonVars.g_new_Plcs[i].flowMeter > 0) { InitCommonVars.g_new_Plcs[i].flow_start = InitCommonVars.flowMeterDict[InitCommonVars.g_new_Plcs[i].flowMeter].curFlow; }
                                break;
                            case 2:
                                InitCommonVars.g_new_Plcs[i].squeeze_state = 1;
                                InitCommonVars.g_new_Plcs[i].squeeze_date_begin = date;
                                break;
                            case 3:
                                InitCommonVars.g_new_Plcs[i].back_flush_state = 1;
                                InitCommonVars.g_new_Plcs[i].back_flush_date_begin = date;
                                break;
                            case 4:
                                InitCommonVars.g_new_Plcs[i].drawdown_press_state = 1;
                                InitCommonVars.g_new_Plcs[i].drawdown_press_date_begin = date;
                                break;
                            case 5:
                                InitCommonVars.g_new_Plcs[i].single_back_flush_state = 1;
                                InitCommonVars.g_new_Plcs[i].single_back_flush_date_begin = date;
                                break;
                            case 6:
                                InitCommonVars.g_new_Plcs[i].fore_blow_state = 1;
                                InitCommonVars.g_new_Plcs[i].fore_blow_date_begin = date;
                                break;
                            case 7:
                                InitCommonVars.g_new_Plcs[i].left_flush_state = 1;
                                InitCommonVars.g_new_Plcs[i].left_flush_date_begin = date;
                                break;
                            case 8:
                                InitCommonVars.g_new_Plcs[i].right_flush_state = 1;
                                InitCommonVars.g_new_Plcs[i].right_flush_date_begin = date;
                                break;
                        }
                        #endregion 一段程序开始标记
                        // last_state changes only here, after both records are built; a failed
                        // read never reaches this point, so last_state keeps the last stage
                        // actually read.
                        InitCommonVars.g_new_Plcs[i].last_state = cur_state;
                    }
                    #endregion 对比状态变化，生成控制台数据
                    #endregion 大循环 处理单个设备
                }
            }
            catch (Exception ex)
            {
                // An exception in the device walk stops the remaining devices for this tick;
                // records already gathered are still uploaded and the device list is still
                // broadcast below.
                Log.WriteLog("dotime", ex.Message);
                Console.WriteLine("doTime:" + ex.Message);
            }





            Console.WriteLine(date);
            // The broadcast comes before the flag promotion below, so clients see each stage flag
            // at 1 or 3 for exactly one tick.
            doTimeSendData2Socket();
            Console.WriteLine("PLC Real Data Send Success");
            // The upload runs even when the broadcast failed, since each step has its own try; a
            // false return or an exception only prints or logs, and the records are discarded
            // because rdc is rebuilt every tick.
            try
            {
                // An empty record list, as when every device is disconnected, skips the upload
                // call, yet rcd_times still advances at the end of the tick.
                if (rdc.Count > 0)
                {
                    // The second argument is true once every 24 ticks. rcd_times cycles through 1
                    // to 24 after the first round, so from a start of 0 the first true is on tick
                    // 25.
                    if (Functions.uploadRealData(rdc, rcd_times >= 24))
                    {
                        Console.WriteLine("PLC Real Data Upload Success");
                    }
                    else
                    {
                        Console.WriteLine("PLC Real Data Upload Fail");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteLog("dotime Upload Error", ex.Message);
                Console.WriteLine("dotime Upload Error:" + ex.Message);
            }
            try
            {
                // Stage flags move in two steps: 1, set when a stage started this tick, becomes 2,
                // and 3, set when a stage ended this tick, becomes 0; values 0 and 2 are left
                // unchanged.
                foreach (var t in InitCommonVars.g_new_Plcs)
                {
                    if (t.feed_state == 1)
                        t.feed_state = 2;
                    else if (t.feed_state == 3)
                        t.feed_state = 0;

                    if (t.squeeze_state == 1)
                        t.squeeze_state = 2;
                    else if (t.squeeze_state == 3)
                        t.squeeze_state = 0;

                    if (t.back_flush_state == 1)
                        t.back_flush_state = 2;
                    else if (t.back_flush_state == 3)
                        t.back_flush_state = 0;

                    if (t.drawdown_press_state == 1)
                        t.drawdown_press_state = 2;
                    else if (t.drawdown_press_state == 3)
                        t.drawdown_press_state = 0;

                    if (t.single_back_flush_state == 1)
                        t.single_back_flush_state = 2;
                    else if (t.single_back_flush_state == 3)
                        t.single_back_flush_state = 0;

                    if (t.fore_blow_state == 1)
                        t.fore_blow_state = 2;
                    else if (t.fore_blow_state == 3)
                        t.fore_blow_state = 0;

                    if (t.left_flush_state == 1)
                        t.left_flush_state = 2;
                    else if (t.left_flush_state == 3)
                        t.left_flush_state = 0;

                    if (t.right_flush_state == 1)
                        t.right_flush_state = 2;
                    else if (t.right_flush_state == 3)
                        t.right_flush_state = 0;
                }
            }
            catch (Exception ex)
            {
                Log.WriteLog("dotime Upload2 Error", ex.Message);
                Console.WriteLine("dotime Upload2 Error:" + ex.Message);
            }

            if (rcd_times >= 24) { rcd_times = 0; }
            rcd_times++;
            // Releases the guard for the next tick; the read, broadcast, upload and promotion
            // steps each catch their own errors, so the tick normally reaches this release even
            // after a failure.
            Interlocked.Exchange(ref _lock, 0);
            Console.WriteLine("Thread End");
        }
        /// <summary>
        /// socket发送最新数据到前台
        /// </summary>
        private static void doTimeSendData2Socket()
        {
            try
            {
                frontWebsocket msg = new frontWebsocket();
                msg.type = "new";
                // The payload is the whole device list as Json.NET serializes it, tagged with type
                // "new", so every client gets all devices' readings, flags and durations in one
                // message.
                msg.data = InitCommonVars.g_new_Plcs;

                string json = JsonConvert.SerializeObject(msg);
                sendMsg(json);
            }
            catch (Exception ex)
            {
                Log.WriteLog("doTimeSendData2Socket", ex.Message);
                Console.WriteLine("doTimeSendData2Socket:" + ex.Message);
            }
        }
        #endregion 定时器读取各PLC状态

        #region PLC交互函数
        /// <summary>
        /// Reads the shared controller once per tick and spreads its registers over devices and
        /// meters. For device k, 0 to 15, oil pressure comes from first-block registers 2k+1 and 2k
        /// and glue pressure from 33+2k and 32+2k, while the eight meter totals come from fixed
        /// pairs in both blocks. It writes to the g_new_Plcs entries at indexes 0 to 15.
        /// </summary>
        private static void dealNewPlc()
        {
            // All work sits in one try: a failed read marks the link down and throws to the catch
            // at the end, so no value is updated in that call and the previous readings remain.
            try
            {

                #region dealNewPlc

                //PLC 1
                if (!nPlc1_conn && (++nPlc1_err_time) >= 3)
                {
                    // Reached on the third consecutive call made while disconnected, since &&
                    // skips the increment while nPlc1_conn is true; a successful reopen lets the
                    // reads below run in this same call.
                    if (mt_new1.Modbus_TCP_ReOpen())
                    {
                        nPlc1_conn = true;
                    }
                    // Cleared whatever the reopen result, so a failed attempt is retried three
                    // calls later.
                    nPlc1_err_time = 0;
                }
                // 连接成功 进入正常处理流程
                if (nPlc1_conn)
                {
                    // First block: 100 registers from address 0 of slave 1, indexed 0 to 99 below;
                    // it holds all 16 oil and glue pressure pairs and the totals for meters 2, 3,
                    // 6, 7 and 8.
                    ModbusServer.ModBus_03_ret newPlc_1 = mt_new1.Modbus_Read_Holding_Register(1, 0, 100);
                    if (newPlc_1.code != 0 || newPlc_1.data.Length < 100)
                    {
                        nPlc1_conn = false;
                        throw new Exception("Read New Plc1 Error1");
                    }
                    int[] newPlc_Registers = newPlc_1.data;
                    // Second block: 34 registers from address 560, indexed 0 to 33 here, holding
                    // the totals for meters 1, 4 and 5; it is read only after the first block
                    // succeeded.
                    ModbusServer.ModBus_03_ret newPlc_1_2 = mt_new1.Modbus_Read_Holding_Register(1, 560, 34);
                    if (newPlc_1_2.code != 0 || newPlc_1_2.data.Length < 34)
                    {
                        nPlc1_conn = false;
                        throw new Exception("Read New Plc1 Error2");
                    }
                    int[] newPlc_Registers2 = newPlc_1_2.data;
                    ushort[] buffer = new ushort[2];

                    #region plc1    ------------------------------------
                    //氧气压力
                    buffer[0] = (ushort)newPlc_Registers[1];
                    buffer[1] = (ushort)newPlc_Registers[0];
                    float temp_floatValue = MesConvert.getFloat(buffer, 0, false);
                    // Oil pressure text keeps one decimal, unlike the three used for glue and
                    // water, while the maximum is kept as an unrounded decimal.
                    InitCommonVars.g_new_Plcs[0].oil_press = temp_floatValue.ToString("F1");

                    InitCommonVars.g_new_Plcs[0].c_max_oil = Math.Max(Convert.ToDecimal(temp_floatValue), InitCommonVars.g_new_Plcs[0].c_max_oil);

                    buffer[0] = (ushort)newPlc_Registers[33];
                    buffer[1] = (ushort)newPlc_Registers[32];
                    float glue_value = MesConvert.getFloat(buffer, 0, false);
                    InitCommonVars.g_new_Plcs[0].glue_press = glue_value.ToString("F3");
                    InitCommonVars.g_new_Plcs[0].c_max_glue = Math.Max(Convert.ToDecimal(glue_value), InitCommonVars.g_new_Plcs[0].c_max_glue);

                    // Meter 1 uses second-block indexes 31 and 30, which are register addresses
                    // 591 and 590.
                    buffer[0] = (ushort)newPlc_Registers2[31];
                    buffer[1] = (ushort)newPlc_Registers2[30];
                    float tempFlowMeter = MesConvert.getFloat(buffer, 0, false);
                    // lastFlow takes the old total before curFlow is replaced, so curFlow minus
                    // lastFlow is the change over one tick, which dotime's binding test reads
                    // right after this method returns.
                    InitCommonVars.flowMeterDict[1].lastFlow = InitCommonVars.flowMeterDict[1].curFlow;
                    InitCommonVars.flowMeterDict[1].curFlow = Convert.ToDecimal(tempFlowMeter);
                    #endregion plc1 ------------------------------------

                    #region plc2    ------------------------------------
                    //氧气压力
                    buffer[0] = (ushort)newPlc_Registers[3];
                    buffer[1] = (ushort)newPlc_Registers[2];
                    temp_floatValue = MesConvert.getFloat(buffer, 0, false);
                    InitCommonVars.g_new_Plcs[1].oil_press = temp_floatValue.ToString("F1");

                    InitCommonVars.g_new_Plcs[1].c_max_oil = Math.Max(Convert.ToDecimal(temp_floatValue), InitCommonVars.g_new_Plcs[1].c_max_oil);

                    buffer[0] = (ushort)newPlc_Registers[35];
                    buffer[1] = (ushort)newPlc_Registers[34];
                    glue_value = MesConvert.getFloat(buffer, 0, false);

                    InitCommonVars.g_new_Plcs[1].glue_press = glue_value.ToString("F3");
                    InitCommonVars.g_new_Plcs[1].c_max_glue = Math.Max(Convert.ToDecimal(glue_value), InitCommonVars.g_new_Plcs[1].c_max_glue);
                    #endregion plc2 ------------------------------------

                    #region plc3    ------------------------------------
                    //氧气压力
                    buffer[0] = (ushort)newPlc_Registers[5];
                    buffer[1] = (ushort)newPlc_Registers[4];
                    temp_floatValue = MesConvert.getFloat(buffer, 0, false);
                    InitCommonVars.g_new_Plcs[2].oil_press = temp_floatValue.ToString("F1");

                    InitCommonVars.g_new_Plcs[2].c_max_oil = Math.Max(Convert.ToDecimal(temp_floatValue), InitCommonVars.g_new_Plcs[2].c_max_oil);

                    buffer[0] = (ushort)newPlc_Registers[37];
                    buffer[1] = (ushort)newPlc_Registers[36];
                    glue_value = MesConvert.getFloat(buffer, 0, false);

                    InitCommonVars.g_new_Plcs[2].glue_press = glue_value.ToString("F3");
                    InitCommonVars.g_new_Plcs[2].c_max_glue = Math.Max(Convert.ToDecimal(glue_value), InitCommonVars.g_new_Plcs[2].c_max_glue);

                    // Meter 2 reads from the first block; which block and register pair feeds each
                    // meter is fixed here and does not follow the device order.
                    buffer[0] = (ushort)newPlc_Registers[77];
                    buffer[1] = (ushort)newPlc_Registers[76];
                    tempFlowMeter = MesConvert.getFloat(buffer, 0, false);
                    InitCommonVars.flowMeterDict[2].lastFlow = InitCommonVars.flowMeterDict[2].curFlow;
                    InitCommonVars.flowMeterDict[2].curFlow = Convert.ToDecimal(tempFlowMeter);
                    #endregion plc3 ------------------------------------

                    #region plc4    ------------------------------------
                    //氧气压力
                    buffer[0] = (ushort)newPlc_Registers[7];
                    buffer[1] = (ushort)newPlc_Registers[6];
                    temp_floatValue = MesConvert.getFloat(buffer, 0, false);
                    InitCommonVars.g_new_Plcs[3].oil_press = temp_floatValue.ToString("F1");
                    InitCommonVars.g_new_Plcs[3].c_max_oil = Math.Max(Convert.ToDecimal(temp_floatValue), InitCommonVars.g_new_Plcs[3].c_max_oil);


                    buffer[0] = (ushort)newPlc_Registers[39];
                    buffer[1] = (ushort)newPlc_Registers[38];
                    glue_value = MesConvert.getFloat(buffer, 0, false);

                    InitCommonVars.g_new_Plcs[3].glue_press = glue_value.ToString("F3");
                    InitCommonVars.g_new_Plcs[3].c_max_glue = Math.Max(Convert.ToDecimal(glue_value), InitCommonVars.g_new_Plcs[3].c_max_glue);
                    #endregion plc4 ------------------------------------


                    #region plc5    ------------------------------------
                    //氧气压力
                    buffer[0] = (ushort)newPlc_Registers[9];
                    buffer[1] = (ushort)newPlc_Registers[8];
                    temp_floatValue = MesConvert.getFloat(buffer, 0, false);
                    InitCommonVars.g_new_Plcs[4].oil_press = temp_floatValue.ToString("F1");

                    InitCommonVars.g_new_Plcs[4].c_max_oil = Math.Max(Convert.ToDecimal(temp_floatValue), InitCommonVars.g_new_Plcs[4].c_max_oil);

                    buffer[0] = (ushort)newPlc_Registers[41];
                    buffer[1] = (ushort)newPlc_Registers[40];
                    glue_value = MesConvert.getFloat(buffer, 0, false);
                    InitCommonVars.g_new_Plcs[4].glue_press = glue_value.ToString("F3");
                    InitCommonVars.g_new_Plcs[4].c_max_glue = Math.Max(Convert.ToDecimal(glue_value), InitCommonVars.g_new_Plcs[4].c_max_glue);

                    buffer[0] = (ushort)newPlc_Registers[75];
                    buffer[1] = (ushort)newPlc_Registers[74];
                    tempFlowMeter = MesConvert.getFloat(buffer, 0, false);
                    InitCommonVars.flowMeterDict[3].lastFlow = InitCommonVars.flowMeterDict[3].curFlow;
                    InitCommonVars.flowMeterDict[3].curFlow = Convert.ToDecimal(tempFlowMeter);
                    #endregion plc5 ------------------------------------

                    #region plc6    ------------------------------------
                    //氧气压力
                    buffer[0] = (ushort)newPlc_Registers[11];
                    buffer[1] = (ushort)newPlc_Registers[10];
                    temp_floatValue = MesConvert.getFloat(buffer, 0, false);
                    InitCommonVars.g_new_Plcs[5].oil_press = temp_floatValue.ToString("F1");

                    InitCommonVars.g_new_Plcs[5].c_max_oil = Math.Max(Convert.ToDecimal(temp_floatValue), InitCommonVars.g_new_Plcs[5].c_max_oil);

                    buffer[0] = (ushort)newPlc_Registers[43];
                    buffer[1] = (ushort)newPlc_Registers[42];
                    glue_value = MesConvert.getFloat(buffer, 0, false);
                    InitCommonVars.g_new_Plcs[5].glue_press = glue_value.ToString("F3");
                    InitCommonVars.g_new_Plcs[5].c_max_glue = Math.Max(Convert.ToDecimal(glue_value), InitCommonVars.g_new_Plcs[5].c_max_glue);
                    #endregion plc6 ------------------------------------

                    #region plc7    ------------------------------------
                    //氧气压力
                    buffer[0] = (ushort)newPlc_Registers[13];
                    buffer[1] = (ushort)newPlc_Registers[12];
                    temp_floatValue = MesConvert.getFloat(buffer, 0, false);
                    InitCommonVars.g_new_Plcs[6].oil_press = temp_floatValue.ToString("F1");

                    InitCommonVars.g_new_Plcs[6].c_max_oil = Math.Max(Convert.ToDecimal(temp_floatValue), InitCommonVars.g_new_Plcs[6].c_max_oil);

                    buffer[0] = (ushort)newPlc_Registers[45];
                    buffer[1] = (ushort)newPlc_Registers[44];
                    glue_value = MesConvert.getFloat(buffer, 0, false);

                    InitCommonVars.g_new_Plcs[6].glue_press = glue_value.ToString("F3");
                    InitCommonVars.g_new_Plcs[6].c_max_glue = Math.Max(Convert.ToDecimal(glue_value), InitCommonVars.g_new_Plcs[6].c_max_glue);

                    // Meter 4 uses second-block indexes 16 and 15, which are register addresses
                    // 576 and 575.
                    buffer[0] = (ushort)newPlc_Registers2[16];
                    buffer[1] = (ushort)newPlc_Registers2[15];
                    tempFlowMeter = MesConvert.getFloat(buffer, 0, false);
                    InitCommonVars.flowMeterDict[4].lastFlow = InitCommonVars.flowMeterDict[4].curFlow;
                    InitCommonVars.flowMeterDict[4].curFlow = Convert.ToDecimal(tempFlowMeter);
                    #endregion plc7 ------------------------------------

                    #region plc8    ------------------------------------
                    //氧气压力
                    buffer[0] = (ushort)newPlc_Registers[15];
                    buffer[1] = (ushort)newPlc_Registers[14];
                    temp_floatValue = MesConvert.getFloat(buffer, 0, false);
                    InitCommonVars.g_new_Plcs[7].oil_press = temp_floatValue.ToString("F1");

                    InitCommonVars.g_new_Plcs[7].c_max_oil = Math.Max(Convert.ToDecimal(temp_floatValue), InitCommonVars.g_new_Plcs[7].c_max_oil);

                    buffer[0] = (ushort)newPlc_Registers[47];
                    buffer[1] = (ushort)newPlc_Registers[46];
                    glue_value = MesConvert.getFloat(buffer, 0, false);

                    InitCommonVars.g_new_Plcs[7].glue_press = glue_value.ToString("F3");
                    InitCommonVars.g_new_Plcs[7].c_max_glue = Math.Max(Convert.ToDecimal(glue_value), InitCommonVars.g_new_Plcs[7].c_max_glue);
                    #endregion plc8 ------------------------------------

                    #region plc9    ------------------------------------
                    //氧气压力
                    buffer[0] = (ushort)newPlc_Registers[17];
                    buffer[1] = (ushort)newPlc_Registers[16];
                    temp_floatValue = MesConvert.getFloat(buffer, 0, false);
                    InitCommonVars.g_new_Plcs[8].oil_press = temp_floatValue.ToString("F1");

                    InitCommonVars.g_new_Plcs[8].c_max_oil = Math.Max(Convert.ToDecimal(temp_floatValue), InitCommonVars.g_new_Plcs[8].c_max_oil);

                    buffer[0] = (ushort)newPlc_Registers[49];
                    buffer[1] = (ushort)newPlc_Registers[48];
                    glue_value = MesConvert.getFloat(buffer, 0, false);

                    InitCommonVars.g_new_Plcs[8].glue_press = glue_value.ToString("F3");
                    InitCommonVars.g_new_Plcs[8].c_max_glue = Math.Max(Convert.ToDecimal(glue_value), InitCommonVars.g_new_Plcs[8].c_max_glue);

                    // Meter 5 uses the first two registers of the second block, addresses 561 and
                    // 560.
                    buffer[0] = (ushort)newPlc_Registers2[1];
                    buffer[1] = (ushort)newPlc_Registers2[0];
                    tempFlowMeter = MesConvert.getFloat(buffer, 0, false);
                    InitCommonVars.flowMeterDict[5].lastFlow = InitCommonVars.flowMeterDict[5].curFlow;
                    InitCommonVars.flowMeterDict[5].curFlow = Convert.ToDecimal(tempFlowMeter);
                    #endregion plc9 ------------------------------------

                    #region plc10    ------------------------------------
                    //氧气压力
                    buffer[0] = (ushort)newPlc_Registers[19];
                    buffer[1] = (ushort)newPlc_Registers[18];
                    temp_floatValue = MesConvert.getFloat(buffer, 0, false);
                    InitCommonVars.g_new_Plcs[9].oil_press = temp_floatValue.ToString("F1");

                    InitCommonVars.g_new_Plcs[9].c_max_oil = Math.Max(Convert.ToDecimal(temp_floatValue), InitCommonVars.g_new_Plcs[9].c_max_oil);

                    buffer[0] = (ushort)newPlc_Registers[51];
                    buffer[1] = (ushort)newPlc_Registers[50];
                    glue_value = MesConvert.getFloat(buffer, 0, false);
                    InitCommonVars.g_new_Plcs[9].glue_press = glue_value.ToString("F3");
                    InitCommonVars.g_new_Plcs[9].c_max_glue = Math.Max(Convert.ToDecimal(glue_value), InitCommonVars.g_new_Plcs[9].c_max_glue);
                    #endregion plc10 ------------------------------------

                    #region plc11    ------------------------------------
                    //氧气压力
                    buffer[0] = (ushort)newPlc_Registers[21];
                    buffer[1] = (ushort)newPlc_Registers[20];
                    temp_floatValue = MesConvert.getFloat(buffer, 0, false);
                    InitCommonVars.g_new_Plcs[10].oil_press = temp_floatValue.ToString("F1");

                    InitCommonVars.g_new_Plcs[10].c_max_oil = Math.Max(Convert.ToDecimal(temp_floatValue), InitCommonVars.g_new_Plcs[10].c_max_oil);

                    buffer[0] = (ushort)newPlc_Registers[53];
                    buffer[1] = (ushort)newPlc_Registers[52];
                    glue_value = MesConvert.getFloat(buffer, 0, false);

                    InitCommonVars.g_new_Plcs[10].glue_press = glue_value.ToString("F3");
                    InitCommonVars.g_new_Plcs[10].c_max_glue = Math.Max(Convert.ToDecimal(glue_value), InitCommonVars.g_new_Plcs[10].c_max_glue);

                    buffer[0] = (ushort)newPlc_Registers[69];
                    buffer[1] = (ushort)newPlc_Registers[68];
                    tempFlowMeter = MesConvert.getFloat(buffer, 0, false);
                    InitCommonVars.flowMeterDict[6].lastFlow = InitCommonVars.flowMeterDict[6].curFlow;
                    InitCommonVars.flowMeterDict[6].curFlow = Convert.ToDecimal(tempFlowMeter);
                    #endregion plc11 ------------------------------------

                    #region plc12    ------------------------------------
                    //氧气压力
                    buffer[0] = (ushort)newPlc_Registers[23];
                    buffer[1] = (ushort)newPlc_Registers[22];
                    temp_floatValue = MesConvert.getFloat(buffer, 0, false);
                    InitCommonVars.g_new_Plcs[11].oil_press = temp_floatValue.ToString("F1");

                    InitCommonVars.g_new_Plcs[11].c_max_oil = Math.Max(Convert.ToDecimal(temp_floatValue), InitCommonVars.g_new_Plcs[11].c_max_oil);

                    buffer[0] = (ushort)newPlc_Registers[55];
                    buffer[1] = (ushort)newPlc_Registers[54];
                    glue_value = MesConvert.getFloat(buffer, 0, false);

                    InitCommonVars.g_new_Plcs[11].glue_press = glue_value.ToString("F3");
                    InitCommonVars.g_new_Plcs[11].c_max_glue = Math.Max(Convert.ToDecimal(glue_value), InitCommonVars.g_new_Plcs[11].c_max_glue);
                    #endregion plc12 ------------------------------------

                    #region plc13    ------------------------------------
                    //氧气压力
                    buffer[0] = (ushort)newPlc_Registers[25];
                    buffer[1] = (ushort)newPlc_Registers[24];
                    temp_floatValue = MesConvert.getFloat(buffer, 0, false);
                    InitCommonVars.g_new_Plcs[12].oil_press = temp_floatValue.ToString("F1");

                    InitCommonVars.g_new_Plcs[12].c_max_oil = Math.Max(Convert.ToDecimal(temp_floatValue), InitCommonVars.g_new_Plcs[12].c_max_oil);

                    buffer[0] = (ushort)newPlc_Registers[57];
                    buffer[1] = (ushort)newPlc_Registers[56];
                    glue_value = MesConvert.getFloat(buffer, 0, false);
                    InitCommonVars.g_new_Plcs[12].glue_press = glue_value.ToString("F3");
                    InitCommonVars.g_new_Plcs[12].c_max_glue = Math.Max(Convert.ToDecimal(glue_value), InitCommonVars.g_new_Plcs[12].c_max_glue);

                    buffer[0] = (ushort)newPlc_Registers[67];
                    buffer[1] = (ushort)newPlc_Registers[66];
                    tempFlowMeter = MesConvert.getFloat(buffer, 0, false);
                    InitCommonVars.flowMeterDict[7].lastFlow = InitCommonVars.flowMeterDict[7].curFlow;
                    InitCommonVars.flowMeterDict[7].curFlow = Convert.ToDecimal(tempFlowMeter);
                    #endregion plc13 ------------------------------------

                    #region plc14    ------------------------------------
                    //氧气压力
                    buffer[0] = (ushort)newPlc_Registers[27];
                    buffer[1] = (ushort)newPlc_Registers[26];
                    temp_floatValue = MesConvert.getFloat(buffer, 0, false);
                    InitCommonVars.g_new_Plcs[13].oil_press = temp_floatValue.ToString("F1");

                    InitCommonVars.g_new_Plcs[13].c_max_oil = Math.Max(Convert.ToDecimal(temp_floatValue), InitCommonVars.g_new_Plcs[13].c_max_oil);

                    buffer[0] = (ushort)newPlc_Registers[59];
                    buffer[1] = (ushort)newPlc_Registers[58];
                    glue_value = MesConvert.getFloat(buffer, 0, false);

                    InitCommonVars.g_new_Plcs[13].glue_press = glue_value.ToString("F3");
                    InitCommonVars.g_new_Plcs[13].c_max_glue = Math.Max(Convert.ToDecimal(glue_value), InitCommonVars.g_new_Plcs[13].c_max_glue);
                    #endregion plc14 ------------------------------------

                    #region plc15    ------------------------------------
                    //氧气压力
                    buffer[0] = (ushort)newPlc_Registers[29];
                    buffer[1] = (ushort)newPlc_Registers[28];
                    temp_floatValue = MesConvert.getFloat(buffer, 0, false);
                    InitCommonVars.g_new_Plcs[14].oil_press = temp_floatValue.ToString("F1");

                    InitCommonVars.g_new_Plcs[14].c_max_oil = Math.Max(Convert.ToDecimal(temp_floatValue), InitCommonVars.g_new_Plcs[14].c_max_oil);

                    buffer[0] = (ushort)newPlc_Registers[61];
                    buffer[1] = (ushort)newPlc_Registers[60];
                    glue_value = MesConvert.getFloat(buffer, 0, false);

                    InitCommonVars.g_new_Plcs[14].glue_press = glue_value.ToString("F3");
                    InitCommonVars.g_new_Plcs[14].c_max_glue = Math.Max(Convert.ToDecimal(glue_value), InitCommonVars.g_new_Plcs[14].c_max_glue);

                    buffer[0] = (ushort)newPlc_Registers[65];
                    buffer[1] = (ushort)newPlc_Registers[64];
                    tempFlowMeter = MesConvert.getFloat(buffer, 0, false);
                    InitCommonVars.flowMeterDict[8].lastFlow = InitCommonVars.flowMeterDict[8].curFlow;
                    InitCommonVars.flowMeterDict[8].curFlow = Convert.ToDecimal(tempFlowMeter);
                    #endregion plc15 ------------------------------------

                    #region plc16    ------------------------------------
                    //氧气压力
                    buffer[0] = (ushort)newPlc_Registers[31];
                    // The last device uses oil registers 31 and 30 and glue registers 63 and 62,
                    // the ends of the two 32-register pressure ranges.
                    buffer[1] = (ushort)newPlc_Registers[30];
                    temp_floatValue = MesConvert.getFloat(buffer, 0, false);
                    InitCommonVars.g_new_Plcs[15].oil_press = temp_floatValue.ToString("F1");

                    InitCommonVars.g_new_Plcs[15].c_max_oil = Math.Max(Convert.ToDecimal(temp_floatValue), InitCommonVars.g_new_Plcs[15].c_max_oil);

                    buffer[0] = (ushort)newPlc_Registers[63];
                    buffer[1] = (ushort)newPlc_Registers[62];
                    glue_value = MesConvert.getFloat(buffer, 0, false);

                    InitCommonVars.g_new_Plcs[15].glue_press = glue_value.ToString("F3");
                    InitCommonVars.g_new_Plcs[15].c_max_glue = Math.Max(Convert.ToDecimal(glue_value), InitCommonVars.g_new_Plcs[15].c_max_glue);
                    #endregion plc16 ------------------------------------
                }
                #endregion dealNewPlc
            }
            catch (Exception ex)
            {
                // Errors, including the throws after a failed read, are logged and swallowed here
                // so dotime still reads the device controllers this tick.
                Log.WriteLog("dealNewPlc", ex.Message);
                Console.WriteLine("dealNewPlc:" + ex.Message);
            }
        }

        /// <summary>
        /// Creates every Modbus connection at startup and records which ones opened; later
        /// reconnects call Modbus_TCP_ReOpen on these same objects, so this has to run before the
        /// timer starts.
        /// </summary>
        private static void initServiceConnect()
        {
            bool ret = false;

            #region new PLC1
            // The setting has the form host:port; a value without a colon is logged, mt_new1 stays
            // unset and no open is attempted. Only the first two parts are used, so "a:b:c"
            // connects to host a on port b.
            string[] newPlc1 = newPlcAddress1.Split(':');
            if (newPlc1.Length < 2)
            {
                Log.WriteLog("New PLC Adddress Error", newPlcAddress1);
            }
            else
            {
                mt_new1 = new Modbus_TCP_RTU(newPlc1[0], newPlc1[1]);
                try
                {
                    // An exception from the open counts as one failure toward the retry in
                    // dealNewPlc, while a plain false return leaves the counter unchanged.
                    nPlc1_conn = mt_new1.Modbus_TCP_Open();
                }
                catch (Exception ex)
                {
                    nPlc1_conn = false;
                    nPlc1_err_time++;
                    Log.WriteLog("Open New Plc", ex.Message);
                }
                if (nPlc1_conn)
                {
                    Console.WriteLine("√ 连接New PLC1成功 " + newPlc1[0]);
                }
                else
                {
                    Console.WriteLine("× 连接New PLC1失败 " + newPlc1[0]);
                }
            }
            #endregion new PLC1

            for (int i = 0; i < InitCommonVars.g_new_Plcs.Count; i++)
            {
                ret = false;
                // Device controllers always use port 502, the standard Modbus TCP port, with the
                // address from the equipment row; slot i is created for device i.
                mt_oldPlc_list[i] = new Modbus_TCP_RTU(InitCommonVars.g_new_Plcs[i].oldPlcAddr, "502");
                try
                {
                    // The open result becomes the device's connected flag and is also kept in ret
                    // for the message below.
                    ret = InitCommonVars.g_new_Plcs[i].connected = mt_oldPlc_list[i].Modbus_TCP_Open();
                }
                catch (Exception ex)
                {
                    InitCommonVars.g_new_Plcs[i].connected = false;
                    // A thrown open counts once toward the three-tick reconnect cycle in dotime.
                    InitCommonVars.g_new_Plcs[i].errTime++;
                    Log.WriteLog("Open Old Plc" + i.ToString(), ex.Message);
                }
                if (ret)
                {
                    Console.WriteLine("√ 连接Old PLC" + (i + 1).ToString() + "成功 " + InitCommonVars.g_new_Plcs[i].oldPlcAddr);
                }
                else
                {
                    Console.WriteLine("× 连接Old PLC" + (i + 1).ToString() + "失败 " + InitCommonVars.g_new_Plcs[i].oldPlcAddr);
                }
            }
            Console.WriteLine("======================");
            Console.WriteLine("----------------------");

        }
        #endregion
    }
}
