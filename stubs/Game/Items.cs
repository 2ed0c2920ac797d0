// Stand-in for the game's item, recipe, skill, effect and localization types, not the real game;
// it holds only what this project calls. Patch targets are ordinary methods with the real names
// and parameter names, kept out of line for Harmony.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Minimal copies of the game's item, damage, recipe, skill, status-effect, effect, sound and
/// localization classes that this project patches or reads. Status effects are found by the stable
/// hash of their asset name. SEMan asks ObjectDB for a prototype by that hash and keeps one running
/// copy per hash. By default it drops a copy once its time passes a positive m_ttl. Item damage and
/// durability grow with quality from the shared per-level values. Skills looks a skill up first in
/// its own list, then in the static table of mod-added skills, which only accepts types outside the
/// enum.
/// </summary>
public static class StringExtensionMethods
{
    /// <summary>A hash of the text that is the same in every run.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int h1 = 5381, h2 = h1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                h2 = ((h2 << 5) + h2) ^ str[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}

[Serializable]
public class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public void Modify(float m) { m_damage *= m; m_blunt *= m; m_slash *= m; m_pierce *= m; m_chop *= m; m_pickaxe *= m; m_fire *= m; m_frost *= m; m_lightning *= m; m_poison *= m; m_spirit *= m; }
        public void Add(DamageTypes o, int times = 1) { m_damage += o.m_damage * times; m_blunt += o.m_blunt * times; m_slash += o.m_slash * times; m_pierce += o.m_pierce * times; m_chop += o.m_chop * times; m_pickaxe += o.m_pickaxe * times; m_fire += o.m_fire * times; m_frost += o.m_frost * times; m_lightning += o.m_lightning * times; m_poison += o.m_poison * times; m_spirit += o.m_spirit * times; }
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    public float m_staggerMultiplier = 1f;
    public HitType m_hitType;
    public int m_statusEffectHash;
    public Skills.SkillType m_skill;
    [NonSerialized] private Character m_attacker;
    public void SetAttacker(Character attacker) { m_attacker = attacker; }
    public Character GetAttacker() => m_attacker;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon = 3, Bow, Shield, Helmet, Chest, Ammo = 9, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, AttachAtgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public bool m_equipped;
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            var c = (ItemData)MemberwiseClone();
            return c;
        }

        public HitData.DamageTypes GetDamage() => GetDamage(m_quality);
        public HitData.DamageTypes GetDamage(int quality)
        {
            HitData.DamageTypes d = m_shared.m_damages;
            if (quality > 1) d.Add(m_shared.m_damagesPerLevel, quality - 1);
            return d;
        }
        public float GetMaxDurability() => m_shared.m_maxDurability + Math.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;
        public bool IsWeapon() => m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeapon;

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = new Sprite[0];
            public float m_weight = 1f;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public bool m_useDurability;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public float m_blockPower = 10f;
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public float m_deflectionForcePerLevel;
            public float m_timedBlockBonus = 1.5f;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public StatusEffect m_attackStatusEffect;
            public float m_attackStatusEffectChance = 1f;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public EffectList m_hitEffect = new EffectList();
            public EffectList m_hitTerrainEffect = new EffectList();
            public EffectList m_blockEffect = new EffectList();
            public EffectList m_startEffect = new EffectList();
            public EffectList m_triggerEffect = new EffectList();
        }
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Piece : MonoBehaviour
{
    public string m_name = "";

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        /// <summary>The amount at a crafting quality: the amount at quality 1, the per-level amount times the steps above it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetAmount(int qualityLevel)
        {
            if (qualityLevel <= 1) return m_amount;
            return (qualityLevel - 1) * m_amountPerLevel;
        }
    }
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14, Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Ride = 110, All = 999 }

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill = SkillType.Swords;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;
        public Skill(SkillDef info) { m_info = info; }
    }

    // Skills added by mods (the modding library's part), with their display names.
    private static readonly Dictionary<SkillType, SkillDef> Custom = new Dictionary<SkillType, SkillDef>();
    private static readonly Dictionary<SkillType, string> CustomNames = new Dictionary<SkillType, string>();

    public static bool AddCustomSkill(SkillDef def, string name)
    {
        if (def == null || def.m_skill == SkillType.None || Enum.IsDefined(typeof(SkillType), def.m_skill)) return false;
        Custom[def.m_skill] = def;
        CustomNames[def.m_skill] = name;
        return true;
    }
    public static SkillDef GetCustomSkill(SkillType type) { SkillDef d; return Custom.TryGetValue(type, out d) ? d : null; }
    public static string GetSkillName(SkillType type) { string n; return CustomNames.TryGetValue(type, out n) ? n : type.ToString(); }

    public List<SkillDef> m_skills = new List<SkillDef>();
    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    public SkillDef GetSkillDef(SkillType type) => m_skills.FirstOrDefault(s => s.m_skill == type) ?? GetCustomSkill(type);

    public Skill GetSkill(SkillType type)
    {
        Skill s;
        if (!m_skillData.TryGetValue(type, out s))
        {
            SkillDef def = GetSkillDef(type);
            if (def == null) return null;
            s = m_skillData[type] = new Skill(def);
        }
        return s;
    }

    public float GetSkillLevel(SkillType type) { Skill s = GetSkill(type); return s != null ? s.m_level : 0f; }

    /// <summary>Every use fills the skill a bit; a full skill gains a level.</summary>
    public void RaiseSkill(SkillType type, float factor = 1f)
    {
        Skill s = GetSkill(type);
        if (s == null || s.m_level >= 100f) return;
        s.m_accumulator += s.m_info.m_increseStep * factor;
        float next = (s.m_level + 1f) * (s.m_level + 1f) * 0.05f + 0.5f;
        if (s.m_accumulator >= next) { s.m_level += 1f; s.m_accumulator = 0f; }
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public EffectList m_startEffects = new EffectList();
    protected Character m_character;
    protected float m_time;
    public int NameHash() => name.GetStableHashCode();
    public virtual void Setup(Character character) { m_character = character; m_time = 0f; }
    public virtual void SetAttacker(Character attacker) { }
    public virtual void ResetTime() { m_time = 0f; }
    public virtual bool CanAdd(Character character) => true;
    public virtual void UpdateStatusEffect(float dt) { m_time += dt; }
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public virtual void Stop() { }
    public StatusEffect Clone()
    {
        var c = (StatusEffect)MemberwiseClone();
        return c;
    }
}

