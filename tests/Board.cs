using System;
using System.IO;
using System.Linq;

namespace Zalmerio.FctTool.Tests
{
    /// <summary>
    /// The board stand-ins' settings, set by stubs/boardnet.sh run.
    /// </summary>
    internal static class Board
    {
        internal static string Setting(string name)
        {
            return Environment.GetEnvironmentVariable("FCT_" + name)
                ?? throw new InvalidOperationException("Run the tests through stubs/boardnet.sh run");
        }

        internal static string[] Log(int board)
        {
            return File.ReadAllLines(Setting($"BOARD{board}_LOG"));
        }

        internal static string Mode(int board)
        {
            // Last throws when no line starts with "mode ", and Substring(5) drops that prefix, so
            // "mode RUN" gives "RUN".
            return Log(board).Last(line => line.StartsWith("mode ", StringComparison.Ordinal)).Substring(5);
        }
    }
}
