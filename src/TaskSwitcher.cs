using System;
using System.Runtime.InteropServices;

namespace Rendering_Window
{
    public static class TaskSwitcher
    {
        // True from a task switch's start to its end, when Windows' peek lets the wallpaper show
        public static bool isInAeroPeek = false;

        const uint EVENT_SYSTEM_SWITCHSTART = 0x0014;
        const uint EVENT_SYSTEM_SWITCHEND = 0x0015;
        const uint WINEVENT_OUTOFCONTEXT = 0;

        delegate void WinEventProc(IntPtr hook, uint eventType, IntPtr hWnd, int idObject, int idChild, uint thread, uint time);
        [DllImport("user32.dll")]
        static extern IntPtr SetWinEventHook(uint eventMin, uint eventMax, IntPtr hmod, WinEventProc proc, uint idProcess, uint idThread, uint flags);

        // Kept here so that the collector leaves it while the hook lives
        static WinEventProc callback;

        // Hooks on the calling thread, whose message loop delivers the events
        public static void init()
        {
            // In this event range anything but SWITCHSTART is SWITCHEND, which clears the flag.
            callback = (hook, eventType, hWnd, idObject, idChild, thread, time) => isInAeroPeek = eventType == EVENT_SYSTEM_SWITCHSTART;
            // Process and thread 0 hook every process; the returned handle is dropped, so the hook
            // lasts as long as the thread.
            SetWinEventHook(EVENT_SYSTEM_SWITCHSTART, EVENT_SYSTEM_SWITCHEND, IntPtr.Zero, callback, 0, 0, WINEVENT_OUTOFCONTEXT);
        }
    }
}
