using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.IO;
using Zalmerio.CommandLine;
using Zalmerio.FctTool.Core.Properties;

namespace Zalmerio.FctTool.Core
{
    /// <summary>
    /// Library entry point of TagExpert Tool Core
    /// </summary>
    public class ToolCore
    {
        #region Construction and event definitions

        /// <summary>
        /// Create a new instance of the ToolCore class
        /// </summary>
        public ToolCore()
        {
            // The four members are built before any handler is attached, so nothing they do in
            // their constructors can reach the message, progress or command events.
            this.Settings = new ToolSettings(this);
            this.Firmwares = new FirmwareDatabase(this);
            this.Targets = new TargetDatabase(this);
            this.MiniAntTargets = new MiniAntTargetDatabase(this);
        }

        /// <summary>
        /// This event is fired when a TagExpert command changes a status or ends
        /// </summary>
        /// <remarks>
        /// Registered event handlers can get status information based on the CommandType property of the CommandTriggerEventArgs type
        /// </remarks>
        public event EventHandler<CommandTriggerEventArgs> CommandTriggerEvent;

        /// <summary>
        /// This event is fired when a TagExpert command needs to update some progress information
        /// </summary>
        /// <remarks>
        /// Registered event handlers can get progress information based on the CommandType property of the CommandTriggerEventArgs type
        /// </remarks>
        public event EventHandler<ProgressTriggerEventArgs> ProgressTriggerEvent;

        /// <summary>
        /// This event is fired when a TagExpert command needs to print an message to its client
        /// </summary>
        /// <remarks>
        /// Registered event handlers can get progress information based on the CommandType property of the CommandTriggerEventArgs type.
        /// The type of the message is specified by the MessageType property
        /// </remarks>
        public event EventHandler<MessageTriggerEventArgs> MessageTriggerEvent;

        #endregion

        #region Properties

        internal ToolSettings Settings { get; private set; }
        internal FirmwareDatabase Firmwares { get; private set; }
        internal TargetDatabase Targets { get; private set; }
        internal MiniAntTargetDatabase MiniAntTargets { get; private set; }

        #endregion

        #region Methods

        /// <summary>
        /// Execute one TagExpert command.
        /// </summary>
        /// <param name="args">Tool settings, command and arguments list</param>
        /// <returns>Error code: 0 = no error</returns>
        public int Run(string[] args)
        {
            // Null entries become empty strings first, so the argument parser and settings never
            // see a null element; a null args array itself still fails on its Length.
            if (!this.Settings.Init(RemoveNullArguments(args)))
            {
                return 1;
            }

            // Version and help are printed in addition to the command, not instead of it: with no
            // COMMAND the run still ends with exit code 0 after printing.
            if (this.Settings.GetBoolSetting("--VERSION", false))
            {
                PrintVersion(false);
            }

            if (this.Settings.GetBoolSetting("--VERSIONID", false))
            {
                PrintVersion(true);
            }

            if (this.Settings.GetBoolSetting("--HELP", false))
            {
                PrintHelp();
            }

            return ExecuteCommand();
        }

        /// <summary>
        /// Get a descripor of one firmware in the local firmware database
        /// </summary>
        /// <param name="index">Index to the firmware to search in the local firmware database</param>
        /// <returns>Descriptor of the selected firmware</returns>
        public FirmwareDescriptor GetFirmwareDescriptorByIndex(int index)
        {
            return this.Firmwares.GetByIndex(index);
        }

        /// <summary>
        /// Get the descriptor of one detected scanner
        /// </summary>
        /// <param name="index">Index to the detected scanner</param>
        /// <returns>Descriptor of the selected scanner</returns>
        public TargetDescriptor GetTargetDescriptorByIndex(int index)
        {
            return this.Targets.GetByIndex(index);
        }

        /// <summary>
        /// Get a descriptor of one miniAnt script action.
        /// </summary>
        /// <param name="index">Index to the miniAnt script action</param>
        /// <returns>Descriptor of the selected miniAnt scrip action</returns>
        public MiniAntTargetDescriptor GetMiniAntTargetDescriptorByIndex(int index)
        {
            return this.MiniAntTargets.GetByIndex(index);
        }

        /// <summary>
        /// Get information about one setting value
        /// </summary>
        /// <param name="settingId">Name of the setting</param>
        /// <returns>Information about the setting</returns>
        public SettingInfo GetSettingInfo(string settingId)
        {
            return this.Settings.GetSettingInfo(settingId);
        }

