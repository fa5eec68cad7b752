/*
 * Declares the user32 constants, flags and imports needed to reparent, restyle, position and
 * message another process's window. It also holds three helpers built on private imports.
 * SendWindowsStringMessage packs a string into a COPYDATASTRUCT and sends it as WM_COPYDATA.
 * GetThreadWindows collects every window handle that EnumThreadWindows reports for a thread.
 * GetText reads a window's title.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Solvelin.AIEBrowser
{
    // P/Invoke wrapper over the user32 calls used to embed and message a host window.
    // Windows only: user32.dll does not exist elsewhere.
    public static class Win32
    {
        /// <summary>
        /// Negative offsets select the style words read and written by GetWindowLong and
        /// SetWindowLong.
        /// </summary>
        public const int GWL_STYLE = -16;
        public const int GWL_EXSTYLE = -20;
        public const int WS_BORDER = 0x00800000;
        public const int WS_DLGFRAME = 0x00400000;
        public const int WS_CHILD = 0x40000000;
        public const int WM_COPYDATA = 0x004A;

        /// <summary>
        /// Values are combined with | into one uFlags argument for SetWindowPos.
        /// </summary>
        [Flags]
        public enum SWP : uint
        {
            NOMOVE = 0x0002,
            NOZORDER = 0x0004,
            NOACTIVATE = 0x0010,
            SHOWWINDOW = 0x0040,
            HIDEWINDOW = 0x0080,
        }

        // The data of a WM_COPYDATA: lpData is a null-terminated UTF-16 string, and cbData counts
        // its bytes with the terminator.
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            /// <summary>
            /// Marshals the string as a pointer to a null-terminated UTF-16 copy, which matches the
            /// byte count in cbData.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpData;
        }

        /// <summary>
        /// Returning false from the callback stops the enumeration early.
        /// </summary>
        private delegate bool EnumThreadWindowsProc(IntPtr hwnd, IntPtr lParam);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, SWP uFlags);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

        [DllImport("user32.dll")]
        public static extern bool IsWindow(IntPtr hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref COPYDATASTRUCT lParam);

        [DllImport("user32.dll")]
        private static extern bool EnumThreadWindows(int dwThreadId, EnumThreadWindowsProc lpfn, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowTextLength(IntPtr hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        // Sends s to the window as WM_COPYDATA; SendMessage returns once the window has read it.
        public static void SendWindowsStringMessage(IntPtr hwnd, string s)
        {
            COPYDATASTRUCT cds = new COPYDATASTRUCT();
            cds.dwData = IntPtr.Zero;
            // Each UTF-16 unit is 2 bytes, plus 2 for the terminator: "abc" gives (3 + 1) * 2 = 8.
            // A null s throws here.
            cds.cbData = (s.Length + 1) * 2;
            cds.lpData = s;
            SendMessage(hwnd, WM_COPYDATA, IntPtr.Zero, ref cds);
        }

        public static List<IntPtr> GetThreadWindows(int threadId)
        {
            List<IntPtr> windows = new List<IntPtr>();
            // The callback always returns true, so every window is collected. The list is empty
            // when the thread has none.
            EnumThreadWindows(threadId, (hwnd, lParam) => { windows.Add(hwnd); return true; }, IntPtr.Zero);
            return windows;
        }

        public static string GetText(IntPtr hwnd)
        {
            // The capacity leaves room for the terminator, which GetWindowText counts in
            // nMaxCount: a title "Home" gives capacity 5, so all 4 characters are read.
            StringBuilder sb = new StringBuilder(GetWindowTextLength(hwnd) + 1);
            GetWindowText(hwnd, sb, sb.Capacity);
            return sb.ToString();
        }
    }
}
