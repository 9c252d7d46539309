using System;
using System.Threading.Tasks;

namespace SpareDesktopAgent
{
    /// <summary>
    /// The desktop waiting session AgentCore runs between a Start and a Stop of the lifecycle.
    /// </summary>
    internal sealed class Session
    {
        public string ClientSessionId;
        public string SourceId;
        public string PlatformId;
        public string PlatformLabel;
        public IntPtr WindowHandle;
        public DateTime StartedAt;
        // Whether the generation marker appeared while watched, rather than being there already.
        public bool MarkerWasDynamic;
        public DateTime LastDynamicAt;
        public int Actions;
        public SponsorOverlay Overlay;
        public Task<NativeRewardSession> PendingReward;
        public NativeRewardSession Reward;
    }
}
