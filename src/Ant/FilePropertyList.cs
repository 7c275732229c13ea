namespace Zalmerio.FctTool.Core.Ant
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using System.Text;
    using System.Xml;

    /// <summary>
    /// Represents a filename expandable property list for MiniANT scripting.
    /// </summary>
    internal class FilePropertyList : FileProperty
    {
        /// <summary>
        /// File property list.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a POCO class")]
        List<FileProperty> fileProperties;

        /// <summary>
        /// Expansion status flag.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a POCO class")]
        private bool isExpanding;

        /// <summary>
        /// Internal initialization.
        /// </summary>
        /// <param name="owner">Parent object.</param>
        /// <param name="name">Name of the property.</param>
        public FilePropertyList(MiniAnt owner, string name)
            : base(owner, name, null)
        {
            // The check runs after the base constructor, which would have put a GUID in place of a
            // null name.
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new MiniAntException("Missing filepropertylist name");
            }
            fileProperties = new List<FileProperty>();
        }

        /// <summary>
        /// Expand property in an input text string.
        /// </summary>
        /// <param name="text">Property string before expansion.</param>
        /// <returns>Property string after expansion.</returns>
        public override string ExpandText(string text)
        {
            var placeholder = string.Format(CultureInfo.InvariantCulture, "${{{0}}}", Name);
            if (text.Contains(placeholder))
            {
                // This flag is separate from the base class flag, because this override never sets
                // or reads that one.
                if (isExpanding)
                {
                    throw new MiniAntException(string.Format(CultureInfo.InvariantCulture, "Circular dependency in expanding FilePropertyList '{0}'", Name));
                }
                isExpanding = true;
                // References expand to a bracketed list; with items "a" and "b" the result is "[a,
                // b]", and an empty list gives "[]".
                StringBuilder locationList = new StringBuilder("[");
                foreach (var item in fileProperties)
                {
                    locationList.Append(Owner.ExpandProperty(item.Location));
                    locationList.Append(", ");
                }
                // This removes the trailing ", " only when at least one item was appended; "["
                // alone is shorter than 2.
                if (locationList.Length > 2)
                {
                    locationList.Length -= 2;
                }
                locationList.Append("]");
                var result = text.Replace(placeholder, locationList.ToString());
                isExpanding = false;
                return result;
            }
            return text;
        }

        /// <summary>
        /// Static instance initialization from XML element.
        /// </summary>
        /// <param name="owner">Parent object.</param>
        /// <param name="element">XML element.</param>
        /// <returns>The resulting FilePropertyList object.</returns>
        internal static FilePropertyList CreateFromXml(MiniAnt owner, XmlElement element)
        {
            var result = new FilePropertyList(owner, element.GetAttribute("name"));
            result.LoadFileProperties(element);
            return result;
        }

        /// <summary>
        /// Return the full path of all the location values.
        /// </summary>
        /// <returns>Full path collection.</returns>
        internal override IEnumerable<string> GetAllLocationFullPath()
        {
            foreach (var item in fileProperties)
            {
                yield return Path.Combine(Owner.BaseDirectory, Owner.ExpandProperty(item.Location));
            }
        }

        /// <summary>
        /// Return all the file properties involved.
        /// </summary>
        /// <returns>File property collection.</returns>
        internal override IEnumerable<FileProperty> GetAllFileProperty()
        {
            foreach (var item in fileProperties)
            {
                yield return item;
            }
        }

        /// <summary>
        /// Load the file property list from the XML element.
        /// </summary>
        /// <param name="element">XML element.</param>
        void LoadFileProperties(XmlElement element)
        {
            // Only direct child 'fileproperty' elements are loaded, in document order; other
            // children are ignored.
            foreach (XmlElement xmlElement in element.SelectNodes("fileproperty"))
            {
                // Items are not registered with the owner, so they are reachable only through this
                // list.
                var fileProperty = FileProperty.CreateFromXml(Owner, xmlElement);
                fileProperties.Add(fileProperty);
            }
        }
    }
}
