/*
 * Tells the bound PhotoViewModel whether a thumbnail shows it: active while loaded, and inactive
 * after unloading or once the DataContext moves to another view model.
 */
using System.Windows.Controls;
using System.Windows;
using Taltelin.App.ViewModels;

namespace Taltelin.App.Controls;
public partial class PhotoThumbnail : UserControl
{
    public PhotoThumbnail()
    {
        InitializeComponent();
        Loaded += (_, _) => (DataContext as PhotoViewModel)?.SetThumbnailActive(true);
        Unloaded += (_, _) => (DataContext as PhotoViewModel)?.SetThumbnailActive(false);
        DataContextChanged += (_, e) =>
        {
            (e.OldValue as PhotoViewModel)?.SetThumbnailActive(false);
            (e.NewValue as PhotoViewModel)?.SetThumbnailActive(IsLoaded);
        };
    }
}
