using System.Windows;
using Taltelin.App.ViewModels;

namespace Taltelin.App.Views;

public partial class SettingsWindow : Window
{
    private readonly SettingsViewModel model;
    private readonly Func<Window, Task> chooseLibrary;
    private readonly CancellationTokenSource closing = new();

    /// <summary>
    /// chooseLibrary shows the library chooser owned by the given window and opens the choice.
    /// </summary>
    public SettingsWindow(SettingsViewModel model, Func<Window, Task> chooseLibrary)
    {
        InitializeComponent();
        this.model = model;
        this.chooseLibrary = chooseLibrary;
        DataContext = model;
        Loaded += async (_, _) => await RefreshLibraryAsync();
        // Not disposed: a library still opening after the chooser may refresh once the window has closed.
        Closed += (_, _) => closing.Cancel();
    }

    private async Task RefreshLibraryAsync()
    {
        // Only cancellation caused by closing is swallowed.
        try { await model.RefreshLibraryAsync(closing.Token); }
        catch (OperationCanceledException) when (closing.IsCancellationRequested) { }
    }

    private async void ChangeLibrary_OnClick(object sender, RoutedEventArgs e)
    {
        await chooseLibrary(this);
        await RefreshLibraryAsync();
    }
}
