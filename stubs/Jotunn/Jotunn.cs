// Stand-in for the Jotunn modding library, not the real one; it holds only what this project
// calls: vanilla prefabs and clones, items with their recipes, texts for the game's
// Localization, and a blank icon renderer (rendering is the engine's).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Configs
{
    public sealed class RequirementConfig
    {
        public string Item;
        public int Amount;
        public int AmountPerLevel;
        public bool Recover;
        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover;
        }
    }

    public sealed class ItemConfig
    {
        public string Name;
        public string Description;
        public string CraftingStation;
        public int MinStationLevel = 1;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }
}

namespace Jotunn.Entities
{
    /// <summary>An item cloned from a vanilla prefab, with the recipe its config gives.</summary>
    public sealed class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public ItemConfig Config { get; }

        public CustomItem(string name, string basePrefabName, ItemConfig config)
        {
            Config = config;
            ItemPrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            if (ItemPrefab == null) return;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            if (ItemDrop == null) return;
            ItemDrop.ItemData.SharedData shared = ItemDrop.m_itemData.m_shared;
            if (config.Name != null) shared.m_name = config.Name;
            if (config.Description != null) shared.m_description = config.Description;
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
        }

        /// <summary>The recipe against the prefabs that exist now: the station and every requirement item by name.</summary>
        internal Recipe MakeRecipe()
        {
            Recipe r = ScriptableObject.CreateInstance<Recipe>();
            r.name = "Recipe_" + ItemPrefab.name;
            r.m_item = ItemDrop;
            GameObject station = string.IsNullOrEmpty(Config.CraftingStation) ? null : Managers.PrefabManager.Instance.GetPrefab(Config.CraftingStation);
            r.m_craftingStation = station != null ? station.GetComponent<CraftingStation>() : null;
            r.m_minStationLevel = Config.MinStationLevel;
            r.m_resources = Config.Requirements.Select(q =>
            {
                GameObject p = Managers.PrefabManager.Instance.GetPrefab(q.Item);
                return new Piece.Requirement { m_resItem = p != null ? p.GetComponent<ItemDrop>() : null, m_amount = q.Amount, m_amountPerLevel = q.AmountPerLevel, m_recover = q.Recover };
            }).Where(q => q.m_resItem != null).ToArray();
            return r;
        }
    }

    /// <summary>Texts for the game's Localization.</summary>
    public sealed class CustomLocalization
    {
        /// <summary>Adds the key/text pairs of a JSON object for a language; English is what the game shows here.</summary>
        public void AddJsonFile(string language, string json)
        {
            var words = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            if (language == "English") foreach (var kv in words) Localization.instance.AddWord(kv.Key, kv.Value);
        }
    }
}

namespace Jotunn.Managers
{
    public sealed class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        /// <summary>Raised once the game's vanilla prefabs exist (a world starts).</summary>
        public static event Action OnVanillaPrefabsAvailable;

        private readonly Dictionary<string, GameObject> _added = new Dictionary<string, GameObject>();
        private GameObject _container;

        /// <summary>The game's part calls this when ObjectDB and ZNetScene hold the vanilla prefabs.</summary>
        public static void InvokeOnVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            GameObject p;
            if (_added.TryGetValue(name, out p) && p != null) return p;
            if (ZNetScene.instance != null && (p = ZNetScene.instance.GetPrefab(name)) != null) return p;
            return ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        }

        public void AddPrefab(GameObject prefab)
        {
            _added[prefab.name] = prefab;
            if (ZNetScene.instance != null && ZNetScene.instance.GetPrefab(prefab.name) == null) ZNetScene.instance.m_prefabs.Add(prefab);
        }

        /// <summary>A copy of a prefab under a new name, parked under an inactive container so it is not live.</summary>
        public GameObject CreateClonedPrefab(string name, GameObject template)
        {
            if (template == null) return null;
            if (_container == null) { _container = new GameObject("JotunnPrefabs"); _container.SetActive(false); }
            GameObject p = UnityEngine.Object.Instantiate(template, _container.transform, false);
            p.name = name;
            return p;
        }

        public GameObject CreateClonedPrefab(string name, string baseName) => CreateClonedPrefab(name, GetPrefab(baseName));
    }

    public sealed class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        private readonly List<CustomItem> _items = new List<CustomItem>();

        /// <summary>Puts the item into ObjectDB and ZNetScene and its recipe into ObjectDB.</summary>
        public bool AddItem(CustomItem item)
        {
            if (item == null || item.ItemPrefab == null || item.ItemDrop == null) return false;
            _items.Add(item);
            PrefabManager.Instance.AddPrefab(item.ItemPrefab);
            ObjectDB db = ObjectDB.instance;
            if (db == null) return true;
            if (db.GetItemPrefab(item.ItemPrefab.name) == null) db.m_items.Add(item.ItemPrefab);
            db.m_recipes.Add(item.MakeRecipe());
            return true;
        }
    }

    public sealed class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly CustomLocalization _localization = new CustomLocalization();
        public CustomLocalization GetLocalization() => _localization;
    }

    /// <summary>Icons: the engine renders nothing here, so a render is a blank sprite of the asked size.</summary>
    public sealed class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();

        public sealed class RenderRequest
        {
            public RenderRequest(GameObject target) { Target = target; }
            public GameObject Target { get; }
            public int Width = 128;
            public int Height = 128;
            public Quaternion Rotation = Quaternion.identity;
            public bool UseCache = true;
        }

        public Sprite Render(RenderRequest request)
        {
            if (request == null || request.Target == null) return null;
            var tex = new Texture2D(request.Width, request.Height) { name = request.Target.name + "_icon" };
            Sprite s = Sprite.Create(tex, new Rect(0, 0, request.Width, request.Height), new Vector2(0.5f, 0.5f));
            s.name = tex.name;
            return s;
        }
    }
}
