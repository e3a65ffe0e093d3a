using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Taltelin.App.Services;
using Taltelin.Core.Editing;
using Taltelin.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Taltelin.App.ViewModels;

/// <summary>
/// The viewer and editor of one photo out of a snapshot of the visible photos. An edit session holds
/// the pending edits; only Apply hands them to the photo, whose change MainViewModel saves.
/// </summary>
public sealed partial class ViewerViewModel : ViewModelBase
{
    /// <summary>
    /// The long edge decoded first. RequestDisplayResolution asks for more once the photo is shown
    /// larger.
    /// </summary>
    private const int DefaultEdge = 2560;
    private const string LoadFailureMessage = "De foto kon niet worden geladen.";
    private static readonly string[] editNames =
        [nameof(Crop), nameof(Rotation), nameof(Brightness), nameof(Contrast), nameof(Saturation), nameof(Warmth), nameof(Sharpen)];
    private readonly IViewerImageLoader loader;
    private readonly Action close;
    private readonly IPhotoInformationReader reader = new PhotoInformationReader();
    private List<PhotoViewModel> sequence = [];
    private BitmapSource? loaded;
    private ImageSource? rendered;
    private int requestedEdge;
    private bool informationRequested;
    private bool libraryBusy;
    /// <summary>
    /// The pending edits while editing, null otherwise.
    /// </summary>
    private PhotoEditSettings? session;
    private CancellationTokenSource? loadCancellation, informationCancellation, renderCancellation;

    public ViewerViewModel(IViewerImageLoader loader, Action close)
    {
        this.loader = loader;
        this.close = close;
    }

    [ObservableProperty]
    public partial PhotoViewModel? CurrentPhoto { get; private set; }

    [ObservableProperty]
    public partial bool IsEditing { get; private set; }

    [ObservableProperty]
    public partial bool IsFullscreen { get; private set; }

    [ObservableProperty]
    public partial bool IsInfoOpen { get; set; }

    [ObservableProperty]
    public partial bool IsLocationOpen { get; set; }

