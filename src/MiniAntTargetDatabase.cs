/*
 * Holds the ordered list of script targets collected by a firmware's getfile listing, so callers
 * can fetch them by position.
 */
using System.Collections.Generic;

namespace Zalmerio.FctTool.Core
{
    internal class MiniAntTargetDatabase
    {
        private List<MiniAntTargetDescriptor> allTargets;

        internal MiniAntTargetDatabase(ToolCore parent)
        {
            ParentToolCore = parent;
            allTargets = new List<MiniAntTargetDescriptor>();
        }

        public ToolCore ParentToolCore
        {
            get;
            private set;
        }

        internal IEnumerable<MiniAntTargetDescriptor> Targets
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

        internal void Add(MiniAntTargetDescriptor target)
        {
            // Duplicates are not checked; GetFileFirmware clears the list before refilling it.
            allTargets.Add(target);
        }

        /// <summary>
        /// Negative or past-the-end indexes return null instead of throwing.
        /// </summary>
        internal MiniAntTargetDescriptor GetByIndex(int index)
        {
            if (index >= 0 && index < Count)
                return allTargets[index];
            else
                return null;
        }
    }
}
