/*
 * Chooses which photos an export covers: all, favorites, or selected.
 */
namespace Taltelin.App.ViewModels
{
    public enum ExportPhotoScope
    {
        All,
        Favorites,
        Selected
    }
}
