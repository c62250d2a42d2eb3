/*
 * Uploads one remittance file, plus its same-named RTF when the caller says one exists, over SFTP
 * to the organization's remote folder, then moves each uploaded file into a completed-uploads
 * folder beside it. The constructor builds the file list, sizes the progress bar and starts a
 * BackgroundWorker. Its DoWork runs UploadFiles on a worker thread, while UploadProgressChanged
 * handles its progress reports on the UI thread. The worker touches the window only through the
 * Dispatcher, and the OK button shown at the end closes the window and shuts the application down.
 */
using System;
using System.Collections.Generic;
using Renci.SshNet;
using System.Windows;
using Renci.SshNet.Common;
using System.Net.Sockets;
using System.IO;
using System.Windows.Input;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Windows.Media;

namespace SFTPRemittanceUploadWPF
{
    /// <summary>
    /// Interaction logic for UploadProgress.xaml
    /// </summary>
    public partial class UploadProgress : Window
    {
        #region Hide Close button
        /// <summary>
        /// Win32 style calls used by OnSourceInitialized to change this window's frame.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// GWL_STYLE selects the window style word; clearing its WS_SYSMENU bit removes the system
        /// menu and its close button.
        /// </summary>
        private const int GWL_STYLE = -16;
        private const int WS_SYSMENU = 0x80000;
        #endregion
        /// <summary>
        /// All the files that will be uploaded to the SFTP server.
        /// The local full filenames will be stored in a list.
        /// </summary>
        private readonly List<string> localFiles = new List<string> { };
        /// <summary>
        /// Where the uploaded files will be saved/moved to.
        /// </summary>
        private string completedUploadsDirectory = string.Empty;
        /// <summary>
        /// The organization/remote directory.
        /// </summary>
        private readonly string organization;
        /// <summary>
        /// Storing the destination server credentials.
        /// </summary>
        private readonly SFTP sftpConnection;
        /// <summary>
        /// Total number of files to save to the destination SFTP server.
        /// </summary>
        private readonly double totalNumberOfLocalFiles;

        /// <summary>
        /// Initialize the upload process.
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="organization"></param>
        /// <param name="sftpConnection"></param>
        /// <param name="RTFExists">Boolean. Determines if a RTF file exists with the TXT or XML file.</param>
        public UploadProgress(string filePath, string organization, SFTP sftpConnection, bool RTFExists)
        {
            InitializeComponent();
            this.organization = organization;
            this.sftpConnection = sftpConnection;

            /// Move uploaded files to /completed-uploads directory if it exists, otherwise create it and move the files to it.
            FileInfo file = new FileInfo(filePath);
            string fileDirectory = file.DirectoryName;
            // The archive folder sits beside the source file and is created here, before any
            // upload starts, so File.Move in UploadFiles has a destination.
            completedUploadsDirectory = fileDirectory + "/completed-uploads";

            if (!Directory.Exists(completedUploadsDirectory))
            {
                Directory.CreateDirectory(completedUploadsDirectory);
            }

            /// If the Remittance (PLA) file and the RTF file exist, upload both to the destination SFTP server.
            /// If it doesn't exist, just upload the txt/xml.
            localFiles.Add(filePath);
            if (RTFExists)
            {
                // The RTF path is the source path with its extension swapped, so remit.xml pairs
                // with remit.rtf in the same folder. Its existence is not checked here; the
                // RTFExists flag alone decides.
                var rtfFilePath = Path.ChangeExtension(filePath, ".rtf");
                localFiles.Add(rtfFilePath);
            }

            // Stored as a double so the percentage in UploadProgressChanged divides in floating
            // point: 1 of 2 files gives 0.5 * 100 = 50 rather than integer 0.
            totalNumberOfLocalFiles = localFiles.Count;

            // The bar counts files, not percent, which overrides the 0 to 100 range set in the
            // XAML.
            progressBar1.Maximum = totalNumberOfLocalFiles;
            progressBar1.Minimum = 0;
            // Created on the UI thread, so its ProgressChanged events are raised back on that
            // thread while DoWork runs on a pool thread.
            BackgroundWorker sendToSFTP = new BackgroundWorker { WorkerReportsProgress = true };

            //Subscribe to the DoWork and ProgressChanged events
            sendToSFTP.DoWork += new DoWorkEventHandler(UploadFiles);
            sendToSFTP.ProgressChanged += new ProgressChangedEventHandler(UploadProgressChanged);
            // The upload starts from the constructor, before the window is shown.
            sendToSFTP.RunWorkerAsync();
        }

        /// <summary>
        /// Fires once the window handle exists; hides the close button.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnSourceInitialized(System.EventArgs e)
        {
            base.OnSourceInitialized(e);
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // The window handle exists only once the source is initialized, which is why the style
            // change is made here and not in the constructor.
            SetWindowLong(hwnd, GWL_STYLE, GetWindowLong(hwnd, GWL_STYLE) & ~WS_SYSMENU);
        }

