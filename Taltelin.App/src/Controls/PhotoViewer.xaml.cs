using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Taltelin.App.Services;
using Taltelin.App.ViewModels;
using Taltelin.Core.Editing;

namespace Taltelin.App.Controls;

public partial class PhotoViewer : UserControl
{
  /// <summary>
  /// CopyInformation compares InformationMessage against this exact text, so a successful copy
  /// clears only its own earlier failure and leaves any other information message in place.
  /// </summary>
  private const string CopyFailureMessage = "Kopiëren is niet gelukt. Probeer het opnieuw.";
  // The idle timer fades the back button and, in fullscreen, the toolbar three seconds after the last
  // activity. Keeping the timers instance-level avoids per-move allocation, and they are stopped on
  // Unloaded so a reused viewer finds no running timer.
  private readonly DispatcherTimer idle = new() { Interval = TimeSpan.FromSeconds(3) };
  // The information popover opens only after the pointer has rested on its button for 350 ms.
  // Mouse-off and close stop this timer.
  private readonly DispatcherTimer informationHover = new() { Interval = TimeSpan.FromMilliseconds(350) };
  /// <summary>
  /// Each copy button shows its checkmark for 1.5 s before the tick restores the copy icon.
  /// </summary>
  private readonly DispatcherTimer fileNameCopyConfirmation = new() { Interval = TimeSpan.FromMilliseconds(1500) };
  private readonly DispatcherTimer filePathCopyConfirmation = new() { Interval = TimeSpan.FromMilliseconds(1500) };
  /// <summary>
  /// The latitude, longitude and coordinates buttons share this one timer, so at most one of them
  /// shows a checkmark at a time.
  /// </summary>
  private readonly DispatcherTimer locationCopyConfirmation = new() { Interval = TimeSpan.FromMilliseconds(1500) };
  // Minimum and maximum bounds the width of the right-hand panel. The viewer computes the
  // effective width from the available space so a resizable panel never compresses the photo.
  private const double MinimumPanelWidth = 260, MaximumPanelWidth = 520, MinimumPhotoWidth = 320;
  /// <summary>
  /// Matches the GridSplitter width in the XAML, so the divider column exactly fits the splitter.
  /// </summary>
  private const double PanelDividerWidth = 5;
  private double preferredPanelWidth = 280;
  private ViewerViewModel? model;
  private Window? owner;
  /// <summary>
  /// Set while a Render-priority request is queued, so a burst of view changes produces one
  /// request.
  /// </summary>
  private bool displayResolutionUpdateQueued;
  private bool mouseComparisonHeld, shortcutComparisonHeld;
  // Enter and Space held on the focused comparison button show the original.
  // This keyboard set has at most Enter and Space while comparing.
  private readonly HashSet<Key> comparisonButtonKeys = [];
  // Comparing every internal layout pass avoids a redundant reposition. Coordinates are still
  // adjusted only while the optional information popover is open.
  private Point lastInfoPosition;

