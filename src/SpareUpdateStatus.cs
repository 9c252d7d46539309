namespace SpareDesktopAgent
{
    internal enum SpareUpdateStatus
    {
        Current,
        Required,
        Unavailable
    }
}