public class SEMan
{
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public SEMan(Character character) { m_character = character; }
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.FirstOrDefault(s => s.NameHash() == nameHash);

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false)
    {
        ObjectDB db = ObjectDB.instance;
        StatusEffect se = db != null ? db.GetStatusEffect(nameHash) : null;
        return se != null ? AddStatusEffect(se, resetTime) : null;
    }

    /// <summary>A running effect of the same name is kept (its time reset when asked); a new one is a copy, set up on this character.</summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false)
    {
        StatusEffect running = GetStatusEffect(statusEffect.NameHash());
        if (running != null)
        {
            if (resetTime) running.ResetTime();
            return running;
        }
        if (!statusEffect.CanAdd(m_character)) return null;
        StatusEffect se = statusEffect.Clone();
        m_statusEffects.Add(se);
        se.Setup(m_character);
        return se;
    }

    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray()) se.UpdateStatusEffect(dt);
        foreach (StatusEffect se in m_statusEffects.ToArray()) if (se.IsDone()) { se.Stop(); m_statusEffects.Remove(se); }
    }
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>Creates every enabled effect at the place.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        // The scale and variant arguments and each entry's m_variant are never read in this stub,
        // so every enabled entry is created at full size whatever variant is asked for; the game's
        // EffectList skips entries whose variant does not match a requested one.
        var made = new List<GameObject>();
        if (m_effectPrefabs == null) return made.ToArray();
        foreach (EffectData e in m_effectPrefabs)
        {
            if (e == null || !e.m_enabled || e.m_prefab == null) continue;
            GameObject go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (e.m_attach && baseParent != null) go.transform.SetParent(baseParent, true);
            made.Add(go);
        }
        return made.ToArray();
    }
}

/// <summary>A sound effect: on Awake it plays one of its clips on its AudioSource at a volume between min and max.</summary>
public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
    public float m_minVol = 1f;
    public float m_maxVol = 1f;
    public int m_maxConcurrentSources;
    public float m_minDelay;
    public float m_maxDelay;
    public float m_fadeInDuration;
    public bool m_fadeOutOnAwake;
    public int m_hash;
    [NonSerialized] private AudioSource m_audioSource;

    /// <summary>Every sound that started, in order (the host prints them).</summary>
    public static readonly List<ZSFX> Played = new List<ZSFX>();

    private void Awake()
    {
        m_audioSource = GetComponent<AudioSource>();
        if (m_audioSource == null || m_audioClips == null || m_audioClips.Length == 0) return;
        m_audioSource.clip = m_audioClips[UnityEngine.Random.Range(0, m_audioClips.Length)];
        m_audioSource.volume = UnityEngine.Random.Range(m_minVol, m_maxVol);
        m_audioSource.Play();
        Played.Add(this);
    }

    public AudioSource GetSource() => m_audioSource;
}

public class Localization
{
    private static Localization _instance;
    public static Localization instance => _instance ?? (_instance = new Localization());
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private static readonly Regex Token = new Regex(@"\$([A-Za-z0-9_]+)");

    public void AddWord(string key, string value) { m_translations[key] = value; }

    /// <summary>Every $key in the text becomes its word; an unknown key stays as it is.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return Token.Replace(text, m => { string w; return m_translations.TryGetValue(m.Groups[1].Value, out w) ? w : m.Value; });
    }
}
