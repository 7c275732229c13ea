/*
 * Copies one file, or every file of a file property list, to a local destination described by a
 * 'copy' XML element. CreateFromXml builds the task and Init reads and checks its attributes when
 * the script is loaded; Execute later resolves the named file property through the owner, expands
 * placeholders in the destination, creates missing directories and copies through ZipDir with
 * overwrite on. Init leaves exactly one of 'todir' and 'tofile' set.
 */
namespace Zalmerio.FctTool.Core.Ant
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Xml;

    /// <summary>
    /// Represents a Copy Task in MiniANT scripting interface.
    /// </summary>
    internal class CopyTask : ITask
    {
        /// <summary>
        /// Source file to copy from.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a POCO class")]
        string sourceFile;

        /// <summary>
        /// Destination directory to copy to.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a POCO class")]
        string destDirectory;

        /// <summary>
        /// Destination file to copy to.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a POCO class")]
        string destFile;

        /// <summary>
        /// Internal initialization.
        /// </summary>
        /// <param name="owner">Parent object.</param>
        internal CopyTask(MiniAnt owner)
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
            // A list holds several files, so it can only go to a directory; since Init allows only
            // one destination, this rejects a list paired with 'tofile'.
            if (sourceFileProperty is FilePropertyList && string.IsNullOrWhiteSpace(destDirectory))
            {
                throw new MiniAntException(string.Format(CultureInfo.InvariantCulture, "Property '{0}' is a 'filepropertylist' and it requires 'todir' attribute", sourceFile));
            }
            var destinationDirectoryPath = Owner.ExpandProperty(destDirectory);
            // The mode is chosen on the expanded directory value; an empty value means the
            // 'tofile' form is in use.
            if (string.IsNullOrWhiteSpace(destinationDirectoryPath))
            {
                var destinationFilePath = Owner.ExpandProperty(destFile);
                // GetFullPath comes first so a bare name such as "out.bin" still yields the
                // current directory; GetDirectoryName("out.bin") alone gives an empty string,
                // which CreateDirectory rejects.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destinationFilePath)));
                ZipDir.Copy(sourceFileProperty.GetLocationFullPath(), destinationFilePath, overwrite: true);
            }
            else
            {
                Directory.CreateDirectory(destinationDirectoryPath);
                foreach (var sourceFileFullPath in sourceFileProperty.GetAllLocationFullPath())
                {
                    // The destination keeps only the source's file name, so sources "a/x.bin" and
                    // "b/x.bin" both land on todir/x.bin and the later copy overwrites the
                    // earlier.
                    ZipDir.Copy(Path.Combine(Owner.BaseDirectory, sourceFileFullPath), Path.Combine(destinationDirectoryPath, Path.GetFileName(sourceFileFullPath)), overwrite: true);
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
            var result = new CopyTask(owner);
            result.Init(element);
            return result;
        }

        /// <summary>
        /// Instance XML initialization.
        /// </summary>
        /// <param name="element">XML element.</param>
        void Init(XmlElement element)
        {
            // 'file' takes priority over 'filepropertylist'; both fill the same field because
            // Execute resolves either kind by name.
            sourceFile = element.GetAttribute("file");
            if (string.IsNullOrWhiteSpace(sourceFile))
            {
                sourceFile = element.GetAttribute("filepropertylist");
                if (string.IsNullOrWhiteSpace(sourceFile))
                {
                    throw new MiniAntException("Task 'copy' missing 'file' attribute");
                }
            }
            destDirectory = element.GetAttribute("todir");
            destFile = element.GetAttribute("tofile");
            if (string.IsNullOrWhiteSpace(destDirectory) && string.IsNullOrWhiteSpace(destFile))
            {
                throw new MiniAntException("Task 'copy' missing 'tofile' or 'todir' attribute");
            }
            if (!string.IsNullOrWhiteSpace(destDirectory) && !string.IsNullOrWhiteSpace(destFile))
            {
                throw new MiniAntException("Task 'copy' attributes 'tofile' and 'todir' cannot be specified together");
            }
            // GetAttribute returns an empty string for an absent attribute, so the unused
            // destination trims to empty and keeps Execute's whitespace checks working.
            sourceFile = sourceFile.Trim();
            destFile = destFile.Trim();
            destDirectory = destDirectory.Trim();
        }
    }
}
