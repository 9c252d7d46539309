using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;

namespace SpareDesktopAgent
{
    /// <summary>
    /// Source strings are the Chinese ones; English and French come from Localization.tsv (one
    /// line a string: source, en, fr, tab separated, with \n for a line break). A string a table
    /// lacks is shown as written.
    /// </summary>
    internal static class Localizer
    {
        private static readonly Dictionary<string, Dictionary<string, string>> tables = LoadTables();
        // What each relabelled control and cue banner was written as, so a later language switch
        // starts from the source text rather than from a translation.
        private static readonly ConditionalWeakTable<Control, string> sources = new ConditionalWeakTable<Control, string>();
        private static readonly ConditionalWeakTable<TextBox, string> cueBanners = new ConditionalWeakTable<TextBox, string>();

        internal static string Language { get; private set; } = "zh-Hans";

        internal static CultureInfo DisplayCulture { get; private set; } = CultureInfo.GetCultureInfo("zh-CN");

        internal static void SetLanguage(string savedLanguage)
        {
            Language = LanguagePolicy.ResolvePreferredLanguage(savedLanguage, CultureInfo.CurrentUICulture.Name);
            DisplayCulture = CultureInfo.GetCultureInfo(Language == "fr" ? "fr-FR" : Language == "en" ? "en-US" : "zh-CN");
        }

        internal static string T(string text)
        {
            return text == null ? null : EachPart(text, Lookup);
        }

        private static string Lookup(string text)
        {
            Dictionary<string, string> table;
            string translated;
            if (text != null && tables.TryGetValue(Language, out table) && table.TryGetValue(text, out translated)) return translated;
            return text;
        }

        /// <summary>Relabels a control tree that was built in another language.</summary>
        internal static void Apply(Control control)
        {
            if (control == null) return;
            // A box's text is the user's, and a picker's is its selection: its items are
            // relabelled by their owner.
            if (!(control is TextBox) && !(control is ListControl) && !string.IsNullOrEmpty(control.Text))
            {
                string source = sources.GetValue(control, item => EachPart(item.Text, SourceOf));
                control.Text = T(source);
            }
            TextBox input = control as TextBox;
            string cue;
            if (input != null && cueBanners.TryGetValue(input, out cue))
            {
                input.AccessibleName = T(cue);
                NativeWindowTools.SetCueBanner(input.IsHandleCreated ? input.Handle : IntPtr.Zero, T(cue));
            }
            foreach (Control child in control.Controls) Apply(child);
        }

        internal static void BindCueBanner(TextBox input, string text)
        {
            cueBanners.Remove(input);
            cueBanners.Add(input, text);
            // The hint is a window message, so it needs the handle; a recreated handle loses it.
            input.HandleCreated += delegate { NativeWindowTools.SetCueBanner(input.Handle, T(text)); };
            if (input.IsHandleCreated) NativeWindowTools.SetCueBanner(input.Handle, T(text));
        }

        internal static string PublicUrl(string page)
        {
            return "https://product.example/" + Uri.EscapeDataString(page ?? "") + "?lang=" + Uri.EscapeDataString(Language);
        }

        /// <summary>
        /// A text composed of translated parts (lines, or parts joined by " · " or " — ") is mapped
        /// part by part when the tables do not hold it whole.
        /// </summary>
        private static string EachPart(string text, Func<string, string> map)
        {
            string whole = map(text);
            if (whole != text) return whole;
            foreach (string separator in new[] { Environment.NewLine, " · ", " — " })
                if (text.Contains(separator))
                    return string.Join(separator, text.Split(new[] { separator }, StringSplitOptions.None).Select(part => EachPart(part, map)));
            return text;
        }

        private static string SourceOf(string shown)
        {
            foreach (Dictionary<string, string> table in tables.Values)
                foreach (KeyValuePair<string, string> entry in table)
                    if (entry.Value == shown) return entry.Key;
            return shown;
        }

        private static Dictionary<string, Dictionary<string, string>> LoadTables()
        {
            var result = new Dictionary<string, Dictionary<string, string>>
            {
                { "en", new Dictionary<string, string>(StringComparer.Ordinal) },
                { "fr", new Dictionary<string, string>(StringComparer.Ordinal) }
            };
            using (Stream stream = typeof(Localizer).Assembly.GetManifestResourceStream("SpareDesktopAgent.Localization.tsv"))
            {
                if (stream == null) return result;
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        string[] cells = line.Split('\t');
                        if (cells.Length < 3 || cells[0].Length == 0 || cells[0].StartsWith("#", StringComparison.Ordinal)) continue;
                        string source = cells[0].Replace("\\n", "\n");
                        if (cells[1].Length > 0) result["en"][source] = cells[1].Replace("\\n", "\n");
                        if (cells[2].Length > 0) result["fr"][source] = cells[2].Replace("\\n", "\n");
                    }
                }
            }
            return result;
        }
    }
}
