/*
 * Lays out the photo view models of the owning ItemsControl in rows computed by
 * PhotoGridRows.Arrange, as a vertically scrolling virtualizing panel. Measure rebuilds the layout
 * when it is dirty or the width changes, then applies any pending viewport restore, clamps the
 * offset and realizes containers only for items in rows meeting the viewport, removing all others.
 * Arrange places those containers shifted by the scroll offset and reports the album at the top.
 * Album header rows have no containers: OnRender draws them. Realized photos are watched so an
 * aspect-ratio change triggers a rebuild, and arrow keys move selection across the 2-D layout of a
 * ListBox owner.
 */
using System.Collections.Specialized;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Taltelin.App.Services;
using Taltelin.App.ViewModels;
using Taltelin.Core.Models;
using Taltelin.Core.Navigation;

namespace Taltelin.App.Controls;

/// <summary>
/// Snapshot of a photo taken in BuildLayout; ItemRect, header drawing and the top-album lookup read
/// these values rather than the live view models.
/// </summary>
internal readonly record struct PhotoGridItem(double AspectRatio, Album Album);

/// <summary>
/// First and Count index into PhotoGridLayout.Items; Top and Height are in content coordinates.
/// Header is the album name for header rows and null for photo rows, and a header row's First is
/// the first item of the album it introduces.
/// </summary>
internal readonly record struct PhotoGridRow(int First, int Count, double Top, double Height, string? Header = null)
{
    public double Bottom => Top + Height;
}

/// <summary>The rows of the photo grid with the items they cover; Height is the content height.</summary>
internal sealed record PhotoGridLayout(PhotoGridRow[] Rows, PhotoGridItem[] Items, double Height)
{
    /// <summary>
    /// Has no rows, so code that indexes Rows checks Layout.Items.Length first.
    /// </summary>
    internal static readonly PhotoGridLayout Empty = new([], [], 0);
}

/// <summary>
/// Lays the photos out in rows by view mode, with a header row above each album while
/// ShowAlbumHeaders is on. It scrolls itself, and only the items of visible rows get containers.
/// </summary>
public sealed class PhotoGridPanel : VirtualizingPanel, IScrollInfo
{
    /// <summary>
    /// Gap between items in a row and between rows; RowAtOffset counts the gap below a row as part
    /// of that row.
    /// </summary>
    private const double Spacing = 4;
    private const double HeaderHeight = 40;
    /// <summary>
    /// One scroll line; a wheel notch moves three lines, 144 units.
    /// </summary>
    private const double LineHeight = 48;