        #endregion

        #region Local area methods

        /// <summary>
        /// Every output goes through the events; with no handler attached, errors, warnings and
        /// messages are dropped silently.
        /// </summary>
        internal void PrintError(CommandType command, string text)
        {
            if (null != this.MessageTriggerEvent)
            {
                this.MessageTriggerEvent(this, new MessageTriggerEventArgs(MessageTriggerType.Error, command, text));
            }
        }

        internal void PrintWarning(CommandType command, string text)
        {
            if (null != this.MessageTriggerEvent)
            {
                this.MessageTriggerEvent(this, new MessageTriggerEventArgs(MessageTriggerType.Warning, command, text));
            }
        }

        internal void PrintMessage(CommandType command, string text)
        {
            if (null != this.MessageTriggerEvent)
            {
                this.MessageTriggerEvent(this, new MessageTriggerEventArgs(MessageTriggerType.Message, command, text));
            }
        }

        /// <summary>
        /// The progress index lets one command report several independent streams; the console
        /// client treats index 0 as the bar and index 2 as a list of update actions.
        /// </summary>
        internal void SetProgress(CommandType command, int progressIndex, ProgressTriggerType type, int value)
        {
            if (null != this.ProgressTriggerEvent)
            {
                this.ProgressTriggerEvent(this, new ProgressTriggerEventArgs(type, command, progressIndex, value));
            }
        }

        internal void RaiseCommandTrigger(CommandType command, CommandTriggerType type)
        {
            if (null != this.CommandTriggerEvent)
            {
                this.CommandTriggerEvent(this, new CommandTriggerEventArgs(type, command));
            }
        }

        /// <summary>
        /// Company, product and version come from assembly attributes of the executing assembly; a
        /// missing attribute leaves its part empty rather than failing.
        /// </summary>
        private void PrintVersion(bool extendedInformation)
        {
            Assembly entryAsm = Assembly.GetExecutingAssembly();
            string companyName = string.Empty;
            string productName = string.Empty;
            string version = string.Empty;

            object[] attributes = entryAsm.GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
            if (attributes.Length != 0)
            {
                companyName = (attributes[0] as AssemblyCompanyAttribute).Company;
            }

            attributes = entryAsm.GetCustomAttributes(typeof(AssemblyProductAttribute), false);
            if (attributes.Length != 0)
            {
                productName = (attributes[0] as AssemblyProductAttribute).Product;
            }

            attributes = entryAsm.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false);
            if (attributes.Length != 0)
            {
                version = (attributes[0] as AssemblyInformationalVersionAttribute).InformationalVersion;
            }

            this.PrintMessage(CommandType.None, string.Format(CultureInfo.InvariantCulture, "{0} - {1} - Ver. {2}", companyName, productName, version));
            if (extendedInformation)
            {
                // The extended line adds the value of the hgversion string resource.
                this.PrintMessage(CommandType.None, string.Format(CultureInfo.InvariantCulture, "Version id = {0}", Resources.hgversion));
            }
        }

