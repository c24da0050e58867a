using System.Windows;

namespace MelneVan
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application
	{
		private CanDataModel model = new CanDataModel();

		// Use the first listed DLL, connect, read, and show the upload window.
		protected override void OnStartup(StartupEventArgs e)
		{
			base.OnStartup(e);
			model.AddDll(model.Dlls[0]);
			model.Connect();
			model.BeginRead();
			MainWindow = new ServerUpload(model);
			MainWindow.Show();
		}

		protected override void OnExit(ExitEventArgs e)
		{
			model.CloseDevice();
			base.OnExit(e);
		}
	}
}
