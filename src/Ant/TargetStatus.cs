/*
 * Lists three states for a target: Free, Pending and Done.
 */
namespace Zalmerio.FctTool.Core.Ant
{
    internal enum TargetStatus
    {
        Free,
        Pending,
        Done
    }
}
