using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace SpareDesktopAgent
{
    /// <summary>
    /// Reads the foreground window, its owner and the user's idle time from user32.
    /// </summary>
    internal static class WindowInspector
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr handle, out uint processId);

        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO info);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowTextW(IntPtr handle, StringBuilder text, int capacity);

        [DllImport("user32.dll")]
        private static extern int GetWindowTextLengthW(IntPtr handle);

        [DllImport("user32.dll")]
        private static extern bool IsWindow(IntPtr handle);

        internal static WindowIdentity GetForegroundIdentity()
        {
            return Identify(GetForegroundWindow());
        }

        internal static WindowIdentity Identify(IntPtr handle)
        {
            var identity = new WindowIdentity { Handle = handle };
            if (handle == IntPtr.Zero) return identity;
            uint pid;
            GetWindowThreadProcessId(handle, out pid);
            if (pid == 0) return identity;
            identity.ProcessId = (int)pid;
            try
            {
                using (Process process = Process.GetProcessById((int)pid))
                    identity.ProcessName = process.ProcessName;
                identity.Valid = true;
            }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
            return identity;
        }

        internal static int UserIdleMilliseconds()
        {
            var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf(typeof(LASTINPUTINFO)) };
            if (!GetLastInputInfo(ref info)) return 0;
            // Both ticks wrap at 2^32 ms; unsigned subtraction keeps the gap right across the wrap.
            return (int)unchecked((uint)Environment.TickCount - info.dwTime);
        }

        internal static string GetTitle(IntPtr handle)
        {
            int length = GetWindowTextLengthW(handle);
            if (length <= 0) return "";
            var text = new StringBuilder(length + 1);
            GetWindowTextW(handle, text, text.Capacity);
            return text.ToString();
        }

        internal static bool IsAlive(IntPtr handle)
        {
            return handle != IntPtr.Zero && IsWindow(handle);
        }
    }
}