    /// <summary>
    /// ViewMode, ThumbnailTargetSize and ShowAlbumHeaders change the rows, so they mark the layout
    /// dirty; the summaries and counts version only affect what OnRender draws.
    /// </summary>
    public static readonly DependencyProperty ViewModeProperty = DependencyProperty.Register(nameof(ViewMode), typeof(PhotoViewMode), typeof(PhotoGridPanel), new PropertyMetadata(PhotoViewMode.Mosaic, OnLayoutInputChanged));
    public static readonly DependencyProperty ThumbnailTargetSizeProperty = DependencyProperty.Register(nameof(ThumbnailTargetSize), typeof(double), typeof(PhotoGridPanel), new PropertyMetadata(168d, OnLayoutInputChanged));
    public static readonly DependencyProperty ShowAlbumHeadersProperty = DependencyProperty.Register(nameof(ShowAlbumHeaders), typeof(bool), typeof(PhotoGridPanel), new PropertyMetadata(true, OnLayoutInputChanged));
    public static readonly DependencyProperty AlbumSummariesProperty = DependencyProperty.Register(nameof(AlbumSummaries), typeof(IReadOnlyDictionary<Album, AlbumNode>), typeof(PhotoGridPanel), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>Bumped when favourite counts change, so the header summaries are drawn again.</summary>
    public static readonly DependencyProperty AlbumCountsVersionProperty = DependencyProperty.Register(nameof(AlbumCountsVersion), typeof(int), typeof(PhotoGridPanel), new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// Bubbling event raised from ArrangeOverride only when TopVisibleAlbum actually changes.
    /// </summary>
    public static readonly RoutedEvent TopVisibleAlbumChangedEvent = EventManager.RegisterRoutedEvent(nameof(TopVisibleAlbumChanged), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(PhotoGridPanel));

    public PhotoViewMode ViewMode { get => (PhotoViewMode)GetValue(ViewModeProperty); set => SetValue(ViewModeProperty, value); }
    public double ThumbnailTargetSize { get => (double)GetValue(ThumbnailTargetSizeProperty); set => SetValue(ThumbnailTargetSizeProperty, value); }
    public bool ShowAlbumHeaders { get => (bool)GetValue(ShowAlbumHeadersProperty); set => SetValue(ShowAlbumHeadersProperty, value); }
    public IReadOnlyDictionary<Album, AlbumNode>? AlbumSummaries { get => (IReadOnlyDictionary<Album, AlbumNode>?)GetValue(AlbumSummariesProperty); set => SetValue(AlbumSummariesProperty, value); }
    public int AlbumCountsVersion { get => (int)GetValue(AlbumCountsVersionProperty); set => SetValue(AlbumCountsVersionProperty, value); }
    public event RoutedEventHandler TopVisibleAlbumChanged { add => AddHandler(TopVisibleAlbumChangedEvent, value); remove => RemoveHandler(TopVisibleAlbumChangedEvent, value); }

    internal PhotoGridLayout Layout { get; private set; } = PhotoGridLayout.Empty;
    /// <summary>The album whose header or photos are at the top of the viewport.</summary>
    public Album? TopVisibleAlbum { get; private set; }

    /// <summary>
    /// Starts dirty and with a NaN width, which never equals any width, so the first measure always
    /// builds a layout.
    /// </summary>
    private bool layoutDirty = true;
    private double layoutWidth = double.NaN;
    /// <summary>
    /// Vertical scroll position in content units, kept between 0 and ExtentHeight minus
    /// ViewportHeight.
    /// </summary>
    private double offset;
    private Size extent;
    private Size viewport;
    /// <summary>
    /// Set by RestoreViewport and consumed by the next MeasureOverride, after the layout of the
    /// current items has been built.
    /// </summary>
    private (string TopPhotoPath, double RowOffset, double Left)? pendingViewport;
    /// <summary>Photos with a realized container, watched for a new aspect ratio.</summary>
    private readonly HashSet<PhotoViewModel> watched = [];

    public PhotoGridPanel()
    {
        // Rows at the viewport edges are arranged partly outside the panel, so clipping keeps them
        // from painting over neighbouring elements.
        ClipToBounds = true;
    }

    private static void OnLayoutInputChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((PhotoGridPanel)d).Relayout();

    /// <summary>
    /// Only flags the layout; the rebuild happens in the next MeasureOverride.
    /// </summary>
    private void Relayout()
    {
        layoutDirty = true;
        InvalidateMeasure();
    }

    private void PhotoChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only the aspect ratio feeds the row layout; other property changes are handled by the
        // containers' own bindings.
        if (e.PropertyName == nameof(PhotoViewModel.ThumbnailAspectRatio))
            Relayout();
    }

    /// <summary>
    /// Builds the item snapshot and rows for a given width. Every item must be a PhotoViewModel,
    /// and with no owner the layout is empty. Albums are passed to Arrange only while headers are
    /// shown, and a null album list yields no header rows. The content height is the bottom of the
    /// last row.
    /// </summary>
    private void BuildLayout(double width)
    {
        var source = ItemsControl.GetItemsOwner(this)?.Items;
        var items = new PhotoGridItem[source?.Count ?? 0];
        for (var index = 0; index < items.Length; index++)
        {
            var photo = (PhotoViewModel)source![index];
            items[index] = new PhotoGridItem(photo.ThumbnailAspectRatio, photo.Model.Album);
        }
        var rows = PhotoGridRows.Arrange(Array.ConvertAll(items, item => item.AspectRatio),
            ShowAlbumHeaders ? Array.ConvertAll(items, item => item.Album) : null,
            ViewMode, width, ThumbnailTargetSize, Spacing, HeaderHeight);
        Layout = new PhotoGridLayout(
            Array.ConvertAll(rows, row => new PhotoGridRow(row.First, row.Count, row.Top, row.Height,
                row.IsHeader ? items[row.First].Album.Name : null)),
            items,
            rows.Length == 0 ? 0 : rows[^1].Top + rows[^1].Height);
        layoutDirty = false;
        layoutWidth = width;
        // Raised again at the next arrange, since navigation may have cleared the album indicator.
        TopVisibleAlbum = null;
    }

    /// <summary>The last row starting at or before the item, so an item row wins over its header.</summary>
    private int RowOfItem(int index)
    {
        // Binary search with an upward-rounded middle, since low = middle would loop forever with
        // a downward one. Example: rows with First 0 (header), 0, 5 and 10, index 3 gives row 1,
        // the photo row, not the header that shares First 0.
        int low = 0, high = Layout.Rows.Length - 1;
        while (low < high)
        {
            var middle = (low + high + 1) / 2;
            if (Layout.Rows[middle].First <= index) low = middle;
            else high = middle - 1;
        }
        return low;
    }

    /// <summary>The first row whose bottom lies below the offset.</summary>
    private int RowAtOffset(double value)
    {
        // Example: a row at Top 0 with Height 100 and the next at 104, offset 102 still gives row
        // 0 because 100 + 4 > 102, and offset 104 gives row 1. An offset past all rows gives the
        // last row.
        int low = 0, high = Layout.Rows.Length - 1;
        while (low < high)
        {
            var middle = (low + high) / 2;
            if (Layout.Rows[middle].Bottom + Spacing <= value) low = middle + 1;
            else high = middle;
        }
        return low;
    }

    /// <summary>
    /// Grid cells are square and OriginalGrid fits the photo inside its square; the other modes
    /// give each photo its own aspect ratio.
    /// </summary>
    private Rect ItemRect(int index)
    {
        var row = Layout.Rows[RowOfItem(index)];
        var square = ViewMode is PhotoViewMode.Grid or PhotoViewMode.OriginalGrid;
        // Grid modes use a square cell of the row height; other modes scale the row height by the
        // photo's aspect ratio.
        double Width(int item) => square ? row.Height : Layout.Items[item].AspectRatio * row.Height;
        var x = 0.0;
        // The x position sums the widths and gaps of the earlier items in the same row.
        for (var item = row.First; item < index; item++)
            x += Width(item) + Spacing;
        var rect = new Rect(x, row.Top, Width(index), row.Height);
        if (ViewMode == PhotoViewMode.OriginalGrid)
        {
            var aspect = Layout.Items[index].AspectRatio;
            // Fits the photo in its square. Example: cell 168, aspect 1.5 gives 168 by 112,
            // centred 28 down; aspect 0.5 gives 84 by 168, centred 42 across.
            var size = aspect >= 1 ? new Size(rect.Width, rect.Height / aspect) : new Size(rect.Width * aspect, rect.Height);
            rect = new Rect(rect.X + (rect.Width - size.Width) / 2, rect.Y + (rect.Height - size.Height) / 2, size.Width, size.Height);
        }
        return rect;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // With unbounded width the layout is one thumbnail wide; with unbounded height the
        // viewport becomes the whole content, so every row is realized.
        var width = double.IsFinite(availableSize.Width) ? availableSize.Width : ThumbnailTargetSize;
        if (layoutDirty || width != layoutWidth)
            BuildLayout(width);
        viewport = new Size(width, double.IsFinite(availableSize.Height) ? availableSize.Height : Layout.Height);
        extent = new Size(width, Layout.Height);
        if (pendingViewport is { } restore)
        {
            pendingViewport = null;
            var source = ItemsControl.GetItemsOwner(this)?.Items;
            // Looks for the saved top photo by case-insensitive file path; if it is gone, the
            // previous offset is kept and only clamped.
            for (var index = 0; index < Layout.Items.Length; index++)
                if (source![index] is PhotoViewModel photo &&
                    string.Equals(photo.Model.FilePath, restore.TopPhotoPath, StringComparison.OrdinalIgnoreCase))
                {
                    offset = Layout.Rows[RowOfItem(index)].Top + restore.RowOffset;
                    break;
                }
        }
        // Clamping after the restore and after any layout change keeps the offset inside the new
        // extent.
        offset = Math.Clamp(offset, 0, Math.Max(0, extent.Height - viewport.Height));
        ScrollOwner?.InvalidateScrollInfo();
        // The headers are drawn, not realized, so they follow the layout and offset here.
        InvalidateVisual();

        // The items of the rows that meet the viewport get containers; all others are removed.
        var children = InternalChildren;
        var generator = ItemContainerGenerator;
        int first = 0, last = -1;
        if (Layout.Items.Length > 0)
        {
            // The first realized item is the First of the row at the offset, which for a header
            // row is the first photo of that album.
            var row = RowAtOffset(offset);
            first = Layout.Rows[row].First;
            for (; row < Layout.Rows.Length && Layout.Rows[row].Top < offset + viewport.Height; row++)
                last = Layout.Rows[row].First + Layout.Rows[row].Count - 1;
        }
        if (first <= last)
        {
            var position = generator.GeneratorPositionFromIndex(first);
            // An Offset of 0 means the index is already a realized child; otherwise the new
            // container goes after child Index.
            var childIndex = position.Offset == 0 ? position.Index : position.Index + 1;
            using (generator.StartAt(position, GeneratorDirection.Forward, true))
            {
                for (var index = first; index <= last; index++, childIndex++)
                {
                    var child = (UIElement)generator.GenerateNext(out var newlyRealized);
                    if (newlyRealized)
                    {
                        // Children are kept in item order, so a new container is inserted at its
                        // position among the realized ones.
                        if (childIndex >= children.Count) AddInternalChild(child);
                        else InsertInternalChild(childIndex, child);
                        generator.PrepareItemContainer(child);
                    }
                    // Subscribes even for reused containers if the photo is not yet watched, so
                    // every realized photo reports aspect changes.
                    if (((FrameworkElement)child).DataContext is PhotoViewModel photo && watched.Add(photo))
                        photo.PropertyChanged += PhotoChanged;
                    // Each container is measured at exactly the cell it will be arranged in.
                    child.Measure(ItemRect(index).Size);
                }
            }
        }
        // Walking backwards keeps the child indexes still to be visited valid while children are
        // removed.
        for (var index = children.Count - 1; index >= 0; index--)
        {
            var position = new GeneratorPosition(index, 0);
            var item = generator.IndexFromGeneratorPosition(position);
            if (item >= first && item <= last)
                continue;
            // Unsubscribes the photo before its container goes, so only realized photos stay
            // watched.
            if (((FrameworkElement)children[index]).DataContext is PhotoViewModel photo && watched.Remove(photo))
                photo.PropertyChanged -= PhotoChanged;
            generator.Remove(position, 1);
            RemoveInternalChildRange(index, 1);
        }
        // The panel takes just the viewport size; the content height is reported through
        // ExtentHeight instead.
        return viewport;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var generator = ItemContainerGenerator;
        for (var index = 0; index < InternalChildren.Count; index++)
        {
            var item = generator.IndexFromGeneratorPosition(new GeneratorPosition(index, 0));
            // Skips children whose item index falls outside the current layout.
            if (item < 0 || item >= Layout.Items.Length)
                continue;
            var rect = ItemRect(item);
            rect.Y -= offset;
            InternalChildren[index].Arrange(rect);
        }
        // The first item of the row at the offset gives the top album, so a header row at the top
        // reports the album it introduces.
        var top = Layout.Items.Length == 0 ? null : Layout.Items[Layout.Rows[RowAtOffset(offset)].First].Album;
        if (top != TopVisibleAlbum)
        {
            TopVisibleAlbum = top;
            RaiseEvent(new RoutedEventArgs(TopVisibleAlbumChangedEvent, this));
        }
        return finalSize;
    }

    protected override void OnRender(DrawingContext drawing)
    {
        base.OnRender(drawing);
        if (Layout.Items.Length == 0)
            return;
        var font = TextElement.GetFontFamily(this);
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var culture = CultureInfo.GetCultureInfo("nl-NL");
        // Only header rows meeting the viewport are drawn, at their content position minus the
        // offset.
        for (var index = RowAtOffset(offset); index < Layout.Rows.Length && Layout.Rows[index].Top < offset + viewport.Height; index++)
        {
            var row = Layout.Rows[index];
            if (row.Header is null)
                continue;
            var name = new FormattedText(row.Header, culture, FlowDirection.LeftToRight,
                new Typeface(font, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal), 16,
                (Brush)FindResource("TextBrush"), dpi) { MaxTextWidth = Math.Max(1, viewport.Width / 2), MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis };
            var y = row.Top - offset + (row.Height - name.Height) / 2;
            drawing.DrawText(name, new Point(0, y));
            if (AlbumSummaries?.TryGetValue(Layout.Items[row.First].Album, out var node) == true)
            {
                var summary = new FormattedText(node.Summary, culture, FlowDirection.LeftToRight,
                    new Typeface(font, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), 12,
                    (Brush)FindResource("SecondaryTextBrush"), dpi);
                // The summary sits 12 units right of the name, shifted so both texts share a
                // baseline.
                drawing.DrawText(summary, new Point(name.WidthIncludingTrailingWhitespace + 12, y + name.Baseline - summary.Baseline));
            }
        }
    }

    protected override void OnItemsChanged(object sender, ItemsChangedEventArgs args)
    {
        base.OnItemsChanged(sender, args);
        switch (args.Action)
        {
            case NotifyCollectionChangedAction.Remove:
            case NotifyCollectionChangedAction.Replace:
            case NotifyCollectionChangedAction.Move:
                // Drops the containers the generator reports at the change position so the child
                // list matches the realized items.
                RemoveInternalChildRange(args.Position.Index, args.ItemUICount);
                break;
            case NotifyCollectionChangedAction.Reset:
                // The containers are gone already; the photos are watched again once realized.
                foreach (var photo in watched)
                    photo.PropertyChanged -= PhotoChanged;
                watched.Clear();
                break;
        }
        // Any item change makes the rows stale; they are rebuilt at the next measure.
        layoutDirty = true;
    }

    protected override void BringIndexIntoView(int index)
    {
        if (index < 0 || index >= Layout.Items.Length)
            return;
        var row = Layout.Rows[RowOfItem(index)];
        // Scrolls the least distance: a row above the viewport is aligned to the top, one below to
        // the bottom.
        if (row.Top < offset)
            SetVerticalOffset(row.Top);
        else if (row.Bottom > offset + viewport.Height)
            SetVerticalOffset(row.Bottom - viewport.Height);
    }

    /// <summary>Arrow keys move to the neighbouring photo, or to the nearest photo in the row above or below.</summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Only arrow keys from a ListBoxItem of an owning ListBox are handled here.
        if (e.Handled || e.Key is not (Key.Left or Key.Right or Key.Up or Key.Down) ||
            ItemsControl.GetItemsOwner(this) is not ListBox owner ||
            ItemsControl.ContainerFromElement(owner, (DependencyObject)e.OriginalSource) is not ListBoxItem current)
            return;
        var index = owner.ItemContainerGenerator.IndexFromContainer(current);
        if (index < 0 || index >= Layout.Items.Length)
            return;
        var target = index;
        if (e.Key is Key.Left or Key.Right)
            target = Math.Clamp(index + (e.Key == Key.Left ? -1 : 1), 0, Layout.Items.Length - 1);
        else
        {
            var step = e.Key == Key.Up ? -1 : 1;
            var row = RowOfItem(index) + step;
            // Up and Down skip header rows and then pick the photo in the next photo row whose
            // horizontal centre is nearest to the current one.
            while (row >= 0 && row < Layout.Rows.Length && Layout.Rows[row].Header is not null)
                row += step;
            if (row >= 0 && row < Layout.Rows.Length)
            {
                var from = ItemRect(index);
                var center = from.X + from.Width / 2;
                var next = Layout.Rows[row];
                target = Enumerable.Range(next.First, next.Count)
                    .MinBy(item => Math.Abs(ItemRect(item).X + ItemRect(item).Width / 2 - center));
            }
        }
        // Marked handled even at the first or last row, so the ListBox does not apply its own
        // arrow navigation.
        e.Handled = true;
        if (target == index)
            return;
        BringIndexIntoView(target);
        // Measuring and arranging now realizes the target's container, so ContainerFromIndex can
        // find it for focus.
        UpdateLayout();
        var item = owner.Items[target];
        // Shift adds the target to the selection, Control only moves focus, and no modifier
        // selects just the target.
        if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
        {
            if (!owner.SelectedItems.Contains(item))
                owner.SelectedItems.Add(item);
        }
        else if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
            owner.SelectedItem = item;
        (owner.ItemContainerGenerator.ContainerFromIndex(target) as ListBoxItem)?.Focus();
    }

