namespace SpareDesktopAgent
{
    /// <summary>
    /// One answer of the update service; Manifest is null unless the service answered, and Error
    /// says why the version could not be verified.
    /// </summary>
    internal sealed class SpareUpdateCheck
    {
        public SpareUpdateStatus Status { get; set; }
        public SpareUpdateManifest Manifest { get; set; }
        public string Error { get; set; }
    }
}
