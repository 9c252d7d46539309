/*
 * Describes a finished attention session: its ids, visible and total milliseconds, input idle
 * time, action count and close reason.
 */
using System;

namespace SpareDesktopAgent
{
    internal sealed class NativeAttentionCompletedEventArgs : EventArgs
    {
        public string ClientSessionId { get; set; }
        public string PlatformId { get; set; }
        public int VisibleMilliseconds { get; set; }
        public int DurationMilliseconds { get; set; }
        public int InputIdleMilliseconds { get; set; }
        public int ActionCount { get; set; }
        public string CloseReason { get; set; }
    }
}
