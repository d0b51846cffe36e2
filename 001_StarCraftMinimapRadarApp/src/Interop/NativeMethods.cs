/*
 * Declares the user32 entry points and flag values for registering global hotkeys, enumerating
 * display monitors, and reading or changing a window's extended style. The Auto wrappers pick
 * between the pointer-sized and 32-bit accessors from IntPtr.Size, so callers use one pair of
 * methods in either process bitness.
 */
using System;
using System.Runtime.InteropServices;

namespace StarCraftMinimapRadar.App.Interop;

/// <summary>
/// user32 calls used for global hotkeys, monitor enumeration and the overlay window styles.
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// Modifier flags are ORed together into RegisterHotKey's fsModifiers; MOD_NOREPEAT stops
    /// Windows from sending the hotkey again while the keys stay held.
    /// </summary>
    public const uint MOD_ALT = 0x0001;
    public const uint MOD_CONTROL = 0x0002;
    public const uint MOD_SHIFT = 0x0004;
    public const uint MOD_WIN = 0x0008;
    public const uint MOD_NOREPEAT = 0x4000;

    /// <summary>
    /// GWL_EXSTYLE selects the extended style word and the WS_EX values are bits to OR into it;
    /// combined with WS_EX_LAYERED, WS_EX_TRANSPARENT lets mouse input pass to windows beneath.
    /// </summary>
    public const int GWL_EXSTYLE = -20;
    public const int WS_EX_TRANSPARENT = 0x00000020;
    public const int WS_EX_TOOLWINDOW = 0x00000080;
    public const int WS_EX_NOACTIVATE = 0x08000000;
    public const int WS_EX_LAYERED = 0x00080000;

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Called once per monitor, and returning false stops the enumeration; the delegate must stay
    /// referenced until EnumDisplayMonitors returns.
    /// </summary>
    public delegate bool MonitorEnumProc(IntPtr hMonitor, IntPtr hdcMonitor, ref RECT lprcMonitor, IntPtr dwData);

    /// <summary>
    /// SetLastError lets a caller read the failure reason with Marshal.GetLastWin32Error when this
    /// returns false.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip, MonitorEnumProc lpfnEnum, IntPtr dwData);

    [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
    private static extern int GetWindowLong32(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")]
    private static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
    private static extern int SetWindowLong32(IntPtr hWnd, int nIndex, int dwNewLong);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
    private static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

    /// <summary>GetWindowLongPtr exists only in 64-bit user32; a 32-bit process calls GetWindowLong.</summary>
    public static IntPtr GetWindowLongAuto(IntPtr hWnd, int nIndex) =>
        IntPtr.Size == 8 ? GetWindowLongPtr64(hWnd, nIndex) : new IntPtr(GetWindowLong32(hWnd, nIndex));

    /// <summary>
    /// Returns the previous value; in a 32-bit process the pointer fits in an int, so ToInt32 loses
    /// no bits there.
    /// </summary>
    public static IntPtr SetWindowLongAuto(IntPtr hWnd, int nIndex, IntPtr dwNewLong) =>
        IntPtr.Size == 8
            ? SetWindowLongPtr64(hWnd, nIndex, dwNewLong)
            : new IntPtr(SetWindowLong32(hWnd, nIndex, dwNewLong.ToInt32()));
}
