/*
 * Collects export settings from an ExportViewModel and, on success, gives the caller Settings and
 * ExportPhotos along with a DialogResult of true. The export click checks the maximum edge,
 * validates the destination on a worker thread and captures the photos. Expected I/O, access and
 * argument errors are shown in the model's ErrorMessage. Browse picks the destination folder.
 */
using Taltelin.App.Services;
using Taltelin.App.ViewModels;
using Taltelin.Core.Models;
using System.IO;
using System.Security;
using System.Windows;
using System.Windows.Controls;

namespace Taltelin.App.Views;

public partial class ExportWindow : Window
{
    public ExportWindow(ExportViewModel model)
    {
        InitializeComponent();
        DataContext = model;
        model.ErrorMessage = null;
        // The limits never fall below 360 by 320. A work area of 1040 by 1920 gives 992 by 1888,
        // and a 300-pixel-high work area still gives 360.
        MaxHeight = Math.Max(360, SystemParameters.WorkArea.Height - 48);
        MaxWidth = Math.Max(320, SystemParameters.WorkArea.Width - 32);
    }

    public Photo[] ExportPhotos { get; private set; } = [];
    public ExportSettings? Settings { get; private set; }

    private async void Export_OnClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ExportViewModel model) return;
        Button button = (Button)sender;
        // The button and the form stay disabled during the awaited validation, so a second click
        // or a changed field cannot start another export. The finally block turns them back on.
        button.IsEnabled = false; ExportForm.IsEnabled = false;
        try
        {
            if (model.ResizePhotos && Validation.GetHasError(MaximumEdgeBox))
                throw new IOException("Vul een geldige maximale lange zijde in.");
            // The folder is read on the UI thread before Task.Run, so the worker never touches the
            // view model.
            string selectedDestination = model.DestinationFolder;
            string destination = await Task.Run(() => PhotoExporter.ValidateDestination(selectedDestination));
            // The window can be closed while the validation runs, and in that case the handler
            // stops without setting a result.
            if (!IsVisible) return;
            Photo[] photos = model.CapturePhotos();
            if (photos.Length == 0)
                throw new IOException("Er zijn geen foto's voor deze exportkeuze.");
            // A maximum long edge of 0 means no resizing, and it is passed whenever ResizePhotos
            // is off.
            Settings = new(
                destination, model.FileFormat, model.JpegQuality,
                model.ResizePhotos ? model.MaximumLongEdge : 0);
            ExportPhotos = photos;
            // Settings and ExportPhotos are set before DialogResult, which closes the window, so
            // the caller can read them as soon as ShowDialog returns.
            DialogResult = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or SecurityException)
        {
            if (IsVisible) model.ErrorMessage = ex.Message;
        }
        finally { button.IsEnabled = true; ExportForm.IsEnabled = true; }
    }

    private void Browse_OnClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ExportViewModel model) return;
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Kies een doelmap",
            Multiselect = false
        };
        // An initial directory is used only when the current destination still exists.
        if (Directory.Exists(model.DestinationFolder))
            dialog.InitialDirectory = model.DestinationFolder;
        if (dialog.ShowDialog(this) == true)
            model.DestinationFolder = dialog.FolderName;
    }
}
