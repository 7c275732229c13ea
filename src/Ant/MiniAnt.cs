/*
 * Reads an XML build file whose root must be project, fills a property table and a target table
 * from its child elements, and runs targets by name. Only Load adds targets, and BaseDirectory and
 * target runs both need the FileName it sets. Before each target runs, MYPATH is set to the loaded
 * file's directory. ExpandProperty passes text through every property, and Property.ExpandText
 * calls back into ExpandProperty for its own value, so placeholders nested in values resolve
 * recursively. Output and progress go to an optional notifier.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;

namespace Zalmerio.FctTool.Core.Ant
{
    internal class MiniAnt
    {
        /// <summary>
        /// Keyed by each property's Name with the default case-sensitive comparer, and shared by
        /// plain, file and file-list properties, so a name must be unique across all three kinds.
        /// </summary>
        Dictionary<string, IProperty> propertyList;
        Dictionary<string, Target> targetList;

        /// <summary>
        /// The notifier may be null; the Print and SetProgress methods then do nothing.
        /// </summary>
        internal MiniAnt(INotifyStatusToClient notifier)
        {
            ClientNotifier = notifier;
            propertyList = new Dictionary<string, IProperty>();
            targetList = new Dictionary<string, Target>();
        }

        internal String FileName { get; private set; }
        /// <summary>
        /// Computed on each read; before Load sets FileName, Path.GetFullPath gets null and throws.
        /// </summary>
        internal String BaseDirectory { get { return Path.GetDirectoryName(Path.GetFullPath(FileName)); } }
        internal INotifyStatusToClient ClientNotifier { get; private set; }

        internal void Load(String fileName)
        {
            FileName = fileName;

            var doc = ZipDir.ReadXml(FileName);

            // Ordinal comparison, so a root named Project or PROJECT is rejected.
            if (String.Compare(doc.DocumentElement.Name, "project", StringComparison.Ordinal) != 0)
                throw new MiniAntException(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Invalid file, expected 'project' at DocumentElement, found '{0}'", doc.DocumentElement.Name));

            // A repeated name among property, fileproperty and filepropertylist elements, or a
            // second Load reading the same names, makes Dictionary.Add throw ArgumentException
            // rather than MiniAntException.
            LoadProperties(doc.DocumentElement);
            LoadTargets(doc.DocumentElement);
        }

        internal void Execute(String targetName)
        {
            if (!ExecuteIfExist(targetName)) 
                throw new MiniAntException(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Target '{0}' not found", targetName));
        }

        internal Boolean ExecuteIfExist(String targetName)
        {
            Target target;

            if (targetList.TryGetValue(targetName, out target))
            {
                // Goes through AddProperty, so an existing Property named MYPATH is overwritten,
                // while a MYPATH of another property kind throws and the target never runs.
                AddProperty("MYPATH", Path.GetDirectoryName(Path.GetFullPath(FileName)));
                target.Execute();
                return true;
            }

            return false;
        }

        internal Target GetTargetByName(String targetName)
        {
            Target target;

            targetList.TryGetValue(targetName, out target);

            return target;
        }

        /// <summary>
        /// Lazy, case-sensitive substring match: the filter 'build' picks both 'build' and
        /// 'rebuild', and a null or blank filter yields every target.
        /// </summary>
        internal IEnumerable<Target> SelectTargets(String nameFilter = null)
        {
            foreach (var target in targetList)
            {
                if (String.IsNullOrWhiteSpace(nameFilter) || target.Key.Contains(nameFilter))
                    yield return target.Value;
            }
        }

        internal Boolean HasTarget(String targetName)
        {
            return targetList.ContainsKey(targetName);
        }

        /// <summary>
        /// Each property replaces only its own placeholder, so the result depends on the order of
        /// propertyList. An unknown name is reported only when a "${" is followed by a "}". For
        /// example, "a${x}b" and "}${x}" with no x throw "Property '${x}' not found", while "}${x"
        /// passes unchanged.
        /// </summary>
        internal String ExpandProperty(String text)
        {
            // Each property replaces its own ${Name}; a Property expands its value through this
            // method first, so values may hold further placeholders.
            foreach (var property in propertyList.Values)
                text = property.ExpandText(text);

            // With no ${ in the text, posPb is -1 and the posPb >= 0 test stops the throw. Only
            // the first leftover is reported, cut at the first } after it: '${a.${b}}' reports
            // '${a.${b}'.
            var posPb = text.IndexOf("${", StringComparison.Ordinal);
            var posPe = text.IndexOf("}", posPb + 1, StringComparison.Ordinal);

            if (posPb >= 0 && posPe > posPb)
                throw new MiniAntException(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Property '{0}' not found", text.Substring(posPb, posPe - posPb + 1)));

            return text;
        }

        internal IProperty GetPropertyWithoutDelimiter(String propertyName)
        {
            // Takes the bare name; blank and unknown names both throw.
            if (String.IsNullOrWhiteSpace(propertyName))
                throw new MiniAntException("Null or empty property name");

            IProperty property;
            if (!propertyList.TryGetValue(propertyName, out property))
                throw new MiniAntException(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Property '{0}' not found", propertyName));

            return property;
        }

        internal IProperty GetProperty(String propertyName)
        {
            if (String.IsNullOrWhiteSpace(propertyName))
                throw new MiniAntException("Null or empty property name");

            if (!propertyName.StartsWith("${", StringComparison.Ordinal) || !propertyName.EndsWith("}", StringComparison.Ordinal))
                throw new MiniAntException(string.Format(System.Globalization.CultureInfo.InvariantCulture, "'{0}' is not surrounded with property delimiter '${{...}}'", propertyName));

            // Strips the leading ${ and the trailing }: '${src}' gives 'src', while '${}' gives an
            // empty name that the next call rejects.
            return GetPropertyWithoutDelimiter(propertyName.Substring(2, propertyName.Length - 3));
        }

        internal FileProperty GetFileProperty(String propertyName)
        {
            var fileProperty = GetProperty(propertyName) as FileProperty;

            // The as cast gives null for any other property kind, reported with the name as
            // passed, delimiters included.
            if (fileProperty == null)
                throw new MiniAntException(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Property '{0}' is not a 'fileproperty'", propertyName));

            return fileProperty;
        }

        internal void AddProperty(String propertyName, String propertyValue)
        {
            // An existing Property keeps its object and only takes the new value; any other kind
            // under that name throws. New names become a Property, whose constructor rejects a
            // null value.
            if (propertyList.ContainsKey(propertyName))
            {
                var property = propertyList[propertyName] as Property;

                if (property != null)
                {
                    property.Value = propertyValue;
                    return;
                }

                throw new MiniAntException(string.Format(System.Globalization.CultureInfo.InvariantCulture, "'{0}' is not a 'property'", propertyList[propertyName].Name));
            }

            propertyList.Add(propertyName, new Property(this, propertyName, propertyValue));
        }

        internal void PrintError(String text, String argumentId = null)
        {
            if (ClientNotifier != null)
                ClientNotifier.PrintError(text, argumentId);
        }

        internal void PrintWarning(String text, String argumentId = null)
        {
            if (ClientNotifier != null)
                ClientNotifier.PrintWarning(text, argumentId);
        }

        internal void PrintMessage(String text, String argumentId = null)
        {
            if (ClientNotifier != null)
                ClientNotifier.PrintMessage(text, argumentId);
        }

        internal void SetProgress(int progressIndex, ProgressTriggerType type, int value)
        {
            if (ClientNotifier != null)
                ClientNotifier.SetProgress(progressIndex, type, value);
        }

        internal void AddProperty(IProperty property)
        {
            if (propertyList.ContainsKey(property.Name))
                propertyList.Remove(property.Name);

            propertyList.Add(property.Name, property);
        }

        private void LoadProperties(XmlElement parentElement)
        {
            foreach (XmlElement element in parentElement.SelectNodes("property"))
            {
                // GetAttribute returns an empty string for a missing attribute, so a nameless
                // property throws while a valueless one gets an empty value.
                var property = Property.CreateFromXml(this, element);
                propertyList.Add(property.Name, property);
            }

            foreach (XmlElement element in parentElement.SelectNodes("fileproperty"))
            {
                var property = FileProperty.CreateFromXml(this, element);
                propertyList.Add(property.Name, property);
            }

            foreach (XmlElement element in parentElement.SelectNodes("filepropertylist"))
            {
                var property = FilePropertyList.CreateFromXml(this, element);
                propertyList.Add(property.Name, property);
            }
        }
        private void LoadTargets(XmlElement parentElement)
        {
            foreach (XmlElement element in parentElement.SelectNodes("target"))
            {
                var target = Target.CreateFromXml(this, element);
                // A repeated target name makes Dictionary.Add throw ArgumentException.
                targetList.Add(target.Name, target);
            }
        }
    }
}
