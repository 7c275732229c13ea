/*
 * Exception thrown for tool-level failures, such as a non-zip import, a duplicate or unknown
 * firmware, or an archive without a cdi file.
 */
using System;
using System.Runtime.Serialization;

namespace Zalmerio.FctTool.Core
{
    [Serializable]
    public class FctToolException : Exception
    {
        public FctToolException()
        {
        }

        public FctToolException(string message)
            : base(message)
        {
        }

        public FctToolException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// This serialization constructor lets the [Serializable] type be rebuilt from
        /// SerializationInfo.
        /// </summary>
        protected FctToolException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
