/*
 * Modbus client over a raw TCP socket. Each read or write builds a Modbus TCP frame (an MBAP
 * header with transaction id 1 and protocol 0, then unit id, function code and big-endian fields),
 * sends it on the one shared socket and reads values at fixed offsets of the reply.
 * Modbus_TCP_Open must run before any other call, because the others use newclient without a null
 * check; after that, each operation first reopens through Modbus_TCP_ReOpen whenever the socket
 * reports it is not connected. Failures reach callers in different ways: a ModBus_03_ret code,
 * null, false, or an exception thrown straight through from the coil read, the single-register
 * write and the multi-coil write.
 */
using NorriTo.Server;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using static NorriTo.Server.ModbusServer;

namespace NorriTo.Utils
{
    public class Modbus_TCP_RTU
    {
        /// <summary>
        /// Shared socket used by every operation; each open or reopen replaces it with a new one.
        /// </summary>
        Socket newclient;
        string IP_Address;
        /// <summary>
        /// The port is kept as text and parsed on each open; the one-argument constructor uses 502,
        /// the standard Modbus TCP port.
        /// </summary>
        string PC_Port;
        public Modbus_TCP_RTU(string address)
        {
            this.IP_Address = address;
            this.PC_Port = "502";
        }
        public Modbus_TCP_RTU(string address, string port)
        {
            this.IP_Address = address;
            this.PC_Port = port;
        }
        delegate string CSD(IPEndPoint ipep, Socket s);

