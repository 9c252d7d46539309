namespace SpareDesktopAgent
{
    /// <summary>
    /// One AI desktop app as profiles.json and the built-in defaults describe it; public settable
    /// members because JavaScriptSerializer fills them.
    /// </summary>
    internal sealed class DesktopProfile
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public string[] ProcessNames { get; set; }
        public string[] TitleKeywords { get; set; }
        public string[] ExecutableKeywords { get; set; }
    }
}
