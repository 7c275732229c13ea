/*
 * Shared constants: two port numbers and the text names of the target modes RUN, BOOT and unknown.
 */
using System;

namespace Zalmerio.FctTool.Core
{
    internal static class TargetConstants
    {
        public const int DebugPort = 1025;
        public const int ApplicationPort = 1026;

        public const String TargetModeRun = "RUN";
        public const String TargetModeBoot = "BOOT";
        public const String TargetModeUnknown = "unknown";
    }
}
