/*
 * Runs the fw-* commands through Cli.Run against the database folder that Firmware empties before
 * and after each test. It checks exit codes, the exact printed text and the files left in the
 * database. Each test first imports the zips it needs. ListIds reads fw-list output back as a
 * sorted array, so the order of the listing does not affect those checks.
 */
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace Zalmerio.FctTool.Tests
{
    public class FirmwareTests : Firmware
    {
        private static string IndexFile => Path.Combine(DatabaseDirectory, "index.xml");

        [Fact]
        public void ImportRunsItsTargetsAndCopiesTheZip()
        {
            var run = Cli.Run("fw-import", this.Zip("demo.zip", "Demo", "1.0"));
            // Only the echoes of pre.import and post.import are printed, and the zip is stored
            // under its Name-Version id, here Demo-1.0.zip.
            Assert.Equal((0, "pre.import Demo\npost.import Demo\n"), run);
            Assert.True(System.IO.File.Exists(Path.Combine(DatabaseDirectory, "Demo-1.0.zip")));

            this.Zip("a1.zip", "Alpha", "1.1");
            this.Zip("a2.zip", "Alpha", "1.2");
            // A wildcard path imports both Alpha zips in one run.
            Assert.Equal(0, Cli.Run("fw-import", Path.Combine(this.Folder, "a*.zip")).Code);
            Assert.Equal(new[] { "Alpha-1.1", "Alpha-1.2", "Demo-1.0" }, ListIds());
        }

        [Fact]
        public void ImportReportsWhatItCannotTake()
        {
            string demo = this.Zip("demo.zip", "Demo", "1.0");
            Cli.Run("fw-import", demo);

            // Importing the same zip again reports its id as already present.
            Assert.Contains("Firmware 'Demo-1.0' already in database", Cli.Run("fw-import", demo).Output);

            string txt = Path.Combine(this.Folder, "x.txt");
            // This is a real zip under a .txt name and it is still refused, so the name decides
            // here, not the content.
            System.IO.File.Copy(this.Zip("other.zip", "Other", "2.0"), txt);
            Assert.Contains($"'{txt}' is not a zip file", Cli.Run("fw-import", txt).Output);

            string noCdi = this.Zip("nocdi.zip", "None", "1.0", withCdi: false);
            // A zip without fw.cdi prints exactly this one line, and nothing is added to the
            // database.
            Assert.Equal($"Missing cdi file into firmware archive {noCdi}.\n", Cli.Run("fw-import", noCdi).Output);

            Assert.Equal(new[] { "Demo-1.0" }, ListIds());
            // With no path at all the exit code is 1, while unknown ids elsewhere in these tests
            // give 2.
            Assert.Equal(1, Cli.Run("fw-import").Code);
        }

        [Fact]
        public void ListPrintsEachId()
        {
            Cli.Run("fw-import", this.Zip("a.zip", "Alpha", "1.0"));
            Cli.Run("fw-import", this.Zip("b.zip", "Beta", "2.0"));
            Assert.Equal((0, "Alpha-1.0\nBeta-2.0\n"), Cli.Run("fw-list"));
        }

        [Fact]
        public void DeleteRemovesZipAndEntry()
        {
            Cli.Run("fw-import", this.Zip("a.zip", "Alpha", "1.0"));
            Assert.Equal(0, Cli.Run("fw-delete", "Alpha-1.0").Code);
            Assert.Empty(ListIds());
            Assert.False(System.IO.File.Exists(Path.Combine(DatabaseDirectory, "Alpha-1.0.zip")));

            // A second delete of the same id finds nothing and exits with 2.
            Assert.Equal((2, "Firmware 'Alpha-1.0' not found\n"), Cli.Run("fw-delete", "Alpha-1.0"));
        }

        [Fact]
        public void RefreshRebuildsTheIndexAndDropsBrokenZips()
        {
            Cli.Run("fw-import", this.Zip("a.zip", "Alpha", "1.0"));
            Cli.Run("fw-import", this.Zip("b.zip", "Beta", "2.0"));
            // The index is emptied while the zips stay, so the empty fw-list below shows that
            // fw-list reads index.xml and not the folder.
            System.IO.File.WriteAllText(IndexFile, "<FirmwareDatabase/>");
            System.IO.File.WriteAllText(Path.Combine(DatabaseDirectory, "broken.zip"), "not a zip");
            Assert.Empty(ListIds());

            // fw-refresh rebuilds index.xml from the zips in the folder and deletes the one that
            // cannot be opened.
            Assert.Equal(0, Cli.Run("fw-refresh").Code);
            var doc = new XmlDocument();
            doc.Load(IndexFile);
            Assert.Equal(2, doc.DocumentElement.SelectNodes("Firmware").Count);
            Assert.Equal(new[] { "Alpha-1.0", "Beta-2.0" }, ListIds());
            Assert.False(System.IO.File.Exists(Path.Combine(DatabaseDirectory, "broken.zip")));
        }

        [Fact]
        public void InfoByIdAndByZip()
        {
            string zip = this.Zip("demo.zip", "Demo", "1.0");
            Cli.Run("fw-import", zip);
            // fw-info prints the cdi properties and the id, then the echo of the getinfo target
            // with ${Title} expanded; an id and a zip path print the same text.
            const string info = "Name: Demo\nTitle: Demo firmware\nVersion: 1.0\nId: Demo-1.0\ngetinfo Demo firmware\n";
            Assert.Equal((0, info), Cli.Run("fw-info", "Demo-1.0"));
            Assert.Equal((0, info), Cli.Run("fw-info", zip));
            Assert.Equal(2, Cli.Run("fw-info", "Unknown-1.0").Code);
        }

        [Fact]
        public void GetFileListsAndCopies()
        {
            Cli.Run("fw-import", this.Zip("demo.zip", "Demo", "1.0"));
            // The "?" target lists each getfile target's title, with ${Version} expanded, and then
            // its name in parentheses.
            Assert.Equal((0, "Documents (getfile.docs)\nApplication 1.0 (getfile.app)\n"), Cli.Run("fw-getfile", "Demo-1.0", "?"));

            string outDir = Path.Combine(this.Folder, "out");
            // Upper-case DOCS still runs getfile.docs, and its copy puts readme.txt and
            // bin/app.bin side by side in outDir.
            Assert.Equal(0, Cli.Run("fw-getfile", "Demo-1.0", "DOCS", outDir).Code);
            Assert.Equal(new[] { "app.bin", "readme.txt" }, Directory.GetFiles(outDir).Select(Path.GetFileName).OrderBy(f => f).ToArray());
            Assert.Equal(AppContent, System.IO.File.ReadAllText(Path.Combine(outDir, "app.bin")));

            // Leaving out the output folder gives exit code 1.
            Assert.Equal(1, Cli.Run("fw-getfile", "Demo-1.0", "docs").Code);
            Assert.Equal((2, "Target 'getfile.none' not found\n"), Cli.Run("fw-getfile", "Demo-1.0", "none", outDir));
        }

        private static string[] ListIds()
        {
            // Sorted so that the checks do not depend on the order in which fw-list prints.
            return Cli.Run("fw-list").Output.Split(new[] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries).OrderBy(s => s).ToArray();
        }
    }
}
