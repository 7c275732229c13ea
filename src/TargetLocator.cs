/*
 * Implements the LOCATE command: reads scan options from the settings, rejects conflicting
 * combinations and hands the rest to SysLocator.Scan, which fills the shared target list on the
 * parent ToolCore.
 */
namespace Zalmerio.FctTool.Core
{
    /// <summary>
    /// FctTool LOCATE command
    /// </summary>
    internal class TargetLocator : CommandExecutor
    {
        #region Constructor

        /// <summary>
        /// Private, so instances come only from the static Execute below.
        /// </summary>
        private TargetLocator(ToolCore parentToolCore)
            : base(parentToolCore)
        {
            this.Command = CommandType.Locate;
        }

        #endregion

        #region Public access

        /// <summary>
        /// Locate scanners
        /// </summary>
        /// <param name="parent">Parent ToolCore object</param>
        /// <returns>0 = no errors</returns>
        public static int Execute(ToolCore parent)
        {
            TargetLocator instance = new TargetLocator(parent);
            return instance.Run();
        }

        #endregion

        #region Local area

        /// <summary>
        /// Verify command settings
        /// </summary>
        /// <returns>True: no errors.</returns>
        protected override bool CheckArguments()
        {
            // GetIntSetting gives 5000 when --TIMEOUT is absent or not an integer; a non-numeric
            // value also records an error on the setting.
            this.searchTimeout = Settings.GetIntSetting("--TIMEOUT", 5000);
            this.searchSource = Settings.GetStringSetting("--SOURCE", null);

            string template = this.Settings.GetStringSetting("--TEMPLATE", null);
            string style = this.Settings.GetStringSetting("--STYLE", null);

            // --TEMPLATE and --STYLE are read only to reject using both; their values are not
            // kept.
            if (null != template && null != style)
            {
                PrintError("Option --template is incompatible with --style", "--TEMPLATE");
                return false;
            }

            this.fromIP = this.Settings.GetStringSetting("--FROM", null);
            this.toIP = this.Settings.GetStringSetting("--TO", null);
            this.subnetBroadcast = this.Settings.GetStringSetting("--BROADCAST", null);

            // Either --FROM or --TO alone makes --BROADCAST an error; null means the option was
            // not given, since absent options yield no string.
            if (null != this.fromIP || null != this.toIP)
            {
                if (null != this.subnetBroadcast)
                {
                    PrintError("Option --broadcast is incompatible with --from and --to", "--BROADCAST");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Execute the command
        /// </summary>
        /// <returns>True: no errors</returns>
        protected override bool Execute()
        {
            // Success is reported whenever Scan returns; the front end prints entries of Targets
            // by the index in LOCATE Change progress events.
            SysLocator.Scan(this.ParentToolCore.Targets, this.searchTimeout, this.searchSource, this.fromIP, this.toIP, this.subnetBroadcast, null, this);
            return true;
        }

        private int searchTimeout;
        private string searchSource = null;
        private string fromIP = null;
        private string toIP = null;
        private string subnetBroadcast = null;
        #endregion
    }
}
