// Stand-in for a board: a plain replacement of the device that FctTool-Cli talks to, written from
// shared/DEVICE.md and the client code. It is not the board's firmware. It answers the boot monitor
// on TCP 1025 in BOOT mode, the application port on TCP 1026 in RUN mode, and the discovery
// protocol on UDP 0x4578 in both, and prints one line for each request it takes.
//
// Use: BoardStub --name N --mac 02:00:00:00:00:01 --type "SERIAL(HWREV)[SWITCH] text"
//                --ip A --mask M --gateway G --dhcp 0|1 --mode BOOT|RUN --dir FOLDER
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Zalmerio.FctTool.BoardStub
{
    internal static class Program
    {
        private const int BootPort = 1025;
        private const int ApplicationPort = 1026;
        private const int UdpPort = 0x4578;

        private static readonly object Sync = new object();
        private static Dictionary<string, string> options;
        private static byte[] mac;
        private static byte[] ip, mask, gateway;
        private static bool dhcp;
        private static TcpListener listener;

        private static int Main(string[] args)
        {
            options = new Dictionary<string, string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                options[args[i].TrimStart('-').ToLowerInvariant()] = args[i + 1];
            }

            mac = options["mac"].Split(':', '-').Select(b => byte.Parse(b, NumberStyles.HexNumber)).ToArray();
            ip = IPAddress.Parse(options["ip"]).GetAddressBytes();
            mask = IPAddress.Parse(options["mask"]).GetAddressBytes();
            gateway = IPAddress.Parse(options["gateway"]).GetAddressBytes();
            dhcp = options["dhcp"] == "1";
            Directory.CreateDirectory(options["dir"]);

            var udp = new UdpClient(new IPEndPoint(IPAddress.Any, UdpPort)) { EnableBroadcast = true };
            SwitchMode(options["mode"].ToUpperInvariant());
            Log("ready " + options["name"]);
            ServeUdp(udp);
            return 0;
        }

        private static void Log(string text)
        {
            lock (Sync)
            {
                Console.WriteLine(text);
                Console.Out.Flush();
            }
        }

        /// <summary>
        /// Only the port of the current mode accepts connections.
        /// </summary>
        private static void SwitchMode(string mode)
        {
            lock (Sync)
            {
                listener?.Stop();
                int port = mode == "BOOT" ? BootPort : ApplicationPort;
                listener = new TcpListener(IPAddress.Any, port);
                listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                listener.Start();
                TcpListener current = listener;
                new Thread(() => Accept(current, port)) { IsBackground = true }.Start();
            }

            Log("mode " + mode);
        }

        private static void Accept(TcpListener current, int port)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = current.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }

                using (client)
                {
                    try
                    {
                        if (port == BootPort)
                        {
                            ServeBoot(client.GetStream());
                        }
                        else
                        {
                            ServeApplication(client.GetStream());
                        }
                    }
                    catch (IOException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// "sysinfo\r", 0x82 and "y" restart the board into BOOT mode.
        /// </summary>
        private static void ServeApplication(NetworkStream stream)
        {
            var received = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0)
            {
                received.Append((char)b);
                if (received.ToString().Contains("sysinfo\r\u0082y"))
                {
                    Log("run: sysinfo restart");
                    SwitchMode("BOOT");
                    return;
                }
            }
        }

        private static void ServeBoot(NetworkStream stream)
        {
            bool echo = true;
            var line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0)
            {
                if (b != '\r')
                {
                    if (b != '\n')
                    {
                        line.Append((char)b);
                    }

                    continue;
                }

                string commandLine = line.ToString().Trim();
                line.Clear();
                if (echo)
                {
                    Write(stream, commandLine + "\r\n");
                }

                var answer = new StringBuilder();
                foreach (string command in commandLine.Split(';').Select(c => c.Trim()))
                {
                    string[] words = command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    string verb = words.Length == 0 ? string.Empty : words[0];
                    if (verb.Length > 0)
                    {
                        Log("boot: " + command);
                    }

                    if (verb == "sc")
                    {
                        if (words.Length == 3 && words[1] == "ttyecho")
                        {
                            echo = words[2] == "on";
                        }
                    }
                    else if (verb == "v")
                    {
                        answer.Append("2.1.0");
                    }
                    else if (verb == "cinfo")
                    {
                        answer.Append(CardInfo());
                    }
                    else if (verb == "lf")
                    {
                        if (!ReceiveFile(stream))
                        {
                            return;
                        }
                    }
                    else if (verb == "dos" && words.Length == 3 && words[1] == "del")
                    {
                        string path = DevicePath(words[2]);
                        if (File.Exists(path))
                        {
                            File.Delete(path);
                        }
                        else
                        {
                            answer.Append("!E02! file not found");
                        }
                    }
                    else if (verb == "dos" && words.Length == 4 && words[1] == "ren")
                    {
                        try
                        {
                            string target = DevicePath(words[3]);
                            File.Delete(target);
                            File.Move(DevicePath(words[2]), target);
                        }
                        catch (IOException ex)
                        {
                            answer.Append("!E03! " + ex.Message);
                        }
                    }
                    else if (verb == "init" && words.Length == 2 && words[1] == "-c")
                    {
                        SwitchMode("RUN");
                        return;
                    }
                    else if (verb.Length > 0)
                    {
                        answer.Append("!E01! unknown command " + verb);
                    }
                }

                Write(stream, answer + "\r\nM>");
            }
        }

        /// <summary>
        /// Card info lines; serial number and HW revision come from the type string.
        /// </summary>
        private static string CardInfo()
        {
            string type = options["type"];
            int open = type.IndexOf('(');
            int close = type.IndexOf(')');
            var lines = new[]
            {
                "Card Serial Number: " + type.Substring(0, open),
                "System Name: " + options["name"],
                "Ethernet MAC Addr: " + BitConverter.ToString(mac),
                "Card HW revision: " + type.Substring(open + 1, close - open - 1),
                "CPU clock MHz: 400",
                "SDRAM clock MHz: 133",
                "SDRAM size MBytes: 64",
                "NAND size MBytes: 128",
                "520MBR CPLD revis.: 3",
                "Card Boot revision: 2.1.0",
                "NVRAM size bytes: 32768",
                "Powerfail time ms: (10) 25",
                "NVRAM backup ms: 100",
            };
            return string.Join("\r\n", lines);
        }

        /// <summary>
        /// Receives the records of "lf"; false when the connection is to be dropped.
        /// </summary>
        private static bool ReceiveFile(NetworkStream stream)
        {
            int length = Next(stream);
            byte[] first = Read(stream, length);
            if (!Checked(stream, first) || first[0] != 0x82)
            {
                return false;
            }

            string name = Encoding.ASCII.GetString(first, 2, length - 3);
            var data = new MemoryStream();
            while (true)
            {
                int kind = Next(stream);
                if (kind == 0x01)
                {
                    byte[] record = Read(stream, (Next(stream) << 8) | Next(stream));
                    if (!Checked(stream, record))
                    {
                        return false;
                    }

                    data.Write(record, 3, (record[1] << 8) | record[2]);
                }
                else if (kind == 0x02)
                {
                    if (!Checked(stream, Read(stream, 2)))
                    {
                        return false;
                    }

                    File.WriteAllBytes(DevicePath(name), data.ToArray());
                    Log(string.Format(CultureInfo.InvariantCulture, "boot: file {0} {1} bytes", name, data.Length));
                    return true;
                }
                else
                {
                    stream.WriteByte(0x15);
                    return false;
                }
            }
        }

        /// <summary>
        /// Reads the checksum of a record and answers ACK, or NAK when it does not match.
        /// </summary>
        private static bool Checked(NetworkStream stream, byte[] record)
        {
            byte sum = 0;
            foreach (byte b in record)
            {
                sum += b;
            }

            bool valid = (byte)~sum == Next(stream);
            stream.WriteByte(valid ? (byte)0x06 : (byte)0x15);
            return valid;
        }

        private static byte[] Read(NetworkStream stream, int count)
        {
            var result = new byte[count];
            for (int i = 0; i < count; i++)
            {
                result[i] = (byte)Next(stream);
            }

            return result;
        }

        /// <summary>
        /// Next byte of a record, with the escapes of the client undone.
        /// </summary>
        private static int Next(NetworkStream stream)
        {
            int b = stream.ReadByte();
            if (b == 0x1B)
            {
                switch (stream.ReadByte())
                {
                    case 0x1D: return 0x03;
                    case 0x1E: return 0x11;
                    case 0x1F: return 0x13;
                    case 0x1C: return 0x1B;
                    default: throw new IOException("bad escape");
                }
            }

            if (b < 0)
            {
                throw new IOException("connection closed");
            }

            return b;
        }

        /// <summary>
        /// Device paths such as A:\SYSTEM or A:\FW/app.bin name files in the board's folder.
        /// </summary>
        private static string DevicePath(string devicePath)
        {
            string path = devicePath.Replace('\\', '/');
            path = path.Substring(path.IndexOf(':') + 1).TrimStart('/');
            string full = Path.Combine(options["dir"], path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            return full;
        }

        private static void Write(NetworkStream stream, string text)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            stream.Write(data, 0, data.Length);
        }

        private static void ServeUdp(UdpClient udp)
        {
            while (true)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                byte[] request = udp.Receive(ref from);
                if (request.Length < 27)
                {
                    continue;
                }

                bool addressed = request[0] == 0 && request[1] == 1;
                if (addressed ? !request.Skip(2).Take(6).SequenceEqual(mac) : request[0] != 1)
                {
                    continue;
                }

                var reply = new List<byte>(request.Skip(8).Take(8)) { 0, 1 };
                reply.AddRange(mac);
                reply.AddRange(request.Skip(16).Take(11));
                int method = (request[25] << 8) | request[26];
                switch (method)
                {
                    case 1:
                        Log("udp: discover from " + from.Address);
                        Tlv(reply, 2, Encoding.ASCII.GetBytes(options["name"]));
                        Tlv(reply, 3, Encoding.ASCII.GetBytes(options["type"]));
                        break;

                    case 2:
                        Log("udp: get-ip from " + from.Address);
                        Tlv(reply, 4, new[] { dhcp ? (byte)1 : (byte)0 });
                        Tlv(reply, 5, ip);
                        Tlv(reply, 6, mask);
                        Tlv(reply, 7, gateway);
                        break;

                    case 3:
                        if (request.Length < 40)
                        {
                            continue;
                        }

                        ip = request.Skip(27).Take(4).ToArray();
                        mask = request.Skip(31).Take(4).ToArray();
                        gateway = request.Skip(35).Take(4).ToArray();
                        dhcp = request[39] != 0;
                        Log(string.Format("udp: set-ip ip={0} mask={1} gateway={2} dhcp={3}", new IPAddress(ip), new IPAddress(mask), new IPAddress(gateway), dhcp ? 1 : 0));
                        break;

                    case 0x100:
                        Log("udp: identify from " + from.Address);
                        break;

                    default:
                        continue;
                }

                udp.Send(reply.ToArray(), reply.Count, from);
            }
        }

        private static void Tlv(List<byte> reply, byte type, byte[] value)
        {
            reply.Add(type);
            reply.Add((byte)value.Length);
            reply.AddRange(value);
        }
    }
}
