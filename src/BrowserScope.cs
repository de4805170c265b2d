/*
 * Limits which process ids count as in scope to one browser process, found either from a window
 * handle passed on the command line or by walking up the ancestors of the current process.
 * Initialize must run first: it resets the shared static state, tries the window argument, then
 * falls back to the ancestor walk, and records in Source which path succeeded. IsAllowedPid then
 * checks against the stored pid, while DisableForCli turns the filter off. The ancestor walk uses
 * a Toolhelp snapshot that maps each pid to its parent pid and executable name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SessionDesk.Companion
{
    internal static class BrowserScope
    {
        private const uint TH32CS_SNAPPROCESS = 0x00000002;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateToolhelp32Snapshot(uint dwFlags, uint th32ProcessID);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool Process32FirstW(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool Process32NextW(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        [DllImport("user32.dll")]
        private static extern bool IsWindow(IntPtr hWnd);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PROCESSENTRY32
        {
            public uint dwSize;
            public uint cntUsage;
            public uint th32ProcessID;
            public IntPtr th32DefaultHeapID;
            public uint th32ModuleID;
            public uint cntThreads;
            public uint th32ParentProcessID;
            public int pcPriClassBase;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szExeFile;
        }

        public static bool Enabled { get; private set; }

        public static int BrowserPid { get; private set; }

        public static string Source { get; private set; }

        public static void Initialize(string[] args)
        {
            // Filtering stays enabled even when neither lookup finds a pid, so BrowserPid stays 0
            // and Source stays "none".
            Enabled = true;
            BrowserPid = 0;
            Source = "none";

            int pid = FromParentWindowArg(args);
            if (pid > 0)
            {
                BrowserPid = pid;
                Source = "parent_window";
                return;
            }

            pid = FromAncestors();
            if (pid > 0)
            {
                BrowserPid = pid;
                Source = "parent_process";
            }
        }

        public static void DisableForCli()
        {
            Enabled = false;
            BrowserPid = 0;
            Source = "cli";
        }

        /// <summary>
        /// When disabled, every pid passes. When enabled but no browser was found, no pid passes,
        /// because BrowserPid 0 fails the first test.
        /// </summary>
        public static bool IsAllowedPid(int pid)
        {
            if (!Enabled)
                return true;
            return BrowserPid > 0 && pid == BrowserPid;
        }

        private static int FromParentWindowArg(string[] args)
        {
            if (args == null)
                return 0;
            // Only the first argument with the prefix is used. A bad value there, such as
            // "--parent-window=abc" or "=0", returns 0 without checking later arguments.
            foreach (var a in args)
            {
                if (a == null || !a.StartsWith("--parent-window=", StringComparison.Ordinal))
                    continue;
                long hwnd;
                if (!long.TryParse(a.Substring("--parent-window=".Length), out hwnd) || hwnd <= 0)
                    return 0;
                var ptr = new IntPtr(hwnd);
                if (!IsWindow(ptr))
                    return 0;
                uint pid;
                // The owning process id only counts if WindowEnumerator accepts it as a browser
                // process.
                GetWindowThreadProcessId(ptr, out pid);
                return pid != 0 && WindowEnumerator.IsAllowedBrowserProcess((int)pid) ? (int)pid : 0;
            }
            return 0;
        }

        private static int FromAncestors()
        {
            var all = SnapshotProcesses();
            if (all == null)
                return 0;

            int current = Process.GetCurrentProcess().Id;
            // Walks at most six levels up from the current process. It stops early when a pid is
            // missing from the snapshot or a process reports itself as its own parent.
            for (int depth = 0; depth < 6; depth++)
            {
                KeyValuePair<int, string> self;
                if (!all.TryGetValue(current, out self))
                    break;
                // In the snapshot map, Key holds the parent pid and Value holds the executable
                // name.
                int parent = self.Key;
                if (parent <= 0 || parent == current)
                    break;

                KeyValuePair<int, string> pinfo;
                if (!all.TryGetValue(parent, out pinfo))
                    break;
                var exe = pinfo.Value ?? string.Empty;
                // Strips the extension case-insensitively, so "Browser.EXE" is checked as
                // "Browser".
                if (exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    exe = exe.Substring(0, exe.Length - 4);
                if (WindowEnumerator.IsAllowedBrowserName(exe))
                    return parent;

                current = parent;
            }
            return 0;
        }

        private static Dictionary<int, KeyValuePair<int, string>> SnapshotProcesses()
        {
            var snap = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
            // Both zero and -1 (the invalid handle value) count as failure.
            if (snap == IntPtr.Zero || snap == new IntPtr(-1))
                return null;

            try
            {
                var map = new Dictionary<int, KeyValuePair<int, string>>();
                var pe = new PROCESSENTRY32();
                // dwSize must be set before the first call, or the enumeration fails.
                pe.dwSize = (uint)Marshal.SizeOf(typeof(PROCESSENTRY32));
                if (!Process32FirstW(snap, ref pe))
                    return null;
                do
                {
                    // A repeated process id overwrites the earlier entry.
                    map[(int)pe.th32ProcessID] = new KeyValuePair<int, string>(
                        (int)pe.th32ParentProcessID, pe.szExeFile);
                } while (Process32NextW(snap, ref pe));
                return map;
            }
            finally
            {
                // Runs on every path after a valid handle is obtained, including the early null
                // return.
                CloseHandle(snap);
            }
        }
    }
}
