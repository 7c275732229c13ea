/*
 * Checks ToolCore both through the command line and as a library. It covers exit codes and text
 * for version, help and unknown commands, the events a client receives, and how arguments and
 * options become settings that GetSettingInfo reads after Run.
 */
using System.Collections.Generic;
using Xunit;
using Zalmerio.FctTool.Core;

namespace Zalmerio.FctTool.Tests
{
    public class ToolCoreTests
    {
        [Fact]
        public void VersionHelpAndUnknownCommand()
        {
            var run = Cli.Run("--version", "--versionid", "--help");
            Assert.Equal(0, run.Code);
            Assert.Contains("Zalmerio - FctTool-Cli - Ver. 1.0.0", run.Output);
            Assert.Contains("Version id = 1.0.0", run.Output);
            Assert.Contains("Use: FctTool-Cli [COMMAND] [ARGUMENTS] [OPTIONS]", run.Output);

            // Running with no arguments at all succeeds and prints nothing.
            Assert.Equal((0, string.Empty), Cli.Run());

            run = Cli.Run("bogus");
            Assert.Equal(1, run.Code);
            Assert.Equal("Invalid command 'bogus'", run.Output.Trim());
        }

        [Fact]
        public void ClientGetsEventsAndSettingErrors()
        {
            var core = new ToolCore();
            var messages = new List<string>();
            var commands = new List<CommandTriggerType>();
            core.MessageTriggerEvent += (sender, e) => messages.Add(e.EventType + ":" + e.Message);
            core.CommandTriggerEvent += (sender, e) => commands.Add(e.EventType);

            // FW-DELETE without a name returns 1 and raises one Error message between Begin and
            // Error command events. The error is also attached to the ARGUMENT[0] setting.
            Assert.Equal(1, core.Run(new[] { "FW-DELETE" }));
            Assert.Equal(new[] { "Error:Missing firmware name" }, messages.ToArray());
            Assert.Equal(new[] { CommandTriggerType.Begin, CommandTriggerType.Error }, commands.ToArray());
            Assert.Equal("Missing firmware name", core.GetSettingInfo("ARGUMENT[0]").Error);
        }

        [Fact]
        public void OptionsMatchWithoutCaseAndTakeTheirWords()
        {
            var core = new ToolCore();
            // Settings are filled even though Bogus is not a valid command. Each option takes the
            // following words up to the next option, so --From gets x and y, while --flag gets
            // none and reads as true.
            core.Run(new[] { "Bogus", "a", "b", "--From", "x", "y", "--flag" });
            Assert.Equal("Bogus", core.GetSettingInfo("COMMAND").Value);
            Assert.Equal("a", core.GetSettingInfo("ARGUMENT").Value);
            Assert.Equal(2, core.GetSettingInfo("ARGUMENT.COUNT").Value);
            Assert.Equal("b", core.GetSettingInfo("ARGUMENT[1]").Value);
            Assert.Equal("y", core.GetSettingInfo("--FROM[1]").Value);
            Assert.Equal(2, core.GetSettingInfo("--from.COUNT").Value);
            Assert.Equal(true, core.GetSettingInfo("--FLAG").Value);
            // An absent option reads as false, but any index into it gives null, as does an index
            // past the last word of a present option.
            Assert.Null(core.GetSettingInfo("--ABSENT[0]"));
            Assert.Equal(false, core.GetSettingInfo("--ABSENT").Value);
            Assert.Equal("default", core.Settings.GetStringSetting("--ABSENT", "default"));
            Assert.Null(core.GetSettingInfo("--FROM[2]"));
        }
    }
}
