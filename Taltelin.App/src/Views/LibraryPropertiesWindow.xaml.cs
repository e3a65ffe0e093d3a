/*
 * Edits a library's properties and closes with DialogResult true once SaveAsync reports success.
 * Loading starts with the window and is cancelled when it closes. The window cannot be closed
 * while IsSaving is true. Rename moves focus into the device row's text box once editing is on.
 */
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Taltelin.App.ViewModels;
using Taltelin.App.ViewModels.Settings;

namespace Taltelin.App.Views;

public partial class LibraryPropertiesWindow : Window
{
    private readonly LibraryPropertiesViewModel model;
    private readonly CancellationTokenSource loading = new();

    public LibraryPropertiesWindow(LibraryPropertiesViewModel model)
    {
        InitializeComponent();
        this.model = model;
        DataContext = model;
        MaxHeight = Math.Min(MaxHeight, SystemParameters.WorkArea.Height - 48);
        MaxWidth = SystemParameters.WorkArea.Width;
        Loaded += async (_, _) => await model.LoadAsync(loading.Token);
        // Closing is cancelled while a save is in progress, so the window stays open until
        // SaveAsync has finished.
        Closing += (_, e) =>
        {
            if (model.IsSaving)
                e.Cancel = true;
        };
        Closed += (_, _) => { loading.Cancel(); loading.Dispose(); };
    }

    private async void Save_OnClick(object sender, RoutedEventArgs e)
    {
        if (await model.SaveAsync())
            DialogResult = true;
    }

    private void Rename_OnClick(object sender, RoutedEventArgs e)
    {
        // The rename button must sit directly in a Grid row and be bound to a
        // DeviceEntryViewModel.
        if (sender is not Button
            {
                DataContext: DeviceEntryViewModel device,
                Parent: Grid row
            })
            return;

        // Deferring to Input priority lets the current click finish first. If the device is still
        // not in editing mode afterwards, nothing happens.
        Dispatcher.BeginInvoke(() =>
        {
            if (!device.IsEditing) return;
            // Single() requires the row to contain exactly one TextBox, and it throws otherwise.
            TextBox text = row.Children.OfType<TextBox>().Single();
            text.Focus();
            text.SelectAll();
        }, System.Windows.Threading.DispatcherPriority.Input);
    }
}
