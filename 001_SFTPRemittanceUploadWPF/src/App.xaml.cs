using System.Windows;

namespace SFTPRemittanceUploadWPF {
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application {
	}
}
