// Stand-in for the game's characters, attacks, equipment, stands and input, not the real game;
// it holds only what this project calls. An attack runs as the game runs it: the holder's
// Animator plays the attack's state, at the trigger point DoMeleeAttack hits what is in range and
// angle through Character.Damage, freezes the frame and creates the effects. Patch targets are
// ordinary methods with the real names, kept out of line for Harmony.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public int m_attackChainLevels;
    public bool m_consumeItem;
    public float m_attackStamina = 20f;
    public float m_damageMultiplier = 1f;
    public float m_forceMultiplier = 1f;
    public float m_staggerMultiplier = 1f;
    public float m_lastChainDamageMultiplier = 2f;
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 0.6f;
    public float m_attackOffset;
    public float m_attackAngle = 90f;
    public float m_attackRayWidth;
    public float m_attackRayWidthCharExtra;
    public float m_attackHeightChar1;
    public float m_attackHeightChar2;
    public float m_maxYAngle;
    public GameObject m_attackProjectile;

    // Where in the state the swing lands (the game's trigger event).
    private const float TriggerTime = 0.45f;

    [NonSerialized] private Humanoid m_character;
    [NonSerialized] private ItemDrop.ItemData m_weapon;
    [NonSerialized] private Animator m_animator;
    [NonSerialized] private int m_stateHash;
    [NonSerialized] private bool m_triggered;
    [NonSerialized] private bool m_done;

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>The state that the attack plays: the animation, with the chain index when it chains.</summary>
    public string StateName(int chain) => m_attackChainLevels > 1 ? m_attackAnimation + " " + chain : m_attackAnimation;

    /// <summary>
    /// Stamina is neither checked nor spent here. The game refuses an attack without enough stamina
    /// and takes m_attackStamina when it starts.
    /// </summary>
    public bool Start(Humanoid character, Animator animator, ItemDrop.ItemData weapon, int chain)
    {
        m_character = character;
        m_weapon = weapon;
        m_animator = animator;
        string state = StateName(chain);
        m_stateHash = Animator.StringToHash(state);
        if (animator == null || !animator.HasState(0, m_stateHash)) return false;
        animator.Play(m_stateHash, 0, 0f);
        weapon.m_shared.m_startEffect.Create(character.transform.position, character.transform.rotation, character.transform);
        return true;
    }

    public void Update(float dt)
    {
        if (m_done) return;
        AnimatorStateInfo st = m_animator != null ? m_animator.GetCurrentAnimatorStateInfo(0) : default(AnimatorStateInfo);
        if (st.shortNameHash != m_stateHash) { m_done = true; return; }
        if (!m_triggered && st.normalizedTime >= TriggerTime)
        {
            m_triggered = true;
            m_weapon.m_shared.m_triggerEffect.Create(m_character.transform.position, m_character.transform.rotation, m_character.transform);
            if (m_attackType != AttackType.Projectile) DoMeleeAttack();
        }
    }

    public bool IsDone() => m_done;

    /// <summary>Hits every living character (not the attacker) within the range and angle in front.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoMeleeAttack()
    {
        Vector3 origin = m_character.transform.position, fwd = m_character.transform.forward;
        bool hitAny = false;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == m_character || c.IsDead()) continue;
            Vector3 to = c.transform.position - origin;
            to.y = 0f;
            // Only characters are hit here, tested by flat distance and angle. The game sweeps the
            // weapon's reach through physics, so it also strikes objects and uses the height,
            // offset, ray widths and last-chain multiplier that this stub ignores.
            if (to.magnitude > m_attackRange + c.GetRadius() || Vector3.Angle(fwd, to) > m_attackAngle * 0.5f) continue;
            var hit = new HitData();
            hit.m_damage = m_weapon.GetDamage();
            hit.m_damage.Modify(m_damageMultiplier);
            hit.m_pushForce = m_weapon.m_shared.m_attackForce * m_forceMultiplier;
            hit.m_dir = to.normalized;
            hit.m_point = c.GetCenterPoint();
            hit.m_staggerMultiplier = m_staggerMultiplier;
            hit.m_skill = m_weapon.m_shared.m_skillType;
            hit.m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
            StatusEffect se = m_weapon.m_shared.m_attackStatusEffect;
            if (se != null && UnityEngine.Random.value < m_weapon.m_shared.m_attackStatusEffectChance) hit.m_statusEffectHash = se.NameHash();
            hit.SetAttacker(m_character);
            c.Damage(hit);
            m_weapon.m_shared.m_hitEffect.Create(hit.m_point, Quaternion.identity);
            hitAny = true;
        }
        if (!hitAny) return;
        m_character.GetSkills()?.RaiseSkill(m_weapon.m_shared.m_skillType);
        m_character.FreezeFrame(0.15f);
    }
}

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();
    /// <summary>
    /// A filtered copy on each call; the game returns its live list.
    /// </summary>
    public static List<Character> GetAllCharacters() => s_characters.Where(c => c != null).ToList();

    public string m_name = "";
    public float m_health = 100f;
    public float m_mass = 50f;
    public float m_radius = 0.5f;
    public float m_height = 1.8f;
    protected Animator m_animator;
    [NonSerialized] private SEMan m_seman;
    [NonSerialized] private float m_freezeTimer;
    [NonSerialized] private float m_lastFreezeDuration;
    [NonSerialized] private float m_pushSpeed;
    [NonSerialized] private Vector3 m_pushDir;

    protected virtual void Awake()
    {
        m_seman = new SEMan(this);
        m_animator = GetComponentInChildren<Animator>();
    }
    protected virtual void OnEnable() => s_characters.Add(this);
    protected virtual void OnDisable() => s_characters.Remove(this);

    protected virtual void Update()
    {
        float dt = Time.deltaTime;
        if (m_freezeTimer > 0f)
        {
            m_freezeTimer -= dt;
            if (m_freezeTimer <= 0f && m_animator != null) m_animator.speed = 1f;
        }
        if (m_pushSpeed > 0f)
        {
            transform.position += m_pushDir * (m_pushSpeed * dt);
            m_pushSpeed = Math.Max(0f, m_pushSpeed - 20f * dt);
        }
        if (!IsDead()) m_seman.Update(dt);
    }

    public SEMan GetSEMan() => m_seman;
    public virtual bool IsPlayer() => false;
    public bool IsDead() => m_health <= 0f;
    /// <summary>
    /// Always true here; the game asks the character's network view whether this peer owns it.
    /// </summary>
    public bool IsOwner() => true;
    public virtual bool InAttack() => false;
    public float GetHealth() => m_health;
    public float GetRadius() => m_radius;
    public float GetHeight() => m_height;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up * (m_height * 0.5f);
    public virtual Skills GetSkills() => null;
    public float GetLastFreezeDuration() => m_lastFreezeDuration;

    /// <summary>A hit: the push moves the character (less the heavier it is), the damage lands, the status effect starts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        // The hit lands at once here. The game sends it to the owning peer and weighs blocking,
        // resistances and stagger there.
        if (IsDead()) return;
        if (hit.m_pushForce > 0f)
        {
            m_pushDir = hit.m_dir.normalized;
            m_pushSpeed = hit.m_pushForce / Math.Max(1f, m_mass) * 2f;
        }
        ApplyDamage(hit, true, true);
        if (hit.m_statusEffectHash != 0 && !IsDead())
        {
            StatusEffect se = m_seman.AddStatusEffect(hit.m_statusEffectHash, true);
            if (se != null && hit.GetAttacker() != null) se.SetAttacker(hit.GetAttacker());
        }
    }

    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.HitType mod = HitData.HitType.Undefined)
    {
        // showDamageText, triggerEffects and mod are ignored here, and the plain total comes off
        // health. In the game the flags show the damage text and the hit effects.
        float total = hit.m_damage.GetTotalDamage();
        m_health -= total;
        Console.Damaged?.Invoke(this, total);
    }

    /// <summary>Holds the animation still for the duration (the hit pause).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FreezeFrame(float duration)
    {
        m_lastFreezeDuration = duration;
        m_freezeTimer = duration;
        if (m_animator != null) m_animator.speed = 0f;
    }
}

