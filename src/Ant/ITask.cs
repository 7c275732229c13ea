/*
 * A unit of work owned by a MiniAnt, run through Execute.
 */
namespace Zalmerio.FctTool.Core.Ant
{
    internal interface ITask
    {
        MiniAnt Owner { get; }
        void Execute();
    }
}
