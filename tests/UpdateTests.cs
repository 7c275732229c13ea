/*
 * Runs fw-update against board 1, whose address, folder and MAC come from Board.Setting, using
 * firmware zips that carry Targets. Each test imports or writes its input first, runs the CLI,
 * then checks the output, the files in the board folder and the mode reported by Board.Mode.
 */
using System.IO;
using Xunit;

namespace Zalmerio.FctTool.Tests
{
    public class UpdateTests : Firmware
    {
        /// <summary>
        /// Each sys.update* target is offered by fw-update under its title. sysinfo stores board
        /// data as dev.* properties, and the first sysmode keeps the prior mode in before.
        /// </summary>
        private const string Targets = @"
  <target name=""sys.update"" title=""Full update"">
    <sysmode to=""${TARGET}"" mode=""BOOT"" property=""before""/>
    <upload file=""${app}"" to=""${TARGET}"" tofile=""A:\FW/app.bin""/>
    <sysinfo to=""${TARGET}"" property=""dev""/>
    <check value1=""${dev.SerialNumber}"" value2=""0"" condition=""GT""/>
    <echo>board ${dev.SystemName} ${dev.MACAddress} boot ${dev.BootVersion.Major} after ${before}</echo>
    <sysmode to=""${TARGET}"" mode=""${RESTART}""/>
  </target>
  <property name=""docs.dir"" value=""A:\DOCS""/>
  <target name=""sys.update.docs"" title=""Documents only"">
    <sysmode to=""${TARGET}"" mode=""BOOT""/>
    <upload filepropertylist=""${docs}"" to=""${TARGET}"" todir=""${docs.dir}""/>
  </target>
  <target name=""sys.update.raw"" title=""Application, board already in BOOT"">
    <upload file=""${app}"" to=""${TARGET}"" tofile=""A:\SYSTEM""/>
  </target>";

        private static readonly string Address = Board.Setting("BOARD1_ADDRESS");
        private static readonly string Folder1 = Board.Setting("BOARD1_DIR");

        [Fact]
        public void UpdateRunsSysUpdateTargets()
        {
            Cli.Run("fw-import", this.Zip("board.zip", "Board", "2.0", Targets));
            Assert.Equal(
                (0, "Full update (sys.update)\nDocuments only (sys.update.docs)\nApplication, board already in BOOT (sys.update.raw)\n"),
                Cli.Run("fw-update", "Board-2.0", "?"));

            // With no suffix, sys.update runs. The progress line shows 40 stars and size/size,
            // A:\FW/app.bin lands as FW/app.bin in the board folder, and the last sysmode leaves
            // the board in RUN.
            var run = Cli.Run("fw-update", "Board-2.0", Address);
            Assert.Equal(0, run.Code);
            int size = AppContent.Length;
            Assert.Contains($"Upload file 'app.bin' to target '{Address}'\n", run.Output);
            Assert.Contains($"{new string('*', 40)}  {size}/{size}\r\n", run.Output);
            Assert.Contains($"board BOARD-1 {Board.Setting("BOARD1_MAC").ToUpperInvariant()} boot 2 after ", run.Output);
            Assert.Equal(AppContent, System.IO.File.ReadAllText(Path.Combine(Folder1, "FW", "app.bin")));
            Assert.Equal("RUN", Board.Mode(1));

            // before holds RUN, left by the previous update. With --norestart the board stays in
            // BOOT afterwards.
            Assert.Contains("after RUN", Cli.Run("fw-update", "Board-2.0", Address, "--norestart").Output);
            Assert.Equal("BOOT", Board.Mode(1));

            // The extra word docs selects sys.update.docs.
            Assert.Equal(0, Cli.Run("fw-update", "Board-2.0", Address, "docs").Code);
            Assert.Equal("readme line 1\nreadme line 2\n", System.IO.File.ReadAllText(Path.Combine(Folder1, "DOCS", "readme.txt")));
        }

        [Fact]
        public void ForceUploadsRawFileToSystem()
        {
            Cli.Run("ant", this.File("boot.xml", $@"<project><target name=""boot""><sysmode to=""{Address}"" mode=""boot""/></target></project>"), "boot");
            Assert.Equal("BOOT", Board.Mode(1));

            string raw = this.File("raw.bin", "raw image\n");
            // --force accepts a plain file that is not firmware and writes it as SYSTEM on the
            // board, which is already in BOOT. Without --force the same file is rejected.
            Assert.Equal(0, Cli.Run("fw-update", raw, Address, "--force").Code);
            Assert.Equal("raw image\n", System.IO.File.ReadAllText(Path.Combine(Folder1, "SYSTEM")));

            Assert.Equal((2, $"'{raw}' is not a valid firmware file\n"), Cli.Run("fw-update", raw, Address));
            Assert.Equal((2, "'none.bin' file not found\n"), Cli.Run("fw-update", "none.bin", Address));
        }

        [Fact]
        public void UpdateErrors()
        {
            Cli.Run("fw-import", this.Zip("board.zip", "Board", "2.0", Targets));
            Assert.Equal((1, "Missing target address\n"), Cli.Run("fw-update", "Board-2.0"));
            // The extra argument is appended to sys.update., so nope names a target that Targets
            // does not define.
            Assert.Equal((2, "Target 'sys.update.nope' not found\n"), Cli.Run("fw-update", "Board-2.0", Address, "nope"));
            Assert.Equal((2, "Invalid target address\nInvalid target address\n"), Cli.Run("fw-update", "Board-2.0", "board1", "raw"));

            // An address with no board behind it exits with code 2 after printing that the system
            // is stopping.
            var run = Cli.Run("fw-update", "Board-2.0", Board.Setting("ABSENT_ADDRESS"));
            Assert.Equal(2, run.Code);
            Assert.StartsWith($"system '{Board.Setting("ABSENT_ADDRESS")}' stopping...\n", run.Output);
        }
    }
}
