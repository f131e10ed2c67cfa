/*
 * Decides whether a window can still be seen. It clips the window's rectangle to the virtual
 * screen minus the taskbar height, collects the rectangles of titled, visible, uncloaked windows
 * above it in z-order, and subtracts them with isCovered. init must run after
 * WinApi.getDisplaysData, since both init and IsWindowVisibleOnScreen read DisplayInfo and the
 * virtual screen size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Rendering_Window;
using static Rendering_Window.WinApi;

namespace Window_Visibility_Check
{
    public static class WindowVisibilityChecker
    {
        /// <summary>
        /// This is the primary monitor's height minus its work area height, for example 1080 - 1040
        /// = 40, and it is trimmed from the bottom of the whole virtual screen.
        /// </summary>
        public static int sizeOfTaskbar;

        [DllImport("user32.dll")]
        static extern bool IsWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll")]
        static extern bool IsIconic(IntPtr hWnd);
        [DllImport("user32.dll")]
        static extern IntPtr GetAncestor(IntPtr hWnd, uint gaFlags);
        [DllImport("user32.dll")]
        static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern int GetWindowTextLength(IntPtr hWnd);
        [DllImport("dwmapi.dll")]
        static extern int DwmGetWindowAttribute(IntPtr hWnd, int dwAttribute, out int pvAttribute, int cbAttribute);

        const uint GA_ROOT = 2;
        const uint GW_HWNDPREV = 3;
        const int DWMWA_CLOAKED = 14;

        public static void init(bool printScreens)
        {
            // The primary monitor is the one at (0, 0)
            ScreenInfo primary = DisplayInfo.Screens.First(screen => screen.x == 0 && screen.y == 0);
            // First throws InvalidOperationException when no monitor sits at (0, 0), and so also
            // on an empty Screens list.
            sizeOfTaskbar = primary.height - primary.workAreaHeight;
            if (printScreens)
            {
                foreach (ScreenInfo screen in DisplayInfo.Screens)
                {
                    Console.WriteLine($"Screen at {screen.x},{screen.y}: {screen.width}x{screen.height}");
                }
            }
        }

        public static bool IsWindowVisibleOnScreen(IntPtr handle)
        {
            if (!IsWindow(handle) || !IsWindowVisible(handle) || IsIconic(handle))
            {
                return false;
            }
            GetWindowRect(handle, out RECT area);
            // Only the part on the virtual screen, above the taskbar's strip
            area.Left = Math.Max(area.Left, DisplayInfo.bounds[0]);
            area.Top = Math.Max(area.Top, DisplayInfo.bounds[1]);
            area.Right = Math.Min(area.Right, DisplayInfo.bounds[0] + width);
            // A maximized window at (-8, -8, 1928, 1048) with bounds (0, 0), a 1920x1080 screen
            // and a 40-pixel taskbar clips to (0, 0, 1920, 1040). A window wholly outside gives an
            // empty area, which isCovered reports as covered, so the result is false.
            area.Bottom = Math.Min(area.Bottom, DisplayInfo.bounds[1] + height - sizeOfTaskbar);

            List<RECT> covers = new List<RECT>();
            // GW_HWNDPREV walks upward from the top-level ancestor, so only windows in front of it
            // are gathered.
            for (IntPtr above = GetWindow(GetAncestor(handle, GA_ROOT), GW_HWNDPREV); above != IntPtr.Zero; above = GetWindow(above, GW_HWNDPREV))
            {
                // Windows without title text never count as covers, however large they are.
                if (IsWindowVisible(above) && !IsIconic(above) && !isCloaked(above) && GetWindowTextLength(above) > 0)
                {
                    GetWindowRect(above, out RECT rect);
                    covers.Add(rect);
                }
            }
            return !isCovered(area, covers);
        }

        static bool isCloaked(IntPtr handle)
        {
            // A nonzero HRESULT means the attribute could not be read, and the window is then
            // treated as not cloaked.
            return DwmGetWindowAttribute(handle, DWMWA_CLOAKED, out int cloaked, sizeof(int)) == 0 && cloaked != 0;
        }

        // Takes each rectangle out of the area, piece by piece; covered when nothing is left
        public static bool isCovered(RECT area, IEnumerable<RECT> covers)
        {
            List<RECT> pieces = new List<RECT>();
            if (area.Right > area.Left && area.Bottom > area.Top)
            {
                pieces.Add(area);
            }
            foreach (RECT cover in covers)
            {
                List<RECT> left = new List<RECT>();
                foreach (RECT piece in pieces)
                {
                    // Right and Bottom are exclusive, so a cover that only touches a piece's edge
                    // leaves the piece whole.
                    if (cover.Left >= piece.Right || cover.Right <= piece.Left || cover.Top >= piece.Bottom || cover.Bottom <= piece.Top)
                    {
                        left.Add(piece);
                        continue;
                    }
                    // An overlapping cover splits a piece into at most four parts that do not
                    // overlap: full-width bands above and below the overlap, and left and right
                    // parts limited to the overlap's rows. For example, area (0, 0, 100, 100)
                    // minus (20, 30, 60, 70) leaves (0, 0, 100, 30), (0, 70, 100, 100), (0, 30,
                    // 20, 70) and (60, 30, 100, 70).
                    int top = Math.Max(piece.Top, cover.Top);
                    int bottom = Math.Min(piece.Bottom, cover.Bottom);
                    if (cover.Top > piece.Top)
                    {
                        left.Add(new RECT { Left = piece.Left, Top = piece.Top, Right = piece.Right, Bottom = top });
                    }
                    if (cover.Bottom < piece.Bottom)
                    {
                        left.Add(new RECT { Left = piece.Left, Top = bottom, Right = piece.Right, Bottom = piece.Bottom });
                    }
                    if (cover.Left > piece.Left)
                    {
                        left.Add(new RECT { Left = piece.Left, Top = top, Right = cover.Left, Bottom = bottom });
                    }
                    if (cover.Right < piece.Right)
                    {
                        left.Add(new RECT { Left = cover.Right, Top = top, Right = piece.Right, Bottom = bottom });
                    }
                }
                pieces = left;
            }
            return pieces.Count == 0;
        }
    }
}
