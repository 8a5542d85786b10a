/*
 * Declares two user32.dll calls through P/Invoke: one brings a window to the foreground and one
 * sends it a window message.
 */
using System;
using System.Runtime.InteropServices;

namespace ElreVik
{
    internal static class NativeMethods
    {
        [DllImport("user32.dll")]
        internal static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        internal static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    }
}
