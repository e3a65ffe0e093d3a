/*
 * Code-behind for the main WPF window, which turns UI events into calls on the MainViewModel it
 * sets as DataContext and opens the app's dialogs as modal children. Several flows are built from
 * shared state: the Loaded and Closing handlers share closure flags, so startup shows the library
 * chooser only once and closing is cancelled until pending changes are saved. The refresh flow
 * captures the grid viewport when MainViewModel.IsApplyingRefresh turns on, then rebuilds the
 * ListBox selection and scroll position when it turns off. Entering viewer fullscreen saves the
 * window chrome and bounds, and leaving it puts them back.
 */
using Taltelin.App.Controls;
using Taltelin.App.ViewModels;
using Taltelin.App.Services;
using Taltelin.App.Views;
using Taltelin.Storage;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Taltelin.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// These four fields hold the window chrome and normal-state bounds from before viewer
    /// fullscreen, and ViewerPropertyChanged restores them on exit.
    /// </summary>
    private WindowState previousState;
    private WindowStyle previousStyle;
    private ResizeMode previousResizeMode;
    private Rect previousBounds;
    /// <summary>
    /// Set while an album-information layout pass is queued, so bursts of size and property changes
    /// share one dispatcher callback.
    /// </summary>
    private bool albumInformationUpdateQueued;
    /// <summary>
    /// While true, PhotoList_OnSelectionChanged does not forward changes, so the view model's
    /// selection is not overwritten while the ListBox selection is rebuilt.
    /// </summary>
    private bool restoringLibrarySelection;
    /// <summary>
    /// Viewport taken from the photo grid when a refresh starts, reapplied once the refresh ends,
    /// and then cleared.
    /// </summary>
    private (string TopPhotoPath, double RowOffset, double Left)? refreshViewport;
    /// <summary>
    /// After a copy, the checkmark icon stays for 1.5 seconds; each tick resets it to the copy
    /// icon.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer copyFileNameConfirmation = new()
    {
        Interval = TimeSpan.FromMilliseconds(1500)
    };
    /// <summary>
    /// Sidebar width the user wants, which can be larger than what fits; 228 is used until the
    /// saved width is read on Loaded.
    /// </summary>
    private double preferredSidebarWidth = 228;

    /// <summary>
    /// The maximum is the available width less 406, clamped to 180–400: 1000 gives 400, 700 gives
    /// 294, 500 gives 180. The column then gets the normalized preferred width, capped at that
    /// maximum. The preferred width is left unchanged, so widening the window again restores it.
    /// </summary>
    internal static void ConfigureSidebar(ColumnDefinition column, double availableWidth, double preferredWidth)
    {
        column.MaxWidth = Math.Clamp(availableWidth - 406, 180, 400);
        column.Width = new(Math.Min(MainViewModel.NormalizeSidebarWidth(preferredWidth), column.MaxWidth));
    }

    private void LibraryLayout_OnSizeChanged(object sender, SizeChangedEventArgs e)
        => ConfigureSidebar(SidebarColumn, e.NewSize.Width, preferredSidebarWidth);

    /// <summary>
    /// A cancelled drag stores nothing; a finished one saves the width the splitter actually
    /// produced.
    /// </summary>
    private async void SidebarSplitter_OnDragCompleted(object sender, DragCompletedEventArgs e)
    {
        if (e.Canceled || DataContext is not MainViewModel model)
            return;
        // ActualWidth is read because the splitter may have been stopped by the column's MaxWidth,
        // so the saved width is one that fit.
        preferredSidebarWidth = MainViewModel.NormalizeSidebarWidth(SidebarColumn.ActualWidth);
        await model.SaveSidebarWidthAsync(preferredSidebarWidth);
    }

    public MainWindow() : this(new MainViewModel())
    {
    }

    internal MainWindow(MainViewModel model)
    {
        InitializeComponent();
        // A click outside the popup closes it. Clicks on the toggle button are excluded, otherwise
        // this would close the popup and the button's click would reopen it straight away.
        PreviewMouseDown += (_, e) =>
        {
            if (ViewOptionsPopup.IsOpen && !ViewOptionsPanel.IsMouseOver
                && !new Rect(ViewOptionsButton.RenderSize).Contains(e.GetPosition(ViewOptionsButton)))
                ViewOptionsPopup.IsOpen = false;
        };
        // Switching to another window also closes the view-options popup.
        Deactivated += (_, _) => ViewOptionsPopup.IsOpen = false;
        copyFileNameConfirmation.Tick += (_, _) => ResetFileNameConfirmation();
        // Stopping the timer on close keeps a pending tick from touching the icon after the window
        // has closed.
        Closed += (_, _) => copyFileNameConfirmation.Stop();
        DataContext = model;
        model.Viewer.PropertyChanged += ViewerPropertyChanged;
        model.PropertyChanged += (_, e) =>
        {
            // This fires both when a refresh starts and when it ends, and RestoreLibraryView
            // checks which one it is.
            if (e.PropertyName == nameof(MainViewModel.IsApplyingRefresh))
                RestoreLibraryView(model);
            // The filter and scope labels change the text width, so the label layout is measured
            // again.
            if (e.PropertyName is nameof(MainViewModel.ScopeSummary) or nameof(MainViewModel.FavoritesOnly)
                or nameof(MainViewModel.EditedOnly) or nameof(MainViewModel.LocationOnly))
                QueueAlbumInformationUpdate();
            if (e.PropertyName == nameof(MainViewModel.SingleSelectedPhoto))
                ResetFileNameConfirmation();
            // When the viewer closes, keyboard focus goes back to the photo list.
            if (e.PropertyName == nameof(MainViewModel.IsViewerOpen) && !model.IsViewerOpen)
                PhotoList.Focus();
        };
        // These closure flags are shared by the Loaded and Closing handlers below.
        var initialized = false;
        var closeReady = false;
        var savingBeforeClose = false;
        Loaded += async (_, _) =>
        {
            // Loaded can fire more than once, so this guard makes the startup run only once.
            if (initialized)
                return;
            initialized = true;
            var settings = model.ReadSettings();
            preferredSidebarWidth = model.SidebarWidth;
            ConfigureSidebar(SidebarColumn, LibraryLayout.ActualWidth, preferredSidebarWidth);
            // The chooser opens only if the last library could not be opened and no close has
            // started during the await.
            if (!await model.TryOpenLastLibraryAsync(settings) && !closeReady && !savingBeforeClose)
                await ChooseLibraryAsync(true);
        };
        // Closing runs in two passes. The first cancels the close and saves; the second, with
        // closeReady set, lets the window close.
        Closing += async (_, e) =>
        {
            // Second pass: the saves have succeeded, so monitoring and the viewer are shut down
            // and the close goes ahead.
            if (closeReady)
            {
                model.StopSourceMonitoring();
                model.Viewer.CloseCommand.Execute(null);
                return;
            }

            // Cancel has to be set before the first await, because WPF reads it as soon as the
            // async handler returns control.
            e.Cancel = true;
            // Close requests that arrive while saving is in progress are dropped.
            if (savingBeforeClose)
                return;
            savingBeforeClose = true;
            // The window is disabled during the save so no new edits can be made while changes are
            // flushed.
            IsEnabled = false;
            model.CancelScanCommand.Execute(null);
            try
            {
                await model.FlushDisplayPreferencesAsync();
                // If the flush succeeds, Close is queued through the dispatcher rather than called
                // here, because this code is still inside the Closing event.
                if (await model.FlushMetadataChangesAsync())
                {
                    closeReady = true;
                    _ = Dispatcher.BeginInvoke(Close);
                }
                else
                {
                    // If the flush fails, the window stays open and the directories that failed
                    // are listed with their errors.
                    IsEnabled = true;
                    new MessageDetailsWindow(new MessageDetailsViewModel("Wijzigingen niet opgeslagen", "Taltelin blijft geopend om je wijzigingen te bewaren. Herstel de verbinding of toegangsrechten en sluit daarna opnieuw af.", model.MetadataSaveErrors.Select(error => new MessageDetail(error.DirectoryPath, error.Error.Message))))
                    { Owner = this }.ShowDialog();
                }
            }
            finally
            {
                // The window is re-enabled on any path that does not go on to close, including
                // exceptions.
                if (!closeReady)
                    IsEnabled = true;
                savingBeforeClose = false;
            }
        };
    }

    private void About_OnClick(object sender, RoutedEventArgs e)
        => new AboutWindow { Owner = this }.ShowDialog();

    private void Logo_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A logo click without Shift falls through to the normal handling; with Shift it switches
        // to screenshot mode.
        if ((Keyboard.Modifiers & ModifierKeys.Shift) == 0)
            return;
        e.Handled = true;
        ScreenshotWindowMode.Apply(this);
    }

    private void LibraryProperties_OnClick(object sender, RoutedEventArgs e)
    {
        // Properties are shown only for a real library on disk, and only when no work is running.
        if (DataContext is MainViewModel model && model.HasLibrary && !model.IsDemoLibrary && !model.IsWorking)
            new LibraryPropertiesWindow(new(model.LibraryPath)) { Owner = this }.ShowDialog();
    }

    private void AlbumInformation_OnSizeChanged(object sender, SizeChangedEventArgs e)
        => QueueAlbumInformationUpdate();

    /// <summary>
    /// Callers may run many times per layout pass; only the first queues work, and the flag is
    /// cleared when that work runs.
    /// </summary>
    private void QueueAlbumInformationUpdate()
    {
        if (albumInformationUpdateQueued)
            return;
        albumInformationUpdateQueued = true;
        // Render priority runs the measurement after layout has updated the ActualWidth values.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, () =>
        {
            albumInformationUpdateQueued = false;
            if (IsLoaded)
                ConfigureAlbumFilterLabels(AlbumInformationLine.ActualWidth, AlbumInformationCounts, AlbumFiltersPrefix, (AlbumFavoriteLabel, AlbumFavoriteText), (AlbumEditedLabel, AlbumEditedText), (AlbumLocationLabel, AlbumLocationText));
        });
    }

    /// <summary>
    /// The counts text, plus the prefix when any filter is visible, plus for each visible filter a
    /// fixed 14 and its paddings, margins and text width, is compared with the width. Example:
    /// counts 120 + prefix 50 and margins 6, with one filter of 14 + padding 8 + text margin 4 +
    /// text 60, comes to 262, so at width 250 every filter text collapses together and only the
    /// label borders stay.
    /// </summary>
    internal static void ConfigureAlbumFilterLabels(double width, TextBlock counts, TextBlock prefix, params (Border Label, TextBlock Text)[] filters)
    {
        var visibleFilters = filters.Where(filter => filter.Label.Visibility == Visibility.Visible).ToArray();
        var required = MeasureText(counts) + (visibleFilters.Length == 0 ? 0 : MeasureText(prefix) + prefix.Margin.Left + prefix.Margin.Right);
        foreach (var (label, text) in visibleFilters)
            required += 14 + label.Padding.Left + label.Padding.Right + label.Margin.Left + label.Margin.Right + text.Margin.Left + text.Margin.Right + MeasureText(text);
        foreach (var filter in filters)
            filter.Text.Visibility = required > width ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Settings_OnClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel model || !model.CanChangeLibrary)
            return;
        // The settings dialog gets a callback that opens the library chooser with the settings
        // dialog as its owner.
        new SettingsWindow(new SettingsViewModel(model), owner => ChooseLibraryAsync(false, owner)) { Owner = this }.ShowDialog();
    }

    private void SelectedFile_OnClick(object sender, RoutedEventArgs e)
    {
        // Opens Explorer with the active photo's file selected; the demo library is left out
        // because its files have no real location.
        if (DataContext is MainViewModel { IsDemoLibrary: false } model && model.SelectedPhoto is { } photo)
            OpenInExplorer(photo.Model.FilePath, true);
    }

    private void CopySelectedFileName_OnClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel { SingleSelectedPhoto: { } photo })
            return;
        try
        {
            // The clipboard can fail with a COMException when another process holds it open, so
            // the error is caught and shown.
            Clipboard.SetText(photo.FileName);
            // Stop before Start restarts the interval, so clicking again keeps the checkmark for a
            // full 1.5 seconds.
            copyFileNameConfirmation.Stop();
            CopySelectedFileNameIcon.Icon = FluentIcons.Common.Icon.Checkmark;
            copyFileNameConfirmation.Start();
        }
        catch (COMException exception)
        {
            ResetFileNameConfirmation();
            ShowFileActionError("Kopiëren is niet gelukt. Probeer het opnieuw.", photo.Model.FilePath, exception);
        }
    }

    private void ResetFileNameConfirmation()
    {
        copyFileNameConfirmation.Stop();
        CopySelectedFileNameIcon.Icon = FluentIcons.Common.Icon.Copy;
    }

    private void StatusBar_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The library status column gets 20% of the bar width, clamped to 100–260: 400 gives 100,
        // 800 gives 160, 1500 gives 260.
        LibraryStatusColumn.Width = new(Math.Clamp(e.NewSize.Width * 0.2, 100, 260));
        // File size hides below 1000 units of width and resolution below 1180, so resolution is
        // the first to go as the bar narrows.
        SelectedFileSizeStatus.Visibility = e.NewSize.Width < 1000 ? Visibility.Collapsed : Visibility.Visible;
        SelectedResolutionStatus.Visibility = e.NewSize.Width < 1180 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void LibraryFolder_OnClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel { HasLibrary: true, IsDemoLibrary: false } model)
            OpenInExplorer(model.LibraryPath, false);
    }

    private void OpenInExplorer(string path, bool selectFile)
    {
        try
        {
            // Only the launch matters; the returned Process handle is disposed straight away.
            using var _ = System.Diagnostics.Process.Start(selectFile
                ? FileExplorer.CreateSelectFileStartInfo(path)
                : FileExplorer.CreateOpenFolderStartInfo(path));
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or IOException or ArgumentException or InvalidOperationException or System.Security.SecurityException)
        {
            ShowFileActionError("Windows Verkenner kon niet worden geopend voor deze locatie.", path, error);
        }
    }

    private void ShowFileActionError(string message, string path, Exception error)
        => new MessageDetailsWindow(new("Bestandsactie niet gelukt", message, [new(path, error.Message)])) { Owner = this }.ShowDialog();

    private void ScanDetails_OnClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel model || !model.HasScanDetails)
            return;
        new MessageDetailsWindow(new("Overgeslagen onderdelen", "Deze onderdelen zijn bij de laatste geslaagde scan overgeslagen. Bewuste uitsluitingen staan niet in dit overzicht.", model.ScanDetails.Select(item => new MessageDetail(item.Path, item.Reason)), model.ScanLogWarning))
        { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// In welcome mode the dialog cannot be dismissed back to the app, so cancelling it closes the
    /// window.
    /// </summary>
    private async Task ChooseLibraryAsync(bool welcome, Window? owner = null)
    {
        if (DataContext is not MainViewModel model || model.IsScanning)
            return;
        var librariesStore = new LocalLibraryStore();
        // The current library is passed as removable only when a real library is open, never for
        // the demo library.
        var selection = new LibraryLocationWindow(new(model.LibraryPath, !welcome, librariesStore, model.HasLibrary && !model.IsDemoLibrary ? model.LibraryPath : null, model.LastUsedLibraryPath, (library, token) => model.ClearThumbnailCacheAsync(librariesStore, library, token), (library, token) => model.RemoveLibraryAsync(librariesStore, library, token))) { Owner = owner ?? this };
        if (!selection.ShowDialog().GetValueOrDefault())
        {
            if (welcome)
                Close();
            return;
        }
        // The choice is either the demo library or a folder; the demo path is opened without the
        // welcome flag.
        if (selection.Model.UseDemoLibrary)
            await model.OpenDemoLibraryAsync(selection.Model.FolderPath);
        else
            await model.OpenLibraryAsync(selection.Model.FolderPath, welcome);
    }

    private void ViewerPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only fullscreen changes of the viewer are handled here.
        if (e.PropertyName != nameof(ViewerViewModel.IsFullscreen) || sender is not ViewerViewModel model)
            return;
        if (model.IsFullscreen)
        {
            // RestoreBounds holds the normal-state bounds even while maximized, so leaving
            // fullscreen can return to the earlier size.
            previousState = WindowState;
            previousStyle = WindowStyle;
            previousResizeMode = ResizeMode;
            previousBounds = RestoreBounds;
            // The window is taken to Normal before the style changes, and then maximized again, so
            // the maximize is applied with the borderless style.
            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
            return;
        }
        // Leaving fullscreen restores chrome and bounds in Normal state, then reapplies the
        // earlier state, which may be Maximized.
        WindowState = WindowState.Normal;
        WindowStyle = previousStyle;
        ResizeMode = previousResizeMode;
        if (!previousBounds.IsEmpty)
        {
            Left = previousBounds.Left;
            Top = previousBounds.Top;
            Width = previousBounds.Width;
            Height = previousBounds.Height;
        }
        WindowState = previousState;
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Escape first closes the view-options popup and returns focus to its button without
        // reaching the viewer.
        if (e.Key == Key.Escape && ViewOptionsPopup.IsOpen)
        {
            ViewOptionsPopup.IsOpen = false;
            ViewOptionsButton.Focus();
            e.Handled = true;
            return;
        }
        else if (e.Key == Key.F5 && Keyboard.Modifiers == ModifierKeys.None && DataContext is MainViewModel { IsViewerOpen: false } refreshModel)
        {
            // F5 without modifiers refreshes only when the viewer is closed. Key repeats are
            // swallowed so holding the key does not start repeated refreshes.
            if (!e.IsRepeat && refreshModel.RefreshLibraryCommand.CanExecute(null))
                refreshModel.RefreshLibraryCommand.Execute(null);
            e.Handled = true;
            return;
        }
        else if (DataContext is MainViewModel { IsViewerOpen: true })
            ViewerControl.HandleKeyDown(e);
        base.OnPreviewKeyDown(e);
    }

    protected override void OnPreviewKeyUp(KeyEventArgs e)
    {
        if (DataContext is MainViewModel { IsViewerOpen: true })
            ViewerControl.HandleKeyUp(e);
        base.OnPreviewKeyUp(e);
    }

    private void SortMenu_OnClick(object sender, RoutedEventArgs e)
    {
        // A left click opens the button's context menu anchored under the button; otherwise it
        // would open only on right click.
        if (sender is Button { ContextMenu: { } menu } button)
        {
            menu.PlacementTarget = button;
            menu.IsOpen = true;
        }
    }

    private void MoreOptions_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { ContextMenu: { } menu } button)
        {
            menu.PlacementTarget = button;
            menu.IsOpen = true;
        }
    }

    private void ViewOptions_OnClick(object sender, RoutedEventArgs e)
        => ViewOptionsPopup.IsOpen = !ViewOptionsPopup.IsOpen;

    private void ViewOptions_OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
            return;
        ViewOptionsPopup.IsOpen = false;
        ViewOptionsButton.Focus();
        e.Handled = true;
    }

    private void ClearSearch_OnClick(object sender, RoutedEventArgs e)
    {
        SearchBox.Clear();
        // UpdateSource sends the empty text to the view model right away instead of waiting for
        // the binding's normal update.
        SearchBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        SearchBox.Focus();
    }

    private async void CropTo16By9_OnClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel model)
            return;
        var confirmed = false;
        // The confirmation callback records whether the user agreed, so save errors are shown only
        // after a confirmed crop.
        await model.CropSelectedPhotosTo16By9Async(confirmation => confirmed = new ConfirmToolWindow(confirmation) { Owner = this }.ShowDialog().GetValueOrDefault());
        if (confirmed)
            ShowPhotoToolSaveErrors(model, "Uitsneden niet volledig opgeslagen");
    }

    private async void RemovePhotoMetadata_OnClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel model)
            return;
        var confirmed = false;
        // A menu item tagged "edits" removes only edit metadata; any other sender removes metadata
        // in general.
        var removesEditOnly = (sender as MenuItem)?.Tag as string == "edits";
        await model.RemoveSelectedMetadataAsync(removesEditOnly, confirmation => confirmed = new ConfirmToolWindow(confirmation) { Owner = this }.ShowDialog().GetValueOrDefault());
        if (confirmed)
            ShowPhotoToolSaveErrors(model, "Wijzigingen niet volledig opgeslagen");
    }

    private void ShowPhotoToolSaveErrors(MainViewModel model, string title)
    {
        if (model.MetadataSaveErrors.Count == 0)
            return;
        new MessageDetailsWindow(new MessageDetailsViewModel(title, "Niet-opgeslagen wijzigingen blijven in Taltelin bewaard. Herstel de verbinding of toegangsrechten en probeer opnieuw op te slaan.", model.MetadataSaveErrors.Select(error => new MessageDetail(error.DirectoryPath, error.Error.Message)))) { Owner = this }.ShowDialog();
    }

    private void Export_OnClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel { CanUseSource: true } model)
            return;
        // The pending search text is sent to the view model first, so PrepareExport sees the
        // current filter.
        SearchBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        var options = new ExportWindow(model.PrepareExport()) { Owner = this };
        if (!options.ShowDialog().GetValueOrDefault() || options.Settings is not { } settings)
            return;
        using var cancellation = new CancellationTokenSource();
        var state = new OperationProgressViewModel("Foto's exporteren", cancellation.Cancel) { IsIndeterminate = false };
        var progress = new OperationProgressWindow(state) { Owner = this };
        ExportResult? result = null;
        Exception? failure = null;
        // The export starts when the progress dialog has loaded and runs while that modal dialog
        // blocks the ShowDialog call below.
        progress.Loaded += async (_, _) =>
        {
            try
            {
                state.Status = "Foto 1 van " + PhotoCountText.Number(options.ExportPhotos.Length) + " exporteren";
                // Progress<T> posts reports back to the UI thread; reports that arrive after
                // completion or a cancel request are ignored. Example: 3 of 12 done gives 25% and
                // "Foto 4 van 12 exporteren".
                var report = new Progress<ExportProgress>(value =>
                {
                    if (state.IsCompleted || state.CancellationRequested)
                        return;
                    state.Percentage = 100.0 * value.Completed / value.Total;
                    state.Status = value.Completed < value.Total
                        ? "Foto " + PhotoCountText.Number(value.Completed + 1) + " van " + PhotoCountText.Number(value.Total) + " exporteren"
                        : "Export afronden…";
                });
                result = await model.ExportPhotosAsync(options.ExportPhotos, settings, report, cancellation.Token);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                result = new ExportResult(0, Array.Empty<ExportFailure>(), true);
            }
            catch (Exception exception)
            {
                failure = exception;
            }
            finally
            {
                state.IsCompleted = true;
            }
        };
        progress.ShowDialog();
        // A thrown failure gives a single generic message. Otherwise the message counts successes
        // and adds failures and cancellation only when present.
        var message = failure is not null
            ? "De export kon niet worden uitgevoerd."
            : PhotoCountText.Photos(result!.Succeeded) + " geëxporteerd"
                + (result.Failures.Count > 0 ? " · " + PhotoCountText.Number(result.Failures.Count) + " fouten" : "")
                + (result.Canceled ? " · Geannuleerd" : "");
        var details = failure is null
            ? result!.Failures.Select(item => new MessageDetail(item.Path, item.Reason))
            : new[] { new MessageDetail(settings.Destination, failure.Message) };
        new MessageDetailsWindow(new("Export afgerond", message, details)) { Owner = this }.ShowDialog();
    }

    private void AlbumTree_OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object?> e)
    {
        // Tree selection changes caused by a refresh rebuilding the tree are not treated as user
        // selection.
        if (DataContext is not MainViewModel model || model.IsApplyingRefresh)
            return;
        if (e.NewValue is AlbumNode album)
            model.SelectAlbumCommand.Execute(album);
        else if (e.NewValue is PeriodNode period)
            model.SelectPeriodCommand.Execute(period);
    }

    private void PhotoGrid_OnTopVisibleAlbumChanged(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is PhotoGridPanel grid && DataContext is MainViewModel model)
            model.UpdateAlbumScrollIndicator(grid.TopVisibleAlbum);
    }

    /// <summary>
    /// This is called twice per refresh. On start it saves the viewport and blocks selection
    /// forwarding; on end it rebuilds the selection and restores the viewport.
    /// </summary>
    private void RestoreLibraryView(MainViewModel model)
    {
        var grid = FindPhotoGrid(PhotoList);
        if (model.IsApplyingRefresh)
        {
            refreshViewport = grid?.CaptureViewport();
            restoringLibrarySelection = true;
            return;
        }

        // The ItemsSource collection changes independently from SelectedItems.
        // Clearing while filtering/grouping removes rows from that same selection,
        // so keep the view-model selection authoritative and rebuild the ListBox.
        // Take a copy first: WPF updates SelectedItems while items are removed and
        // the selected item can currently be the one being filtered out.
        var selected = model.SelectedPhotos.ToArray();
        var active = model.SelectedPhoto;
        try
        {
            PhotoList.SelectedItems.Clear();
            // The active item is added first so it becomes the ListBox's primary item and is not
            // just one of the selected items; setting SelectedItem would deselect the others.
            foreach (var photo in selected.OrderBy(photo => photo != active))
                PhotoList.SelectedItems.Add(photo);
            // The view model is given the saved selection again, because the ListBox events were
            // suppressed during the rebuild.
            model.UpdateSelectedPhotos(selected);
        }
        finally
        {
            restoringLibrarySelection = false;
        }
        // The viewport is restored after the selection, then cleared so a later refresh does not
        // reuse it.
        if (refreshViewport is { } viewport)
            grid?.RestoreViewport(viewport);
        refreshViewport = null;
    }

    /// <summary>
    /// Depth-first search of the visual tree; the first PhotoGridPanel found is returned, or null
    /// if there is none.
    /// </summary>
    private static PhotoGridPanel? FindPhotoGrid(DependencyObject parent)
    {
        if (parent is PhotoGridPanel grid)
            return grid;
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(parent); index++)
            if (FindPhotoGrid(VisualTreeHelper.GetChild(parent, index)) is { } found)
                return found;
        return null;
    }

    private void PhotoList_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection is forwarded only outside a refresh and outside the selection rebuild.
        if (!restoringLibrarySelection && DataContext is MainViewModel { IsApplyingRefresh: false } model)
            model.UpdateSelectedPhotos(PhotoList.SelectedItems.Cast<PhotoViewModel>());
    }

    private void PhotoList_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left || DataContext is not MainViewModel model)
            return;
        if (e.OriginalSource is not DependencyObject source)
            return;
        // Walking from the clicked element up to PhotoList, any ButtonBase along the way cancels
        // the open.
        for (DependencyObject? element = source; element is not null && !ReferenceEquals(element, PhotoList); element = VisualTreeHelper.GetParent(element))
            if (element is ButtonBase)
                return;
        // A double-click on the thumbnail/empty area opens the item. Buttons keep
        // their normal behaviour.
        if (ItemsControl.ContainerFromElement(PhotoList, source) is ListBoxItem { DataContext: PhotoViewModel photo })
        {
            model.OpenPhotoCommand.Execute(photo);
            e.Handled = true;
        }
    }

    private void PhotoList_OnKeyDown(object sender, KeyEventArgs e)
    {
        // Enter opens the active photo unless the key came from a button, which keeps its own
        // Enter handling.
        if (e.Key == Key.Enter && e.OriginalSource is not ButtonBase && DataContext is MainViewModel model)
        {
            model.OpenPhotoCommand.Execute(model.SelectedPhoto);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Text width is measured with the block's font, flow direction and DPI, including trailing
    /// whitespace, to match the rendered width.
    /// </summary>
    internal static double MeasureText(TextBlock text)
        => new FormattedText(text.Text, CultureInfo.CurrentUICulture, text.FlowDirection, new(text.FontFamily, text.FontStyle, text.FontWeight, text.FontStretch), text.FontSize, Brushes.Black, VisualTreeHelper.GetDpi(text).PixelsPerDip).WidthIncludingTrailingWhitespace;
}
