namespace Zalmerio.FctTool.Core.Ant
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Xml;

    /// <summary>
    /// Represents an Upload Task in MiniANT scripting interface.
    /// </summary>
    internal class UploadTask : ITask
    {
        /// <summary>
        /// Source file to upload.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a POCO class")]
        string sourceFile;

        /// <summary>
        /// Address of the target machine to upload files to.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a POCO class")]
        string targetAddress;

        /// <summary>
        /// Destination directory to upload to.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a POCO class")]
        string targetDirectory;

        /// <summary>
        /// Destination file to upload to.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a POCO class")]
        string targetFile;

        /// <summary>
        /// Internal initialization.
        /// </summary>
        /// <param name="owner">Parent object.</param>
        internal UploadTask(MiniAnt owner)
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
            // A list needs 'todir', since each item is uploaded under its own file name.
            if (sourceFileProperty is FilePropertyList && string.IsNullOrWhiteSpace(targetDirectory))
            {
                throw new MiniAntException(string.Format(CultureInfo.InvariantCulture, "Property '{0}' is a 'filepropertylist' and it requires 'todir' attribute", sourceFile));
            }
            var targetAddressExpanded = Owner.ExpandProperty(targetAddress);
            // The expanded address must contain at least one dot; anything else is rejected before
            // a connection is opened.
            if (targetAddressExpanded.IndexOf(".") < 0)
            {
                var message = "Invalid target address";
                // The error is reported under the "TARGET" tag before throwing, so the client sees
                // it even if the exception is handled elsewhere.
                Owner.PrintError(message, "TARGET");
                throw new MiniAntException(message);
            }
            var uploader = new FileUpload(Owner.ClientNotifier);
            uploader.Open(targetAddressExpanded);
            try
            {
                foreach (var fileFullPath in sourceFileProperty.GetAllLocationFullPath())
                {
                    string targetFileFullPath;
                    if (sourceFileProperty is FilePropertyList)
                    {
                        // The remote directory is expanded but not rooted against the base
                        // directory; only the local path is.
                        targetFileFullPath = Path.Combine(Owner.ExpandProperty(targetDirectory), Path.GetFileName(fileFullPath));
                    }
                    else
                    {
                        // For a single file, 'tofile' is expanded at each upload, so it follows the
                        // current property values.
                        targetFileFullPath = Owner.ExpandProperty(targetFile);
                    }
                    uploader.Upload(fileFullPath, targetFileFullPath);
                }
            }
            finally
            {
                // The connection is closed whether the uploads succeed or fail.
                uploader.Close();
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
            var result = new UploadTask(owner);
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
                    throw new MiniAntException("Task 'upload' missing 'file' attribute");
                }
            }
            targetAddress = element.GetAttribute("to");
            if (string.IsNullOrWhiteSpace(targetAddress))
            {
                throw new MiniAntException("Task 'upload' missing 'to' attribute");
            }
            targetDirectory = element.GetAttribute("todir");
            targetFile = element.GetAttribute("tofile");
            if (string.IsNullOrWhiteSpace(targetDirectory) && string.IsNullOrWhiteSpace(targetFile))
            {
                throw new MiniAntException("Task 'upload' missing 'todir' or 'tofile' attribute");
            }
            if (!string.IsNullOrWhiteSpace(targetDirectory) && !string.IsNullOrWhiteSpace(targetFile))
            {
                throw new MiniAntException("Task 'upload' requires only one of 'todir' or 'tofile' attribute");
            }
            sourceFile = sourceFile.Trim();
            targetAddress = targetAddress.Trim();
            // Both destination attributes are trimmed even though only one is set, because a
            // missing one is an empty string.
            targetDirectory = targetDirectory.Trim();
            targetFile = targetFile.Trim();
        }
    }
}
