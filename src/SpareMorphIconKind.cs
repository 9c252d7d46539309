namespace SpareDesktopAgent
{
    /// <summary>The vector icons MorphIconButton draws.</summary>
    internal enum SpareMorphIconKind
    {
        Home,
        Browser,
        Settings,
        Configure,
        Connect,
        Preview,
        Diagnose,
        Chart,
        Refresh,
        Folder,
        Wallet,
        Download,
        Delete,
        Person
    }
}
