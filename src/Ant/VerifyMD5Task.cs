namespace Zalmerio.FctTool.Core.Ant
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Security.Cryptography;
    using System.Xml;

    /// <summary>
    /// Represents a MD5 verification task in MiniANT scripting interface.
    /// </summary>
    internal class VerifyMD5Task : ITask
    {
        /// <summary>
        /// Unique file property to verify MD5 hash on.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a POCO class")]
        string sourceFile;

        /// <summary>
        /// Location of the file(s) to verify MD5 on.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a POCO class")]
        string fileDirectory;

        /// <summary>
        /// Internal initialization.
        /// </summary>
        /// <param name="owner">Parent object.</param>
        internal VerifyMD5Task(MiniAnt owner)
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
            var sourceFileProperty = Owner.GetFileProperty(sourceFile);
            var fileDirectoryExpanded = Owner.ExpandProperty(fileDirectory);
            // A single file property yields itself, so one file and a list share this loop.
            foreach (var fileProperty in sourceFileProperty.GetAllFileProperty())
            {
                // Only the file name of each location is used and joined to 'todir', so source
                // folders do not matter.
                var fileFullPath = Path.Combine(fileDirectoryExpanded, Path.GetFileName(fileProperty.GetLocationFullPath()));
                // The file is read even when no hash is declared, so a missing file fails either
                // way.
                byte[] fileData = ZipDir.ReadAllBytes(fileFullPath);
                // Entries without an 'md5' attribute are only required to exist.
                if (fileProperty.HashMD5 != null)
                {
                    using (var md5Hash = MD5.Create())
                    {
                        string hash = BitConverter.ToString(md5Hash.ComputeHash(fileData)).Replace("-", string.Empty).ToLower();
                        // The comparison ignores case, so an expected hash may be written in upper
                        // or lower hex.
                        if (string.Compare(fileProperty.HashMD5, hash, StringComparison.OrdinalIgnoreCase) != 0)
                        {
                            throw new MiniAntException(string.Format("Verification failed for file '{0}', expected: '{1}', found '{2}'", fileFullPath, fileProperty.HashMD5, hash));
                        }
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
            var result = new VerifyMD5Task(owner);
            result.Init(element);
            return result;
        }

        /// <summary>
        /// Instance XML initialization.
        /// </summary>
        /// <param name="element">XML element.</param>
        void Init(XmlElement element)
        {
            sourceFile = element.GetAttribute("file");
            if (string.IsNullOrWhiteSpace(sourceFile))
            {
                sourceFile = element.GetAttribute("filepropertylist");
                if (string.IsNullOrWhiteSpace(sourceFile))
                {
                    throw new MiniAntException("Task 'verifymd5' missing 'file' attribute");
                }
            }
            // 'todir' names the folder where the copied files are looked for and checked.
            fileDirectory = element.GetAttribute("todir");
            if (string.IsNullOrWhiteSpace(fileDirectory))
            {
                throw new MiniAntException("Task 'verifymd5' missing 'todir' attribute");
            }
            sourceFile = sourceFile.Trim();
            fileDirectory = fileDirectory.Trim();
        }
    }
}
