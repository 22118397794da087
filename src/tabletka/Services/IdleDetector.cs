using System;
using System.Runtime.InteropServices;

namespace tabletka.Services;

/// <summary>
/// Win32 helpers for the overlay's windows: the user's idle time, topmost order, and whether a
/// window takes activation (and so keyboard input) when clicked. The overlay is a tool window
/// that does not activate; it takes activation only while one of its text boxes needs the
/// keyboard.
/// </summary>
public static class IdleDetector
{
    private const int GWL_EXSTYLE = -20;
    private const int GCL_STYLE = -26;
    private const long WS_EX_TOOLWINDOW = 0x00000080L;
    private const long WS_EX_NOACTIVATE = 0x08000000L;
    private const long CS_DROPSHADOW = 0x00020000L;
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOMOVE = 0x0002;
    private const uint SWP_NOACTIVATE = 0x0010;
    private const uint SWP_NOOWNERZORDER = 0x0200;
    private static readonly IntPtr HWND_TOPMOST = new(-1);

    /// <summary>
    /// HTTRANSPARENT: the WM_NCHITTEST answer for a point the window does not claim, so the click
    /// goes to the window underneath.
    /// </summary>
    public static readonly nint fqd = -1;

    [StructLayout(LayoutKind.Sequential)]
    private struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, int index);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong32(IntPtr hWnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int index, IntPtr value);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    private static extern int SetWindowLong32(IntPtr hWnd, int index, int value);

    [DllImport("user32.dll", EntryPoint = "GetClassLongPtrW")]
    private static extern IntPtr GetClassLongPtr64(IntPtr hWnd, int index);

    [DllImport("user32.dll", EntryPoint = "GetClassLongW")]
    private static extern int GetClassLong32(IntPtr hWnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetClassLongPtrW")]
    private static extern IntPtr SetClassLongPtr64(IntPtr hWnd, int index, IntPtr value);

    [DllImport("user32.dll", EntryPoint = "SetClassLongW")]
    private static extern int SetClassLong32(IntPtr hWnd, int index, int value);

    /// <summary>Time since the last keyboard or mouse input in the session.</summary>
    public static TimeSpan GetIdleTime()
    {
        var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        if (!GetLastInputInfo(ref info))
        {
            return TimeSpan.Zero;
        }

        // Both values are 32-bit tick counts; the unsigned difference survives the wrap.
        uint idleMs = unchecked((uint)Environment.TickCount - info.dwTime);
        return TimeSpan.FromMilliseconds(idleMs);
    }

    /// <summary>
    /// Keeps the overlay out of Alt+Tab and the taskbar (tool window) and stops clicks from
    /// activating it, so the pill never takes focus from the application in use.
    /// </summary>
    public static void ApplyToolWindowNoActivate(nint hwnd)
    {
        if (hwnd == IntPtr.Zero) return;
        SetLong(hwnd, GWL_EXSTYLE, GetLong(hwnd, GWL_EXSTYLE) | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);
    }

    /// <summary>Puts the window back on top of the topmost band without activating it.</summary>
    public static void ReassertTopmost(nint hwnd)
    {
        if (hwnd == IntPtr.Zero) return;
        SetWindowPos(hwnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE | SWP_NOOWNERZORDER);
    }

    /// <summary>Brings a window that was just shown to the top of the topmost band.</summary>
    public static void fqu(nint hwnd) => ReassertTopmost(hwnd);

    /// <summary>Turns the window's keyboard input on or off.</summary>
    public static void fqr(nint hwnd, bool enable) => SetWindowKeepActivateWhenClicked(hwnd, enable);

    /// <summary>
    /// Keeps the window topmost and sets whether it takes activation; with false it gives up
    /// the keyboard and goes back to the non-activating pill.
    /// </summary>
    public static void SetTopmostNoActivate(nint hwnd, bool activate)
    {
        ReassertTopmost(hwnd);
        SetWindowKeepActivateWhenClicked(hwnd, activate);
    }

    /// <summary>
    /// With true the window takes activation when clicked and is activated now, so a text box in
    /// it gets the keyboard; with false it stops taking activation.
    /// </summary>
    public static void SetWindowKeepActivateWhenClicked(nint hwnd, bool keep)
    {
        if (hwnd == IntPtr.Zero) return;
        long exStyle = GetLong(hwnd, GWL_EXSTYLE);
        SetLong(hwnd, GWL_EXSTYLE, keep ? exStyle & ~WS_EX_NOACTIVATE : exStyle | WS_EX_NOACTIVATE);
        if (keep)
        {
            SetForegroundWindow(hwnd);
        }
    }

    /// <summary>Removes the native drop shadow from a tooltip's popup window.</summary>
    public static void MakeTooltipNoShadow(nint hwnd)
    {
        if (hwnd == IntPtr.Zero) return;
        long classStyle = IntPtr.Size == 8
            ? GetClassLongPtr64(hwnd, GCL_STYLE).ToInt64()
            : GetClassLong32(hwnd, GCL_STYLE);
        if ((classStyle & CS_DROPSHADOW) == 0) return;

        if (IntPtr.Size == 8)
            SetClassLongPtr64(hwnd, GCL_STYLE, new IntPtr(classStyle & ~CS_DROPSHADOW));
        else
            SetClassLong32(hwnd, GCL_STYLE, (int)(classStyle & ~CS_DROPSHADOW));
    }

    private static long GetLong(IntPtr hwnd, int index)
    {
        return IntPtr.Size == 8 ? GetWindowLongPtr64(hwnd, index).ToInt64() : GetWindowLong32(hwnd, index);
    }

    private static void SetLong(IntPtr hwnd, int index, long value)
    {
        if (IntPtr.Size == 8)
            SetWindowLongPtr64(hwnd, index, new IntPtr(value));
        else
            SetWindowLong32(hwnd, index, unchecked((int)value));
    }
}
