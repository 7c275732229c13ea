namespace Zalmerio.FctTool.Core.Ant
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Xml;

    /// <summary>
    /// Represents an Echo Task in MiniANT scripting interface.
    /// </summary>
    internal class EchoTask : ITask
    {
        /// <summary>
        /// Message text to print.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a POCO class")]
        string messageText;

        /// <summary>
        /// Message level text, if printing to console.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a POCO class")]
        string levelText;

        /// <summary>
        /// Source file from where the message text is read.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a POCO class")]
        string fromFile;

        /// <summary>
        /// Internal initialization.
        /// </summary>
        /// <param name="owner">Parent object.</param>
        internal EchoTask(MiniAnt owner)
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
            // A blank 'file' attribute means the element's own text is printed, after property
            // expansion.
            if (string.IsNullOrWhiteSpace(fromFile))
            {
                var result = Owner.ExpandProperty(messageText);
                PrintLine(result);
            }
            else
            {
                var fileProperty = Owner.GetFileProperty(fromFile);
                foreach (var fileFullPath in fileProperty.GetAllLocationFullPath())
                {
                    // Lines read from a file are printed as they are, without property expansion.
                    foreach (var line in ZipDir.ReadAllLines(Path.Combine(Owner.BaseDirectory, fileFullPath)))
                    {
                        PrintLine(line);
                    }
                }
            }
        }

        /// <summary>
        /// Static instance initialization from XML element.
        /// </summary>
        /// <param name="owner">Parent object.</param>
        /// <param name="element">XML element.</param>
        /// <returns>The resulting Task object.</returns>
        internal static ITask CreateFromXml(MiniAnt owner, XmlElement element)
        {
            var result = new EchoTask(owner);
            result.Init(element);
            return result;
        }

        /// <summary>
        /// Instance XML initialization.
        /// </summary>
        /// <param name="element">XML element.</param>
        void Init(XmlElement element)
        {
            // InnerText joins the text of all child nodes, so nested markup inside an echo is
            // flattened into the message.
            messageText = element.InnerText;
            levelText = element.GetAttribute("level");
            fromFile = element.GetAttribute("file");
            // Whitespace-only inner text counts as no message, so indented XML around a 'file'
            // echo is still accepted.
            if (!string.IsNullOrWhiteSpace(messageText) && !string.IsNullOrWhiteSpace(fromFile))
            {
                throw new MiniAntException("Task 'echo' message text is incompatible with 'file' attribute.");
            }
        }

        /// <summary>
        /// Prints a text to the client, according to current level settings.
        /// </summary>
        /// <param name="text">Text to print.</param>
        void PrintLine(string text)
        {
            // The level is checked only at print time, so a bad level fails at execution rather
            // than when the script is loaded.
            switch (levelText.ToUpperInvariant())
            {
                // An absent level attribute gives an empty string, which prints as a normal
                // message.
                case "":
                case "INFO":
                case "MESSAGE": Owner.PrintMessage(text, null); break;
                case "WARNING": Owner.PrintWarning(text, null); break;
                case "ERROR": Owner.PrintError(text, null); break;
                default:
                    throw new MiniAntException(string.Format(CultureInfo.InvariantCulture, "Invalid level attribute '{0}' in 'echo' task:", levelText));
            }
        }
    }
}
