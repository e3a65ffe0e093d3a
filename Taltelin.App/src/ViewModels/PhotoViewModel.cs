/*
 * Wraps one photo record for the UI, keeping editable copies of favorite state, edits, capture
 * date, location and pixel size, and folding them back into a record through Snapshot. The
 * Thumbnail getter drives all image work. On a cache hit it returns the source as is, renders
 * edits without adjustments inline, or starts a gated background render for adjustments. On a
 * cache miss it starts a load. Both background paths end by raising a Thumbnail change so the view
 * reads the getter again, while CanModify and SetThumbnailActive gate loading and cancel work in
 * flight.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Taltelin.App.Services;
using Taltelin.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Taltelin.App.ViewModels;

public sealed partial class PhotoViewModel : ViewModelBase
{
    private static readonly ThumbnailImageLoader DefaultThumbnails = new();
    /// <summary>
    /// Static, so it is shared by every instance: at most two adjustment renders run at the same
    /// time across all photos.
    /// </summary>
    private static readonly SemaphoreSlim renderGate = new(2, 2);
    private readonly ThumbnailImageLoader thumbnails;
    private DateTime? capturedAt;
    private bool isFavorite;
    private PhotoEditSettings edits;
    private ImageSource? renderedThumbnail;
    /// <summary>
    /// Bitmap instance and edits of the current or pending render; a finished render is stored only
    /// while this still matches.
    /// </summary>
    private (BitmapSource Source, PhotoEditSettings Edits)? renderedKey;
    private CancellationTokenSource? renderCancellation;
    /// <summary>
    /// Used until a bitmap with positive width and height has been seen.
    /// </summary>
    private double sourceAspectRatio = 3.0 / 2.0;
    private bool thumbnailLoading;
    /// <summary>
    /// Set when the last load found nothing, so repeated getter reads do not start a new load each
    /// time until a refresh, resume or CanModify change clears it.
    /// </summary>
    private bool thumbnailMiss;
    private bool thumbnailActive = true;
    private CancellationTokenSource? thumbnailCancellation;

    public PhotoViewModel(Photo model, bool favorite, ThumbnailImageLoader? thumbnailLoader = null)
    {
        Model = model;
        InitialFavorite = favorite;
        FileSize = model.FileSize;
        PixelWidth = model.PixelWidth;
        PixelHeight = model.PixelHeight;
        // True only when both dimensions are known and positive.
        HasReadDetails = model.PixelWidth is > 0
            && model.PixelHeight is > 0;
        capturedAt = model.CapturedAt;
        CaptureDateRead = model.CaptureDateRead;
        Latitude = model.HasLocation ? model.Latitude : null;
        Longitude = model.HasLocation ? model.Longitude : null;
        GpsRead = model.GpsRead;
        isFavorite = favorite;
        edits = model.Edits;
        thumbnails = thumbnailLoader ?? DefaultThumbnails;
        // Starts completed so awaiting it before any render returns at once.
        ThumbnailRenderWork = Task.CompletedTask;
    }

    public Photo Model { get; }

    /// <summary>
    /// Returns the same Model instance when every tracked value still matches, and a copy with the
    /// current values otherwise.
    /// </summary>
    internal Photo Snapshot => Model.IsFavorite == IsFavorite && Model.Edits == Edits
            && Model.CapturedAt == CapturedAt && Model.CaptureDateRead == CaptureDateRead
            && Model.GpsRead == GpsRead && Model.Latitude == Latitude && Model.Longitude == Longitude
            && Model.PixelWidth == PixelWidth && Model.PixelHeight == PixelHeight
        ? Model
        : Model with
        {
            IsFavorite = IsFavorite,
            Edits = Edits,
            CapturedAt = CapturedAt,
            CaptureDateRead = CaptureDateRead,
            GpsRead = GpsRead,
            Latitude = Latitude,
            Longitude = Longitude,
            PixelWidth = PixelWidth,
            PixelHeight = PixelHeight
        };

    internal bool InitialFavorite { get; }

    public string FileName => Model.FileName;
    public long? FileSize { get; private set; }
    public int? PixelWidth { get; private set; }
    public int? PixelHeight { get; private set; }
    internal bool HasReadDetails { get; private set; }

    /// <summary>
    /// Example: 3,670,016 bytes / 1,048,576 = 3.5, formatted with the Dutch culture as "3,5 MB".
    /// </summary>
    public string FileSizeMegabytes => FileSize is { } bytes
        ? (bytes / 1_048_576.0).ToString("0.0", System.Globalization.CultureInfo.GetCultureInfo("nl-NL")) + " MB"
        : "";

    public string ResolutionLabel => PixelWidth is > 0 && PixelHeight is > 0
        ? $"{PixelWidth} × {PixelHeight} px"
        : "";

    internal void ApplyDetails(PhotoInformation information)
    {
        HasReadDetails = true;
        // File size keeps its previous value when the new information has none, but width and
        // height are overwritten even when null.
        FileSize = information.FileSize ?? FileSize;
        PixelWidth = information.PixelWidth;
        PixelHeight = information.PixelHeight;
        OnPropertyChanged(nameof(FileSizeMegabytes));
        OnPropertyChanged(nameof(ResolutionLabel));
    }

    public string AlbumName => Model.Album.Name;
    internal bool CaptureDateRead { get; private set; }
    internal DateTime? CapturedAt => capturedAt;
    public DateTime SortDate => capturedAt ?? Model.TakenAt;
    public double? Latitude { get; private set; }
    public double? Longitude { get; private set; }
    internal bool GpsRead { get; private set; }
    public bool HasLocation => PhotoExif.IsValidLocation(Latitude, Longitude);

    internal void ApplyExif(Photo metadata)
    {
        // Pixel size is replaced only when the metadata has positive dimensions; otherwise the
        // known size stays.
        if (metadata.PixelWidth is > 0 && metadata.PixelHeight is > 0)
            ApplyDetails(PhotoInformation.ForPhoto(metadata));
        capturedAt = metadata.CapturedAt;
        CaptureDateRead = metadata.CaptureDateRead;
        OnPropertyChanged(nameof(SortDate));
        Latitude = metadata.HasLocation ? metadata.Latitude : null;
        Longitude = metadata.HasLocation ? metadata.Longitude : null;
        GpsRead = metadata.GpsRead;
        OnPropertyChanged(nameof(Latitude));
        OnPropertyChanged(nameof(Longitude));
        OnPropertyChanged(nameof(HasLocation));
    }

    public bool IsFavorite
    {
        get => isFavorite;
        set
        {
            // Writes are dropped without notification while CanModify is false.
            if (CanModify) SetProperty(ref isFavorite, value);
        }
    }

    public PhotoEditSettings Edits
    {
        get => edits;
        set
        {
            // SetProperty returns false for equal edits, so assigning the same edits keeps the
            // current render.
            if (!CanModify || !SetProperty(ref edits, value)) return;
            ClearThumbnailRendering();
            OnPropertyChanged(nameof(HasEdits));
            OnPropertyChanged(nameof(ThumbnailAspectRatio));
            OnPropertyChanged(nameof(Thumbnail));
        }
    }

    public bool HasEdits => Edits != PhotoEditSettings.Original;

    /// <summary>
    /// Odd quarter turns swap width and height. Example: source 1.5 with one turn gives 1/1.5 ≈
    /// 0.667; crop width 0.5 and height 1 then give about 0.333.
    /// </summary>
    public double ThumbnailAspectRatio => (Edits.QuarterTurns % 2 == 0 ? sourceAspectRatio : 1.0 / sourceAspectRatio) * Edits.Crop.Width / Edits.Crop.Height;

    private void UpdateAspectRatio(BitmapSource? source)
    {
        if (source is { Width: > 0, Height: > 0 })
            SetProperty(ref sourceAspectRatio, source.Width / source.Height, nameof(ThumbnailAspectRatio));
    }

    public string ModificationHint => CanModify ? "Favoriet wijzigen" : "De bronlocatie is offline. Wijzigen is niet beschikbaar.";

    internal Task ThumbnailRenderWork { get; private set; }

    /// <summary>
    /// Deactivating cancels any load and render. Resuming from inactive clears the error and miss
    /// flags so the next getter read may load again.
    /// </summary>
    public void SetThumbnailActive(bool active)
    {
        var resumed = active && !thumbnailActive;
        thumbnailActive = active;
        if (!active)
        {
            thumbnailCancellation?.Cancel();
            ClearThumbnailRendering();
            return;
        }
        if (resumed)
        {
            HasThumbnailError = false;
            thumbnailMiss = false;
        }
        OnPropertyChanged(nameof(Thumbnail));
    }

    [ObservableProperty] private bool hasThumbnailError;

    [RelayCommand]
    private async Task RetryThumbnailAsync()
    {
        // RefreshThumbnail raises Thumbnail, whose getter may already start a load; only if none
        // started is one awaited here.
        if (thumbnailLoading || !thumbnailActive || !CanModify) return;
        RefreshThumbnail();
        if (!thumbnailLoading) await LoadThumbnailAsync();
    }

    public void RefreshThumbnail()
    {
        thumbnailCancellation?.Cancel();
        thumbnailMiss = false;
        // Dropping the cached entry makes the next TryGet miss, forcing a fresh load.
        thumbnails.Invalidate(Model);
        ClearThumbnailRendering();
        HasThumbnailError = false;
        OnPropertyChanged(nameof(Thumbnail));
    }

    public ImageSource? Thumbnail
    {
        get
        {
            if (thumbnails.TryGet(Model, out var source, !CanModify))
            {
                UpdateAspectRatio(source);
                if (Edits == PhotoEditSettings.Original) return source;
                if (Edits.Adjustments == PhotoAdjustments.None)
                    return PhotoPreviewRenderer.Render(source, Edits);
                var key = (source, Edits);
                // Same bitmap and edits: returns the stored render, which is still null while the
                // render runs.
                if (renderedKey == key) return renderedThumbnail;
                // No new render is started while inactive or after a render error; the view gets
                // null.
                if (!thumbnailActive || HasThumbnailError) return null;
                ClearThumbnailRendering();
                renderedKey = key;
                var cancellation = renderCancellation = new CancellationTokenSource();
                ThumbnailRenderWork = RenderThumbnailAsync(source, Edits, cancellation);
                // Null right after ClearThumbnailRendering; the render's finally block raises
                // Thumbnail once the result is stored.
                return renderedThumbnail;
            }
            // Fire-and-forget load, started only when active, idle, with no prior miss and no
            // error.
            if (thumbnailActive && !thumbnailLoading && !thumbnailMiss && !HasThumbnailError)
                _ = LoadThumbnailAsync();
            return null;
        }
    }

    /// <summary>
    /// After this, a pending render's result no longer matches renderedKey and is not stored.
    /// </summary>
    private void ClearThumbnailRendering()
    {
        renderCancellation?.Cancel();
        renderedKey = null;
        renderedThumbnail = null;
    }

    private async Task RenderThumbnailAsync(BitmapSource source, PhotoEditSettings settings,
        CancellationTokenSource cancellation)
    {
        var entered = false;
        try
        {
            // entered records whether a gate slot must be released in finally.
            await renderGate.WaitAsync();
            entered = true;
            if (cancellation.IsCancellationRequested) return;
            var rendered = await Task.Run(() =>
                PhotoPreviewRenderer.TryRender(source, settings, false, cancellation.Token));
            // Keeps the result only if not cancelled and the key still holds the same bitmap
            // instance and equal edits.
            if (rendered is not null && !cancellation.IsCancellationRequested
                && renderedKey is var requested && ReferenceEquals(requested?.Source, source)
                && requested?.Edits == settings)
            {
                renderedThumbnail = rendered;
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception ex)
        {
            await ImageLoadDiagnostics.ReportAsync(Model, ex);
            // An error set here stops the getter from retrying the render until it is cleared.
            if (!cancellation.IsCancellationRequested) HasThumbnailError = true;
        }
        finally
        {
            if (entered) renderGate.Release();
            // A newer render may already have replaced the field, so it is cleared only if it
            // still holds this token.
            if (ReferenceEquals(renderCancellation, cancellation)) renderCancellation = null;
            cancellation.Dispose();
            // Stale renders raise no notification; only a render whose key still matches prompts a
            // new read.
            if (thumbnailActive && renderedKey is var key && ReferenceEquals(key?.Source, source) && key?.Edits == settings)
                OnPropertyChanged(nameof(Thumbnail));
        }
    }

    private async Task LoadThumbnailAsync()
    {
        thumbnailLoading = true;
        using var cancellation = new CancellationTokenSource();
        thumbnailCancellation = cancellation;
        // Captured so that if CanModify changes during the load, the result flags below are not
        // written.
        var allowSource = CanModify;
        try
        {
            var loaded = await thumbnails.TryLoadAsync(Model, cancellation.Token, allowSource);
            if (loaded && thumbnails.TryGet(Model, out var source, !CanModify)) UpdateAspectRatio(source);
            if (!cancellation.IsCancellationRequested && allowSource == CanModify)
            {
                thumbnailMiss = !loaded;
                // A failed load counts as an error only when the source was allowed; otherwise it
                // is just a miss.
                HasThumbnailError = !loaded && allowSource;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ImageDecoder.IsExpectedFailure(ex)) { HasThumbnailError = true; }
        finally
        {
            thumbnailCancellation = null;
            thumbnailLoading = false;
            // Lets the getter pick up the newly cached image or fall back to null.
            OnPropertyChanged(nameof(Thumbnail));
        }
    }

    [ObservableProperty] private bool canModify = true;

    partial void OnCanModifyChanged(bool value)
    {
        // A change of mode clears miss and error so the thumbnail is tried again; turning
        // modification off also cancels a running load.
        thumbnailMiss = false;
        if (!value) thumbnailCancellation?.Cancel();
        HasThumbnailError = false;
        OnPropertyChanged(nameof(ModificationHint));
        OnPropertyChanged(nameof(Thumbnail));
    }
}
