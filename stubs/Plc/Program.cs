// Stand-in for the Modbus TCP controllers of the machines (devices that can't be had here).
// One device per HOST:PORT argument, holding registers and coils from 0. Function codes 1, 3, 5, 6,
// 15 and 16 are answered with the MBAP header.
// Standard input lines "HOST:PORT REGISTER VALUE..." set registers from REGISTER on; a value with a
// decimal point is a float over two registers, high word first.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Plc
{
    class Device
    {
        public readonly ushort[] Registers = new ushort[65536];
        public readonly bool[] Coils = new bool[65536];
    }

    class Program
    {
        static readonly Dictionary<string, Device> devices = new Dictionary<string, Device>();

        static void Main(string[] args)
        {
            foreach (string arg in args)
            {
                string[] hostPort = arg.Split(':');
                Device device = new Device();
                devices[arg] = device;
                TcpListener listener = new TcpListener(IPAddress.Parse(hostPort[0]), int.Parse(hostPort[1]));
                listener.Start();
                new Thread(() => Accept(listener, device)) { IsBackground = true }.Start();
            }
            Console.WriteLine("listening on " + string.Join(" ", args));
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                Device device;
                if (parts.Length < 3 || !devices.TryGetValue(parts[0], out device))
                {
                    Console.WriteLine("usage: HOST:PORT REGISTER VALUE...");
                    continue;
                }
                int register = int.Parse(parts[1]);
                lock (device)
                {
                    for (int i = 2; i < parts.Length; i++)
                    {
                        if (parts[i].Contains("."))
                        {
                            uint bits = BitConverter.ToUInt32(BitConverter.GetBytes(float.Parse(parts[i], CultureInfo.InvariantCulture)), 0);
                            device.Registers[register++] = (ushort)(bits >> 16);
                            device.Registers[register++] = (ushort)bits;
                        }
                        else
                        {
                            device.Registers[register++] = (ushort)int.Parse(parts[i]);
                        }
                    }
                }
                Console.WriteLine("set " + line);
            }
        }

        static void Accept(TcpListener listener, Device device)
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client, device)) { IsBackground = true }.Start();
            }
        }

        static void Serve(TcpClient client, Device device)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    byte[] head = new byte[6];
                    while (ReadFull(stream, head, 0, 6))
                    {
                        byte[] answer;
                        byte[] frame = new byte[6 + (head[4] << 8 | head[5])];
                        Array.Copy(head, frame, 6);
                        if (!ReadFull(stream, frame, 6, frame.Length - 6)) break;
                        lock (device) answer = Mbap(frame, device);
                        stream.Write(answer, 0, answer.Length);
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        static bool ReadFull(Stream stream, byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int n = stream.Read(buffer, offset, count);
                if (n <= 0) return false;
                offset += n;
                count -= n;
            }
            return true;
        }

        /// <summary>MBAP header (transaction, protocol, length, unit), then the function's PDU.</summary>
        static byte[] Mbap(byte[] request, Device device)
        {
            // This stub checks neither the protocol id nor the addresses or quantities, and it
            // never answers exception code 2 or 3, which Modbus devices give for a bad address or
            // quantity.
            int function = request[7];
            int address = request[8] << 8 | request[9];
            int count = request[10] << 8 | request[11];
            // Functions 5, 6, 15 and 16 answer with their address and count or value.
            byte[] pdu = new byte[5];
            Array.Copy(request, 8, pdu, 1, 4);
            switch (function)
            {
                case 1:
                    pdu = new byte[2 + (count + 7) / 8];
                    pdu[1] = (byte)(pdu.Length - 2);
                    for (int i = 0; i < count; i++)
                        if (device.Coils[address + i]) pdu[2 + i / 8] |= (byte)(1 << (i % 8));
                    break;
                case 3:
                    pdu = new byte[2 + 2 * count];
                    pdu[1] = (byte)(2 * count);
                    for (int i = 0; i < count; i++)
                    {
                        pdu[2 + 2 * i] = (byte)(device.Registers[address + i] >> 8);
                        pdu[3 + 2 * i] = (byte)device.Registers[address + i];
                    }
                    break;
                case 5:
                    // Here any value other than 0xFF00 turns the coil off, while the Modbus
                    // standard accepts only 0xFF00 and 0x0000 and answers any other value with
                    // exception 3.
                    device.Coils[address] = count == 0xFF00;
                    break;
                case 6:
                    device.Registers[address] = (ushort)count;
                    break;
                case 15:
                    for (int i = 0; i < count; i++)
                        device.Coils[address + i] = (request[13 + i / 8] >> (i % 8) & 1) == 1;
                    break;
                case 16:
                    for (int i = 0; i < count; i++)
                        device.Registers[address + i] = (ushort)(request[13 + 2 * i] << 8 | request[14 + 2 * i]);
                    break;
                default:
                    pdu = new byte[] { 0, 1 };
                    function |= 0x80;
                    break;
            }
            pdu[0] = (byte)function;
            byte[] answer = new byte[7 + pdu.Length];
            Array.Copy(request, answer, 4);
            answer[4] = (byte)((pdu.Length + 1) >> 8);
            answer[5] = (byte)(pdu.Length + 1);
            answer[6] = request[6];
            Array.Copy(pdu, 0, answer, 7, pdu.Length);
            return answer;
        }
    }
}
