/*
 * Implements the Ant command. It loads a script file into a MiniAnt instance and runs one named
 * target in it. Both the file name and the target name are required arguments. Any exception from
 * loading or running is printed, and Run then returns 2.
 */
using System;
using System.Globalization;

using Zalmerio.FctTool.Core.Ant;

namespace Zalmerio.FctTool.Core
{
    internal class MiniAntExecutor : CommandExecutor
    {
        private string antFileName;
        private string targetName;

        private MiniAntExecutor(ToolCore parentToolCore)
            : base(parentToolCore)
        {
            Command = CommandType.Ant;
        }

        public static int Execute(ToolCore parent)
        {
            var executor = new MiniAntExecutor(parent);
            return executor.Run();
        }

        protected override bool CheckArguments()
        {
            int argumentCount = Settings.GetIntSetting("ARGUMENT.COUNT", 0);

            // More than two arguments is an error; fewer are caught by the checks below.
            if (argumentCount > 2)
            {
                PrintError(string.Format(CultureInfo.InvariantCulture, "Invalid number of arguments, found {0}, expected 2", argumentCount));
                return false;
            }

            antFileName = Settings.GetStringSetting("ARGUMENT[0]");
            if (string.IsNullOrWhiteSpace(antFileName))
            {
                PrintError("Missing filename", "ARGUMENT[0]");
                return false;
            }

            targetName = Settings.GetStringSetting("ARGUMENT[1]");
            if (string.IsNullOrWhiteSpace(targetName))
            {
                PrintError("Missing target name", "ARGUMENT[1]");
                return false;
            }

            return true;
        }

        protected override bool Execute()
        {
            try
            {
                // Each run uses a new MiniAnt with the executor as its notifier, so the script's
                // output is tagged with the Ant command.
                var miniAnt = new MiniAnt(this);
                miniAnt.Load(antFileName);
                miniAnt.Execute(targetName);
                return true;
            }
            catch (Exception ex)
            {
                PrintError(ex.Message);
                return false;
            }
        }
    }
}
