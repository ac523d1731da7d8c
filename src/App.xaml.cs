/*
 * Configures the WPF application at startup. It sets a Windows app identity, applies the saved
 * theme and sends unhandled errors from the UI thread, other threads and unobserved tasks to
 * LogService before the normal startup runs.
 */
using Dalmenix.Shop.Services;
using System.Windows;
using System.Windows.Threading;

namespace Dalmenix.Shop;

public partial class App : Application
{
    [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appID);

    protected override void OnStartup(StartupEventArgs e)
    {
        // If this call fails, startup still goes on: the error is logged as a warning and the
        // program runs without the explicit identity.
        try { SetCurrentProcessExplicitAppUserModelID("Dalmenix.B2BSystem"); }
        catch (Exception ex) { LogService.Warning("Kunne ikke saette Windows AppUserModelID: " + ex.Message); }
        ThemeService.LoadAndApply();
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) => LogService.Error("Uventet programfejl.", args.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, args) => { LogService.Error("Uobserveret baggrundsfejl.", args.Exception); args.SetObserved(); };
        LogService.Info("Dalmenix B2B System starter.");
        base.OnStartup(e);
    }

    private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        LogService.Error("Uventet brugerfladefejl.", e.Exception);
        MessageBox.Show("Der opstod en uventet fejl. Fejlen er gemt i supportloggen.", "Dalmenix B2B System", MessageBoxButton.OK, MessageBoxImage.Error);
        // Marking the exception handled keeps the application running after the user has seen the
        // message.
        e.Handled = true;
    }
}
