using CommunityToolkit.Mvvm.ComponentModel;
using Taltelin.Core.Models;

namespace Taltelin.App.ViewModels;

/// <summary>
/// The export options; one instance lives with MainViewModel, which saves them with the user settings.
/// </summary>
public sealed partial class ExportViewModel : ViewModelBase
{
    private PhotoViewModel[] scopePhotos = [];
    private PhotoViewModel[] selectedPhotos = [];

    [ObservableProperty] private string destinationFolder = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsJpeg))]
    private string fileFormat = "JPEG";

    [ObservableProperty] private int jpegQuality = 100;
    [ObservableProperty] private bool resizePhotos;
    [ObservableProperty] private int maximumLongEdge = 2048;
    [ObservableProperty] private string? errorMessage;
    [ObservableProperty] private string title = "";
    [ObservableProperty] private ExportPhotoScope scope;
    [ObservableProperty] private IReadOnlyList<ScopeOption> scopeOptions = [];

    public bool IsJpeg => FileFormat == "JPEG";

    public sealed record ScopeOption(ExportPhotoScope Scope, string Label);

    /// <summary>
    /// scopePhotos are the photos the filters show, apart from the favourites filter, which comes as
    /// a flag and preselects Favorites. The selection wins when photos are selected.
    /// </summary>
    public void ConfigureScope(IEnumerable<PhotoViewModel> scopePhotos, IEnumerable<PhotoViewModel> selectedPhotos, bool favoritesOnly, string title)
    {
        this.scopePhotos = scopePhotos.ToArray();
        // The selection is MainViewModel's live set, so it is copied.
        this.selectedPhotos = selectedPhotos.ToArray();
        Title = title;
        ScopeOptions =
        [
            new(ExportPhotoScope.All, "Alle foto's (" + PhotoCountText.Number(this.scopePhotos.Length) + ")"),
            new(ExportPhotoScope.Favorites, "Favorieten (" + PhotoCountText.Number(this.scopePhotos.Count(photo => photo.IsFavorite)) + ")"),
            new(ExportPhotoScope.Selected, "Selectie (" + PhotoCountText.Number(this.selectedPhotos.Length) + ")"),
        ];
        Scope = this.selectedPhotos.Length > 0 ? ExportPhotoScope.Selected
            : favoritesOnly ? ExportPhotoScope.Favorites
            : ExportPhotoScope.All;
    }

    /// <summary>
    /// The chosen photos as they are now, so the export renders today's edits.
    /// </summary>
    public Photo[] CapturePhotos() => (Scope switch
    {
        ExportPhotoScope.Selected => selectedPhotos,
        ExportPhotoScope.Favorites => scopePhotos.Where(photo => photo.IsFavorite),
        _ => scopePhotos,
    }).Select(photo => photo.Snapshot).ToArray();
}