        /// <summary>
        /// Connects s to ipep and returns the exception message, or an empty string if the connect
        /// succeeds.
        /// </summary>
        private string ConnectSocket(IPEndPoint ipep, Socket s)
        {
            string errStr = "";
            try
            {
                s.Connect(ipep);
            }
            catch (Exception ex)
            {
                errStr = ex.Message;
            }
            return errStr;
        }
        /// <summary>
        /// Endpoint rebuilt from IP_Address and PC_Port on every open and reopen.
        /// </summary>
        IPEndPoint ie;
        /// <summary>
        /// 以IP及端口打开连接的服务器
        /// </summary>
        /// <returns></returns>
        public bool Modbus_TCP_Open()
        {
            // IPAddress.Parse accepts only a literal address, not a host name; a bad value throws
            // out of this method, because only SocketException is caught below.
            IPAddress ip = IPAddress.Parse(IP_Address);
            ie = new IPEndPoint(ip, Convert.ToInt32(PC_Port));
         
            // Closes any earlier socket first, so a repeated open does not leave the old
            // connection open.
            newclient?.Close();
            //创建1个client对象
            newclient = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
            {
                ReceiveTimeout = 3000,
                SendTimeout = 3000
            };
            // The 3000 ms timeouts make a silent device throw from Send or Receive instead of
            // blocking forever; Connect does not use them and waits for the system's own timeout.
            try
            {
                // A failed connect leaves newclient created but unconnected; later calls will
                // reopen it.
                newclient.Connect(ie);
            }
            catch (SocketException e)
            {
                Log.WriteLog("Modbus_tcp open " + IP_Address, e.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Works like Modbus_TCP_Open, but closes newclient without a null check, so an earlier
        /// open is required. On failure it logs and returns false, leaving an unconnected socket
        /// that the next call will try to reopen.
        /// </summary>
        public bool Modbus_TCP_ReOpen()
        {
            newclient.Close();
            IPAddress ip = IPAddress.Parse(IP_Address);
            ie = new IPEndPoint(ip, Convert.ToInt32(PC_Port));

            //创建1个client对象
            newclient = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
            {
                ReceiveTimeout = 3000,
                SendTimeout = 3000
            };
            try
            {
                newclient.Connect(ie);
            }
            catch (SocketException e)
            {
                Log.WriteLog("连接Modbus_TCP服务器失败:" + IP_Address, e.Message);
                return false;
            }
            return true;
        }


        /// <summary>
        /// 关闭socked
        /// </summary>
        public void Modbus_TCP_Close()
        {
            // Afterwards Connected reads false, so the next read or write reopens through
            // Modbus_TCP_ReOpen.
            newclient.Close();
        }

        /// <summary>
        /// 读取线圈的值
        /// </summary>
        /// <param name="id">站号</param>
        /// <param name="address">寄存器地址</param>
        /// <param name="number">寄存器数量</param>
        public string[] Modbus_Read_Coils_Value(int id, int address, int number)
        {
            
            // A failed reopen is logged, and the send below then throws to the caller.
            if (!newclient.Connected)
            { Modbus_TCP_ReOpen(); }
            // Coils are packed eight per byte, rounded up: 10 coils gives 10/8 + 1 = 2 bytes,
            // while 16 coils gives exactly 2.
            int byteNumber = 0;
            string[] Strcoilvalue = new string[number]; //定义数组长度用以存储每一个线圈内的值
            //判断需要接收的数据需要用几个字节表示
            if (number % 8 > 0)
            {
                byteNumber = number / 8 + 1;
            }
            else { byteNumber = number / 8; }
            // The reply is 9 bytes (6 MBAP, unit id, function, byte count) plus the packed coils;
            // for 10 coils that is 11 bytes.
            byte[] Receivevalue = new byte[byteNumber + 9];//定义接受的数组
            byte[] coilvalue = new byte[byteNumber];//定义线圈值的数组
            // MBAP header with transaction id 1, protocol 0 and length 6, then unit, function 1,
            // start and count big-endian, as Modbus_Read_Holding_Register sends.
            byte[] bytes = new byte[] { 0, 1, 0, 0, 0, 6, Convert.ToByte(id), 1, Convert.ToByte(address / 256), Convert.ToByte(address % 256), Convert.ToByte(number / 256), Convert.ToByte(number % 256) };//定义发送数组
            newclient.Send(bytes);
            // Only one Receive follows, so the pause gives the whole reply time to arrive first.
            Thread.Sleep(200);//等待200毫秒
            //接受服务器返回值
            newclient.Receive(Receivevalue, Receivevalue.Length, System.Net.Sockets.SocketFlags.None);
            for (int j = 0; j < byteNumber; j++)
            {
                // Coil data is read from offset 9 of the reply, i.e. right after the MBAP header,
                // function and byte count.
                coilvalue[j] = Receivevalue[j + 9];
                int bits = coilvalue[j];
                // Bits are read low bit first: coil j*8+i is bit i of byte j, so byte 0x05 gives
                // "1","0","1" for coils 0 to 2. The bound on number ignores padding bits in the
                // last byte.
                for (int i = 0; (j * 8 + i < number) && i < 8; i++)
                {
                    Strcoilvalue[j * 8 + i] = (bits & 0x01).ToString();
                    bits = bits >> 1;
                }
            }
            return Strcoilvalue;
        }
        /// <summary>
        /// 构造数据返回与TCP的数据格式
        /// </summary>
        /// <param name="address"></param>
        /// <param name="type"></param>
        /// <param name="start"></param>
        /// <param name="registers"></param>
        /// <param name="message"></param>
        private void BuildMessage(byte address, byte type, ushort start, ushort registers, ref byte[] message)
        {
            // Builds a Modbus RTU request: slave address, function, then start and count
            // big-endian in bytes 0 to 5, and the CRC in the last two bytes. The caller sizes
            // message, which needs at least 8 bytes.
            byte[] CRC = new byte[2];
            message[0] = address;
            message[1] = type;
            message[2] = (byte)(start >> 8);
            message[3] = (byte)start;
            message[4] = (byte)(registers >> 8);
            message[5] = (byte)registers;
            GetCRC(message, ref CRC);
            message[message.Length - 2] = CRC[0];
            message[message.Length - 1] = CRC[1];
        }
        /// <summary>
        /// Modbus中CRC冗余校验算法
        /// </summary>
        /// <param name="message">原始数据</param>
        /// <param name="CRC">CRC校验的数值</param>
        private void GetCRC(byte[] message, ref byte[] CRC)
        {
            //计算CRC字节 原始数据
            ushort CRCFull = (ushort)0xFFFF;
            byte CRCHigh = 0xFF, CRCLow = 0xFF;
            char CRCLSB;
            // Covers every byte except the last two, which are the CRC slots themselves.
            for (int i = 0; i < (message.Length) - 2; i++)
            {
                CRCFull = (ushort)(CRCFull ^ message[i]);
                // Modbus CRC-16: start at 0xFFFF, XOR each byte in, then for each of its 8 bits
                // shift right and XOR with 0xA001 when the bit shifted out was 1.
                for (int j = 0; j < 8; j++)
                {
                    CRCLSB = (char)(CRCFull & 0x0001);
                    CRCFull = (ushort)((CRCFull >> 1) & 0x7FFF);
                    if (CRCLSB == 1) CRCFull = (ushort)(CRCFull ^ 0xA001);
                }
            }

            // CRC[1] gets the high byte and CRC[0] the low byte, so BuildMessage puts the low byte
            // first on the wire, as Modbus RTU expects.
            CRC[1] = CRCLow = (byte)((CRCFull >> 8) & 0xFF);
            CRC[0] = CRCHigh = (byte)(CRCFull & 0xFF);
        }
        /// <summary>
        /// 读取输出保持寄存器的值
        /// </summary>
        /// <param name="id">站号</param>
        /// <param name="address">寄存器地址</param>
        /// <param name="number">寄存器数量</param>
        public ModBus_03_ret Modbus_Read_Holding_Register(int id, int address, int number)
        {
            Console.WriteLine("Try Read Data");
            // data starts as one zeroed element, so a failed read still returns a non-null array;
            // code is 0 only when the read succeeds.
            ModBus_03_ret ret = new ModBus_03_ret { code = 0, data = new int[1] };
            try
            {
                //判断是否断线
                if (!newclient.Connected)
                { Modbus_TCP_ReOpen(); }

                // 9 header bytes plus 2 per register: 10 registers need 29 bytes.
                byte[] ReceiveMessage = new byte[number * 2 + 9];//数据流
                int[] ValueArray = new int[number];//定义数组，将发过来的数组存储为数据！
                // Function 3 frame. id must fit 0 to 255, and address and number must be below
                // 65536, or Convert.ToByte throws an OverflowException that the catch below
                // handles.
                byte[] bytes = new byte[] { 0, 1, 0, 0, 0, 6, Convert.ToByte(id), 3, Convert.ToByte(address / 256), Convert.ToByte(address % 256), Convert.ToByte(number / 256), Convert.ToByte(number % 256) };
                //发送读取请求
                newclient.Send(bytes);
                Console.WriteLine("Send CMD Success");
                //接受服务器返回值
                for (int got = 0, n; got < ReceiveMessage.Length; got += n)
                {
                    // The reply may come in several segments; a closed connection fails the read.
                    if ((n = newclient.Receive(ReceiveMessage, got, ReceiveMessage.Length - got, SocketFlags.None)) == 0) { throw new SocketException((int)SocketError.ConnectionReset); }
                }
                Console.WriteLine("Receive CMD Success");
                //将二进制转换为数据值
                for (int i = 0; i < number; i++)
                {
                    // Each register is big-endian: bytes 0x01 and 0x2C at offsets 9 and 10 give
                    // 1*256 + 44 = 300.
                    ValueArray[i] = ReceiveMessage[9 + 2 * i] * 256 + ReceiveMessage[9 + 2 * i + 1];
                }
                
                ret.data = ValueArray;
                return ret;
            }
            catch (Exception ex)
            {

                Console.WriteLine("Modbus_X03:" + IP_Address + "|Error:" + ret.code, ex.Message);
                // 执行重连
                ret.code = Modbus_TCP_ReOpen() ? 1 : -1;
                Log.WriteLog("Modbus_X03:" + IP_Address + "|reOpen:" + ret.code, ex.Message);
                // Callers must check code before using data, since every failure returns the
                // one-element placeholder.
                return ret;
            }
        }
        /// <summary>
        /// 写入输出线圈寄存器的值
        /// </summary>
        /// <param name="id">站号</param>
        /// <param name="address">寄存器地址</param>
        /// <param name="value">线圈值</param>
        /// <returns></returns>
        public bool Modbus_Write_Single_Coil(int id, int address, bool value)
        {
            // When disconnected, it reopens and logs the request. The frame is sent even if the
            // reopen failed, and the resulting send error is caught below and returns false.
            if (!newclient.Connected)
            {
                Modbus_TCP_ReOpen();
                Log.WriteLog("connect2tcp", address + "|" + (value ? "1" : "0"));
            }
            byte[] ReceiveMessage = new byte[12];//数据流
            byte[] bytes = new byte[12];
            try
            {
                // MBAP header with transaction id 1, protocol 0 and length 6, then unit, function 5
                // and address.
                bytes[1] = 1;
                bytes[5] = 6;
                bytes[6] = Convert.ToByte(id);
                bytes[7] = 5;
                bytes[8] = (byte)(address >> 8);
                bytes[9] = (byte)address;
                // Function 5 encodes on as 0xFF00 and off as 0x0000 in bytes 10 and 11.
                if (value) { bytes[10] = 0xFF; }
                else { bytes[10] = 0x00; }
                bytes[11] = 0x00;
            }
            catch (Exception e)
            {
                Log.WriteLog("Coil_build_err", "连接状态:" + (newclient.Connected ? "Y|" : "N|") + address + "|" + (value ? "1|" : "0|")+e.Message);
            }
            //发送数据
            try
            {
                newclient.Send(bytes);
                Log.WriteLog("Coil", "连接状态:" + (newclient.Connected ? "Y|" : "N|") + address + "|" + (value ? "1" : "0"));
                //接受服务器返回值
                newclient.Receive(ReceiveMessage);
                bool ret;
                // Treats the coil as on when byte 10 of the echoed reply is 0xFF.
                if (ReceiveMessage[10] == 0xff)
                    ret = true;
                else
                    ret = false;
                return ret;
            }
            catch (Exception e)
            {
                Log.WriteLog("Coil_send_err", "连接状态:" + (newclient.Connected ? "Y|" : "N|") + address + "|" + (value ? "1|" : "0|") + e.Message);
                return false;
            }

        }
        /// <summary>
        /// 写入保持性寄存器的值
        /// </summary>
        /// <param name="id">站号</param>
        /// <param name="address">寄存器地址</param>
        /// <param name="value">保持性寄存器的值</param>
        public int Modbus_Write_Single_Holding_Register(int id, int address, int value)
        {
            // Has no try block, so a failed reopen or any socket error reaches the caller as an
            // exception.
            if (!newclient.Connected)
            { Modbus_TCP_ReOpen(); }
            byte[] ReceiveMessage = new byte[12];//数据流
            // Function 6 frame; value must be 0 to 65535 for Convert.ToByte, so 1000 becomes bytes
            // 3 and 232.
            byte[] sendmessage = new byte[]{0,1,0,0,0,6,Convert.ToByte(id),6,Convert.ToByte(address/256),Convert.ToByte(address%256),Convert.ToByte(value/256),Convert.ToByte(value%256)};
            newclient.Send(sendmessage);

            //接受服务器返回值
            newclient.Receive(ReceiveMessage);
            // Returns the big-endian value echoed back in bytes 10 and 11 of the reply.
            return ReceiveMessage[10] * 256 + ReceiveMessage[11];
        }

        /// <summary>
        /// 批量写输出线圈寄存器的值
        /// </summary>
        /// <param name="id">站号</param>
        /// <param name="address">起始寄存器地址</param>
        /// <param name="value">线圈的值</param>

        public byte[] Modbus_Write_Coils_Value(int id, int address, bool[] value)
        {
            if (!newclient.Connected)
            { Modbus_TCP_ReOpen(); }
            int byteNumber = 0;
            byte[] ReceiveMessage = new byte[12];//数据流
            //设置线圈的值需要用几个字节表示
            if (value.Length % 8 > 0)
            {
                byteNumber = value.Length / 8 + 1;
            }
            else { byteNumber = value.Length / 8; }
            // Packs bits low first, the same way the coil read unpacks them: {true, false, true}
            // gives 1 + 4 = 5.
            int[] intvalue = new int[byteNumber];
            for (int i = 0; i < byteNumber; i++)
            {
                for (int j = 0; (j < 8) && (i * 8 + j < value.Length); j++)
                {
                    if (value[i * 8 + j])
                    {
                        intvalue[i] += 1 << j;
                    }
                    else
                    {
                        intvalue[i] += 0 << j;
                    }
                }
            }
            // The frame is 13 header bytes (6 MBAP, unit id, function, start, quantity, byte
            // count) plus the packed data; the MBAP length 7 + byteNumber counts every byte after
            // the first six.
            byte[] sendmessage = new byte[13 + byteNumber];//发送数据长度需要为：13+？
            byte[] bytes = new byte[]{0,1,0,0,0,Convert.ToByte(7+byteNumber),Convert.ToByte(id),0x0F,Convert.ToByte(address/256),Convert.ToByte(address%256),
                    Convert.ToByte(value.Length/256),Convert.ToByte(value.Length%256),Convert.ToByte(byteNumber)};
            for (int i = 0; i < bytes.Length; i++)
            {
                sendmessage[i] = bytes[i];
            }
            // Data bytes go first byte first, as Modbus_Read_Coils_Value unpacks them.
            for (int i = 0; i < byteNumber; i++)
            {
                sendmessage[13 + i] = Convert.ToByte(intvalue[i]);
            }
            newclient.Send(sendmessage);

            //接受服务器返回值
            newclient.Receive(ReceiveMessage);
            // Returns the raw 12-byte reply unparsed; any socket error is thrown to the caller.
            return ReceiveMessage;
        }
        /// <summary>
        /// 批量写入保持性寄存器的值
        /// </summary>
        /// <param name="id">站号</param>
        /// <param name="address">起始寄存器地址</param>
        /// <param name="value">寄存器的值</param> 
        public byte[] Modbus_Write_Holding_Registers(int id, int address, ushort[] value)
        {
            try
            {
                if (!newclient.Connected)
                { Modbus_TCP_ReOpen(); }

                byte[] ReceiveMessage = new byte[12];//数据流
                //转换为数据流0x10
                byte[] sendmessage = new byte[13 + value.Length * 2];//发送流为：13+读取的寄存器数量
                byte[] bytes = new byte[]{0,1,0,0,0,Convert.ToByte(7+value.Length*2),Convert.ToByte(id),0x10,Convert.ToByte(address/256),Convert.ToByte(address%256),
                    Convert.ToByte(value.Length/256),Convert.ToByte(value.Length%256),Convert.ToByte(value.Length*2)};
                for (int i = 0; i < bytes.Length; i++)
                {
                    sendmessage[i] = bytes[i];
                }
                for (int i = 0; i < value.Length; i++)
                {
                    // Each value goes high byte first, so 300 is sent as 1 and 44.
                    sendmessage[13 + i * 2] = Convert.ToByte(value[i] / 256);
                    sendmessage[13 + i * 2 + 1] = Convert.ToByte(value[i] % 256);
                }
                newclient.Send(sendmessage);

                //接受服务器返回值
                newclient.Receive(ReceiveMessage);
                return ReceiveMessage;
            }
            catch (Exception ex)
            {
                Log.WriteLog("Modbus_X10:" + IP_Address, ex.Message);
                // null stands for any failure here, including an overflow from a value or address
                // that does not fit in two bytes.
                return null;
            }
        }
        /// <summary>
        /// False before the first open, after a close and after a known drop. Socket.Connected
        /// reflects only the most recent operation, so a peer that vanished silently can still read
        /// as connected.
        /// </summary>
        public bool getstate()
        {
            return newclient != null && newclient.Connected;
        }
    }
}
