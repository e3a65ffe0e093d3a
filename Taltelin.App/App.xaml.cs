using System.Windows;
using Taltelin.App.Services;
using Taltelin.Core.Models;
using Taltelin.Storage;

namespace Taltelin.App;

public partial class App : Application
{
    private ApplicationTheme Theme => (ApplicationTheme)Resources["ApplicationTheme"];

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The saved theme is applied before the first window shows; without settings the app
        // follows Windows.
        Theme.Initialize(new UserSettingsStore().Load()?.Theme ?? AppTheme.System);
        new MainWindow().Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Theme.Dispose();
        base.OnExit(e);
    }
}
