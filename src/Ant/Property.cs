using System;
using System.Xml;
using System.Globalization;

namespace Zalmerio.FctTool.Core.Ant
{
    /// <summary>
    /// Plain name and value property. Its value is expanded again every time it is substituted.
    /// </summary>
    internal class Property : IProperty
    {
        Boolean isExpanding;

        public Property(MiniAnt owner, String name, String value)
        {
            if (String.IsNullOrWhiteSpace(name))
                throw new MiniAntException("Missing property name");

            if (value == null)
                throw new MiniAntException("Missing property name");

            Owner = owner;
            Name = name;
            Value = value;
        }

        public String Name { get; private set; }
        public MiniAnt Owner { get; private set; }
        public String Value { get; set; }

        /// <summary>
        /// isExpanding marks this property as mid-expansion. Meeting its own placeholder again
        /// while set means a cycle, so it throws. The flag is reset however the nested expansion
        /// ends.
        /// </summary>
        public String ExpandText(String text)
        {
            //Handle circular dependency error in this place
            var placeholder = string.Format(CultureInfo.InvariantCulture, "${{{0}}}", Name);

            if (text.Contains(placeholder))
            {
                if (isExpanding)
                    throw new MiniAntException(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Circular dependency in expanding Property '{0}'", Name));

                isExpanding = true;
                try
                {
                    // Expanding the value first lets values refer to other properties. For example,
                    // a="${b}/x" with b="c" turns "${a}" into "c/x".
                    return text.Replace(placeholder, Owner.ExpandProperty(Value));
                }
                finally
                {
                    isExpanding = false;
                }
            }

            return text;
        }

        internal static Property CreateFromXml(MiniAnt owner, XmlElement element)
        {
            // A missing attribute reads as an empty string, so an absent value gives an empty
            // property rather than an error.
            return new Property(owner,element.GetAttribute("name"),element.GetAttribute("value"));
        }
    }
}
