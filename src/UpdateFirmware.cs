/*
 * Implements FW-UPDATE: takes a firmware name, a target address and an optional update id, then
 * runs a miniAnt update script from the firmware's descriptor or, with --FORCE, uploads a plain
 * file directly. The name is first resolved through the firmware database, and only if that fails
 * is it treated as a file on disk. With "?" as id, update targets are listed instead of run,
 * filling the shared miniAnt target list and reporting each index on progress channel 2.
 */
using System;
using System.Globalization;
using System.IO;
using Zalmerio.FctTool.Core.Ant;

namespace Zalmerio.FctTool.Core
{
    /// <summary>
    /// FctTool UPDATE command
    /// </summary>
    internal class UpdateFirmware : CommandExecutor
    {
        #region Constructor

        private UpdateFirmware(ToolCore parentToolCore)
            : base(parentToolCore)
        {
            this.Command = CommandType.FWUpdate;
        }

        #endregion

        #region Public access

        /// <summary>
        /// Update firmware
        /// </summary>
        /// <param name="parent">Parent ToolCore object</param>
        /// <returns>0 = no errors</returns>
        public static int Execute(ToolCore parent)
        {
            UpdateFirmware instance = new UpdateFirmware(parent);
            return instance.Run();
        }

        #endregion

        #region Local area

        /// <summary>
        /// Translate between an indexed argument and command alias 
        /// </summary>
        /// <param name="argumentId">Settings argument</param>
        /// <returns>Command alias</returns>
        protected override string TranslateArgumentId(string argumentId)
        {
            // Maps names used in error reports, such as SOURCE and TARGET below, to their
            // positional settings; other names use the base mapping.
            switch (argumentId.ToUpperInvariant())
            {
                case "SOURCE": return "ARGUMENT[0]";
                case "TARGET": return "ARGUMENT[1]";

                default:
                    return base.TranslateArgumentId(argumentId);
            }
        }

        /// <summary>
        /// Verify command settings
        /// </summary>
        /// <returns>True: no errors.</returns>
        protected override bool CheckArguments()
        {
            // The count excludes the command word, so source, target and update id give 3; fewer
            // are allowed here and caught by the checks that follow.
            int argCount = this.Settings.GetIntSetting("ARGUMENT.COUNT", 0);
            if (argCount > 3)
            {
                PrintError(
                    string.Format(CultureInfo.InvariantCulture, "Invalid number of arguments, found {0}, expected 3", argCount), 
                    null);

                return false;
            }

            this.firmwareName = this.Settings.GetStringSetting("ARGUMENT[0]", null);
            if (string.IsNullOrWhiteSpace(this.firmwareName))
            {
                this.PrintError("Missing firmware name", "SOURCE");
                return false;
            }

            this.targetAddress = this.Settings.GetStringSetting("ARGUMENT[1]", null);
            if (string.IsNullOrWhiteSpace(this.targetAddress))
            {
                this.PrintError("Missing target address", "TARGET");
                return false;
            }

            // Optional update id; null when absent selects the default sys.update action in
            // Execute.
            this.firmwareId = this.Settings.GetStringSetting("ARGUMENT[2]", null);
            this.targetNoRestart = this.Settings.GetBoolSetting("--NORESTART", false);

            // Two arguments with "?" as target, e.g. FW-UPDATE pkg ?, mean list update ids: the
            // address is cleared and the id becomes "?". With three arguments a "?" target stays
            // an address.
            if (argCount == 2 && this.targetAddress == "?")
            {
                this.targetAddress = string.Empty;
                this.firmwareId = "?";
            }

            return true;
        }

        /// <summary>
        /// Execute the command
        /// </summary>
        /// <returns>True: no errors</returns>
        protected override bool Execute()
        {
            try
            {
                MiniAnt myMiniAnt = new MiniAnt(this);
                // An empty result means the name is not a known firmware, so it is tried as a file
                // path.
                string cdiPath = this.ParentToolCore.Firmwares.GetCdiPath(this.firmwareName);
                if (!string.IsNullOrWhiteSpace(cdiPath))
                {
                    myMiniAnt.Load(cdiPath);
                }
                else if (File.Exists(this.firmwareName))
                {
                    // A plain file is accepted only with --FORCE, which uploads it to A:\SYSTEM on
                    // the target and skips the script, properties and id handling below.
                    if (this.Settings.GetBoolSetting("--FORCE", false))
                    {
                        FileUpload.Upload(this.firmwareName, this.targetAddress, "A:\\SYSTEM", this);
                        return true;
                    }

                    string txt = string.Format(CultureInfo.InvariantCulture, "'{0}' is not a valid firmware file", this.firmwareName);
                    this.PrintError(txt, "SOURCE");
                    return false;
                }
                else
                {
                    string txt = string.Format(CultureInfo.InvariantCulture, "'{0}' file not found", this.firmwareName);
                    this.PrintError(txt, "SOURCE");
                    return false;
                }

                myMiniAnt.AddProperty("TARGET", this.targetAddress);
                // RESTART is empty with --NORESTART, otherwise the run-mode constant; both
                // properties are set before any target is executed or listed.
                myMiniAnt.AddProperty("RESTART", this.targetNoRestart ? string.Empty : TargetConstants.TargetModeRun);

                if (!string.IsNullOrWhiteSpace(this.firmwareId))
                {
                    if ("?" == this.firmwareId)
                    {
                        // Clearing first makes reported indexes start at 0 and match positions in
                        // the list that the front end reads back by index.
                        this.ParentToolCore.MiniAntTargets.Clear();
                        this.SetProgress(2, ProgressTriggerType.Init, 0);

                        // The default target, if present, is listed first, then every target whose
                        // name starts with sys.update.
                        Target def = myMiniAnt.GetTargetByName("sys.update");
                        if (null != def)
                        {
                            this.ParentToolCore.MiniAntTargets.Add(new MiniAntTargetDescriptor(def));
                            // The Change value is the index of the descriptor just added, e.g. 0
                            // for the first; End carries the total count.
                            this.SetProgress(2, ProgressTriggerType.Change, this.ParentToolCore.MiniAntTargets.Count - 1);
                        }

                        foreach (Target t in myMiniAnt.SelectTargets("sys.update."))
                        {
                            this.ParentToolCore.MiniAntTargets.Add(new MiniAntTargetDescriptor(t));
                            this.SetProgress(2, ProgressTriggerType.Change, this.ParentToolCore.MiniAntTargets.Count - 1);
                        }

                        this.SetProgress(2, ProgressTriggerType.End, this.ParentToolCore.MiniAntTargets.Count);
                        return true;
                    }
                    else
                    {
                        // A given id selects a named target, e.g. id boot runs sys.update.boot.
                        myMiniAnt.Execute("sys.update." + this.firmwareId);
                        return true;
                    }
                }
                else if (myMiniAnt.HasTarget("sys.update"))
                {
                    myMiniAnt.Execute("sys.update");
                    return true;
                }
                else
                {
                    // No id and no default target: the error falls through to the false return.
                    this.PrintError("Missing default action in firmware descriptor file, please specify the update id", null);
                }
            }
            catch (Exception ex)
            {
                // Any exception from loading, uploading or running the script is reported as an
                // error and the command fails.
                this.PrintError(ex.Message, null);
            }

            return false;
        }

        private string firmwareName = null;
        private string targetAddress = null;
        private bool targetNoRestart = false;
        private string firmwareId = null;
        #endregion
    }
}
