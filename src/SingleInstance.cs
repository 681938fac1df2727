/*
 * Uses a named mutex to detect an instance that is already running. It broadcasts a registered
 * window message to top-level windows so that the running instance can bring itself forward with
 * ShowToFront.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace NortaTo
{
    /// <summary>
    /// Keeps one instance running: a second start tells the first to show its window.
    /// </summary>
    public static class SingleInstance
    {
        /// <summary>
        /// RegisterWindowMessage gives every process the same id for the same string, so both
        /// instances agree on it.
        /// </summary>
        public static readonly int WM_SHOWFIRSTINSTANCE = WinApi.RegisterWindowMessage("WM_SHOWFIRSTINSTANCE|NortaTo");

        /// <summary>
        /// Kept in a static field so the mutex stays referenced for the life of the process.
        /// </summary>
        static Mutex mutex;

        public static bool Start()
        {
            bool onlyInstance;
            // onlyInstance is false when another process already created this name. The Local
            // prefix limits the check to the current session.
            mutex = new Mutex(true, "Local\\NortaTo.SingleInstance", out onlyInstance);
            return onlyInstance;
        }

        public static void ShowFirstInstance()
        {
            WinApi.PostMessage((IntPtr)WinApi.HWND_BROADCAST, WM_SHOWFIRSTINSTANCE, IntPtr.Zero, IntPtr.Zero);
        }
    }

    public static class WinApi
    {
        public const int HWND_BROADCAST = 0xffff;
        const int SW_SHOWNORMAL = 1;

        [DllImport("user32", CharSet = CharSet.Unicode)]
        public static extern int RegisterWindowMessage(string message);

        [DllImport("user32")]
        public static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);

        [DllImport("user32")]
        static extern bool ShowWindow(IntPtr hwnd, int nCmdShow);

        [DllImport("user32")]
        static extern bool SetForegroundWindow(IntPtr hwnd);

        public static void ShowToFront(IntPtr window)
        {
            ShowWindow(window, SW_SHOWNORMAL);
            SetForegroundWindow(window);
        }
    }
}
