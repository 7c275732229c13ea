/*
 * Carries a command trigger, such as Begin, End or Error, together with the command that raised
 * it; both values are fixed at construction.
 */
using System;

namespace Zalmerio.FctTool.Core
{
    public class CommandTriggerEventArgs : EventArgs
    {
        public CommandTriggerEventArgs(CommandTriggerType eventType, CommandType command)
        {
            EventType = eventType;
            Command = command;
        }

        public CommandTriggerType EventType
        {
            get;
            private set;
        }

        public CommandType Command
        {
            get;
            private set;
        }
    }
}
