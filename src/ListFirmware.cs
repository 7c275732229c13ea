/*
 * Implements the FWList command purely through progress events. It sends Init with the firmware
 * count, one Change for each index from 0 to Count-1, and End with the count. No text is printed,
 * and arguments are not checked.
 */
using System;
using System.Linq;

namespace Zalmerio.FctTool.Core
{
    internal class ListFirmware : CommandExecutor
    {
        private ListFirmware(ToolCore parentToolCore)
            : base(parentToolCore)
        {
            Command = CommandType.FWList;
        }

        public static int Execute(ToolCore parent)
        {
            var executor = new ListFirmware(parent);
            return executor.Run();
        }

        protected override bool Execute()
        {
            // With an empty database this sends Init 0 and End 0 and no Change events.
            SetProgress(0, ProgressTriggerType.Init, ParentToolCore.Firmwares.Count);

            for (int i = 0; i < ParentToolCore.Firmwares.Count; i++)
            {
                SetProgress(0, ProgressTriggerType.Change, i);
            }

            SetProgress(0, ProgressTriggerType.End, ParentToolCore.Firmwares.Count);

            return true;
        }
    }
}
