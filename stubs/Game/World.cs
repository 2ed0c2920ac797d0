// Stand-in for the game's world, not the real game: it builds the vanilla prefabs that this
// project asks for by name (weapons, sounds, stations, ingredients, creatures, the item stand),
// ObjectDB and ZNetScene holding them, flat ground, and the local player with an animator whose
// controller has the attack states. Art is blank: meshes are boxes with bounds.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

/// <summary>
/// Start fills ObjectDB with the weapon and ingredient prefabs and ZNetScene with those plus the
/// sounds, stations, item stand and creatures, all parked under one inactive holder so they stay
/// templates. Spawn copies one of them by name and gives null before Start has run or for a name
/// ZNetScene lacks. SpawnPlayer builds its player while inactive, sets it as the local player and
/// activates it only once the animator, hand attach point, skills and VisEquipment are in place.
/// </summary>
public static class GameWorld
{
    private static readonly string[] Ingredients =
    {
        "LeatherScraps", "Resin", "Wood", "Tin", "DeerHide", "Bronze", "FineWood", "Copper", "BjornHide", "SurtlingCore",
        "RoundLog", "WolfPelt", "Obsidian", "Iron", "LoxPelt", "Tar", "ElderBark", "BlackMetal", "AskHide", "CharredBone",
        "Blackwood", "FlametalNew", "SealHide", "Frostwood", "Gold",
    };

    private static GameObject s_prefabs;

    /// <summary>ObjectDB and ZNetScene with the vanilla prefabs, and the ground. False when a world runs already.</summary>
    public static bool Start()
    {
        if (ObjectDB.instance != null) return false;
        s_prefabs = new GameObject("_VanillaPrefabs");
        s_prefabs.SetActive(false);
        var items = new List<GameObject>();
        var others = new List<GameObject>();
        Material mat = new Material(Shader.Find("Custom/Creature")) { name = "item_mat" };
        // Each sound's clip is made with AudioClip.Create and no sample data is set: 4410 samples
        // at 44100 Hz is a tenth of a second, where the game's sounds carry recorded audio.
        Func<string, GameObject> sound = n => { var s = Prefab(n); s.AddComponent<AudioSource>(); s.AddComponent<ZSFX>().m_audioClips = new[] { AudioClip.Create(n, 4410, 1, 44100, false) }; others.Add(s); return s; };
        GameObject swing = sound("sfx_club_swing"), clubHit = sound("sfx_club_hit"), swordHit = sound("sfx_sword_hit");
        GameObject vfx = Prefab("vfx_clubhit");
        others.Add(vfx);

        Attack swingAttack = new Attack { m_attackType = Attack.AttackType.Horizontal, m_attackAnimation = "swing_sword", m_attackChainLevels = 3, m_attackRange = 2.4f, m_attackAngle = 90f, m_attackStamina = 12f, m_attackHeight = 1f, m_attackRayWidth = 0.3f, m_attackHeightChar1 = 0.6f, m_attackHeightChar2 = 1.2f, m_maxYAngle = 45f };
        GameObject club = Weapon("Club", "$item_club", Skills.SkillType.Clubs, 12f, swingAttack, new Attack(), mat, swing, clubHit, vfx);
        GameObject mace = Weapon("MaceEldner", "$item_mace_eldner", Skills.SkillType.Clubs, 55f, swingAttack.Clone(),
            new Attack { m_attackType = Attack.AttackType.Vertical, m_attackAnimation = "mace_secondary", m_attackRange = 2.4f, m_attackAngle = 60f, m_damageMultiplier = 2f, m_forceMultiplier = 3f, m_staggerMultiplier = 3f, m_attackStamina = 28f }, mat, swing, clubHit, vfx);
        GameObject projectile = Prefab("bronzespear_projectile");
        others.Add(projectile);
        GameObject spear = Weapon("SpearBronze", "$item_spear_bronze", Skills.SkillType.Spears, 35f,
            new Attack { m_attackType = Attack.AttackType.Horizontal, m_attackAnimation = "spear_poke", m_attackRange = 1.9f, m_attackAngle = 30f, m_attackHeight = 1.1f, m_attackRayWidth = 0.15f },
            new Attack { m_attackType = Attack.AttackType.Projectile, m_attackAnimation = "spear_throw", m_attackProjectile = projectile, m_damageMultiplier = 1.5f, m_attackStamina = 20f, m_consumeItem = true }, mat, swing, swordHit, vfx);
        items.AddRange(new[] { club, mace, spear });
        foreach (string n in Ingredients)
        {
            GameObject p = Prefab(n);
            ItemDrop d = p.AddComponent<ItemDrop>();
            d.m_itemData.m_shared.m_name = "$item_" + n.ToLowerInvariant();
            d.m_itemData.m_shared.m_maxStackSize = 50;
            Localization.instance.AddWord("item_" + n.ToLowerInvariant(), n);
            items.Add(p);
        }
        foreach (var st in new[] { "piece_workbench", "forge", "blackforge" })
        {
            GameObject p = Prefab(st);
            p.AddComponent<Piece>().m_name = "$" + st;
            p.AddComponent<CraftingStation>().m_name = "$" + st;
            Localization.instance.AddWord(st, st == "piece_workbench" ? "Workbench" : st == "forge" ? "Forge" : "Black forge");
            others.Add(p);
        }
        others.Add(ItemStandPrefab(mat));
        others.Add(Creature("Boar", false, 50f, 0.5f, 0.8f, 60f));
        others.Add(Creature("Greydwarf", true, 40f, 0.5f, 1.6f, 100f));
        others.Add(Creature("Troll", true, 400f, 1.2f, 4f, 600f));
        foreach (Skills.SkillType t in new[] { Skills.SkillType.Swords, Skills.SkillType.Clubs, Skills.SkillType.Spears, Skills.SkillType.Unarmed, Skills.SkillType.Blocking })
            Localization.instance.AddWord("skill_" + t.ToString().ToLowerInvariant(), t.ToString());
        Localization.instance.AddWord("item_club", "Club");
        Localization.instance.AddWord("item_mace_eldner", "Elder mace");
        Localization.instance.AddWord("item_spear_bronze", "Bronze spear");

        var db = new GameObject("_GameMain");
        ObjectDB odb = db.AddComponent<ObjectDB>();
        odb.m_items.AddRange(items);
        ZNetScene scene = db.AddComponent<ZNetScene>();
        scene.m_prefabs.AddRange(items);
        scene.m_prefabs.AddRange(others);
        var cam = new GameObject("Main Camera") { tag = "MainCamera" };
        cam.AddComponent<Camera>();
        cam.AddComponent<GameCamera>();

        // One box stands in for the game's terrain: its centre at y = -0.5 and height 1 put its
        // top face at y = 0, and its 400 by 400 size spans x and z from -200 to 200.
        var ground = new GameObject("terrain") { layer = LayerMask.NameToLayer("terrain") };
        BoxCollider box = ground.AddComponent<BoxCollider>();
        box.size = new Vector3(400f, 1f, 400f);
        box.center = new Vector3(0f, -0.5f, 0f);
        return true;
    }

