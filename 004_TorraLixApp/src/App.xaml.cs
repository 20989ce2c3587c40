using System.Windows;

namespace TorraLix.App;

/// <summary>
/// The app's start: shows the loading splash modally, then shuts down. No main window or preload
/// work is part of the app yet; when one is added it goes after the splash.
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Closing the splash, the only window, would otherwise end the app before the result is read.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // Modal, because the splash ends by setting DialogResult.
        bool? ok = new LoadingWindow().ShowDialog();
        Shutdown(ok == true ? 0 : 1);
    }
}
