/*
 * Implements the FWGetInfo command. It resolves one firmware from the database or from a file,
 * prints its name, title, version and Id, then loads its cdi script into MiniAnt. If the script
 * has a getinfo target, that target is run so the script can report more. Failures are printed; a
 * bad or missing file is also recorded on ARGUMENT[0].
 */
using System;
using System.Globalization;
using System.IO;

using Zalmerio.FctTool.Core.Ant;

namespace Zalmerio.FctTool.Core
{
    internal class GetInfoFirmware : CommandExecutor
    {
        private string firmwareName;

        private GetInfoFirmware(ToolCore parentToolCore)
            : base(parentToolCore)
        {
            Command = CommandType.FWGetInfo;
        }

        public static int Execute(ToolCore parent)
        {
            var executor = new GetInfoFirmware(parent);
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
                // Names that are not database Ids are loaded from disk here. An archive without a
                // cdi entry throws, and the outer catch prints that error.
                var firmware = ParentToolCore.Firmwares.GetDescriptor(firmwareName);
                if (firmware == null)
                {
                    throw new FctToolException(string.Format(CultureInfo.InvariantCulture, "Firmware '{0}' not found", firmwareName));
                }

                PrintMessage(string.Format(CultureInfo.InvariantCulture, "Name: {0}", firmware.Name));
                PrintMessage(string.Format(CultureInfo.InvariantCulture, "Title: {0}", firmware.Title));
                PrintMessage(string.Format(CultureInfo.InvariantCulture, "Version: {0}", firmware.Version));
                PrintMessage(string.Format(CultureInfo.InvariantCulture, "Id: {0}", firmware.Id));

                var mAnt = new MiniAnt(this);

                try
                {
                    // The cdi path is resolved again by the same name-or-file rule, this time for
                    // the script.
                    string cdiPath = ParentToolCore.Firmwares.GetCdiPath(firmwareName);
                    if (!string.IsNullOrWhiteSpace(cdiPath))
                    {
                        mAnt.Load(cdiPath);
                    }
                    else
                    {
                        string message = string.Format(CultureInfo.InvariantCulture, "'{0}' is not a valid firmware file", firmwareName);
                        PrintError(message);
                        Settings.SetErrorSetting("ARGUMENT[0]", message);
                        return false;
                    }
                }
                catch (FileNotFoundException ex)
                {
                    PrintError(ex.Message);
                    Settings.SetErrorSetting("ARGUMENT[0]", "File not found");
                    return false;
                }

                // A firmware without a getinfo target still succeeds, after the four lines above
                // have been printed.
                mAnt.ExecuteIfExist("getinfo");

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
