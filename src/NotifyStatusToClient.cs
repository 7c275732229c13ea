using System;

namespace Zalmerio.FctTool.Core
{    
    /// <summary>
    /// Lifecycle events raised to the client around a command.
    /// </summary>
    public enum CommandTriggerType
    {
        Begin,
        End,
        Aborted,
        Error,
        Pause,
        Resume
    }

	/// <summary>
	/// The command kinds the tool can run. Ant runs a target from a build script.
	/// </summary>
	public enum CommandType
   	{
		None,                
        /// <summary>
        /// Firmware Update
        /// </summary>
		FWUpdate,   	
        /// <summary>
        /// Firmware Import
        /// </summary>
		FWImport,
        /// <summary>
        /// Firmware List
        /// </summary>
		FWList,
        /// <summary>
        /// Firmware Delete
        /// </summary>
		FWDelete,
        /// <summary>
        /// Firmware Refresh
        /// </summary>
		FWRefresh,
        /// <summary>
        /// Get Firmware File
        /// </summary>

        FWGetFile,
        /// <summary>
        /// Get Firmware Info
        /// </summary>
        FWGetInfo,        
        /// <summary>
        /// Locate Command
        /// </summary>
        Locate,
        /// <summary>
        /// IFConfig Command
        /// </summary>
        IFConfig,
        /// <summary>
        /// Identify Command
        /// </summary>
        Identify,
        Ant
	} 

    /// <summary>
    /// Callback to the client. MiniAnt forwards its output here, and argumentId may be null.
    /// </summary>
    internal interface INotifyStatusToClient
    {
        void RaiseCommandTrigger(CommandTriggerType type);

        void PrintError(String text, String argumentId = null);
        void PrintWarning(String text, String argumentId = null);
        void PrintMessage(String text, String argumentId = null);
        void SetProgress(int progressIndex, ProgressTriggerType type, int value);
    }

    public enum MessageTriggerType
    {
        Message,
        Warning,
        Error
    }

    /// <summary>
    /// Init starts a progress bar given by index, Change updates it, and End closes it.
    /// </summary>
    public enum ProgressTriggerType
    {
        Init,
        Change,
        End
    }
}
