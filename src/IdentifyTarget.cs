/*
 * Implements the Identify command. It takes one target address and an optional source from
 * settings, and passes them with the known targets to SysLocator.Identify, with the executor as
 * the status notifier.
 */
using System;
using System.Globalization;

namespace Zalmerio.FctTool.Core
{
    internal class IdentifyTarget : CommandExecutor
    {
        private string targetAddress;
        private string interfaceSource;

        private IdentifyTarget(ToolCore parentToolCore)
            : base(parentToolCore)
        {
            Command = CommandType.Identify;
        }

        public static int Execute(ToolCore parent)
        {
            var executor = new IdentifyTarget(parent);
            return executor.Run();
        }

        protected override bool CheckArguments()
        {
            int argumentCount = Settings.GetIntSetting("ARGUMENT.COUNT", 0);

            if (argumentCount > 1)
            {
                PrintError(string.Format(CultureInfo.InvariantCulture, "Invalid number of arguments, found {0}, expected 1", argumentCount));
                return false;
            }

            targetAddress = Settings.GetStringSetting("ARGUMENT[0]");
            // Only a null address is rejected here; an empty or blank one passes, unlike the
            // checks in the other commands.
            if (targetAddress == null)
            {
                PrintError("Missing target address", "ARGUMENT[0]");
                return false;
            }

            interfaceSource = Settings.GetStringSetting("--SOURCE");

            return true;
        }

        protected override bool Execute()
        {
            try
            {
                // Any exception is printed, and Run then returns 2.
                SysLocator.Identify(ParentToolCore.Targets, targetAddress, interfaceSource, this);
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