    /// <summary>
    /// The viewport is kept as the path of the photo at its top and the distance from that photo's
    /// row, so a refresh that moves rows keeps the same photos in view.
    /// </summary>
    public (string TopPhotoPath, double RowOffset, double Left) CaptureViewport()
    {
        // Left is always 0, since the panel never scrolls horizontally.
        if (Layout.Items.Length == 0 || ItemsControl.GetItemsOwner(this)?.Items is not { } source)
            return ("", offset, 0);
        var first = Layout.Rows[RowAtOffset(offset)].First;
        // RowOffset is measured from the photo's own row. Example: a header at Top 0 with Height
        // 40 and its photo row at Top 44, offset 10 gives the header's first photo and RowOffset
        // -34, which MeasureOverride turns back into 44 - 34 = 10.
        return (((PhotoViewModel)source[first]).Model.FilePath, offset - Layout.Rows[RowOfItem(first)].Top, 0);
    }

    /// <summary>Applied at the next measure, once the layout of the new items is built.</summary>
    public void RestoreViewport((string TopPhotoPath, double RowOffset, double Left) viewport)
    {
        pendingViewport = viewport;
        InvalidateMeasure();
    }

    public bool CanVerticallyScroll { get; set; }
    public bool CanHorizontallyScroll { get; set; }
    public double ExtentWidth => extent.Width;
    public double ExtentHeight => extent.Height;
    public double ViewportWidth => viewport.Width;
    public double ViewportHeight => viewport.Height;
    /// <summary>
    /// Only vertical scrolling exists, so the horizontal offset stays 0 and the horizontal members
    /// do nothing.
    /// </summary>
    public double HorizontalOffset => 0;
    public double VerticalOffset => offset;
    public ScrollViewer? ScrollOwner { get; set; }

