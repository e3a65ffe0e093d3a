/*
 * Aggregates the counts of a group of album nodes into totals for one period. The totals are
 * summed once at construction and then updated from the deltas each album reports through its
 * CountsChanged event. Changed counts raise property notifications here and are passed upward
 * through this node's own CountsChanged; Dispose unhooks and disposes every album.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CommunityToolkit.Mvvm.ComponentModel;

namespace Taltelin.App.ViewModels;

public sealed partial class PeriodNode : ViewModelBase, IDisposable
{
    private int favoriteCount;
    private int editedCount;
    private int locationCount;

    [ObservableProperty]
    private bool isExpanded = true;

    [ObservableProperty]
    private bool isSelected;

    internal event Action<int, int, int>? CountsChanged;

    public PeriodNode(
        int startYear,
        IEnumerable<AlbumNode> albums)
    {
        // The label covers five years inclusive, so a start year of 2010 gives "2010 – 2014".
        Name = $"{startYear} – {startYear + 4}";
        Albums = albums.ToArray();
        TotalCount = Albums.Sum(album => album.TotalCount);
        favoriteCount = Albums.Sum(album => album.FavoriteCount);
        editedCount = Albums.Sum(album => album.EditedCount);
        locationCount = Albums.Sum(album => album.LocationCount);

        foreach (var album in Albums)
        {
            album.CountsChanged += OnCountsChanged;
        }
    }

    public string Name { get; }

    public IReadOnlyList<AlbumNode> Albums { get; }

    /// <summary>
    /// Set once, since each album's photo list is fixed when the album is constructed.
    /// </summary>
    public int TotalCount { get; }

    public int FavoriteCount => favoriteCount;

    public int EditedCount => editedCount;

    public int LocationCount => locationCount;

    private void OnCountsChanged(
        int favorites,
        int edited,
        int located)
    {
        // Deltas are added even when zero, but only nonzero ones raise a notification.
        favoriteCount += favorites;
        editedCount += edited;
        locationCount += located;

        if (favorites != 0)
        {
            OnPropertyChanged(nameof(FavoriteCount));
        }

        if (edited != 0)
        {
            OnPropertyChanged(nameof(EditedCount));
        }

        if (located != 0)
        {
            OnPropertyChanged(nameof(LocationCount));
        }

        CountsChanged?.Invoke(favorites, edited, located);
    }

    public void Dispose()
    {
        foreach (var album in Albums)
        {
            album.CountsChanged -= OnCountsChanged;
            album.Dispose();
        }
    }
}
