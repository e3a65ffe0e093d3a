/*
 * Loads a photo library snapshot, either the built-in demo set or a scanned folder, into a list of
 * photo view models that the window sees through one filtered, custom-sorted collection view.
 * Album, period and favorites navigation, the text and flag filters, and the multi-selection all
 * narrow that view. Background work (EXIF backfill in batches, detail reads for a single selected
 * photo, and the 16:9 crop analysis) runs under cancellation tokens. It also checks
 * `libraryGeneration`, which `ApplySnapshot` increments, so results from an older snapshot are
 * dropped. Favorite and edit changes go to a metadata save queue, and display, export and startup
 * preferences go to the settings store one save at a time. The tick handler of a one-second
 * dispatcher timer polls source availability and refreshes after watcher events settle or a
 * periodic interval passes.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using System.Diagnostics;
using System.Security;
using Taltelin.App.Services;
using Taltelin.Core.Editing;
using Taltelin.Core.Models;
using Taltelin.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Taltelin.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Injected scanner, or a new `LibraryScanner` when none is passed; the constructor also uses
    /// it to build the default catalog.
    /// </summary>
    private readonly ILibraryScanner scanner;
    /// <summary>
    /// Null when the caller supplies a scanner but no catalog. In that case availability checks and
    /// automatic monitoring return early and never touch the source.
    /// </summary>
    private readonly LibraryCatalog? catalog;
    /// <summary>
    /// Re-entrancy guard for `CheckSourceAvailabilityAsync`. A second call while one is running
    /// returns the current online state instead of starting another check.
    /// </summary>
    private bool checkingAvailability;
    /// <summary>
    /// Set once by `StopSourceMonitoring` and never cleared. Async paths check it after their
    /// awaits so they stop changing state after teardown.
    /// </summary>
    private bool monitorStopped;
    /// <summary>
    /// Incremented by every `ApplySnapshot`. Background workers capture it at the start and discard
    /// their results if it has moved on, so work for a replaced library is never applied to the new
    /// one.
    /// </summary>
    private int libraryGeneration;
    /// <summary>
    /// Pixel sizes indexed by `ThumbnailSize` after clamping to 0–4; the default index 2 gives 168.
    /// </summary>
    private static readonly int[] thumbnailSizes = [96, 128, 168, 224, 296];
    /// <summary>
    /// Labels parallel to `thumbnailSizes`; both arrays must keep five entries because indexes are
    /// clamped to 0–4.
    /// </summary>
    private static readonly string[] thumbnailSizeLabels =
        ["Extra klein", "Klein", "Normaal", "Groot", "Extra groot"];
    /// <summary>
    /// How long opening a library must take before `ShowOpeningFeedbackAsync` makes the opening
    /// feedback visible.
    /// </summary>
    internal static readonly TimeSpan LibraryOpeningFeedbackDelay = TimeSpan.FromMilliseconds(300);
    /// <summary>
    /// A burst of watcher events leads to a refresh once no new event has arrived for this long.
    /// For example, events at 0 s and 1 s allow a refresh from 3 s onward.
    /// </summary>
    private static readonly TimeSpan ChangeQuietPeriod = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Caps how long continuous changes can postpone a refresh. Events every second starting at 0 s
    /// still allow a refresh at 30 s because `now - first` reaches this limit.
    /// </summary>
    private static readonly TimeSpan MaximumChangeDelay = TimeSpan.FromSeconds(30);
    /// <summary>
    /// A refresh is also due when this much time has passed since the last reset or completed
    /// synchronization, even without any watcher event.
    /// </summary>
    private static readonly TimeSpan SynchronizationInterval = TimeSpan.FromMinutes(45);
    /// <summary>
    /// Minimum gap after a completed synchronization before the next automatic refresh may start.
    /// </summary>
    private static readonly TimeSpan SynchronizationCooldown = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Delay before another watcher creation attempt. `CompleteLibrarySynchronization` also uses it
    /// as the back-off after a failed synchronization.
    /// </summary>
    private static readonly TimeSpan WatcherRetryInterval = TimeSpan.FromMinutes(1);
    private readonly IUserSettingsStore settingsStore;

    /// <summary>
    /// Queue that persists favorite and edit changes for the open library.
    /// `ConfigureMetadataSaving` swaps it and detaches the old one's event, and it is null for the
    /// demo library.
    /// </summary>
    private PhotoMetadataSaveQueue? metadataSaves;
    /// <summary>
    /// The save-error text this class last put into `LibraryMessage`, kept so
    /// `UpdateMetadataSaveMessage` clears only its own message and not one set by other code.
    /// </summary>
    private string? metadataSaveMessage;
    /// <summary>
    /// When non-null, `PhotoChanged` merges every favorite and edit change into this map by file
    /// path, and `ApplySnapshot` overlays those values onto the freshly built view models of a
    /// non-demo snapshot.
    /// </summary>
    private Dictionary<string, PhotoMetadata>? metadataDuringLoad;
    /// <summary>
    /// Cancellation for the current scan. `ShowOpeningFeedbackAsync` compares it by reference to
    /// tell whether its request is still the current one.
    /// </summary>
    private CancellationTokenSource? scanCancellation;
    private Album? selectedAlbum;
    private AlbumNode? selectedAlbumNode;
    /// <summary>
    /// Albums of the selected period, rebuilt by `Navigate` so `MatchesScope` can test period
    /// membership with one set lookup per photo.
    /// </summary>
    private HashSet<Album>? selectedPeriodAlbums;
    private PeriodNode? selectedPeriod;
    private int favoriteCount;
    /// <summary>
    /// Coalesces the refreshes that `PhotoChanged` queues, so many favorite or edit changes in one
    /// dispatcher turn cause a single `Refresh`.
    /// </summary>
    private bool filterRefreshPending;
    /// <summary>
    /// Stored once so the same delegate instance is attached to and detached from each photo's
    /// `PropertyChanged`.
    /// </summary>
    private readonly PropertyChangedEventHandler photoChangedHandler;
    /// <summary>
    /// Token source of the running photo tool; `CancelScan`, going offline and teardown cancel it.
    /// </summary>
    private CancellationTokenSource? photoToolCancellation;
    /// <summary>
    /// Lets only one crop analysis read photo files at a time, even if a previous analysis is still
    /// finishing after its caller stopped waiting.
    /// </summary>
    private readonly SemaphoreSlim photoToolGate = new(1, 1);

    public bool AlwaysChooseLibrary { get; private set; }
    public AppTheme Theme { get; private set; }
    public double SidebarWidth { get; private set; } = 228;
    public string? LastUsedLibraryPath { get; private set; }
    /// <summary>
    /// Errors of the current save queue, or an empty list when there is no queue.
    /// </summary>
    public IReadOnlyList<MetadataSaveError> MetadataSaveErrors =>
        metadataSaves?.Errors ?? [];

    public ICollectionView Photos { get; }

    /// <summary>
    /// Also the `CanExecute` of the generated refresh command, so every state it reads notifies
    /// that command when it changes.
    /// </summary>
    public bool CanRefreshLibrary => HasLibrary && !IsDemoLibrary && !IsWorking && !Viewer.IsEditing;
    internal IReadOnlyCollection<PhotoViewModel> SelectedPhotos => selectedPhotos;
    public bool CanUseSource => !IsOffline && !IsWorking && !Viewer.IsEditing;
    public string SourceActionHint => IsOffline
        ? "De bronlocatie is offline. Deze functie is niet beschikbaar."
        : "Foto's exporteren";
    public bool HasLibrary { get; private set; }
    public bool IsDemoLibrary { get; private set; }
    public bool HasLibraryMessage => LibraryMessage.Length > 0;
    public bool HasScanDetails => ScanDetails.Count > 0;
    public string? ScanLogWarning { get; private set; }
    public bool CanChangeLibrary => !IsWorking;
    public ViewerViewModel Viewer { get; }

    /// <summary>
    /// Backing list of `Photos`. `ApplySnapshot` refills it in place, because the collection view
    /// stays bound to this instance.
    /// </summary>
    private readonly List<PhotoViewModel> photos = [];
    /// <summary>
    /// Selected photos; `Refresh` and `UpdateSelectedPhotos` prune it to photos the filtered view
    /// still contains.
    /// </summary>
    private readonly HashSet<PhotoViewModel> selectedPhotos = [];
    private readonly DispatcherTimer sourceMonitor = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Cancels in-flight availability checks on teardown and is disposed right after, so it cannot
    /// be used again once monitoring stops.
    /// </summary>
    private readonly CancellationTokenSource monitorCancellation = new();
    /// <summary>
    /// Serializes `SaveSettingsAsync` so overlapping saves from preference changes write one at a
    /// time.
    /// </summary>
    private readonly SemaphoreSlim settingsGate = new(1, 1);
    private ThumbnailImageLoader thumbnails = new();
    /// <summary>
    /// Favorite and edit state, keyed by file path (case ignored), for demo photos and photos
    /// without a fully qualified path. These never go through the save queue, so their changes are
    /// kept here across snapshot replacements within the session.
    /// </summary>
    private readonly Dictionary<string, (bool IsFavorite, PhotoEditSettings Edits)> sessionEdits =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Dispatcher of the constructing thread. Save-queue events and coalesced filter refreshes are
    /// marshalled through it, and crop analysis reads `pack:` sources on it.
    /// </summary>
    private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
    /// <summary>
    /// Maps each album of the current snapshot to its sidebar node; rebuilt in `ApplySnapshot`.
    /// </summary>
    private Dictionary<Album, AlbumNode> albumNodes = [];

    public IReadOnlyList<PeriodNode> Periods { get; private set; } = [];

    [ObservableProperty]
    public partial string SearchText { get; set; } = "";

    [ObservableProperty]
    public partial bool FavoritesOnly { get; set; }

    [ObservableProperty]
    public partial bool EditedOnly { get; set; }

    [ObservableProperty]
    public partial bool LocationOnly { get; set; }

    [ObservableProperty]
    public partial bool IsLibrarySelected { get; set; } = true;

    [ObservableProperty]
    public partial bool IsFavoritesSelected { get; set; }

    [ObservableProperty]
    public partial string Heading { get; set; } = "Alle foto's";

    [ObservableProperty]
    public partial PhotoViewModel? SelectedPhoto { get; set; }

    [ObservableProperty]
    public partial bool IsViewerOpen { get; set; }

    [ObservableProperty]
    public partial bool IsScanning { get; set; }

    [ObservableProperty]
    public partial bool IsRefreshing { get; set; }

    [ObservableProperty]
    public partial bool IsApplyingRefresh { get; set; }

    [ObservableProperty]
    public partial bool IsOffline { get; set; }

    [ObservableProperty]
    public partial bool IsRunningPhotoTool { get; set; }

    [ObservableProperty]
    public partial string ScanMessage { get; set; } = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLibraryMessage))]
    public partial string LibraryMessage { get; set; } = "";

    [ObservableProperty]
    public partial string LibraryPath { get; set; } = "";
    /// <summary>
    /// Skipped-item details reported by the last scan; replaced by `UpdateScanDetails` on every
    /// snapshot.
    /// </summary>
    public IReadOnlyList<LibraryScanIssue> ScanDetails { get; private set; } = [];
    public ExportViewModel ExportOptions { get; } = new();
    /// <summary>
    /// Most recent settings save started by a preference change; `FlushDisplayPreferencesAsync`
    /// returns it so callers can wait for the write.
    /// </summary>
    private Task<bool> displayPreferencesSave = Task.FromResult(true);
    /// <summary>
    /// Upper bound on EXIF reads that run in parallel within one batch.
    /// </summary>
    internal const int ExifReaderLimit = 4;
    private const string OfflineMessage = "De bronlocatie is offline. De lokale index blijft zichtbaar; wijzigen, de fotoviewer en exporteren zijn niet beschikbaar.";
    /// <summary>
    /// Number of pending photos read per batch. For example, 300 pending photos are read as 128,
    /// 128 and 44.
    /// </summary>
    private const int ExifBatchSize = 128;

    [ObservableProperty]
    public partial bool IsReadingExif { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ExifProgressLabel))]
    public partial int ExifCompleted { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ExifProgressLabel))]
    public partial int ExifTotal { get; set; }
    private readonly SemaphoreSlim exifGate = new(1, 1);
    private readonly Func<string, CancellationToken, PhotoExif?> exifReader;
    private CancellationTokenSource? exifCancellation;
    private string? exifDatabase;
    /// <summary>
    /// Task of the current EXIF backfill; export awaits it after cancelling so no reads overlap the
    /// export.
    /// </summary>
    internal Task ExifWork { get; private set; } = Task.CompletedTask;
    /// <summary>
    /// Latest EXIF index write, so that write can be awaited on its own.
    /// </summary>
    private Task exifIndexWrite = Task.CompletedTask;

    [ObservableProperty]
    public partial bool IsExporting { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WindowTitle))]
    public partial string OpeningLibraryPath { get; set; } = "";

    [ObservableProperty]
    public partial bool IsOpeningFeedbackVisible { get; set; }

    internal Task OpeningFeedbackWork { get; private set; } = Task.CompletedTask;
    /// <summary>
    /// True only while a library is being opened, not while an open library is being refreshed.
    /// </summary>
    public bool IsOpeningLibrary => IsScanning && !IsRefreshing;
    public string WindowTitle => IsOpeningLibrary
        ? $"Taltelin · Bibliotheek openen — {OpeningLibraryPath}"
        : "Taltelin";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSortingByDate), nameof(IsSortingByFileName))]
    public partial PhotoSortField SortField { get; set; } = PhotoSortField.Date;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSortAscending), nameof(IsSortDescending))]
    public partial PhotoSortDirection SortDirection { get; set; } = PhotoSortDirection.Descending;
    /// <summary>
    /// Album order used when photos are grouped under album headers. `ApplySort` copies
    /// `SortDirection` into it only for date sorting, so a file-name sort keeps the last date
    /// direction for albums.
    /// </summary>
    private PhotoSortDirection albumSortDirection = PhotoSortDirection.Descending;

    private int editedCount;
    private int locationCount;
    private int albumCountsVersion;
    public bool IsSortingByDate => SortField == PhotoSortField.Date;
    public bool IsSortingByFileName => SortField == PhotoSortField.FileName;
    public bool IsSortAscending => SortDirection == PhotoSortDirection.Ascending;
    public bool IsSortDescending => SortDirection == PhotoSortDirection.Descending;
    public IReadOnlyDictionary<Album, AlbumNode> AlbumSummaries => albumNodes;
    public int AlbumCountsVersion => albumCountsVersion;
    /// <summary>
    /// Counts fall back from the selected album to the selected period to the whole library,
    /// matching the scope shown in the grid.
    /// </summary>
    public string ScopeSummary => PhotoCountText.Summary(
        selectedAlbumNode?.TotalCount ?? selectedPeriod?.TotalCount ?? TotalCount,
        selectedAlbumNode?.FavoriteCount ?? selectedPeriod?.FavoriteCount ?? FavoriteCount,
        true);
    public string FavoritesFilterHint =>
        $"Favorieten ({PhotoCountText.Number(selectedAlbumNode?.FavoriteCount ?? selectedPeriod?.FavoriteCount ?? FavoriteCount)})";
    public string EditedFilterHint =>
        $"Bewerkt ({PhotoCountText.Number(selectedAlbumNode?.EditedCount ?? selectedPeriod?.EditedCount ?? editedCount)})";
    public string LocationFilterHint =>
        $"Met locatie ({PhotoCountText.Number(selectedAlbumNode?.LocationCount ?? selectedPeriod?.LocationCount ?? locationCount)})";
    public string SelectedCountLabel => SelectedPhotoCount <= 0
        ? ""
        : $"{PhotoCountText.Number(SelectedPhotoCount)} geselecteerd";
    /// <summary>
    /// Non-null only when exactly one photo is selected; detail reading works on this photo alone.
    /// </summary>
    public PhotoViewModel? SingleSelectedPhoto =>
        selectedPhotos.Count == 1 ? SelectedPhoto : null;

    /// <summary>
    /// Photo queued for the detail worker; a later request overwrites it and
    /// `CancelSelectedDetails` clears it.
    /// </summary>
    private PhotoViewModel? requestedSelectedPhoto;
    /// <summary>
    /// Photo the detail worker is reading now, used to skip a request for the same photo while its
    /// read is still live.
    /// </summary>
    private PhotoViewModel? readingSelectedPhoto;
    private CancellationTokenSource? selectedDetailsCancellation;
    /// <summary>
    /// True while the `ReadSelectedDetailsAsync` loop runs, so new requests only replace the queued
    /// photo instead of starting a second loop.
    /// </summary>
    private bool selectedDetailsWorkerRunning;
    internal Task SelectedDetailsWork { get; private set; } = Task.CompletedTask;
    /// <summary>
    /// Detail reader, injectable for tests; crop analysis also uses it to read pixel sizes and file
    /// stamps.
    /// </summary>
    private readonly Func<Photo, CancellationToken, Task<PhotoInformation?>> readSelectedInformation;

    /// <summary>
    /// Raises change notifications for the summary and the three filter hints, whose counts all
    /// depend on the current scope.
    /// </summary>
    private void NotifyScopeCounts()
    {
        OnPropertyChanged(nameof(ScopeSummary));
        OnPropertyChanged(nameof(FavoritesFilterHint));
        OnPropertyChanged(nameof(EditedFilterHint));
        OnPropertyChanged(nameof(LocationFilterHint));
    }

    /// <summary>
    /// Handles `CountsChanged` from period nodes by adding the deltas to the library totals. For
    /// example, starring one photo passes (1, 0, 0): `favoriteCount` grows by one and
    /// `AlbumCountsVersion` is bumped so album badges redraw. A change to edited or located counts
    /// alone only refreshes the hints.
    /// </summary>
    private void OnScopeCountsChanged(int favorites, int edited, int located)
    {
        favoriteCount += favorites;
        editedCount += edited;
        locationCount += located;
        if (favorites != 0)
        {
            OnPropertyChanged(nameof(FavoriteCount));
            albumCountsVersion++;
            OnPropertyChanged(nameof(AlbumCountsVersion));
        }
        NotifyScopeCounts();
    }

    /// <summary>
    /// Clears the queued photo and cancels the current read; the worker loop then ends after its
    /// current iteration.
    /// </summary>
    private void CancelSelectedDetails()
    {
        requestedSelectedPhoto = null;
        selectedDetailsCancellation?.Cancel();
    }

    /// <summary>
    /// Asks for details of the single selected photo. It returns early if that photo is already
    /// being read, and otherwise cancels older work. It does nothing for photos that already have
    /// details, or when the source is offline or monitoring has stopped.
    /// </summary>
    private void RequestSelectedDetails()
    {
        var photo = SingleSelectedPhoto;
        if (ReferenceEquals(photo, readingSelectedPhoto) &&
            selectedDetailsCancellation?.IsCancellationRequested == false)
            return;

        CancelSelectedDetails();
        if (photo is null || photo.HasReadDetails || IsOffline || monitorStopped)
            return;

        requestedSelectedPhoto = photo;
        // A running worker picks up `requestedSelectedPhoto` on its next loop pass, so only one
        // read runs at a time.
        if (selectedDetailsWorkerRunning)
            return;

        selectedDetailsWorkerRunning = true;
        SelectedDetailsWork = ReadSelectedDetailsAsync();
    }

    /// <summary>
    /// Worker loop that reads one queued photo per pass until nothing is queued. Each pass gets its
    /// own token source, and results are dropped when that pass was cancelled or the library
    /// changed.
    /// </summary>
    private async Task ReadSelectedDetailsAsync()
    {
        try
        {
            while (requestedSelectedPhoto is { } photo)
            {
                requestedSelectedPhoto = null;
                readingSelectedPhoto = photo;
                var cancellation = new CancellationTokenSource();
                try
                {
                    selectedDetailsCancellation = cancellation;
                    // Captured before the await, so a snapshot that replaces the library during
                    // the read makes the result stale.
                    var generation = libraryGeneration;
                    try
                    {
                        var information = await readSelectedInformation(photo.Model, cancellation.Token);
                        if (cancellation.IsCancellationRequested || generation != libraryGeneration ||
                            information is null)
                            continue;
                        photo.ApplyDetails(information);

                        // Dimensions are written to the index only if the file still has the size
                        // and modification time recorded in the model; a null model value counts
                        // as a match.
                        var currentSourcesMatch =
                            (photo.Model.FileSize is null || information.FileSize == photo.Model.FileSize)
                            && (photo.Model.LastWriteTimeUtc is null ||
                                information.LastModified?.ToUniversalTime() == photo.Model.LastWriteTimeUtc);
                        // Requires an EXIF database, which `CancelExifUpgrade` clears on snapshot
                        // changes, and positive width and height.
                        if (currentSourcesMatch &&
                            exifDatabase is not null &&
                            information.PixelWidth is > 0 &&
                            information.PixelHeight is > 0)
                        {
                            await new LibraryIndex().UpdatePhotoDimensionsAsync(
                                exifDatabase,
                                photo.Model,
                                information.PixelWidth.Value,
                                information.PixelHeight.Value);
                        }
                    }
                    catch (Exception error)
                    {
                        Trace.TraceWarning($"Fotodetails niet gelezen: {photo.Model.FilePath}\n{error}");
                    }
                }
                finally
                {
                    readingSelectedPhoto = null;
                    selectedDetailsCancellation = null;
                    cancellation.Dispose();
                }
            }
        }
        finally
        {
            // Cleared even when the loop exits by exception, so a later request can start a new
            // worker.
            selectedDetailsWorkerRunning = false;
        }
    }

    /// <summary>
    /// Watcher for the library folder. Its events arrive on other threads, so it and the fields
    /// below are read and written under `synchronizationLock`.
    /// </summary>
    private FileSystemWatcher? libraryWatcher;
    /// <summary>
    /// Root folder that watcher events and synchronization requests must match (case ignored); null
    /// when no folder library is being monitored.
    /// </summary>
    private string? synchronizedRoot;
    private readonly object synchronizationLock = new();
    /// <summary>
    /// Incremented whenever the watcher is reset or disposed, so a watcher created for an older
    /// generation can be recognised as stale.
    /// </summary>
    private int watcherGeneration;
    private bool watcherFaulted;
    /// <summary>
    /// Set when the watcher is dropped while a root is still monitored, meaning file events may
    /// have been missed in that gap.
    /// </summary>
    private bool watcherHadGap;
    internal Task LibraryWatcherWork { get; private set; } = Task.CompletedTask;
    private bool processingMonitoring;
    private DateTimeOffset? firstLibraryChange;
    private DateTimeOffset? lastLibraryChange;
    /// <summary>
    /// Earliest time the next automatic refresh may start, whatever triggers it.
    /// </summary>
    private DateTimeOffset nextAutomaticRefresh;
    /// <summary>
    /// Time at which a refresh becomes due without any watcher event.
    /// </summary>
    private DateTimeOffset nextPeriodicRefresh;
    private DateTimeOffset nextAvailabilityCheck;
    private DateTimeOffset nextWatcherAttempt;

    /// <summary>
    /// Every dependency is optional; the defaults are the real scanner, catalog, settings store and
    /// photo readers. The collection view gets its filter and sort before the demo library (the
    /// default) is applied, so the first snapshot is shown already filtered and ordered.
    /// </summary>
    public MainViewModel(
        bool useDemoLibrary = true,
        ILibraryScanner? scanner = null,
        IUserSettingsStore? settingsStore = null,
        LibraryCatalog? catalog = null,
        Func<string, CancellationToken, PhotoExif?>? readExif = null,
        Func<Photo, CancellationToken, Task<PhotoInformation?>>? readSelectedInformation = null)
    {
        exifReader = readExif ?? PhotoInformationReader.ReadExif;
        this.readSelectedInformation = readSelectedInformation ?? new PhotoInformationReader().ReadAsync;
        this.scanner = scanner ?? new LibraryScanner();
        // A catalog is built only when the scanner is also the default one. Passing a scanner
        // without a catalog leaves `catalog` null and turns off availability monitoring.
        this.catalog = catalog ?? (scanner is null ? new LibraryCatalog(scanner: this.scanner) : null);
        this.settingsStore = settingsStore ?? new UserSettingsStore();
        photoChangedHandler = PhotoChanged;
        Viewer = new ViewerViewModel(new ViewerImageLoader(), () => IsViewerOpen = false);
        // Entering or leaving edit mode in the viewer changes what refresh, the source and the
        // selection tools may do, so their states are re-announced here.
        Viewer.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ViewerViewModel.IsEditing))
            {
                RefreshLibraryCommand.NotifyCanExecuteChanged();
                OnPropertyChanged(nameof(CanUseSelectedPhotoTools));
                OnPropertyChanged(nameof(CanUseSource));
            }
        };
        // The default view of `photos`; `VisibleCount` and `ApplySort` cast it to
        // `ListCollectionView`.
        Photos = CollectionViewSource.GetDefaultView(photos);
        Photos.Filter = Matches;
        ApplySort();

        if (useDemoLibrary)
            ApplyDemoLibrary();

        // Each timer tick runs one monitoring pass; `ProcessLibraryMonitoringAsync` itself drops
        // ticks that arrive while a pass is running.
        sourceMonitor.Tick += async (_, _) => await ProcessLibraryMonitoringAsync(DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Loads settings and applies them without opening a library. A null result from the store
    /// still resets every preference to its default.
    /// </summary>
    public UserSettings? ReadSettings()
    {
        var settings = settingsStore.Load();
        RestoreDisplayPreferences(settings);
        RestoreExportPreferences(settings);
        SidebarWidth = NormalizeSidebarWidth(settings?.SidebarWidth ?? 228);
        AlwaysChooseLibrary = settings?.AlwaysChooseLibrary ?? false;
        // An unknown stored theme value falls back to following the system theme.
        Theme = settings?.Theme is { } theme && Enum.IsDefined(theme)
            ? theme
            : AppTheme.System;
        // The last path is remembered only for real libraries; a saved demo session yields null.
        LastUsedLibraryPath = settings is { UseDemoLibrary: false }
            ? settings.LastUsedLibraryPath
            : null;
        return settings;
    }

    /// <summary>
    /// Clamps to 180–400 and maps NaN or infinity to 228. For example, 500 becomes 400 and 120
    /// becomes 180.
    /// </summary>
    internal static double NormalizeSidebarWidth(double width)
    {
        return double.IsFinite(width) ? Math.Clamp(width, 180, 400) : 228;
    }

    public Task SaveSidebarWidthAsync(double width)
    {
        SidebarWidth = NormalizeSidebarWidth(width);
        return SaveSettingsAsync();
    }

    public Task<bool> OpenLibraryAsync(string path, bool checkForChanges = false) =>
        OpenLibraryCoreAsync(path, refresh: false, checkForChanges);

    /// <summary>
    /// Restores preferences, then reopens the last library unless the user chose to pick one at
    /// every start. Returns false when nothing was opened automatically, so the caller can show a
    /// library picker.
    /// </summary>
    public async Task<bool> TryOpenLastLibraryAsync(UserSettings? settings)
    {
        Theme = settings?.Theme is { } theme && Enum.IsDefined(theme)
            ? theme
            : AppTheme.System;
        RestoreDisplayPreferences(settings);
        RestoreExportPreferences(settings);
        AlwaysChooseLibrary = settings?.AlwaysChooseLibrary ?? false;
        LastUsedLibraryPath = settings is { UseDemoLibrary: false }
            ? settings.LastUsedLibraryPath
            : null;
        // Fills in the path before the early returns so a picker shown afterwards starts at the
        // last location.
        if (!string.IsNullOrWhiteSpace(settings?.LastUsedLibraryPath))
            LibraryPath = settings.LastUsedLibraryPath;

        if (settings is null || settings.AlwaysChooseLibrary ||
            string.IsNullOrWhiteSpace(settings.LastUsedLibraryPath))
            return false;
        // A saved demo session reopens the demo and keeps the stored path as `LibraryPath`.
        if (settings.UseDemoLibrary)
        {
            await OpenDemoLibraryAsync(settings.LastUsedLibraryPath);
            return true;
        }

        // On startup the reopened library is also checked for changes on disk.
        return await OpenLibraryAsync(settings.LastUsedLibraryPath, checkForChanges: true);
    }

    /// <summary>
    /// Saves only when the value actually changes; the started save becomes the pending one that
    /// `FlushDisplayPreferencesAsync` awaits.
    /// </summary>
    public Task<bool> SaveStartupPreferenceAsync(bool alwaysChoose)
    {
        if (AlwaysChooseLibrary == alwaysChoose)
            return Task.FromResult(true);
        AlwaysChooseLibrary = alwaysChoose;
        return displayPreferencesSave = SaveSettingsAsync();
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(IsMosaicView), nameof(IsGridView), nameof(IsRiverView), nameof(IsOriginalGridView))]
    public partial PhotoViewMode ViewMode { get; set; } = PhotoViewMode.Mosaic;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ThumbnailTargetSize), nameof(ThumbnailSizeLabel))]
    public partial int ThumbnailSize { get; set; } = 2;

    public bool IsMosaicView => ViewMode == PhotoViewMode.Mosaic;
    public bool IsGridView => ViewMode == PhotoViewMode.Grid;
    public bool IsRiverView => ViewMode == PhotoViewMode.River;
    public bool IsOriginalGridView => ViewMode == PhotoViewMode.OriginalGrid;
    public double ThumbnailTargetSize => thumbnailSizes[Math.Clamp(ThumbnailSize, 0, 4)];
    public string ThumbnailSizeLabel => thumbnailSizeLabels[Math.Clamp(ThumbnailSize, 0, 4)];

    [RelayCommand]
    private void SetViewMode(PhotoViewMode mode)
    {
        if (Enum.IsDefined(mode))
            ViewMode = mode;
    }

    [RelayCommand]
    private void SetSortField(PhotoSortField field)
    {
        if (Enum.IsDefined(field))
            SortField = field;
    }

    [RelayCommand]
    private void SetSortDirection(PhotoSortDirection direction)
    {
        if (Enum.IsDefined(direction))
            SortDirection = direction;
    }

    /// <summary>
    /// Skipped while `RestoreDisplayPreferences` assigns the properties, so loading settings does
    /// not write them straight back.
    /// </summary>
    private void SaveDisplayPreferences()
    {
        if (restoringDisplayPreferences)
            return;
        displayPreferencesSave = SaveSettingsAsync();
    }
    public Task FlushDisplayPreferencesAsync() => displayPreferencesSave;

    private bool restoringDisplayPreferences;

    /// <summary>
    /// Assigns each display preference, with invalid or missing values falling back to the defaults
    /// (mosaic, size 2, date, descending). `albumSortDirection` has no change handler, so
    /// `ApplySort` is called at the end to make sure the restored order is applied.
    /// </summary>
    private void RestoreDisplayPreferences(UserSettings? settings)
    {
        restoringDisplayPreferences = true;
        try
        {
            ViewMode = settings is not null && Enum.IsDefined(settings.ViewMode)
                ? settings.ViewMode
                : PhotoViewMode.Mosaic;
            // Only indexes 0–4 are accepted; anything else returns to the middle size.
            ThumbnailSize = settings is { ThumbnailSize: >= 0 and <= 4 } ? settings.ThumbnailSize : 2;
            SortField = settings is not null && Enum.IsDefined(settings.SortField)
                ? settings.SortField
                : PhotoSortField.Date;
            SortDirection = settings is not null && Enum.IsDefined(settings.SortDirection)
                ? settings.SortDirection
                : PhotoSortDirection.Descending;
            albumSortDirection = settings is not null && Enum.IsDefined(settings.AlbumSortDirection)
                ? settings.AlbumSortDirection
                : PhotoSortDirection.Descending;
            ApplySort();
        }
        finally
        {
            restoringDisplayPreferences = false;
        }
    }

    /// <summary>
    /// Copies export settings into the export options. Any stored format other than `"PNG"` becomes
    /// JPEG, and quality is clamped to 1–100, so a stored 0 becomes 1.
    /// </summary>
    private void RestoreExportPreferences(UserSettings? settings)
    {
        ExportOptions.DestinationFolder = settings?.ExportFolder ?? "";
        ExportOptions.FileFormat = settings?.ExportFormat == "PNG" ? "PNG" : "JPEG";
        ExportOptions.JpegQuality = Math.Clamp(settings?.ExportJpegQuality ?? 100, 1, 100);
        ExportOptions.ResizePhotos = settings?.ExportResize ?? false;
        ExportOptions.MaximumLongEdge = settings?.ExportMaximumLongEdge ?? 2048;
    }

    /// <summary>
    /// Refuses to run while offline or while other library work or editing is active. Otherwise it
    /// cancels and awaits EXIF backfill, flushes pending metadata, saves settings and then exports.
    /// The backfill is resumed whatever the outcome.
    /// </summary>
    internal async Task<ExportResult> ExportPhotosAsync(
        Photo[] selection,
        ExportSettings settings,
        IProgress<ExportProgress> progress,
        CancellationToken token)
    {
        if (IsOffline)
            throw new InvalidOperationException("De bronlocatie is offline. Exporteren is niet beschikbaar.");
        if (IsWorking || Viewer.IsEditing)
            throw new InvalidOperationException(
                "De bibliotheek is bezig. Probeer de export opnieuw zodra de bewerking klaar is.");

        IsExporting = true;
        exifCancellation?.Cancel();
        try
        {
            await ExifWork;
            // Pending favorites and edits must be on disk before exporting. When the flush fails,
            // the export stops with an error instead of using outdated metadata.
            if (!await FlushMetadataChangesAsync(token))
                throw new InvalidOperationException(
                    "Openstaande fotobewerkingen konden niet worden opgeslagen. Herstel de verbinding en probeer opnieuw.");
            await SaveSettingsAsync();
            return await new PhotoExporter().ExportAsync(selection, settings, progress, token);
        }
        finally
        {
            IsExporting = false;
            // Resumes backfill for photos still missing EXIF; `ResumeExifUpgrade` does nothing
            // when the library has since gone offline or been replaced.
            ResumeExifUpgrade();
        }
    }

    /// <summary>
    /// Shows the opening feedback only if, after the delay, the same scan request is still current,
    /// still opening a library and not cancelled.
    /// </summary>
    private async Task ShowOpeningFeedbackAsync(CancellationTokenSource request)
    {
        await Task.Delay(LibraryOpeningFeedbackDelay);
        if (ReferenceEquals(scanCancellation, request) && IsOpeningLibrary && !request.IsCancellationRequested)
            IsOpeningFeedbackVisible = true;
    }

    public string ExifProgressLabel =>
        "EXIF: " + PhotoCountText.Number(ExifCompleted) + " / " + PhotoCountText.Number(ExifTotal);

    /// <summary>
    /// Also clears the database path, so `ResumeExifUpgrade` does nothing until `StartExifUpgrade`
    /// supplies a path for the next snapshot.
    /// </summary>
    private void CancelExifUpgrade()
    {
        exifCancellation?.Cancel();
        exifDatabase = null;
        IsReadingExif = false;
    }

    private void StartExifUpgrade(string databasePath)
    {
        exifDatabase = databasePath;
        ResumeExifUpgrade();
    }

    /// <summary>
    /// Starts a backfill over photos still missing their capture date or GPS data, unless one is
    /// already running or the source is unavailable. Progress counts the whole library: with 1,000
    /// photos of which 250 are pending, it starts at 750 of 1,000.
    /// </summary>
    private void ResumeExifUpgrade()
    {
        if (IsOffline || IsDemoLibrary || exifDatabase is null ||
            (exifCancellation is { IsCancellationRequested: false }) || monitorStopped)
            return;

        var pending = photos
            .Where(photo => !photo.CaptureDateRead || !photo.GpsRead)
            .ToArray();
        ExifTotal = photos.Count;
        ExifCompleted = ExifTotal - pending.Length;
        if (pending.Length == 0)
            return;

        IsReadingExif = true;
        exifCancellation = new CancellationTokenSource();
        ExifWork = UpgradeExifAsync(pending, exifDatabase, libraryGeneration, exifCancellation);
    }

    /// <summary>
    /// Reapplies sort and filter only when the EXIF results can change what is shown: a changed
    /// date while sorting by date, or a visibility change while the location filter is on. The
    /// selection and primary photo are restored afterwards.
    /// </summary>
    private void RefreshExifView(bool sortChanged, bool locationChanged)
    {
        var resort = sortChanged && IsSortingByDate;
        if (!resort && !(locationChanged && LocationOnly))
            return;

        var selected = selectedPhotos.ToArray();
        var primary = SelectedPhoto;
        // `IsApplyingRefresh` keeps `Refresh` from reconciling the viewer in the middle; that is
        // done once below.
        IsApplyingRefresh = true;
        try
        {
            Refresh(resort);
            UpdateSelectedPhotos(selected);
            if (primary is not null && selectedPhotos.Contains(primary))
                SelectedPhoto = primary;
        }
        finally
        {
            IsApplyingRefresh = false;
        }
        if (IsViewerOpen)
            Viewer.ReconcileAsync(Photos.Cast<PhotoViewModel>());
    }

    /// <summary>
    /// Reads EXIF for the pending photos one batch at a time. Each batch is written to the library
    /// index before the view models change, and the view is re-sorted at most every five seconds
    /// plus once at the end. Cancellation or a new library generation ends the run without applying
    /// further results.
    /// </summary>
    private async Task UpgradeExifAsync(
        PhotoViewModel[] pending, string databasePath, int generation, CancellationTokenSource cancellation)
    {
        var token = cancellation.Token;
        var sortChanged = false;
        var locationChanged = false;
        var nextSort = Environment.TickCount64 + 5_000;
        try
        {
            for (var start = 0; start < pending.Length && !token.IsCancellationRequested; start += ExifBatchSize)
            {
                // `exifGate` lets one batch read at a time. If the wait is cancelled, the backfill
                // stops.
                if (!await ImageLoadWait.TryEnterAsync(exifGate, token))
                    return;

                List<(PhotoViewModel Photo, Photo Snapshot)> batch;
                try
                {
                    // Snapshots are taken on the calling thread before the background read, so the
                    // readers never touch the view models.
                    var requests = pending.Skip(start).Take(ExifBatchSize)
                        .Select(photo => (Photo: photo, Snapshot: photo.Snapshot))
                        .ToArray();
                    batch = await Task.Run(async () =>
                    {
                        var updates = new ConcurrentBag<(PhotoViewModel, Photo)>();
                        await Parallel.ForEachAsync(requests,
                            new ParallelOptions { MaxDegreeOfParallelism = ExifReaderLimit },
                            (request, _) =>
                            {
                                if (token.IsCancellationRequested)
                                    return ValueTask.CompletedTask;

                                var snapshot = request.Snapshot;
                                try
                                {
                                    var exif = exifReader(snapshot.SourceUri, token);
                                    // A capture date already read is kept; only missing dates come
                                    // from the EXIF data. Location is cleared when the EXIF data
                                    // has none.
                                    if (!token.IsCancellationRequested && exif is not null)
                                        updates.Add((
                                            request.Photo,
                                            snapshot with
                                            {
                                                CapturedAt = snapshot.CaptureDateRead
                                                    ? snapshot.CapturedAt
                                                    : exif.CapturedAt,
                                                CaptureDateRead = true,
                                                GpsRead = true,
                                                PixelWidth = exif.PixelWidth,
                                                PixelHeight = exif.PixelHeight,
                                                Latitude = exif.HasLocation ? exif.Latitude : null,
                                                Longitude = exif.HasLocation ? exif.Longitude : null
                                            }));
                                }
                                catch (OperationCanceledException) when (token.IsCancellationRequested) { }
                                catch (Exception error) when (ImageDecoder.IsExpectedFailure(error))
                                {
                                    Trace.TraceWarning($"EXIF niet gelezen: {snapshot.FilePath}\n{error}");
                                    // Expected decode failures other than I/O and access errors
                                    // mark the photo as read, with no date or location, so it is
                                    // not tried again. I/O and access failures leave it pending
                                    // for a later run.
                                    if (!token.IsCancellationRequested && error is not (IOException or
                                        UnauthorizedAccessException or SecurityException))
                                        updates.Add((request.Photo, snapshot with
                                        {
                                            CapturedAt = snapshot.CaptureDateRead
                                                ? snapshot.CapturedAt
                                                : null,
                                            CaptureDateRead = true,
                                            GpsRead = true,
                                            Latitude = null,
                                            Longitude = null
                                        }));
                                }
                                return ValueTask.CompletedTask;
                            }).ConfigureAwait(false);
                        return updates.ToList();
                    });
                }
                finally
                {
                    exifGate.Release();
                }

                // Checked after the gate is released so a cancelled run still frees it for the
                // next backfill.
                if (token.IsCancellationRequested || generation != libraryGeneration)
                    return;
                if (batch.Count > 0)
                {
                    exifIndexWrite = new LibraryIndex().UpdateExifAsync(databasePath, [.. batch.Select(item => item.Snapshot)]);
                    await exifIndexWrite;
                    if (token.IsCancellationRequested || generation != libraryGeneration)
                        return;
                    foreach (var item in batch)
                    {
                        var photo = item.Photo;
                        // `wasVisible` and `nowVisible` record whether the new EXIF data moved the
                        // photo in or out of the filtered view; only visible photos with a changed
                        // sort date count as a sort change.
                        var previousSortDate = photo.SortDate;
                        var wasVisible = Matches(photo);
                        photo.ApplyExif(item.Snapshot);
                        var nowVisible = Matches(photo);
                        sortChanged |= nowVisible && photo.SortDate != previousSortDate;
                        locationChanged |= wasVisible != nowVisible;
                    }

                    ExifCompleted += batch.Count;
                    // Throttles view updates: results pile up in the two flags until five seconds
                    // have passed since the start or the last update.
                    if (Environment.TickCount64 >= nextSort)
                    {
                        RefreshExifView(sortChanged, locationChanged);
                        sortChanged = locationChanged = false;
                        nextSort = Environment.TickCount64 + 5_000;
                    }
                }
            }
            // Final update for changes gathered since the last throttled refresh.
            if (!token.IsCancellationRequested && generation == libraryGeneration)
                RefreshExifView(sortChanged, locationChanged);
        }
        catch (Exception error)
        {
            Trace.TraceWarning($"EXIF niet aangevuld: {databasePath}\n{error}");
            if (!token.IsCancellationRequested && generation == libraryGeneration &&
                LibraryMessage.Length == 0)
                LibraryMessage = "Niet alle EXIF-gegevens konden worden aangevuld. Bij de volgende start wordt dit opnieuw geprobeerd.";
        }
        finally
        {
            // Only the run that still owns `exifCancellation` clears it and the busy flag; a newer
            // run may already have replaced them.
            if (ReferenceEquals(exifCancellation, cancellation))
            {
                exifCancellation = null;
                IsReadingExif = false;
            }
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Applies the theme to the application resources right away, then saves it as the pending
    /// preference save.
    /// </summary>
    public Task<bool> SaveThemePreferenceAsync(AppTheme theme)
    {
        Theme = theme;
        if (Application.Current?.TryFindResource("ApplicationTheme") is ApplicationTheme applicationTheme)
            applicationTheme.Apply(theme);
        return displayPreferencesSave = SaveSettingsAsync();
    }

    /// <summary>
    /// Refuses to clear the cache of the library that is currently open, comparing library ids
    /// derived from the paths.
    /// </summary>
    public Task ClearThumbnailCacheAsync(
        LocalLibraryStore store,
        LocalLibraryStorage library,
        CancellationToken token = default)
    {
        if (HasLibrary && !IsDemoLibrary &&
            LocalLibraryStore.Identify(LibraryPath) == library.Id)
            throw new InvalidDataException(
                "Open eerst een andere bibliotheek om deze miniaturencache te wissen.");
        return store.ClearThumbnailCacheAsync(library, token);
    }

    /// <summary>
    /// Removes a library from the local store unless it is the open one. If no library is open and
    /// the removed one was the startup library, the startup path is cleared and saved so it is not
    /// reopened.
    /// </summary>
    public async Task RemoveLibraryAsync(
        LocalLibraryStore store,
        LocalLibraryStorage library,
        CancellationToken token = default)
    {
        if (HasLibrary && !IsDemoLibrary &&
            LocalLibraryStore.Identify(LibraryPath) == library.Id)
            throw new InvalidDataException(
                "Open eerst een andere bibliotheek om deze bibliotheek uit het overzicht te verwijderen.");

        await store.RemoveAsync(library, token);
        if (!HasLibrary && !string.IsNullOrWhiteSpace(LastUsedLibraryPath) &&
            LocalLibraryStore.Identify(LastUsedLibraryPath) == library.Id)
        {
            LastUsedLibraryPath = null;
            LibraryPath = "";
            // Removal has already succeeded at this point, so a failed settings save is reported
            // as an error even though the library is gone from the overview.
            if (!await SaveSettingsAsync())
                throw new IOException("De bibliotheek is uit het overzicht verwijderd, maar de opstartinstelling kon niet worden bijgewerkt. Sla de instellingen opnieuw op om automatisch heropenen te voorkomen.");
        }
    }

    /// <summary>
    /// Re-scans the current library path in refresh mode; when refreshing is not allowed it returns
    /// false without scanning.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRefreshLibrary))]
    public Task<bool> RefreshLibraryAsync() =>
        CanRefreshLibrary
            ? OpenLibraryCoreAsync(LibraryPath, refresh: true)
            : Task.FromResult(false);

    /// <summary>
    /// Cancels both a running scan and a running photo tool.
    /// </summary>
    [RelayCommand]
    private void CancelScan()
    {
        scanCancellation?.Cancel();
        photoToolCancellation?.Cancel();
    }

    /// <summary>
    /// Asks the catalog whether the library root is reachable and updates `IsOffline`. Without a
    /// real monitored library it just returns the current state. A result that arrives after the
    /// library changed, monitoring stopped or an export started is discarded and false is returned.
    /// </summary>
    public async Task<bool> CheckSourceAvailabilityAsync()
    {
        if (monitorStopped || !HasLibrary || IsDemoLibrary || catalog is null)
            return !IsOffline;
        if (checkingAvailability)
            return !IsOffline;

        checkingAvailability = true;
        var generation = libraryGeneration;
        try
        {
            var wasOffline = IsOffline;
            var available = await catalog.IsAvailableAsync(LibraryPath, monitorCancellation.Token);
            if (generation != libraryGeneration || monitorStopped || IsExporting)
                return false;
            IsOffline = !available;
            // Coming back online schedules a synchronization and resumes the backfill and the
            // detail read that going offline had cancelled.
            if (available && wasOffline)
            {
                RequestLibrarySynchronization(LibraryPath, DateTimeOffset.UtcNow);
                ResumeExifUpgrade();
                RequestSelectedDetails();
            }
            // The offline message is not shown over pending save errors, and it is cleared again
            // only if it is still the text being shown.
            if (!available && metadataSaves?.Errors.Count is not > 0)
                LibraryMessage = OfflineMessage;
            else if (LibraryMessage == OfflineMessage)
                LibraryMessage = "";
            return available;
        }
        catch (OperationCanceledException) when (monitorCancellation.IsCancellationRequested)
        {
            return false;
        }
        finally
        {
            checkingAvailability = false;
        }
    }

    /// <summary>
    /// One-time teardown: cancels every background activity, stops the timer, disposes the
    /// monitoring token and the save queue, and clears synchronization state. Later calls do
    /// nothing.
    /// </summary>
    public void StopSourceMonitoring()
    {
        if (monitorStopped)
            return;
        CancelSelectedDetails();
        CancelExifUpgrade();
        monitorStopped = true;
        sourceMonitor.Stop();
        monitorCancellation.Cancel();
        monitorCancellation.Dispose();
        ResetLibrarySynchronization(null);
        scanCancellation?.Cancel();
        photoToolCancellation?.Cancel();
        metadataSaves?.Dispose();
    }

    /// <summary>
    /// Switches to the demo library after flushing pending metadata of the current one; if the
    /// flush fails, the current library stays open. The given path is kept as `LibraryPath` so it
    /// is saved for a later switch back.
    /// </summary>
    public async Task OpenDemoLibraryAsync(string lastLibraryPath)
    {
        if (IsWorking)
            return;
        IsScanning = true;
        ScanMessage = "Wijzigingen opslaan…";
        try
        {
            if (!await FlushMetadataChangesAsync())
                return;
            ConfigureMetadataSaving(null);
            sourceMonitor.Stop();
            ResetLibrarySynchronization(null);
            LibraryPath = lastLibraryPath;
            ApplyDemoLibrary();
            LastUsedLibraryPath = null;
            LibraryMessage = "";
            await SaveSettingsAsync();
        }
        finally
        {
            IsScanning = false;
        }
    }

    /// <summary>
    /// Builds the demo snapshot with a fresh thumbnail loader. Its favorite flags are passed by
    /// file path because the demo photos carry them separately.
    /// </summary>
    private void ApplyDemoLibrary()
    {
        thumbnails = new ThumbnailImageLoader();
        var demo = new DemoLibrary();
        var result = demo.GetPhotos().ToArray();
        ApplySnapshot(new LibrarySnapshot(
            demo.Albums,
            [.. result.Select(item => item.Photo)],
            0),
            demo: true,
            demoFavorites: result.Where(item => item.IsFavorite)
                .Select(item => item.Photo.FilePath)
                .ToHashSet(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Swaps the save queue: the old queue's event is detached and the queue disposed before the
    /// new one is attached, and any save-error message state is forgotten.
    /// </summary>
    private void ConfigureMetadataSaving(PhotoMetadataSaveQueue? saves)
    {
        if (metadataSaves is not null)
        {
            metadataSaves.StateChanged -= MetadataSaveStateChanged;
            metadataSaves.Dispose();
        }
        metadataSaves = saves;
        metadataSaveMessage = null;
        if (saves is not null)
            saves.StateChanged += MetadataSaveStateChanged;
    }

    /// <summary>
    /// Save-queue events may arrive on other threads, so the update is posted to the dispatcher.
    /// The sender check ignores a queue that was replaced in the meantime.
    /// </summary>
    private void MetadataSaveStateChanged(object? sender, EventArgs e)
    {
        if (monitorStopped || dispatcher.HasShutdownStarted)
            return;
        _ = dispatcher.BeginInvoke(() =>
        {
            if (ReferenceEquals(sender, metadataSaves))
                UpdateMetadataSaveMessage();
        });
    }

    /// <summary>
    /// Shows the first save error in the library message. When there are no errors it clears the
    /// message, but only if that message is still the one this method set.
    /// </summary>
    private void UpdateMetadataSaveMessage()
    {
        var error = metadataSaves?.Errors.FirstOrDefault();
        if (error is not null)
        {
            metadataSaveMessage =
                $"Wijzigingen niet opgeslagen in {error.DirectoryPath}: {error.Error.Message} Wijzigingen blijven in dit venster bewaard. Herstel de verbinding of toegangsrechten en probeer opnieuw te wisselen of af te sluiten.";
            LibraryMessage = metadataSaveMessage;
        }
        else if (LibraryMessage == metadataSaveMessage)
        {
            LibraryMessage = "";
            metadataSaveMessage = null;
        }
    }

    /// <summary>
    /// Flushes until the queue reports no pending changes and returns false at the first failed
    /// flush, leaving the error in the library message. With no queue it returns true at once.
    /// </summary>
    public async Task<bool> FlushMetadataChangesAsync(CancellationToken token = default)
    {
        // The "saving" notice is shown only when no save error is showing, so it does not hide the
        // error.
        if (metadataSaves?.HasPendingChanges == true && metadataSaves.Errors.Count == 0)
            LibraryMessage = "Wijzigingen opslaan…";
        while (metadataSaves?.HasPendingChanges == true)
        {
            if (!await metadataSaves.FlushAsync(token))
            {
                UpdateMetadataSaveMessage();
                return false;
            }
        }
        UpdateMetadataSaveMessage();
        if (LibraryMessage == "Wijzigingen opslaan…")
            LibraryMessage = "";
        return true;
    }

    /// <summary>
    /// Writes a full settings record built from the current state. Only I/O, format, access and
    /// security errors are caught; they set a message and return false.
    /// </summary>
    private async Task<bool> SaveSettingsAsync()
    {
        await settingsGate.WaitAsync();
        try
        {
            await settingsStore.SaveAsync(new UserSettings(
                LibraryPath,
                IsDemoLibrary,
                SidebarWidth,
                AlwaysChooseLibrary,
                ViewMode,
                ThumbnailSize,
                SortField,
                SortDirection,
                albumSortDirection,
                ExportOptions.DestinationFolder,
                ExportOptions.FileFormat,
                ExportOptions.JpegQuality,
                ExportOptions.ResizePhotos,
                ExportOptions.MaximumLongEdge,
                Theme));
            return true;
        }
        catch (Exception error) when (error is IOException or InvalidDataException
            or UnauthorizedAccessException or SecurityException)
        {
            LibraryMessage = "De gebruikersinstellingen konden niet worden opgeslagen.";
            return false;
        }
        finally
        {
            settingsGate.Release();
        }
    }

    /// <summary>
    /// Replaces the displayed library with a snapshot. It stops detail and EXIF work, bumps the
    /// generation, rebuilds the photo view models and the period and album tree, and navigates.
    /// With `preserveView` it carries over the album, period, favorites view, selection and period
    /// expansion, matched by path or name. `preparedPhotos`, when given, must match
    /// `snapshot.Photos` by index.
    /// </summary>
    private void ApplySnapshot(
        LibrarySnapshot snapshot, bool demo,
        HashSet<string>? demoFavorites = null,
        PhotoViewModel[]? preparedPhotos = null,
        ILookup<Album, PhotoViewModel>? preparedByAlbum = null,
        bool offline = false,
        bool preserveView = false)
    {
        var albumPath = preserveView ? selectedAlbum?.DirectoryPath : null;
        var periodName = preserveView ? selectedPeriod?.Name : null;
        var favorites = preserveView && IsFavoritesSelected;
        var selection = preserveView
            ? selectedPhotos.Select(photo => photo.Model.FilePath).ToHashSet(
                StringComparer.OrdinalIgnoreCase)
            : [];
        var primary = preserveView ? SelectedPhoto?.Model.FilePath : null;
        var periodStates = preserveView
            ? Periods.ToDictionary(period => period.Name, period => period.IsExpanded)
            : null;
        // Background work is cancelled before the generation bump, so anything still in flight
        // sees a changed generation and drops its results.
        CancelSelectedDetails();
        CancelExifUpgrade();
        UpdateAlbumScrollIndicator(null);
        libraryGeneration++;
        // With `preserveView` the viewer stays open and is reconciled later; otherwise it is
        // closed because its photos are about to be replaced.
        if (IsViewerOpen && !preserveView)
            Viewer.CloseCommand.Execute(null);
        foreach (var node in Periods)
        {
            node.CountsChanged -= OnScopeCountsChanged;
            node.Dispose();
        }

        // Before the old view models are dropped, their changed favorites and edits are kept in
        // `sessionEdits` if the photo is a demo or relative-path photo, since the save queue does
        // not persist those. Unchanged photos have their entry removed.
        foreach (var photo in photos)
        {
            if ((IsDemoLibrary ||
                 !Path.IsPathFullyQualified(photo.Model.FilePath)) &&
                (photo.IsFavorite != photo.InitialFavorite ||
                 photo.Edits != photo.Model.Edits))
                sessionEdits[photo.Model.FilePath] = (photo.IsFavorite, photo.Edits);
            else
                sessionEdits.Remove(photo.Model.FilePath);
            photo.PropertyChanged -= photoChangedHandler;
        }
        photos.Clear();
        photos.EnsureCapacity(snapshot.Photos.Count);
        favoriteCount = 0;
        for (var i = 0; i < snapshot.Photos.Count; i++)
        {
            var photo = snapshot.Photos[i];
            var viewModel = preparedPhotos is null
                ? new PhotoViewModel(
                    photo,
                    demoFavorites?.Contains(photo.FilePath) ?? photo.IsFavorite,
                    thumbnails)
                : preparedPhotos[i];
            // The session entry is removed even when it is not applied, so it cannot attach to a
            // later snapshot of a different kind.
            if (sessionEdits.Remove(photo.FilePath, out var sessionEdit) &&
                (demo || !Path.IsPathFullyQualified(photo.FilePath)))
            {
                viewModel.IsFavorite = sessionEdit.IsFavorite;
                viewModel.Edits = sessionEdit.Edits;
            }
            // Changes made while the library was loading win over the scanned values, field by
            // field; a null favorite or edit in the overlay leaves that field as scanned.
            if (!demo &&
                metadataDuringLoad?.TryGetValue(photo.FilePath, out var overlaid) == true)
            {
                if (overlaid.IsFavorite is { } favorite)
                    viewModel.IsFavorite = favorite;
                if (overlaid.Edits is { } edits)
                    viewModel.Edits = edits;
            }
            viewModel.CanModify = !offline;
            // The favorite total is recounted here from the applied states; afterwards it changes
            // only through `OnScopeCountsChanged`.
            if (viewModel.IsFavorite) favoriteCount++;
            photos.Add(viewModel);
        }
        var byAlbum = preparedByAlbum ?? photos.ToLookup(photo => photo.Model.Album);
        // Periods are ordered newest first by their start, and albums within a period newest first
        // by date, then by name in descending culture-aware order with case ignored.
        Periods = snapshot.Albums
            .GroupBy(album => album.PeriodStart)
            .OrderByDescending(group => group.Key)
            .Select(group => new PeriodNode(
                group.Key,
                group
                    .OrderByDescending(album => album.Date)
                    .ThenByDescending(album => album.Name,
                        StringComparer.CurrentCultureIgnoreCase)
                    .Select(album => new AlbumNode(album, byAlbum[album]))))
            .ToArray();
        // Each album may appear only once in `snapshot.Albums`, because `ToDictionary` throws on a
        // duplicate key.
        albumNodes = Periods
            .SelectMany(period => period.Albums)
            .ToDictionary(node => node.Album);
        editedCount = Periods.Sum(period => period.EditedCount);
        locationCount = Periods.Sum(period => period.LocationCount);
        foreach (var node in Periods)
            node.CountsChanged += OnScopeCountsChanged;
        foreach (var photo in photos)
            photo.PropertyChanged += photoChangedHandler;
        HasLibrary = true;
        IsDemoLibrary = demo;
        IsOffline = offline;
        UpdateScanDetails(snapshot);
        OnPropertyChanged(nameof(AlbumSummaries));
        OnPropertyChanged(nameof(Periods));
        OnPropertyChanged(nameof(HasLibrary));
        OnPropertyChanged(nameof(IsDemoLibrary));
        OnPropertyChanged(nameof(TotalCount));
        OnPropertyChanged(nameof(FavoriteCount));

        // Expansion is restored by period name; periods that are new in this snapshot keep their
        // default state.
        if (periodStates is not null)
            foreach (var period in Periods)
                if (periodStates.TryGetValue(period.Name, out var expanded))
                    period.IsExpanded = expanded;
        var stillVisible = albumPath is null ? null : Periods.SelectMany(period => period.Albums)
            .FirstOrDefault(node => string.Equals(
                node.Album.DirectoryPath,
                albumPath,
                StringComparison.OrdinalIgnoreCase));
        var stillVisiblePeriod = periodName is null
            ? null
            : Periods.FirstOrDefault(period => period.Name == periodName);
        // A previously selected album or period that no longer exists falls back to the whole
        // library; `Navigate` also refreshes the view and clears the selection.
        Navigate(
            stillVisible?.Album,
            favorites,
            stillVisiblePeriod);
        if (preserveView)
        {
            // Only photos that pass the new filters are reselected. The primary photo is restored
            // by path when possible, otherwise the first restored photo is used.
            var restored = Photos.Cast<PhotoViewModel>()
                .Where(photo => selection.Contains(photo.Model.FilePath))
                .ToArray();
            selectedPhotos.UnionWith(restored);
            SelectedPhoto = restored.FirstOrDefault(photo =>
                string.Equals(
                    photo.Model.FilePath,
                    primary,
                    StringComparison.OrdinalIgnoreCase))
                ?? restored.FirstOrDefault();
            NotifySelection();
        }

        RefreshLibraryCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Replaces the skipped-item list and diagnostics warning from the scan and announces both plus
    /// `HasScanDetails`.
    /// </summary>
    private void UpdateScanDetails(LibrarySnapshot snapshot)
    {
        ScanDetails = snapshot.SkippedDetails;
        ScanLogWarning = snapshot.DiagnosticsWarning;
        OnPropertyChanged(nameof(ScanLogWarning));
        OnPropertyChanged(nameof(ScanDetails));
        OnPropertyChanged(nameof(HasScanDetails));
    }

    /// <summary>
    /// Opens the viewer on a photo that is visible in the current view, passing the whole filtered
    /// list for navigation. While offline it only shows the offline message.
    /// </summary>
    [RelayCommand]
    private async Task OpenPhotoAsync(PhotoViewModel? photo)
    {
        if (photo is null || !Photos.Contains(photo)) return;
        if (IsOffline)
        {
            LibraryMessage = OfflineMessage;
            return;
        }
        IsViewerOpen = true;
        await Viewer.OpenAsync(photo, Photos.Cast<PhotoViewModel>());
    }

    /// <summary>
    /// Counts the photos after filtering, as opposed to `TotalCount`, which counts the whole loaded
    /// library.
    /// </summary>
    public int VisibleCount => ((ListCollectionView)Photos).Count;
    public int TotalCount => photos.Count;
    public int FavoriteCount => favoriteCount;
    public bool IsEmpty => VisibleCount == 0;
    public int SelectedPhotoCount => selectedPhotos.Count;
    public string StatusLabel => statusLabel;
    public bool HasActivePhotoFilter =>
        FavoritesOnly || IsFavoritesSelected || EditedOnly || LocationOnly || SearchText.Length > 0;

    /// <summary>
    /// Announces the status label only when its text changes; `SetProperty` compares the new text
    /// with the stored one.
    /// </summary>
    private void UpdateStatusLabel()
    {
        var value = VisibleCount == 0 ? "Geen foto's" : PhotoCountText.Photos(VisibleCount);
        SetProperty(ref statusLabel, value, nameof(StatusLabel));
        OnPropertyChanged(nameof(HasActivePhotoFilter));
    }
    private string statusLabel = "Geen foto's";

    /// <summary>
    /// Precedence: no library, then location filter, then edited-only without a favorites filter,
    /// then edited combined with favorites, then the general and favorites cases.
    /// </summary>
    public string EmptyTitle => !HasLibrary ? "Kies je fotobibliotheek"
        : LocationOnly ? "Geen foto's met deze filters"
        : EditedOnly && !FavoritesOnly && !IsFavoritesSelected ? "Geen bewerkte foto's"
        : EditedOnly ? "Geen foto's met deze filters"
        : !FavoritesOnly && !IsFavoritesSelected ? "Geen foto's gevonden"
        : "Nog geen favoriete foto's";

    public string EmptyMessage => HasLibrary
        ? SearchText.Length > 0 ? "Probeer een andere zoekterm."
        : EditedOnly || LocationOnly ? "Pas de fotofilters aan of verwijder een actief filter."
        : !FavoritesOnly && !IsFavoritesSelected ? "Dit album bevat nog geen foto's."
        : "Geef een foto een ster om hem hier terug te vinden."
        : "Open Instellingen om een lokale map of netwerkmap te kiezen.";

    /// <summary>
    /// A null album or null period set means no limit on that dimension.
    /// </summary>
    private bool MatchesScope(PhotoViewModel p) =>
        (selectedAlbum is null || p.Model.Album == selectedAlbum) &&
        (selectedPeriodAlbums is null || selectedPeriodAlbums.Contains(p.Model.Album));

    /// <summary>
    /// An empty search text matches every photo, because `Contains` with an empty string returns
    /// true.
    /// </summary>
    private bool MatchesScopeAndSearch(PhotoViewModel p)
    {
        return MatchesScope(p)
               && (p.FileName.Contains(SearchText, StringComparison.CurrentCultureIgnoreCase) ||
                   p.AlbumName.Contains(SearchText, StringComparison.CurrentCultureIgnoreCase));
    }

    private bool MatchesEditedFilter(PhotoViewModel photo) =>
        !EditedOnly || photo.Edits != PhotoEditSettings.Original;

    /// <summary>
    /// The filter of the collection view; every condition must hold, and non-photo items never
    /// match.
    /// </summary>
    private bool Matches(object item) =>
        item is PhotoViewModel p && MatchesScopeAndSearch(p) &&
        MatchesEditedFilter(p) &&
        (!LocationOnly || p.HasLocation) &&
        (!(FavoritesOnly || IsFavoritesSelected) || p.IsFavorite);

    /// <summary>
    /// Sets up export for the current scope, search, edited and location filters. The favorites
    /// condition is passed as a separate flag rather than applied here, and the title lists the
    /// active filters.
    /// </summary>
    public ExportViewModel PrepareExport()
    {
        var title = selectedAlbum?.Name ?? selectedPeriod?.Name ?? "Bibliotheek";
        if (SearchText.Length > 0)
            title += " · Zoeken: " + SearchText;
        if (EditedOnly)
            title += " · Bewerkt";
        if (LocationOnly)
            title += " · Locatie";
        ExportOptions.ConfigureScope(
            photos.Where(photo => MatchesScopeAndSearch(photo) &&
                MatchesEditedFilter(photo) &&
                (!LocationOnly || photo.HasLocation)),
            selectedPhotos,
            FavoritesOnly || IsFavoritesSelected,
            title);
        return ExportOptions;
    }

    [RelayCommand]
    private void ShowLibrary() => Navigate(null, favorites: false);

    [RelayCommand]
    private void ShowFavorites() => Navigate(null, favorites: true);

    [RelayCommand]
    private void SelectAlbum(AlbumNode? node)
    {
        // Choosing the already selected album does nothing, so the view is not refreshed again.
        if (node is not null && node.Album != selectedAlbum)
            Navigate(node.Album, favorites: false);
    }

    [RelayCommand]
    private void SelectPeriod(PeriodNode? node)
    {
        if (node is not null && node != selectedPeriod)
            Navigate(null, favorites: false, periodSelection: node);
    }

    /// <summary>
    /// Sets the album or period scope and the favorites view, updates sidebar highlights, heading
    /// and counts, and clears the selection. Then it refreshes with a new sort, because album
    /// headers depend on whether an album is open.
    /// </summary>
    private void Navigate(Album? album, bool favorites, PeriodNode? periodSelection = null)
    {
        UpdateAlbumScrollIndicator(null);
        selectedAlbum = album;
        selectedAlbumNode = album is not null && albumNodes.TryGetValue(album, out var node)
            ? node
            : null;
        selectedPeriod = periodSelection;
        selectedPeriodAlbums = periodSelection is null
            ? null
            : [.. periodSelection.Albums.Select(node => node.Album)];
        foreach (var period in Periods)
        {
            period.IsSelected = period == periodSelection;
            foreach (var item in period.Albums)
                item.IsSelected = item.Album == album;
        }
        IsLibrarySelected = album is null && periodSelection is null && !favorites;
        IsFavoritesSelected = favorites;
        OnPropertyChanged(nameof(IsAlbumView));
        OnPropertyChanged(nameof(ShowAlbumHeaders));
        Heading = album?.Name ?? periodSelection?.Name ?? (favorites ? "Favorieten" : "Alle foto's");
        SelectedPhoto = null;
        NotifyScopeCounts();
        // When the library-wide favorites state differs, setting `FavoritesOnly` runs
        // `OnFavoritesOnlyChanged`, which finds the states equal and does the refresh itself;
        // otherwise the refresh happens here.
        if (album is null && periodSelection is null && FavoritesOnly != favorites)
            FavoritesOnly = favorites;
        else Refresh(updateSort: true);
    }

    /// <summary>
    /// Reacts only to favorite and edit changes. Each change is recorded for loading-time overlay,
    /// queued for saving when the photo has a fully qualified path outside the demo library, and,
    /// if a filter depends on it, triggers one coalesced refresh.
    /// </summary>
    private void PhotoChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not PhotoViewModel photo || e.PropertyName is not (nameof(PhotoViewModel.IsFavorite) or nameof(PhotoViewModel.Edits))) return;
        var favoriteChanged = e.PropertyName == nameof(PhotoViewModel.IsFavorite);
        // Only the changed field is set in the metadata; the other stays null so the save does not
        // overwrite it.
        var metadata = new PhotoMetadata(
            favoriteChanged ? photo.IsFavorite : null,
            favoriteChanged ? null : photo.Edits);
        if (metadataDuringLoad is not null)
        {
            metadataDuringLoad.TryGetValue(photo.Model.FilePath, out var existing);
            metadataDuringLoad[photo.Model.FilePath] = new PhotoMetadata(
                metadata.IsFavorite ?? existing?.IsFavorite,
                metadata.Edits ?? existing?.Edits);
        }
        if (!IsDemoLibrary && Path.IsPathFullyQualified(photo.Model.FilePath))
            metadataSaves?.SetMetadata(photo.Model.FilePath, metadata);
        // No refresh while a bulk change is applying its own refresh, when no active filter
        // depends on the changed field, or when one is already queued.
        if (IsApplyingRefresh ||
            !((favoriteChanged && (FavoritesOnly || IsFavoritesSelected)) ||
              (!favoriteChanged && EditedOnly)) ||
            filterRefreshPending) return;

        filterRefreshPending = true;
        dispatcher.BeginInvoke(() =>
        {
            filterRefreshPending = false;
            // Checked again when the queued refresh runs, because the filters may have been turned
            // off in the meantime.
            if (FavoritesOnly || IsFavoritesSelected || EditedOnly)
                Refresh();
        });
    }

    /// <summary>
    /// Keeps only requested photos that are visible, ignoring duplicates. Above 16 requests the
    /// visible photos are put in a hash set once, instead of scanning the view for each photo. The
    /// primary photo is kept if it is still selected.
    /// </summary>
    public void UpdateSelectedPhotos(IEnumerable<PhotoViewModel> selection)
    {
        var requested = selection.Distinct().ToArray();
        var visible = requested.Length > 16 ? Photos.Cast<PhotoViewModel>().ToHashSet() : null;
        var visibleSelection = requested
            .Where(photo => visible?.Contains(photo) ?? Photos.Contains(photo))
            .ToArray();
        selectedPhotos.Clear();
        selectedPhotos.UnionWith(visibleSelection);
        if (SelectedPhoto is null || !selectedPhotos.Contains(SelectedPhoto))
            SelectedPhoto = visibleSelection.FirstOrDefault();
        NotifySelection();
    }

    /// <summary>
    /// Announces every selection-dependent property and requests details for a single selected
    /// photo.
    /// </summary>
    private void NotifySelection()
    {
        OnPropertyChanged(nameof(CanUseSelectedPhotoTools));
        OnPropertyChanged(nameof(SelectedPhotoCount));
        UpdateStatusLabel();
        OnPropertyChanged(nameof(SelectedCountLabel));
        OnPropertyChanged(nameof(SingleSelectedPhoto));
        RequestSelectedDetails();
    }

    /// <summary>
    /// Installs a comparer on the view. When album headers are shown, it first orders by album
    /// (date, then name, then directory path), then by file name or by sort date with file name and
    /// ordinal full path as tie-breaks. Assigning `CustomSort` makes the view re-sort.
    /// </summary>
    private void ApplySort()
    {
        var view = (ListCollectionView)Photos;
        var culture = Photos.Culture ?? CultureInfo.CurrentCulture;
        var comparer = StringComparer.Create(culture, ignoreCase: false);
        var byName = SortField == PhotoSortField.FileName;
        var ascending = SortDirection == PhotoSortDirection.Ascending;
        // Read once, so the comparer keeps the grouping choice that held when it was built;
        // `Navigate` and the filter handlers call this again when the scope changes.
        var groupAlbums = ShowAlbumHeaders;
        if (!byName)
            albumSortDirection = SortDirection;
        var albumsAscending = albumSortDirection == PhotoSortDirection.Ascending;
        view.CustomSort = Comparer<PhotoViewModel>.Create((left, right) =>
        {
            if (groupAlbums && left.Model.Album != right.Model.Album)
            {
                var leftAlbum = left.Model.Album;
                var rightAlbum = right.Model.Album;
                // With albums ascending, an older album sorts first. For example, two albums one
                // day apart put the earlier one first, and the later one first when descending.
                var albumOrder = albumsAscending
                    ? leftAlbum.Date.CompareTo(rightAlbum.Date)
                    : rightAlbum.Date.CompareTo(leftAlbum.Date);
                if (albumOrder == 0)
                    albumOrder = comparer.Compare(leftAlbum.Name, rightAlbum.Name);
                if (albumOrder == 0)
                    albumOrder = StringComparer.OrdinalIgnoreCase.Compare(
                        leftAlbum.DirectoryPath, rightAlbum.DirectoryPath);
                if (albumOrder != 0)
                    return albumOrder;
            }
            if (byName)
                return ascending
                    ? comparer.Compare(left.FileName, right.FileName)
                    : comparer.Compare(right.FileName, left.FileName);
            // Swapping the operands reverses the whole chain, tie-breaks included, so descending
            // order is the exact reverse of ascending.
            var earlier = ascending ? left : right;
            var later = ascending ? right : left;
            var order = earlier.SortDate.CompareTo(later.SortDate);
            if (order == 0)
                order = comparer.Compare(earlier.FileName, later.FileName);
            if (order == 0)
                order = StringComparer.Ordinal.Compare(
                    earlier.Model.FilePath, later.Model.FilePath);
            return order;
        });
    }

    /// <summary>
    /// Re-sorts, which also re-filters, or only re-filters. Then it prunes the selection to visible
    /// photos and announces the count and empty-state properties.
    /// </summary>
    private void Refresh(bool updateSort = false)
    {
        if (updateSort)
            ApplySort();
        else
            Photos.Refresh();
        // Reconciling is skipped during bulk updates that reconcile the viewer themselves
        // afterwards.
        if (IsViewerOpen && !IsApplyingRefresh)
            Viewer.ReconcileAsync(Photos.Cast<PhotoViewModel>());
        selectedPhotos.RemoveWhere(photo => !Photos.Contains(photo));
        if (SelectedPhoto is not null && !selectedPhotos.Contains(SelectedPhoto))
            SelectedPhoto = selectedPhotos.FirstOrDefault();
        NotifySelection();
        foreach (var property in new[] { nameof(VisibleCount), nameof(IsEmpty), nameof(EmptyTitle), nameof(EmptyMessage) })
            OnPropertyChanged(property);
    }

    /// <summary>
    /// Marks the album node whose header is at the top of the viewport. Only one node is marked at
    /// a time, and none when headers are hidden or the album is unknown.
    /// </summary>
    internal void UpdateAlbumScrollIndicator(Album? album)
    {
        var target = ShowAlbumHeaders && album is not null && albumNodes.TryGetValue(album, out var node)
            ? node : null;
        if (ReferenceEquals(scrollIndicatorAlbum, target))
            return;
        if (scrollIndicatorAlbum is not null)
            scrollIndicatorAlbum.IsAtViewportTop = false;
        scrollIndicatorAlbum = target;
        if (target is not null)
            target.IsAtViewportTop = true;
    }
    private AlbumNode? scrollIndicatorAlbum;

    public bool IsAlbumView => selectedAlbum is not null;
    public bool ShowAlbumHeaders => !IsAlbumView;

    /// <summary>
    /// Busy while scanning, running a photo tool or exporting; several commands and the viewer are
    /// locked while it holds.
    /// </summary>
    public bool IsWorking => IsScanning || IsRunningPhotoTool || IsExporting;

    /// <summary>
    /// Photo tools need a loaded, online library, a selection and no other work or editing in
    /// progress.
    /// </summary>
    public bool CanUseSelectedPhotoTools =>
        HasLibrary && SelectedPhotoCount > 0 && !IsOffline && !IsWorking && !Viewer.IsEditing;

    partial void OnSearchTextChanged(string value) => Refresh();

    /// <summary>
    /// In the library-wide scope, toggling this flag switches between all photos and the favorites
    /// view through `Navigate`; inside an album or period it only filters.
    /// </summary>
    partial void OnFavoritesOnlyChanged(bool value)
    {
        if (selectedAlbum is null && selectedPeriod is null && IsFavoritesSelected != value)
        {
            Navigate(null, value);
            return;
        }
        Refresh(updateSort: true);
    }

    partial void OnEditedOnlyChanged(bool value) => Refresh();

    partial void OnLocationOnlyChanged(bool value) => Refresh();

    /// <summary>
    /// Setting a photo that is not selected makes it the only selection; setting null clears the
    /// selection.
    /// </summary>
    partial void OnSelectedPhotoChanged(PhotoViewModel? value)
    {
        if (value is null)
        {
            selectedPhotos.Clear();
        }
        else if (!selectedPhotos.Contains(value))
        {
            selectedPhotos.Clear();
            selectedPhotos.Add(value);
        }
        NotifySelection();
    }

    partial void OnIsScanningChanged(bool value)
    {
        OnPropertyChanged(nameof(IsOpeningLibrary));
        OnPropertyChanged(nameof(WindowTitle));
        OnPropertyChanged(nameof(CanUseSource));
        OnPropertyChanged(nameof(IsWorking));
        OnPropertyChanged(nameof(CanChangeLibrary));
        OnPropertyChanged(nameof(CanRefreshLibrary));
        OnPropertyChanged(nameof(CanUseSelectedPhotoTools));
        RefreshLibraryCommand.NotifyCanExecuteChanged();
        Viewer.SetLibraryBusy(IsWorking);
    }

    /// <summary>
    /// Going offline cancels photo tools, EXIF backfill and detail reads, and closes the viewer.
    /// Photos can be modified only while online and not exporting.
    /// </summary>
    partial void OnIsOfflineChanged(bool value)
    {
        if (value)
        {
            photoToolCancellation?.Cancel();
            exifCancellation?.Cancel();
            IsReadingExif = false;
            CancelSelectedDetails();
        }
        if (value && IsViewerOpen)
            Viewer.CloseCommand.Execute(null);
        foreach (var photo in photos)
            photo.CanModify = !value && !IsExporting;
        OnPropertyChanged(nameof(CanUseSource));
        OnPropertyChanged(nameof(SourceActionHint));
        OnPropertyChanged(nameof(CanUseSelectedPhotoTools));
    }

    /// <summary>
    /// An undefined enum value is replaced with the default, which raises this handler again and
    /// saves from there.
    /// </summary>
    partial void OnViewModeChanged(PhotoViewMode value)
    {
        if (!Enum.IsDefined(value))
        {
            ViewMode = PhotoViewMode.Mosaic;
            return;
        }
        SaveDisplayPreferences();
    }

    /// <summary>
    /// An out-of-range size is clamped, for example 7 to 4, and the clamped assignment does the
    /// saving.
    /// </summary>
    partial void OnThumbnailSizeChanged(int value)
    {
        if (value is < 0 or > 4)
        {
            ThumbnailSize = Math.Clamp(value, 0, 4);
            return;
        }
        SaveDisplayPreferences();
    }

    /// <summary>
    /// During an export, photos are locked against modification; they are unlocked afterwards only
    /// if the source is online.
    /// </summary>
    partial void OnIsExportingChanged(bool value)
    {
        OnPropertyChanged(nameof(IsWorking));
        OnPropertyChanged(nameof(CanChangeLibrary));
        OnPropertyChanged(nameof(CanRefreshLibrary));
        OnPropertyChanged(nameof(CanUseSource));
        OnPropertyChanged(nameof(CanUseSelectedPhotoTools));
        RefreshLibraryCommand.NotifyCanExecuteChanged();
        Viewer.SetLibraryBusy(IsWorking);
        foreach (var photo in photos)
            photo.CanModify = !value && !IsOffline;
    }

    /// <summary>
    /// An undefined field is replaced with date sorting; a valid change re-sorts and saves.
    /// </summary>
    partial void OnSortFieldChanged(PhotoSortField value)
    {
        if (!Enum.IsDefined(value))
        {
            SortField = PhotoSortField.Date;
            return;
        }
        ApplySort();
        SaveDisplayPreferences();
    }

    partial void OnSortDirectionChanged(PhotoSortDirection value)
    {
        if (!Enum.IsDefined(value))
        {
            SortDirection = PhotoSortDirection.Descending;
            return;
        }
        ApplySort();
        SaveDisplayPreferences();
    }

    partial void OnIsRunningPhotoToolChanged(bool value)
    {
        OnPropertyChanged(nameof(CanUseSource));
        OnPropertyChanged(nameof(IsWorking));
        OnPropertyChanged(nameof(CanChangeLibrary));
        OnPropertyChanged(nameof(CanRefreshLibrary));
        OnPropertyChanged(nameof(CanUseSelectedPhotoTools));
        RefreshLibraryCommand.NotifyCanExecuteChanged();
        Viewer.SetLibraryBusy(IsWorking);
    }

    /// <summary>
    /// Clears edits or favorite flags on the selected photos after confirmation. It counts affected
    /// photos from snapshots taken at the start and re-checks that none changed before applying,
    /// then flushes the saves. Returns true only when changes were applied and saved.
    /// </summary>
    internal async Task<bool> RemoveSelectedMetadataAsync(
        bool removeEdits,
        Func<ToolConfirmationViewModel, bool> confirm)
    {
        if (!CanUseSelectedPhotoTools || monitorStopped)
            return false;

        using var cancellation = new CancellationTokenSource();
        photoToolCancellation = cancellation;
        IsRunningPhotoTool = true;
        var generation = libraryGeneration;
        var selection = selectedPhotos
            .Select(photo => (Photo: photo, Snapshot: photo.Snapshot))
            .ToArray();
        var changes = selection
            .Where(item => removeEdits
                ? item.Snapshot.Edits != PhotoEditSettings.Original
                : item.Snapshot.IsFavorite)
            .ToArray();
        var label = removeEdits ? "Bewerkingen verwijderen" : "Favorietmarkering verwijderen";
        var scope = PhotoCountText.Number(selection.Length) + " geselecteerde " +
            (selection.Length == 1 ? "foto" : "foto's");
        var message =
            $"Bij {PhotoCountText.Number(changes.Length)} van de {scope} " +
            (removeEdits
                ? "worden alle bewerkingen verwijderd."
                : "wordt de favorietmarkering verwijderd.");
        if (changes.Length == 0)
            message += removeEdits
                ? " Er zijn geen bewerkingen om te verwijderen."
                : " Er zijn geen favorietmarkeringen om te verwijderen.";
        try
        {
            var confirmation = new ToolConfirmationViewModel(
                label,
                message,
                removeEdits
                    ? "De originele foto's, favorieten en overige gegevens blijven behouden."
                    : "De originele foto's, bewerkingen en overige gegevens blijven behouden.",
                label,
                changes.Length > 0, []);
            // Nothing is applied when the user declines, when there is nothing to change, or when
            // the tool was cancelled.
            if (!confirm(confirmation) || changes.Length == 0 || cancellation.IsCancellationRequested)
                return false;
            // Each affected photo must still be modifiable and still hold the value it had when
            // the confirmation was built; otherwise nothing is applied.
            if (monitorStopped || IsOffline || generation != libraryGeneration ||
                changes.Any(item => !item.Photo.CanModify || (removeEdits
                    ? item.Photo.Edits != item.Snapshot.Edits
                    : item.Photo.IsFavorite != item.Snapshot.IsFavorite)))
            {
                LibraryMessage =
                    "De bibliotheek of fotometadata zijn tijdens de controle gewijzigd. Start het gereedschap opnieuw.";
                return false;
            }

            ScanMessage = "Wijzigingen opslaan…";
            var refilter = removeEdits ? EditedOnly : FavoritesOnly || IsFavoritesSelected;
            // Each assignment raises `PhotoChanged`; with `IsApplyingRefresh` set, those changes
            // skip the queued refresh and one explicit `Refresh` follows.
            IsApplyingRefresh = true;
            try
            {
                foreach (var item in changes)
                    if (removeEdits)
                        item.Photo.Edits = PhotoEditSettings.Original;
                    else
                        item.Photo.IsFavorite = false;
                if (refilter)
                    Refresh();
            }
            finally
            {
                IsApplyingRefresh = false;
            }
            if (removeEdits && changes.Any(item => ReferenceEquals(item.Photo, Viewer.CurrentPhoto)))
                Viewer.RefreshCurrentEdits();
            if (refilter && IsViewerOpen)
                await Viewer.ReconcileAsync(Photos.Cast<PhotoViewModel>());
            return await FlushMetadataChangesAsync();
        }
        finally
        {
            photoToolCancellation = null;
            IsRunningPhotoTool = false;
            ScanMessage = "";
        }
    }

    /// <summary>
    /// Analyses the selection in the background, asks for confirmation with a reason per photo,
    /// re-checks that no affected photo changed, then applies centered 16:9 crops and flushes the
    /// saves. Cancellation returns false.
    /// </summary>
    internal async Task<bool> CropSelectedPhotosTo16By9Async(
        Func<ToolConfirmationViewModel, bool> confirm)
    {
        if (!CanUseSelectedPhotoTools || monitorStopped)
            return false;

        using var cancellation = new CancellationTokenSource();
        photoToolCancellation = cancellation;
        IsRunningPhotoTool = true;
        var generation = libraryGeneration;
        var selection = selectedPhotos
            .Select(photo => (Photo: photo, Snapshot: photo.Snapshot))
            .ToArray();
        // Progress updates are ignored once this run is no longer the current tool or has been
        // cancelled.
        var reporting = new Progress<int>(count =>
        {
            if (ReferenceEquals(photoToolCancellation, cancellation) &&
                !cancellation.IsCancellationRequested)
                ScanMessage = PhotoCountText.Number(count) + " van " +
                    PhotoCountText.Number(selection.Length) + " foto's gecontroleerd";
        });
        ScanMessage = "Selectie controleren…";
        try
        {
            var analysis = PrepareCenteredCropsAsync(selection, reporting, cancellation.Token);
            // If the wait below is cancelled, the analysis keeps running unobserved; this
            // continuation reads its exception so a later failure is observed.
            _ = analysis.ContinueWith(
                task => _ = task.Exception,
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously |
                TaskContinuationOptions.NotOnCanceled |
                TaskContinuationOptions.NotOnRanToCompletion,
                TaskScheduler.Default);
            // The wait ends at cancellation even though the analysis task itself may still be
            // running.
            var candidates = await analysis.WaitAsync(cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            if (monitorStopped || IsOffline || generation != libraryGeneration)
                return false;

            var changes = candidates.Where(candidate => candidate.After is not null).ToArray();
            var scope = PhotoCountText.Number(selection.Length) + " geselecteerde " +
                (selection.Length == 1 ? "foto" : "foto's");
            const string label = "Foto's bijsnijden naar 16:9";
            var confirmation = new ToolConfirmationViewModel(
                label,
                $"{PhotoCountText.Number(changes.Length)} van de {scope} " +
                $"{(changes.Length == 1 ? "wordt" : "worden")} bijgesneden naar 16:9. " +
                "De overige foto's zijn al 16:9, staan rechtop, zijn eerder bijgesneden of konden niet worden gecontroleerd.",
                "De uitsnede wordt vanuit het midden gemaakt. De originele foto's blijven ongewijzigd.",
                "Bijsnijden",
                changes.Length > 0,
                candidates.Select(candidate => new MessageDetail(
                    candidate.Photo.Model.FilePath,
                    candidate.Reason)).ToArray());
            if (!confirm(confirmation) || changes.Length == 0)
                return false;
            cancellation.Token.ThrowIfCancellationRequested();
            // A photo whose edits differ from the recorded `Before` was edited during
            // confirmation, so the whole run is refused.
            if (monitorStopped || IsOffline || generation != libraryGeneration ||
                changes.Any(change => !change.Photo.CanModify ||
                    change.Photo.Edits != change.Before))
            {
                LibraryMessage =
                    "De bibliotheek of fotobewerkingen zijn tijdens de controle gewijzigd. Start het gereedschap opnieuw.";
                return false;
            }

            ScanMessage = "Uitsneden opslaan…";
            foreach (var change in changes)
                change.Photo.Edits = change.After!;
            if (changes.Any(change => ReferenceEquals(change.Photo, Viewer.CurrentPhoto)))
                Viewer.RefreshCurrentEdits();
            return await FlushMetadataChangesAsync();
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            return false;
        }
        finally
        {
            photoToolCancellation = null;
            IsRunningPhotoTool = false;
            ScanMessage = "";
        }
    }

    /// <summary>
    /// Checks each photo on a background thread under `photoToolGate`. Photos with an existing
    /// crop, unknown size, changed source file, portrait shape or an exact 16:9 shape are skipped
    /// with a reason; all others get new edit settings with a centered crop and every other edit
    /// kept.
    /// </summary>
    private Task<CropCandidate[]> PrepareCenteredCropsAsync(
        (PhotoViewModel Photo, Photo Snapshot)[] selection,
        IProgress<int> progress,
        CancellationToken token)
    {
        return Task.Run(async () =>
        {
            await photoToolGate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                var result = new List<CropCandidate>(selection.Length);
                var reporting = Stopwatch.StartNew();
                foreach (var (viewModel, photo) in selection)
                {
                    token.ThrowIfCancellationRequested();
                    PhotoEditSettings? after = null;
                    string reason;

                    if (photo.Edits.Crop != CropRegion.Full)
                    {
                        reason = "Overgeslagen: er is al een uitsnede ingesteld.";
                    }
                    else
                    {
                        try
                        {
                            // Sources with a `pack:` URI are read through the dispatcher, while
                            // other sources are read directly on the background thread.
                            var information = photo.SourceUri.StartsWith(
                                    "pack:",
                                    StringComparison.OrdinalIgnoreCase)
                                ? await dispatcher.InvokeAsync(
                                        () => readSelectedInformation(photo, token)).Task
                                    .Unwrap().ConfigureAwait(false)
                                : await readSelectedInformation(photo, token).ConfigureAwait(false);
                            token.ThrowIfCancellationRequested();
                            if (information?.PixelWidth is not > 0 || information.PixelHeight is not > 0)
                                reason = "Overgeslagen: de afbeeldingsafmetingen zijn niet beschikbaar.";
                            else if (photo.FileSize is not null && information.FileSize != photo.FileSize ||
                                     photo.LastWriteTimeUtc is not null &&
                                     information.LastModified?.ToUniversalTime() != photo.LastWriteTimeUtc)
                                reason = "Overgeslagen: het bronbestand is gewijzigd. Vernieuw de bibliotheek en probeer opnieuw.";
                            else
                            {
                                var width = information.PixelWidth!.Value;
                                var height = information.PixelHeight!.Value;
                                // Orientation values 5–8 mean the stored pixels are turned a
                                // quarter, so width and height are swapped to get the displayed
                                // shape.
                                if (information.Orientation is >= 5 and <= 8)
                                    (width, height) = (height, width);
                                // An odd number of quarter turns in the edits swaps the displayed
                                // sides again; two swaps cancel out.
                                if (photo.Edits.QuarterTurns % 2 != 0)
                                    (width, height) = (height, width);

                                if (width < height)
                                {
                                    reason = "Overgeslagen: staande foto.";
                                }
                                else if ((long)width * 9 == (long)height * 16)
                                {
                                    reason = "Overgeslagen: de foto is al 16:9.";
                                }
                                else
                                {
                                    // The ratio passed is the 16:9 target divided by the photo's
                                    // own aspect ratio. For example, 4000 × 3000 gives 16/9 ×
                                    // 3000/4000 ≈ 1.333.
                                    var crop = CropGeometry.FitAspect(CropRegion.Full, 16.0 / 9.0 * height / width);
                                    after = new PhotoEditSettings(
                                        crop,
                                        photo.Edits.RotationDegrees,
                                        photo.Edits.Adjustments,
                                        photo.Edits.QuarterTurns,
                                        photo.Edits.FlipHorizontal,
                                        photo.Edits.FlipVertical);
                                    reason = "Wordt vanuit het midden bijgesneden naar 16:9.";
                                }
                            }
                        }
                        catch (Exception error) when (ImageDecoder.IsExpectedFailure(error))
                        {
                            await ImageLoadDiagnostics.ReportAsync(photo, error).ConfigureAwait(false);
                            reason = "Overgeslagen: het fotobestand kan niet worden gecontroleerd.";
                        }
                    }
                    result.Add(new CropCandidate(viewModel, photo.Edits, after, reason));
                    // Progress is reported at most about every 100 ms, and always after the last
                    // photo.
                    if (reporting.ElapsedMilliseconds >= 100 || result.Count == selection.Length)
                    {
                        progress.Report(result.Count);
                        reporting.Restart();
                    }
                }
                return result.ToArray();
            }
            finally
            {
                photoToolGate.Release();
            }
        });
    }

    /// <summary>
    /// Result of the crop check for one photo: `Before` is the edit state seen during analysis,
    /// used to detect later edits, and a null `After` means the photo is skipped for the stated
    /// reason.
    /// </summary>
    private sealed record CropCandidate(
        PhotoViewModel Photo,
        PhotoEditSettings Before,
        PhotoEditSettings? After,
        string Reason);

    /// <summary>
    /// Drops the current watcher and restarts synchronization tracking for a new root, or stops it
    /// when the root is null. The periodic refresh is scheduled one interval ahead, and the watcher
    /// is disposed outside the lock.
    /// </summary>
    private void ResetLibrarySynchronization(string? root)
    {
        FileSystemWatcher? watcher;
        lock (synchronizationLock)
        {
            watcherGeneration++;
            watcher = libraryWatcher;
            libraryWatcher = null;
            synchronizedRoot = root;
            watcherFaulted = false;
            watcherHadGap = false;
            firstLibraryChange = lastLibraryChange = null;
            nextAutomaticRefresh = nextAvailabilityCheck = nextWatcherAttempt = default;
            nextPeriodicRefresh = DateTimeOffset.UtcNow + SynchronizationInterval;
        }
        watcher?.Dispose();
    }

    /// <summary>
    /// Records a change for the given root only. The first timestamp of a burst is kept and the
    /// latest is updated, which is what the quiet-period and maximum-delay rules compare against.
    /// </summary>
    internal void RequestLibrarySynchronization(string? root, DateTimeOffset now)
    {
        lock (synchronizationLock)
        {
            if (!string.Equals(synchronizedRoot, root, StringComparison.OrdinalIgnoreCase))
                return;
            firstLibraryChange ??= now;
            lastLibraryChange = now;
        }
    }

    /// <summary>
    /// Forgets the pending change burst, so no refresh is owed for it.
    /// </summary>
    private void ConsumeLibraryChanges()
    {
        lock (synchronizationLock)
            firstLibraryChange = lastLibraryChange = null;
    }

    /// <summary>
    /// Schedules the next automatic refresh after a synchronization: a 30-second cooldown on
    /// success, a one-minute back-off on failure. A failure also keeps or creates a pending change
    /// so the refresh is tried again.
    /// </summary>
    private void CompleteLibrarySynchronization(bool completed, DateTimeOffset now)
    {
        lock (synchronizationLock)
        {
            nextAutomaticRefresh = now + (completed
                ? SynchronizationCooldown : WatcherRetryInterval);
            nextPeriodicRefresh = now + SynchronizationInterval;
            if (!completed)
            {
                firstLibraryChange ??= now;
                lastLibraryChange ??= now;
            }
        }
    }

    /// <summary>
    /// One monitoring pass. It checks availability at most every ten seconds, drops the watcher
    /// while offline, makes sure a watcher exists while online, and starts a refresh when the
    /// schedule says one is due. Passes are skipped while another pass or any library work is
    /// running.
    /// </summary>
    internal async Task ProcessLibraryMonitoringAsync(DateTimeOffset now)
    {
        if (processingMonitoring || monitorStopped || IsWorking || !HasLibrary ||
            IsDemoLibrary || catalog is null)
            return;
        processingMonitoring = true;
        try
        {
            if (now >= nextAvailabilityCheck)
            {
                nextAvailabilityCheck = now + TimeSpan.FromSeconds(10);
                await CheckSourceAvailabilityAsync();
            }
            // Checked again because the availability check awaited and the state may have changed
            // meanwhile.
            if (monitorStopped || IsWorking || IsDemoLibrary)
                return;
            if (IsOffline)
            {
                DisposeLibraryWatcher();
                return;
            }
            EnsureLibraryWatcher(now);
            if (!CanRefreshLibrary)
                return;
            bool refresh;
            // For example, with `nextAutomaticRefresh` passed and changes first seen at 10 s and
            // last seen at 11 s, a pass at 13 s refreshes (quiet for 2 s). Without any changes, a
            // refresh waits for `nextPeriodicRefresh`.
            lock (synchronizationLock)
                refresh = now >= nextAutomaticRefresh && (
                    now >= nextPeriodicRefresh ||
                    firstLibraryChange is { } first && lastLibraryChange is { } last &&
                    (now - last >= ChangeQuietPeriod || now - first >= MaximumChangeDelay));
            if (refresh)
                await RefreshLibraryAsync();
        }
        finally
        {
            processingMonitoring = false;
        }
    }

    /// <summary>
    /// Removes the watcher and bumps the generation. While a root is still monitored, it marks a
    /// gap because file events during this time are lost.
    /// </summary>
    private void DisposeLibraryWatcher()
    {
        FileSystemWatcher? watcher;
        lock (synchronizationLock)
        {
            watcherGeneration++;
            watcher = libraryWatcher;
            libraryWatcher = null;
            watcherFaulted = false;
            watcherHadGap = synchronizedRoot is not null;
        }
        watcher?.Dispose();
    }

    /// <summary>
    /// Replaces a faulted watcher and starts creating a new one, at most once per retry interval
    /// and never while a creation is still running. The root and generation are captured under the
    /// lock so a later reset can mark the attempt as outdated.
    /// </summary>
    private void EnsureLibraryWatcher(DateTimeOffset now)
    {
        bool faulted;
        lock (synchronizationLock)
            faulted = watcherFaulted;
        if (faulted)
            DisposeLibraryWatcher();

        string? root;
        int generation;
        lock (synchronizationLock)
        {
            if (libraryWatcher is not null || !LibraryWatcherWork.IsCompleted ||
                now < nextWatcherAttempt)
                return;
            root = synchronizedRoot;
            generation = watcherGeneration;
            nextWatcherAttempt = now + WatcherRetryInterval;
        }
        if (root is not null)
            LibraryWatcherWork = CreateLibraryWatcherAsync(root, generation);
    }

    /// <summary>
    /// Plain content changes count as relevant only for JPEG files; creations and deletions count
    /// for any file that is not excluded.
    /// </summary>
    private void LibrarySourceChanged(object sender, FileSystemEventArgs e) =>
        RecordLibrarySourceChange(sender, e.FullPath,
            e.ChangeType != WatcherChangeTypes.Changed);

    /// <summary>
    /// A rename is recorded under both the old and the new path, so either one inside the library
    /// makes it relevant.
    /// </summary>
    private void LibrarySourceRenamed(object sender, RenamedEventArgs e)
    {
        RecordLibrarySourceChange(sender, e.OldFullPath, nameChanged: true);
        RecordLibrarySourceChange(sender, e.FullPath, nameChanged: true);
    }

    /// <summary>
    /// Events from a watcher that is no longer current, or that arrive when no root is monitored,
    /// are ignored. The nested call takes `synchronizationLock` again, which a `lock` on the same
    /// thread allows.
    /// </summary>
    private void RecordLibrarySourceChange(
        object sender, string path, bool nameChanged)
    {
        lock (synchronizationLock)
        {
            if (!ReferenceEquals(sender, libraryWatcher) || synchronizedRoot is not { } root ||
                !IsRelevantLibraryChange(root, path, nameChanged))
                return;
            RequestLibrarySynchronization(root, DateTimeOffset.UtcNow);
        }
    }

    /// <summary>
    /// A watcher error marks it faulted so the next pass replaces it, and records a change so the
    /// library is refreshed to cover the missed events.
    /// </summary>
    private void LibraryWatcherError(object sender, ErrorEventArgs e)
    {
        lock (synchronizationLock)
        {
            if (!ReferenceEquals(sender, libraryWatcher) || synchronizedRoot is not { } root)
                return;
            watcherFaulted = true;
            RequestLibrarySynchronization(root, DateTimeOffset.UtcNow);
            Trace.TraceWarning($"Bibliotheekwatcher onderbroken: {root}\n{e.GetException()}");
        }
    }

    /// <summary>
    /// Decides whether a watcher path can change the library. Paths outside the root and paths
    /// under an excluded folder are ignored. For example, root `C:\Lib` and path
    /// `C:\Lib\Trip\a.JPG` give the segments `Trip` and `a.JPG`, and the `.JPG` extension makes it
    /// relevant.
    /// </summary>
    internal static bool IsRelevantLibraryChange(string root, string path, bool nameChanged)
    {
        var relative = Path.GetRelativePath(root, path);
        if (Path.IsPathRooted(relative) || relative == ".." ||
            relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            return false;

        var names = relative.Split(
            [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
            StringSplitOptions.RemoveEmptyEntries);
        var exclusions = LibraryScanExclusions.Default;
        for (var index = 0; index < names.Length - 1; index++)
        {
            if (exclusions.ExcludesFolder(names[index]))
                return false;
        }

        // The last path segment is the file or folder the event is about; the earlier segments
        // were already checked against the folder exclusions.
        var name = names[^1];
        // The photo metadata file is relevant even when the exclusions below would skip it.
        if (name.Equals(PhotoMetadataStore.FileName, StringComparison.OrdinalIgnoreCase))
            return true;
        if (exclusions.ExcludesFile(name) || exclusions.ExcludesFolder(name))
            return false;
        // Any create, delete or rename of a name that is not excluded is relevant, as it may add
        // or remove a folder or photo; content changes count only for `.jpg` and `.jpeg` files.
        return nameChanged ||
               Path.GetExtension(name).Equals(".jpg", StringComparison.OrdinalIgnoreCase) ||
               Path.GetExtension(name).Equals(".jpeg", StringComparison.OrdinalIgnoreCase);
    }
}
