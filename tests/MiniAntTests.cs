/*
 * Runs the ant command on small XML build scripts written into the test folder, and on a script
 * inside a firmware zip. Script wraps each test body in a project that declares shared properties,
 * a fileproperty with an expected md5 and a filepropertylist, so bodies can use ${greeting},
 * ${notes}, ${all} and ${out}. Each test compares the exit code and output of Cli.Run, then reads
 * back the files the script wrote.
 */
using System.IO;
using Xunit;

namespace Zalmerio.FctTool.Tests
{
    public class MiniAntTests : Firmware
    {
        /// <summary>
        /// Expected md5 of notes.txt in both its fileproperty and its list entry. The changed-file
        /// test expects this value in the verification failure message.
        /// </summary>
        private const string NotesMD5 = "4f096936e701ed9b2a47e6397f3c16b9";

        /// <summary>
        /// Rewrites notes.txt, other.txt and build.xml on each call and returns the path to
        /// build.xml. Braces are doubled so that ${who} and the like reach the XML as written.
        /// </summary>
        private string Script(string body)
        {
            this.File("notes.txt", "note 1\nnote 2\n");
            this.File("other.txt", "other\n");
            return this.File("build.xml", $@"<project>
  <property name=""who"" value=""world""/>
  <property name=""greeting"" value=""hello ${{who}}""/>
  <property name=""out"" value=""${{MYPATH}}/out""/>
  <fileproperty name=""notes"" location=""notes.txt"" md5=""{NotesMD5}""/>
  <filepropertylist name=""all"">
    <fileproperty location=""notes.txt"" md5=""{NotesMD5}""/>
    <fileproperty location=""other.txt""/>
  </filepropertylist>
  {body}
</project>");
        }

        [Fact]
        public void RunsTargetsOfXmlScriptAndZippedCdi()
        {
            string script = this.Script(@"
  <target name=""a""><echo>a</echo></target>
  <target name=""b"" depends=""a""><echo>b</echo></target>
  <target name=""main"" depends=""b, a"">
    <echo level=""warning"">${greeting}</echo>
    <echo file=""${notes}""/>
    <copy file=""${notes}"" tofile=""${out}/single/copy.txt""/>
    <copy file=""${notes}"" tofile=""bare.txt""/>
    <copy filepropertylist=""${all}"" todir=""${out}/list""/>
    <verifymd5 filepropertylist=""${all}"" todir=""${out}/list""/>
    <property name=""who"" value=""again""/>
    <echo level=""error"">${greeting}</echo>
  </target>");
            // The working directory is switched to Folder and restored in finally, even if the
            // assertion throws, because bare.txt is a relative target that is read back from
            // Folder.
            string directory = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(this.Folder);
            try
            {
                // main depends on b and a, and b depends on a, yet a echoes only once. greeting
                // prints hello world, and after who is redefined it prints hello again, so
                // properties expand when used, not when declared.
                Assert.Equal((0, "a\nb\nhello world\nnote 1\nnote 2\nhello again\n"), Cli.Run("ant", script, "main"));
            }
            finally
            {
                Directory.SetCurrentDirectory(directory);
            }

            Assert.Equal("note 1\nnote 2\n", System.IO.File.ReadAllText(Path.Combine(this.Folder, "bare.txt")));
            Assert.Equal("note 1\nnote 2\n", System.IO.File.ReadAllText(Path.Combine(this.Folder, "out/single/copy.txt")));
            Assert.Equal("other\n", System.IO.File.ReadAllText(Path.Combine(this.Folder, "out/list/other.txt")));

            string zip = this.Zip("demo.zip", "Demo", "1.0");
            // The script path points at fw.cdi inside the zip, and its getinfo target must echo
            // the name passed to Zip.
            Assert.Equal((0, "getinfo Demo firmware\n"), Cli.Run("ant", Path.Combine(zip, "fw.cdi"), "getinfo"));
        }

        [Fact]
        public void CheckRunsOnfailOnlyForFalseConditions()
        {
            string script = this.Script(@"
  <target name=""main"">
    <check value1=""a"" value2=""a"" condition=""EQ"" onfail=""f.eq""/>
    <check value1=""01"" value2=""1"" condition=""eq"" onfail=""f.eq2""/>
    <check value1=""a"" value2=""a"" condition=""NE"" onfail=""f.ne""/>
    <check value1=""2"" value2=""1"" condition=""GT"" onfail=""f.gt""/>
    <check value1=""1"" value2=""2"" condition=""GE"" onfail=""f.ge""/>
    <check value1=""1"" value2=""2"" condition=""LT"" onfail=""f.lt""/>
    <check value1=""2"" value2=""1"" condition=""LE"" onfail=""f.le""/>
    <check value1=""2"" value2=""2"" condition=""${cond}"" onfail=""f.cond""/>
  </target>
  <property name=""cond"" value=""GE""/>
  <target name=""f.eq""><echo>EQ failed</echo></target>
  <target name=""f.eq2""><echo>eq failed</echo></target>
  <target name=""f.ne""><echo>NE failed</echo></target>
  <target name=""f.gt""><echo>GT failed</echo></target>
  <target name=""f.ge""><echo>GE failed</echo></target>
  <target name=""f.lt""><echo>LT failed</echo></target>
  <target name=""f.le""><echo>LE failed</echo></target>
  <target name=""f.cond""><echo>cond failed</echo></target>");
            // Only false checks run their onfail target. 01 eq 1 fails, so EQ compares text and
            // condition names ignore case. a NE a, 1 GE 2 and 2 LE 1 fail. 2 GE 2 through ${cond}
            // passes even though cond is declared after the target.
            Assert.Equal((0, "eq failed\nNE failed\nGE failed\nLE failed\n"), Cli.Run("ant", script, "main"));
        }

        [Theory]
        [InlineData(@"<target name=""t""><check value1=""1"" value2=""2"" condition=""EQ""/></target>", "Task 'check' condition test failed")]
        [InlineData(@"<target name=""t""><check value1=""x"" value2=""2"" condition=""GT""/></target>", "Value 'x' is not an integer value")]
        [InlineData(@"<target name=""t""><check value1=""1"" value2=""2"" condition=""XX""/></target>", "Task 'check' invalid condition 'XX'")]
        [InlineData(@"<target name=""t""><fail>stop ${who}</fail></target>", "stop world")]
        [InlineData(@"<target name=""t""><fail/></target>", "Failure from user")]
        [InlineData(@"<target name=""t""><echo>${missing}</echo></target>", "Property '${missing}' not found")]
        [InlineData(@"<target name=""t"" depends=""u""/><target name=""u"" depends=""t""/>", "Circular dependency executing 't'")]
        [InlineData(@"<target name=""x""/>", "Target 't' not found")]
        [InlineData(@"<target name=""t""><bogus/></target>", "Unknown Task 'bogus'")]
        [InlineData(@"<target><echo>x</echo></target>", "Missing property name")]
        [InlineData(@"<property value=""x""/>", "Missing property name")]
        [InlineData(@"<target name=""t""><echo level=""loud"">x</echo></target>", "Invalid level attribute 'loud' in 'echo' task:")]
        [InlineData(@"<target name=""t""><copy filepropertylist=""${all}"" tofile=""x""/></target>", "Property '${all}' is a 'filepropertylist' and it requires 'todir' attribute")]
        [InlineData(@"<target name=""t""><copy file=""${greeting}"" tofile=""x""/></target>", "Property '${greeting}' is not a 'fileproperty'")]
        public void ScriptErrorsFailTheCommand(string body, string error)
        {
            // Every script error exits with code 2 and prints only the message. A check without
            // onfail fails the run.
            Assert.Equal((2, error + "\n"), Cli.Run("ant", this.Script(body), "t"));
        }

        [Fact]
        public void VerifyMD5FailsOnChangedFile()
        {
            string script = this.Script(@"
  <target name=""t"">
    <copy filepropertylist=""${all}"" todir=""${out}""/>
    <verifymd5 file=""${notes}"" todir=""${out}""/>
    <echo>verified</echo>
  </target>");
            string copy = Path.Combine(this.Folder, "out", "notes.txt");
            Assert.Equal((0, "verified\n"), Cli.Run("ant", script, "t"));

            // The next run copies the new content to out while notes still declares the old md5,
            // so verifymd5 on the copy fails.
            this.File("notes.txt", "changed\n");
            var run = Cli.Run("ant", script, "t");
            Assert.Equal(2, run.Code);
            // Only the prefix is compared because the found hash depends on the new content. The
            // message names the copy, not the source.
            Assert.StartsWith($"Verification failed for file '{copy}', expected: '{NotesMD5}', found '", run.Output);
        }
    }
}
