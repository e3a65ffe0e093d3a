/*
 * Shows and stores user settings: theme and startup choice are saved through MainViewModel as soon
 * as they change, with a failed save reported in Message. It also shows the name and path of the
 * open library, and RefreshLibraryAsync looks up that library's entry and storage usage in the
 * local store.
 */
using System.IO;
using System.Security;
using Taltelin.Core.Models;
using Taltelin.Storage;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Taltelin.App.ViewModels;

public sealed partial class SettingsViewModel : ViewModelBase
{
    private readonly LocalLibraryStore libraries;

    public SettingsViewModel(MainViewModel application, LocalLibraryStore? libraries = null)
    {
        Application = application;
        this.libraries = libraries ?? new LocalLibraryStore();
        // Fields are set directly so the change handlers do not run and nothing is saved during
        // construction.
        theme = application.Theme;
        alwaysChooseLibrary = application.AlwaysChooseLibrary;
        UpdateLibraryIdentity();
    }

    public MainViewModel Application { get; }

    private async Task SavePreferenceAsync(Task<bool> saving)
    {
        var saved = await saving;
        // An empty message on success clears an earlier save error.
        Message = saved ? "" : "De gebruikersinstellingen konden niet worden opgeslagen.";
    }

    [ObservableProperty] private AppTheme theme;

    partial void OnThemeChanged(AppTheme value) => _ = SavePreferenceAsync(Application.SaveThemePreferenceAsync(value));

    [NotifyPropertyChangedFor(nameof(OpenLastLibrary))]
    [ObservableProperty] private bool alwaysChooseLibrary;

    public bool OpenLastLibrary
    {
        get => !AlwaysChooseLibrary;
        // Assigning false is ignored; only true changes AlwaysChooseLibrary, to false.
        set { if (value) AlwaysChooseLibrary = false; }
    }

    partial void OnAlwaysChooseLibraryChanged(bool value) =>
        _ = SavePreferenceAsync(Application.SaveStartupPreferenceAsync(value));

    [ObservableProperty] private string libraryName = "";
    [ObservableProperty] private string libraryPath = "";
    [ObservableProperty] private LibraryEntryViewModel? activeLibrary;
    [ObservableProperty] private string message = "";

    private void UpdateLibraryIdentity()
    {
        LibraryName = Application.IsDemoLibrary ? "Demonstratiebibliotheek"
            : Application.HasLibrary ? LibraryEntryViewModel.GetName(Application.LibraryPath)
            : "Geen bibliotheek geopend";
        // Demo and no library both show a dash.
        LibraryPath = Application.HasLibrary && !Application.IsDemoLibrary ? Application.LibraryPath : "–";
    }

    public async Task RefreshLibraryAsync(CancellationToken token = default)
    {
        UpdateLibraryIdentity();
        ActiveLibrary = null;
        Message = "";
        // For demo or no library, ActiveLibrary stays null and no lookup runs.
        if (!Application.HasLibrary || Application.IsDemoLibrary) return;
        // Taken before the await so the result can be checked against the library still open
        // afterwards.
        var id = LocalLibraryStore.Identify(Application.LibraryPath);
        try
        {
            var entries = await libraries.ListWithUsageAsync();
            token.ThrowIfCancellationRequested();
            // The open library may have changed during the listing; results for another library
            // are discarded.
            if (Application.IsDemoLibrary || !Application.HasLibrary
                || LocalLibraryStore.Identify(Application.LibraryPath) != id) return;
            var entry = entries.FirstOrDefault(item => item.Storage.Id == id);
            if (entry is not null)
                ActiveLibrary = new LibraryEntryViewModel(entry.Storage, true, true, entry.IndexBytes, entry.ThumbnailBytes);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException
            or UnauthorizedAccessException or SecurityException or ArgumentException)
        {
            // Only the listed exception types turn into this message; cancellation and other
            // exceptions propagate to the caller.
            Message = "De lokale opslagruimte kon niet worden bepaald.";
        }
    }
}
