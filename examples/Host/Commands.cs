// The host example's commands (README: "The host example"): the game's part of each job.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// Parses nothing itself: each case reads its arguments straight from the word list, so a
    /// command typed with too few words throws ArgumentOutOfRangeException from the indexer, and a
    /// bad number throws FormatException from Parse; Main catches both and prints them as "error:"
    /// lines.
    /// </summary>
    internal static class Commands
    {
        /// <summary>
        /// Numbers are parsed and printed with the invariant culture, so "1.5" reads as one and a
        /// half and prints with a dot on any machine locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// w comes from Program.Split. Main skips blank lines and Split keeps at least one word for
        /// any other line, so w[0] always exists and holds the command word.
        /// </summary>
        internal static void Run(List<string> w)
        {
            switch (w[0])
            {
                case "frames": Program.Frames(int.Parse(w[1], Inv)); break;
                case "set": Set(w[1], w[2], w[3]); break;
                case "peer": Peer(w[1]); break;
                case "world": World(); break;
                case "give": Give(w[1]); break;
                case "equip": Equip(w[1]); break;
                case "spawn": Spawn(w[1], float.Parse(w[2], Inv)); break;
                // Only the exact word "2" selects the secondary attack; any other second word
                // gives the primary one.
                case "attack": Attack(w[1] == "2"); break;
                case "stand": Stand(w[1]); break;
                case "key": Key(w[1]); break;
                case "ui": Ui.Print(); break;
                case "click": Ui.Click(w[1]); break;
                case "pick": Ui.Pick(w[1], w[2]); break;
                // The optional fifth word is the pointer button; without it, button 0 is used.
                case "drag": Ui.Drag(w[1], float.Parse(w[2], Inv), float.Parse(w[3], Inv), w.Count > 4 ? int.Parse(w[4], Inv) : 0); break;
                // One frame runs after the wheel so the game reads the simulated wheel, and Frame
                // can print a camera zoom it caused.
                case "wheel": Ui.Wheel(w[1], float.Parse(w[2], Inv)); Frame(); break;
                // Every word after the hook name goes on as text; Hook converts each one to its
                // parameter's type.
                case "hook": Hook(w[1], w.Skip(2).ToList()); break;
                case "craft": Craft(w[1], w.Count > 2 ? int.Parse(w[2], Inv) : 1); break;
                default: System.Console.WriteLine("unknown command '" + w[0] + "'"); break;
            }
        }

        /// <summary>
        /// Searches the loaded plug-ins in load order and changes only the first one whose
        /// ConfigFile holds [section] key. The echo reads the value back through
        /// GetSerializedValue, so it shows what the entry holds after converting the text, not the
        /// raw input.
        /// </summary>
        private static void Set(string section, string key, string value)
        {
            var def = new ConfigDefinition(section, key);
            BaseUnityPlugin owner = Program.Loaded.FirstOrDefault(p => p.Config.ContainsKey(def));
            if (owner == null) { System.Console.WriteLine("no setting [" + section + "] " + key); return; }
            ConfigEntryBase entry = owner.Config[def];
            entry.SetSerializedValue(value);
            System.Console.WriteLine("[" + section + "] " + key + " = " + entry.GetSerializedValue());
        }

        /// <summary>
        /// Passes a token through the game's Localization instance, which must already exist.
        /// </summary>
        private static string L(string text) => Localization.instance.Localize(text);

        /// <summary>
        /// Commands that need the player call this first. Its exception message reaches the console
        /// through Main's catch, which tells the user to start a world.
        /// </summary>
        private static Player Me()
        {
            if (Player.m_localPlayer == null) throw new InvalidOperationException("no world (type 'world' first)");
            return Player.m_localPlayer;
        }

        private static void World()
        {
            // GameWorld.Start returning false means a world already runs, so nothing below runs
            // twice.
            if (!GameWorld.Start()) { System.Console.WriteLine("world: already running"); return; }
            // Raised before the player spawns, so plug-ins that add content on this event have
            // done it before the item, recipe and prefab counts below are taken.
            Jotunn.Managers.PrefabManager.InvokeOnVanillaPrefabsAvailable();
            Player p = GameWorld.SpawnPlayer();
            System.Console.WriteLine("world: " + ObjectDB.instance.m_items.Count + " items, " + ObjectDB.instance.m_recipes.Count + " recipes, "
                + ZNetScene.instance.m_prefabs.Count + " prefabs; player '" + p.GetPlayerName() + "' at " + p.transform.position);
        }

        private static void Give(string prefab)
        {
            // The prefab is looked up by name and one unit is added to the player's inventory; a
            // null result is reported as an unknown prefab.
            ItemDrop.ItemData item = Me().GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab), 1);
            if (item == null) { System.Console.WriteLine("give: no item '" + prefab + "'"); return; }
            // Only the first icon is shown; an item with no icons prints "none".
            Sprite icon = item.m_shared.m_icons.Length > 0 ? item.m_shared.m_icons[0] : null;
            System.Console.WriteLine("give: " + prefab + " '" + L(item.m_shared.m_name) + "' - " + L(item.m_shared.m_description)
                + " (icon " + (icon != null ? icon.name + " " + icon.rect.width + "x" + icon.rect.height : "none") + ")");
        }

        private static void Equip(string prefab)
        {
            Player me = Me();
            ItemDrop.ItemData item = Carried(me, prefab);
            if (item == null) { System.Console.WriteLine("equip: no " + prefab + " in the inventory (give it first)"); return; }
            // The item must already be in the inventory (see Carried). EquipItem returning false
            // is reported as an item that cannot be held.
            if (!me.EquipItem(item)) { System.Console.WriteLine("equip: " + prefab + " cannot be held"); return; }
            GameObject held = me.GetComponent<VisEquipment>().GetRightItemInstance();
            System.Console.WriteLine("equip: " + prefab + " in the right hand");
            // The right-hand instance can be null, and then only the confirmation line prints.
            if (held != null) Tree(held.transform, "  ");
        }

        /// <summary>
        /// Matches by the name of the item's drop prefab and takes the first match; items without a
        /// drop prefab never match.
        /// </summary>
        private static ItemDrop.ItemData Carried(Player me, string prefab) => me.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);

        /// <summary>A hierarchy with each object's components, mesh and material.</summary>
        internal static void Tree(Transform t, string indent)
        {
            var parts = new List<string>();
            foreach (Component c in t.GetComponents<Component>())
            {
                // Every object has a Transform, so listing it would add nothing.
                if (c is Transform) continue;
                // SkinnedMeshRenderer is itself a Renderer, so it must be tested before the
                // general Renderer case. Otherwise it would lose its mesh and bone count. The
                // plain Renderer case trims the leading ", " that Material adds.
                string extra = c is MeshFilter mf && mf.sharedMesh != null ? "(" + mf.sharedMesh.name + ")"
                    : c is SkinnedMeshRenderer sk ? "(" + (sk.sharedMesh != null ? sk.sharedMesh.name : "") + ", " + sk.bones.Length + " bones" + Material(sk) + ")"
                    : c is Renderer r ? "(" + Material(r).TrimStart(',', ' ') + ")" : "";
                // An entry reads like "MeshFilter(cube)", or "MeshRenderer(stone: rock_d)" for a
                // material with a texture.
                parts.Add(c.GetType().Name + extra);
            }
            // Objects named "fall_…" are hidden with their whole subtree unless the name ends in
            // "_0". Of fall_0, fall_1 and fall_2, only fall_0 prints. The check comes after the
            // components are gathered, so it skips only printing and recursion.
            if (t.name.StartsWith("fall_") && !t.name.EndsWith("_0")) return;
            // Only the x component of the local scale is printed, with at most two decimals.
            System.Console.WriteLine(indent + t.name + (parts.Count > 0 ? " [" + string.Join(", ", parts) + "]" : "") + " scale " + t.localScale.x.ToString("0.##", Inv));
            // Each level of children is indented two more spaces.
            foreach (Transform ch in t) Tree(ch, indent + "  ");
        }

        /// <summary>
        /// Returns "" for no material, else ", material: texture". The leading separator lets the
        /// skinned case append it directly after the bone count.
        /// </summary>
        private static string Material(Renderer r) => r.sharedMaterial == null ? "" : ", " + r.sharedMaterial.name + ": " + (r.sharedMaterial.mainTexture != null ? r.sharedMaterial.mainTexture.name : "no texture");

        private static void Craft(string prefab, int quality)
        {
            // ObjectDB.instance is null until 'world' has run, so the item is then reported as
            // missing.
            GameObject p = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (p == null) { System.Console.WriteLine("craft: no item '" + prefab + "' (is a world running?)"); return; }
            Recipe r = ObjectDB.instance.GetRecipe(p.GetComponent<ItemDrop>().m_itemData);
            if (r == null) { System.Console.WriteLine("craft: no recipe for " + prefab); return; }
            // A station prints as its name and minimum level, such as "forge 2".
            string station = r.m_craftingStation != null ? r.m_craftingStation.name + " " + r.m_minStationLevel : "no station";
            System.Console.WriteLine("craft: " + prefab + " quality " + quality + " at " + station + ": "
                + string.Join(", ", r.m_resources.Select(q => q.GetAmount(quality) + " " + q.m_resItem.name)));
        }

        /// <summary>The test harness: the [TestHook] method of that name, its text arguments turned into the parameter types.</summary>
        private static void Hook(string name, List<string> args)
        {
            // Scans every static method of every type in the assemblies that loaded plug-ins come
            // from. Distinct lets a shared assembly be scanned once. The first method whose
            // attribute class is named TestHookAttribute and whose Name property equals the name
            // wins. Matching by type name means the host needs no compile-time reference to that
            // attribute class.
            MethodInfo m = Program.Loaded.Select(p => p.GetType().Assembly).Distinct()
                .SelectMany(a => a.GetTypes()).SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .FirstOrDefault(x => x.GetCustomAttributes().Any(a => a.GetType().Name == "TestHookAttribute" && (string)a.GetType().GetProperty("Name", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(a) == name));
            if (m == null) { System.Console.WriteLine("hook: no hook '" + name + "'"); return; }
            ParameterInfo[] ps = m.GetParameters();
            var values = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                // Each word is converted to its parameter type; "2.5" for a float gives 2.5.
                // Surplus words are ignored. Missing trailing words take declared defaults, and
                // otherwise the call is refused before invoking. A word that cannot convert
                // throws, and Main reports it.
                if (i < args.Count) values[i] = Convert.ChangeType(args[i], ps[i].ParameterType, Inv);
                else if (ps[i].HasDefaultValue) values[i] = ps[i].DefaultValue;
                else { System.Console.WriteLine("hook: " + name + " needs " + ps.Length + " argument(s)"); return; }
            }
            try
            {
                // The hook is static, so it is invoked with a null target.
                object r = m.Invoke(null, values);
                // Formattable results print in invariant culture. A bool prints lower-case, unlike
                // bool.ToString's "True". Any other result prints through string concatenation, so
                // null prints as nothing.
                System.Console.WriteLine("hook: " + name + " = " + (r is IFormattable f ? f.ToString(null, Inv) : r is bool b ? (b ? "true" : "false") : r));
            }
            catch (TargetInvocationException e) { System.Console.WriteLine("hook: " + name + " threw " + e.InnerException.GetType().Name + ": " + e.InnerException.Message); }
        }

        /// <summary>Presses a key for one frame.</summary>
        private static void Key(string key)
        {
            // The key name is matched case-insensitively, so "space" gives KeyCode.Space; an
            // unknown name throws ArgumentException, which Main reports.
            ZInput.SimulateKey((KeyCode)Enum.Parse(typeof(KeyCode), key, true));
            Frame();
        }

        /// <summary>One frame; then where the player and the game camera moved, if they did.</summary>
        private static void Frame()
        {
            Player me = Player.m_localPlayer;
            // Position and camera distance are captured before the frame and compared after it
            // with exact equality. Without a player or a camera, that check is skipped.
            Vector3 was = me != null ? me.transform.position : Vector3.zero;
            float zoom = GameCamera.instance != null ? GameCamera.instance.m_distance : 0f;
            Program.Frames(1);
            if (me != null && me.transform.position != was) System.Console.WriteLine("player: moved to " + me.transform.position);
            if (GameCamera.instance != null && GameCamera.instance.m_distance != zoom) System.Console.WriteLine("camera: zoomed to " + GameCamera.instance.m_distance.ToString("0.##", Inv) + " m");
        }

        private static void Spawn(string prefab, float metres)
        {
            Transform me = Me().transform;
            // The creature is placed metres ahead of the player. LookRotation of the reversed
            // forward vector turns it to face the player.
            GameObject go = GameWorld.Spawn(prefab, me.position + me.forward * metres, Quaternion.LookRotation(-me.forward));
            Character c = go != null ? go.GetComponent<Character>() : null;
            // A missing prefab and a prefab without a Character component are both reported as no
            // creature.
            if (c == null) { System.Console.WriteLine("spawn: no creature '" + prefab + "'"); return; }
            System.Console.WriteLine("spawn: " + prefab + " at " + go.transform.position + ", health " + c.GetHealth().ToString("0.#", Inv));
        }

        /// <summary>Starts the held weapon's attack and runs frames until it is over.</summary>
        private static void Attack(bool secondary)
        {
            Player me = Me();
            // StartAttack gets a null target and uses the held weapon. False covers every refusal
            // listed in the message.
            if (!me.StartAttack(null, secondary)) { System.Console.WriteLine("attack: cannot attack now (nothing held, no such attack, or one runs)"); return; }
            Animator a = me.GetComponentInChildren<Animator>();
            // The animator's layer 0 is read right after the attack starts, so it shows the state
            // the attack entered.
            AnimatorStateInfo st = a.GetCurrentAnimatorStateInfo(0);
            AnimationClip clip = a.CurrentClip;
            System.Console.WriteLine("attack: " + (secondary ? "secondary" : "primary") + " plays state hash " + st.shortNameHash + " with clip '" + (clip != null ? clip.name : "none") + "'");
            int n = 0;
            while (me.InAttack() && n++ < 600) Program.Frames(1);
            System.Console.WriteLine("attack: over after " + n + " frame(s)");
        }

        private static void Stand(string prefab)
        {
            Player me = Me();
            ItemDrop.ItemData item = Carried(me, prefab);
            if (item == null) { System.Console.WriteLine("stand: no " + prefab + " in the inventory (give it first)"); return; }
            // The stand is spawned 2 m ahead and 1.5 m up, facing the player.
            GameObject go = GameWorld.Spawn("itemstand", me.transform.position + me.transform.forward * 2f + Vector3.up * 1.5f, Quaternion.LookRotation(-me.transform.forward));
            ItemStand stand = go.GetComponent<ItemStand>();
            if (!stand.UseItem(me, item)) { System.Console.WriteLine("stand: " + prefab + " cannot hang there"); return; }
            // The visual item is read only after two frames have run.
            Program.Frames(2);
            GameObject visual = stand.GetVisualItem();
            System.Console.WriteLine("stand: " + prefab + " on the item stand at " + go.transform.position + ", item at " + visual.transform.position);
            Tree(visual.transform, "  ");
        }

        private static void Peer(string role)
        {
            ZNet net = ZNet.instance;
            // "server" makes a server and admin, "client" neither, and any other word an admin
            // that is not the server.
            net.m_isServer = role == "server";
            net.m_isAdmin = role != "client";
            System.Console.WriteLine("peer: server " + net.IsServer() + ", admin " + net.LocalPlayerIsAdminOrHost());
        }
    }
}
