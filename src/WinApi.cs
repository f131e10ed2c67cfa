/*
 * Wraps the user32 calls that place a window behind the desktop icons. initializeWindow finds the
 * icon host and the WorkerW, and getDisplaysData fills DisplayInfo and the virtual screen size
 * from the monitor layout. SetWindowAsWallpaper then reparents a window into the WorkerW, so it
 * needs both earlier calls, because it reads workerw and DisplayInfo.bounds. All state is static
 * and is also read by the visibility checker.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Rendering_Window
{
    public static class WinApi
    {
        // The virtual screen's size
        public static int width;
        public static int height;
        // The window that holds the desktop icons
        public static IntPtr desktopHandle;
        /// <summary>
        /// This is the parent that SetWindowAsWallpaper reparents into, and only initializeWindow
        /// sets it.
        /// </summary>
        static IntPtr workerw;

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int X;
            public int Y;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// cbSize must hold the struct's size before GetMonitorInfo is called, as getDisplaysData
        /// does.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct MONITORINFO
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
        }

        delegate bool MonitorEnumProc(IntPtr monitor, IntPtr hdc, ref RECT rect, IntPtr data);
        delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);
        [DllImport("user32.dll")]
        public static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);
        [DllImport("user32.dll")]
        public static extern bool GetCursorPos(out POINT lpPoint);
        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);
        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern int MessageBox(IntPtr hWnd, string text, string caption, uint type);
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern IntPtr FindWindowEx(IntPtr parent, IntPtr childAfter, string lpszClass, string lpszWindow);
        [DllImport("user32.dll")]
        static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam, uint fuFlags, uint uTimeout, out IntPtr lpdwResult);
        [DllImport("user32.dll")]
        static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);
        [DllImport("user32.dll")]
        static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip, MonitorEnumProc lpfnEnum, IntPtr dwData);
        [DllImport("user32.dll")]
        static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);
        [DllImport("user32.dll")]
        static extern int GetSystemMetrics(int nIndex);
        [DllImport("user32.dll")]
        static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        const int GWL_STYLE = -16;
        const int WS_CHILD = 0x40000000;
        /// <summary>
        /// 0x80000000 exceeds int.MaxValue, so unchecked reinterprets the bit pattern as a negative
        /// int.
        /// </summary>
        const int WS_POPUP = unchecked((int)0x80000000);
        const int WS_CAPTION = 0x00C00000;
        const int WS_THICKFRAME = 0x00040000;

        public static void CreateMSGBox(string text)
        {
            // A null owner makes the box stand alone; type 0 shows only an OK button, and the call
            // blocks until the box is closed.
            MessageBox(IntPtr.Zero, text, "Rendering Window", 0);
        }

        // Has Explorer spawn the WorkerW between the wallpaper and the desktop icons
        public static void initializeWindow()
        {
            IntPtr progman = FindWindow("Progman", null);
            // The 1000 ms timeout keeps a busy Explorer from blocking this call indefinitely; the
            // result is not used.
            SendMessageTimeout(progman, 0x052C, IntPtr.Zero, IntPtr.Zero, 0, 1000, out IntPtr result);
            EnumWindows((top, lParam) =>
            {
                // Only the top-level window that contains SHELLDLL_DefView hosts the icons, and
                // the WorkerW is then searched among the top-level windows that follow it.
                // Returning true lets the enumeration visit every window.
                if (FindWindowEx(top, IntPtr.Zero, "SHELLDLL_DefView", null) != IntPtr.Zero)
                {
                    desktopHandle = top;
                    workerw = FindWindowEx(IntPtr.Zero, top, "WorkerW", null);
                }
                return true;
            }, IntPtr.Zero);
            if (workerw == IntPtr.Zero)
            {
                // Since Windows 11 24H2 the WorkerW is a child of Progman
                workerw = FindWindowEx(progman, IntPtr.Zero, "WorkerW", null);
            }
        }

        public static void getDisplaysData()
        {
            // SM_XVIRTUALSCREEN, SM_YVIRTUALSCREEN, SM_CXVIRTUALSCREEN, SM_CYVIRTUALSCREEN
            DisplayInfo.bounds = new[] { GetSystemMetrics(76), GetSystemMetrics(77) };
            width = GetSystemMetrics(78);
            height = GetSystemMetrics(79);
            // Clearing first keeps repeated calls from adding each monitor twice.
            DisplayInfo.Screens.Clear();
            EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (IntPtr monitor, IntPtr hdc, ref RECT rect, IntPtr data) =>
            {
                MONITORINFO monitorInfo = new MONITORINFO { cbSize = Marshal.SizeOf(typeof(MONITORINFO)) };
                GetMonitorInfo(monitor, ref monitorInfo);
                // Monitor rectangles use virtual-screen coordinates, where the primary's top-left
                // is (0, 0) and other monitors may be negative; a 1920x1080 monitor left of the
                // primary gives x = -1920 and width 1920.
                RECT bounds = monitorInfo.rcMonitor;
                // workAreaHeight leaves out docked bars such as the taskbar, for example 1040 on a
                // 1080-pixel monitor with a 40-pixel taskbar.
                DisplayInfo.Screens.Add(new ScreenInfo
                {
                    x = bounds.Left,
                    y = bounds.Top,
                    width = bounds.Right - bounds.Left,
                    height = bounds.Bottom - bounds.Top,
                    workAreaHeight = monitorInfo.rcWork.Bottom - monitorInfo.rcWork.Top
                });
                return true;
            }, IntPtr.Zero);
        }

        // Makes the window a borderless child of the WorkerW, covering the screen info
        public static void SetWindowAsWallpaper(IntPtr handle, ScreenInfo info)
        {
            int style = GetWindowLong(handle, GWL_STYLE);
            // Setting WS_CHILD before SetParent makes the MoveWindow below take coordinates
            // relative to the WorkerW's client area.
            SetWindowLong(handle, GWL_STYLE, (style & ~(WS_POPUP | WS_CAPTION | WS_THICKFRAME)) | WS_CHILD);
            SetParent(handle, workerw);
            // Subtracting the virtual screen's top-left turns monitor coordinates into offsets
            // from it: with bounds (-1920, 0), the primary at x = 0 lands at 1920 and the left
            // monitor lands at 0.
            MoveWindow(handle, info.x - DisplayInfo.bounds[0], info.y - DisplayInfo.bounds[1], info.width, info.height, true);
        }
    }
}
