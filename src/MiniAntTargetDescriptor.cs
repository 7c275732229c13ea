/*
 * Wraps a script Target to expose its name and a display title.
 */
using Zalmerio.FctTool.Core.Ant;

namespace Zalmerio.FctTool.Core
{
    public class MiniAntTargetDescriptor
    {
        private Target antTarget;

        internal MiniAntTargetDescriptor(Target target)
        {
            antTarget = target;
        }

        public string Name
        {
            get { return antTarget.Name; }
        }

        public string Title
        {
            // The title is expanded through the owning script's properties on every read.
            get { return antTarget.Owner.ExpandProperty(antTarget.Title); }
        }

        public string ToText()
        {
            // For example, title "Logs" and name "getfile.logs" give "Logs (getfile.logs)"
            // followed by a newline.
            return string.Format("{0} ({1})\n", Title, Name);
        }
    }
}
