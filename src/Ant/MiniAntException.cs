/*
 * Exception raised for invalid files, missing targets and property errors.
 */
using System;

namespace Zalmerio.FctTool.Core.Ant
{
    public class MiniAntException : Exception
    {
        public MiniAntException(String message) : base(message)
        {
        }
    }
}
