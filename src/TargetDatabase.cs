/*
 * Holds the ordered list of known targets and links each added target back to this database.
 */
using System.Collections.Generic;

namespace Zalmerio.FctTool.Core
{
    internal class TargetDatabase
    {
        private List<TargetDescriptor> allTargets;

        internal TargetDatabase(ToolCore parent)
        {
            ParentToolCore = parent;
            allTargets = new List<TargetDescriptor>();
        }

        public ToolCore ParentToolCore
        {
            get;
            private set;
        }

        internal IEnumerable<TargetDescriptor> Targets
        {
            get { return allTargets; }
        }

        internal int Count
        {
            get { return allTargets.Count; }
        }

        internal void Clear()
        {
            allTargets.Clear();
        }

        internal void Add(TargetDescriptor target)
        {
            allTargets.Add(target);
            // The back-reference is set on every add; adding the same target twice lists it twice.
            target.ParentDatabase = this;
        }

        /// <summary>
        /// Negative or past-the-end indexes return null instead of throwing.
        /// </summary>
        internal TargetDescriptor GetByIndex(int index)
        {
            if (index >= 0 && index < Count)
                return allTargets[index];
            else
                return null;
        }
    }
}