    /// <summary>The local player at the origin, facing +Z, with an empty inventory.</summary>
    public static Player SpawnPlayer()
    {
        var go = new GameObject("Player");
        go.SetActive(false);
        Transform visual = Child(go.transform, "Visual", Vector3.zero);
        Animator animator = visual.gameObject.AddComponent<Animator>();
        animator.runtimeAnimatorController = PlayerController();
        Transform hand = Child(Child(Child(visual, "Armature", Vector3.zero), "RightArm", new Vector3(0.3f, 1.4f, 0f)), "RightHand", new Vector3(0f, -0.55f, 0.2f));
        Transform attach = Child(hand, "RightHand_Attach", Vector3.zero);
        go.AddComponent<CapsuleCollider>();
        Skills skills = go.AddComponent<Skills>();
        foreach (Skills.SkillType t in new[] { Skills.SkillType.Swords, Skills.SkillType.Clubs, Skills.SkillType.Spears, Skills.SkillType.Unarmed, Skills.SkillType.Blocking })
            skills.m_skills.Add(new Skills.SkillDef { m_skill = t });
        go.AddComponent<VisEquipment>().m_rightHand = attach;
        Player p = go.AddComponent<Player>();
        Player.m_localPlayer = p;
        go.SetActive(true);
        return p;
    }

    /// <summary>A copy of a ZNetScene prefab, live at the place.</summary>
    public static GameObject Spawn(string prefab, Vector3 position, Quaternion rotation)
    {
        GameObject p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        if (p == null) return null;
        GameObject go = UnityEngine.Object.Instantiate(p, position, rotation);
        go.name = prefab;
        return go;
    }

