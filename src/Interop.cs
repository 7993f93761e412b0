/*
 * Win32 user32 entry points for walking the top-level windows and reading each window's class name
 * and owning process, then sending a window message whose string lParam is marshalled by
 * CharSet.Auto.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ValtaFen
{
    /// <summary>
    /// user32 declarations used to find and close the legacy sidebar window
    /// </summary>
    public static class Interop
    {
        /// <summary>
        /// Called once per top-level window; returning zero stops EnumWindows early.
        /// </summary>
        public delegate int EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern int EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll")]
        public static extern int GetWindowThreadProcessId(IntPtr hWnd, out int lpdwProcessId);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
    }
}
