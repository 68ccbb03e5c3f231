/*
 * Starts the WPF application: registers every view-model type against its window type, installs a
 * fatal-error handler when no debugger is attached, then shows the main window. Unhandled
 * dispatcher exceptions are logged, reported in an error message window and end the application.
 */
using System.Windows;
using System.Windows.Threading;
using GalveLix.View;
using GalveLix.ViewModel;
using Ixbelio.Framework;
using Ixbelio.WpfControls;
using NLog;

namespace Ixbelio.FactoryConfig
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application
	{

		protected override void OnStartup(StartupEventArgs e)
		{
			base.OnStartup(e);
			// Mappings are registered before the first WindowController.Show call, which asks for
			// the MainViewModel window.
			AddViewModels();
			// With a debugger attached the handler is skipped, so exceptions reach the debugger
			// instead of closing the app.
			if (!System.Diagnostics.Debugger.IsAttached)
			{
				Dispatcher.UnhandledException += Dispatcher_UnhandledException;
			}
			WindowController.Show(new MainViewModel());
		}

		void Dispatcher_UnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
		{
			// The full exception text, including its stack trace, goes to the log at Info level
			// before the user sees the message.
			_logger.Info(e.Exception.ToString());
			WindowController.Show(new MessageViewModel(
				string.Format("Whoops.{0}An unexpected error has occured.{0}GalveLix must shutdown now",
							  System.Environment.NewLine), "Fatal Error",
				MessageButtons.OK, MessageIcon.Error), true);
			// Marking the exception handled stops WPF's default crash handling, so the application
			// ends through Shutdown instead.
			e.Handled = true;
			Current.Shutdown();
		}

		private void AddViewModels()
		{
			// Each call pairs a view-model type with the window type that WindowController uses
			// for it.
			WindowController.AddView(typeof (MainViewModel), typeof (MainWindow));
			WindowController.AddView(typeof (AboutViewModel), typeof (AboutWindow));
			WindowController.AddView(typeof (EditEthernetScannerViewModel), typeof (EditEthernetScannerWindow));
			WindowController.AddView(typeof (EditEthernetTransducerViewModel), typeof (EditEthernetTransducerWindow));
			WindowController.AddView(typeof (EditEthernetDaqViewModel), typeof (EditEthernetDaqWindow));
			WindowController.AddView(typeof (EditSerialScannerViewModel), typeof (EditSerialScannerWindow));
			WindowController.AddView(typeof (EditSerialDaqViewModel), typeof (EditSerialDaqWindow));
			WindowController.AddView(typeof(EditEthernetBootViewModel), typeof(EditEthernetBootWindow));
			WindowController.AddView(typeof(EditSerialBootViewModel), typeof(EditSerialBootWindow));
			WindowController.AddView(typeof (EditScannerModulesViewModel), typeof (EditScannerModulesWindow));
			WindowController.AddView(typeof (MultiUpdaterViewModel), typeof (MultiUpdaterWindow));
			WindowController.AddView(typeof (ChooseUpdateViewModel), typeof (ChooseUpdateWindow));
			WindowController.AddView(typeof (ChooseSettingsViewModel), typeof (ChooseSettingsWindow));
			WindowController.AddView(typeof(MessageViewModel), typeof(MessageWindow));
			WindowController.AddView(typeof(ActionResultViewModel), typeof(ActionResultWindow));
			WindowController.AddView(typeof(SensorLoadViewModel), typeof(SensorLoadWindow));
			WindowController.AddView(typeof(RtdParamsViewModel), typeof(RtdParamsWindow));
			WindowController.AddView(typeof(ScaledPressureViewModel), typeof(ScaledPressureWindow));
			WindowController.AddView(typeof(UserStringsViewModel), typeof(UserStringsWindow));
		}

		static Logger _logger = LogManager.GetCurrentClassLogger();
	}
}
