/*
 * Resizes and centres a WPF window so that its visible rectangle fits a fixed screenshot size
 * inside the work area of its nearest monitor. The visible rectangle is the DWM extended frame,
 * which is smaller than the window rectangle because the window rectangle includes invisible
 * borders. Apply switches the calling thread to per-monitor DPI awareness so that all Win32
 * coordinates are physical pixels. It computes the target with FitToWorkArea, measures and
 * corrects the window at most twice, and then restores the previous awareness context. Win32
 * failures surface as Win32Exception through Ensure, and Apply turns them into a false result.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Taltelin.App.Services;

internal static class ScreenshotWindowMode
{
    /// <summary>
    /// Visible size in physical pixels; FitToWorkArea shrinks either dimension when the work area
    /// is smaller.
    /// </summary>
    private const int ScreenshotWidth = 1306;
    private const int ScreenshotHeight = 843;

    private const int ExtendedFrameBounds = 9;
    private const int PerMonitorAwareV2 = -4;
    /// <summary>
    /// Flags for SetWindowPos so that the resize neither reorders nor activates the window.
    /// </summary>
    private const uint KeepZOrderAndActivation = 0x0010 | 0x0004;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetThreadDpiAwarenessContext(nint context);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetWindowRect(nint handle, out NativeRect bounds);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(
        nint handle,
        nint after,
        int x,
        int y,
        int width,
        int height,
        uint flags);

    [DllImport("user32.dll")]
    private static extern nint MonitorFromWindow(nint handle, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(
        nint handle,
        int attribute,
        out NativeRect bounds,
        int size);

    [DllImport("dwmapi.dll")]
    private static extern int DwmFlush();

    internal static bool Apply(Window window)
    {
        nint handle = new WindowInteropHelper(window).Handle;
        // A window with no native handle yet cannot be measured, so nothing is changed and false
        // is returned.
        if (handle == 0) return false;

        // The returned context is kept so it can be restored; zero means the switch failed, and
        // since nothing has changed yet, Apply returns false without entering the try block.
        nint previous = SetThreadDpiAwarenessContext(PerMonitorAwareV2);
        if (previous == 0) return false;

        try
        {
            // The work area is read after the switch, so the target uses the same physical pixels
            // as the later measurements.
            PixelBounds target = FitToWorkArea(ReadWorkArea(handle));
            // Clearing the WPF minimums lets a small work area produce a smaller window, and
            // Normal state means SetWindowPos acts on a window that is neither maximized nor
            // minimized.
            window.MinWidth = 0;
            window.MinHeight = 0;
            window.WindowState = WindowState.Normal;

            // One exact adjustment is not enough when Windows applies drop
            // shadow correction on the second DWM composition pass. Correct
            // the measured visible rectangle up to twice.
            for (int pass = 0; pass < 2; pass++)
            {
                // Waits for DWM composition so that the measurements below reflect the previous
                // SetWindowPos.
                DwmFlush();
                Ensure(GetWindowRect(handle, out NativeRect frame));
                PixelBounds visible = ReadVisibleBounds(handle);
                // PixelBounds is a record struct, so this compares all four values.
                if (visible == target) break;

                // The four values are the invisible borders between the window rectangle and the
                // visible frame; e.g. frame Left 100 and visible Left 107 give left 7, so with
                // target Left 307, Width 1306 and right 7, the window is placed at x 300 with
                // width 1320.
                int left = visible.Left - frame.Left;
                int top = visible.Top - frame.Top;
                int right = frame.Right - visible.Left - visible.Width;
                int bottom = frame.Bottom - visible.Top - visible.Height;
                Ensure(SetWindowPos(
                    handle,
                    nint.Zero,
                    target.Left - left,
                    target.Top - top,
                    target.Width + left + right,
                    target.Height + top + bottom,
                    KeepZOrderAndActivation));
            }

            return true;
        }
        catch (Win32Exception error)
        {
            Trace.TraceWarning("Screenshotmaat kon niet worden ingesteld: {0}", error);
            return false;
        }
        finally
        {
            // Restores the caller's awareness on every exit, including returns from inside the
            // loop's exceptions.
            SetThreadDpiAwarenessContext(previous);
        }
    }

    /// <summary>
    /// Clamps the fixed size to the area and centres it with integer division; e.g. area (0, 0,
    /// 1920, 1040) gives (307, 98, 1306, 843), while area (0, 0, 1280, 720) gives (0, 0, 1280,
    /// 720).
    /// </summary>
    internal static PixelBounds FitToWorkArea(PixelBounds area)
    {
        int width = Math.Min(ScreenshotWidth, area.Width);
        int height = Math.Min(ScreenshotHeight, area.Height);
        return new PixelBounds(
            area.Left + (area.Width - width) / 2,
            area.Top + (area.Height - height) / 2,
            width,
            height);
    }

    /// <summary>
    /// Measures with whatever DPI awareness the calling thread already has, because this method
    /// does not switch the context.
    /// </summary>
    internal static PixelBounds VisibleBounds(Window target)
    {
        return ReadVisibleBounds(new WindowInteropHelper(target).Handle);
    }

    internal static PixelBounds WorkArea(Window target)
    {
        // Unlike Apply, a failed switch is not an error here; the work area is still read, and
        // only the restore is skipped.
        nint previous = SetThreadDpiAwarenessContext(PerMonitorAwareV2);
        try
        {
            return ReadWorkArea(new WindowInteropHelper(target).Handle);
        }
        finally
        {
            if (previous != 0) SetThreadDpiAwarenessContext(previous);
        }
    }

    private static PixelBounds ReadVisibleBounds(nint handle)
    {
        // A nonzero HRESULT falls back to the window rectangle, which includes the invisible
        // borders.
        if (DwmGetWindowAttribute(
            handle,
            ExtendedFrameBounds,
            out NativeRect rect,
            Marshal.SizeOf<NativeRect>()) != 0)
        {
            Ensure(GetWindowRect(handle, out rect));
        }

        return new PixelBounds(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top);
    }

    private static PixelBounds ReadWorkArea(nint handle)
    {
        const uint nearestMonitor = 2;
        // GetMonitorInfo requires Size to hold the structure size before it fills in the rest.
        MonitorInfo info = new() { Size = Marshal.SizeOf<MonitorInfo>() };
        Ensure(GetMonitorInfo(MonitorFromWindow(handle, nearestMonitor), ref info));
        return new PixelBounds(
            info.Work.Left,
            info.Work.Top,
            info.Work.Right - info.Work.Left,
            info.Work.Bottom - info.Work.Top);
    }

    private static void Ensure(bool success)
    {
        // The last error is meaningful because the checked imports declare SetLastError.
        if (!success) throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    /// <summary>
    /// Physical-pixel rectangle stored as position plus size rather than as right and bottom edges.
    /// </summary>
    internal readonly record struct PixelBounds(int Left, int Top, int Width, int Height);

    /// <summary>
    /// Field order must match the native monitor-info layout that GetMonitorInfo writes into.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo
    {
        public int Size;
        public NativeRect Monitor;
        public NativeRect Work;
        public uint Flags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
