namespace Zalmerio.FctTool.Core.Ant
{
    using System.Diagnostics.CodeAnalysis;
    using System.Xml;

    /// <summary>
    /// Represents an Property Task in MiniANT scripting interface.
    /// </summary>
    internal class PropertyTask : ITask
    {
        /// <summary>
        /// XML element.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a POCO class")]
        XmlElement propertyElement;

        /// <summary>
        /// Internal initialization.
        /// </summary>
        /// <param name="owner">Parent object.</param>
        internal PropertyTask(MiniAnt owner)
        {
            Owner = owner;
        }

        /// <summary>
        /// Actual parent object.
        /// </summary>
        public MiniAnt Owner { get; private set; }

        /// <summary>
        /// Main execution method of the task.
        /// </summary>
        public void Execute()
        {
            // Creation is deferred, so properties appear in the order tasks run, not in the order
            // the file is read.
            var property = Property.CreateFromXml(Owner, propertyElement);
            Owner.AddProperty(property);
        }

        /// <summary>
        /// Static instance initialization from XML element.
        /// </summary>
        /// <param name="owner">Parent object.</param>
        /// <param name="element">XML element.</param>
        /// <returns>The resulting Task object.</returns>
        internal static ITask CreateFromXml(MiniAnt owner, XmlElement element)
        {
            var result = new PropertyTask(owner);
            result.Init(element);
            return result;
        }

        /// <summary>
        /// Instance XML initialization.
        /// </summary>
        /// <param name="element">XML element.</param>
        void Init(XmlElement element)
        {
            // Parsing waits until Execute so the property is defined only when its target runs.
            propertyElement = element;
        }
    }
}
