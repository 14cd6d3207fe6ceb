using System.Windows;
using Iptv.Services;

namespace Iptv;

/// <summary>Start: reads the saved subscriptions and settings, then opens the main window.</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        AppState.Current.Load();
        MainWindow = new MainWindow();
        MainWindow.Show();
    }
}