    [ObservableProperty]
    public partial bool IsComparing { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLocation), nameof(LatitudeCopyText), nameof(LongitudeCopyText),
        nameof(CoordinatesCopyText), nameof(LocationMapUri))]
    public partial PhotoInformation? Information { get; private set; }

    [ObservableProperty]
    public partial string? InformationMessage { get; set; }

    [ObservableProperty]
    public partial string? LocationMessage { get; set; }

    /// <summary>
    /// What the surface shows: the original while comparing, otherwise the render of the edits
    /// (without the crop while editing, as the surface draws it).
    /// </summary>
    [ObservableProperty]
    public partial ImageSource? Image { get; private set; }

    /// <summary>
    /// The original pixels across Image, so the surface's 100 % is one photo pixel per screen pixel.
    /// </summary>
    [ObservableProperty]
    public partial double PixelWidth { get; private set; }

    public bool HasLocation => PhotoExif.IsValidLocation(Information?.Latitude, Information?.Longitude);
    public string? LatitudeCopyText => HasLocation ? Coordinate(Information!.Latitude!.Value) : null;
    public string? LongitudeCopyText => HasLocation ? Coordinate(Information!.Longitude!.Value) : null;
    public string? CoordinatesCopyText => HasLocation ? $"{LatitudeCopyText}, {LongitudeCopyText}" : null;
    public Uri? LocationMapUri => HasLocation
        ? new($"https://www.openstreetmap.org/?mlat={LatitudeCopyText}&mlon={LongitudeCopyText}#map=16/{LatitudeCopyText}/{LongitudeCopyText}")
        : null;

    private static string Coordinate(double value) => value.ToString("0.000000", CultureInfo.InvariantCulture);

    // The edit values of the session, for the editing panel.
    public Rect Crop => session?.Crop is { } crop ? new(crop.X, crop.Y, crop.Width, crop.Height) : new(0, 0, 1, 1);

    public double Rotation
    {
        get => session?.RotationDegrees ?? 0;
        set => Edit(edits => new(edits.Crop, value, edits.Adjustments, edits.QuarterTurns, edits.FlipHorizontal, edits.FlipVertical));
    }

    private PhotoAdjustments Adjustments => session?.Adjustments ?? PhotoAdjustments.None;
    public double Brightness { get => Adjustments.Brightness; set => Adjust(new(value, Contrast, Saturation, Warmth, Sharpen)); }
    public double Contrast { get => Adjustments.Contrast; set => Adjust(new(Brightness, value, Saturation, Warmth, Sharpen)); }
    public double Saturation { get => Adjustments.Saturation; set => Adjust(new(Brightness, Contrast, value, Warmth, Sharpen)); }
    public double Warmth { get => Adjustments.Warmth; set => Adjust(new(Brightness, Contrast, Saturation, value, Sharpen)); }
    public double Sharpen { get => Adjustments.Sharpen; set => Adjust(new(Brightness, Contrast, Saturation, Warmth, value)); }

    private void Adjust(PhotoAdjustments adjustments) =>
        Edit(edits => new(edits.Crop, edits.RotationDegrees, adjustments, edits.QuarterTurns, edits.FlipHorizontal, edits.FlipVertical));

    private void Edit(Func<PhotoEditSettings, PhotoEditSettings> change)
    {
        if (session is not null) SetSession(change(session));
    }

    private void SetSession(PhotoEditSettings? edits)
    {
        session = edits;
        foreach (var name in editNames) OnPropertyChanged(name);
        _ = RenderAsync();
    }

    /// <summary>
    /// Shows photo with sequence as the Previous/Next order. The sequence is copied, so later filtering
    /// or sorting reaches the viewer only through ReconcileAsync.
    /// </summary>
    public Task OpenAsync(PhotoViewModel photo, IEnumerable<PhotoViewModel> sequence)
    {
        this.sequence = sequence.ToList();
        return ShowAsync(photo);
    }

    /// <summary>
    /// Takes the refiltered or resorted sequence. A current photo that left it gives way to its nearest
    /// old neighbour still visible, the next one first; without one the viewer closes. A refresh brings
    /// new view models, so photos are matched by path and the current one moves to its new model.
    /// </summary>
    public async Task ReconcileAsync(IEnumerable<PhotoViewModel> sequence)
    {
        var previous = this.sequence;
        this.sequence = sequence.ToList();
        if (CurrentPhoto is not { } current || this.sequence.Contains(current))
        {
            UpdateCommands();
            return;
        }
        var visible = this.sequence.DistinctBy(photo => photo.Model.FilePath).ToDictionary(photo => photo.Model.FilePath);
        var index = previous.IndexOf(current);
        var neighbour = previous.Skip(index + 1).Concat(previous.Take(Math.Max(0, index)).Reverse()).Prepend(current)
            .Select(photo => visible.GetValueOrDefault(photo.Model.FilePath)).FirstOrDefault(photo => photo is not null);
        if (neighbour is null) Close();
        else await ShowAsync(neighbour);
    }

    private async Task ShowAsync(PhotoViewModel photo)
    {
        CancelWork();
        IsComparing = false;
        session = null;
        IsEditing = false;
        loaded = null;
        requestedEdge = DefaultEdge;
        informationRequested = false;
        InformationMessage = null;
        LocationMessage = null;
        CurrentPhoto = photo;
        // The index's details show at once; the reader's full details follow on request.
        Information = PhotoInformation.ForPhoto(photo.Snapshot);
        UpdateCommands();
        SetSession(null);
        if (IsInfoOpen || IsLocationOpen) RequestInformation();
        await LoadAsync(photo, DefaultEdge);
    }

    private async Task LoadAsync(PhotoViewModel photo, int maximumEdge)
    {
        loadCancellation?.Cancel();
        var cancellation = loadCancellation = new CancellationTokenSource();
        try
        {
            var image = await loader.TryLoadAsync(photo.Model, maximumEdge, cancellation.Token);
            if (cancellation.IsCancellationRequested || !ReferenceEquals(photo, CurrentPhoto)) return;
            if (image is null)
            {
                InformationMessage = LoadFailureMessage;
                return;
            }
            loaded = image;
            await RenderAsync();
        }
        catch (Exception exception) when (ImageDecoder.IsExpectedFailure(exception))
        {
            await ImageLoadDiagnostics.ReportAsync(photo.Model, exception);
            if (!cancellation.IsCancellationRequested && ReferenceEquals(photo, CurrentPhoto))
                InformationMessage = LoadFailureMessage;
        }
    }

    /// <summary>
    /// Renders the session (uncropped) or the photo's edits. Transforms alone render at once;
    /// adjustments render on a worker, and a newer render cancels an older one.
    /// </summary>
    private async Task RenderAsync()
    {
        renderCancellation?.Cancel();
        var image = loaded;
        var edits = session ?? CurrentPhoto?.Edits;
        var uncropped = session is not null;
        if (image is null || edits is null)
            rendered = null;
        else if (edits.Adjustments == PhotoAdjustments.None)
            rendered = PhotoPreviewRenderer.TryRender(image, edits, uncropped, CancellationToken.None);
        else
        {
            var cancellation = renderCancellation = new CancellationTokenSource();
            try
            {
                var result = await Task.Run(() => PhotoPreviewRenderer.TryRender(image, edits, uncropped, cancellation.Token));
                if (cancellation.IsCancellationRequested) return;
                rendered = result;
            }
            catch (Exception exception) when (ImageDecoder.IsExpectedFailure(exception))
            {
                if (!cancellation.IsCancellationRequested && CurrentPhoto is { } photo)
                    await ImageLoadDiagnostics.ReportAsync(photo.Model, exception);
                return;
            }
        }
        UpdateImage();
    }

    private void UpdateImage()
    {
        Image = IsComparing ? loaded : rendered;
        // Original pixels per device-independent unit of the decode, times the shown width.
        PixelWidth = Image is null || loaded is null ? 0 : Image.Width * ImageDecoder.GetOriginalPixelWidth(loaded) / loaded.Width;
    }

    partial void OnIsComparingChanged(bool value) => UpdateImage();

    /// <summary>
    /// Decodes more pixels when the photo is shown wider, in screen pixels, than the decode holds,
    /// up to the original size.
    /// </summary>
    public void RequestDisplayResolution(double displayedPixelWidth)
    {
        if (CurrentPhoto is not { } photo || loaded is not { } image || Image is not { } shown) return;
        var decoded = shown.Width * image.PixelWidth / image.Width;
        var original = ImageDecoder.GetOriginalPixelWidth(image);
        if (displayedPixelWidth <= decoded + 1 || image.PixelWidth >= original) return;
        var edge = (int)Math.Ceiling(Math.Max(image.PixelWidth, image.PixelHeight)
            * Math.Min(displayedPixelWidth / decoded, (double)original / image.PixelWidth));
        if (edge <= requestedEdge) return;
        requestedEdge = edge;
        _ = LoadAsync(photo, edge);
    }

    /// <summary>
    /// Reads the full details of the current photo once (again after a failure or a reload).
    /// </summary>
    public void RequestInformation()
    {
        if (CurrentPhoto is not { } photo || informationRequested) return;
        informationRequested = true;
        _ = ReadInformationAsync(photo);
    }

    private async Task ReadInformationAsync(PhotoViewModel photo)
    {
        informationCancellation?.Cancel();
        var cancellation = informationCancellation = new CancellationTokenSource();
        try
        {
            var information = await reader.ReadAsync(photo.Model, cancellation.Token);
            if (information is not null && !cancellation.IsCancellationRequested && ReferenceEquals(photo, CurrentPhoto))
                Information = information;
        }
        catch (Exception exception) when (ImageDecoder.IsExpectedFailure(exception) || exception is OperationCanceledException)
        {
            if (cancellation.IsCancellationRequested || !ReferenceEquals(photo, CurrentPhoto)) return;
            informationRequested = false;
            InformationMessage = "De fotogegevens konden niet worden gelezen.";
        }
    }

    // The information and location panels share one place, so one opening closes the other.
    partial void OnIsInfoOpenChanged(bool value)
    {
        if (!value) return;
        IsLocationOpen = false;
        RequestInformation();
    }

    partial void OnIsLocationOpenChanged(bool value)
    {
        if (!value) return;
        IsInfoOpen = false;
        RequestInformation();
    }

    /// <summary>
    /// Dragging changes only the overlay's crop, so nothing renders again.
    /// </summary>
    public void DragCrop(CropHandle handle, double dx, double dy)
    {
        if (session is not { } edits) return;
        session = new(CropGeometry.Drag(edits.Crop, handle, dx, dy), edits.RotationDegrees, edits.Adjustments,
            edits.QuarterTurns, edits.FlipHorizontal, edits.FlipVertical);
        OnPropertyChanged(nameof(Crop));
    }

    /// <summary>
    /// Called after a tool changed CurrentPhoto.Edits: a session would be stale, so it ends, and the
    /// photo renders again.
    /// </summary>
    public void RefreshCurrentEdits() => EndEditing();

    /// <summary>
    /// Blocks editing, reloading and favourite changes while the library is busy.
    /// </summary>
    public void SetLibraryBusy(bool busy)
    {
        libraryBusy = busy;
        UpdateCommands();
    }

    // CanModify can return after SetLibraryBusy(false) (an export ends that way), so it is followed too.
    partial void OnCurrentPhotoChanged(PhotoViewModel? oldValue, PhotoViewModel? newValue)
    {
        if (oldValue is not null) oldValue.PropertyChanged -= CurrentPhotoChanged;
        if (newValue is not null) newValue.PropertyChanged += CurrentPhotoChanged;
        UpdateCommands();
    }

    private void CurrentPhotoChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PhotoViewModel.CanModify)) UpdateCommands();
    }

    partial void OnIsEditingChanged(bool value) => UpdateCommands();

    private void UpdateCommands()
    {
        PreviousCommand.NotifyCanExecuteChanged();
        NextCommand.NotifyCanExecuteChanged();
        ToggleEditCommand.NotifyCanExecuteChanged();
        ReloadCommand.NotifyCanExecuteChanged();
        ToggleFavoriteCommand.NotifyCanExecuteChanged();
    }

    private int Index => CurrentPhoto is null ? -1 : sequence.IndexOf(CurrentPhoto);

    [RelayCommand(CanExecute = nameof(CanGoPrevious))]
    private void Previous() => _ = ShowAsync(sequence[Index - 1]);

    private bool CanGoPrevious() => !IsEditing && Index > 0;

    [RelayCommand(CanExecute = nameof(CanGoNext))]
    private void Next() => _ = ShowAsync(sequence[Index + 1]);

    private bool CanGoNext() => !IsEditing && Index is >= 0 and var index && index < sequence.Count - 1;

    /// <summary>
    /// Leaves the viewer: ends editing, comparison and fullscreen, cancels the loads and lets go of the
    /// photo before the close callback hides the viewer.
    /// </summary>
    [RelayCommand]
    private void Close()
    {
        CancelWork();
        IsComparing = false;
        session = null;
        IsEditing = false;
        IsFullscreen = false;
        loaded = null;
        sequence = [];
        CurrentPhoto = null;
        Information = null;
        SetSession(null);
        close();
    }

    private void CancelWork()
    {
        loadCancellation?.Cancel();
        informationCancellation?.Cancel();
        renderCancellation?.Cancel();
    }

    [RelayCommand]
    private void ToggleFullscreen() => IsFullscreen = !IsFullscreen;

    [RelayCommand(CanExecute = nameof(CanToggleEdit))]
    private void ToggleEdit()
    {
        if (IsEditing)
        {
            EndEditing();
            return;
        }
        if (CurrentPhoto is null) return;
        IsInfoOpen = false;
        IsLocationOpen = false;
        SetSession(CurrentPhoto.Edits);
        IsEditing = true;
    }

    private bool CanToggleEdit() => IsEditing || CurrentPhoto is { CanModify: true } && !libraryBusy;

    [RelayCommand(CanExecute = nameof(CanReload))]
    private void Reload()
    {
        if (CurrentPhoto is not { } photo) return;
        // Cancelled first, so the invalidated request does not report the running load as failed.
        CancelWork();
        loader.Invalidate(photo.Model);
        _ = ShowAsync(photo);
    }

    private bool CanReload() => CurrentPhoto is not null && !IsEditing && !libraryBusy;

    [RelayCommand(CanExecute = nameof(CanToggleFavorite))]
    private void ToggleFavorite()
    {
        // The F key executes without asking CanExecute.
        if (CanToggleFavorite()) CurrentPhoto!.IsFavorite = !CurrentPhoto.IsFavorite;
    }

    private bool CanToggleFavorite() => CurrentPhoto is { CanModify: true } && !libraryBusy;

    /// <summary>
    /// Hands the session to the photo; MainViewModel.PhotoChanged then saves it.
    /// </summary>
    [RelayCommand]
    private void Apply()
    {
        if (CurrentPhoto is not null && session is not null) CurrentPhoto.Edits = session;
        EndEditing();
    }

    [RelayCommand]
    private void Cancel() => EndEditing();

    [RelayCommand]
    private void Reset() => Edit(_ => PhotoEditSettings.Original);

    [RelayCommand]
    private void RotateLeft() => Edit(edits => CropGeometry.RotateQuarterTurn(edits, false));

    [RelayCommand]
    private void RotateRight() => Edit(edits => CropGeometry.RotateQuarterTurn(edits, true));

    [RelayCommand]
    private void MirrorHorizontal() => Edit(edits => CropGeometry.Mirror(edits, true));

    [RelayCommand]
    private void MirrorVertical() => Edit(edits => CropGeometry.Mirror(edits, false));

    private void EndEditing()
    {
        IsComparing = false;
        SetSession(null);
        IsEditing = false;
    }
}
