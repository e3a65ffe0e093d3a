/*
 * Draws a photo scaled to fit the control with a 16-unit margin on each side, and lets the user
 * zoom with the wheel or by double-clicking and pan by dragging. In editing mode it also draws a
 * crop overlay over the image: a mask, a thirds grid and eight handles. Crop is stored as
 * fractions of the image; dragging a handle does not change Crop but raises CropDragged, so the
 * owner must apply the change. View state is zoom (a multiplier over the fit scale), pan (an
 * offset from centre) and fitView. View changes clamp the pan and then go through PublishZoom,
 * which pushes ZoomPercentage and MaximumZoomPercentage out to bindings and raises ViewChanged.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Taltelin.Core.Editing;

namespace Taltelin.App.Controls;

public sealed class PhotoSurface : FrameworkElement
{
    /// <summary>
    /// A new Source changes the fit percentage, so the published zoom is recomputed.
    /// </summary>
    public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(nameof(Source), typeof(ImageSource), typeof(PhotoSurface), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnImageMetricsChanged));
    public static readonly DependencyProperty CropProperty = DependencyProperty.Register(nameof(Crop), typeof(Rect), typeof(PhotoSurface), new FrameworkPropertyMetadata(new Rect(0, 0, 1, 1), FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// Turning editing on or off always returns the view to fit.
    /// </summary>
    public static readonly DependencyProperty IsEditingProperty = DependencyProperty.Register(nameof(IsEditing), typeof(bool), typeof(PhotoSurface), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender, (d, e) => ((PhotoSurface)d).ResetView()));
    public static readonly DependencyProperty IsComparingProperty = DependencyProperty.Register(nameof(IsComparing), typeof(bool), typeof(PhotoSurface), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// True pixel width used as the denominator of FitPercentage; 0 falls back to the bitmap's
    /// PixelWidth, then to Source.Width.
    /// </summary>
    public static readonly DependencyProperty PixelWidthProperty = DependencyProperty.Register(nameof(PixelWidth), typeof(double), typeof(PhotoSurface), new PropertyMetadata(0d, OnImageMetricsChanged));
    /// <summary>
    /// Outside writes, such as bindings, are routed to SetZoomPercentage; writes made by
    /// PublishZoom are skipped through updatingZoom.
    /// </summary>
    public static readonly DependencyProperty ZoomPercentageProperty = DependencyProperty.Register(nameof(ZoomPercentage), typeof(double), typeof(PhotoSurface), new FrameworkPropertyMetadata(100d, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnZoomPercentageChanged));
    /// <summary>
    /// Stays at least 800, but PublishZoom raises it to the fit percentage when a fitted image
    /// already shows above 800%.
    /// </summary>
    private static readonly DependencyPropertyKey MaximumZoomPercentagePropertyKey = DependencyProperty.RegisterReadOnly(
        nameof(MaximumZoomPercentage), typeof(double), typeof(PhotoSurface), new PropertyMetadata(800d));
    public static readonly DependencyProperty MaximumZoomPercentageProperty = MaximumZoomPercentagePropertyKey.DependencyProperty;

    public ImageSource? Source { get => (ImageSource?)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
    public Rect Crop { get => (Rect)GetValue(CropProperty); set => SetValue(CropProperty, value); }
    public bool IsEditing { get => (bool)GetValue(IsEditingProperty); set => SetValue(IsEditingProperty, value); }
    public bool IsComparing { get => (bool)GetValue(IsComparingProperty); set => SetValue(IsComparingProperty, value); }
    public double PixelWidth { get => (double)GetValue(PixelWidthProperty); set => SetValue(PixelWidthProperty, value); }
    public event EventHandler<CropDragEventArgs>? CropDragged;
    public event EventHandler? ViewChanged;
    /// <summary>
    /// On-screen width of the image in device pixels, including the current zoom.
    /// </summary>
    public double DisplayedPixelWidth => Source == null ? 0 : ImageRect.Width * VisualTreeHelper.GetDpi(this).DpiScaleX;
    public double ZoomPercentage
    {
        get => (double)GetValue(ZoomPercentageProperty);
        set => SetValue(ZoomPercentageProperty, value);
    }

    public double MaximumZoomPercentage => (double)GetValue(MaximumZoomPercentageProperty);

    /// <summary>
    /// fitView means zoom is tied to 1 and follows resizes; any explicit zoom clears it.
    /// </summary>
    private bool fitView = true;
    private double zoom = 1;
    private Vector pan;
    public PhotoSurface()
    {
        Focusable = true;
        ClipToBounds = true;
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
        SizeChanged += (_, _) => RefreshZoom();
    }

    public void ResetView()
    {
        fitView = true;
        zoom = 1;
        pan = new();
        PublishZoom();
        InvalidateVisual();
    }

    /// <summary>
    /// Percentage of true pixels shown at fit, e.g. Source.Width 1000, FitScale 0.5, DPI scale 1.5
    /// and PixelWidth 2000 give 1000*0.5*1.5/2000*100 = 37.5.
    /// </summary>
    private double FitPercentage => Source == null ? 100 : Source.Width * FitScale * VisualTreeHelper.GetDpi(this).DpiScaleX / (PixelWidth > 0 ? PixelWidth : (Source as BitmapSource)?.PixelWidth ?? Source.Width) * 100;
    private static void OnImageMetricsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((PhotoSurface)d).RefreshZoom();
    /// <summary>
    /// Set only while PublishZoom writes ZoomPercentage, so that write does not feed back into
    /// SetZoomPercentage.
    /// </summary>
    private bool updatingZoom;
    private static void OnZoomPercentageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var surface = (PhotoSurface)d;
        if (!surface.updatingZoom)
            surface.SetZoomPercentage((double)e.NewValue);
    }
    private void PublishZoom()
    {
        updatingZoom = true;
        SetValue(MaximumZoomPercentagePropertyKey, Math.Max(800, FitPercentage));
        SetCurrentValue(ZoomPercentageProperty, FitPercentage * zoom);
        updatingZoom = false;
        ViewChanged?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// Outside fit view, this keeps the shown percentage constant across resizes: if FitPercentage
    /// drops from 50 to 25 at ZoomPercentage 100, zoom goes from 2 to 4.
    /// </summary>
    private void RefreshZoom()
    {
        if (!fitView)
            zoom = ZoomPercentage / FitPercentage;
        ClampPan();
        PublishZoom();
        InvalidateVisual();
    }
    public void SetZoomPercentage(double percentage)
    {
        if (!double.IsFinite(percentage))
            return;
        // Clamps in percent between 0.01 (or fit, if smaller) and 800 (or fit, if larger), then
        // converts to a multiplier of fit.
        SetZoom(Math.Clamp(percentage, Math.Min(0.01, FitPercentage), Math.Max(800, FitPercentage)) / FitPercentage);
    }
    private void SetZoom(double value, Point? anchor = null)
    {
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        var point = anchor ?? center;
        var factor = value / zoom;
        zoom = value;
        fitView = false;
        // Keeps the image point under the anchor fixed: with centre (400,300), anchor (500,300),
        // pan 0 and factor 2, pan becomes (-100)*2-(-100) = -100.
        pan = (pan + (center - point)) * factor - (center - point);
        ClampPan();
        PublishZoom();
        InvalidateVisual();
    }
    /// <summary>
    /// The smaller axis ratio wins so the whole image fits; available space never drops below 1 and
    /// the scale never drops below 0.001.
    /// </summary>
    private double FitScale => Source == null ? 1 : Math.Max(.001, Math.Min(Math.Max(1, ActualWidth - 32) / Source.Width, Math.Max(1, ActualHeight - 32) / Source.Height));
    private Rect ImageRect
    {
        get
        {
            if (Source == null) return Rect.Empty;
            // The image is centred in the control and then moved by pan.
            double width = Source.Width * FitScale * zoom, height = Source.Height * FitScale * zoom;
            return new((ActualWidth - width) / 2 + pan.X, (ActualHeight - height) / 2 + pan.Y, width, height);
        }
    }
    private Rect CropRect
    {
        get
        {
            var image = ImageRect;
            // Maps the fractional Crop onto the displayed image rectangle.
            return image.IsEmpty ? image : new(image.X + Crop.X * image.Width, image.Y + Crop.Y * image.Height, Crop.Width * image.Width, Crop.Height * image.Height);
        }
    }
    protected override void OnRender(DrawingContext dc)
    {
        // A transparent fill makes the whole surface hit-testable, including space around the
        // image.
        dc.DrawRectangle(Brushes.Transparent, null, new(RenderSize));
        if (Source == null) return;
        var image = ImageRect;
        dc.DrawImage(Source, image);
        if (!IsEditing || IsComparing) return;
        var crop = CropRect;
        // Darkens the part of the image that lies outside the crop.
        var mask = new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(image), new RectangleGeometry(crop));
        dc.DrawGeometry((Brush)FindResource("CropMaskBrush"), null, mask);
        var pen = new Pen((Brush)FindResource("CropGridBrush"), 1);
        dc.DrawRectangle(null, pen, crop);
        // Draws two vertical and two horizontal lines that split the crop into thirds.
        for (int i = 1; i < 3; i++) { dc.DrawLine(pen, new(crop.X + crop.Width * i / 3, crop.Top), new(crop.X + crop.Width * i / 3, crop.Bottom)); dc.DrawLine(pen, new(crop.Left, crop.Y + crop.Height * i / 3), new(crop.Right, crop.Y + crop.Height * i / 3)); }
        foreach (var point in HandlePoints(crop)) dc.DrawRectangle((Brush)FindResource("CropHandleBrush"), new((Brush)FindResource("CropHandleBorderBrush"), 1), new(point.X - 4, point.Y - 4, 8, 8));
    }
    /// <summary>
    /// Clockwise from top-left; index i here matches index i in handleOrder.
    /// </summary>
    private static Point[] HandlePoints(Rect r) => [r.TopLeft, new(r.X + r.Width / 2, r.Top), r.TopRight, new(r.Right, r.Y + r.Height / 2), r.BottomRight, new(r.X + r.Width / 2, r.Bottom), r.BottomLeft, new(r.Left, r.Y + r.Height / 2)];
    private static readonly CropHandle[] handleOrder = [CropHandle.TopLeft, CropHandle.Top, CropHandle.TopRight, CropHandle.Right, CropHandle.BottomRight, CropHandle.Bottom, CropHandle.BottomLeft, CropHandle.Left];
    private CropHandle? HitHandle(Point p)
    {
        if (!IsEditing || IsComparing || Source == null) return null;
        var points = HandlePoints(CropRect);
        // Uses a hit radius of 13; handles are checked before Move, so a handle wins over the crop
        // interior.
        for (int i = 0; i < points.Length; i++) if ((p - points[i]).Length <= 13) return handleOrder[i];
        return CropRect.Contains(p) ? CropHandle.Move : null;
    }
    private Point last;
    private CropHandle? activeHandle;
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        Focus();
        last = e.GetPosition(this);
        // Outside editing, a double-click switches between fit view and 100% centred.
        if (e.ClickCount == 2 && !IsEditing)
        {
            if (fitView)
            {
                SetZoomPercentage(100);
                pan = new();
            }
            else ResetView();
            e.Handled = true;
            return;
        }
        activeHandle = HitHandle(last);
        // Holding Control forces a pan even over a crop handle.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) activeHandle = null;
        // Capture starts a drag: on a handle, or a pan when not editing or when Control is held.
        if (activeHandle != null || (Source != null && (!IsEditing || Keyboard.Modifiers.HasFlag(ModifierKeys.Control)))) CaptureMouse();
        e.Handled = true;
    }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var p = e.GetPosition(this);
        if (IsMouseCaptured && e.LeftButton == MouseButtonState.Pressed)
        {
            var delta = p - last;
            if (activeHandle is CropHandle handle)
            {
                var image = ImageRect;
                // Deltas are fractions of the displayed image, e.g. a 50-unit drag across a
                // 500-wide image gives 0.1.
                CropDragged?.Invoke(this, new CropDragEventArgs(handle, delta.X / image.Width, delta.Y / image.Height));
            }
            else
            {
                pan += delta;
                ClampPan();
                InvalidateVisual();
            }
            // last moves with each event, so each delta is incremental.
            last = p;
        }
        var hit = HitHandle(p);
        // The hover cursor is updated even when nothing is being dragged; the hand cursor appears
        // only when zoom is past fit.
        Cursor = hit is CropHandle.Left or CropHandle.Right ? Cursors.SizeWE :
            hit is CropHandle.Top or CropHandle.Bottom ? Cursors.SizeNS :
            hit is CropHandle.TopLeft or CropHandle.BottomRight ? Cursors.SizeNWSE :
            hit is CropHandle.TopRight or CropHandle.BottomLeft ? Cursors.SizeNESW :
            hit is CropHandle.Move ? Cursors.SizeAll :
            zoom > 1 ? Cursors.Hand : Cursors.Arrow;
    }
    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) { ReleaseMouseCapture(); activeHandle = null; base.OnMouseLeftButtonUp(e); }
    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        // In editing mode the wheel zooms only with Control held; otherwise the event is left
        // unhandled.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) || !IsEditing)
        {
            // Each notch zooms by 15% around the mouse position.
            ZoomBy(e.Delta > 0 ? 1.15 : 1 / 1.15, e.GetPosition(this));
            e.Handled = true;
        }
    }
    public void ZoomBy(double factor, Point? anchor = null)
    {
        if (!double.IsFinite(factor) || factor <= 0) return;
        double value = Math.Clamp(ZoomPercentage * factor, Math.Min(.01, FitPercentage), Math.Max(800, FitPercentage));
        SetZoom(value / FitPercentage, anchor);
    }
    private void ClampPan()
    {
        if (Source == null) return;
        // Pan may move at most half the overflow beyond the margins, e.g. scaled width 1200 and
        // ActualWidth 800 give maxX (1200-800+32)/2 = 216; a smaller image stays centred.
        double maxX = Math.Max(0, (Source.Width * FitScale * zoom - ActualWidth + 32) / 2), maxY = Math.Max(0, (Source.Height * FitScale * zoom - ActualHeight + 32) / 2);
        pan.X = Math.Clamp(pan.X, -maxX, maxX);
        pan.Y = Math.Clamp(pan.Y, -maxY, maxY);
    }
    protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer() => new System.Windows.Automation.Peers.FrameworkElementAutomationPeer(this);
    /// <summary>
    /// The DPI scale enters FitPercentage, so the published zoom is recomputed.
    /// </summary>
    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi) { base.OnDpiChanged(oldDpi, newDpi); RefreshZoom(); }
}
