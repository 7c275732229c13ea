/*
 * Keeps the local firmware store in a Firmware folder under the common data directory. Each
 * firmware is a zip archive, and index.xml lists them. The dictionary, keyed by firmware Id, is
 * filled from index.xml on construction. Import, Delete and Refresh change it and then rewrite the
 * whole index through SaveDatabase. Lookups by name use the Id; GetCdiPath and GetDescriptor fall
 * back to treating the argument as a file path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Xml;

namespace Zalmerio.FctTool.Core
{
    internal class FirmwareDatabase
    {
        private ToolCore parentToolCore;
        /// <summary>
        /// Keys are FirmwareDescriptor.Id values, in the form Name-Version.
        /// </summary>
        private Dictionary<string, FirmwareDescriptor> allFirmwares;

        public FirmwareDatabase(ToolCore parent)
        {
            parentToolCore = parent;
            allFirmwares = new Dictionary<string, FirmwareDescriptor>();

            LoadDatabase();
        }

        internal int Count
        {
            get { return allFirmwares.Count; }
        }

        internal IEnumerable<FirmwareDescriptor> Firmwares
        {
            get { return allFirmwares.Values; }
        }

        internal FirmwareDescriptor Import(string fileName)
        {
            // The extension check ignores case, so both .zip and .ZIP are accepted.
            if (string.Compare(Path.GetExtension(fileName), ".zip", StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new FctToolException(string.Format(CultureInfo.InvariantCulture, "'{0}' is not a zip file", fileName));
            }

            var firmware = new FirmwareDescriptor();
            firmware.Load(fileName);

            // The archive is loaded first because the Id comes from its cdi content. A duplicate
            // is rejected before anything is copied.
            if (allFirmwares.ContainsKey(firmware.Id))
            {
                throw new FctToolException(string.Format(CultureInfo.InvariantCulture, "Firmware '{0}' already in database", firmware.Id));
            }

            CheckDirectory();

            // For example, Name "Pump", Version "2.1" and source "fw.ZIP" give "Pump-2.1.ZIP",
            // since the extension keeps its case.
            string destinationFileName = firmware.Id + Path.GetExtension(fileName);
            string destinationFullPath = Path.Combine(GetFirmwareDatabaseDirectory(), destinationFileName);

            // Refresh imports files that are already in the database folder; for those the copy is
            // skipped, because the paths compare equal ignoring case.
            if (string.Compare(fileName, destinationFullPath, StringComparison.OrdinalIgnoreCase) != 0)
            {
                File.Copy(fileName, destinationFullPath, true);
            }

            // After import the descriptor points to the stored copy, not to the source file.
            firmware.FileName = destinationFullPath;
            allFirmwares.Add(firmware.Id, firmware);

            SaveDatabase();

            return firmware;
        }

        /// <summary>
        /// Walks the dictionary values in their enumeration order; an index past the end returns
        /// null.
        /// </summary>
        internal FirmwareDescriptor GetByIndex(int index)
        {
            int i = 0;
            foreach (var firmware in Firmwares)
            {
                if (i == index)
                {
                    return firmware;
                }
                ++i;
            }

            return null;
        }

        internal FirmwareDescriptor GetByName(string name)
        {
            FirmwareDescriptor result;

            if (allFirmwares.TryGetValue(name, out result))
            {
                return result;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// If the name is not an Id in the database, the argument is treated as a .cdi or archive
        /// path.
        /// </summary>
        internal string GetCdiPath(string nameOrFile)
        {
            var existingFirmware = GetByName(nameOrFile);

            if (existingFirmware != null)
            {
                return FirmwareDescriptor.GetCdiFullPath(existingFirmware.FileName);
            }
            else
            {
                return FirmwareDescriptor.GetCdiFullPath(nameOrFile);
            }
        }

        /// <summary>
        /// Unknown names are loaded from disk; Load throws FctToolException when no cdi entry is
        /// found.
        /// </summary>
        internal FirmwareDescriptor GetDescriptor(string nameOrFile)
        {
            var firmware = GetByName(nameOrFile);

            if (firmware == null)
            {
                firmware = new FirmwareDescriptor();
                firmware.Load(nameOrFile);
            }

            return firmware;
        }

        internal void Delete(string name)
        {
            var firmware = GetByName(name);
            if (firmware != null)
            {
                // The file is deleted first; if that throws, the entry and the index stay as they
                // were.
                File.Delete(firmware.FileName);
                allFirmwares.Remove(name);
                SaveDatabase();
            }
            else
            {
                throw new FctToolException(string.Format(CultureInfo.InvariantCulture, "Firmware '{0}' not found", name));
            }
        }

        /// <summary>
        /// Rebuilds the index from the zip files in the folder. Any file whose import throws is
        /// deleted from disk. This includes a second archive with an Id already imported in this
        /// pass, because Import rejects the duplicate.
        /// </summary>
        internal void Refresh()
        {
            allFirmwares.Clear();

            foreach (string f in Directory.GetFiles(GetFirmwareDatabaseDirectory(), "*.zip"))
            {
                try
                {
                    Import(f);
                }
                catch
                {
                    File.Delete(f);
                }
            }

            // The index is written even when no archive was imported.
            SaveDatabase();
        }

        internal static string GetFirmwareDatabaseDirectory()
        {
            return Path.Combine(ToolSettings.GetCommonDataDirectory(), "Firmware");
        }

        private static void CheckDirectory()
        {
            Directory.CreateDirectory(GetFirmwareDatabaseDirectory());
        }

        /// <summary>
        /// Any failure, such as a missing index.xml, ends loading silently. Entries added before
        /// the failure stay, so a repeated Id stops loading at that element.
        /// </summary>
        private void LoadDatabase()
        {
            try
            {
                allFirmwares.Clear();

                var doc = new XmlDocument();
                doc.Load(Path.Combine(GetFirmwareDatabaseDirectory(), "index.xml"));

                foreach (XmlElement firmwareElem in doc.DocumentElement.SelectNodes("Firmware"))
                {
                    var firmware = FirmwareDescriptor.CreateFromDatabaseXml(firmwareElem);
                    if (firmware != null)
                    {
                        allFirmwares.Add(firmware.Id, firmware);
                    }
                }
            }
            catch
            {
            }
        }

        private void SaveDatabase()
        {
            CheckDirectory();

            var doc = new XmlDocument();
            // The whole index is rebuilt from memory on every save, with one Firmware element per
            // entry.
            doc.AppendChild(doc.CreateElement("FirmwareDatabase"));

            foreach (var firmware in allFirmwares.Values)
            {
                firmware.ToDatabaseXml(doc.DocumentElement);
            }

            string fileName = Path.Combine(GetFirmwareDatabaseDirectory(), "index.xml");
            // Both branches save the same way. Only a newly created index also gets the access
            // rule below.
            if (File.Exists(fileName))
            {
                doc.Save(fileName);
            }
            else
            {
                doc.Save(fileName);
                // Access control lists exist on Windows only; elsewhere the file keeps its mode.
                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                {
                    return;
                }

                // Grants the world SID Modify rights, so other accounts can rewrite the index
                // later.
                var fSecurity = File.GetAccessControl(fileName);
                var everyoneSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                fSecurity.AddAccessRule(new FileSystemAccessRule(everyoneSid, FileSystemRights.Modify, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
                File.SetAccessControl(fileName, fSecurity);
            }
        }
    }
}
