/*
 * Validates the organisation ID and destination folder from the command line and maps the ID to a
 * remote subfolder. The constructor then writes an embedded private key to a local folder and
 * builds the SFTP connection settings. Download lists the organisation's remote folder, collects
 * plain files with their sizes as RemoteFile entries, and opens DownloadProgress with that list,
 * or ends the application when there is nothing to fetch. SFTP holds the connection details and
 * builds a ConnectionInfo offering both password and private-key authentication. The same
 * ConnectionInfo serves the listing session here and the download session in DownloadProgress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;

namespace SFTPRemittanceDownload
{
    public partial class MainWindow : Window
    {
        // Configuration variables
        private const string host = "203.0.113.10";
        private const int port = 1844;
        private const string username = "remit-user";
        private const string password = "";
        private const string privateKeyName = "id_rsa_nad_remit-user";
        private const string privateKeyPhrase = "<private-key-passphrase>";

        /// <summary>
        /// The key file is written under the machine-wide application data folder, readable by the
        /// current user only, and deleted once SFTP has read it.
        /// </summary>
        private readonly string privateKeyDirectory = Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData) + @"\MELBEREL";
        private readonly string pathToPrivateKey = "";
        private readonly string rootToRemittanceFilePath = "/home/remit-user/remittance";

        private readonly string organizationID = "";

        /// <summary>
        /// Maps each accepted organisation ID to the name of its subfolder under
        /// rootToRemittanceFilePath.
        /// </summary>
        private readonly Dictionary<string, string> organizations = new();
        /// <summary>
        /// Filled by Download and handed as the same list object to DownloadProgress.
        /// </summary>
        private readonly List<RemoteFile> remoteFiles = new();
        private readonly string destinationDirectory = "";
        private readonly string remoteDirectory = "";

        /// <summary>
        /// Stays null when the constructor returns early on invalid input or a key-file failure.
        /// </summary>
        private readonly SFTP sftpConnection;

        public MainWindow(string orgID, string destinationDirectory)
        {
            InitializeComponent();
            // Only these IDs are accepted; Dictionary.Add throws on a repeated key, so each ID may
            // appear only once.
            organizations.Add("ANF111", "LUC");
            organizations.Add("ANFB11", "LRC");
            organizations.Add("ANF411", "ILC");
            organizations.Add("ANFI11", "WIC");
            organizations.Add("ANFF11", "MIC");
            organizations.Add("ANF888", "INC");

            organizationID = orgID;
            this.destinationDirectory = destinationDirectory;

            // Shutdown does not stop this constructor, so the return is what keeps the rest of the
            // setup from running.
            if (!organizations.ContainsKey(organizationID))
            {
                MessageBox.Show("Invalid Organization ID");
                Application.Current.Shutdown();
                return;
            }

            else if (!Directory.Exists(destinationDirectory))
            {
                MessageBox.Show("Invalid destination directory.");
                Application.Current.Shutdown();
                return;
            }

            // Example: an ID that maps to "LUC" gives /home/remit-user/remittance/LUC.
            remoteDirectory = rootToRemittanceFilePath + "/" + organizations[organizationID];

            // Add private key to a directory to be referenced in SFTP
            var assembly = Assembly.GetExecutingAssembly();
            try
            {
                using Stream stream = assembly.GetManifestResourceStream("SFTPRemittanceDownload.Resources." + privateKeyName);
                using BinaryReader reader = new(stream);
                // Creates the key folder on the first run.
                if (!Directory.Exists(privateKeyDirectory))
                {
                    Directory.CreateDirectory(privateKeyDirectory);
                    Console.WriteLine("This directory was created successfully at {0}. ", Directory.GetCreationTime(privateKeyDirectory));
                }
                if (File.Exists(privateKeyDirectory + @"\" + privateKeyName))
                {
                    File.Delete(privateKeyDirectory + @"\" + privateKeyName);
                }
                using FileStream fs = new FileInfo(privateKeyDirectory + @"\" + privateKeyName).Create(FileMode.CreateNew, FileSystemRights.FullControl, FileShare.None, 4096, FileOptions.None, CurrentUserOnlySecurity());
                using BinaryWriter writer = new(fs);
                // Reads the whole embedded resource into memory and writes it in one call; the
                // length is cast to int for ReadBytes.
                writer.Write(reader.ReadBytes((int)stream.Length));
                // pathToPrivateKey stays empty unless the file exists after writing.
                if (File.Exists(privateKeyDirectory + @"\" + privateKeyName))
                {
                    pathToPrivateKey = privateKeyDirectory + @"\" + privateKeyName;
                }
            }
            catch (Exception ex)
            {
                // A failure reading the resource or writing the file ends the application before
                // any connection is built.
                MessageBox.Show(string.Format("The process failed: {0}", ex.ToString()));
                Application.Current.Shutdown();
                return;
            }

            // The SFTP object receives the remittance root, while the organisation subfolder is
            // passed separately to the listing and the download.
            sftpConnection = new SFTP(host, port, username, password, pathToPrivateKey, privateKeyPhrase, rootToRemittanceFilePath);
            File.Delete(pathToPrivateKey);
            // Runs synchronously on the UI thread, so the listing finishes before the constructor
            // returns.
            Download(organizationID, this.destinationDirectory);
        }

        private static FileSecurity CurrentUserOnlySecurity()
        {
            var security = new FileSecurity();
            security.SetAccessRuleProtection(true, false);
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                security.AddAccessRule(new FileSystemAccessRule(identity.User, FileSystemRights.FullControl, AccessControlType.Allow));
            }
            return security;
        }

        /// <summary>
        /// Opens its own session only to list the folder and disconnects before DownloadProgress
        /// opens a second session with the same ConnectionInfo.
        /// </summary>
        private void Download(string organizationID, string destinationDirectory)
        {
            // sftp client
            using SftpClient client = new(sftpConnection.connection);
            try
            {
                // Establish connection
                client.Connect();

                // Remote file info
                foreach (SftpFile file in client.ListDirectory(remoteDirectory))
                {
                    // Skips the "." and ".." entries, anything named ".downloaded", and every
                    // directory, so the "downloaded" subfolder itself is never offered.
                    if (!file.Name.Equals(".") && !file.Name.Equals("..") && !file.Name.Equals(".downloaded") && !file.IsDirectory)
                    {
                        RemoteFile remoteFile = new()
                        {
                            Name = file.Name,
                            Size = file.Length
                        };
                        // The listed size is what DownloadProgress later compares against the
                        // downloaded file's length.
                        remoteFiles.Add(remoteFile);
                    }
                }
                    
                // End session
                client.Disconnect();
            }
            catch (Exception ex)
            {
                if(ex is SshConnectionException)
                {
                    MessageBox.Show("Please check your internet connection.");
                }
                else if(ex is System.Net.Sockets.SocketException)
                {
                    MessageBox.Show("Unable to establish the socket.");
                }
                else if(ex is SshAuthenticationException)
                {
                    MessageBox.Show("Authentication of SSH session failed.");
                }
                else if(ex is SshOperationTimeoutException)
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
                // Environment.Exit ends the process at once, so code after the catch never runs
                // after a failed listing.
                Environment.Exit(0);
            }

            // An empty folder ends the application without opening the progress window.
            if (remoteFiles.Count < 1)
            {
                MessageBox.Show("There are no remittance files to download.");
                Application.Current.Shutdown();
            }

            else
            {
                // DownloadProgress starts downloading in its constructor, before Show is called.
                DownloadProgress progressBar = new(sftpConnection, destinationDirectory, remoteDirectory, remoteFiles)
                {
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                progressBar.Show();
            }
        }
    }

    /// <summary>
    /// The name and listed size of one remote file.
    /// </summary>
    public class RemoteFile
    {
        private string _name;
        public string Name { get => _name; set => _name = value; }
        private long _size = 0;
        public long Size { get => _size; set => _size = value; }
    }

    /// <summary>
    /// Builds ConnectionInfo once in the constructor, so later changes to the public properties do
    /// not alter the connection.
    /// </summary>
    public class SFTP
    {
        public string host { get; set; }
        public int port { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public string privateKeyPhrase { get; set; }
        public string remoteDirectory { get; set; }
        public string pathToPrivateKey { get; set; }
        private PrivateKeyFile keyFile { get; }
        public ConnectionInfo connection { get; }

        public SFTP(string host, int port, string username, string password, string pathToPrivateKey, string privateKeyPhrase, string remoteDirectory)
        {
            this.host = host;
            this.port = port;
            this.username = username;
            this.password = password;
            this.privateKeyPhrase = privateKeyPhrase;
            this.pathToPrivateKey = pathToPrivateKey;
            this.remoteDirectory = remoteDirectory;

            // PrivateKeyFile reads the key file when it is constructed, so MainWindow must have
            // written the key before this runs.
            keyFile = new PrivateKeyFile(this.pathToPrivateKey ?? "", privateKeyPhrase);
            // methods() returns dynamic, so ToArray is bound at run time and yields the
            // AuthenticationMethod array that ConnectionInfo expects.
            connection = new ConnectionInfo(host, port, username, methods().ToArray());
        }

        public dynamic keyFiles() { return new[] { keyFile }; }

        public dynamic methods()
        {
            List<AuthenticationMethod> listMethods = new List<AuthenticationMethod>();
            // Password and private-key authentication are offered for the same user, and the
            // server decides which of them it accepts.
            listMethods.Add(new PasswordAuthenticationMethod(username, password));
            listMethods.Add(new PrivateKeyAuthenticationMethod(username, keyFiles()));
            return listMethods;
        }
    }
}
