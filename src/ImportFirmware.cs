/*
 * Implements the firmware import command: it takes a single filename argument whose last path
 * segment may be a wildcard pattern, and imports every matching file in that directory in turn.
 * For each file, the archive's cdi script runs its "pre.import" target, the firmware is imported,
 * and the imported firmware's own cdi script runs "post.import".
 */
using System;
using System.Globalization;
using System.IO;
using Zalmerio.FctTool.Core.Ant;
using System.Reflection;

namespace Zalmerio.FctTool.Core
{
    internal class ImportFirmware : CommandExecutor
    {
        private string firmwareFileName;

        private ImportFirmware(ToolCore parentToolCore)
            : base(parentToolCore)
        {
            Command = CommandType.FWImport;
        }

        public static int Execute(ToolCore parent)
        {
            var executor = new ImportFirmware(parent);
            return executor.Run();
        }

        protected override bool CheckArguments()
        {
            int argumentCount = Settings.GetIntSetting("ARGUMENT.COUNT", 0);

            // Zero arguments passes this check; the empty ARGUMENT[0] check below then rejects it.
            if (argumentCount > 1)
            {
                PrintError(string.Format(CultureInfo.InvariantCulture, "Invalid number of arguments, found {0}, expected 1", argumentCount));
                return false;
            }

            firmwareFileName = Settings.GetStringSetting("ARGUMENT[0]");
            if (string.IsNullOrWhiteSpace(firmwareFileName))
            {
                PrintError("Missing firmware filename", "ARGUMENT[0]");
                return false;
            }

            return true;
        }

        protected override bool Execute()
        {
            try
            {
                string fwDir = Path.GetDirectoryName(Path.GetFullPath(firmwareFileName));
                string fileGlob = Path.GetFileName(firmwareFileName);
                foreach (string fwFile in Directory.GetFiles(fwDir, fileGlob))
                {
                    ImportFirmwareFile(fwFile);
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any exception other than FctToolException, such as a missing directory, stops
                // the remaining files and fails the command.
                PrintError(ex.Message);
                return false;
            }
        }

        private void ImportFirmwareFile(string fileName)
        {
            try
            {
                var miniAnt = new MiniAnt(this);
                string cdiFile = ParentToolCore.Firmwares.GetCdiPath(fileName);
                // An archive without a cdi file is skipped with a message rather than an error, so
                // other matches still import.
                if (string.IsNullOrEmpty(cdiFile))
                {
                    PrintMessage(string.Format(CultureInfo.InvariantCulture,
                        "Missing cdi file into firmware archive {0}.", fileName));
                    return;
                }
                miniAnt.Load(cdiFile);
                miniAnt.ExecuteIfExist("pre.import");

                var importedFirmware = ParentToolCore.Firmwares.Import(fileName);
                miniAnt = new MiniAnt(this);
                // The post-import script is loaded afresh from the imported firmware, looked up by
                // its Id rather than by the archive path.
                cdiFile = ParentToolCore.Firmwares.GetCdiPath(importedFirmware.Id);
                miniAnt.Load(cdiFile);
                miniAnt.ExecuteIfExist("post.import");
            }
            catch (FctToolException ex)
            {
                // Reported as a message only, so the loop in Execute goes on to the next file.
                PrintMessage(ex.Message);
            }
        }
    }
}
