/*
 * Declares user32 window lookup and activation calls, plus the ShowWindow command values 5 (show)
 * and 9 (restore) for ShowWindowAsync.
 */
using System;
using System.Runtime.InteropServices;

namespace FiddlerCap2
{
    static class Win32Util
    {
        public const int SW_SHOW = 5;
        public const int SW_RESTORE = 9;

        [DllImport("user32.dll")]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        [DllImport("user32.dll")]
        public static extern bool IsIconic(IntPtr hWnd);
        [DllImport("user32.dll")]
        public static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
