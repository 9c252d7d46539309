// Stand-in for Windows' UIAutomationClient.dll on Mono: AutomationElement, AutomationElementCollection
// and Condition, with only the members the Detector calls.
//
// A window's control tree comes from the JSON file named by the environment variable SPARE_UIA_TREE,
// read again on every FromHandle, so editing the file drives a window from idle to generating to
// done. The file is one JSON object whose keys are a process name (as /proc/PID/comm shows it) or a
// window title, and whose values are the window's root node:
//   { "claude": { "children": [
//       { "controlType": "Edit", "name": "Message", "isEnabled": false, "hasKeyboardFocus": true },
//       { "controlType": "Button", "name": "Stop generating" },
//       { "controlType": "Text", "name": "Hello", "bounds": [0, 0, 400, 60], "children": [] } ] } }
// Node fields: controlType (Button, Edit, ListItem, ProgressBar, Text; any other name is Custom),
// name, automationId, className, isEnabled (default true), isOffscreen, hasKeyboardFocus (default
// false), bounds [x, y, width, height] (empty when absent), children. A window the file does not
// name, or any window without the variable, is an element with no children. The window's process
// and title come from user32's GetWindowThreadProcessId and GetWindowTextW, which the project's
// user32 stand-in answers for X11 windows.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;

namespace System.Windows.Automation
{
    public sealed class AutomationElement
    {
        private readonly AutomationElementInformation current;
        private readonly List<AutomationElement> children = new List<AutomationElement>();

        private AutomationElement(Dictionary<string, object> node)
        {
            current = new AutomationElementInformation(node);
            object list;
            if (node.TryGetValue("children", out list) && list is object[])
                foreach (object child in (object[])list)
                    children.Add(new AutomationElement((Dictionary<string, object>)child));
        }

        public AutomationElementInformation Current { get { return current; } }

        public static AutomationElement FromHandle(IntPtr hwnd)
        {
            var root = new Dictionary<string, object>();
            string path = Environment.GetEnvironmentVariable("SPARE_UIA_TREE");
            if (!string.IsNullOrEmpty(path))
            {
                var trees = new Dictionary<string, object>(
                    (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path)),
                    StringComparer.OrdinalIgnoreCase);
                int processId;
                GetWindowThreadProcessId(hwnd, out processId);
                string comm = "/proc/" + processId + "/comm";
                string processName = File.Exists(comm) ? File.ReadAllText(comm).Trim() : "";
                var title = new StringBuilder(512);
                GetWindowTextW(hwnd, title, title.Capacity);
                object tree;
                if (trees.TryGetValue(processName, out tree) || trees.TryGetValue(title.ToString(), out tree))
                    root = (Dictionary<string, object>)tree;
            }
            return new AutomationElement(root);
        }

        public AutomationElementCollection FindAll(TreeScope scope, Condition condition)
        {
            // Only TrueCondition exists here, so every element in scope matches.
            var found = new List<AutomationElement>();
            if ((scope & TreeScope.Element) != 0) found.Add(this);
            foreach (AutomationElement child in children)
            {
                if ((scope & TreeScope.Descendants) != 0) found.AddRange(child.FindAll(TreeScope.Subtree, condition).items);
                else if ((scope & TreeScope.Children) != 0) found.Add(child);
            }
            return new AutomationElementCollection(found);
        }

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out int processId);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowTextW(IntPtr hWnd, StringBuilder text, int maxCount);

        public struct AutomationElementInformation
        {
            private readonly Dictionary<string, object> node;

            internal AutomationElementInformation(Dictionary<string, object> node) { this.node = node; }

            public ControlType ControlType
            {
                get
                {
                    switch (Text("controlType"))
                    {
                        case "Button": return ControlType.Button;
                        case "Edit": return ControlType.Edit;
                        case "ListItem": return ControlType.ListItem;
                        case "ProgressBar": return ControlType.ProgressBar;
                        case "Text": return ControlType.Text;
                        default: return ControlType.Custom;
                    }
                }
            }

            public string Name { get { return Text("name"); } }
            public string AutomationId { get { return Text("automationId"); } }
            public string ClassName { get { return Text("className"); } }
            public bool IsEnabled { get { return Flag("isEnabled", true); } }
            public bool IsOffscreen { get { return Flag("isOffscreen", false); } }
            public bool HasKeyboardFocus { get { return Flag("hasKeyboardFocus", false); } }

            public Rect BoundingRectangle
            {
                get
                {
                    object value;
                    if (!node.TryGetValue("bounds", out value) || !(value is object[])) return Rect.Empty;
                    var b = (object[])value;
                    return new Rect(Convert.ToDouble(b[0]), Convert.ToDouble(b[1]), Convert.ToDouble(b[2]), Convert.ToDouble(b[3]));
                }
            }

            private string Text(string key)
            {
                object value;
                return node.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : "";
            }

            private bool Flag(string key, bool fallback)
            {
                object value;
                return node.TryGetValue(key, out value) && value is bool ? (bool)value : fallback;
            }
        }
    }

    public class AutomationElementCollection
    {
        internal readonly List<AutomationElement> items;

        internal AutomationElementCollection(List<AutomationElement> items) { this.items = items; }

        public int Count { get { return items.Count; } }
        public AutomationElement this[int index] { get { return items[index]; } }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public abstract class Condition
    {
        public static readonly Condition TrueCondition = new MatchAll();

        private sealed class MatchAll : Condition { }
    }
}