    private static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_prefabs.transform, false);
        return go;
    }

    private static Transform Child(Transform parent, string name, Vector3 local)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = local;
        return t;
    }

    private static Mesh Box(string name, Vector3 size) => new Mesh { name = name, vertexCount = 24, bounds = new Bounds(Vector3.zero, size) };

    private static EffectList Effects(params GameObject[] prefabs) => new EffectList { m_effectPrefabs = prefabs.Select(p => new EffectList.EffectData { m_prefab = p }).ToArray() };

    private static GameObject Weapon(string name, string token, Skills.SkillType skill, float blunt, Attack primary, Attack secondary, Material mat, GameObject swing, GameObject hit, GameObject vfx)
    {
        GameObject p = Prefab(name);
        ItemDrop d = p.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData s = d.m_itemData.m_shared;
        s.m_name = token;
        s.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
        s.m_skillType = skill;
        s.m_damages.m_blunt = blunt;
        s.m_maxQuality = 4;
        s.m_weight = 2f;
        s.m_useDurability = true;
        s.m_attack = primary;
        s.m_secondaryAttack = secondary;
        s.m_startEffect = Effects(swing);
        s.m_triggerEffect = new EffectList();
        s.m_hitEffect = Effects(hit, vfx);
        s.m_hitTerrainEffect = Effects(hit);
        Transform attach = Child(p.transform, "attach", Vector3.zero);
        attach.gameObject.layer = LayerMask.NameToLayer("item");
        attach.gameObject.AddComponent<MeshFilter>().sharedMesh = Box(name.ToLowerInvariant(), new Vector3(0.1f, 0.8f, 0.1f));
        attach.gameObject.AddComponent<MeshRenderer>().sharedMaterial = mat;
        return p;
    }

    private static GameObject ItemStandPrefab(Material mat)
    {
        GameObject p = Prefab("itemstand");
        p.AddComponent<Piece>().m_name = "$piece_itemstand";
        ItemStand stand = p.AddComponent<ItemStand>();
        Transform board = Child(p.transform, "board", Vector3.zero);
        board.gameObject.AddComponent<MeshFilter>().sharedMesh = Box("itemstand_board", new Vector3(1.0f, 1.0f, 0.06f));
        board.gameObject.AddComponent<MeshRenderer>().sharedMaterial = mat;
        Transform pin = Child(p.transform, "pin", new Vector3(0f, 0f, 0.1f));
        pin.gameObject.AddComponent<MeshFilter>().sharedMesh = Box("itemstand_pin", new Vector3(0.02f, 0.02f, 0.1f));
        stand.m_attachOther = Child(p.transform, "attach_other", new Vector3(0f, 0f, 0.15f));
        return p;
    }

    private static GameObject Creature(string name, bool humanoid, float mass, float radius, float height, float health)
    {
        GameObject p = Prefab(name);
        CapsuleCollider cap = p.AddComponent<CapsuleCollider>();
        cap.radius = radius;
        cap.height = height;
        cap.center = new Vector3(0f, height / 2f, 0f);
        Character c = humanoid ? p.AddComponent<Humanoid>() : p.AddComponent<Character>();
        c.m_name = "$enemy_" + name.ToLowerInvariant();
        c.m_mass = mass;
        c.m_radius = radius;
        c.m_height = height;
        c.m_health = health;
        return p;
    }

    private static RuntimeAnimatorController PlayerController()
    {
        var c = new RuntimeAnimatorController { name = "PlayerController" };
        Func<string, float, AnimationClip> clip = (n, l) => new AnimationClip { name = n, length = l };
        AnimationClip attack2 = clip("Attack2", 0.8333f);
        c.States.Add(new KeyValuePair<string, AnimationClip>("idle", clip("Idle", 2f)));
        c.States.Add(new KeyValuePair<string, AnimationClip>("swing_sword 0", clip("Attack1", 1.1333f)));
        c.States.Add(new KeyValuePair<string, AnimationClip>("swing_sword 1", attack2));
        c.States.Add(new KeyValuePair<string, AnimationClip>("swing_sword 2", clip("Attack3", 0.8333f)));
        c.States.Add(new KeyValuePair<string, AnimationClip>("mace_secondary", clip("MaceSecondary", 1.3f)));
        c.States.Add(new KeyValuePair<string, AnimationClip>("spear_poke", clip("SpearPoke", 0.9f)));
        c.States.Add(new KeyValuePair<string, AnimationClip>("spear_throw", clip("throw_spear", 1.1333f)));
        foreach (string p in new[] { "forward_speed", "sideway_speed" }) c.Parameters.Add(new AnimatorControllerParameter { name = p, type = AnimatorControllerParameterType.Float });
        c.Parameters.Add(new AnimatorControllerParameter { name = "statei", type = AnimatorControllerParameterType.Int });
        c.Parameters.Add(new AnimatorControllerParameter { name = "inWater", type = AnimatorControllerParameterType.Bool });
        return c;
    }
}
