/*
 * Command-line helper that checks a fixed first argument and then runs one action chosen by the
 * third argument. The actions launch a document converter, open a file by path, or copy a set of
 * data files into a new timestamped folder. Main copies the arguments into static fields that each
 * action reads afterwards, so Main must run first. Failures are reported in message boxes, not
 * through an exit code.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace TalraZo
{
    class Program
    {
        /// <summary>
        /// Path from args[1]; each action treats it as a folder prefix or as a full file path.
        /// </summary>
        static string sourceParameter;
        static string functionParameter;
        /// <summary>
        /// Used only by the backup, as the name prefix of its timestamped folder.
        /// </summary>
        static string optionsParameter;
        static string destParameter;
        static void Main(string[] args)
        {
            // With fewer than three arguments there is no function name to dispatch on, so the
            // program stops here.
            if (args.Length < 3)
            {
                MessageBox.Show("For MELBEREL Software Use Only! Code 1");
                return;
            }
            if (args[0] != "MELBEREL")
            {
                MessageBox.Show("For MELBEREL Software Use Only! Code 2");
                return;
            }
            sourceParameter = args[1];
            functionParameter = args[2];
            // Missing optional arguments become a single space rather than null, so the backup
            // still builds paths from them.
            optionsParameter = " ";
            if (args.Length >= 4) optionsParameter = args[3];
            destParameter = " ";
            if (args.Length >= 5) destParameter = args[4];
            // The match is exact and case-sensitive; any other value falls to the default message.
            switch (functionParameter)
            {
                case "ConvToPDF":
                    ConvToPDF();
                    break;

                case "Open1099Help":
                    Open1099Help();
                    break;

                case "StartRMExtRpts":
                    StartRMExtReports();
                    break;
                case "OpenExtFile":
                    OpenExtFile();
                    break;
                case "BackupRMData":
                    BackupRMData();
                    break;
                default:
                    MessageBox.Show("Unknown call to MELBEREL External Utilities");
                    break;
            }
        }

        private static void ConvToPDF()
        {
            ProcessStartInfo process = new ProcessStartInfo();
            process.CreateNoWindow = false;
            process.UseShellExecute = false;
            process.FileName = @"DocConv\DocConverter.EXE";
            // The converter's arguments use relative PDF folder paths, so they depend on this
            // working directory.
            process.WorkingDirectory = sourceParameter;
            process.WindowStyle = ProcessWindowStyle.Hidden;
            process.Arguments = @"PDF\*.RTF PDF\ -cPDF -do -fo";
            try
            {
                // Disposing the Process only releases its handle; it does not wait for the
                // converter, so this program can exit while conversion is still running.
                using (Process newProcess = Process.Start(process))
                {
                }
            }
            catch (Win32Exception ex)
            {
                // Process.Start raises Win32Exception when the executable cannot be found or
                // started; every other failure goes to the general handler, which shows its
                // message and type.
                MessageBox.Show("Unable to Start PDF Conversion Program, contcat support!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                string errorMessage = ex.Message;
                string errorType = ex.GetType().ToString();
                MessageBox.Show(errorMessage + "\n" + errorType + "\n", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static void Open1099Help()
        {
            // No separator is inserted, so the source must end in a backslash; "C:\Data\" gives
            // "C:\Data\MELBEREL-1099.pdf".
            string fileToOpen = sourceParameter + @"MELBEREL-1099.pdf";
            try
            {
                Process.Start(fileToOpen);
            }
            catch (Win32Exception ex)
            {
                MessageBox.Show("Unable to find 1099 Help file, contact support!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                string errorMessage = ex.Message;
                string errorType = ex.GetType().ToString();
                MessageBox.Show(errorMessage + "\n" + errorType + "\n", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

        }
        private static void StartRMExtReports()
        {
            // Same rule as above: the source path must already end with a backslash.
            string fileToOpen = sourceParameter + @"lrmrpt.xlsm";
            try
            {
                Process.Start(fileToOpen);
            }
            catch (Win32Exception ex)
            {
                MessageBox.Show("Unable to find Excel Report file, contact support!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                string errorMessage = ex.Message;
                string errorType = ex.GetType().ToString();
                MessageBox.Show(errorMessage + "\n" + errorType + "\n", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

        }
        private static void OpenExtFile()
        {
            // Here the source is used unchanged as the full path of the file to open.
            string fileToOpen = sourceParameter;
            try
            {
                Process.Start(fileToOpen);
            }
            catch (Win32Exception ex)
            {
                MessageBox.Show("Unable to open external file, contact support!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                string errorMessage = ex.Message;
                string errorType = ex.GetType().ToString();
                MessageBox.Show(errorMessage + "\n" + errorType + "\n", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

        }
        private static void BackupRMData()
        {
            // The time has no colon, so it is valid in a folder name; 14:05 becomes "1405".
            string rmDateTime = DateTime.Now.ToString("yyyy-MM-dd HHmm");
            string[] extensions = new string[] { "rmh", "rmo", "rmp", "rmr", "rmt", "rmx" };
            int n = 0;
            string sourceFile;
            string destFile;

            string sourceLocation = sourceParameter;
            string codeBase = optionsParameter;
            string destLocation = destParameter;

            // For "C:\Data\Shop.rmp" this gives "Shop" and dirName gives "C:\Data". The given
            // extension is ignored, and all six extensions are copied from that folder.
            string fileName = Path.GetFileNameWithoutExtension(sourceLocation);
            string dirName = Path.GetDirectoryName(sourceLocation);

            // CreateDirectory creates every missing level and does nothing if the folder already
            // exists.
            Directory.CreateDirectory(destLocation + "\\" + fileName + "\\" + codeBase + " (" + rmDateTime + ")" + @"\");
            // n runs from 0 to 5, covering the six entries of extensions.
            for (n = 0; n <= 5; n++)
            {
                sourceFile = dirName + "\\" + fileName + "." + extensions[n];
                destFile = destLocation + "\\" + fileName + "\\" + codeBase + " (" + rmDateTime + ")" + @"\" + fileName + "." + extensions[n];
                try
                {
                    // File.Copy does not overwrite. An existing target or a missing source raises
                    // an IOException, which is shown before the loop moves on to the next
                    // extension. Other exceptions are not caught.
                    File.Copy(sourceFile, destFile);
                }
                catch (IOException copyError)
                {
                    MessageBox.Show(copyError.Message);
                }

            }
        }
    }
}
