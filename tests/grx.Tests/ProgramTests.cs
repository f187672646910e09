/*
 * Runs the grx program end to end by launching its assembly under mono as a child process, giving
 * it standard input and capturing its exit code and standard output. xUnit makes a new instance of
 * the class for each test, so each test gets its own temporary working folder from the
 * constructor, and Dispose removes it afterwards. Write and Read map each char to one byte and
 * back, so tests can state exact file bytes, including byte order marks. The tests cover task
 * syntax, rule order, output patterns, backups, folder walks, wildcards, echo, kept encodings and
 * the exit codes for mistakes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace grx.Tests
{
    /// <summary>
    /// Each test runs grx.exe under mono as its own process, as a user's script would, in a new
    /// folder holding the files that the test writes.
    /// </summary>
    public sealed class ProgramTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each instance gets its own folder
        /// name under the temp path.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "grx-" + Guid.NewGuid().ToString("N"));

        public ProgramTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // The recursive delete also removes subfolders that tests create, such as d/s. A file
            // written beside the folder must be deleted by its own test.
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Returns grx's exit code and what it printed; each argument is passed in double quotes.
        /// </summary>
        private Tuple<int, string> Run(string standardInput, params string[] args)
        {
            // Wrapping each argument in quotes keeps an argument with spaces, commas or newlines,
            // such as "'o','0'\n'0','1'", as a single argument to grx.
            string arguments = "\"" + typeof(Program).Assembly.Location + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\""));
            ProcessStartInfo psi = new ProcessStartInfo("mono", arguments)
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            // Mono's IOMAP setting makes backslash paths such as "sub\\*.txt" resolve the same as
            // forward-slash paths on this platform.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process process = Process.Start(psi))
            {
                process.StandardInput.Write(standardInput ?? "");
                // Closing input lets grx see end of input. Output is read to its end before
                // WaitForExit, so a full pipe cannot leave both processes waiting.
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return Tuple.Create(process.ExitCode, output);
            }
        }

        /// <summary>
        /// Each character of the text stands for one byte of the file.
        /// </summary>
        private void Write(string fileName, string bytes)
        {
            string path = Path.Combine(dir, fileName);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes.Select(c => (byte)c).ToArray());
        }

        private string Read(string fileName)
        {
            // This is the inverse of Write: for text limited to U+0000–U+00FF, Read returns
            // exactly what Write was given.
            return new string(File.ReadAllBytes(Path.Combine(dir, fileName)).Select(b => (char)b).ToArray());
        }

        [Fact]
        public void NoArgumentsShowsTitleAndHelp()
        {
            Tuple<int, string> result = Run(null);
            Assert.Equal(1, result.Item1);
            Assert.StartsWith("grx 1.0 - ", result.Item2);
            Assert.Contains(Environment.NewLine + Environment.NewLine + "Usage: grx task [input [output]] [options]", result.Item2);
        }

        [Fact]
        public void InlineTaskRunsRulesInOrderToOutputPattern()
        {
            Write("a.log", "foo");
            // The rules run in order: "foo" becomes "f00", then "f11". The pattern "*-copy.*"
            // turns a.log into a-copy.log and leaves the source unchanged.
            Assert.Equal(0, Run(null, "'o','0'\n'0','1'", "a.log", "*-copy.*").Item1);
            Assert.Equal("f11", Read("a-copy.log"));
            Assert.Equal("foo", Read("a.log"));
        }

        [Fact]
        public void TaskFileWithCommentsDoubledQuotesAndGroups()
        {
            // The first regex swaps "one two" to "two one". The doubled quotes stand for single
            // quotes, so the second rule replaces say "hi" with it's. With no output given, a.txt
            // is rewritten in place.
            Write("task.txt", "# swaps two words\n'(\\w+) (\\w+)','$2 $1' # after a rule\n\"say \"\"hi\"\"\",\"it's\"\n");
            Write("a.txt", "one two say \"hi\"");
            Assert.Equal(0, Run(null, "task.txt", "a.txt").Item1);
            Assert.Equal("two one it's", Read("a.txt"));
        }

        [Fact]
        public void NoInputReadsStandardInputToStandardOutput()
        {
            // With only a task, stdin "hello" goes to stdout as "heLLo".
            Tuple<int, string> result = Run("hello", "'l','L'");
            Assert.Equal(0, result.Item1);
            Assert.Equal("heLLo", result.Item2);
        }

        [Fact]
        public void InPlaceWithBakKeepsOneBackup()
        {
            Write("a.txt", "abc");
            Write("a.log", "bcd");
            Assert.Equal(0, Run(null, "'b','B'", "a.txt", "-b").Item1);
            Assert.Equal("aBc", Read("a.txt"));
            Assert.Equal("abc", Read("a.txt.bak"));
            // The second run overwrites the backup with the previous content "aBc", so only one
            // generation is kept.
            Assert.Equal(0, Run(null, "'c','C'", "a.txt", "--bak").Item1);
            Assert.Equal("aBC", Read("a.txt"));
            Assert.Equal("aBc", Read("a.txt.bak"));
            // A file with the same name and another extension keeps its own backup.
            Assert.Equal(0, Run(null, "'c','C'", "a.log", "-b").Item1);
            // The backup name keeps the full name plus .bak, so a.log.bak is separate and
            // a.txt.bak is unchanged.
            Assert.Equal("bcd", Read("a.log.bak"));
            Assert.Equal("aBc", Read("a.txt.bak"));
        }

        [Fact]
        public void FolderWithSubfoldersSkipsDisabledAndHiddenFiles()
        {
            foreach (string name in new[] { "d/a.txt", "d/s/b.txt", "d/c.bak", "d/e.exe", "d/.h.txt" })
                Write(name, "x");
            // The -s option walks into d/s. The .bak, .exe and dot-prefixed files must stay
            // unchanged.
            Assert.Equal(0, Run(null, "'x','y'", "d", "-s").Item1);
            Assert.Equal("y", Read("d/a.txt"));
            Assert.Equal("y", Read("d/s/b.txt"));
            Assert.Equal("x", Read("d/c.bak"));
            Assert.Equal("x", Read("d/e.exe"));
            Assert.Equal("x", Read("d/.h.txt"));
        }

        [Theory]
        [InlineData("sub\\*.txt")]
        [InlineData("sub/*.txt")]
        public void WildcardTakesOnlyItsFolderMatches(string wildcard)
        {
            foreach (string name in new[] { "a.txt", "sub/b.txt", "sub/c.log" })
                Write(name, "x");
            // Only .txt files in sub match; the root a.txt and sub/c.log stay "x".
            Assert.Equal(0, Run(null, "'x','y'", wildcard).Item1);
            Assert.Equal("x", Read("a.txt"));
            Assert.Equal("y", Read("sub/b.txt"));
            Assert.Equal("x", Read("sub/c.log"));
        }

        [Fact]
        public void EchoPrintsOutputPathsRelativeToWorkingFolder()
        {
            Write("sub/a.txt", "x");
            Tuple<int, string> result = Run(null, "'x','y'", "sub", "*.out", "-e");
            Assert.Equal(0, result.Item1);
            Assert.Equal(Path.Combine("sub", "a.out") + Environment.NewLine, result.Item2);
            // A file written outside the working folder is printed in full.
            string outside = dir + ".out";
            try
            {
                result = Run(null, "'x','y'", "sub/a.txt", "../" + Path.GetFileName(outside), "-e");
                Assert.Equal(0, result.Item1);
                Assert.Equal(outside + Environment.NewLine, result.Item2);
            }
            finally
            {
                File.Delete(outside);
            }
        }

        [Theory]
        [InlineData("\u00EF\u00BB\u00BFhi", "\u00EF\u00BB\u00BFHI")]
        [InlineData("\u00FF\u00FEh\0i\0", "\u00FF\u00FEH\0I\0")]
        [InlineData("\u00FF\u00FE\0\0h\0\0\0i\0\0\0", "\u00FF\u00FE\0\0H\0\0\0I\0\0\0")]
        [InlineData("<?xml version=\"1.0\" encoding=\"windows-1251\"?>\u00EF hi", "<?xml version=\"1.0\" encoding=\"windows-1251\"?>\u00EF HI")]
        [InlineData("<?xml version=\"1.0\" encoding=\"utf-8\"?>\u00C3\u00A9 hi", "<?xml version=\"1.0\" encoding=\"utf-8\"?>\u00C3\u00A9 HI")]
        [InlineData("<meta charset=windows-1251>\u00EF hi", "<meta charset=windows-1251>\u00EF HI")]
        [InlineData("<meta charset=\"windows-1251\">\u00EF hi", "<meta charset=\"windows-1251\">\u00EF HI")]
        [InlineData("\u00C3\u00A9 hi", "\u00C3\u00A9 HI")]
        public void EncodingIsKept(string before, string after)
        {
            // The cases cover a UTF-8 BOM, a UTF-16 LE BOM, a UTF-32 LE BOM, XML and meta
            // declarations, and BOM-less UTF-8. All bytes outside "hi" must come back identical.
            Write("a.txt", before);
            Assert.Equal(0, Run(null, "'hi','HI'", "a.txt").Item1);
            Assert.Equal(after, Read("a.txt"));
        }

        [Fact]
        public void CommandLineMistakesWriteNothing()
        {
            Write("a.txt", "x");
            Write("c.exe", "x");
            Tuple<int, string> result = Run(null, "'x','y'", "a.txt", "-z");
            // Exit code 2 marks bad command-line syntax: an unknown option, or a third path after
            // input and output.
            Assert.Equal(2, result.Item1);
            Assert.StartsWith("Unknown option: -z", result.Item2);
            result = Run(null, "'x','y'", "a.txt", "b.txt", "d.txt");
            Assert.Equal(2, result.Item1);
            Assert.Contains("d.txt", result.Item2);
            result = Run(null, "x,y", "a.txt");
            // Exit code 3 marks a rejected task or target: unquoted rules, a .bak output or an
            // .exe input.
            Assert.Equal(3, result.Item1);
            Assert.StartsWith("The task is incorrect", result.Item2);
            Assert.Equal(3, Run(null, "'x','y'", "a.txt", "b.bak").Item1);
            Assert.Equal(3, Run(null, "'x','y'", "c.exe").Item1);
            Assert.Equal("x", Read("a.txt"));
            Assert.Equal("x", Read("c.exe"));
            // Neither an output file nor a backup may appear after any of these failures.
            Assert.Equal(new[] { "a.txt", "c.exe" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));
        }

        [Theory]
        [InlineData("*.txt", "a.txt")]
        [InlineData("new.*", "new.log")]
        [InlineData("out_*", "out_a.log")]
        [InlineData("o/*.x", "o/a.x")]
        public void OutputPatterns(string pattern, string expected)
        {
            Write("a.log", "x");
            Directory.CreateDirectory(Path.Combine(dir, "o"));
            Assert.Equal(0, Run(null, "'x','y'", "a.log", pattern).Item1);
            Assert.Equal("y", Read(expected));
        }

        [Fact]
        public void SecondUnquotedCommaMakesTaskIncorrect()
        {
            // Three quoted fields are one field too many for a rule.
            Assert.Equal(3, Run("abc", "'a','b','c'").Item1);
        }
    }
}