        private void PrintHelp()
        {
            string cmdName;
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false);
                // This fallback name is used only when the assembly carries no product attribute.
                cmdName = "FctTool-Cli";
                if (attributes.Length != 0)
                {
                    cmdName = (attributes[0] as AssemblyProductAttribute).Product;
                }
            }

            this.PrintVersion(false);
            this.PrintMessage(CommandType.None, string.Empty);
            this.PrintMessage(CommandType.None, string.Format(CultureInfo.InvariantCulture, "Use: {0} [COMMAND] [ARGUMENTS] [OPTIONS]", cmdName));
        }

        private int ExecuteCommand()
        {
            // An empty or whitespace command is not an error: the method returns 0 and nothing is
            // executed.
            string cmd = this.Settings.GetStringSetting("COMMAND", string.Empty);
            if (!string.IsNullOrWhiteSpace(cmd))
            {
                // Command names match case-insensitively, so "fw-list" and "FW-LIST" select the
                // same command.
                switch (cmd.ToUpperInvariant())
                {
                    case "FW-UPDATE": return UpdateFirmware.Execute(this);
                    case "FW-IMPORT": return ImportFirmware.Execute(this);
                    case "FW-LIST": return ListFirmware.Execute(this);
                    case "FW-DELETE": return DeleteFirmware.Execute(this);
                    case "FW-REFRESH": return RefreshFirmware.Execute(this);
                    case "FW-GETFILE": return GetFileFirmware.Execute(this);
                    case "FW-INFO": return GetInfoFirmware.Execute(this);
                    case "LOCATE": return TargetLocator.Execute(this);
                    case "IFCONFIG": return ConfigureInterface.Execute(this);
                    case "IDENTIFY": return IdentifyTarget.Execute(this);
                    case "ANT": return MiniAntExecutor.Execute(this);

                    default:
                        {
                            string txt = string.Format(CultureInfo.InvariantCulture, "Invalid command '{0}'", cmd);
                            this.PrintError(CommandType.None, txt);
                        }
                        break;
                }

                // Reached only after an unknown command has been reported, so an invalid command
                // always yields exit code 1.
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Returns a new array of the same length; the caller's array is not modified.
        /// </summary>
        private string[] RemoveNullArguments(string[] args)
        {
            string[] result = new string[args.Length];
            for (int i = 0; i < args.Length; i++)
            {
                result[i] = args[i] ?? string.Empty;
            }

            return result;
        }
        #endregion
    }

    #region Tool settings

    /// <summary>
    /// Deals with tool settings and arguments.
    /// </summary>
    internal class ToolSettings
    {
        #region Constructor

        /// <summary>
        /// Create a new instance of the ToolSettings class.
        /// </summary>
        /// <param name="parent">ToolCore parent object</param>
        internal ToolSettings(ToolCore parent)
        {
            this.parentToolCore = parent;
            this.allSettings = new Dictionary<string, SettingInfo>();
        }

        #endregion

        #region Public access

        /// <summary>
        /// Throws NullReferenceException when the assembly has no product attribute, because
        /// productInfoAttribute is then null.
        /// </summary>
        internal static string GetCommonDataDirectory()
        {
            object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false);

            AssemblyProductAttribute productInfoAttribute = null;
            if (attributes.Length != 0)
            {
                productInfoAttribute = attributes[0] as AssemblyProductAttribute;
            }

            return Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), productInfoAttribute.Product);
        }

        /// <summary>
        /// Parse command settings
        /// </summary>
        /// <param name="args">Application and commands arguments</param>
        /// <returns>True: no errors</returns>
        internal bool Init(string[] args)
        {
            // The parser is rebuilt on every Init, so settings never carry over between runs on
            // the same instance.
            this.parseArguments = new ParseArguments(true, false, true);
            this.parseArguments.Parse(args);

            this.allSettings.Clear();
            // The unnamed value at index 0 is the command word; the positional arguments that
            // follow it are stored from index 1 on.
            this.allSettings.Add("COMMAND", new SettingInfo("COMMAND",  this.parseArguments.GetValue(string.Empty)));

            // Store the other arguments in a dictionary
            int argIndex = 1;
            while (true)
            {
                string arg = this.parseArguments.GetValueByIndex(string.Empty, argIndex);
                if (null == arg)
                {
                    break;
                }

                string argName = string.Format(CultureInfo.InvariantCulture, "ARGUMENT[{0}]", argIndex - 1);
                this.allSettings.Add(argName, new SettingInfo(argName, arg));
                ++argIndex;
            }

            this.allSettings.Add("ARGUMENT", new SettingInfo("ARGUMENT", this.parseArguments.GetValueByIndex(string.Empty, 1)));
            // The count also excludes the command word, so the example above gives ARGUMENT.COUNT
            // = 2, and 0 when there is no command word.
            this.allSettings.Add("ARGUMENT.COUNT", new SettingInfo("ARGUMENT.COUNT", Math.Max(0, this.parseArguments.GetValueCount(string.Empty) - 1)));

            return true;
        }

        /// <summary>
        /// Options are loaded lazily on first lookup and cached in allSettings; later lookups for
        /// the same base name never consult the parser again.
        /// </summary>
        internal SettingInfo GetSettingInfo(string settingId)
        {
            SettingInfo result;

            this.allSettings.TryGetValue(settingId, out result);
            if (null == result)
            {
                // Check if the name is a child reference
                int childIndex = settingId.IndexOfAny(new char[] { '.', '[' });
                // Only the base name before the first '.' or '[' is looked up in the parser:
                // "--FROM[1]" and "--FROM.COUNT" both resolve through "--FROM".
                string baseId = (childIndex > 0) ? settingId.Substring(0, childIndex) : settingId;
                if (!this.allSettings.ContainsKey(baseId))
                {
                    // Value not loaded yet
                    if (this.parseArguments.Exists(baseId))
                    {
                        int valueCount = this.parseArguments.GetValueCount(baseId);
                        // An option given with no value is stored as the boolean true.
                        if (0 == valueCount)
                        {
                            // Boolean flag
                            this.allSettings.Add(baseId, new SettingInfo(baseId, true));
                        }
                        else
                        {
                            // Parameter
                            this.allSettings.Add(baseId, new SettingInfo(baseId, this.parseArguments.GetValue(baseId)));

                            // It may be an array
                            for (int i = 0; i < valueCount; i++)
                            {
                                // Each value is also stored by index, so "--X a b" yields --X,
                                // --X[0]=a and --X[1]=b.
                                string path = string.Format(CultureInfo.InvariantCulture, "{0}[{1}]", baseId, i);
                                this.allSettings.Add(path, new SettingInfo(path, this.parseArguments.GetValueByIndex(baseId, i)));
                            }
                        }
                    }
                    else if (childIndex < 0)
                    {
                        // Not found, set a default value
                        this.allSettings.Add(baseId, new SettingInfo(baseId, false));
                    }

                    // Add a count property
                    string idCount = string.Format(CultureInfo.InvariantCulture, "{0}.COUNT", baseId);
                    // The count entry is stored even for absent options, so a later "NAME.COUNT"
                    // lookup finds a stored value instead of reparsing; a child lookup has stored
                    // it already when the base name comes later.
                    this.allSettings[idCount] = new SettingInfo(idCount, this.parseArguments.GetValueCount(baseId));

                    // Try again to find the key
                    this.allSettings.TryGetValue(settingId, out result);
                }
            }

            // Returns null when a child reference such as "--X[5]" or "--X.FOO" does not exist, or
            // when the base name was already loaded but the exact key was not.
            return result;
        }

        internal bool GetBoolSetting(string settingId, bool defaultValue = false)
        {
            SettingInfo setting = GetSettingInfo(settingId);
            if (null != setting)
            {
                bool? value = setting.Value as bool?;
                if (value.HasValue)
                {
                    return value.Value;
                }

                // A non-boolean value records an error on the setting but does not stop the
                // command; the default is returned.
                setting.Error = string.Format("Expected boolean value! Used default value {0}", defaultValue);
            }

            return defaultValue;
        }

        internal string GetStringSetting(string settingId, string defaultValue = null)
        {
            SettingInfo setting = GetSettingInfo(settingId);
            if (null != setting)
            {
                // Returns the default when a setting exists but holds a non-string value, such as
                // the boolean false stored for an absent option.
                return setting.Value as string ?? defaultValue;
            }

            return defaultValue;
        }

        internal int GetIntSetting(string settingId, int defaultValue)
        {
            SettingInfo setting = GetSettingInfo(settingId);

            int value = defaultValue;
            if (null != setting)
            {
                // An int value, such as a COUNT entry, is taken directly; a string is parsed. Any
                // other type, such as a boolean flag, silently keeps the default.
                int? i = setting.Value as int?;
                if (i.HasValue)
                {
                    value = i.Value;
                }
                else
                {
                    string txt = setting.Value as string;
                    if (null != txt)
                    {
                        int parsed;
                        if (int.TryParse(txt, out parsed))
                        {
                            value = parsed;
                        }
                        else
                        {
                            setting.Error = string.Format("Expected integer value! Used default value {0}", defaultValue);
                        }
                    }
                }
            }

            return value;
        }

        /// <summary>
        /// Creates a placeholder setting with a null value when none exists, so the error can be
        /// attached to names never looked up.
        /// </summary>
        internal void SetErrorSetting(string settingId, string errorText)
        {
            SettingInfo settingInfo;

            this.allSettings.TryGetValue(settingId, out settingInfo);
            if (null == settingInfo)
            {
                settingInfo = new SettingInfo(settingId, null);
                this.allSettings.Add(settingId, settingInfo);
            }

            settingInfo.Error = errorText;
        }

        #endregion

        #region Local area
        /// <summary>
        /// Parent ToolCore
        /// </summary>
        private ToolCore parentToolCore = null;

        /// <summary>
        /// List of all loaded tool settings
        /// </summary>
        private Dictionary<string, SettingInfo> allSettings;

        /// <summary>
        /// Argument parser
        /// </summary>
        private ParseArguments parseArguments;
        #endregion
    }

    #endregion
}
