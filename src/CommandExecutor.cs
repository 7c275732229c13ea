/*
 * Runs one command through a fixed sequence and relays its status to the parent ToolCore. Run
 * raises a Begin trigger, then calls CheckArguments and then Execute, which subclasses override.
 * If either returns false, Run raises Error; if both succeed, it raises End. Each subclass sets
 * Command in its constructor, so every trigger, message and progress event it forwards is tagged
 * with that command. When a print call names an argument id, the text is also stored through
 * Settings.SetErrorSetting under the key that TranslateArgumentId returns.
 */
using Zalmerio.FctTool.Core.Ant;

namespace Zalmerio.FctTool.Core
{
    internal class CommandExecutor : INotifyStatusToClient
    {
        internal CommandExecutor(ToolCore parentToolCore)
        {
            ParentToolCore = parentToolCore;
            // Command stays None until a subclass constructor assigns its own value, so anything
            // raised before then is tagged None.
            Command = CommandType.None;
        }

        protected ToolCore ParentToolCore
        {
            get;
            private set;
        }

        protected CommandType Command { get; set; }

        protected ToolSettings Settings
        {
            get { return ParentToolCore.Settings; }
        }

        public void RaiseCommandTrigger(CommandTriggerType type)
        {
            ParentToolCore.RaiseCommandTrigger(Command, type);
        }

        public void PrintError(string text, string argumentId = null)
        {
            ParentToolCore.PrintError(Command, text);
            if (argumentId != null)
                ParentToolCore.Settings.SetErrorSetting(TranslateArgumentId(argumentId), text);
        }

        /// <summary>
        /// Like PrintError, a non-null argumentId also records the text through SetErrorSetting.
        /// </summary>
        public void PrintWarning(string text, string argumentId = null)
        {
            ParentToolCore.PrintWarning(Command, text);
            if (argumentId != null)
                ParentToolCore.Settings.SetErrorSetting(TranslateArgumentId(argumentId), text);
        }

        /// <summary>
        /// A non-null argumentId records the text through SetErrorSetting here as well.
        /// </summary>
        public void PrintMessage(string text, string argumentId = null)
        {
            ParentToolCore.PrintMessage(Command, text);
            if (argumentId != null)
                ParentToolCore.Settings.SetErrorSetting(TranslateArgumentId(argumentId), text);
        }

        public void SetProgress(int progressIndex, ProgressTriggerType type, int value)
        {
            ParentToolCore.SetProgress(Command, progressIndex, type, value);
        }

        /// <summary>
        /// By default the id is used unchanged as the settings key; a subclass can override this to
        /// map it to another key.
        /// </summary>
        protected virtual string TranslateArgumentId(string argumentId)
        {
            return argumentId;
        }

        protected virtual bool CheckArguments()
        {
            return true;
        }

        protected virtual bool Execute()
        {
            return true;
        }

        /// <summary>
        /// Return codes: 0 when both hooks pass, 1 when CheckArguments fails (Execute is then
        /// skipped), 2 when Execute fails.
        /// </summary>
        protected int Run()
        {
            RaiseCommandTrigger(CommandTriggerType.Begin);

            if (!CheckArguments())
            {
                RaiseCommandTrigger(CommandTriggerType.Error);
                return 1;
            }

            if (!Execute())
            {
                RaiseCommandTrigger(CommandTriggerType.Error);
                return 2;
            }

            RaiseCommandTrigger(CommandTriggerType.End);

            return 0;
        }
    }
}
