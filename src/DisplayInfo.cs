using System.Collections.Generic;

namespace Rendering_Window
{
    public class ScreenInfo
    {
        public int x;
        public int y;
        public int width;
        public int height;
        public int workAreaHeight;
    }

    public static class DisplayInfo
    {
        /// <summary>
        /// Filled by WinApi.getDisplaysData, which clears it first; empty until that has run.
        /// </summary>
        public static List<ScreenInfo> Screens = new List<ScreenInfo>();
        // The virtual screen's top-left: the smallest x and y of all monitors
        public static int[] bounds = new int[2];
    }
}
