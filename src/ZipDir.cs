using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace Zalmerio.FctTool.Core
{
    /// <summary>
    /// Encapsulates access to zipped and compressed directories as if they were a standard directory
    /// </summary>
    internal static class ZipDir
    {
        #region Public static methods

        /// <summary>
        /// Get a list of files in a standard directory or in a compressed firmware file
        /// </summary>
        /// <param name="zipOrDir">Path of a standard or a compressed firmware file</param>
        /// <returns>List of available files</returns>
        internal static System.Collections.Generic.IEnumerable<string> GetFiles(string zipOrDir)
        {
            // Is it a ZIP file?
            if (File.Exists(zipOrDir))
            {
                // A path that exists as a file is always treated as a zip package; a non-zip file
                // fails while the archive is opened.
                using (ZipArchive zip = ZipFile.Open(zipOrDir, ZipArchiveMode.Read))
                {
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        // The compress package does not store any directory info
                        if (!entry.FullName.EndsWith("/"))
                        {
                            // Entry paths are returned as if the archive were a folder, for
                            // example "pkg.zip\\bin\\a.bin", so they can be passed back to the
                            // readers in this class.
                            yield return Path.Combine(zipOrDir, entry.FullName.Replace('/', '\\'));
                        }
                    }
                }
            }
            else if (Directory.Exists(zipOrDir))
            {
                foreach (string s in Directory.GetFiles(zipOrDir, "*.*", SearchOption.AllDirectories))
                {
                    yield return s;
                }
            }
            else
            {
                throw new FileNotFoundException("File or directory not found", zipOrDir);
            }
        }

        /// <summary>
        /// Read all bytes in a local or packed file
        /// </summary>
        /// <param name="fileName">Name of the file to read</param>
        /// <returns>All data in the file</returns>
        internal static byte[] ReadAllBytes(string fileName)
        {
            string package, path;
            if (SplitZip(fileName, out package, out path))
            {
                using (ZipArchive zip = ZipFile.Open(package, ZipArchiveMode.Read))
                {
                    ZipArchiveEntry entry = zip.GetEntryOrdinalIgnoreCase(path);
                    if (entry != null)
                    {
                        using (BinaryReader reader = new BinaryReader(entry.Open()))
                        {
                            // The cast assumes an entry smaller than 2 GB.
                            return reader.ReadBytes((int)entry.Length);
                        }
                    }

                    throw new FileNotFoundException(string.Format("File '{0}' not found", fileName));
                }
            }

            // When the path is not inside a package, package holds the full local path.
            return File.ReadAllBytes(package);
        }

        /// <summary>
        /// Read all characters in a local or packed file
        /// </summary>
        /// <param name="fileName">Name of the file to read</param>
        /// <returns>All data in the file</returns>
        internal static string ReadAllText(string fileName)
        {
            string package, path;
            if (SplitZip(fileName, out package, out path))
            {
                using (ZipArchive zip = ZipFile.Open(package, ZipArchiveMode.Read))
                {
                    // Unlike ReadAllBytes, this lookup is case-sensitive and throws
                    // NullReferenceException when the entry is missing.
                    using (StreamReader reader = new StreamReader(zip.GetEntry(path).Open()))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }

            return File.ReadAllText(package);
        }

        /// <summary>
        /// Read all lines in a local or packed file
        /// </summary>
        /// <param name="fileName">Name of the file to read</param>
        /// <returns>All data in the file</returns>
        internal static string[] ReadAllLines(string fileName)
        {
            string package, path;
            if (SplitZip(fileName, out package, out path))
            {
                using (ZipArchive zip = ZipFile.Open(package, ZipArchiveMode.Read))
                {
                    using (StreamReader reader = new StreamReader(zip.GetEntry(path).Open()))
                    {
                        System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>();

                        while (!reader.EndOfStream)
                        {
                            lines.Add(reader.ReadLine());
                        }

                        return lines.ToArray();
                    }
                }
            }

            return File.ReadAllLines(package);
        }

        /// <summary>
        /// Read an XML file from local or packed file
        /// </summary>
        /// <param name="fileName">Name of the file to read</param>
        /// <returns>XML document</returns>
        internal static XmlDocument ReadXml(string fileName)
        {
            string package, path;
            if (SplitZip(fileName, out package, out path))
            {
                using (ZipArchive zip = ZipFile.Open(package, ZipArchiveMode.Read))
                {
                    // Case-sensitive lookup; a missing entry throws NullReferenceException at
                    // Open.
                    ZipArchiveEntry file = zip.GetEntry(path);
                    using (StreamReader fileReader = new StreamReader(file.Open()))
                    {
                        XmlDocument xml = new XmlDocument();
                        xml.Load(fileReader.BaseStream);
                        return xml;
                    }
                }
            }

            XmlDocument doc = new XmlDocument();
            doc.Load(package);
            return doc;
        }

        /// <summary>
        /// Get a standard file from a local or packed file
        /// </summary>
        /// <param name="fileName">File to get</param>
        /// <returns>Local copy of the source file, name of the source file if the file is not packed</returns>
        internal static string GetFile(string fileName)
        {
            string package, path;
            if (SplitZip(fileName, out package, out path))
            {
                using (ZipArchive zip = ZipFile.Open(package, ZipArchiveMode.Read))
                {
                    ZipArchiveEntry file = zip.GetEntry(path);
                    // The extracted copy is a new temp file that the caller owns and must delete;
                    // for unpacked input the original name is returned and must not be deleted.
                    string tempFile = Path.GetTempFileName();
                    try
                    {
                        file.ExtractToFile(tempFile, true);
                    }
                    catch
                    {
                        // A missing entry or a failed extraction leaves no temp file behind.
                        File.Delete(tempFile);
                        throw;
                    }

                    return tempFile;
                }
            }

            return fileName;
        }

        /// <summary>
        /// Copy a local or packed file to local destination
        /// </summary>
        /// <param name="sourceFileName">Source file name</param>
        /// <param name="destFileName">Destination file name</param>
        /// <param name="overwrite">If true: overwrite any existing destination file</param>
        internal static void Copy(string sourceFileName, string destFileName, bool overwrite = false)
        {
            string package, path;
            if (SplitZip(sourceFileName, out package, out path))
            {
                using (ZipArchive zip = ZipFile.Open(package, ZipArchiveMode.Read))
                {
                    ZipArchiveEntry file = zip.GetEntry(path);
                    file.ExtractToFile(destFileName, overwrite);
                }
            }
            else
            {
                File.Copy(sourceFileName, destFileName, overwrite);
            }
        }

        #endregion

        #region Local area

        /// <summary>
        /// Split a path in the local file system and a path in a zip package
        /// </summary>
        /// <param name="fileName">Local or packed file name</param>
        /// <param name="localFile">Path in the local file system</param>
        /// <param name="entryPath">Path inside the zip package, empty if the file is not packed</param>
        /// <returns>True: the file is inside a zip package</returns>
        private static bool SplitZip(string fileName, out string localFile, out string entryPath)
        {
            // "C:\ziptestone.zip\a\b\c.txt",       Shlwapi.dll = "C:\ziptestone.zip" + "a/b/c.txt"
            //                                      A non-existing file returns the whole file name without directory separators
            // "\\server\ziptestone.zip\a\b\c.txt", Shlwapi.dll = "\\server\ziptestone.zip" + "a/b/c.txt"
            //                                      A non-existing file returns the whole file name with directory separators replaced by forward slashes (non-existing server or share returns empty string)

            string fullFile = Path.GetFullPath(fileName);
            // Because empty segments are removed, the UNC prefix or Unix root and the separators are
            // rebuilt by hand below.
            string[] tree = fullFile.Split(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, System.StringSplitOptions.RemoveEmptyEntries);

            StringBuilder localPath = new StringBuilder();
            StringBuilder packagePath = new StringBuilder();
            bool isPackage = false;

            if (fullFile.StartsWith("\\\\", System.StringComparison.Ordinal))
            {
                // Matched UNC prefix
                localPath.Append("\\\\");
            }
            else if (fullFile.StartsWith("/", System.StringComparison.Ordinal))
            {
                // Matched Unix root
                localPath.Append('/');
            }

            // The path is walked from the root, and the first prefix that exists as a file marks
            // the package. Segments after it become the inner path with '/' separators, as zip
            // entries use.
            for (int pkgIndex = 0; pkgIndex < tree.Length - 1; ++pkgIndex)
            {
                localPath.Append(tree[pkgIndex]);

                if (File.Exists(localPath.ToString()))
                {
                    isPackage = true;
                    for (int pathIndex = pkgIndex + 1; pathIndex < tree.Length - 1; ++pathIndex)
                    {
                        packagePath.Append(tree[pathIndex]);
                        packagePath.Append(Path.AltDirectorySeparatorChar);
                    }

                    break;
                }

                localPath.Append(Path.DirectorySeparatorChar);
            }

            if (isPackage)
            {
                // The last segment is never checked as a package, so a path naming a zip itself is
                // treated as a plain file.
                packagePath.Append(tree[tree.Length - 1]);
            }
            else
            {
                localPath.Append(tree[tree.Length - 1]);
            }

            localFile = localPath.ToString();
            entryPath = packagePath.ToString();
            return isPackage;
        }

        #endregion
    }
}