        /// <summary>
        /// Actual uploading is done here.
        /// Authenticates via credentials.
        /// Iterates through the list of localFiles and moves each file to the completed-uploads directory.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void UploadFiles(object sender, DoWorkEventArgs e)
        {
            var uploadSuccessful = true;
            // The client is disposed at the end of this using block even when the catch path runs,
            // which releases the connection.
            using (SftpClient sftp = new SftpClient(sftpConnection.connection))
            {
                try
                {
                    // Any connect, upload or move failure jumps to the catch below and ends the
                    // loop. Files already handled by then stay uploaded and archived.
                    sftp.Connect();

                    int n = localFiles.Count;

                    for (int i = 0; i < n; i++)
                    {
                        // Rename file to include timestamp preceding file extension.
                        FileInfo file = new FileInfo(localFiles[i]);
                        
                        // The stamp is read once per file and inserted after a space, before the
                        // original extension. For example, remit.txt becomes remit, a space, the
                        // 13-character stamp, then .txt, and the archived copy keeps this same
                        // name.
                        var timeStamp = DateTime.Now.ToString("yyMMdd HHmmss");
                        
                        var outputFileName = Path.GetFileNameWithoutExtension(file.Name) + " " + timeStamp + file.Extension;

                        // Reports how many files have been uploaded thus far.
                        (sender as BackgroundWorker).ReportProgress(i);

                        // Actually uploads each file to the destination SFTP server.
                        using (FileStream fin = new FileStream(localFiles[i], FileMode.Open))
                        {
                            // The remote path is plain concatenation with no separator between
                            // remoteDirectory and organization, so remoteDirectory must end with a
                            // slash. The stream closes when this using block ends, before the
                            // move, because an open FileStream keeps the file locked. The move
                            // throws into the catch if the archive already holds that name.
                            sftp.UploadFile(fin, sftpConnection.remoteDirectory + organization + "/" + outputFileName);

                            #region Check if file was uploaded... I guess
                            if (sftp.GetAttributes(sftpConnection.remoteDirectory + organization + "/" + outputFileName).Size == file.Length)
                            {
                                uploadSuccessful = true;
                            }
                            #endregion
                        }
                        // Move file to the completed-uploads directory.
                        File.Move(localFiles[i], Path.Combine(completedUploadsDirectory, outputFileName));

                        (sender as BackgroundWorker).ReportProgress(i + 1);
                    }

                    // Disconnect is reached only when every file succeeded; on failure the
                    // client's dispose ends the session instead.
                    sftp.Disconnect();
                }
                catch (Exception ex)
                {
                    // SSH.NET's connection, authentication and timeout exceptions derive from
                    // SshException, so they are tested before it to keep their specific messages.
                    // Any other exception shows its own message.
                    if (ex is SshConnectionException)
                    {
                        MessageBox.Show("Please check your internet connection.");
                    }
                    else if (ex is SocketException)
                    {
                        MessageBox.Show("Unable to establish the socket.");
                    }
                    else if (ex is SshAuthenticationException)
                    {
                        MessageBox.Show("Authentication of SSH session failed.");
                    }
                    else if (ex is SshOperationTimeoutException)
                    {
                        MessageBox.Show("Session operation has timed out. \nPlease check your internet connection");
                    }
                    else if (ex is SshException)
                    {
                        MessageBox.Show(ex.Message);
                    }
                    else
                    {
                        MessageBox.Show(ex.Message);
                    }
                    // Marks the run as failed and closes the window through the Dispatcher, since
                    // the worker thread cannot touch WPF objects directly.
                    uploadSuccessful = false;
                    this.Dispatcher.Invoke(() => this.Close());
                }
            }

            var uploadCompletionMessage = string.Empty;
            if (uploadSuccessful)
            {
                uploadCompletionMessage = "Upload Complete!";
            }
            else
            {
                uploadCompletionMessage = "Upload Failed!";
            }

            // Runs on the UI thread after both success and failure. The label gets the final
            // message, the OK button appears, and the app-wide cursor override is cleared.
            this.Dispatcher.Invoke(() =>
            {
                // Edit progress bar label.
                uploadProgressLabel.Content = uploadCompletionMessage;
                // Allows Ok button to be visible after upload is complete.
                confirmationButton.Visibility = Visibility.Visible;
                // Change back from progress bar to regular cursor.
                Mouse.OverrideCursor = null;
            });
        }

        /// <summary>
        /// Logic for the confirmation button. Closes the progress bar app after the upload has completed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void OKbutton_Click(object sender, EventArgs e)
        {
            this.Close();
            // Shutdown ends the whole application, so the tool exits once the result is
            // acknowledged.
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Logic for upload progress. Visual change to indicate uploading progress.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void UploadProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // ProgressPercentage carries a file count from ReportProgress, not a percentage, and
            // becomes the bar's value.
            progressBar1.Value = e.ProgressPercentage;
            // The text is computed from the count: with 2 files, a report of 1 shows 50% and a
            // report of 2 shows 100%. Setting Text here replaces the XAML binding.
            progressPercentage.Text = string.Format("{0:0}%", e.ProgressPercentage / totalNumberOfLocalFiles * 100);

            // The label shows the same count against the total, for example Upload Progress: 1 of
            // 2 Uploaded...
            uploadProgressLabel.Content = $"Upload Progress: {e.ProgressPercentage} of {totalNumberOfLocalFiles} Uploaded...";
        }
    }
}
