namespace SpareDesktopAgent
{
    /// <summary>What one observation or watchdog tick did to the desktop generation lifecycle.</summary>
    internal enum GenerationTransition
    {
        None,
        Start,
        Stop
    }
}
