using System.Runtime.InteropServices;
using ViewIt3D.Core.Services;

namespace ViewIt3D.App.Rendering;

/// <summary>
/// The Win32 calls the viewport's child window, its tests and the window screenshots need
/// (user32, gdi32, kernel32, shell32), plus the machine's RAM reading.
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// These are system cursor ids that LoadCursor takes in place of a name when the instance
    /// handle is zero.
    /// </summary>
    public const nint IDC_ARROW = 32512;
    public const nint IDC_CROSS = 32515;
    public const nint IDC_HAND = 32649;

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X;
        public int Y;
    }

    /// <summary>MONITORINFO with its two rectangles spelt out: the monitor's and its work area's.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MONITORINFO
    {
        /// <summary>
        /// cbSize must be set to the struct size before GetMonitorInfo, or the call fails. The two
        /// rectangles are each four ints in left, top, right, bottom order, which matches the
        /// native RECT layout.
        /// </summary>
        public int cbSize;
        public int MonitorLeft, MonitorTop, MonitorRight, MonitorBottom;
        public int WorkLeft, WorkTop, WorkRight, WorkBottom;
        public uint dwFlags;
    }

    /// <summary>
    /// CharSet.Unicode marshals the two string fields as wide strings, matching the Unicode
    /// RegisterClassEx import below.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WNDCLASSEX
    {
        public int cbSize;
        public uint style;
        public nint lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public nint hInstance;
        public nint hIcon;
        public nint hCursor;
        public nint hbrBackground;
        public string? lpszMenuName;
        public string lpszClassName;
        public nint hIconSm;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        /// <summary>
        /// dwLength must hold the struct size before GlobalMemoryStatusEx is called.
        /// PhysicalMemoryGauge sets it.
        /// </summary>
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct TRACKMOUSEEVENT
    {
        /// <summary>
        /// cbSize must be set to the struct size before TrackMouseEvent.
        /// </summary>
        public int cbSize;
        public uint dwFlags;
        public nint hwndTrack;
        public uint dwHoverTime;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern ushort RegisterClassEx(ref WNDCLASSEX lpwcx);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint CreateWindowEx(int exStyle, string className, string windowName, int style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DestroyWindow(nint hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern nint LoadCursor(nint instance, nint cursorName);

    [DllImport("user32.dll")]
    public static extern nint SetCursor(nint cursor);

    [DllImport("user32.dll")]
    public static extern nint GetCursor();

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetCursorPos(out POINT point);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool ScreenToClient(nint hWnd, ref POINT point);

    [DllImport("user32.dll")]
    public static extern nint SetFocus(nint hWnd);

    [DllImport("user32.dll")]
    public static extern nint SetCapture(nint hWnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool TrackMouseEvent(ref TRACKMOUSEEVENT track);

    [DllImport("user32.dll")]
    public static extern uint GetDoubleClickTime();

    [DllImport("user32.dll")]
    public static extern uint GetDpiForWindow(nint hWnd);

    [DllImport("user32.dll")]
    public static extern nint MonitorFromWindow(nint hWnd, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetMonitorInfo(nint monitor, ref MONITORINFO info);

    [DllImport("user32.dll")]
    public static extern nint GetDC(nint hWnd);

    [DllImport("user32.dll")]
    public static extern int ReleaseDC(nint hWnd, nint dc);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool PrintWindow(nint hWnd, nint dc, uint flags);

    [DllImport("gdi32.dll")]
    public static extern nint CreateCompatibleDC(nint dc);

    [DllImport("gdi32.dll")]
    public static extern nint CreateCompatibleBitmap(nint dc, int width, int height);

    [DllImport("gdi32.dll")]
    public static extern nint SelectObject(nint dc, nint obj);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DeleteObject(nint obj);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DeleteDC(nint dc);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    public static extern nint GetModuleHandle(string? moduleName);

    /// <summary>
    /// GetProcAddress takes only ANSI names. BestFitMapping is off so a character with no ANSI form
    /// is not swapped for a look-alike.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Ansi, BestFitMapping = false)]
    public static extern nint GetProcAddress(nint module, string procName);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

    [DllImport("shell32.dll")]
    public static extern void DragAcceptFiles(nint hWnd, [MarshalAs(UnmanagedType.Bool)] bool accept);

    /// <summary>
    /// A null buffer makes the call return the name's length without its terminator, so the buffer
    /// can be sized first.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern uint DragQueryFile(nint drop, uint index, char[]? file, uint length);

    /// <summary>
    /// Releases the drop handle. No DragQueryFile call may follow on the same handle.
    /// </summary>
    [DllImport("shell32.dll")]
    public static extern void DragFinish(nint drop);

    /// <summary>
    /// The machine's RAM. The total is the one .NET works with (physical memory, or a container's
    /// limit), the free part what Windows reports available now, never more than that total.
    /// </summary>
    public static MemoryGauge PhysicalMemoryGauge()
    {
        // This total honours a container's memory limit, so it can be lower than the machine's
        // physical RAM.
        long total = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        var status = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        // The clamp keeps free memory from exceeding the total. With a 4 GB limit and 10 GB free
        // on the machine, available is 4 GB and used is 0.
        long available = GlobalMemoryStatusEx(ref status)
            ? (long)Math.Min(status.ullAvailPhys, (ulong)total)
            : Math.Max(0, total - GC.GetGCMemoryInfo().MemoryLoadBytes);
        // The first argument is the used bytes and the second the total.
        return new MemoryGauge(total - available, total);
    }
}
