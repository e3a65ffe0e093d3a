using Taltelin.Core.Models;

namespace Taltelin.Storage;

/// <summary>Per-user app preferences.</summary>
public sealed record UserSettings(
    string? LastUsedLibraryPath = null,
    bool UseDemoLibrary = false,
    double SidebarWidth = 228d,
    bool AlwaysChooseLibrary = false,
    PhotoViewMode ViewMode = PhotoViewMode.Grid,
    int ThumbnailSize = 2,
    PhotoSortField SortField = PhotoSortField.Date,
    PhotoSortDirection SortDirection = PhotoSortDirection.Descending,
    PhotoSortDirection AlbumSortDirection = PhotoSortDirection.Descending,
    string ExportFolder = "",
    string ExportFormat = "JPEG",
    int ExportJpegQuality = 100,
    bool ExportResize = false,
    int ExportMaximumLongEdge = 2048,
    AppTheme Theme = AppTheme.Dark);
