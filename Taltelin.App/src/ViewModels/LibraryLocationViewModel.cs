using System.IO;
using System.Security;
using CommunityToolkit.Mvvm.ComponentModel;
using Taltelin.Storage;

namespace Taltelin.App.ViewModels;

/// <summary>
/// The library chooser: the registered libraries, a browsed folder or the demo.
/// </summary>
public sealed partial class LibraryLocationViewModel : ViewModelBase
{
    private readonly LocalLibraryStore store;
    private readonly string? openLibraryPath;
    private readonly string? lastUsedLibraryPath;
    private readonly Func<LocalLibraryStorage, CancellationToken, Task> clearThumbnailCache;
    private readonly Func<LocalLibraryStorage, CancellationToken, Task> removeLibrary;

    /// <summary>
    /// isChangingLibrary is false for the chooser at first start, where cancelling closes the app.
    /// </summary>
    public LibraryLocationViewModel(
        string folderPath,
        bool isChangingLibrary,
        LocalLibraryStore store,
        string? openLibraryPath,
        string? lastUsedLibraryPath,
        Func<LocalLibraryStorage, CancellationToken, Task> clearThumbnailCache,
        Func<LocalLibraryStorage, CancellationToken, Task> removeLibrary)
    {
        FolderPath = folderPath;
        this.store = store;
        this.openLibraryPath = openLibraryPath;
        this.lastUsedLibraryPath = lastUsedLibraryPath;
        this.clearThumbnailCache = clearThumbnailCache;
        this.removeLibrary = removeLibrary;
        Heading = isChangingLibrary ? "Bibliotheek wijzigen" : "Welkom bij Taltelin";
        // At first start there is no library to return to, so cancelling closes the app.
        CancelLabel = isChangingLibrary ? "Annuleren" : "Afsluiten";
    }

    public string Heading { get; }
    public string CancelLabel { get; }

    /// <summary>
    /// The folder to open; for the demo it is the library path to remember.
    /// </summary>
    public string FolderPath { get; private set; }
    public bool UseDemoLibrary { get; private set; }

    [ObservableProperty] private IReadOnlyList<LibraryEntryViewModel> libraries = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanOpen))]
    private LibraryEntryViewModel? selectedLibrary;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanOpen))]
    private bool isManagingLibrary;

    [ObservableProperty] private string message = "";

    /// <summary>
    /// Only a selected library opens from the list.
    /// </summary>
    public bool CanOpen => SelectedLibrary is not null && !IsManagingLibrary;

    partial void OnSelectedLibraryChanged(LibraryEntryViewModel? value)
    {
        // Clearing the selection keeps FolderPath, so the last chosen folder stays the target.
        if (value is not null)
            FolderPath = value.FolderPath;
    }

    public async Task LoadAsync(CancellationToken token)
    {
        try
        {
            var entries = await store.ListWithUsageAsync();
            // A cancel after reading leaves Libraries as it was. OperationCanceledException is not
            // in the catch below and reaches the caller.
            token.ThrowIfCancellationRequested();
            Libraries = entries.Select(entry => new LibraryEntryViewModel(
                entry.Storage,
                IsLibrary(openLibraryPath, entry.Storage),
                IsLibrary(lastUsedLibraryPath, entry.Storage),
                entry.IndexBytes,
                entry.ThumbnailBytes)).ToArray();
            // Null when no entry is the last used library, which leaves CanOpen false until one is
            // picked.
            SelectedLibrary = Libraries.FirstOrDefault(library => library.IsLastUsed);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException
            or UnauthorizedAccessException or SecurityException or ArgumentException)
        {
            Message = "De bibliotheken konden niet worden gelezen. " + ex.Message;
        }
    }

    /// <summary>
    /// A blank path matches nothing. The check compares library ids from
    /// LocalLibraryStore.Identify, not path text.
    /// </summary>
    private static bool IsLibrary(string? path, LocalLibraryStorage storage) =>
        !string.IsNullOrWhiteSpace(path) && LocalLibraryStore.Identify(path) == storage.Id;

    public void ChooseFolder(string path)
    {
        FolderPath = path;
        UseDemoLibrary = false;
    }

    /// <summary>
    /// FolderPath is kept, since for the demo it names the library path to remember.
    /// </summary>
    public void ChooseDemo() => UseDemoLibrary = true;

    public Task RemoveLibraryAsync(LibraryEntryViewModel library, CancellationToken token) =>
        ManageAsync(removeLibrary, library, library.Name + " is uit het overzicht verwijderd.", token);

    public Task ClearThumbnailCacheAsync(LibraryEntryViewModel library, CancellationToken token) =>
        ManageAsync(clearThumbnailCache, library, "De miniaturencache van " + library.Name + " is gewist.", token);

    private async Task ManageAsync(
        Func<LocalLibraryStorage, CancellationToken, Task> action,
        LibraryEntryViewModel library,
        string done,
        CancellationToken token)
    {
        // CanOpen is false while the action and the reload run.
        IsManagingLibrary = true;
        try
        {
            try
            {
                // A cancelled action throws past the catch below, which skips both the message and
                // the reload.
                await action(library.Storage, token);
                Message = done;
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException
                or UnauthorizedAccessException or SecurityException)
            {
                // A refusal or a partly completed removal is shown, and the list is reloaded either way.
                Message = ex.Message;
            }
            // The reload uses the same token. Its own read errors are caught inside LoadAsync and
            // shown in Message.
            await LoadAsync(token);
        }
        finally
        {
            IsManagingLibrary = false;
        }
    }
}
