using System.Collections.Generic;
using System.Text;
using Jotunn.Managers;

namespace FensaroCore.Common
{
    /// <summary>
    /// Game texts of the FENSARO mods. Before the game's localization is ready, a key without an English text shows as itself.
    /// </summary>
    internal static class Loc
    {
        private static Dictionary<string, string> _en = new Dictionary<string, string>();

        /// <summary>
        /// Registers English texts with Jotunn.
        /// </summary>
        internal static bool Register(Dictionary<string, string> en)
        {
            _en = en ?? new Dictionary<string, string>();
            LocalizationManager.Instance.GetLocalization().AddJsonFile("English", ToJson(_en));
            ModLog.Verbose("Loc: " + _en.Count + " English text(s) registered");
            return _en.Count == (en != null ? en.Count : 0);
        }

        /// <summary>
        /// Registers English texts. A German table is ignored.
        /// </summary>
        internal static bool Register(Dictionary<string, string> en, Dictionary<string, string> de)
        {
            if (de != null) ModLog.Verbose("Loc: a German table (" + de.Count + " text(s)) was passed and is ignored - English only");
            return Register(en);
        }
        private static string ToJson(Dictionary<string, string> d)
        {
            var sb = new StringBuilder("{");
            bool first = true;
            foreach (var kv in d)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append('"').Append(Esc(kv.Key)).Append("\":\"").Append(Esc(kv.Value)).Append('"');
            }
            return sb.Append('}').ToString();
        }
        private static string Esc(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n"); }

        /// <summary>
        /// Wraps a key in the <c>$</c> form that Valheim localizes.
        /// </summary>
        internal static string Token(string key) { return "$" + key; }

        /// <summary>
        /// The text in the current locale with {0} {1} style placeholders filled.
        /// </summary>
        internal static string T(string key, params string[] args)
        {
            Localization l = Localization.instance;
            string t = l != null ? l.Localize(Token(key)) : (_en.TryGetValue(key, out t) ? t : key);
            if (args != null)
                for (int i = 0; i < args.Length; i++)
                    t = t.Replace("{" + i + "}", args[i]);
            return t;
        }
    }
}
