using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;
using Zalmerio.FctTool.Core;

namespace Zalmerio.FctTool.Tests
{
    public class LocatorTests
    {
        /// <summary>
        /// These initializers call Board.Setting, so the class cannot load when the FCT_ variables
        /// are not set.
        /// </summary>
        private static readonly string Tool = Board.Setting("TOOL_ADDRESS");
        private static readonly string Address1 = Board.Setting("BOARD1_ADDRESS");
        private static readonly string Address2 = Board.Setting("BOARD2_ADDRESS");
        private static readonly string Mac1 = Board.Setting("BOARD1_MAC");
        private static readonly string Mac2 = Board.Setting("BOARD2_MAC");
        /// <summary>
        /// A compact-style line: MAC, address, name, and the serial number taken from the board's
        /// type string.
        /// </summary>
        private static readonly string Compact1 = $"{Mac1} {Address1} BOARD-1 10011\n";
        private static readonly string Compact2 = $"{Mac2} {Address2} BOARD-2 10012\n";

        private static string Locate(params string[] options)
        {
            // Every call passes --timeout 300 ahead of the test's own options and must exit with
            // 0.
            var run = Cli.Run(new[] { "locate", "--timeout", "300" }.Concat(options).ToArray());
            Assert.Equal(0, run.Code);
            return run.Output;
        }

        private static string LastLog(int board)
        {
            return Board.Log(board).Last();
        }

        [Fact]
        public void LocateListsBoardsInEachStyle()
        {
            string both = Locate();
            Assert.Contains(Compact1, both);
            Assert.Contains(Compact2, both);
            Assert.EndsWith("Discovered 2 devices on 1 interfaces\n", both);

            // FULL splits the type string into serial number, HW revision and switch, and ends its
            // lines with CRLF, unlike the compact style.
            Assert.Contains("Serial number: 10011\r\nHW Revision: 3\r\nSwitch: 1\r\nInterface: " + Tool, Locate("--style", "FULL"));
            Assert.Contains("<sn>10012</sn>\r\n  <hw>4</hw>\r\n  <switch>2</switch>", Locate("--style", "xml"));
            // The C# "\\n" passes a backslash and n, which the template turns into a line break.
            Assert.Contains($"BOARD-1 at {Address1}\n", Locate("--template", "{name} at {address}\\n"));

            // --from and --to both set to the second address limit the search to that board alone.
            Assert.Equal(Compact2 + "Discovered 1 devices on 1 interfaces\n", Locate("--from", Address2, "--to", Address2));
            Assert.Contains(Compact1, Locate("--broadcast", "*"));
            Assert.Contains(Compact2, Locate("--broadcast", Board.Setting("BROADCAST_ADDRESS")));
            Assert.Contains(Compact2, Locate("--source", Tool));
            // Using a board's address as the source finds no devices, while the interface count
            // stays at 1.
            Assert.Equal("Discovered 0 devices on 1 interfaces\n", Locate("--source", Address1));
        }

        [Fact]
        public void LocateRejectsIncompatibleOptions()
        {
            Assert.Equal((1, "Option --template is incompatible with --style\n"), Cli.Run("locate", "--template", "{name}", "--style", "full"));
            Assert.Equal((1, "Option --broadcast is incompatible with --from and --to\n"), Cli.Run("locate", "--broadcast", "*", "--from", Address1));
        }

        [Fact]
        public void DuplicatedAddressesAndMacsAreFlagged()
        {
            var targets = new TargetDatabase(null);
            targets.Add(new TargetDescriptor { Address = "a1", MacAddress = "m1" });
            targets.Add(new TargetDescriptor { Address = "a1", MacAddress = "m2" });
            targets.Add(new TargetDescriptor { Address = "a2", MacAddress = "m1" });
            targets.Add(new TargetDescriptor { Address = "a3", MacAddress = "m3" });
            // The first target shares its address with the second and its MAC with the third, and
            // it is flagged for the MAC, so a duplicated MAC is reported ahead of a duplicated
            // address. The fourth shares nothing and keeps a null Error.
            SysLocator.AnalyzeTargets(targets);
            Assert.Equal(
                new[] { "duplicated mac address", "duplicated ip address", "duplicated mac address", null },
                targets.Targets.Select(t => t.Error).ToArray());
        }

        [Fact]
        public void IfconfigSendsTheNewConfiguration()
        {
            var run = Cli.Run("ifconfig", Address1, "--ip", Address1, "--subnet", "255.255.255.0", "--gateway", Tool);
            Assert.Equal(0, run.Code);
            Assert.Contains($"Found device 'BOARD-1' ip='{Address1}' mac='{Mac1}' interface='{Tool}'\n", run.Output);
            Assert.EndsWith($"Device '{Address1}' successfull configured\n", run.Output);
            Assert.Equal($"udp: set-ip ip={Address1} mask=255.255.255.0 gateway={Tool} dhcp=0", LastLog(1));

            // Given a MAC and only --ip, the command reads the board's current configuration
            // first, so the mask and gateway from the previous call are kept.
            run = Cli.Run("ifconfig", Mac1, "--ip", Address2);
            Assert.Contains("Read device ip configuration\n", run.Output);
            Assert.Equal($"udp: set-ip ip={Address2} mask=255.255.255.0 gateway={Tool} dhcp=0", LastLog(1));

            Assert.EndsWith("successfull configured\n", Cli.Run("ifconfig", Address2, "--dhcp").Output);
            Assert.EndsWith("dhcp=1", LastLog(2));
        }

