/*
 * Gives each test a new temporary folder for its input files and an empty firmware database
 * folder. The constructor creates the one and deletes the other, and Dispose deletes both. Zip
 * writes an archive holding a fw.cdi project file, an application image and a readme, with the
 * image's MD5 in the cdi, so tests can import it through the command line.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Zalmerio.FctTool.Tests
{
    /// <summary>
    /// Builds firmware zips in a folder of its own and empties the firmware database folder before
    /// and after each test that uses it.
    /// </summary>
    public class Firmware : IDisposable
    {
        /// <summary>
        /// This is a machine-wide folder that every test shares, which is why Cli.cs turns off
        /// parallel test runs.
        /// </summary>
        internal static readonly string DatabaseDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FctTool-Cli", "Firmware");

        /// <summary>
        /// Four records of upload data, with each byte that the upload escapes.
        /// </summary>
        internal static readonly string AppContent = string.Concat(Enumerable.Range(0, 150).Select(i => $"application image {i} \u0003\u0011\u0013\u001B\n"));
        /// <summary>
        /// This is the lowercase hex MD5 of AppContent's UTF-8 bytes. Add writes the entry as UTF-8
        /// without a byte-order mark, so the md5 attributes in the cdi match bin/app.bin.
        /// </summary>
        internal static readonly string AppMD5 = BitConverter.ToString(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(AppContent))).Replace("-", string.Empty).ToLowerInvariant();

        public Firmware()
        {
            // A new GUID for each instance keeps the folders of different tests apart.
            this.Folder = Path.Combine(Path.GetTempPath(), "fct-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(this.Folder);
            // The database is also deleted here, not only in Dispose, so a test starts empty even
            // when an earlier run never reached its Dispose.
            CleanDatabase();
        }

        internal string Folder { get; }

        /// <summary>
        /// A zip with fw.cdi at its root, bin/app.bin and readme.txt; targets are added to the cdi.
        /// </summary>
        internal string Zip(string zipName, string name, string version, string targets = "", bool withCdi = true)
        {
            // The doubled braces in this interpolated verbatim string give literal ${Name}-style
            // references for the cdi to expand. targets is pasted in as raw XML inside project.
            string cdi = $@"<project>
  <property name=""Name"" value=""{name}""/>
  <property name=""Title"" value=""{name} firmware""/>
  <property name=""Version"" value=""{version}""/>
  <fileproperty name=""app"" location=""bin/app.bin"" md5=""{AppMD5}""/>
  <filepropertylist name=""docs"">
    <fileproperty location=""readme.txt""/>
    <fileproperty location=""bin/app.bin"" md5=""{AppMD5}""/>
  </filepropertylist>
  <target name=""pre.import""><echo>pre.import ${{Name}}</echo></target>
  <target name=""post.import""><echo>post.import ${{Name}}</echo></target>
  <target name=""getinfo""><echo>getinfo ${{Title}}</echo></target>
  <target name=""getfile.docs"" title=""Documents""><copy filepropertylist=""${{docs}}"" todir=""${{PATH}}""/></target>
  <target name=""getfile.app"" title=""Application ${{Version}}""><copy file=""${{app}}"" tofile=""${{PATH}}/app.bin""/></target>
  {targets}
</project>";
            string path = Path.Combine(this.Folder, zipName);
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // When withCdi is false the archive has no fw.cdi, for the import error case.
                if (withCdi)
                {
                    Add(zip, "fw.cdi", cdi);
                }

                Add(zip, "bin/app.bin", AppContent);
                Add(zip, "readme.txt", "readme line 1\nreadme line 2\n");
            }

            return path;
        }

        internal string File(string name, string content)
        {
            string path = Path.Combine(this.Folder, name);
            // Fully qualified because the File method hides System.IO.File inside this class.
            System.IO.File.WriteAllText(path, content);
            return path;
        }

        public void Dispose()
        {
            CleanDatabase();
            Directory.Delete(this.Folder, true);
        }

        private static void CleanDatabase()
        {
            if (Directory.Exists(DatabaseDirectory))
            {
                Directory.Delete(DatabaseDirectory, true);
            }
        }

        private static void Add(ZipArchive zip, string name, string content)
        {
            // UTF8Encoding(false) writes no byte-order mark, so the entry's bytes equal the bytes
            // hashed for AppMD5.
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false)))
            {
                writer.Write(content);
            }
        }
    }
}
