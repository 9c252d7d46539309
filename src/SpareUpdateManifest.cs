namespace SpareDesktopAgent
{
    /// <summary>
    /// The update service's JSON, read with JavaScriptSerializer, so the names follow the wire.
    /// </summary>
    internal sealed class SpareUpdateManifest
    {
        public string currentVersion { get; set; }
        public string downloadUrl { get; set; }
        public string sha256 { get; set; }
        public bool updateRequired { get; set; }
    }
}
