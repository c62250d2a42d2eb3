/*
 * Runs TalraZo's entry point in-process with different argument sets and checks the message boxes
 * it shows and the files it creates or opens. Each test gets its own temporary folder, created in
 * the constructor and deleted in Dispose. Run captures message box texts, WaitFor polls for
 * effects of processes the program starts without waiting, and the libc symlink and chmod calls
 * prepare Unix files for those processes. The tests cover the argument guard, backup copying,
 * opening help or report files, and RTF-to-PDF conversion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Message boxes are read through the process-wide Application.Idle, and ConvToPDF needs its own
// current folder, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalraZo.Tests
{
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Both libc calls return 0 on success, which the conversion test asserts for symlink.
        /// </summary>
        [DllImport("libc")]
        static extern int symlink(string target, string linkPath);
        [DllImport("libc")]
        static extern int chmod(string path, uint mode);

        /// <summary>
        /// The six data-file extensions that the backup test writes and expects to see copied.
        /// </summary>
        static readonly string[] extensions = { "rmh", "rmo", "rmp", "rmr", "rmt", "rmx" };
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own uniquely named
        /// folder.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "talrazo-" + Guid.NewGuid().ToString("N"));

        public ProgramTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Runs TalraZo's Main as the program runs it and returns the text of each message box it
        /// showed; every box is closed once read.
        /// </summary>
        static List<string> Run(params string[] args)
        {
            var texts = new List<string>();
            EventHandler readAndClose = (sender, e) =>
            {
                // The open forms are copied to an array first, because closing a form inside the
                // loop changes Application.OpenForms.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                {
                    // Matches the message box form class by its full type name and reads its text
                    // from the non-public msgbox_text field.
                    if (form.GetType().FullName == "System.Windows.Forms.MessageBox+MessageBoxForm" && form.Visible)
                    {
                        texts.Add((string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form));
                        form.Close();
                    }
                }
            };
            // Idle fires while a modal message box runs its own message loop, so each box is read
            // and closed and the entry point can continue.
            Application.Idle += readAndClose;
            try
            {
                // The argument array is wrapped in an object array because Main takes the whole
                // string array as its one parameter.
                Assembly.Load("TalraZo").EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                // Unsubscribing in finally keeps handlers from piling up on the process-wide event
                // across tests.
                Application.Idle -= readAndClose;
            }
            return texts;
        }

        /// <summary>
        /// Polls up to 1200 times with a 100 ms sleep, about two minutes in all, and then returns
        /// the result of one last check.
        /// </summary>
        static bool WaitFor(Func<bool> done)
        {
            for (int i = 0; i < 1200 && !done(); i++)
            {
                Thread.Sleep(100);
            }
            return done();
        }

        [Theory]
        [InlineData(new[] { "MELBEREL", "source" }, "For MELBEREL Software Use Only! Code 1")]
        [InlineData(new[] { "OTHER", "source", "BackupRMData" }, "For MELBEREL Software Use Only! Code 2")]
        [InlineData(new[] { "MELBEREL", "source", "Backup" }, "Unknown call to MELBEREL External Utilities")]
        public void GuardRefusesWrongCalls(string[] args, string message)
        {
            // Each refused call must show exactly one message box with the expected text.
            Assert.Equal(new[] { message }, Run(args));
        }

        [Theory]
        [InlineData("")]
        [InlineData("rmp")]
        public void BackupRMDataCopiesEachFileBesideTheSource(string missing)
        {
            string data = Path.Combine(folder, "data");
            string backup = Path.Combine(folder, "backup");
            Directory.CreateDirectory(data);
            // With missing set to "" no extension matches, so all six files are present; with
            // "rmp" five are.
            string[] present = extensions.Where(extension => extension != missing).ToArray();
            foreach (string extension in present)
            {
                File.WriteAllText(Path.Combine(data, "Shop." + extension), extension);
            }
            // The time is read before and after the run, so the folder-name check still passes if
            // the minute changes during the backup.
            string before = DateTime.Now.ToString("yyyy-MM-dd HHmm");

            List<string> texts = Run("MELBEREL", Path.Combine(data, "Shop.rmh"), "BackupRMData", "Main", backup);

            // The backup is expected in a single folder named after the source file's base name
            // under the backup root.
            string target = Directory.GetDirectories(Path.Combine(backup, "Shop")).Single();
            Assert.Contains(Path.GetFileName(target), new[] { "Main (" + before + ")", "Main (" + DateTime.Now.ToString("yyyy-MM-dd HHmm") + ")" });
            foreach (string extension in present)
            {
                Assert.Equal(extension, File.ReadAllText(Path.Combine(target, "Shop." + extension)));
            }
            // Only the files that existed are copied; nothing else appears in the target folder.
            Assert.Equal(present.Length, Directory.GetFiles(target).Length);
            // A missing file shows its own copy error, and the files after it are still copied.
            Assert.Equal(extensions.Length - present.Length, texts.Count);
            // When no file is missing, texts is empty and this check passes without examining
            // anything.
            Assert.All(texts, text => Assert.Contains("Shop." + missing, text));
        }

        [Theory]
        [InlineData("Open1099Help", "/", "MELBEREL-1099.pdf")]
        [InlineData("StartRMExtRpts", "/", "lrmrpt.xlsm")]
        [InlineData("OpenExtFile", "/remit.xlsx", "remit.xlsx")]
        public void OpensThePathTheJobBuilds(string function, string source, string file)
        {
            // Under Mono an executable file at the opened path stands in for its application.
            string path = Path.Combine(folder, file);
            // The script uses $0, its own path, so running it leaves a marker file beside the file
            // the program opened.
            File.WriteAllText(path, "#!/bin/sh\ntouch \"$0.opened\"\n");
            // The octal string "755" parses to 493, making the script readable and executable by
            // everyone and writable by its owner.
            chmod(path, Convert.ToUInt32("755", 8));

            // No message box may appear; the marker is then awaited, because the program does not
            // wait for the process it starts.
            Assert.Empty(Run("MELBEREL", folder + source, function));
            Assert.True(WaitFor(() => File.Exists(path + ".opened")));
        }

        [Theory]
        [InlineData("Open1099Help", "/", "Unable to find 1099 Help file, contact support!")]
        [InlineData("StartRMExtRpts", "/", "Unable to find Excel Report file, contact support!")]
        [InlineData("OpenExtFile", "/remit.xlsx", "Unable to open external file, contact support!")]
        [InlineData("ConvToPDF", "", "Unable to Start PDF Conversion Program, contcat support!")]
        public void ShowsItsMessageWhenTheProgramOrFileIsMissing(string function, string source, string message)
        {
            // None of the files or programs exist in the fresh folder, so each function must fail
            // with exactly its own message.
            Assert.Equal(new[] { message }, Run("MELBEREL", folder + source, function));
        }

        [Fact]
        public void ConvToPDFTurnsEveryRtfIntoAPdf()
        {
            string pdf = Path.Combine(folder, "PDF");
            Directory.CreateDirectory(pdf);
            File.WriteAllText(Path.Combine(pdf, "first.rtf"), @"{\rtf1\ansi First\par}");
            File.WriteAllText(Path.Combine(pdf, "second.RTF"), @"{\rtf1\ansi Second\par}");
            string stubs = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries until a folder containing "stubs" is found; TrimEnd
            // drops the trailing slash, so GetDirectoryName climbs one level each pass.
            while (!Directory.Exists(Path.Combine(stubs, "stubs")))
            {
                stubs = Path.GetDirectoryName(stubs.TrimEnd('/'));
            }
            // Mono first looks the converter up under its literal name in the current folder,
            // then starts it with the backslash turned into a slash: the run folder needs both.
            Assert.Equal(0, symlink(Path.Combine(stubs, "stubs", "DocConv"), Path.Combine(folder, "DocConv")));
            Assert.Equal(0, symlink(Path.Combine(folder, "DocConv", "DocConverter.EXE"), Path.Combine(folder, @"DocConv\DocConverter.EXE")));
            string currentFolder = Environment.CurrentDirectory;
            // The conversion is run from the test folder so that the symlinks above are found, and
            // the previous current folder is restored even if the run fails.
            Environment.CurrentDirectory = folder;
            try
            {
                Assert.Empty(Run("MELBEREL", folder, "ConvToPDF"));
            }
            finally
            {
                Environment.CurrentDirectory = currentFolder;
            }

            // The converter is not waited on by the program, so each PDF is awaited until whole.
            Func<string, bool> isPdf = name => File.Exists(Path.Combine(pdf, name)) && File.ReadAllText(Path.Combine(pdf, name)).TrimEnd().EndsWith("%%EOF");
            // Both files, one with an upper-case .RTF extension, must each produce a lower-case
            // .pdf beside them.
            Assert.True(WaitFor(() => isPdf("first.pdf") && isPdf("second.pdf")));
        }
    }
}
