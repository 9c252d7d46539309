using System;

namespace SpareDesktopAgent
{
    /// <summary>
    /// A top-level window and the process that owns it. Valid is false when there was no window,
    /// no owning process id, or the process had already gone.
    /// </summary>
    internal struct WindowIdentity
    {
        public bool Valid;
        public IntPtr Handle;
        public int ProcessId;
        public string ProcessName;
    }
}
