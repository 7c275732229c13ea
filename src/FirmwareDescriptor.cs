/*
 * Describes one firmware archive: the name, title and version read from the cdi XML inside it, and
 * the archive path. Load parses a zip, or a bare .cdi path, and fills the properties.
 * CreateFromDatabaseXml and ToDatabaseXml convert to and from the index.xml entries that
 * FirmwareDatabase keeps. Only Load fills CdiContent; descriptors rebuilt from the index have
 * none.
 */
using System.Globalization;
using System.IO;
using System.Xml;

namespace Zalmerio.FctTool.Core
{
    public class FirmwareDescriptor
    {
        public string Name { get; private set; }
        public string Title { get; private set; }
        public string Version { get; private set; }
        public string FileName { get; internal set; }

        /// <summary>
        /// The database key, for example Name "Pump" and Version "2.1" give "Pump-2.1".
        /// </summary>
        public string Id
        {
            get { return Name + "-" + Version; }
        }

        internal XmlDocument CdiContent { get; private set; }

        internal static FirmwareDescriptor CreateFromDatabaseXml(XmlElement element)
        {
            // The zip attribute holds only a file name, so the path is rebuilt inside the database
            // folder.
            return new FirmwareDescriptor()
            {
                Name = element.GetAttribute("name"),
                Title = element.GetAttribute("title"),
                Version = element.GetAttribute("version"),
                FileName = Path.Combine(FirmwareDatabase.GetFirmwareDatabaseDirectory(), element.GetAttribute("zip")),
            };
        }

        /// <summary>
        /// A .cdi path is returned as a full path. Otherwise the argument is read as an archive,
        /// and the first entry ending in .cdi is returned. The result is null when there is no such
        /// entry or reading throws.
        /// </summary>
        internal static string GetCdiFullPath(string fileName)
        {
            if (string.Compare(Path.GetExtension(fileName), ".cdi", System.StringComparison.OrdinalIgnoreCase) == 0)
            {
                return Path.GetFullPath(fileName);
            }

            try
            {
                foreach (string entryName in ZipDir.GetFiles(fileName))
                {
                    if (entryName.EndsWith(".cdi", System.StringComparison.OrdinalIgnoreCase))
                    {
                        return entryName;
                    }
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        internal void Load(string fileName)
        {
            FileName = fileName;
            LoadInfo();
        }

        internal void ToDatabaseXml(XmlElement parentElement)
        {
            var firmwareElement = parentElement.OwnerDocument.CreateElement("Firmware");

            parentElement.AppendChild(firmwareElement);

            firmwareElement.SetAttribute("name", Name);
            firmwareElement.SetAttribute("title", Title);
            firmwareElement.SetAttribute("version", Version);
            firmwareElement.SetAttribute("id", Id);
            // Only the file name is stored. The id attribute is written, but CreateFromDatabaseXml
            // does not read it back.
            firmwareElement.SetAttribute("zip", Path.GetFileName(FileName));
        }

        private void LoadInfo()
        {
            // A path with no cdi entry throws here, before any property is set.
            string cdiPath = GetCdiFullPath(FileName);
            if (!string.IsNullOrWhiteSpace(cdiPath))
            {
                CdiContent = ZipDir.ReadXml(cdiPath);
            }
            else
            {
                throw new FctToolException(string.Format(CultureInfo.InvariantCulture, "Missing cdi file into firmware archive {0}.", FileName));
            }

            ReadCdiFile();
        }

        /// <summary>
        /// A missing property element leaves its field null. For example, no Version gives an Id of
        /// "Pump-".
        /// </summary>
        private void ReadCdiFile()
        {
            var nameElement = CdiContent.DocumentElement.SelectSingleNode("property[@name='Name']") as XmlElement;
            if (nameElement != null)
            {
                Name = nameElement.GetAttribute("value");
            }

            var titleElement = CdiContent.DocumentElement.SelectSingleNode("property[@name='Title']") as XmlElement;
            if (titleElement != null)
            {
                Title = titleElement.GetAttribute("value");
            }

            var versionElement = CdiContent.DocumentElement.SelectSingleNode("property[@name='Version']") as XmlElement;
            if (versionElement != null)
            {
                Version = versionElement.GetAttribute("value");
            }
        }
    }
}
