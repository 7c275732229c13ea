namespace Zalmerio.FctTool.Core.Ant
{
    using System.Diagnostics.CodeAnalysis;
    using System.Xml;

    /// <summary>
    /// Represents a Fail Task in MiniANT scripting interface.
    /// </summary>
    internal class FailTask : ITask
    {
        /// <summary>
        /// Message text to throw in exception.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a POCO class")]
        string messageText;

        /// <summary>
        /// Internal initialization.
        /// </summary>
        /// <param name="owner">Parent object.</param>
        internal FailTask(MiniAnt owner)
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
            // A blank body still fails, with a fixed message instead of an empty one.
            if (string.IsNullOrWhiteSpace(messageText))
            {
                throw new MiniAntException("Failure from user");
            }
            // Execute always throws; the message text is expanded first, so property references
            // appear resolved.
            throw new MiniAntException(Owner.ExpandProperty(messageText));
        }

        /// <summary>
        /// Static instance initialization from XML element.
        /// </summary>
        /// <param name="owner">Parent object.</param>
        /// <param name="element">XML element.</param>
        /// <returns>The resulting Task object.</returns>
        internal static ITask CreateFromXml(MiniAnt owner, XmlElement element)
        {
            var result = new FailTask(owner);
            result.Init(element);
            return result;
        }

        /// <summary>
        /// Instance XML initialization.
        /// </summary>
        /// <param name="element">XML element.</param>
        void Init(XmlElement element)
        {
            messageText = element.InnerText;
        }
    }
}
