/*
 * Allows only one running instance. A later launch signals a named event and exits, while the
 * first instance builds the main window and listens for that event on a background thread to bring
 * the window back.
 */
using System.Windows;

namespace Zaldatro.Ts3VerificationHelper;

public partial class App : Application
{
    private const string ShowEventName = "WelriNia.ShowWindow";

    private System.Threading.Mutex? _singleInstance;
    private System.Threading.EventWaitHandle? _showEvent;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Whoever creates and owns the named mutex is the first instance. Storing it in a field
        // keeps the mutex reachable while the app runs.
        _singleInstance = new System.Threading.Mutex(true, "WelriNia.SingleInstance", out var firstInstance);
        _showEvent      = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, ShowEventName);
        if (!firstInstance)
        {
            _showEvent.Set();   // Hand off to the running instance.
            Shutdown();
            return;
        }

        var window = new MainWindow();
        MainWindow = window;
        if (!window.StartHidden)
            window.Show();

        new System.Threading.Thread(() =>
        {
            // WaitOne blocks until another launch sets the auto-reset event. The restore is posted
            // through the dispatcher because the window belongs to the UI thread.
            while (_showEvent.WaitOne())
                Dispatcher.BeginInvoke(new Action(window.ShowFromTray));
        }) { IsBackground = true }.Start();
    }
}
