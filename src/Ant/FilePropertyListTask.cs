namespace Zalmerio.FctTool.Core.Ant
{
    using System.Diagnostics.CodeAnalysis;
    using System.Xml;

    /// <summary>
    /// Represents an FilePropertyList Task in MiniANT scripting interface.
    /// </summary>
    internal class FilePropertyListTask : ITask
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
        internal FilePropertyListTask(MiniAnt owner)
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
            // The property is built at execution time, not at load time, so expansions see
            // properties defined by earlier tasks.
            var property = FilePropertyList.CreateFromXml(Owner, propertyElement);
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
            var result = new FilePropertyListTask(owner);
            result.Init(element);
            return result;
        }

        /// <summary>
        /// Instance XML initialization.
        /// </summary>
        /// <param name="element">XML element.</param>
        void Init(XmlElement element)
        {
            // Only the element is kept; parsing it is deferred to Execute.
            propertyElement = element;
        }
    }
}
