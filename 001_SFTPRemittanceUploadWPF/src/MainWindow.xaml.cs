/*
 * Checks a remittance text file named on the command line or picked from a menu, and uploads it to
 * an SFTP server under a folder chosen by an organization code read from the file. Initialize
 * fills the organization map, validates the file, writes an embedded private key to disk and then
 * builds the SFTP connection settings from that key path. ValidateFile sets the path fields,
 * isFileValid and the window layout that the menu and upload handlers read later. UploadFile makes
 * sure the remote folders exist and hands the actual transfer to an UploadProgress dialog. The key
 * file written at startup is deleted again when the window closes or the Close menu item is used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SFTPRemittanceUploadWPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Result of the latest ValidateFile call; the view and upload handlers do nothing but show
        /// a message while it is false.
        /// </summary>
        private bool isFileValid;

        /// <summary>
        /// Connection settings passed to the SFTP object at the end of Initialize; remoteDirectory
        /// is also used directly by UploadFile to build the remote folder paths.
        /// </summary>
        const string host = "203.0.113.10";
        const int port = 1844;
        const string username = "remit-user";
        const string password = "";
        /// <summary>
        /// Used both as the suffix of the embedded resource name and as the file name of the key
        /// written under privateKeyDirectory.
        /// </summary>
        const string privateKeyName = "id_rsa_nad_remit-user";
        const string privateKeyPhrase = "<private-key-passphrase>";
        const string remoteDirectory = "/home/remit-user/remittance/";

        /// <summary>
        /// Assigned only at the end of Initialize, so it stays null if Initialize returns early or
        /// throws before that point.
        /// </summary>
        SFTP sftpConnection;

        public MainWindow()
        {
            InitializeComponent();
            try
            {
                // Index 0 of GetCommandLineArgs is the program itself, so fewer than two entries
                // means no file was given and the process exits before the window is used.
                if (Environment.GetCommandLineArgs().Length < 2)
                {
                    MessageBox.Show("Invalid args!  Quiting Application!", "Args Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    Environment.Exit(0);
                }
                Initialize(Environment.GetCommandLineArgs()[1]);
            }
            catch (Exception ex)
            {
                // Exceptions that escape Initialize, such as one from building the SFTP object,
                // are shown here and the window stays open.
                MessageBox.Show(ex.ToString(), "", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        /// <summary>
        /// Set by ValidateFile: rtfFilePath is the text file's path with its extension changed to
        /// .rtf, and rtfExists tells whether that companion file is on disk.
        /// </summary>
        private bool rtfExists = true;
        private string txtFilePath = string.Empty;
        private string txtFileName = string.Empty;
        private string rtfFilePath = string.Empty;

        /// <summary>
        /// Maps the six-character organization ID built from the file's second line to the name of
        /// the remote subfolder the upload goes into.
        /// </summary>
        readonly Dictionary<string, string> organizations = new Dictionary<string,string>();

        string organizationID = string.Empty;
        string secondLineOfTXTFile = string.Empty;
        /// <summary>
        /// The key is written under the machine-wide application data folder, in a subfolder
        /// created on first use.
        /// </summary>
        readonly string privateKeyDirectory = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\MELBEREL";
        /// <summary>
        /// Stays empty unless the key file is found on disk after it has been written.
        /// </summary>
        string pathToPrivateKey = string.Empty;

        /// <summary>
        /// The map has to be filled before ValidateFile runs, because validation rejects any
        /// organization ID that is not a key in it.
        /// </summary>
        private void Initialize(string file)
        {
            organizations.Add("ANF111", "LUC");
            organizations.Add("ANFB11", "LRC");
            organizations.Add("ANF411", "ILC");
            organizations.Add("ANFI11", "WIC");
            organizations.Add("ANFF11", "MIC");
            organizations.Add("ANF888", "INC");

            uploadButton.Focus();

            isFileValid = ValidateFile(file);
            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetCallingAssembly();

            try
            {
                // If the resource is missing, the null stream makes the BinaryReader constructor
                // throw, and the catch below shuts the application down.
                using (Stream stream = assembly.GetManifestResourceStream("SFTPRemittanceUploadWPF.Resources." + privateKeyName))
                {
                    using (var inputStream = new BinaryReader(stream))
                    {
                        if (!Directory.Exists(privateKeyDirectory))
                        { 
                            Directory.CreateDirectory(privateKeyDirectory);
                            Console.WriteLine("This directory was created successfully at {0}. ", Directory.GetCreationTime(privateKeyDirectory));
                        }
                        string keyFilePath = privateKeyDirectory + "\\" + privateKeyName;
                        // FileMode.CreateNew throws when the file already exists, so a key left
                        // over from an earlier run is deleted first.
                        if (File.Exists(keyFilePath))
                        {
                            File.Delete(keyFilePath);
                        }
                        // The access rules are applied when the file is created, so the key file
                        // never carries inherited permissions; FileShare.None keeps other handles
                        // out while it is written.
                        using (var outputStream = new FileInfo(keyFilePath).Create(FileMode.CreateNew, FileSystemRights.FullControl, FileShare.None, 4096, FileOptions.None, CurrentUserOnlySecurity()))
                        {

                            using (var binaryWriter = new BinaryWriter(outputStream))
                            {
                                // Copies the whole resource in a single read; its length is cast
                                // to int for ReadBytes.
                                binaryWriter.Write(inputStream.ReadBytes((int)stream.Length));
                            }
                        }
                    }
                }

                if (File.Exists(privateKeyDirectory + "\\" + privateKeyName))
                { 
                    pathToPrivateKey = privateKeyDirectory + "\\" + privateKeyName;
                }
            }
            catch (Exception e)
            {
                // After a failure the method returns without building sftpConnection.
                MessageBox.Show(string.Format("The process failed: {0}", e.ToString()));
                Application.Current.Shutdown();
                return;
            }

            // Passes string.Empty as the password together with the key path set above;
            // remoteDirectory is the same constant UploadFile uses.
            sftpConnection = new SFTP(host, port, username, string.Empty, pathToPrivateKey, privateKeyPhrase, remoteDirectory);
        }
        /// <summary>
        /// Builds a security descriptor that lets only the current Windows user access the file.
        /// </summary>
        private static FileSecurity CurrentUserOnlySecurity()
        {
            var security = new FileSecurity();
            // true blocks inherited rules, and false discards them instead of copying them in, so
            // the single rule added below is the file's whole access list.
            security.SetAccessRuleProtection(true, false);
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                security.AddAccessRule(new FileSystemAccessRule(identity.User, FileSystemRights.FullControl, AccessControlType.Allow));
            }
            return security;
        }
        /// <summary>
        /// Returns whether the file is an acceptable remittance file. It also sets the path fields,
        /// labels and window height for the valid or the invalid case, so the fields always
        /// describe the most recently validated file.
        /// </summary>
        private bool ValidateFile(string file)
        {
            bool fileValid = true;
            if (!File.Exists(file))
            {
                fileValid = false;
                MessageBox.Show("File doesn't exist! " + file);
            }
            else if (!Path.GetExtension(file).Equals(".TXT") && !Path.GetExtension(file).Equals(".txt"))
            {
                fileValid = false;
                MessageBox.Show("Invalid file type!");
            }
            else
            {
                try
                {
                    string firstLineOfTXTFile;

                    // FileShare.ReadWrite lets the file be read even while another process has it
                    // open for writing.
                    using (FileStream fileStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (StreamReader reader = new StreamReader(fileStream))
                    {
                        firstLineOfTXTFile = reader.ReadLine();
                        secondLineOfTXTFile = reader.ReadLine();
                        // Characters 1 to 4 of the second line plus "11" form the ID; for example,
                        // a second line beginning "3ANF1" gives "ANF111", which maps to "LUC".
                        organizationID = secondLineOfTXTFile.Substring(1, 4) + "11";

                        reader.Close();
                        Console.ReadLine();
                        Console.WriteLine(firstLineOfTXTFile);

                        // A valid file has a first line starting with '1' and a second line
                        // starting with '3' that is at least 14 characters long with 'R' at index
                        // 13.
                        if (firstLineOfTXTFile == null || secondLineOfTXTFile == null || !firstLineOfTXTFile[0].Equals('1') || !secondLineOfTXTFile[0].Equals('3') || secondLineOfTXTFile.Length < 14 || !secondLineOfTXTFile[13].Equals('R'))
                        {
                            fileValid = false;
                            MessageBox.Show("Invalid File!\nPlease select a valid file.");
                        }
                        else if (!organizations.ContainsKey(organizationID)) 
                        {
                            fileValid = false;
                            MessageBox.Show("Invalid File!\nPlease select a valid file.");
                        }
                    }
                }
                catch (Exception e)
                {
                    // Errors while reading or slicing the lines, such as a second line shorter
                    // than five characters for the Substring above, are reported here and make the
                    // file invalid.
                    fileValid = false;
                    MessageBox.Show("Exception: " + e.Message);
                }
            }
            if (fileValid)
            {
                txtFileName = Path.GetFileName(file);
                txtFilePath = file;
                txtFilePathLabel.Text = txtFilePath;
                rtfFilePath = Path.ChangeExtension(txtFilePath, ".rtf");

                // A companion .rtf with the same base name is shown as a second upload file, and
                // the window is made taller to fit its label.
                if (File.Exists(rtfFilePath))
                {
                    rtfExists = true;
                    fileUploadGroupBox.Header = "Files To Upload";
                    rtfFilePathLabel.Visibility = Visibility.Visible;
                    rtfFilePathLabel.Text = rtfFilePath;
                    Application.Current.MainWindow.MinHeight = 170;
                    Application.Current.MainWindow.Height = 170;
                }
                else
                {
                    rtfExists = false;
                    fileUploadGroupBox.Header = "File To Upload";
                    rtfFilePath = string.Empty;
                    rtfFilePathLabel.Text = string.Empty;
                    rtfFilePathLabel.Visibility = Visibility.Collapsed;
                    Application.Current.MainWindow.MinHeight = 160;
                    Application.Current.MainWindow.Height = 160;
                    filePathLabels.VerticalAlignment = VerticalAlignment.Center;
                }
            }
            else
            {
                // Clears every path and collapses the RTF label, so the view and upload handlers
                // cannot act on an earlier file's paths.
                fileUploadGroupBox.Header = "File To Upload";
                txtFileName = string.Empty;
                txtFilePath = string.Empty;
                txtFilePathLabel.Text = txtFilePath;
                rtfExists = false;
                rtfFilePath = string.Empty;
                rtfFilePathLabel.Text = rtfFilePath;
                rtfFilePathLabel.Visibility = Visibility.Collapsed;
                Application.Current.MainWindow.MinHeight = 160;
                Application.Current.MainWindow.Height = 160;
                filePathLabels.VerticalAlignment = VerticalAlignment.Center;
            }
            return fileValid;
        }
        /// <summary>
        /// Opens a short SFTP session to prepare the remote folders and decide whether to upload;
        /// the transfer itself is left to the UploadProgress dialog, which receives the connection
        /// settings.
        /// </summary>
        private void UploadFile(string filePath, string fileName, string organizationID, SFTP sftpConnection, bool rtfExists)
        {
            FileInfo fileInfo = new FileInfo(filePath);

            // The client is built from the shared ConnectionInfo, and the using declaration
            // disposes it when the method ends, including after the catch.
            using var sftp = new Renci.SshNet.SftpClient(sftpConnection.connection);
			try
			{
				sftp.Connect();

                // The wait cursor is set only once the connection succeeds, and the finally block
                // always clears it again.
                Mouse.OverrideCursor = Cursors.Wait;
                // The organization folder and its "downloaded" subfolder are created on demand
                // before any size check.
                if (!sftp.Exists(remoteDirectory + organizations[organizationID]))
                {
                    sftp.CreateDirectory(remoteDirectory + organizations[organizationID]);
                }
                if (!sftp.Exists(remoteDirectory + organizations[organizationID] + "/downloaded"))
                {
                    sftp.CreateDirectory(remoteDirectory + organizations[organizationID] + "/downloaded");
                }
                // The upload starts without asking when the remote file is missing or its size
                // differs; for example, a 2048-byte local file against a 1024-byte remote copy
                // goes straight to the dialog, while equal sizes lead to the confirmation below.
                if (!sftp.Exists(remoteDirectory + organizations[organizationID] + "/" + fileName) || sftp.GetAttributes(remoteDirectory + organizations[organizationID] + "/" + fileName).Size != fileInfo.Length)
                {
                    UploadProgress uploadFile = new UploadProgress(filePath, organizations[organizationID], sftpConnection, rtfExists)
                    {
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        Owner = this
                    };
                    uploadFile.ShowDialog();
                }
                else if (sftp.Exists(remoteDirectory + organizations[organizationID] + "/" + fileName) && (sftp.GetAttributes(remoteDirectory + organizations[organizationID] + "/" + fileName).Size == fileInfo.Length))
                {

                    string messageBoxMessage = "This file already exists!  Any changes made to the current file will overwrite original file.  Would you like to continue with the Upload?";
                    string messageBoxTitle = "Warning";
                    MessageBoxButton messageBoxButton = MessageBoxButton.YesNo;
                    if (MessageBox.Show(messageBoxMessage, messageBoxTitle, messageBoxButton) == MessageBoxResult.Yes)
                    {

                        UploadProgress uploadFile = new UploadProgress(filePath, organizations[organizationID], sftpConnection, rtfExists)
                        {
                            WindowStartupLocation = WindowStartupLocation.CenterOwner,
                            Owner = this
                        };
                        uploadFile.ShowDialog();
                    }
                }
				sftp.Disconnect();
            }
            catch (Exception ex)
            {
                // The specific SSH.NET exception types are checked before the general
                // SshException, so each gets its own message.
                if (ex is Renci.SshNet.Common.SshConnectionException)
                {
                    MessageBox.Show("Please check your internet connection.");
                }
                else if (ex is System.Net.Sockets.SocketException) 
                {
                    MessageBox.Show("Unable to establish the socket.");
                }
                else if (ex is Renci.SshNet.Common.SshAuthenticationException) 
                {
                    MessageBox.Show("Authentication of SSH session failed.");
                }
                else if (ex is Renci.SshNet.Common.SshOperationTimeoutException)
                { 
                    MessageBox.Show("Session operation has timed out. \nPlease check your internet connection");
                }
                else if(ex is Renci.SshNet.Common.SshException) 
                {
                    MessageBox.Show(ex.Message);
                }
                else
                {
                    MessageBox.Show(ex.Message);
                }
                // Any failure closes the window, and OnClosing then deletes the key file.
                this.Close();
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }
        /// <summary>
        /// The file the user picks replaces the current one only after going through the same
        /// validation used at startup.
        /// </summary>
        private void OpenItem_Click(object sender, EventArgs e)
        {
            var fileOpener = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Text files (*.txt;*.TXT)|*.txt;*.TXT|All files (*.*)|*.*"
            };
            var result = fileOpener.ShowDialog();
            if (result == true && !String.IsNullOrEmpty(fileOpener.FileName) && File.Exists(fileOpener.FileName))
            {
                isFileValid = ValidateFile(fileOpener.FileName);
            }
        }
        /// <summary>
        /// Deletes the key file before shutting down; a failed delete is reported but does not stop
        /// the shutdown.
        /// </summary>
        private void CloseMenuItem_Click(object sender, EventArgs e)
        {
			try
            {
				if (File.Exists(privateKeyDirectory + "\\" + privateKeyName))
					File.Delete(privateKeyDirectory + "\\" + privateKeyName);
			}
			catch (Exception ex)
            {
				MessageBox.Show(string.Format("This process failed: {0}", ex.ToString()));
			}

			Application.Current.Shutdown();
        }
        private void ViewTXTMenuItem_Click(object sender, EventArgs e)
        {
            if (isFileValid)
            {
                try
                {
                    // UseShellExecute opens the file with whatever program the system associates
                    // with its extension.
                    System.Diagnostics.Process fileViewer = new System.Diagnostics.Process
                    {
                        StartInfo = new System.Diagnostics.ProcessStartInfo(txtFilePath)
                        {
                            UseShellExecute = true
                        }
                    };
                    fileViewer.Start();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.ToString());
                }
            }
            else
            {
                MessageBox.Show("Please select a valid file.");
            }
        }
        private void ViewRTFMenuItem_Click(object sender, EventArgs e)
        {
            // Both conditions are needed, because a failed validation clears rtfFilePath even if
            // rtfExists was true before.
            if (isFileValid && rtfExists)
            {
                try
                {
                    System.Diagnostics.Process fileViewer = new System.Diagnostics.Process
                    {
                        StartInfo = new System.Diagnostics.ProcessStartInfo(rtfFilePath)
                        {
                            UseShellExecute = true
                        }
                    };
                    fileViewer.Start();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.ToString());
                }
            }
            else
            {
                MessageBox.Show("RTF file doesn't exist!");
            }
        }

        private void UploadButton_Click(object sender, EventArgs e)
        {
            if (isFileValid)
            {
                // Passes the fields that the last successful ValidateFile call set.
                UploadFile(txtFilePath, txtFileName, organizationID, sftpConnection, rtfExists);
            }
            else
            {
                MessageBox.Show("Please select a valid file.");
            }
        }

        /// <summary>
        /// Deletes the key file whenever the window closes, including the close that follows an
        /// upload error.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                if (File.Exists(privateKeyDirectory + "\\" + privateKeyName))
                    File.Delete(privateKeyDirectory + "\\" + privateKeyName);
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format("This process failed: {0}", ex.ToString()));
            }
            base.OnClosing(e);
        }
    }
    /// <summary>
    /// Holds the connection settings and builds an SSH.NET ConnectionInfo that offers password and
    /// private-key authentication for the same user.
    /// </summary>
    public class SFTP
    {
        public string host { get; set; }
        public int port { get; set; }
        public string username { get; set; }
        public string? password { get; set; }
        public string privateKeyPhrase { get; set; }
        public string remoteDirectory { get; set; }
        public string pathToPrivateKey { get; set; }
        private Renci.SshNet.PrivateKeyFile keyFile { get; }
        public Renci.SshNet.ConnectionInfo connection { get; }
        public SFTP(string host, int port, string username, string? password, string pathToPrivateKey, string privateKeyPhrase, string remoteDirectory)
        {
            this.host = host;
            this.port = port;
            this.username = username;
            this.password = password;
            this.privateKeyPhrase = privateKeyPhrase;
            this.pathToPrivateKey = pathToPrivateKey;
            this.remoteDirectory = remoteDirectory;
            // keyFile must be assigned before connection is built, because methods() reads it
            // through keyFiles(); a null key path is turned into an empty string.
            this.keyFile = new Renci.SshNet.PrivateKeyFile(this.pathToPrivateKey ?? "", privateKeyPhrase);
            connection = new Renci.SshNet.ConnectionInfo(host, port, username, methods().ToArray());
        }
        /// <summary>
        /// Returns an array holding the single key file; as a dynamic value, it is matched to the
        /// key authentication constructor at run time.
        /// </summary>
        public dynamic keyFiles()
        {
            return new[] { keyFile };
        }
        public dynamic methods()
        {
            // Lists password authentication first and private-key authentication second; the
            // ToArray call on the dynamic result binds at run time to List.ToArray.
            List<Renci.SshNet.AuthenticationMethod> authenticationMethodsList = new List<Renci.SshNet.AuthenticationMethod>();
            authenticationMethodsList.Add(new Renci.SshNet.PasswordAuthenticationMethod(username, this.password));
            authenticationMethodsList.Add(new Renci.SshNet.PrivateKeyAuthenticationMethod(username, keyFiles()));
            return authenticationMethodsList;
        }
    }
}