public class Humanoid : Character
{
    protected VisEquipment m_visEquipment;
    protected Inventory m_inventory = new Inventory();
    protected ItemDrop.ItemData m_rightItem;
    protected Attack m_currentAttack;
    protected bool m_currentAttackIsSecondary;
    private int m_chain;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public override bool InAttack() => m_currentAttack != null;

    public bool EquipItem(ItemDrop.ItemData item)
    {
        if (item == null || !item.IsWeapon()) return false;
        UnequipItem(m_rightItem);
        m_rightItem = item;
        item.m_equipped = true;
        if (m_visEquipment != null) m_visEquipment.SetRightItem(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (item == null || item != m_rightItem) return;
        item.m_equipped = false;
        m_rightItem = null;
        if (m_visEquipment != null) m_visEquipment.SetRightItem("");
    }

    /// <summary>Starts the held weapon's primary or secondary attack; false when one runs or there is none.</summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || m_rightItem == null) return false;
        Attack a = (secondaryAttack ? m_rightItem.m_shared.m_secondaryAttack : m_rightItem.m_shared.m_attack)?.Clone();
        if (a == null || string.IsNullOrEmpty(a.m_attackAnimation)) return false;
        int chain = secondaryAttack ? 0 : m_chain;
        if (!a.Start(this, m_animator, m_rightItem, chain)) return false;
        // The chain index advances on every primary start and is never reset here. In the game it
        // goes back to the first swing after a short pause between attacks.
        if (!secondaryAttack && a.m_attackChainLevels > 1) m_chain = (m_chain + 1) % a.m_attackChainLevels;
        m_currentAttack = a;
        m_currentAttackIsSecondary = secondaryAttack;
        return true;
    }

