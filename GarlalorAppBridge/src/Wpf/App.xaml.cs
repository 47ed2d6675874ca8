using System.Windows;

namespace Garlalor.App;

/// <summary>The WPF start: the log, the language, then the one window that hosts the web interface.</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        AppStartup.Begin("app");
        MainWindow = new MainWindow();
        MainWindow.Show();
    }

    /// <summary>
    /// CleaningBridge calls this once the installer has started. The shutdown is queued, so the
    /// answer to update_install still reaches the page first.
    /// </summary>
    public void ExitForUpdate()
    {
        Garlalor.Core.Diagnostics.GarlalorLog.Info("update", "Kurulum başladı; uygulama kapanıyor.");
        Dispatcher.BeginInvoke(new Action(Shutdown));
    }
}
