/*
 * Implements the FWRefresh command by rebuilding the firmware database from the archives on disk.
 */
using System;

namespace Zalmerio.FctTool.Core
{
    internal class RefreshFirmware : CommandExecutor
    {
        private RefreshFirmware(ToolCore parentToolCore)
            : base(parentToolCore)
        {
            Command = CommandType.FWRefresh;
        }

        public static int Execute(ToolCore parent)
        {
            var executor = new RefreshFirmware(parent);
            return executor.Run();
        }

        protected override bool Execute()
        {
            try
            {
                // Refresh deletes archives that fail to import. An exception, such as a missing
                // folder, is printed, and Run returns 2.
                ParentToolCore.Firmwares.Refresh();
                return true;
            }
            catch (Exception ex)
            {
                PrintError(ex.Message);
                return false;
            }
        }
    }
}
