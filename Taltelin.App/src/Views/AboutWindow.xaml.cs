/*
 * Shows the About dialog, whose view model starts an update check when the window loads and
 * cancels it when the window closes. The constructor uses a fresh AboutViewModel when none is
 * passed. Button handlers open a fixed site or the download link of a found update in the default
 * browser. If the browser cannot be started, the error goes to the view model's ActionMessage
 * instead of being thrown.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Taltelin.App.Services;
using Taltelin.App.ViewModels;

namespace Taltelin.App.Views;

public partial class AboutWindow : Window
{
    private readonly AboutViewModel model;

    public AboutWindow(AboutViewModel? model = null)
    {
        InitializeComponent();
        this.model = model ?? new AboutViewModel();
        DataContext = this.model;
        // Keeps the window 48 pixels shorter than the work area, so a 1040-pixel work area allows
        // at most 992, while a smaller XAML limit still wins.
        MaxHeight = Math.Min(MaxHeight, SystemParameters.WorkArea.Height - 48);
        MaxWidth = SystemParameters.WorkArea.Width;
        Loaded += async (_, _) => await this.model.CheckForUpdatesCommand.ExecuteAsync(null);
        Closed += (_, _) => this.model.CheckForUpdatesCommand.Cancel();
    }

    private void Website_OnClick(object sender, RoutedEventArgs e) =>
        OpenBrowser(new Uri("https://taltelin.example"));

    private void Download_OnClick(object sender, RoutedEventArgs e)
    {
        if (model.AvailableUpdate is not null)
            OpenBrowser(model.AvailableUpdate.DownloadUri);
    }

    /// <summary>
    /// UseShellExecute lets the shell hand the URI to the default browser. The returned Process,
    /// which may be null, is only disposed. Exceptions of other types than the four listed still
    /// propagate.
    /// </summary>
    private void OpenBrowser(Uri uri)
    {
        try
        {
            using Process? process = Process.Start(new ProcessStartInfo(uri.AbsoluteUri)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex) when (ex is Win32Exception or IOException or ArgumentException or InvalidOperationException)
        {
            model.ActionMessage = "De browser kon niet worden geopend. Probeer het opnieuw.";
        }
    }
}