    protected override void Update()
    {
        base.Update();
        if (m_currentAttack == null) return;
        m_currentAttack.Update(Time.deltaTime);
        if (m_currentAttack.IsDone()) { m_currentAttack = null; m_currentAttackIsSecondary = false; }
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public string m_playerName = "Tester";
    public float m_walkSpeed = 4f;
    protected Skills m_skills;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake()
    {
        base.Awake();
        m_skills = GetComponent<Skills>();
    }

    public override bool IsPlayer() => true;
    public string GetPlayerName() => m_playerName;
    public override Skills GetSkills() => m_skills;

    /// <summary>Walks forward while the forward key is held, unless a text field or a menu takes the input.</summary>
    protected override void Update()
    {
        base.Update();
        if (this != m_localPlayer || TextInput.IsVisible() || Menu.IsVisible()) return;
        if (ZInput.GetKey(KeyCode.W)) transform.position += transform.forward * (m_walkSpeed * Time.deltaTime);
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    /// <summary>A new item of the prefab, at quality 1 and full durability.</summary>
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        item.m_quality = 1;
        item.m_durability = item.GetMaxDurability();
        // There is no grid, size limit or stacking here, so each call appends a new item. The game
        // places items in a fixed-size grid and stacks them.
        m_inventory.Add(item);
        return item;
    }
}

/// <summary>What a character shows: the held item's attach part instantiated under the right hand.</summary>
public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand;
    private int m_rightItem;
    private GameObject m_rightItemInstance;

    public GameObject GetRightItemInstance() => m_rightItemInstance;

    public bool SetRightItem(string name)
    {
        int hash = string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();
        if (hash == m_rightItem) return false;
        m_rightItem = hash;
        if (m_rightItemInstance != null) UnityEngine.Object.Destroy(m_rightItemInstance);
        m_rightItemInstance = hash != 0 && m_rightHand != null ? AttachItem(name, m_rightHand) : null;
        return true;
    }

    public static GameObject AttachItem(string name, Transform joint)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        Transform attach = prefab != null ? prefab.transform.Find("attach") : null;
        if (attach == null) return null;
        GameObject go = UnityEngine.Object.Instantiate(attach.gameObject, joint, false);
        go.transform.localPosition = attach.localPosition;
        go.transform.localRotation = attach.localRotation;
        return go;
    }
}

/// <summary>A board that shows one item laid on it.</summary>
public class ItemStand : MonoBehaviour
{
    public Transform m_attachOther;
    private GameObject m_visualItem;
    private string m_visualName = "";

    public GameObject GetVisualItem() => m_visualItem;

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        // Any item with a drop prefab is accepted here. The game's stand also checks the item's
        // type against those it supports.
        if (item == null || item.m_dropPrefab == null || m_visualItem != null) return false;
        user.GetInventory().GetAllItems().Remove(item);
        if (item.m_equipped) user.UnequipItem(item);
        m_visualName = item.m_dropPrefab.name;
        m_visualItem = VisEquipment.AttachItem(m_visualName, m_attachOther != null ? m_attachOther : transform);
        return m_visualItem != null;
    }
}

public class ArmorStand : MonoBehaviour { }

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(p => p != null && p.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(p => p != null && p.name.GetStableHashCode() == hash);
    public Recipe GetRecipe(ItemDrop.ItemData item) => m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(s => s != null && s.NameHash() == nameHash);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p != null && p.name == name);
}

/// <summary>The network: whether this peer is the server, and whether its player is an admin.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer = true;
    public bool m_isAdmin = true;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public bool IsServer() => m_isServer;
    public bool LocalPlayerIsAdminOrHost() => m_isServer || m_isAdmin;
}

/// <summary>The game's input: the host presses keys for one frame and turns the wheel.</summary>
public static class ZInput
{
    private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
    private static float s_wheel;

    public static void SimulateKey(KeyCode key) { Down.Add(key); }
    public static void SimulateWheel(float delta) { s_wheel = delta; }
    /// <summary>The end of a frame: presses and the wheel last one frame.</summary>
    public static void EndFrame() { Down.Clear(); s_wheel = 0f; }

    public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    /// <summary>
    /// Reads the same one-frame presses as GetKeyDown, so a key counts as held only in frames the
    /// host simulates it.
    /// </summary>
    public static bool GetKey(KeyCode key) => Down.Contains(key);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => s_wheel;
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    /// <summary>
    /// Always false here, so no text field ever takes the input; the game returns whether its text
    /// input dialog is shown.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => false;
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    /// <summary>
    /// Always false here; in the game it is true while the menu is open.
    /// </summary>
    public static bool IsVisible() => false;
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    /// <summary>
    /// Always false here; the game reports whether the chat field has focus.
    /// </summary>
    public bool HasFocus() => false;
}

public class Console : MonoBehaviour
{
    public static Console instance;
    /// <summary>
    /// Always false here; the game reports whether its console is open.
    /// </summary>
    public static bool IsVisible() => false;
    /// <summary>The game's own lines (damage taken) for the host to print.</summary>
    public static Action<Character, float> Damaged;
}

/// <summary>The camera that follows the player: the wheel zooms it unless input is taken.</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f;
    public float m_minDistance = 1f;
    public float m_maxDistance = 8f;
    private void Awake() { instance = this; }
    private void LateUpdate()
    {
        float wheel = ZInput.GetMouseScrollWheel();
        if (wheel != 0f) m_distance = Mathf.Clamp(m_distance - wheel, m_minDistance, m_maxDistance);
    }
}
