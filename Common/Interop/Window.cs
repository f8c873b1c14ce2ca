/*
 * Declares the user32 calls and the private window messages used to signal another process's
 * window.
 */
using System;
using System.Runtime.InteropServices;

namespace BrilaLix.hyperDroid.Common.Interop
{
    /// <summary>
    /// user32 window functions and the private messages sent to the client's window.
    /// </summary>
    public static class Window
    {
        /// <summary>
        /// Start of the range Windows leaves to applications for their own messages.
        /// </summary>
        public const uint WM_USER = 0x400;

        public enum WM_USER_PROGRAM : uint
        {
            GM_INSTALLATION_COMPLETED = WM_USER + 1,
            /// <summary>
            /// GM_INSTALLATION_COMPLETED is 0x401 and this is 0x402. The receiving window must use
            /// the same numbers.
            /// </summary>
            GM_UPGRADE_FAILED = WM_USER + 2
        }

        /// <summary>
        /// Returns IntPtr.Zero when no window matches; SetLastError lets the cause be read through
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
    }
}
