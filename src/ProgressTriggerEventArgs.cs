/*
 * Carries a progress event: its kind, the command, an index that tells progress channels apart,
 * and a value.
 */
using System;

namespace Zalmerio.FctTool.Core
{
    public class ProgressTriggerEventArgs : EventArgs
    {
        public ProgressTriggerEventArgs(ProgressTriggerType eventType, CommandType command, int index, int value)
        {
            EventType = eventType;
            Command = command;
            Index = index;
            Value = value;
        }

        public ProgressTriggerType EventType
        {
            get;
            private set;
        }

        /// <summary>
        /// Unlike the other properties, Command has a public setter, so it can be changed after
        /// construction.
        /// </summary>
        public CommandType Command
        {
            get;
            set;
        }

        public int Index
        {
            get;
            private set;
        }

        public int Value
        {
            get;
            private set;
        }
    }
}