        [Fact]
        public void StoredTargetOnAnInterfaceNoLongerListedIsNotUsed()
        {
            string absent = Board.Setting("ABSENT_ADDRESS");
            var core = new ToolCore();
            var messages = new List<string>();
            core.MessageTriggerEvent += (sender, e) => messages.Add(e.Message);
            // The stored target points at a local interface address that does not exist here, so
            // the run reports the missing interface and still exits with 0.
            core.Targets.Add(new TargetDescriptor { Address = Address1, MacAddress = Mac1, LocalAddress = absent });

            Assert.Equal(0, core.Run(new[] { "ifconfig", Address1, "--dhcp" }));
            Assert.Equal(new[] { $"Local interface '{absent}' not found." }, messages.ToArray());
        }

        [Fact]
        public void RepliesEndingInAnEmptyFieldAreRead()
        {
            // Reply sends to loopback port 0x4578, where this interface must receive it.
            var udp = new UdpInterface(IPAddress.Loopback, IPAddress.Parse("255.0.0.0"));
            using (var board = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                byte[] type = System.Text.Encoding.ASCII.GetBytes("10019(9)[3] board nine");
                // Field 2 carries the name N and field 3 the type string, whose leading number
                // becomes the serial number 10019.
                var discover = Reply(udp, board, 1, new byte[] { 2, 1, (byte)'N', 3, (byte)type.Length }.Concat(type).ToArray());
                Assert.Equal(("N", 10019), (discover.Name, discover.SerialNumber));
                // Field 5 holds the four address bytes 10.0.0.9.
                Assert.Equal("10.0.0.9", Reply(udp, board, 2, new byte[] { 5, 4, 10, 0, 0, 9 }).IPAddress);
            }

            udp.Close();
        }

        /// <summary>
        /// Sends a board's reply with the given fields and an empty field at its end.
        /// </summary>
        private static TargetDescriptor Reply(UdpInterface udp, UdpClient board, byte method, byte[] fields)
        {
            var header = new byte[] { 0, 2, 127, 0, 0, 1, 0x45, 0x78, 0, 1, 2, 0, 0, 0, 0, 9, 0, 0, 0xC0, 0x01, 1, 0, 1, 0, 1, 0, method };
            // Field 9 with length 0 ends the reply; this is the empty field named in the test.
            byte[] reply = header.Concat(fields).Concat(new byte[] { 9, 0 }).ToArray();
            board.Send(reply, reply.Length, new IPEndPoint(IPAddress.Loopback, 0x4578));

            var watch = Stopwatch.StartNew();
            TargetDescriptor target = null;
            // Receive is polled until it returns true or two seconds pass; on timeout target stays
            // null.
            while (watch.ElapsedMilliseconds < 2000 && !udp.Receive(out target, out _))
            {
            }

            return target;
        }

        [Fact]
        public void IfconfigRejectsBadOptionsAndAddresses()
        {
            Assert.Equal((1, "Incompatible options '--dhcp' and '--ip'\n"), Cli.Run("ifconfig", Address1, "--dhcp", "--ip", Address1));
            // A name that is neither an IP nor a MAC is refused with exit code 0.
            Assert.Equal((0, "Please specify ip address or mac address.\n"), Cli.Run("ifconfig", "board1", "--dhcp"));
            // zz is not hex, so the parse error's message is printed and the exit code is 2.
            Assert.Equal((2, "Input string was not in a correct format.\n"), Cli.Run("ifconfig", "zz:00:00:00:00:01", "--dhcp"));
        }

        [Fact]
        public void IdentifyReachesTheBoard()
        {
            Assert.EndsWith("Identification successfull sent.\n", Cli.Run("identify", Address1).Output);
            Assert.Equal("udp: identify from " + Tool, LastLog(1));
            Assert.EndsWith("Identification successfull sent.\n", Cli.Run("identify", Mac2).Output);
            Assert.Equal("udp: identify from " + Tool, LastLog(2));

            // An unknown IP gets "does not respond" while an unknown MAC gets "not found", so the
            // two cases print different endings.
            Assert.EndsWith("The device does not respond.\n", Cli.Run("identify", Board.Setting("ABSENT_ADDRESS")).Output);
            Assert.EndsWith("Device not found.\n", Cli.Run("identify", Board.Setting("ABSENT_MAC")).Output);
        }
    }
}
