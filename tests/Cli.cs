using System;
using System.IO;
using Xunit;
using Zalmerio.FctTool.Core;

// The tests share the firmware database folder and the board stand-ins.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zalmerio.FctTool.Tests
{
    /// <summary>
    /// Starts the program as its Main does and captures what it prints.
    /// </summary>
    internal static class Cli
    {
        internal static (int Code, string Output) Run(params string[] args)
        {
            var writer = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(writer);
            try
            {
                return (Program.Main(args), writer.ToString());
            }
            finally
            {
                Console.SetOut(console);
            }
        }
    }
}