    public void LineUp() => SetVerticalOffset(offset - LineHeight);
    public void LineDown() => SetVerticalOffset(offset + LineHeight);
    public void PageUp() => SetVerticalOffset(offset - viewport.Height);
    public void PageDown() => SetVerticalOffset(offset + viewport.Height);
    public void MouseWheelUp() => SetVerticalOffset(offset - 3 * LineHeight);
    public void MouseWheelDown() => SetVerticalOffset(offset + 3 * LineHeight);
    public void LineLeft() { }
    public void LineRight() { }
    public void PageLeft() { }
    public void PageRight() { }
    public void MouseWheelLeft() { }
    public void MouseWheelRight() { }
    public void SetHorizontalOffset(double value) { }

    public void SetVerticalOffset(double value)
    {
        // Same clamp as MeasureOverride. An equal value returns early so repeated calls cause no
        // new layout pass.
        value = Math.Clamp(value, 0, Math.Max(0, extent.Height - viewport.Height));
        if (value == offset)
            return;
        offset = value;
        ScrollOwner?.InvalidateScrollInfo();
        // A new offset changes which rows are realized, and the drawn headers move with it.
        InvalidateMeasure();
        InvalidateVisual();
    }

    public Rect MakeVisible(Visual visual, Rect rectangle)
    {
        foreach (UIElement child in InternalChildren)
        {
            if (child != visual && !child.IsAncestorOf(visual))
                continue;
            // The bounds are in panel coordinates, where arrange has already subtracted the
            // offset, so negative Top means above the viewport.
            var bounds = visual.TransformToAncestor(this).TransformBounds(rectangle);
            if (bounds.Top < 0)
                SetVerticalOffset(offset + bounds.Top);
            else if (bounds.Bottom > viewport.Height)
                SetVerticalOffset(offset + Math.Min(bounds.Top, bounds.Bottom - viewport.Height));
            return rectangle;
        }
        // An empty rect means the visual is not inside any realized child.
        return Rect.Empty;
    }
}
