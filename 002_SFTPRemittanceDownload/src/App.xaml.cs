/*
 * Checks that exactly two command-line arguments were given and passes them to MainWindow, whose
 * constructor does all further work; any other count shows a message and ends the process.
 */
using System;
using System.Windows;

namespace SFTPRemittanceDownload
{
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            if (e.Args.Length < 1)
            {
                MessageBox.Show("No parameters were passed!  Please pass valid program parameters.");
                Environment.Exit(0);
            }
            // Any count other than two exits here; the check above only gives a more specific
            // message when nothing was passed.
            if(e.Args.Length < 2 || e.Args.Length > 2)
            {
                MessageBox.Show("Please pass valid program parameters.");
                Environment.Exit(0);
            }
            else
            {
#pragma warning disable CA1806 // Do not ignore method results
                // The window is never shown; its constructor lists the remote files and opens the
                // progress window itself.
                new MainWindow(e.Args[0], e.Args[1]);
#pragma warning restore CA1806 // Do not ignore method results
            }
        }
    }
}
