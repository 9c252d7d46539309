// Stand-in for Windows' UIAutomationTypes.dll on Mono: ControlType and TreeScope, with only the
// members the Detector uses. The real ones describe UI Automation's control kinds and search scopes.
namespace System.Windows.Automation
{
    public class ControlType
    {
        public static readonly ControlType Button = new ControlType();
        public static readonly ControlType Edit = new ControlType();
        public static readonly ControlType ListItem = new ControlType();
        public static readonly ControlType ProgressBar = new ControlType();
        public static readonly ControlType Text = new ControlType();
        // Every other kind a tree file names (Group, Pane, Document, ...) reads as Custom.
        public static readonly ControlType Custom = new ControlType();

        private ControlType() { }
    }

    [Flags]
    public enum TreeScope
    {
        Element = 1,
        Children = 2,
        Descendants = 4,
        Parent = 8,
        Ancestors = 16,
        Subtree = 7
    }
}