  public PhotoViewer()
  {
    InitializeComponent();
    locationCopyConfirmation.Tick += (_, _) => ResetLocationCopyConfirmation();
    fileNameCopyConfirmation.Tick += (_, _) => ResetCopyConfirmation(CopyFileNameIcon, fileNameCopyConfirmation);
    filePathCopyConfirmation.Tick += (_, _) => ResetCopyConfirmation(CopyFilePathIcon, filePathCopyConfirmation);
    // The popover sits above the information button, horizontally centered, eight pixels above it.
    // The callback returns coordinates relative to the button so the arithmetic is independent of the
    // window's own position, DPI, and the per-monitor popup origin.
    InfoPopup.CustomPopupPlacementCallback = PlaceInfoPopover;
    // Loaded records the viewer's owning window and subscribes to two of its events: moving the window
    // repositions the popover, and deactivating it hides the popover and ends a comparison.
    Loaded += (_, _) =>
    {
      // GetWindow returns null when the control is not hosted in a window; no window events are
      // then subscribed, and Unloaded skips the matching removal.
      owner = Window.GetWindow(this);
      if (owner is null)
        return;
      owner.LocationChanged += OnWindowLocationChanged;
      owner.Deactivated += OnWindowDeactivated;
      LayoutUpdated += OnViewerLayoutUpdated;
    };
    // A new view-model resets the copy confirmations, the hover popover and any held comparison.
    DataContextChanged += (_, _) =>
    {
      ResetCopyConfirmations();
      HideInformationPopover();
      // Runs before the model is replaced, so UpdateComparison writes IsComparing = false to the
      // outgoing view-model.
      StopComparison();
      // Unsubscribing first keeps the old view-model's later changes from reaching this viewer.
      if (model is not null) model.PropertyChanged -= ModelChanged;
      model = DataContext as ViewerViewModel;
      UpdatePanelWidth();
      if (model is not null) model.PropertyChanged += ModelChanged;
    };
    idle.Tick += (_, _) =>
    {
      // Keyboard focus keeps the back button fully visible and hover keeps it at .85; only an
      // untouched button fades to 0 and stops taking clicks.
      FadeBackButton(BackButton.IsKeyboardFocusWithin ? 1 : BackButton.IsMouseOver ? .85 : 0);
      if (model?.IsFullscreen is true && !BottomBar.IsMouseOver && !BottomBar.IsKeyboardFocusWithin)
        FadeToolbar(0);
      // One-shot: Wake restarts the countdown on the next activity.
      idle.Stop();
    };
    informationHover.Tick += (_, _) =>
    {
      informationHover.Stop();
      // The state can change during the 350 ms dwell, so the pointer, visibility, closed panel and
      // a current photo are checked again before opening.
      if (InfoButton.IsMouseOver && IsVisible && model is { IsInfoOpen: false, CurrentPhoto: not null })
      {
        model.RequestInformation();
        InfoPopup.IsOpen = true;
      }
    };
    // Unloaded is the natural cleanup seam for this control: it fires after every load once the
    // control has left the visual tree. Stopping the timer here is what lets the viewer
    // be safely reused, since the next load re-subscribes and Start() can resume cleanly.
    Unloaded += (_, _) =>
    {
      ResetCopyConfirmations();
      HideInformationPopover();
      StopComparison();
      idle.Stop();
      if (model is not null)
      {
        model.IsInfoOpen = false;
        model.IsLocationOpen = false;
      }
      // Loaded adds this handler and Unloaded removes it, so repeated load cycles never stack
      // subscriptions.
      LayoutUpdated -= OnViewerLayoutUpdated;
      if (owner is null)
        return;
      owner.LocationChanged -= OnWindowLocationChanged;
      owner.Deactivated -= OnWindowDeactivated;
      owner = null;
    };
  }

