/*
 * Runs a list of regex replacements over standard input, one file, a folder or a wildcard match,
 * and writes each result to a derived output name or to standard output. Main splits the arguments
 * into switches, read by AppOptions, and up to three positional values: task, input and output
 * pattern. The string overload of Replace loads and parses the task, GetFiles pairs each input
 * path with an output path from GetOutputFilename, and the list overload reads each file in its
 * detected encoding, applies the pairs in order, optionally keeps a backup and writes the text
 * back. Failures set Environment.ExitCode, and a nonzero code or an attached debugger makes Main
 * pause before exiting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using KVP = System.Collections.Generic.KeyValuePair<string, string>;
using TaskItem = System.Tuple<string, string>;

namespace grx
{
    public sealed class Program
    {
        #region class AppOptions

        /// <summary>
        /// Switch state filled by AddOption; DisabledExtensions is filled later by Main and is
        /// searched for " .ext " with a space on both sides, so each entry in it needs spaces
        /// around it.
        /// </summary>
        private class AppOptions
        {
            public bool Recursively = false;
            public bool Bak = false;
            public bool EchoOutputFileName = false;
            public bool HelpRequested = false;
            public string DisabledExtensions;

            /// <summary>
            /// Strips the prefix and matches the rest case-insensitively, so "/b", "-BAK" and
            /// "--bak" all set Bak; recursion has only the short form S. Returns false for an empty
            /// value, a value with no prefix, or an unknown name, and Main collects those as
            /// unknown options.
            /// </summary>
            public bool AddOption(string value)
            {
                if (string.IsNullOrEmpty(value))
                    return false;

                // "--" is tested first because it also starts with '-', which would leave "-bak"
                // to match nothing.
                if (value.StartsWith("--", StringComparison.Ordinal))
                    value = value.Substring(2);
                else if (value[0] == '-' || value[0] == '/')
                    value = value.Substring(1);
                else
                    return false;

                switch (value.ToUpperInvariant())
                {
                    case "B":
                    case "BAK":
                        Bak = true;
                        return true;
                    case "S":
                        Recursively = true;
                        return true;
                    case "E":
                    case "ECHOOUTPUTFILENAME":
                        EchoOutputFileName = true;
                        return true;
                    case "?":
                    case "H":
                    case "HELP":
                        HelpRequested = true;
                        return true;
                }
                return false;
            }
        }
        #endregion class AppOptions

        /// <summary>
        /// Returns a map from full input path to output path, sorted by input path, which fixes the
        /// processing order. An existing file gives one entry, an existing folder all its files,
        /// and anything else is read as an optional folder plus a file mask such as "logs\*.txt".
        /// </summary>
        private static SortedList<string, string> GetFiles(string input, string output, bool recursively, string disabledExtensions)
        {
            SortedList<string, string> files = new SortedList<string, string>();

            if (string.IsNullOrEmpty(input))
            {
                // Standard input is keyed by the empty name, and GetOutputFilename returns an
                // empty name unchanged, so its result always goes to standard output.
                files.Add("", GetOutputFilename("", output));
            }
            else if (File.Exists(input))
            {
                files.Add(Path.GetFullPath(input), GetOutputFilename(Path.GetFullPath(input), output));
            }
            else if (Directory.Exists(input))
            {
                AddFiles(new DirectoryInfo(input), "*.*", output, files, recursively, disabledExtensions);
            }
            else
            {
                DirectoryInfo di;
                // A wildcard with no folder part is matched in the current folder.
                if (!string.IsNullOrEmpty(Path.GetDirectoryName(input)))
                    di = new DirectoryInfo(Path.GetDirectoryName(input));
                else
                    di = new DirectoryInfo(Environment.CurrentDirectory);
                // A folder part that doesn't exist makes DirectoryInfo.GetFiles throw, which Main
                // prints with exit code 3.
                AddFiles(di, Path.GetFileName(input), output, files, recursively, disabledExtensions);
            }
            return files;
        }
        /// <summary>
        /// Adds the matching files of one folder, skipping hidden files and disabled extensions,
        /// then descends into non-hidden subfolders only when recursively is set.
        /// </summary>
        private static void AddFiles(DirectoryInfo di, string mask, string format, SortedList<string, string> files, bool recursively, string disabledExtensions)
        {
            foreach (FileInfo fi in di.GetFiles(mask))
            {
                string ext = fi.Extension;
                // An extension of at most one character, "" or a lone ".", is never looked up, so
                // files without an extension always pass.
                if (ext.Length <= 1 || disabledExtensions.IndexOf(" " + ext.ToLowerInvariant() + " ", StringComparison.Ordinal) < 0)
                    if (!fi.Attributes.HasFlag(FileAttributes.Hidden))
                        files.Add(fi.FullName, GetOutputFilename(fi.FullName, format));
            }

            if (!recursively)
                return;

            foreach (DirectoryInfo subdi in di.GetDirectories())
            {
                if (!subdi.Attributes.HasFlag(FileAttributes.Hidden))
                    AddFiles(subdi, mask, format, files, recursively, disabledExtensions);
            }
        }
        /// <summary>
        /// Turns an output pattern into a composite format where {0} is the name without extension,
        /// {1} the extension without its dot and {2} DateTime.Now, then fills it in. An empty
        /// pattern or empty input name returns the input name, so without an output pattern each
        /// file is rewritten in place.
        /// </summary>
        private static string GetOutputFilename(string fileName, string format)
        {
            if (string.IsNullOrEmpty(format) || string.IsNullOrEmpty(fileName))
                return fileName;

            string name = Path.GetFileNameWithoutExtension(fileName);
            string ext = Path.GetExtension(fileName);

            // A pattern with no folder part goes into the input's folder; braces in that folder
            // are doubled so string.Format keeps them literally, while braces in the pattern stay
            // format items, so {2:yyyyMMdd} inserts today's date.
            if (string.IsNullOrEmpty(Path.GetDirectoryName(format)))
                format = Path.GetDirectoryName(fileName).Replace("{", "{{").Replace("}", "}}") + @"\" + format;

            int pos = format.IndexOf('*');
            if (pos >= 0)
            {
                int posLastAsterisk = format.LastIndexOf('*');
                // With two or more '*', the last stands for the extension and the others for the
                // name: "*_new.*" becomes "{0}_new.{1}", so "a.txt" gives "a_new.txt".
                if (posLastAsterisk > pos)
                {
                    format = format.Remove(posLastAsterisk, 1).Insert(posLastAsterisk, "{1}").Replace("*", "{0}");
                }
                else if (posLastAsterisk > 0 && format[posLastAsterisk - 1] == '.')
                {
                    // A single '*' right after a dot takes only the extension: "out.*" on "a.txt"
                    // gives "out.txt".
                    format = format.Remove(posLastAsterisk, 1).Insert(posLastAsterisk, "{1}");
                }
                else if (posLastAsterisk == format.Length - 1)
                {
                    // A single '*' at the end takes the name and the extension: "out_*" on "a.log"
                    // gives "out_a.log".
                    format = format.Replace("*", "{0}.{1}");
                }
                else
                {
                    // A single '*' anywhere else takes only the name: "*_x.log" on "a.txt" gives
                    // "a_x.log".
                    format = format.Replace("*", "{0}");
                }
            }

            // The dot is dropped because the format supplies its own; for a file with no extension
            // a trailing ".{1}" is removed so no bare dot is left, e.g. "*.*" on "README" gives
            // "README".
            if (!string.IsNullOrEmpty(ext))
                ext = ext.Substring(1);
            else if (format.EndsWith(".{1}", StringComparison.Ordinal))
                format = format.Replace(".{1}", "");

            return string.Format(CultureInfo.InvariantCulture, format, name, ext, DateTime.Now);
        }
        /// <summary>
        /// Rejects a path whose extension is in the disabled list, printing the message and setting
        /// exit code 3; an empty path always passes. A wildcard such as "*.exe" is checked by its
        /// literal extension, ".exe".
        /// </summary>
        private static bool CheckExtension(string fileName, string disabledExtensions)
        {
            if (string.IsNullOrEmpty(fileName))
                return true;

            string ext = Path.GetExtension(fileName);
            if (!string.IsNullOrEmpty(ext) && disabledExtensions.IndexOf(" " + ext.ToLowerInvariant() + " ", StringComparison.Ordinal) >= 0)
            {
                Console.WriteLine(Properties.Resources.ErrorDisabledExtension, ext);
                Environment.ExitCode = 3;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the trimmed part without its enclosing matching quotes, with a doubled quote of
        /// the same kind turned into one: 'it''s' gives it's. An unquoted part or one shorter than
        /// two characters gives null.
        /// </summary>
        private static string GetPart(string s)
        {
            s = s.Trim();
            if (s.Length < 2)
                return null;
            char quote = s[0];
            if ((quote != '\'' && quote != '"') || s[s.Length - 1] != quote)
                return null;
            s = s.Substring(1, s.Length - 2).Replace(quote.ToString() + quote.ToString(), quote.ToString());
            return s;
        }
        /// <summary>
        /// Splits one line at the first comma outside quotes into a quoted pattern and a quoted
        /// replacement, with '#' outside quotes starting a comment. Quote tracking toggles only on
        /// the opening quote's own kind, so the other kind can sit inside, and a doubled quote
        /// closes and reopens. A line that reaches '#' before any comma returns true with both
        /// outputs null; a second comma, an unquoted pattern, or a line with no comma and no '#',
        /// even one of only spaces, returns false.
        /// </summary>
        private static bool TryParseTaskLine(string line, out string pattern, out string replacement)
        {
            pattern = null;
            replacement = null;
            int start = 0;
            char quote = '\0';
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '\'' || c == '"')
                {
                    if (quote == '\0')
                    {
                        quote = c;
                    }
                    else if (quote == c)
                    {
                        quote = '\0';
                    }
                    continue;
                }

                if (c == ',' && quote == '\0')
                {
                    if (pattern != null)
                        return false;
                    pattern = GetPart(line.Substring(0, i));
                    if (pattern == null)
                        return false;
                    start = i + 1;
                    continue;
                }

                if (c == '#' && quote == '\0')
                {
                    // Without a comma before the '#', everything before it is ignored; with one, a
                    // replacement that isn't quoted comes out null.
                    if (start > 0)
                        replacement = GetPart(line.Substring(start, i - start));
                    return true;
                }
            }

            if (start == 0)
                return false;
            replacement = GetPart(line.Substring(start));
            if (replacement == null)
                return false;
            return true;
        }

        /// <summary>
        /// Parses task text into pattern and replacement pairs in line order. CR and LF both split
        /// lines and empty entries are dropped, so blank lines and CRLF endings add nothing. Empty
        /// text gives an empty list, and any failing line gives null for the whole task.
        /// </summary>
        private static IList<TaskItem> ReadTask(string text)
        {
            List<TaskItem> task = new List<TaskItem>();
            if (string.IsNullOrEmpty(text))
                return task;

            string[] lines = text.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
            {
                string pattern, replacement;
                if (!TryParseTaskLine(line, out pattern, out replacement))
                    return null;

                // Comment-only lines and lines whose replacement came out null are left out of the
                // task.
                if (pattern != null && replacement != null)
                    task.Add(new TaskItem(pattern, replacement));
            }
            return task;
        }

        /// <summary>
        /// Checks the input and the output pattern against the disabled extensions before reading
        /// anything, then loads the task, expands the input into files and processes them in sorted
        /// order.
        /// </summary>
        private static void Replace(string taskFileName, string input, string output, AppOptions options)
        {
            if (string.IsNullOrEmpty(taskFileName))
                return;

            if (!CheckExtension(input, options.DisabledExtensions))
                return;
            if (!CheckExtension(output, options.DisabledExtensions))
                return;

            string taskContent;
            // The first parameter is read as a file only if it is a valid path to an existing
            // file; otherwise its own text is parsed as the task, so a single rule such as
            // "'a','b'" can be given inline.
            if (string.IsNullOrEmpty(taskFileName) || taskFileName.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || !File.Exists(taskFileName))
                taskContent = taskFileName;
            else
                taskContent = File.ReadAllText(taskFileName);

            IList<TaskItem> task = ReadTask(taskContent);
            if (task == null)
            {
                Console.WriteLine(Properties.Resources.ErrorTaskFileIsIncorrect);
                Environment.ExitCode = 3;
                return;
            }

            SortedList<string, string> files = GetFiles(input, output, options.Recursively, options.DisabledExtensions);
            // The trailing separator makes the prefix test stop at a folder boundary, so
            // "C:\work2\x" isn't shortened as if it were inside "C:\work".
            string currentDirectory = Directory.GetCurrentDirectory().TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (KVP kvp in files)
            {
                if (options.EchoOutputFileName && !string.IsNullOrEmpty(kvp.Value))
                {
                    // A path outside the current folder is printed in full.
                    string outputPath = Path.GetFullPath(kvp.Value);
                    Console.WriteLine(outputPath.StartsWith(currentDirectory, StringComparison.Ordinal) ? outputPath.Substring(currentDirectory.Length) : outputPath);
                }
                // An exception on one file propagates to Main, so later files in the list are not
                // processed.
                Replace(task, kvp.Key, kvp.Value, options.Bak);
            }
        }

        /// <summary>
        /// Reads one input, from standard input when the name is empty, and applies each pair with
        /// Regex.Replace in order, so later patterns see earlier results and replacements use .NET
        /// substitutions such as $1. With no output name the text goes to the console.
        /// </summary>
        private static void Replace(IList<TaskItem> task, string inputFileName, string outputFileName, bool makeBak)
        {
            Encoding encoding = null;
            string text;
            if (string.IsNullOrEmpty(inputFileName))
            {
                text = Console.In.ReadToEnd();
            }
            else
            {
                // A byte order mark wins; otherwise the file is first read as UTF-8 so a
                // declaration can be found, and reread only when a declared encoding other than
                // UTF-8 turns up, e.g. encoding="windows-1252" rereads with that code page.
                encoding = EncodingDetector.DetectBomEncoding(inputFileName);
                if (encoding == null)
                {
                    text = File.ReadAllText(inputFileName, Encoding.UTF8);
                    encoding = EncodingDetector.DetectTextEncoding(text);
                    if (encoding != null && encoding.CodePage != 65001)
                        text = File.ReadAllText(inputFileName, encoding);
                }
                else
                {
                    // With a mark present, File.ReadAllText recognizes it itself; the detected
                    // encoding is kept for writing the result.
                    text = File.ReadAllText(inputFileName);
                }
            }

            foreach (TaskItem item in task)
            {
                text = Regex.Replace(text, item.Item1, item.Item2);
            }

            if (string.IsNullOrEmpty(outputFileName))
            {
                Console.Write(text);
                return;
            }

            // The backup is name.ext.bak, so files that differ only in extension keep their own;
            // any earlier one is replaced, so only one backup is kept per output name.
            if (makeBak && File.Exists(outputFileName))
            {
                string bakFileName = outputFileName + ".bak";
                if (File.Exists(bakFileName))
                    File.Delete(bakFileName);
                // File.Move fails when the target exists, which is why an older backup is deleted
                // first; moving also frees the name for the new file.
                File.Move(outputFileName, bakFileName);
            }
            // When no encoding was detected the result is written as UTF-8 without a mark.
            if (encoding == null)
                File.WriteAllText(outputFileName, text, new UTF8Encoding(false));
            else
                File.WriteAllText(outputFileName, text, encoding);
        }

        private static void ShowHelp()
        {
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            Console.WriteLine(Properties.Resources.Title, version.ToString(version.Build == 0 ? 2 : 3));
            Console.WriteLine();
            Console.WriteLine(Properties.Resources.Help);
            Environment.ExitCode = 1;
        }

        private static void PressAnyKeyToQuit()
        {
            // The pause is skipped when input is redirected, since no key can be read from it.
            if (!Console.IsInputRedirected)
            {
                Console.WriteLine();
                Console.WriteLine(Properties.Resources.PressAnyKeyToQuit);
                // Passing true keeps the pressed key from being echoed.
                Console.ReadKey(true);
            }
        }

        /// <summary>
        /// Any argument starting with '-' or '/' is always read as a switch, everything else as a
        /// positional value. Usage errors set exit code 2, and any exception is reduced to its
        /// message with exit code 3.
        /// </summary>
        public static void Main(string[] args)
        {
            try
            {
                if (args.Length == 0 || args[0] == "?")
                {
                    ShowHelp();
                    return;
                }

                AppOptions options = new AppOptions();
                List<string> parameters = new List<string>();
                List<string> unknownOptions = new List<string>();
                for (int i = 0; i < args.Length; i++)
                {
                    string s = args[i];
                    if (s.Length > 0 && (s[0] == '-' || s[0] == '/'))
                    {
                        if (!options.AddOption(s))
                            unknownOptions.Add(s);
                        continue;
                    }
                    parameters.Add(args[i]);
                }

                if (options.HelpRequested)
                {
                    ShowHelp();
                    return;
                }

                // Only three positional values are accepted; the fourth is named in the error.
                if (parameters.Count > 3)
                {
                    Console.WriteLine(Properties.Resources.ParameterIsNotAllowed, 3, parameters[3]);
                    Environment.ExitCode = 2;
                    return;
                }

                if (unknownOptions.Count == 1)
                {
                    Console.WriteLine(Properties.Resources.UnknownOption, unknownOptions[0]);
                    Environment.ExitCode = 2;
                    return;
                }
                else if (unknownOptions.Count > 1)
                {
                    Console.WriteLine(Properties.Resources.UnknownOptions, string.Join(" ", unknownOptions.ToArray()));
                    Environment.ExitCode = 2;
                    return;
                }

                string taskFileName = parameters.Count > 0 ? parameters[0] : null;
                string input = parameters.Count > 1 ? parameters[1] : null;
                string output = parameters.Count > 2 ? parameters[2] : null;
                // Set before Replace because CheckExtension and AddFiles search this string.
                options.DisabledExtensions = Properties.Resources.DisabledExtensions;

                Replace(taskFileName, input, output, options);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Environment.ExitCode = 3;
                return;
            }
            finally
            {
                // The finally also runs after each return, so help, usage errors and failures all
                // pause, as does any run under a debugger.
                if (Environment.ExitCode != 0 || Debugger.IsAttached)
                    PressAnyKeyToQuit();
            }
        }
    }
}
