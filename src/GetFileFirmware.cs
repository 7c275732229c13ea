/*
 * Implements the FWGetFile command over the getfile targets of a firmware's cdi script. The
 * firmware is resolved through the database or as a file path, and its cdi is loaded into a
 * MiniAnt instance. With "?" as the files ID, the matching targets are collected into
 * ParentToolCore.MiniAntTargets and reported through progress events. Any other ID runs the
 * matching target, with PATH set to the output directory.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;

using Zalmerio.FctTool.Core.Ant;

namespace Zalmerio.FctTool.Core
{
    internal class GetFileFirmware : CommandExecutor
    {
        private string firmwareName;
        private string filesId;
        private string outputDirectory;

        private GetFileFirmware(ToolCore parentToolCore)
            : base(parentToolCore)
        {
            Command = CommandType.FWGetFile;
        }

        public static int Execute(ToolCore parent)
        {
            var executor = new GetFileFirmware(parent);
            return executor.Run();
        }

        protected override bool CheckArguments()
        {
            int argumentCount = Settings.GetIntSetting("ARGUMENT.COUNT", 0);

            // Up to three arguments are accepted; the missing ones are caught by the checks below.
            if (argumentCount > 3)
            {
                PrintError(string.Format(CultureInfo.InvariantCulture, "Invalid number of arguments, found {0}, expected 3", argumentCount));
                return false;
            }

            firmwareName = Settings.GetStringSetting("ARGUMENT[0]");
            if (string.IsNullOrWhiteSpace(firmwareName))
            {
                PrintError("Missing firmware name", "ARGUMENT[0]");
                return false;
            }

            filesId = Settings.GetStringSetting("ARGUMENT[1]");
            if (string.IsNullOrWhiteSpace(filesId))
            {
                PrintError("Missing files ID", "ARGUMENT[1]");
                return false;
            }

            outputDirectory = Settings.GetStringSetting("ARGUMENT[2]");
            // The output directory may be left out only when the files ID is "?", which lists
            // targets instead of extracting.
            if (string.IsNullOrWhiteSpace(outputDirectory) && (filesId != "?"))
            {
                PrintError("Missing output directory", "ARGUMENT[2]");
                return false;
            }

            return true;
        }

        protected override bool Execute()
        {
            try
            {
                var mAnt = new MiniAnt(this);

                try
                {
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

                if (filesId == "?")
                {
                    // collect files
                    ParentToolCore.MiniAntTargets.Clear();
                    SetProgress(0, ProgressTriggerType.Init, 0);

                    foreach (var target in mAnt.SelectTargets("getfile."))
                    {
                        ParentToolCore.MiniAntTargets.Add(new MiniAntTargetDescriptor(target));
                        // Each Change carries the index of the target just added. Two targets give
                        // Init 0, Change 0, Change 1, End 2.
                        SetProgress(0, ProgressTriggerType.Change, ParentToolCore.MiniAntTargets.Count - 1);
                    }

                    SetProgress(0, ProgressTriggerType.End, ParentToolCore.MiniAntTargets.Count);
                }
                else
                {
                    // get files
                    mAnt.AddProperty("PATH", Path.GetFullPath(outputDirectory));
                    // The target name is lower-cased, so files ID "Logs" runs "getfile.logs".
                    mAnt.Execute("getfile." + filesId.ToLowerInvariant());
                }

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