  private void ModelChanged(object? sender, PropertyChangedEventArgs e)
  {
    if (e.PropertyName == nameof(ViewerViewModel.CurrentPhoto))
    {
      ResetCopyConfirmations();
      HideInformationPopover();
      StopComparison();
      Surface.ResetView();
      // A pointer already resting on the information button starts the dwell for the new photo.
      if (InfoButton.IsMouseOver && model?.IsInfoOpen is false)
        informationHover.Start();
    }
    if (e.PropertyName is nameof(ViewerViewModel.IsInfoOpen) or nameof(ViewerViewModel.IsLocationOpen)
      or nameof(ViewerViewModel.IsEditing))
      UpdatePanelWidth();
    if (e.PropertyName == nameof(ViewerViewModel.IsInfoOpen))
    {
      // Confirmations are reset only when the panel closes; the hover popover hides on any change.
      if (model?.IsInfoOpen is false)
        ResetCopyConfirmations();
      HideInformationPopover();
      Wake();
    }
    if (e.PropertyName == nameof(ViewerViewModel.IsLocationOpen))
    {
      ResetLocationCopyConfirmation();
      HideInformationPopover();
      Wake();
    }
    if (e.PropertyName == nameof(ViewerViewModel.HasLocation))
      ResetLocationCopyConfirmation();
    if (e.PropertyName == nameof(ViewerViewModel.IsFullscreen))
      Wake();
    if (e.PropertyName == nameof(ViewerViewModel.IsEditing))
    {
      // Leaving edit mode ends any comparison that is still held.
      if (model?.IsEditing is false)
        StopComparison();
      Wake();
      // A toolbar command raises the PropertyChanged event from its Execute method. Deferring one
      // dispatcher pass moves keyboard focus only after that command has completed cleanly.
      if (model?.IsEditing is false && IsVisible)
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () => Surface.Focus());
    }
  }

  // Reveal the viewer without inheriting the previous photo's explicit scale and hand keyboard focus to the
  // surface. Hiding the viewer ends every transient state and closes the side panels.
  private void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
  {
    if (IsVisible)
    {
      Surface.ResetView();
      Wake();
      Dispatcher.BeginInvoke(DispatcherPriority.Input, () => Surface.Focus());
      return;
    }
    ResetCopyConfirmations();
    HideInformationPopover();
    StopComparison();
    idle.Stop();
    if (model is not null)
    {
      model.IsInfoOpen = false;
      model.IsLocationOpen = false;
    }
  }

  private void OnViewerSizeChanged(object sender, SizeChangedEventArgs e)
  {
    // Below 750 pixels the slider narrows from 100 to 65 to leave room for the rest of the
    // toolbar.
    ZoomSlider.Width = ActualWidth < 750 ? 65 : 100;
    UpdatePanelWidth();
    // The popover keeps a margin inside the viewer.
    InfoPopover.MaxWidth = Math.Max(0, ActualWidth - 24);
    InfoPopover.MaxHeight = Math.Max(0, ActualHeight - 80);
    RepositionInfoPopover();
  }

  // The preferred width is clamped to the panel bounds; the effective width follows from the available space.
  internal void SetPanelWidth(double width)
  {
    // NaN and infinities are ignored because Math.Clamp passes NaN straight through to the column
    // width.
    if (!double.IsFinite(width))
      return;
    // For example, 600 is stored as 520 and 100 as 260.
    preferredPanelWidth = Math.Clamp(width, MinimumPanelWidth, MaximumPanelWidth);
    UpdatePanelWidth();
  }

  // The side panel is shown while editing or while information or location is open. Its width leaves the
  // photo at least its minimum width; a closed panel collapses both columns and hides the splitter.
  private void UpdatePanelWidth()
  {
    bool open = model is { IsEditing: true } or { IsInfoOpen: true } or { IsLocationOpen: true };
    // For example, a 1000-pixel viewer gives min(520, 1000 - 320 - 5) = 520; a 500-pixel viewer
    // gives 175.
    double available = Math.Min(MaximumPanelWidth, Math.Max(0, ActualWidth - MinimumPhotoWidth - PanelDividerWidth));
    // Clearing the minimum first keeps it from exceeding the new maximum.
    SidePanelColumn.MinWidth = 0;
    SidePanelColumn.MaxWidth = open ? available : 0;
    // In a narrow viewer the minimum drops to the available width, so at 175 available the panel
    // is 175 wide rather than 260.
    SidePanelColumn.MinWidth = open ? Math.Min(MinimumPanelWidth, available) : 0;
    // The preferred width is kept when space shrinks: a preference of 400 shows as 275 at 600
    // pixels and returns to 400 once the viewer widens.
    SidePanelColumn.Width = new GridLength(open ? Math.Min(preferredPanelWidth, available) : 0);
    PanelDividerColumn.Width = new GridLength(open ? PanelDividerWidth : 0);
    PanelSplitter.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
  }

  /// <summary>
  /// The splitter's result becomes the new preferred width, clamped by SetPanelWidth.
  /// </summary>
  private void OnPanelResizeCompleted(object sender, DragCompletedEventArgs e) =>
    SetPanelWidth(SidePanelColumn.ActualWidth);

  // Resizing and zoom both revise the displayed resolution. Queuing one Render pass coalesces a
  // burst of resize/fit notifications into a single request.
  private void OnSurfaceViewChanged(object? sender, EventArgs e)
  {
    if (displayResolutionUpdateQueued)
      return;
    displayResolutionUpdateQueued = true;
    Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
    {
      // Cleared inside the callback, so notifications that arrive while the request waits are
      // absorbed by it.
      displayResolutionUpdateQueued = false;
      // A hidden viewer requests no display resolution.
      if (IsVisible)
        model?.RequestDisplayResolution(Surface.DisplayedPixelWidth);
    });
  }

  private void OnFit(object sender, RoutedEventArgs e) => Surface.ResetView();
  /// <summary>
  /// Zooming out divides by the same 1.15 that zooming in multiplies by, so one step each way
  /// restores the scale.
  /// </summary>
  private void OnZoomOut(object sender, RoutedEventArgs e) => Surface.ZoomBy(1 / 1.15);
  private void OnZoomIn(object sender, RoutedEventArgs e) => Surface.ZoomBy(1.15);

  private CustomPopupPlacement[] PlaceInfoPopover(Size popupSize, Size targetSize, Point offset)
  {
    Point button = InfoButton.TranslatePoint(new Point(), this);
    // The popover's vertical extent is not known until the popup measures it. Keep a small separation
    // between the popover bottom and its button, and apply the twelve-pixel viewer margin only
    // by clamping before converting the absolute position back into popup coordinate space.
    double left = Math.Clamp(button.X + (targetSize.Width - popupSize.Width) / 2,
      12, Math.Max(12, ActualWidth - popupSize.Width - 12));
    // The Math.Max guards, here and for left, keep the upper bound at least 12, because Math.Clamp
    // throws when the maximum is below the minimum; an oversized popover is pinned at 12.
    double top = Math.Clamp(button.Y - popupSize.Height - 8, 12, Math.Max(12, ActualHeight - popupSize.Height - 12));
    // The offset is relative to the button: a button at x = 500, 32 wide, with a 200-wide popover
    // gives left 416, returned as -84.
    return [new CustomPopupPlacement(new Point(left - button.X, top - button.Y), PopupPrimaryAxis.None)];
  }

  // Layout changes move the absolute targets below the popup. Compare the two before repositioning because
  // LayoutUpdated is raised for every internal layout pass, including those above the metadata controls.
  private void OnViewerLayoutUpdated(object? sender, EventArgs e)
  {
    if (!InfoPopup.IsOpen)
      return;
    Point button = InfoButton.TranslatePoint(new Point(), this);
    if (button == lastInfoPosition)
      return;
    lastInfoPosition = button;
    RepositionInfoPopover();
  }

  private void RepositionInfoPopover()
  {
    // WPF recomputes placement only when HorizontalOffset is assigned; identical assignment is ignored.
    if (!InfoPopup.IsOpen)
      return;
    // Nudge the offset by one pixel and back, so the callback runs again with a freshly translated button position.
    double offset = InfoPopup.HorizontalOffset;
    InfoPopup.SetCurrentValue(Popup.HorizontalOffsetProperty, offset + 1);
    InfoPopup.SetCurrentValue(Popup.HorizontalOffsetProperty, offset);
  }

  private void OnWindowLocationChanged(object? sender, EventArgs e) => RepositionInfoPopover();
  private void OnWindowDeactivated(object? sender, EventArgs e)
  {
    HideInformationPopover();
    StopComparison();
  }

  private void OnInfoMouseEnter(object sender, MouseEventArgs e)
  {
    Wake();
    // Arm the delayed open only while the information panel is closed.
    if (model?.IsInfoOpen is false)
      informationHover.Start();
  }
  private void OnInfoMouseLeave(object sender, MouseEventArgs e) => HideInformationPopover();
  private void HideInformationPopover()
  {
    informationHover.Stop();
    InfoPopup.IsOpen = false;
  }
  private void OnCopyFileName(object sender, RoutedEventArgs e)
  {
    CopyInformation(model?.Information?.FileName, CopyFileNameIcon, fileNameCopyConfirmation);
  }

  private void OnCopyFilePath(object sender, RoutedEventArgs e)
  {
    CopyInformation(model?.Information?.FilePath, CopyFilePathIcon, filePathCopyConfirmation);
  }

  private void CopyInformation(string? text, FluentIcons.Wpf.FluentIcon icon,
    DispatcherTimer confirmation, bool location = false)
  {
    // Null or empty text, including a missing Information, changes neither the icon nor the
    // messages.
    if (model is null || string.IsNullOrEmpty(text))
      return;
    try
    {
      // Clipboard.SetText throws COMException when another process holds the clipboard open.
      Clipboard.SetText(text);
      if (location)
        model.LocationMessage = null;
      else if (model.InformationMessage == CopyFailureMessage)
        model.InformationMessage = null;
      // Stopping before starting restarts the full 1.5 s when the same button is clicked again.
      confirmation.Stop();
      icon.Icon = FluentIcons.Common.Icon.Checkmark;
      confirmation.Start();
    }
    catch (COMException)
    {
      // On failure the icon returns to copy, so no checkmark shows for text that was not copied.
      ResetCopyConfirmation(icon, confirmation);
      if (location)
        model.LocationMessage = CopyFailureMessage;
      else
        model.InformationMessage = CopyFailureMessage;
    }
  }

  private static void ResetCopyConfirmation(FluentIcons.Wpf.FluentIcon icon, DispatcherTimer confirmation)
  {
    confirmation.Stop();
    icon.Icon = FluentIcons.Common.Icon.Copy;
  }
  private void ResetCopyConfirmations()
  {
    ResetLocationCopyConfirmation();
    ResetCopyConfirmation(CopyFileNameIcon, fileNameCopyConfirmation);
    ResetCopyConfirmation(CopyFilePathIcon, filePathCopyConfirmation);
  }
  private void ResetLocationCopyConfirmation()
  {
    ResetCopyConfirmation(CopyLatitudeIcon, locationCopyConfirmation);
    ResetCopyConfirmation(CopyLongitudeIcon, locationCopyConfirmation);
    ResetCopyConfirmation(CopyCoordinatesIcon, locationCopyConfirmation);
  }

  private void OnCopyLocation(object sender, RoutedEventArgs e)
  {
    if (model is not { HasLocation: true })
      return;
    // Clears the shared location checkmark first, so only the button just clicked can show one; a
    // missing or unknown Tag copies the full coordinates.
    ResetLocationCopyConfirmation();
    (string? text, FluentIcons.Wpf.FluentIcon icon) = ((sender as Button)?.Tag as string) switch
    {
      "latitude" => (model.LatitudeCopyText, CopyLatitudeIcon),
      "longitude" => (model.LongitudeCopyText, CopyLongitudeIcon),
      _ => (model.CoordinatesCopyText, CopyCoordinatesIcon)
    };
    CopyInformation(text, icon, locationCopyConfirmation, true);
  }

  private void OnOpenLocationMap(object sender, RoutedEventArgs e)
  {
    Uri? uri = model?.LocationMapUri;
    if (uri is null)
      return;
    // Shell execution opens the map address with the system's default handler; the using block
    // releases only the returned Process object.
    try
    {
      using Process? process = Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }
    catch (Exception exception) when (exception is Win32Exception or IOException or ArgumentException
      or InvalidOperationException)
    {
      // model was non-null when uri was read from it, and nothing in between reassigns it.
      model!.LocationMessage = "OpenStreetMap kon niet worden geopend.";
    }
  }

  private void OnRevealFile(object sender, RoutedEventArgs e)
  {
    // Only local files can be shown in Explorer.
    if (model?.Information is not { IsLocalFile: true } information)
      return;
    // Explorer opens with the photo selected.
    try
    {
      using Process? process = Process.Start(FileExplorer.CreateSelectFileStartInfo(information.FilePath));
    }
    catch (Exception exception) when (exception is Win32Exception or IOException or ArgumentException
      or InvalidOperationException)
    {
      model.InformationMessage = "De foto kon niet in Windows Verkenner worden geopend.";
    }
  }

  private void OnActivity(object sender, MouseEventArgs e) => Wake();
  private void OnBackButtonInteraction(object sender, RoutedEventArgs e) => Wake();

  // Reveal transient controls and restart the idle fade while the viewer is visible.
  private void Wake()
  {
    FadeBackButton(BackButton.IsKeyboardFocusWithin ? 1 : .85);
    FadeToolbar(1);
    // Stopping first restarts the three-second countdown instead of letting an earlier one expire.
    idle.Stop();
    if (IsVisible)
      idle.Start();
  }

  // A faded control stops taking pointer input, so an invisible button cannot be clicked; a wake
  // re-enables it together with its opacity.
  private void FadeBackButton(double opacity)
  {
    BackButton.IsHitTestVisible = opacity > 0;
    BackButton.BeginAnimation(OpacityProperty, new DoubleAnimation(opacity,
      TimeSpan.FromMilliseconds(180)));
  }
  private void FadeToolbar(double opacity)
  {
    BottomBar.IsHitTestVisible = opacity > 0;
    BottomBar.BeginAnimation(OpacityProperty, new DoubleAnimation(opacity,
      TimeSpan.FromMilliseconds(180)));
  }

  private void OnOriginalMouseDown(object sender, MouseButtonEventArgs e)
  {
    if (model is null)
      return;
    Wake();
    // Focusing the button lets a later focus loss end the gesture and lets Enter and Space on it
    // continue the comparison.
    OriginalButton.Focus();
    // The mouse source counts as held only if capture succeeded; capture delivers the release even
    // when the pointer leaves the button.
    mouseComparisonHeld = OriginalButton.CaptureMouse();
    UpdateComparison();
    // Handling the preview keeps the button's own press and click behaviour from running.
    e.Handled = true;
  }

  private void OnOriginalMouseUp(object sender, MouseButtonEventArgs e)
  {
    mouseComparisonHeld = false;
    if (OriginalButton.IsMouseCaptured)
      OriginalButton.ReleaseMouseCapture();
    UpdateComparison();
    e.Handled = true;
  }

  private void OnOriginalMouseCaptureLost(object sender, MouseEventArgs e)
  {
    // Capture can be lost without a button release, for example to another window; the comparison
    // ends then too.
    mouseComparisonHeld = false;
    UpdateComparison();
  }
  private void OnOriginalKeyboardFocusLost(object sender, KeyboardFocusChangedEventArgs e)
  {
    // Losing the activator ends the gesture, while other controls retain normal editing keys.
    comparisonButtonKeys.Clear();
    UpdateComparison();
  }

  private void UpdateComparison()
  {
    if (model is not null)
      model.IsComparing = mouseComparisonHeld || shortcutComparisonHeld || comparisonButtonKeys.Count > 0;
  }

  private void StopComparison()
  {
    mouseComparisonHeld = false;
    shortcutComparisonHeld = false;
    comparisonButtonKeys.Clear();
    if (OriginalButton.IsMouseCaptured)
      OriginalButton.ReleaseMouseCapture();
    UpdateComparison();
  }

  private void OnCropDragged(object sender, CropDragEventArgs e) =>
    model?.DragCrop(e.Handle, e.DeltaX, e.DeltaY);

  // Keys are previewed so the shortcuts work wherever focus sits inside the viewer.
  private void OnKeyDown(object sender, KeyEventArgs e)
  {
    HandleKeyDown(e);
  }

  public void HandleKeyDown(KeyEventArgs e)
  {
    Wake();
    if (model is null) return;
    // Escape closes location first, then information, and only then leaves the viewer; focus
    // returns to the toggle that was closed.
    if (e.Key == Key.Escape)
    {
      if (model.IsLocationOpen)
      {
        model.IsLocationOpen = false;
        LocationButton.Focus();
      }
      else if (model.IsInfoOpen)
      {
        model.IsInfoOpen = false;
        InfoButton.Focus();
      }
      else
        model.CloseCommand.Execute(null);
      e.Handled = true;
    }
    else if (e.Key == Key.F11)
    {
      model.ToggleFullscreenCommand.Execute(null);
      e.Handled = true;
    }
    else if (e.Key == Key.O)
    {
      // Auto-repeat is ignored but still handled, so a held O neither resets the comparison nor
      // reaches other shortcuts.
      if (!e.IsRepeat)
      {
        shortcutComparisonHeld = true;
        UpdateComparison();
      }
      e.Handled = true;
    }
    else if (OriginalButton.IsKeyboardFocused && e.Key is Key.Enter or Key.Space)
    {
      // The set absorbs repeats of the same key; the matching key-up removes it.
      comparisonButtonKeys.Add(e.Key);
      UpdateComparison();
      e.Handled = true;
    }
    else if (e.Key == Key.E)
    {
      if (!e.IsRepeat && model.ToggleEditCommand.CanExecute(null))
        model.ToggleEditCommand.Execute(null);
      e.Handled = true;
    }
    // An arrow belongs to the crop while editing, so navigation cannot also react to the same key.
    // Alt+arrow arrives as a system key; Alt and Alt+Shift adjust the crop in 0.5 % steps.
    else if (model.IsEditing)
    {
      if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
      {
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        double x = key == Key.Left ? -.005 : key == Key.Right ? .005 : 0;
        double y = key == Key.Up ? -.005 : key == Key.Down ? .005 : 0;
        if (x != 0 || y != 0)
        {
          model.DragCrop(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? CropHandle.Move : CropHandle.None, x, y);
          e.Handled = true;
        }
      }
      // Other keys reach the focused edit control.
      return;
    }
    else if (e.Key == Key.F5)
    {
      if (model.ReloadCommand.CanExecute(null)) model.ReloadCommand.Execute(null);
    }
    else if (e.Key == Key.Left)
    {
      if (model.PreviousCommand.CanExecute(null)) model.PreviousCommand.Execute(null);
    }
    else if (e.Key == Key.Right)
    {
      if (model.NextCommand.CanExecute(null)) model.NextCommand.Execute(null);
    }
    else if (e.Key == Key.F)
      model.ToggleFavoriteCommand.Execute(null);
    else if (e.Key is Key.Add or Key.OemPlus)
      Surface.ZoomBy(1.15);
    else if (e.Key is Key.Subtract or Key.OemMinus)
      Surface.ZoomBy(1 / 1.15);
    else if (e.Key == Key.Home)
      Surface.ResetView();
    else if (e.Key == Key.Up)
      return;
    else return;
    e.Handled = true;
  }

  private void OnKeyUp(object sender, KeyEventArgs e)
  {
    HandleKeyUp(e);
  }

  public void HandleKeyUp(KeyEventArgs e)
  {
    Wake();
    // Releasing O ends the shortcut wherever focus sits.
    if (e.Key == Key.O)
    {
      shortcutComparisonHeld = false;
      UpdateComparison();
      e.Handled = true;
    }
    // Remove is true only for a key that was pressed on the focused comparison button.
    if (comparisonButtonKeys.Remove(e.Key))
    {
      UpdateComparison();
      e.Handled = true;
    }
  }
}
