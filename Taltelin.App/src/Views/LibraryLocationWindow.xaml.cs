/*
 * Lets the user choose a photo library: a folder from the dialog, the demo, or an entry in the
 * list opened with the button, a double-click or Enter. Each of these closes the window with
 * DialogResult true. One CancellationTokenSource is shared by the list load and the cache and
 * removal actions, and it is cancelled and disposed when the window closes. A cancellation caused
 * by that token is swallowed, while other exceptions pass through.
 */
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Taltelin.App.ViewModels;

namespace Taltelin.App.Views;

public partial class LibraryLocationWindow : Window
{
    /// <summary>
    /// Cancelled and disposed in Closed. Any operation still awaiting it then ends with a
    /// cancellation that the handlers below ignore.
    /// </summary>
    private readonly CancellationTokenSource loading = new();
    public LibraryLocationViewModel Model { get; }

    public LibraryLocationWindow(LibraryLocationViewModel model)
    {
        InitializeComponent();
        Model = model;
        DataContext = Model;
        MaxHeight = Math.Min(MaxHeight, SystemParameters.WorkArea.Height - 48);
        // The list gets the window's maximum height minus 300, but at least 80 pixels. A 992-pixel
        // window gives 692, and a 350-pixel window gives 80.
        LibraryList.MaxHeight = Math.Min(
            LibraryList.MaxHeight, Math.Max(80, MaxHeight - 300));
        Loaded += async (_, _) =>
        {
            try { await Model.LoadAsync(loading.Token); }
            catch (OperationCanceledException) when (loading.IsCancellationRequested) { }
        };
        Closed += (_, _) => { loading.Cancel(); loading.Dispose(); };
    }

    private void Browse_OnClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Kies de bibliotheekmap",
            Multiselect = false
        };
        if (dialog.ShowDialog(this) == true)
        {
            Model.ChooseFolder(dialog.FolderName);
            DialogResult = true;
        }
    }

    private void Open_OnClick(object sender, RoutedEventArgs e)
    {
        if (Model.CanOpen)
            DialogResult = true;
    }

    private void Demo_OnClick(object sender, RoutedEventArgs e)
    {
        Model.ChooseDemo();
        DialogResult = true;
    }

    private async void ClearThumbnailCache_OnClick(object sender, RoutedEventArgs e)
        => await ManageLibraryAsync(sender, false);

    private async void RemoveLibrary_OnClick(object sender, RoutedEventArgs e)
        => await ManageLibraryAsync(sender, true);

    /// <summary>
    /// Returns without doing anything when an action is already running, when the sender is not a
    /// menu item bound to a library entry, or when that entry's local data cannot be managed.
    /// Nothing changes unless the confirmation dialog returns true.
    /// </summary>
    private async Task ManageLibraryAsync(object sender, bool remove)
    {
        if (Model.IsManagingLibrary ||
            sender is not MenuItem { DataContext: LibraryEntryViewModel library } ||
            !library.CanManageLocalData)
            return;

        if (new ConfirmLibraryActionWindow(library, remove) { Owner = this }.ShowDialog() != true)
            return;

        try
        {
            if (remove)
                await Model.RemoveLibraryAsync(library, loading.Token);
            else
                await Model.ClearThumbnailCacheAsync(library, loading.Token);
        }
        catch (OperationCanceledException) when (loading.IsCancellationRequested) { }
    }

    /// <summary>
    /// Enter on the actions button opens its menu. Marking the key as handled stops the list's own
    /// Enter handler from also opening the library.
    /// </summary>
    private void LibraryActions_OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        e.Handled = true;
        LibraryActions_OnClick(sender, e);
    }

    private void LibraryActions_OnClick(object sender, RoutedEventArgs e)
    {
        // PlacementTarget is set so the context menu opens at this button and not at the mouse
        // position.
        if (sender is Button { ContextMenu: { } menu } button)
        {
            menu.PlacementTarget = button;
            menu.IsOpen = true;
        }
    }

    private void LibraryList_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // The handler walks up the visual tree from the clicked element to the list. A
        // double-click on a button inside an item is ignored, and only a selected item opens the
        // library, and only when CanOpen is true.
        DependencyObject? source = e.OriginalSource as DependencyObject;
        while (source is not null && source != LibraryList)
        {
            if (source is ButtonBase)
                return;
            if (source is ListBoxItem { IsSelected: true } && Model.CanOpen)
            {
                DialogResult = true;
                return;
            }
            source = VisualTreeHelper.GetParent(source);
        }
    }

    private void LibraryList_OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && e.OriginalSource is not ButtonBase && Model.CanOpen)
        {
            e.Handled = true;
            DialogResult = true;
        }
    }
}
