/*
 * The host example: does the host's part and no more. Like BepInEx's chain loader it makes
 * BepInEx/config in the working folder, finds the plug-ins beside it, loads them in dependency
 * order with their ConfigFile and Logger, and then reads one command a line from standard input
 * (README: "The host example"), playing the game's part.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// Loads the plug-ins and runs the command loop. It holds the plug-in list and the per-frame
    /// report state that Commands and Ui reach through Loaded and Frames.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Each simulated frame advances game time by 1/60 s.
        /// </summary>
        private const float FrameSeconds = 1f / 60f;
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// Index into ZSFX.Played of the first sound not yet printed.
        /// </summary>
        private static int _sounds;
        /// <summary>
        /// The last freeze duration printed; Report prints only when it changes.
        /// </summary>
        private static float _freeze;
        /// <summary>
        /// Plug-ins in the order they started; Quit destroys them in reverse.
        /// </summary>
        private static readonly List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();

        private static int Main(string[] args)
        {
            System.Console.OutputEncoding = Encoding.UTF8;
            // Set before any plug-in loads, so each plug-in's ConfigFile is created under this
            // folder.
            Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            // ZNet must exist before plug-ins start, because Peer reads ZNet.instance.
            new GameObject("_ZNet").AddComponent<ZNet>();
            // Prints every damage the game reports, with the health left afterwards.
            global::Console.Damaged = (c, d) => System.Console.WriteLine("damage: " + c.name + " takes " + d.ToString("0.#", Inv) + " (health " + c.GetHealth().ToString("0.#", Inv) + ")");
            // Exit code 1 when no plug-in started or the dependencies cannot be resolved.
            if (!LoadPlugins()) return 1;
            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // Each command is echoed so the output shows which command produced each following
                // line.
                System.Console.WriteLine("> " + line);
                List<string> words = Split(line);
                if (words[0] == "quit") break;
                // A failing command prints its message and the loop goes on; OutOfMemoryException
                // is not caught.
                try { Commands.Run(words); }
                catch (Exception e) when (!(e is OutOfMemoryException)) { System.Console.WriteLine("error: " + e.Message); }
                // After every command, pending destroys are applied and the UI is laid out, so the
                // next command sees the current objects and geometry.
                EngineLoop.FlushDestroyed();
                Ui.Layout();
            }
            // Reached on "quit" and at the end of input alike.
            Quit();
            return 0;
        }

        /// <summary>Every plug-in class beside the host, started in dependency order.</summary>
        private static bool LoadPlugins()
        {
            var found = new Dictionary<string, Type>();
            foreach (string dll in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            {
                Type[] types;
                try { types = Assembly.LoadFrom(dll).GetTypes(); }
                catch (Exception e) when (e is BadImageFormatException || e is ReflectionTypeLoadException || e is FileLoadException) { continue; }
                foreach (Type t in types)
                {
                    BepInPlugin meta = t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t) ? null : t.GetCustomAttribute<BepInPlugin>();
                    // Keyed by GUID, so a later class with the same GUID replaces an earlier one.
                    if (meta != null) found[meta.GUID] = t;
                }
            }
            // Holds both started and rejected GUIDs; the loop ends once every found plug-in is one
            // or the other.
            var loaded = new HashSet<string>();
            while (loaded.Count < found.Count)
            {
                bool progress = false;
                foreach (var kv in found.Where(k => !loaded.Contains(k.Key)).ToList())
                {
                    var deps = kv.Value.GetCustomAttributes<BepInDependency>().ToList();
                    // A dependency that was never found, or whose version is below the minimum,
                    // rejects the plug-in. Rejecting it still counts as progress.
                    BepInDependency missing = deps.FirstOrDefault(d => !found.ContainsKey(d.DependencyGUID) || found[d.DependencyGUID].GetCustomAttribute<BepInPlugin>().Version < d.MinimumVersion);
                    if (missing != null)
                    {
                        System.Console.WriteLine("[Error  :   BepInEx] Could not load [" + kv.Key + "] because it needs [" + missing.DependencyGUID + " v" + missing.MinimumVersion + "]");
                        loaded.Add(kv.Key);
                        progress = true;
                        continue;
                    }
                    // A dependency that exists but has not started yet defers this plug-in to a
                    // later pass.
                    if (deps.Any(d => !Chainloader.PluginInfos.ContainsKey(d.DependencyGUID))) continue;
                    BepInPlugin meta = kv.Value.GetCustomAttribute<BepInPlugin>();
                    System.Console.WriteLine("[Info   :   BepInEx] Loading [" + meta.Name + " " + meta.Version + "]");
                    var plugin = (BaseUnityPlugin)new GameObject(meta.GUID).AddComponent(kv.Value);
                    // Registering the started plug-in in PluginInfos lets its dependents pass the
                    // check above on a later pass.
                    Chainloader.PluginInfos[meta.GUID] = plugin.Info;
                    Plugins.Add(plugin);
                    loaded.Add(kv.Key);
                    progress = true;
                }
                // A full pass with no progress means the remaining plug-ins wait on each other.
                if (!progress) { System.Console.WriteLine("[Error  :   BepInEx] dependency cycle"); return false; }
            }
            // False when no plug-in class was found at all.
            return Plugins.Count > 0;
        }

        internal static IEnumerable<BaseUnityPlugin> Loaded => Plugins;

        /// <summary>N frames of game time; each waits a moment so file watchers can report.</summary>
        internal static void Frames(int n)
        {
            for (int i = 0; i < n; i++)
            {
                // Per frame, the order is: engine update, end of input, UI layout, then the report
                // of what happened.
                EngineLoop.Frame(FrameSeconds);
                ZInput.EndFrame();
                Ui.Layout();
                Report();
                System.Threading.Thread.Sleep(2);
            }
        }

        /// <summary>What the game shows of a frame: the sounds that started, a new hit pause of the player.</summary>
        private static void Report()
        {
            // Continues from where the last report stopped, so each played sound prints exactly
            // once.
            for (; _sounds < ZSFX.Played.Count; _sounds++)
            {
                ZSFX z = ZSFX.Played[_sounds];
                AudioSource src = z.GetSource();
                System.Console.WriteLine("sound: " + z.name + " plays '" + src.clip.name + "' (" + src.clip.length.ToString("0.000", Inv) + " s) at volume " + src.volume.ToString("0.##", Inv));
            }
            Player me = Player.m_localPlayer;
            // The duration is compared exactly; an unchanged value prints nothing.
            if (me != null && me.GetLastFreezeDuration() != _freeze)
            {
                _freeze = me.GetLastFreezeDuration();
                System.Console.WriteLine("freeze: the swing pauses " + _freeze.ToString("0.###", Inv) + " s");
            }
        }

        private static void Quit()
        {
            // Destroyed in reverse load order, so dependents go before what they depend on.
            for (int i = Plugins.Count - 1; i >= 0; i--) UnityEngine.Object.DestroyImmediate(Plugins[i].gameObject);
            System.Console.WriteLine("host: ended");
        }

        /// <summary>Words of a command line; "quoted words" stay one.</summary>
        internal static List<string> Split(string line)
        {
            var words = new List<string>();
            var cur = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char ch in line)
            {
                // A quote toggles quoting and marks a word as begun. So a bare "" yields an empty
                // word, and ab"c d" yields one word, "abc d".
                if (ch == '"') { quoted = !quoted; any = true; continue; }
                // Unquoted whitespace ends the current word; runs of spaces add nothing.
                if (char.IsWhiteSpace(ch) && !quoted) { if (any) words.Add(cur.ToString()); cur.Clear(); any = false; continue; }
                cur.Append(ch);
                any = true;
            }
            // An unclosed quote runs to the end of the line as one word.
            if (any) words.Add(cur.ToString());
            return words;
        }
    }
}
