using Jotunn.Managers;
using UnityEngine;

namespace FensaroCore.Common
{
    /// <summary>
    /// Prefabs of the game and of the FENSARO mods.
    /// </summary>
    internal static class KyPrefabs
    {
        /// <summary>
        /// A vanilla or added prefab by name, or null when there is none.
        /// </summary>
        internal static GameObject Get(string name)
        {
            GameObject p = string.IsNullOrEmpty(name) ? null : PrefabManager.Instance.GetPrefab(name);
            if (p == null) ModLog.Verbose("KyPrefabs: no prefab '" + name + "'");
            return p;
        }

        /// <summary>
        /// A copy of a template under a new name. The copy is not live in the scene.
        /// </summary>
        internal static GameObject Clone(string name, GameObject template)
        {
            if (template == null) { ModLog.Warn("KyPrefabs: no template to clone as '" + name + "'"); return null; }
            GameObject p = PrefabManager.Instance.CreateClonedPrefab(name, template);
            ModLog.Verbose("KyPrefabs: '" + template.name + "' cloned as '" + name + "' -> " + (p != null));
            return p;
        }

        /// <summary>
        /// Puts a prefab into the game's prefab tables. True when it is there.
        /// </summary>
        internal static bool Add(GameObject prefab)
        {
            if (prefab == null) return false;
            PrefabManager.Instance.AddPrefab(prefab);
            bool ok = PrefabManager.Instance.GetPrefab(prefab.name) == prefab;
            ModLog.Verbose("KyPrefabs: '" + prefab.name + "' added -> " + ok);
            return ok;
        }
    }
}
