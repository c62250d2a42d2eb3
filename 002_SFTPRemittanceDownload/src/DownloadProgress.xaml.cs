/*
 * Shows a progress window while a BackgroundWorker downloads the given remote files, one by one
 * over a single SFTP session, into the destination folder. The constructor stores the connection,
 * folders and file list, sets the bar's range to the file count, and starts the worker at once, so
 * callers only construct and show the window. DownloadFiles runs on the worker thread. It asks
 * before replacing existing local files and moves each file whose local size equals its listed
 * size into a "downloaded" subfolder on the server. Counts reach DownloadProgressChanged on the UI
 * thread, the final message is set through the Dispatcher, and OK ends the application.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace SFTPRemittanceDownload
{
    public partial class DownloadProgress : Window
    {
        /// <summary>
        /// Win32 calls that OnSourceInitialized uses to read and rewrite the window's style bits.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        private readonly SFTP _sftpConnection = null;
        private readonly List<RemoteFile> _remoteFiles = new List<RemoteFile>();
        private readonly string _remoteSourceDirectory = "";
        private readonly string _destinationDirectory = "";
        /// <summary>
        /// Kept as a double so the percentage in DownloadProgressChanged is computed in floating
        /// point; with an int, 1 of 3 would give 0 instead of 33.
        /// </summary>
        private readonly double _totalNumberOfRemoteFiles;

        /// <summary>
        /// GWL_STYLE selects the window style word, and WS_SYSMENU is the style bit that gives the
        /// title bar its system menu and close button.
        /// </summary>
        const int GWL_STYLE = -16;
        const int WS_SYSMENU = 0x80000;

        public DownloadProgress(SFTP sftpConnection, string destinationDirectory, string remoteDirectory, List<RemoteFile> remoteFiles)
        {
            InitializeComponent();
            _sftpConnection = sftpConnection;
            _remoteSourceDirectory = remoteDirectory;
            _destinationDirectory = destinationDirectory;
            _remoteFiles = remoteFiles;
            _totalNumberOfRemoteFiles = remoteFiles.Count;

            // Progress reports carry counts of finished files, not percentages, so the bar runs
            // from 0 to the number of files.
            ProgressBar1.Maximum = _totalNumberOfRemoteFiles;
            ProgressBar1.Minimum = 0;

            BackgroundWorker backgroundWorker = new BackgroundWorker();
            backgroundWorker.WorkerReportsProgress = true;
            backgroundWorker.DoWork += DownloadFiles;
            backgroundWorker.ProgressChanged += DownloadProgressChanged;
            // Downloading begins as soon as the window is constructed.
            backgroundWorker.RunWorkerAsync();
        }

        // Prevent the user from closing the progress bar window while the task is still running
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            // Every close request is cancelled, including the Close calls in this class, so the
            // window is left to go away with the application shutdown in OK_Click.
            e.Cancel = true;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var hwnd = new WindowInteropHelper(this).Handle;
            // Clears WS_SYSMENU once the native handle exists, which removes the title-bar close
            // button; the handle is not available before this override runs.
            SetWindowLong(hwnd, GWL_STYLE, GetWindowLong(hwnd, GWL_STYLE) & ~WS_SYSMENU);
        }


        /// <summary>
        /// Files are handled in list order. Progress is reported as i before a file and i + 1 after
        /// it, so the bar shows completed files. Any exception ends the loop, shows a message, and
        /// falls through to the completion message.
        /// </summary>
        public void DownloadFiles(object sender, DoWorkEventArgs e)
        {
            string downloadCompletionMessage;
            bool allFilesSuccessfullyDownloaded = true;
            // overwriteAllFiles turns off the per-file question once the user accepts it;
            // overwriteFileCounter counts Yes answers so that the replace-all offer appears on the
            // third one.
            bool overwriteAllFiles = false;
            int overwriteFileCounter = 0;

            using (SftpClient client = new(_sftpConnection.connection))
            {
                try
                {
                    // Establish connection
                    client.Connect();

                    // Download all the remote files
                    for (int i = 0; i < _remoteFiles.Count; i++)
                    {
                        (sender as BackgroundWorker).ReportProgress(i);

                        // After overwriteAllFiles is set, existing local files are replaced
                        // without asking.
                        if (File.Exists(Path.Combine(_destinationDirectory, _remoteFiles[i].Name)) && (overwriteAllFiles == false))
                        {
                            // Request confirmation if the requested download file already exists in the destination directory
                            MessageBoxResult result = MessageBox.Show("The destination already has a file named \n\"" + _remoteFiles[i].Name + ".\"\n Replace the file in the destination?", "Warning!", MessageBoxButton.YesNo);

                            // A declined file is neither downloaded nor moved on the server, and
                            // its i + 1 report is skipped; the next iteration reports the same
                            // count instead.
                            if (result == MessageBoxResult.No)
                            {
                                // Do not download the file; continue to next iteration
                                continue;
                            }

                            // Example: Yes to three existing files brings the counter to 3 and
                            // asks the replace-all question once; if the answer is No, the counter
                            // passes 3 and the question never returns.
                            overwriteFileCounter += 1;
                            if ((overwriteFileCounter == 3) && 
                                (MessageBox.Show("Would you like to replace all the same destination files?", "Warning!", MessageBoxButton.YesNo) == MessageBoxResult.Yes))
                            {
                                overwriteAllFiles = true;
                            }
                        }

                        // The using block closes the local stream before FileInfo reads the file's
                        // length below.
                        using (Stream saveFile = File.Create(Path.Combine(_destinationDirectory, _remoteFiles[i].Name)))
                        {
                            // SFTP paths are joined with "/" rather than Path.Combine, which would
                            // use the local separator.
                            client.DownloadFile(_remoteSourceDirectory + "/" + _remoteFiles[i].Name, saveFile);
                        }

                        // Move the remote file to the "downloaded" folder once the download is complete, if the file sizes of the original and destination files match
                        FileInfo destinationFileInfo = new FileInfo(Path.Combine(_destinationDirectory, _remoteFiles[i].Name));

                        // The comparison uses the size recorded when MainWindow listed the folder,
                        // not a fresh remote size.
                        if (destinationFileInfo.Exists)
                        {
                            // A mismatch marks the run as failed and leaves the remote file in
                            // place, so a later listing will find it again.
                            if (_remoteFiles[i].Size != destinationFileInfo.Length)
                            {
                                allFilesSuccessfullyDownloaded = false;
                            }

                            else
                            {
                                // The folder is created on first need; later files find it already
                                // there.
                                if (!client.Exists(_remoteSourceDirectory + "/downloaded"))
                                {
                                    // Create the downloaded folder in the from directory for bookkeeping purposes
                                    client.CreateDirectory(_remoteSourceDirectory + "/downloaded");
                                }

                                // Move the the downloaded file to the downloaded folder in the source directory
                                client.RenameFile(_remoteSourceDirectory + "/" + _remoteFiles[i].Name, _remoteSourceDirectory + "/downloaded/" + _remoteFiles[i].Name);
                            }
                        }

                        (sender as BackgroundWorker).ReportProgress(i + 1);
                    }

                    // End session
                    client.Disconnect();
                }
                catch (Exception ex)
                {
                    // The specific SSH.NET exception types are tested before their SshException
                    // base, because that branch would otherwise take them first.
                    if (ex is SshConnectionException)
                    {
                        MessageBox.Show("Please check your internet connection.");
                    }
                    else if (ex is System.Net.Sockets.SocketException)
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
                    else if(ex is SshException)
                    {
                        MessageBox.Show(ex.Message);
                    }
                    else
                    {
                        MessageBox.Show(ex.Message);
                    }
                    allFilesSuccessfullyDownloaded = false;
                    Dispatcher.Invoke(() => Close());
                }

                // Indicate download completion by inserting a message in the UI
                downloadCompletionMessage = string.Empty;

                // A size mismatch or an exception clears this flag; files the user declined to
                // replace leave it set.
                if (allFilesSuccessfullyDownloaded == true)
                {
                    downloadCompletionMessage = "Download Complete!";
                }

                else
                {
                    downloadCompletionMessage = "Download Failed!";
                }

                // DownloadFiles runs on the worker thread, so the labels and button are updated
                // through the window's Dispatcher.
                Dispatcher.Invoke(() =>
                {
                    DownloadProgressLabel.Content = downloadCompletionMessage;
                    ConfirmationButton.Visibility = Visibility.Visible;
                }
                );
            }
        }

        public void DownloadProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            ProgressBar1.Value = e.ProgressPercentage;
            // Example: 2 of 5 files gives a bar value of 2 and text of 2 / 5 * 100 = 40%.
            ProgressPercentage.Text = string.Format("{0:0}%", (e.ProgressPercentage / _totalNumberOfRemoteFiles) * 100);
            DownloadProgressLabel.Content = "Download Progress: " + e.ProgressPercentage.ToString() + " of " + _totalNumberOfRemoteFiles.ToString() + " Downloaded...";
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            Close();
            // Close alone is cancelled by OnClosing, so the application shutdown is what ends the
            // program.
            Application.Current.Shutdown();
        }
    }
}
