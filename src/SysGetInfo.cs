/*
 * Reads a target's board data from its boot monitor. It connects over TCP, sends the cinfo command
 * through RomMonitor, and parses the label and value pairs of the answer into a TargetInfo.
 * ReadInfo wraps ReadFromBoot and turns any exception into a null info, so callers see either a
 * complete result or null.
 */
using System;
using System.Linq;
using System.Net.Sockets;

namespace Zalmerio.FctTool.Core
{
    /// <summary>
    /// Connect to used boot monitor ("cinfo" command)
    /// </summary>
    class SysGetInfo
    {
        internal static void ReadInfo(string targetAddress, out TargetInfo info, INotifyStatusToClient notifier)
        {
            info = null;
            TcpUtils.SplitAddress(targetAddress, TargetConstants.DebugPort, out string address, out int port);

            try
            {
                ReadFromBoot(address, out info, notifier);
            }
            catch
            {
                // A partly read info is dropped.
                info = null;
            }
        }

        private static bool ReadFromBoot(string address, out TargetInfo info, INotifyStatusToClient notifier)
        {
            info = null;
            TcpClient client;
            try
            {
                client = new TcpClient(address, TargetConstants.DebugPort);
            }
            catch (ArgumentNullException)
            {
                notifier.PrintError("Invalid address", "TARGET");
                throw new FctToolException("Invalid address");
            }
            catch (SocketException ex)
            {
                notifier.PrintError(ex.Message, null);
                throw;
            }
            NetworkStream stream = client.GetStream();
            RomMonitor monitor = new RomMonitor(stream, notifier);

            stream.ReadTimeout = 2000;
            monitor.EmptyChannel();

            monitor.Command("cinfo\r", out string answer);
            // The answer is cut at every ':' and carriage return, so "X\rSystem Name: Foo\rNAND
            // size MBytes: 128" gives ["X", "System Name", " Foo", "NAND size MBytes", " 128"].
            // Element 0, whatever precedes the first separator, is never used as a label.
            string[] lines = answer.Split(':', '\r');
            // Fewer than three pieces cannot hold even one label and value pair; the connection is
            // closed before the error is reported and thrown.
            if (lines.Length < 3)
            {
                client.Close();
                notifier.PrintError($"Invalid response from boot '{address}'.", null);
                throw new FctToolException("Invalid response");
            }

            info = new TargetInfo();
            // Pieces are taken in pairs starting at index 1, a label then its value; the bound i <
            // Length - 1 keeps i + 1 inside the array, so a trailing unpaired piece is ignored. In
            // the five-piece example, i takes 1 and 3 and stops at 5.
            for (int i = 1; i < lines.Length - 1; i += 2)
            {
                string val = lines[i + 1].Trim();
                // Labels not listed here are skipped. Add throws on a key already present, so a
                // label repeated in the answer makes ReadInfo return null.
                switch (lines[i].Trim())
                {
                    case "Card Serial Number":
                        info.Add("SerialNumber", val);
                        break;

                    case "System Name":
                        info.Add("SystemName", val);
                        break;

                    case "Ethernet MAC Addr":
                        // Dashes become colons, so 00-1A-2B-3C-4D-5E is stored as
                        // 00:1A:2B:3C:4D:5E.
                        info.Add("MACAddress", val.Replace('-', ':'));
                        break;

                    case "Card HW revision":
                        info.Add("HWRevision", val);
                        break;

                    case "CPU clock MHz":
                        info.Add("CPUClock", val);
                        break;

                    case "SDRAM clock MHz":
                        info.Add("SDRAMClock", val);
                        break;

                    case "SDRAM size MBytes":
                        info.Add("SDRAMSize", val);
                        break;

                    case "NAND size MBytes":
                        info.Add("NANDSize", val);
                        break;

                    case "520MBR CPLD revis.":
                        info.Add("CPLDRevision", val);
                        break;

                    case "Card Boot revision":
                        info.Add("BootVersion", val);
                        break;

                    case "NVRAM size bytes":
                        info.Add("NVRAMSize", val);
                        break;

                    case "Powerfail time ms":
                        // When ')' sits at index 2 or later, the text from index 1 up to it is the
                        // first time and the rest, trimmed, is the second: "(25) 40" gives ix = 3,
                        // PowerFailTime1 = "25" and PowerFailTime2 = "40". Otherwise the whole
                        // value is kept under a single key.
                        int ix = val.IndexOf(')');
                        if (ix > 1)
                        {
                            info.Add("PowerFailTime1", val.Substring(1, ix - 1));
                            info.Add("PowerFailTime2", val.Substring(ix + 1).Trim());
                        }
                        else info.Add("PowerFailTime", val);
                        break;

                    case "NVRAM backup ms":
                        info.Add("NVRAMBackupTime", val);
                        break;
                }
            }

            client.Close();
            return true;
        }
    }
}
