/*
 * Implements the FWDelete command. It takes exactly one firmware name, asks the firmware database
 * to delete it, and turns any exception into a printed error.
 */
using System;
using System.Globalization;

namespace Zalmerio.FctTool.Core
{
    internal class DeleteFirmware : CommandExecutor
    {
        private string firmwareName;

        private DeleteFirmware(ToolCore parentToolCore)
            : base(parentToolCore)
        {
            Command = CommandType.FWDelete;
        }

        public static int Execute(ToolCore parent)
        {
            var executor = new DeleteFirmware(parent);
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

            // The name is matched against firmware Ids in the database, so it must take the
            // Name-Version form.
            firmwareName = Settings.GetStringSetting("ARGUMENT[0]");
            if (string.IsNullOrWhiteSpace(firmwareName))
            {
                PrintError("Missing firmware name", "ARGUMENT[0]");
                return false;
            }

            return true;
        }

        protected override bool Execute()
        {
            try
            {
                // Delete throws FctToolException for an unknown Id. That error ends up in the
                // catch below, and Run returns 2.
                ParentToolCore.Firmwares.Delete(firmwareName);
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
