namespace SpareDesktopAgent
{
    /// <summary>
    /// Left puts the icon just before the text, inside the left padding; Center puts it alone in
    /// the middle of the button.
    /// </summary>
    internal enum SpareMorphIconPlacement
    {
        Left,
        Center
    }
}
