/*
 * Carries a text message with its kind and the command that produced it; all three values are
 * fixed at construction.
 */
using System;

namespace Zalmerio.FctTool.Core
{
    public class MessageTriggerEventArgs : EventArgs
    {
        public MessageTriggerEventArgs(MessageTriggerType eventType, CommandType command, string message)
        {
            EventType = eventType;
            Command = command;
            Message = message;
        }

        public MessageTriggerType EventType
        {
            get;
            private set;
        }

        public CommandType Command
        {
            get;
            private set;
        }

        public string Message
        {
            get;
            private set;
        }
    }
}
