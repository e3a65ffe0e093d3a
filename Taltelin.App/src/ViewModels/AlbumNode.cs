/*
 * Keeps per-album photo tallies current as photos change. The constructor snapshots the photos,
 * computes the favorite, edited and located counts, and subscribes to each photo's
 * PropertyChanged. Each relevant notification becomes per-count deltas of -1, 0 or +1. Those
 * deltas are raised as property changes on this node and forwarded through CountsChanged, so a
 * parent can adjust its own totals. Dispose detaches the handler from every photo.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using Taltelin.Core.Models;

using CommunityToolkit.Mvvm.ComponentModel;

namespace Taltelin.App.ViewModels;

public sealed partial class AlbumNode : ViewModelBase, IDisposable
{
    private readonly PhotoViewModel[] photos;
    /// <summary>
    /// Edited and located photos are kept as sets, so a repeated notification with an unchanged
    /// value gives a zero delta: setting HasEdits true twice adds once (+1), then Add returns false
    /// (0).
    /// </summary>
    private readonly HashSet<PhotoViewModel> editedPhotos = new();
    private readonly HashSet<PhotoViewModel> locatedPhotos = new();
    private readonly PropertyChangedEventHandler photoChanged;
    /// <summary>
    /// Favorites are a plain counter that moves by one on each IsFavorite notification rather than
    /// being recomputed.
    /// </summary>
    private int favoriteCount;

    internal event Action<int, int, int>? CountsChanged;

    public AlbumNode(
        Album album,
        IEnumerable<PhotoViewModel>? photos = null)
    {
        Album = album;
        this.photos = photos?.ToArray() ?? [];
        favoriteCount = this.photos.Count(photo => photo.IsFavorite);
        editedPhotos.UnionWith(this.photos.Where(photo => photo.HasEdits));
        locatedPhotos.UnionWith(this.photos.Where(photo => photo.HasLocation));
        // The delegate is stored so Dispose removes the same handler instance that the constructor
        // added.
        photoChanged = OnPhotoChanged;

        foreach (var item in this.photos)
        {
            item.PropertyChanged += photoChanged;
        }
    }

    private void OnPhotoChanged(
        object? sender,
        PropertyChangedEventArgs e)
    {
        if (sender is not PhotoViewModel photo)
        {
            return;
        }

        var favoriteDelta = 0;
        var editedDelta = 0;
        var locationDelta = 0;

        if (e.PropertyName == nameof(PhotoViewModel.IsFavorite))
        {
            favoriteDelta = photo.IsFavorite ? 1 : -1;
            favoriteCount += favoriteDelta;
            OnPropertyChanged(nameof(FavoriteCount));
        }
        else if (e.PropertyName == nameof(PhotoViewModel.HasEdits))
        {
            editedDelta = photo.HasEdits
                ? editedPhotos.Add(photo) ? 1 : 0
                : editedPhotos.Remove(photo) ? -1 : 0;
        }
        else if (e.PropertyName == nameof(PhotoViewModel.HasLocation))
        {
            locationDelta = photo.HasLocation
                ? locatedPhotos.Add(photo) ? 1 : 0
                : locatedPhotos.Remove(photo) ? -1 : 0;
        }

        // No tally changed, so neither property notifications nor CountsChanged are raised.
        if (favoriteDelta == 0 && editedDelta == 0 && locationDelta == 0)
        {
            return;
        }

        if (editedDelta != 0)
        {
            OnPropertyChanged(nameof(EditedCount));
        }

        if (locationDelta != 0)
        {
            OnPropertyChanged(nameof(LocationCount));
        }

        // Summary depends on TotalCount, which is fixed, and on FavoriteCount, so only a favorite
        // change affects it.
        if (favoriteDelta != 0)
        {
            OnPropertyChanged(nameof(Summary));
        }

        CountsChanged?.Invoke(favoriteDelta, editedDelta, locationDelta);
    }

    public void Dispose()
    {
        foreach (var item in photos)
        {
            item.PropertyChanged -= photoChanged;
        }
    }

    public Album Album { get; }

    public string Name => Album.Name;

    public int TotalCount => photos.Length;

    public int FavoriteCount => favoriteCount;

    public int EditedCount => editedPhotos.Count;

    public int LocationCount => locatedPhotos.Count;

    public string Summary =>
        PhotoCountText.Summary(TotalCount, FavoriteCount, true);

    public bool IsExpanded { get; set; }

    [ObservableProperty]
    private bool isAtViewportTop;

    [ObservableProperty]
    private bool isSelected;
}
