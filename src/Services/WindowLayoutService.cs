/*
 * Static helpers that place and size WPF windows. Secondary windows are centered over the main
 * window and, once their native handle exists, capped to the primary work area minus a margin. The
 * main window gets its saved size, position and maximized state back. After its handle is created
 * it is recentered on the work area if no monitor contains it. The size and position calculations
 * are pure functions of their arguments.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

using Application = System.Windows.Application;

namespace JaldeNo.Services;

public static class WindowLayoutService
{
    private const double WorkAreaMargin = 24;
    /// <summary>
    /// With this flag, MonitorFromWindow returns zero when the window intersects no monitor.
    /// </summary>
    private const uint MonitorDefaultToNull = 0x00000000;

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr windowHandle, uint flags);

    /// <summary>
    /// Ownership and centering are set at once; the size limits wait for SourceInitialized, when
    /// the window's own size settings are in place and it has not yet been shown.
    /// </summary>
    public static void ConstrainToWorkArea(Window window)
    {
        CenterOnMainWindow(window);
        window.SourceInitialized += (_, _) => ApplyConstraints(window);
    }

    public static void RestoreMainWindowPosition(Window window, double? left, double? top)
    {
        RestoreMainWindowBounds(window, left, top, null, null, false);
    }

    public static void RestoreMainWindowBounds(
        Window window,
        double? left,
        double? top,
        double? width,
        double? height,
        bool maximized)
    {
        // The `is > 0` test rejects null, zero, negative and NaN values, and IsFinite rejects
        // infinity. A saved width of 300 with a MinWidth of 640 gives 640.
        if (width is > 0 && double.IsFinite(width.Value))
            window.Width = Math.Max(window.MinWidth, width.Value);

        if (height is > 0 && double.IsFinite(height.Value))
            window.Height = Math.Max(window.MinHeight, height.Value);

        // Without a usable position the startup location is left as it is, but a saved maximized
        // state is still applied.
        if (left is null || top is null || !double.IsFinite(left.Value) || !double.IsFinite(top.Value))
        {
            if (maximized)
            {
                window.WindowState = WindowState.Maximized;
            }

            return;
        }

        // Manual startup location makes WPF use Left and Top instead of positioning the window
        // itself.
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = left.Value;
        window.Top = top.Value;
        // MonitorFromWindow needs a native handle, so the visibility check is deferred until the
        // handle exists.
        window.SourceInitialized += (_, _) => EnsureVisibleOnMonitor(window);

        if (maximized)
            window.WindowState = WindowState.Maximized;
    }

    private static void CenterOnMainWindow(Window window)
    {
        var owner = Application.Current?.MainWindow;
        // There is no owner or centering when the application has no main window or when the
        // window is the main window itself.
        if (owner is null || ReferenceEquals(window, owner))
            return;

        window.Owner = owner;
        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
    }

    private static void ApplyConstraints(Window window)
    {
        var workArea = SystemParameters.WorkArea;
        var maximumSize = CalculateMaximumSize(workArea.Width, workArea.Height);
        var maximumWidth = maximumSize.Width;
        var maximumHeight = maximumSize.Height;

        // All four limits can only shrink. Example: a 1920x1040 work area gives a maximum of
        // 1896x1016, so a MinWidth of 2000 becomes 1896 and never exceeds MaxWidth.
        window.MinWidth = Math.Min(window.MinWidth, maximumWidth);
        window.MinHeight = Math.Min(window.MinHeight, maximumHeight);
        window.MaxWidth = Math.Min(window.MaxWidth, maximumWidth);
        window.MaxHeight = Math.Min(window.MaxHeight, maximumHeight);

        // A NaN Width or Height means the window sizes to its content, so it is left untouched.
        if (!double.IsNaN(window.Width) && window.Width > maximumWidth)
            window.Width = maximumWidth;

        if (!double.IsNaN(window.Height) && window.Height > maximumHeight)
            window.Height = maximumHeight;
    }

    private static void EnsureVisibleOnMonitor(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        // Stays put when a handle exists and some monitor holds the window; a zero handle falls
        // through to recentering.
        if (handle != IntPtr.Zero && MonitorFromWindow(handle, MonitorDefaultToNull) != IntPtr.Zero)
            return;

        var workArea = SystemParameters.WorkArea;
        // An auto-sized window has a NaN Width, so its rendered ActualWidth is used instead.
        var width = double.IsNaN(window.Width) ? window.ActualWidth : window.Width;
        var height = double.IsNaN(window.Height) ? window.ActualHeight : window.Height;
        var target = CalculateCenteredPosition(workArea, width, height);
        window.Left = target.X;
        window.Top = target.Y;
    }

    /// <summary>
    /// Example: a 1366x728 work area gives 1342x704. A tiny 400x300 area hits the 480x320 floor,
    /// which can be larger than the area itself.
    /// </summary>
    internal static Size CalculateMaximumSize(double workAreaWidth, double workAreaHeight) =>
        new(Math.Max(480, workAreaWidth - WorkAreaMargin), Math.Max(320, workAreaHeight - WorkAreaMargin));

    /// <summary>
    /// Example: a work area at left 0 and width 1920 with a 1000-wide window gives a left of 460. A
    /// window wider than the area is pinned to the area's left edge.
    /// </summary>
    internal static Point CalculateCenteredPosition(Rect workArea, double width, double height) =>
        new(
            workArea.Left + Math.Max(0, (workArea.Width - width) / 2),
            workArea.Top + Math.Max(0, (workArea.Height - height) / 2));
}
