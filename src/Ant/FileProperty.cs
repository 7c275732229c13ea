namespace Zalmerio.FctTool.Core.Ant
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Xml;

    /// <summary>
    /// Represents a filename expandable property for MiniANT scripting.
    /// </summary>
    internal class FileProperty : IProperty
    {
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
        /// <param name="location">Location (file name).</param>
        public FileProperty(MiniAnt owner, string name, string location = null)
        {
            Owner = owner;
            // A missing name gets a random GUID, so unnamed list items never clash or match a
            // ${...} reference.
            Name = name ?? Guid.NewGuid().ToString();
            Location = location;
        }

        /// <summary>
        /// Name of the property.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Parent object.
        /// </summary>
        public MiniAnt Owner { get; private set; }

        /// <summary>
        /// Location of the property file.
        /// </summary>
        public string Location { get; set; }

        /// <summary>
        /// MD5 hash of the property file.
        /// </summary>
        public string HashMD5 { get; private set; }

        /// <summary>
        /// Expand property in an input text string.
        /// </summary>
        /// <param name="text">Property string before expansion.</param>
        /// <returns>Property string after expansion.</returns>
        public virtual string ExpandText(string text)
        {
            var placeholder = string.Format(CultureInfo.InvariantCulture, "${{{0}}}", Name);
            if (text.Contains(placeholder))
            {
                // The flag is set only while this property's location is being expanded, which
                // detects a location that refers back to itself.
                if (isExpanding)
                {
                    throw new MiniAntException(string.Format(CultureInfo.InvariantCulture, "Circular dependency in expanding FileProperty '{0}'", Name));
                }
                isExpanding = true;
                var expandedLocation = Owner.ExpandProperty(Location);
                var result = text.Replace(placeholder, expandedLocation);
                // If expansion throws, the flag stays set and later expansions of this property
                // report a cycle.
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
        /// <returns>The resulting FileProperty object.</returns>
        internal static FileProperty CreateFromXml(MiniAnt owner, XmlElement element)
        {
            var result = new FileProperty(owner, element.GetAttribute("name"), element.GetAttribute("location"));
            // HashMD5 stays null when the attribute is absent, which makes verification skip this
            // file.
            if (element.HasAttribute("md5"))
            {
                result.HashMD5 = element.GetAttribute("md5");
            }
            return result;
        }

        /// <summary>
        /// Return the full path of the location value.
        /// </summary>
        /// <returns>Full path.</returns>
        internal string GetLocationFullPath()
        {
            // A rooted location overrides the base directory, because Path.Combine keeps the
            // rooted part.
            return Path.Combine(Owner.BaseDirectory, Owner.ExpandProperty(Location));
        }

        /// <summary>
        /// Return the full path of all the location values.
        /// </summary>
        /// <returns>Full path collection.</returns>
        internal virtual IEnumerable<string> GetAllLocationFullPath()
        {
            yield return Path.Combine(Owner.BaseDirectory, Owner.ExpandProperty(Location));
        }

        /// <summary>
        /// Return all the file properties involved.
        /// </summary>
        /// <returns>File property collection.</returns>
        internal virtual IEnumerable<FileProperty> GetAllFileProperty()
        {
            yield return this;
        }
    }
}
