// Plain stand-in for the game's characters and combat, written from this project's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public interface IDestructible
{
    void Damage(HitData hit);
}

public class Character : MonoBehaviour, IDestructible, Hoverable
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy }

    static readonly List<Character> s_characters = new();

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public string m_defeatSetGlobalKey = "";
    // Base health of the prefab; the max health is this times the level factor.
    public float m_health = 10f;
    public HitData.DamageModifiers m_damageModifiers;
    public float m_speed = 10f, m_walkSpeed = 5f, m_runSpeed = 10f, m_swimSpeed = 2f, m_flySlowSpeed = 5f, m_flyFastSpeed = 12f;
    public float m_staggerDamageFactor = 0.5f;
    public Transform m_eye;
    public EffectList m_hitEffects = new();
    public EffectList m_deathEffects = new();

    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public Rigidbody m_body;
    [NonSerialized] public BaseAI m_baseAI;
    [NonSerialized] public HitData m_lastHit;
    [NonSerialized] public float m_backstabTime = -99999f;

    protected SEMan m_seman;
    int m_level = 1;
    float m_maxHealth;
    float m_currentHealth;
    bool m_healthSet, m_dead;
    float m_staggerDamage, m_staggerUntil;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this, m_nview);
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null)
        {
            m_level = zdo.GetInt("level", m_level);
            m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        }
        OnAwake();
        SetupMaxHealth();
    }

    protected virtual void OnAwake() { }

    public void OnDestroy()
    {
        s_characters.Remove(this);
        OnDestroyed();
    }

    protected virtual void OnDestroyed() { }

    // The creature is in the world: its level shows.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() => ShowLevel();

    protected void ShowLevel()
    {
        LevelEffects effects = GetComponentInChildren<LevelEffects>();
        if (effects != null && GetLevel() > 1) effects.SetupLevelVisualization(GetLevel());
    }

    // A creature's frame runs its status effects and its attack; the player's own frame does this for it.
    public void FixedUpdate()
    {
        if (this is Player || IsDead() || (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())) return;
        m_seman.Update(Time.fixedDeltaTime);
        (this as Humanoid)?.UpdateAttack(Time.fixedDeltaTime);
    }

    public static List<Character> GetAllCharacters() => s_characters;

    // The game's dungeons and other interiors sit high above the world.
    public static bool InInterior(Vector3 position) => position.y > 4000f;
    public bool InInterior() => InInterior(transform.position);

    public bool IsPlayer() => this is Player;
    public bool IsBoss() => m_boss;
    public Faction GetFaction() => m_faction;
    public SEMan GetSEMan() => m_seman;
    public BaseAI GetBaseAI() => m_baseAI;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public long GetOwner() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetOwner() : 0L;
    public virtual float GetSkillFactor(Skills.SkillType skill) => 0f;
    public virtual HitData.DamageModifiers GetDamageModifiers() => m_damageModifiers;

    public bool IsTamed()
    {
        ZDO zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        return zdo != null && zdo.GetBool(ZDOVars.s_tamed, false);
    }

    public virtual bool InAttack() => false;

    // No colliders here: a character is a capsule of 0.5 m radius and 2 m height at scale 1.
    public float GetRadius() => 0.5f * transform.lossyScale.x;
    /// <summary>
    /// The game takes a character's radius and centre from its capsule collider. Here they come
    /// from the scale alone, so at scale 1 the centre is 1 m above the feet and the radius is 0.5
    /// m.
    /// </summary>
    public Vector3 GetCenterPoint() => transform.position + Vector3.up * transform.lossyScale.y;
    public Vector3 GetEyePoint() => m_eye != null ? m_eye.position : transform.position + Vector3.up * 1.6f * transform.lossyScale.y;
    public Vector3 GetVelocity() => m_body != null ? m_body.velocity : Vector3.zero;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName() => Localization.instance.Localize(m_name);
    public string GetHoverText() => GetHoverName();

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool queue = true) { }

    // ---- level and health

    public int GetLevel()
    {
        ZDO zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        if (zdo != null) m_level = zdo.GetInt("level", m_level);
        return m_level;
    }

    public void SetLevel(int level)
    {
        if (level < 1) return;
        m_level = level;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("level", level);
        SetupMaxHealth();
        ShowLevel();
    }

    /// <summary>
    /// The game also multiplies base health by a difficulty scale drawn from the player count. Here
    /// the result is only base health times level, so a level 3 creature with m_health 200 gets
    /// 600.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupMaxHealth() => SetMaxHealth(GetBaseMaxHealth());

    // Each level above the first adds the base health once more: a 2-star (level 3) has 3 times.
    protected virtual float GetBaseMaxHealth() => m_health * GetLevel();

    public float GetMaxHealth()
    {
        ZDO zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        return zdo != null ? zdo.GetFloat("max_health", m_maxHealth) : m_maxHealth;
    }

    public void SetMaxHealth(float health)
    {
        m_maxHealth = health;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("max_health", health);
        if (GetHealth() > health) SetHealth(health);
    }

    // Until something sets it, health follows the max health.
    public float GetHealth()
    {
        ZDO zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        float fallback = m_healthSet ? m_currentHealth : GetMaxHealth();
        return zdo != null ? zdo.GetFloat("health", fallback) : fallback;
    }

    public void SetHealth(float health)
    {
        health = Mathf.Clamp(health, 0f, Mathf.Max(GetMaxHealth(), 0f));
        m_currentHealth = health;
        m_healthSet = true;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("health", health);
    }

    public float GetHealthPercentage() => GetHealth() / Mathf.Max(GetMaxHealth(), 0.0001f);
    public bool IsDead() => m_dead;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || IsDead()) return;
        float before = GetHealth();
        SetHealth(Mathf.Min(before + hp, GetMaxHealth()));
        if (showText && DamageText.instance != null && GetHealth() > before)
            DamageText.instance.ShowText(DamageText.TextType.Heal, GetCenterPoint(), GetHealth() - before, IsPlayer());
    }

    // ---- damage

    // The hit goes to the owner of the character, which applies it in RPC_Damage to its own
    // copy, as a hit that crossed the network.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit.Clone());
        else RPC_Damage(0L, hit.Clone());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || IsDead() || (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())) return;
        Character attacker = hit.GetAttacker();
        if (this is Player player && player.IsDodgeInvincible())
        {
            player.RPC_HitWhileDodging(sender);
            return;
        }
        if (hit.m_backstabBonus > 1f && m_baseAI != null && !m_baseAI.IsAlerted() && Time.time - m_backstabTime > 300f)
        {
            m_backstabTime = Time.time;
            hit.ApplyModifier(hit.m_backstabBonus);
        }
        if (this is Humanoid humanoid && humanoid.IsBlocking()) humanoid.BlockAttack(hit, attacker);
        m_seman.OnDamaged(hit, attacker);
        float armor = GetBodyArmor();
        if (armor > 0f) hit.ApplyArmor(armor);
        // Only frost starts a status effect in this stub; the game's damage handling also starts
        // burning and poison effects from those damage types.
        hit.ApplyResistance(GetDamageModifiers(), out HitData.DamageModifier mod);
        // Frost damage chills: the frost status effect starts, or starts over.
        if (hit.m_damage.m_frost > 0f) m_seman.AddStatusEffect(SEMan.s_statusEffectFrost, true);
        m_lastHit = hit;
        ApplyDamage(hit, true, true, mod);
        if (IsDead()) return;
        AddStaggerDamage(hit.GetTotalDamage() * hit.m_staggerMultiplier, hit.m_dir);
        if (m_baseAI != null) m_baseAI.OnDamaged(hit.GetTotalDamage(), attacker);
    }

    public virtual float GetBodyArmor() => 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead()) return;
        float total = hit.GetTotalDamage();
        if (showDamageText && DamageText.instance != null) DamageText.instance.ShowText(mod, hit.m_point, total, IsPlayer());
        if (total <= 0f) return;
        SetHealth(GetHealth() - total);
        if (triggerEffects && m_hitEffects != null) m_hitEffects.Create(hit.m_point, Quaternion.identity, transform);
        if (GetHealth() <= 0f) OnDeath();
    }

    void AddStaggerDamage(float damage, Vector3 dir)
    {
        if (damage <= 0f) return;
        // Stagger damage never drains here. The game lowers it over time, so only hits that come
        // close together stagger there.
        m_staggerDamage += damage;
        if (m_staggerDamage >= GetMaxHealth() * m_staggerDamageFactor)
        {
            m_staggerDamage = 0f;
            Stagger(dir);
        }
    }

    public void Stagger(Vector3 forceDirection) => m_staggerUntil = Time.time + 1f;
    public bool IsStaggering() => Time.time < m_staggerUntil;

    // Death: the ragdoll from the death effects takes the drops, or the drop falls at once; then
    // the character goes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        SetHealth(0f);
        CharacterDrop drop = GetComponent<CharacterDrop>();
        GameObject[] spawned = m_deathEffects != null ? m_deathEffects.Create(transform.position, transform.rotation, transform) : new GameObject[0];
        foreach (GameObject go in spawned)
        {
            Ragdoll ragdoll = go.GetComponent<Ragdoll>();
            // Hue, saturation and value are always 0 here. The game passes the colour shift of the
            // character's level setup, so a starred creature's ragdoll keeps its tint.
            if (ragdoll != null) ragdoll.Setup(GetVelocity(), 0f, 0f, 0f, drop);
        }
        // The game's death also sets the global key named in m_defeatSetGlobalKey when that field
        // is not empty; this stub never reads it.
        if (drop != null) drop.OnDeath();
        // The body goes on the next update: the hit that killed it still finds it whole.
        Invoke(nameof(Remove), 0f);
    }

    public void Remove()
    {
        if (m_nview != null) m_nview.Destroy();
        else Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];
    public ItemDrop m_unarmedWeapon;

    [NonSerialized] public ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem;
    [NonSerialized] public Attack m_currentAttack;
    [NonSerialized] public bool m_currentAttackIsSecondary;
    // Seconds since the block was raised, -1 while not blocking; the parry window is its start.
    [NonSerialized] public float m_blockTimer = -1f;

    protected Inventory m_inventory;
    float m_attackDrawTime = -1f;
    // A weapon that needs reloading fires only once loaded: the weapon loaded, and how long it has been loading.
    ItemDrop.ItemData m_loadedWeapon;
    float m_loadingTime;

    protected override void OnAwake() => m_inventory = new Inventory("Inventory", null, 8, 4);

    // Humanoid has its own Start, so Character's does not run for it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public new void Start()
    {
        ShowLevel();
        GiveDefaultItems();
    }

    void GiveDefaultItems()
    {
        foreach (GameObject prefab in m_defaultItems)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            if (m_inventory.AddItem(item)) EquipItem(item, false);
        }
    }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? (m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow ? m_leftItem : m_unarmedWeapon?.m_itemData);
    public ItemDrop.ItemData GetCurrentBlocker() => m_leftItem ?? m_rightItem;

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && (item == m_rightItem || item == m_leftItem || item == m_chestItem || item == m_legItem ||
        item == m_helmetItem || item == m_shoulderItem || item == m_utilityItem || item == m_trinketItem);

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || IsItemEquiped(item)) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                UnequipItem(m_rightItem, false); m_rightItem = item; break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                UnequipItem(m_rightItem, false); UnequipItem(m_leftItem, false); m_rightItem = item; break;
            case ItemDrop.ItemData.ItemType.Bow:
                UnequipItem(m_rightItem, false); UnequipItem(m_leftItem, false); m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Shield:
                if (m_rightItem != null && IsTwoHanded(m_rightItem)) UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false); m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: UnequipItem(m_trinketItem, false); m_trinketItem = item; break;
            default: return false;
        }
        item.m_equipped = true;
        OnEquipmentChanged();
        return true;
    }

    static bool IsTwoHanded(ItemDrop.ItemData item) => item.m_shared.m_itemType is ItemDrop.ItemData.ItemType.TwoHandedWeapon
        or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft or ItemDrop.ItemData.ItemType.Attach_Atgeir;

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        item.m_equipped = false;
        OnEquipmentChanged();
    }

    protected virtual void OnEquipmentChanged() { }

    // ---- attacks

    // A swing started while the running one can chain continues its chain.
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if ((InAttack() && !m_currentAttack.CanChain()) || IsDead()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        Attack template = secondaryAttack ? weapon?.m_shared.m_secondaryAttack : weapon?.m_shared.m_attack;
        if (template == null || (template.m_requiresReload && m_loadedWeapon != weapon)) return false;
        Attack attack = template.Clone();
        if (!attack.Start(this, weapon, m_currentAttack, 0f, GetAttackDrawPercentage())) return false;
        if (attack.m_requiresReload) m_loadedWeapon = null;
        m_currentAttack = attack;
        m_currentAttackIsSecondary = secondaryAttack;
        return true;
    }

    public override bool InAttack() => m_currentAttack != null && !m_currentAttack.IsDone();

    // The attack runs its course; between attacks a weapon that needs reloading loads in its loading time.
    internal void UpdateAttack(float dt)
    {
        if (m_currentAttack != null)
        {
            m_currentAttack.Update(dt);
            if (m_currentAttack.IsDone()) m_currentAttack = null;
        }
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        bool loading = weapon != null && weapon.m_shared.m_attack.m_requiresReload && m_loadedWeapon != weapon && !InAttack();
        m_loadingTime = loading ? m_loadingTime + dt : 0f;
        if (loading && m_loadingTime >= weapon.GetWeaponLoadingTime()) m_loadedWeapon = weapon;
    }

    /// <summary>
    /// The draw is timed from here. In the game a full draw takes the weapon attack's
    /// m_drawDurationMin, shortened with skill, rather than the fixed second used below.
    /// </summary>
    public void SetAttackDraw(bool drawing) => m_attackDrawTime = drawing ? Time.time : -1f;

    // Share of a full draw: a bow is fully drawn after a second.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackDrawPercentage() => m_attackDrawTime < 0f ? 0f : Mathf.Clamp01(Time.time - m_attackDrawTime);

    // ---- blocking

    public bool IsBlocking() => m_blockTimer >= 0f && GetCurrentBlocker() != null;

    protected void UpdateBlock(float dt)
    {
        if (m_blockTimer >= 0f) m_blockTimer += dt;
    }

    // A raised blocker takes up to its block power off a hit from the front; a parry (the first
    // quarter second of the block) doubles it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool BlockAttack(HitData hit, Character attacker)
    {
        if (Vector3.Dot(hit.m_dir, transform.forward) > 0.5f) return false;
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (blocker == null) return false;
        bool parry = m_blockTimer >= 0f && m_blockTimer < 0.25f;
        float power = blocker.GetBlockPower(GetSkillFactor(Skills.SkillType.Blocking));
        // The parry here always doubles block power. In the game it multiplies by the blocker's
        // m_timedBlockBonus, and blocking also costs stamina.
        if (parry) power *= 2f;
        float total = hit.GetTotalDamage();
        if (total <= 0f) return true;
        float blocked = Mathf.Min(total, power);
        hit.ApplyModifier((total - blocked) / total);
        if (parry && attacker != null) attacker.Stagger(-hit.m_dir);
        return true;
    }
}

public class Player : Humanoid, Interactable
{
    public static Player m_localPlayer;
    static readonly List<Player> s_players = new();

    public static readonly FieldInfo[] s_equipmentModifierSourceFields = new[]
        { "m_movementModifier", "m_jumpStaminaModifier", "m_runStaminaModifier", "m_dodgeStaminaModifier", "m_attackStaminaModifier", "m_blockStaminaModifier" }
        .Select(n => typeof(ItemDrop.ItemData.SharedData).GetField(n)).ToArray();
    public static readonly string[] s_equipmentModifierTooltips = s_equipmentModifierSourceFields
        .Select(f => "$item_" + f.Name.Substring(2).Replace("Modifier", "_modifier").ToLowerInvariant() + ":").ToArray();

    public float m_baseHP = 25f;
    public float m_baseStamina = 75f;
    public float m_maxCarryWeight = 300f;
    public float m_staminaRegen = 6f;
    public float m_eitrRegen = 2f;

    [NonSerialized] public Dictionary<string, string> m_customData = new();
    [NonSerialized] public HashSet<string> m_knownRecipes = new();
    [NonSerialized] public HashSet<string> m_knownMaterial = new();
    [NonSerialized] public HashSet<string> m_uniques = new();
    [NonSerialized] public List<Food> m_foods = new();
    [NonSerialized] public float[] m_equipmentModifierValues = new float[s_equipmentModifierSourceFields.Length];
    [NonSerialized] public bool m_teleporting, m_inBed, m_sleeping, m_debugFly, m_attachedToShip, m_swimming, m_dodgeInvincible;
    [NonSerialized] public Ship m_controlledShip;

    [Serializable]
    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_health, m_stamina, m_eitr, m_time;
    }

    Skills m_skills;
    long m_playerID;
    string m_playerName = "";
    float m_stamina, m_maxStamina, m_eitr, m_maxEitr, m_adrenaline, m_healthRegenTimer, m_lastDodgeHit = -1f;

    protected override void OnAwake()
    {
        base.OnAwake();
        m_faction = Faction.Players;
        s_players.Add(this);
        m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
        UpdateFood();
        m_stamina = m_maxStamina;
        m_eitr = m_maxEitr;
    }

    protected override void OnDestroyed()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public void SetLocalPlayer() => m_localPlayer = this;
    public void SetPlayerID(long playerID, string name) { m_playerID = playerID; m_playerName = name ?? ""; }
    // Unless set, the local player is the one of the game's profile.
    public long GetPlayerID() => m_playerID != 0L || this != m_localPlayer ? m_playerID : Game.instance?.GetPlayerProfile()?.GetPlayerID() ?? 0L;
    public string GetPlayerName() => m_playerName != "" || this != m_localPlayer ? m_playerName : Game.instance?.GetPlayerProfile()?.GetName() ?? "";

    public static List<Player> GetAllPlayers() => s_players;

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        foreach (Player p in s_players)
            if (Vector3.Distance(p.transform.position, point) < range) players.Add(p);
    }

    public static bool IsPlayerInRange(Vector3 point, float range) => s_players.Any(p => Vector3.Distance(p.transform.position, point) < range);

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null;
        float bestDist = maxRange;
        foreach (Player p in s_players)
        {
            float d = Vector3.Distance(p.transform.position, point);
            if (d < bestDist) { bestDist = d; best = p; }
        }
        return best;
    }

    // A frame of the player: food, modifiers, regeneration, status effects.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        float dt = Time.deltaTime;
        UpdateFood();
        UpdateModifiers();
        UpdateBlock(dt);
        m_seman.Update(dt);
        if (IsDead()) return;
        UpdateStats(dt);
        UpdateAttack(dt);
    }

    // A player's max health is its food plus the base.
    protected override float GetBaseMaxHealth()
    {
        GetTotalFoodValue(out float hp, out _, out _);
        return hp + m_baseHP;
    }

    void UpdateFood()
    {
        GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        SetMaxHealth(hp + m_baseHP);
        m_maxStamina = stamina + m_baseStamina;
        m_maxEitr = eitr;
        m_stamina = Mathf.Min(m_stamina, m_maxStamina);
        m_eitr = Mathf.Min(m_eitr, m_maxEitr);
    }

    // Health comes back every 10 seconds, stamina and eitr continuously.
    void UpdateStats(float dt)
    {
        // Stamina comes back on every frame here; in the game, spending stamina first starts a
        // regen delay before it returns.
        float staminaMultiplier = 1f;
        m_seman.ModifyStaminaRegen(ref staminaMultiplier);
        AddStamina(m_staminaRegen * staminaMultiplier * dt);
        float eitrMultiplier = 1f;
        m_seman.ModifyEitrRegen(ref eitrMultiplier);
        if (m_maxEitr > 0f) AddEitr(m_eitrRegen * eitrMultiplier * dt);
        m_healthRegenTimer += dt;
        if (m_healthRegenTimer >= 10f)
        {
            m_healthRegenTimer = 0f;
            float regenMultiplier = 1f;
            m_seman.ModifyHealthRegen(ref regenMultiplier);
            // Each food gives 2% of its health per tick on top of a flat 1, so foods of 50 and 30
            // health heal 2.6 times the multiplier every 10 seconds. The game instead sums each
            // food item's own regen value.
            float regen = 0f;
            foreach (Food f in m_foods) regen += f.m_health * 0.02f;
            Heal((1f + regen) * regenMultiplier, false);
        }
    }

    // The food sums, without the base values.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = 0f; stamina = 0f; eitr = 0f;
        foreach (Food f in m_foods)
        {
            hp += f.m_health;
            stamina += f.m_stamina;
            eitr += f.m_eitr;
        }
    }

    /// <summary>
    /// The limit is fixed here; the game's version lets status effects raise it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxCarryWeight() => m_maxCarryWeight;

    // Sums each equipment modifier field of SharedData over the equipped items.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateModifiers()
    {
        for (int i = 0; i < s_equipmentModifierSourceFields.Length; i++)
        {
            float sum = 0f;
            foreach (ItemDrop.ItemData item in EquippedItems())
                if (item.m_shared != null && s_equipmentModifierSourceFields[i].GetValue(item.m_shared) is float v) sum += v;
            m_equipmentModifierValues[i] = sum;
        }
    }

    IEnumerable<ItemDrop.ItemData> EquippedItems() => new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem }.Where(i => i != null);

    // The equipment's share plus the status effects' speed for the movement modifier.
    public float GetEquipmentModifierPlusSE(int index)
    {
        float v = m_equipmentModifierValues[index];
        if (s_equipmentModifierSourceFields[index].Name == "m_movementModifier")
            foreach (StatusEffect se in m_seman.GetStatusEffects())
                if (se is SE_Stats stats) v += stats.m_speedModifier;
        return v;
    }

    public override float GetBodyArmor()
    {
        float armor = 0f;
        foreach (ItemDrop.ItemData item in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem })
            if (item != null) armor += item.GetArmor(item.m_quality, item.m_worldLevel);
        return armor;
    }

    public Skills GetSkills() => m_skills;
    public override float GetSkillFactor(Skills.SkillType skill) => m_skills != null ? m_skills.GetSkillFactor(skill) : 0f;

    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public bool HaveStamina(float amount = 0f) => m_stamina > amount;
    public void UseStamina(float v) => m_stamina = Mathf.Max(0f, m_stamina - v);
    public void AddStamina(float v) => m_stamina = Mathf.Clamp(m_stamina + v, 0f, m_maxStamina);
    public float GetEitr() => m_eitr;
    public float GetMaxEitr() => m_maxEitr;
    public bool HaveEitr(float amount = 0f) => m_eitr > amount;
    public void UseEitr(float v) => m_eitr = Mathf.Max(0f, m_eitr - v);
    public void AddEitr(float v) => m_eitr = Mathf.Clamp(m_eitr + v, 0f, m_maxEitr);
    public float GetAdrenaline() => m_adrenaline;
    public void AddAdrenaline(float v) => m_adrenaline = Mathf.Max(0f, m_adrenaline + v);

    public bool IsTeleporting() => m_teleporting;
    public bool InBed() => m_inBed;
    public bool IsSleeping() => m_sleeping;
    public bool InDebugFlyMode() => m_debugFly;
    public bool IsAttachedToShip() => m_attachedToShip;
    public Ship GetControlledShip() => m_controlledShip;
    public bool IsSwimming() => m_swimming;
    public bool IsDodgeInvincible() => m_dodgeInvincible;

    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public bool IsMaterialKnown(string name) => m_knownMaterial.Contains(name);
    public bool HaveUniqueKey(string name) => m_uniques.Contains(name);

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool queue = true)
    {
        if (this != m_localPlayer) return;
        Debug.Log(Localization.instance.Localize(msg));
        MessageHud.instance?.ShowMessage(type, msg, amount, icon);
    }

    // Nothing to do on another player.
    public bool Interact(Humanoid user, bool hold, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public void ShowPickupMessage(ItemDrop.ItemData item, int amount) => Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, amount);

    // A hit that lands while dodging does no damage.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_HitWhileDodging(long sender) => m_lastDodgeHit = Time.time;

    // The player's death: food and status effects are lost, then the character goes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDeath()
    {
        // The game's player death also leaves a tombstone holding the inventory and lowers the
        // skills. This stub only clears food and status effects before the character's death runs.
        if (IsDead()) return;
        m_foods.Clear();
        m_seman.RemoveAllStatusEffects();
        base.OnDeath();
    }
}

public class Ship : MonoBehaviour { }

public class VisEquipment : MonoBehaviour
{
    public Transform m_helmet;
}

public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }
    public enum HitType { Undefined, PlayerHit, EnemyHit, AreaEffect, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public DamageTypes Clone() => this;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier;
            m_chop *= multiplier; m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier;
            m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier; m_blunt += other.m_blunt * multiplier; m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier; m_chop += other.m_chop * multiplier; m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier; m_frost += other.m_frost * multiplier; m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier; m_spirit += other.m_spirit * multiplier;
        }
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public static float Factor(DamageModifier mod) => mod switch
        {
            DamageModifier.Resistant => 0.5f,
            DamageModifier.VeryResistant => 0.25f,
            DamageModifier.SlightlyResistant => 0.75f,
            DamageModifier.Weak => 1.5f,
            DamageModifier.VeryWeak => 2f,
            DamageModifier.SlightlyWeak => 1.25f,
            DamageModifier.Immune or DamageModifier.Ignore => 0f,
            _ => 1f,
        };
    }

    public DamageTypes m_damage;
    public bool m_dodgeable = true, m_blockable = true, m_ranged;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public ZDOID m_attacker = ZDOID.None;
    public Skills.SkillType m_skill;
    public float m_skillLevel;
    public HitType m_hitType;

    public HitData Clone() => (HitData)MemberwiseClone();
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);

    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;

    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || ZNetScene.instance == null) return null;
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }

    // Armor takes off damage in proportion: an armor equal to the hit halves it.
    public void ApplyArmor(float armor)
    {
        // Here the whole hit is scaled by total/(total+armor): 100 damage on 100 armor leaves 50,
        // and on 20 armor about 83. The game works per damage type: when armor is below half the
        // damage it is subtracted (100 on 20 leaves 80), otherwise damage²/(4·armor) remains (100
        // on 100 leaves 25).
        float total = GetTotalDamage();
        if (total <= 0f || armor <= 0f) return;
        ApplyModifier(total / (total + armor));
    }

    // Each type is scaled by its modifier; the one reported is that of the largest type.
    public void ApplyResistance(DamageModifiers mods, out DamageModifier significantModifier)
    {
        significantModifier = DamageModifier.Normal;
        float largest = 0f;
        void One(ref float value, DamageModifier mod, ref DamageModifier significant)
        {
            if (value > largest) { largest = value; significant = mod; }
            value *= DamageModifiers.Factor(mod);
        }
        One(ref m_damage.m_blunt, mods.m_blunt, ref significantModifier);
        One(ref m_damage.m_slash, mods.m_slash, ref significantModifier);
        One(ref m_damage.m_pierce, mods.m_pierce, ref significantModifier);
        One(ref m_damage.m_chop, mods.m_chop, ref significantModifier);
        One(ref m_damage.m_pickaxe, mods.m_pickaxe, ref significantModifier);
        One(ref m_damage.m_fire, mods.m_fire, ref significantModifier);
        One(ref m_damage.m_frost, mods.m_frost, ref significantModifier);
        One(ref m_damage.m_lightning, mods.m_lightning, ref significantModifier);
        One(ref m_damage.m_poison, mods.m_poison, ref significantModifier);
        One(ref m_damage.m_spirit, mods.m_spirit, ref significantModifier);
    }
}

public class SEMan
{
    public static readonly int s_statusEffectFrost = "Frost".GetStableHashCode();

    public Character m_character;
    public ZNetView m_nview;
    readonly List<StatusEffect> m_statusEffects = new();
    StatusEffect m_adding;

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(se => se.NameHash() == nameHash);

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short worldLevel = -1)
    {
        if (statusEffect == null) return null;
        m_adding = statusEffect;
        try { return Internal_AddStatusEffect(statusEffect.NameHash(), resetTime, itemLevel, skillLevel); }
        finally { m_adding = null; }
    }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f) =>
        Internal_AddStatusEffect(nameHash, resetTime, itemLevel, skillLevel);

    // A present effect has its time reset when asked; a new one is a copy of its template (the
    // one being added, or ObjectDB's) set up on the character.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect Internal_AddStatusEffect(int nameHash, bool resetTime, int itemLevel, float skillLevel)
    {
        StatusEffect existing = GetStatusEffect(nameHash);
        if (existing != null)
        {
            if (resetTime) existing.ResetTime();
            return existing;
        }
        StatusEffect template = m_adding != null && m_adding.NameHash() == nameHash ? m_adding
            : ObjectDB.instance?.m_StatusEffects.Find(se => se != null && se.NameHash() == nameHash);
        if (template == null) return null;
        StatusEffect se = template.Clone();
        se.SetLevel(itemLevel, skillLevel);
        se.Setup(m_character);
        m_statusEffects.Add(se);
        return se;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => RemoveStatusEffect(GetStatusEffect(nameHash), quiet);

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false)
    {
        if (se == null || !m_statusEffects.Remove(se)) return false;
        se.Stop();
        return true;
    }

    public void RemoveAllStatusEffects(bool quiet = false)
    {
        foreach (StatusEffect se in m_statusEffects.ToList()) RemoveStatusEffect(se, quiet);
    }

    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToList())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) RemoveStatusEffect(se);
        }
    }

    public void OnDamaged(HitData hit, Character attacker)
    {
        foreach (StatusEffect se in m_statusEffects.ToList()) se.OnDamaged(hit, attacker);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyHealthRegen(ref float regenMultiplier)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyHealthRegen(ref regenMultiplier);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyStaminaRegen(ref float staminaMultiplier)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyStaminaRegen(ref staminaMultiplier);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyEitrRegen(ref float eitrMultiplier)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyEitrRegen(ref eitrMultiplier);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifySkillLevel(skill, ref level);
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public int m_nameHash;
    public EffectList m_startEffects = new();

    [NonSerialized] public float m_time;
    [NonSerialized] public Character m_character;
    protected int m_itemLevel;
    protected float m_skillLevel;

    public int NameHash()
    {
        if (m_nameHash == 0) m_nameHash = name.GetStableHashCode();
        return m_nameHash;
    }

    // A copy that keeps the name (Unity's copy would add "(Clone)").
    public StatusEffect Clone()
    {
        StatusEffect copy = Instantiate(this);
        copy.name = name;
        return copy;
    }

    public void SetLevel(int itemLevel, float skillLevel) { m_itemLevel = itemLevel; m_skillLevel = skillLevel; }

    public virtual void Setup(Character character)
    {
        m_character = character;
        if (m_startEffects != null && character != null) m_startEffects.Create(character.GetCenterPoint(), character.transform.rotation, character.transform);
    }

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public void ResetTime() => m_time = 0f;
    public virtual void Stop() { }
    public virtual void OnDamaged(HitData hit, Character attacker) { }
    public virtual void ModifyHealthRegen(ref float regenMultiplier) { }
    public virtual void ModifyStaminaRegen(ref float staminaMultiplier) { }
    public virtual void ModifyEitrRegen(ref float eitrMultiplier) { }
    public virtual void ModifySkillLevel(Skills.SkillType skill, ref float level) { }
}

public class SE_Stats : StatusEffect
{
    public float m_tickInterval;
    // Per tick: below zero a hit on the character, above zero a heal.
    public float m_healthPerTick;
    public float m_speedModifier;
    public float m_healthRegenMultiplier = 1f, m_staminaRegenMultiplier = 1f, m_eitrRegenMultiplier = 1f;
    public Skills.SkillType m_skillLevel = Skills.SkillType.None;
    public float m_skillLevelModifier;

    float m_tickTimer;

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_tickInterval <= 0f || m_character == null) return;
        m_tickTimer += dt;
        while (m_tickTimer >= m_tickInterval && !m_character.IsDead())
        {
            m_tickTimer -= m_tickInterval;
            if (m_healthPerTick > 0f) m_character.Heal(m_healthPerTick, true);
            else if (m_healthPerTick < 0f)
            {
                HitData hit = new HitData { m_point = m_character.GetCenterPoint(), m_hitType = HitData.HitType.Undefined };
                hit.m_damage.m_damage = -m_healthPerTick;
                m_character.Damage(hit);
            }
        }
    }

    public override void ModifyHealthRegen(ref float regenMultiplier) => regenMultiplier *= m_healthRegenMultiplier;
    public override void ModifyStaminaRegen(ref float staminaMultiplier) => staminaMultiplier *= m_staminaRegenMultiplier;
    public override void ModifyEitrRegen(ref float eitrMultiplier) => eitrMultiplier *= m_eitrRegenMultiplier;

    public override void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        if (m_skillLevel == Skills.SkillType.All || m_skillLevel == skill) level += m_skillLevelModifier;
    }
}

// Absorbs damage until its pool is spent.
public class SE_Shield : StatusEffect
{
    public float m_absorbDamage = 10f;
    public float m_absorbDamageWorldLevel;
    public float m_absorbDamagePerSkillLevel;

    float m_absorbed;

    public float GetPool() => m_absorbDamage + m_absorbDamagePerSkillLevel * m_skillLevel;

    public override void OnDamaged(HitData hit, Character attacker)
    {
        float total = hit.GetTotalDamage();
        if (total <= 0f) return;
        float take = Mathf.Min(total, GetPool() - m_absorbed);
        m_absorbed += take;
        hit.ApplyModifier((total - take) / total);
    }

    public override bool IsDone() => base.IsDone() || m_absorbed >= GetPool();
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14, Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Ride = 110, All = 999 }

    public class Skill
    {
        public SkillType m_type;
        public float m_level;
    }

    [NonSerialized] public Dictionary<SkillType, Skill> m_skillData = new();
    Player m_player;

    public void Awake() => m_player = GetComponent<Player>();

    public Skill GetSkill(SkillType type)
    {
        if (!m_skillData.TryGetValue(type, out Skill skill)) m_skillData[type] = skill = new Skill { m_type = type };
        return skill;
    }

    // The raw level plus what status effects add.
    public float GetSkillLevel(SkillType type)
    {
        float level = GetSkill(type).m_level;
        if (m_player != null && m_player.GetSEMan() != null) m_player.GetSEMan().ModifySkillLevel(type, ref level);
        return level;
    }

    public float GetSkillFactor(SkillType type) => Mathf.Clamp01(GetSkillLevel(type) / 100f);
}

[Serializable]
public class Attack
{
    public GameObject m_attackProjectile;
    public int m_projectiles = 1;
    public float m_projectileVel = 10f, m_projectileVelMin = 2f;
    // Spread in degrees at full skill and at no skill.
    public float m_projectileAccuracy = 10f, m_projectileAccuracyMin = 20f;
    public float m_attackStamina = 20f, m_attackEitr;
    public float m_attackHitNoise = 30f;
    public float m_attackDuration = 0.5f;
    public bool m_requiresReload;
    public float m_reloadTime = 1f;
    public EffectList m_startEffect = new(), m_triggerEffect = new(), m_hitEffect = new();

    [NonSerialized] public Humanoid m_character;
    [NonSerialized] public ItemDrop.ItemData m_weapon;
    [NonSerialized] public int m_currentAttackCainLevel;
    [NonSerialized] public float m_attackDrawPercentage;
    float m_time;
    ItemDrop.ItemData m_ammoItem;

    public Attack Clone() => (Attack)MemberwiseClone();

    // Starts the swing: takes a bow's or crossbow's ammo (its projectile and added damage), pays
    // stamina and eitr, plays the start effect and, for a ranged attack, fires its projectiles.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Start(Humanoid character, ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack, float attackDrawPercentage)
    {
        m_character = character;
        m_weapon = weapon;
        m_attackDrawPercentage = attackDrawPercentage;
        m_time = 0f;
        if (weapon != null && weapon.m_shared.m_ammoType != "")
        {
            m_ammoItem = character.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && i.m_shared.m_ammoType == weapon.m_shared.m_ammoType);
            if (m_ammoItem == null) return false;
        }
        if (character is Player player)
        {
            if (m_attackStamina > 0f && !player.HaveStamina(m_attackStamina)) return false;
            if (m_attackEitr > 0f && !player.HaveEitr(m_attackEitr)) return false;
            player.UseStamina(m_attackStamina);
            player.UseEitr(m_attackEitr);
        }
        if (m_ammoItem != null)
        {
            character.GetInventory().RemoveItem(m_ammoItem, 1);
            m_attackProjectile = m_ammoItem.m_shared.m_attack.m_attackProjectile;
        }
        m_currentAttackCainLevel = previousAttack != null && !previousAttack.IsDone() ? previousAttack.m_currentAttackCainLevel + 1 : 0;
        m_startEffect?.Create(character.transform.position, character.transform.rotation, character.transform);
        if (m_attackProjectile != null)
        {
            m_triggerEffect?.Create(character.transform.position, character.transform.rotation, character.transform);
            FireProjectileBurst();
        }
        return true;
    }

    public void Update(float dt) => m_time += dt;
    public bool IsDone() => m_time >= m_attackDuration;
    // A melee swing can be chained from its second half on.
    internal bool CanChain() => m_attackProjectile == null && m_time >= m_attackDuration * 0.5f;

    // Spawns m_projectiles copies of the projectile, spread by the accuracy, each set up with
    // the weapon's hit.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FireProjectileBurst()
    {
        if (m_attackProjectile == null || m_character == null) return;
        float skill = m_weapon != null ? m_character.GetSkillFactor(m_weapon.m_shared.m_skillType) : 0f;
        float spread = Mathf.Lerp(m_projectileAccuracyMin, m_projectileAccuracy, skill);
        float speed = Mathf.Lerp(m_projectileVelMin, m_projectileVel, m_attackDrawPercentage > 0f ? m_attackDrawPercentage : 1f);
        Vector3 origin = m_character.GetEyePoint() + m_character.transform.forward * 0.5f;
        for (int i = 0; i < m_projectiles; i++)
        {
            Quaternion aim = m_character.transform.rotation * Quaternion.Euler(Random.Range(-spread, spread) * 0.5f, Random.Range(-spread, spread), 0f);
            Vector3 dir = aim * Vector3.forward;
            GameObject go = Object.Instantiate(m_attackProjectile, origin, Quaternion.LookRotation(dir));
            HitData hit = new HitData
            {
                m_damage = m_weapon != null ? m_weapon.GetDamage() : default,
                m_skill = m_weapon != null ? m_weapon.m_shared.m_skillType : Skills.SkillType.None,
                m_backstabBonus = m_weapon != null ? m_weapon.m_shared.m_backstabBonus : 1f,
                m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit,
                m_ranged = true,
            };
            if (m_ammoItem != null) hit.m_damage.Add(m_ammoItem.GetDamage());
            hit.SetAttacker(m_character);
            IProjectile projectile = go.GetComponent<IProjectile>();
            projectile?.Setup(m_character, dir * speed, m_attackHitNoise, hit, m_weapon, m_ammoItem);
        }
        // A weapon its projectile carries (a thrown spear) leaves the hand and the inventory.
        if (m_weapon != null && m_attackProjectile.GetComponent<Projectile>() is { m_respawnItemOnHit: true } && m_character.GetInventory().ContainsItem(m_weapon))
        {
            m_character.UnequipItem(m_weapon, false);
            m_character.GetInventory().RemoveItem(m_weapon);
        }
    }
}

public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
}

public class Projectile : MonoBehaviour, IProjectile
{
    public HitData.DamageTypes m_damage;
    public float m_aoe;
    public float m_gravity;
    public float m_ttl = 4f;
    public float m_rayRadius = 0.1f;
    public float m_attackForce;
    public float m_backstabBonus = 1f;
    public bool m_onlyStopOnTerrain;
    public bool m_respawnItemOnHit;
    public EffectList m_hitEffects = new();
    public GameObject m_spawnOnHit;
    public List<GameObject> m_randomSpawnOnHit = new();

    [NonSerialized] public Character m_owner;
    [NonSerialized] public Vector3 m_vel = Vector3.zero;
    [NonSerialized] public ItemDrop.ItemData m_spawnItem;
    [NonSerialized] public bool m_didHit, m_didBounce;
    [NonSerialized] public Skills.SkillType m_skill;
    // The hit type it was set up with; without one its hits are its owner's.
    [NonSerialized] public HitData.HitType? m_hitType;
    float m_hitNoise;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_hitNoise = hitNoise;
        if (hitData != null)
        {
            m_damage = hitData.m_damage;
            m_skill = hitData.m_skill;
            m_backstabBonus = hitData.m_backstabBonus;
            m_attackForce = hitData.m_pushForce;
            m_hitType = hitData.m_hitType;
        }
        if (item != null && m_respawnItemOnHit) m_spawnItem = item;
        if (velocity.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(velocity);
    }

    // Flies under gravity; the first character near its path, or the ground, is hit.
    public void Update()
    {
        if (m_didHit) return;
        float dt = Time.deltaTime;
        m_ttl -= dt;
        if (m_ttl <= 0f)
        {
            Remove();
            return;
        }
        Vector3 from = transform.position;
        m_vel += Vector3.down * m_gravity * dt;
        Vector3 to = from + m_vel * dt;
        foreach (Character c in Character.GetAllCharacters().ToList())
        {
            if (c == null || c == m_owner || c.IsDead()) continue;
            Vector3 point = ClosestOnSegment(from, to, c.GetCenterPoint());
            if (Vector3.Distance(point, c.GetCenterPoint()) > c.GetRadius() + m_rayRadius + 0.5f) continue;
            transform.position = point;
            OnHit(c.GetComponentInChildren<Collider>(), point, false, -m_vel.normalized);
            if (m_didHit || this == null) return;
        }
        // The ground is the plane y=0 here and characters are capsules sized by their scale. The
        // game's projectile casts against colliders and terrain and also reports water hits.
        if (to.y <= 0f && from.y > 0f)
        {
            to.y = 0f;
            transform.position = to;
            OnHit(null, to, false, Vector3.up);
            return;
        }
        transform.position = to;
        if (m_vel.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(m_vel);
    }

    static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
    {
        Vector3 ab = b - a;
        float len = ab.sqrMagnitude;
        if (len < 1e-8f) return a;
        return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
    }

    // Damages what was hit (and around it for an area), plays the hit effect, and stops unless
    // it passes through characters.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        if (m_didHit) return;
        IDestructible target = collider != null ? collider.GetComponentInParent<IDestructible>() : null;
        Character character = target as Character;
        if (character == m_owner && m_owner != null) return;
        if (target != null && (character == null || !character.IsDead())) target.Damage(MakeHit(hitPoint));
        // Area damage here reaches only characters that are enemies of the owner; the game's area
        // hit takes every destructible in the sphere, building pieces included.
        if (m_aoe > 0f)
            foreach (Character c in Character.GetAllCharacters().ToList())
                if (c != null && c != character && c != m_owner && !c.IsDead() && Vector3.Distance(c.GetCenterPoint(), hitPoint) <= m_aoe
                    && (m_owner == null || BaseAI.IsEnemy(m_owner, c)))
                    c.Damage(MakeHit(c.GetCenterPoint()));
        m_hitEffects?.Create(hitPoint, Quaternion.identity);
        if (character != null && m_onlyStopOnTerrain) return;
        m_didHit = true;
        SpawnOnHit(collider != null ? collider.gameObject : null, collider);
        m_vel = Vector3.zero;
        Remove();
    }

    HitData MakeHit(Vector3 point)
    {
        HitData hit = new HitData
        {
            m_damage = m_damage,
            m_point = point,
            m_dir = m_vel.normalized,
            m_pushForce = m_attackForce,
            m_backstabBonus = m_backstabBonus,
            m_skill = m_skill,
            m_ranged = true,
            m_hitType = m_hitType ?? (m_owner != null && m_owner.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit),
        };
        hit.SetAttacker(m_owner);
        return hit;
    }

    // What the projectile leaves behind: its spawn prefabs and a thrown weapon.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnOnHit(GameObject go, Collider collider)
    {
        Vector3 at = transform.position;
        if (m_spawnOnHit != null) Instantiate(m_spawnOnHit, at, transform.rotation);
        if (m_randomSpawnOnHit != null && m_randomSpawnOnHit.Count > 0)
        {
            GameObject pick = m_randomSpawnOnHit[Random.Range(0, m_randomSpawnOnHit.Count)];
            if (pick != null) Instantiate(pick, at, transform.rotation);
        }
        if (m_spawnItem != null && m_spawnItem.m_dropPrefab != null)
        {
            GameObject drop = Instantiate(m_spawnItem.m_dropPrefab, at + Vector3.up * 0.2f, Quaternion.identity);
            ItemDrop itemDrop = drop.GetComponent<ItemDrop>();
            if (itemDrop != null) itemDrop.m_itemData = m_spawnItem;
            m_spawnItem = null;
        }
    }

    void Remove()
    {
        ZNetView nview = GetComponent<ZNetView>();
        if (nview != null) nview.Destroy();
        else Destroy(gameObject);
    }
}

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 50f;
    public float m_viewAngle = 90f;
    public float m_hearRange = 9999f;
    public EffectList m_alertedEffects = new();
    public EffectList m_idleSound = new();

    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public Character m_character;
    bool m_alerted, m_huntPlayer;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
    }

    public bool IsAlerted() => m_alerted;

    public void SetAlerted(bool alert)
    {
        if (m_alerted == alert) return;
        m_alerted = alert;
        if (alert && m_alertedEffects != null) m_alertedEffects.Create(transform.position, transform.rotation);
    }

    public void SetHuntPlayer(bool hunt) => m_huntPlayer = hunt;
    public bool HuntPlayer() => m_huntPlayer;

    public virtual void OnDamaged(float damage, Character attacker) => SetAlerted(true);

    // Players, player-made creatures and tames stand on one side, the wild on the other;
    // Dverger fight no one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        bool aPlayers = OnPlayersSide(a), bPlayers = OnPlayersSide(b);
        if (aPlayers == bPlayers) return false;
        Character wild = aPlayers ? b : a;
        return wild.GetFaction() != Character.Faction.Dverger;
    }

    static bool OnPlayersSide(Character c) => c.GetFaction() is Character.Faction.Players or Character.Faction.PlayerSpawned || c.IsTamed();

    // The nearest living enemy in view range.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Character FindEnemy()
    {
        if (m_character == null) return null;
        Character best = null;
        // Distance alone decides here. The game's search also needs the creature to see or hear
        // the candidate, so walls and sneaking matter there.
        float bestDist = m_viewRange;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c.IsDead() || !IsEnemy(m_character, c)) continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d < bestDist) { bestDist = d; best = c; }
        }
        return best;
    }
}

public class MonsterAI : BaseAI
{
    public float m_alertRange = 9999f;
    public bool m_enableHuntPlayer;
    public bool m_attackPlayerObjects = true;
    public float m_minAttackInterval;

    [NonSerialized] public Character m_targetCreature;
    [NonSerialized] public StaticTarget m_targetStatic;
    [NonSerialized] public GameObject m_follow;

    public void SetFollowTarget(GameObject go) => m_follow = go;

    public void Update()
    {
        if (m_character == null || m_character.IsDead()) return;
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        UpdateTarget(m_character as Humanoid, Time.deltaTime, out _, out _);
    }

    public override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        if (attacker != null) SetTarget(attacker);
    }

    // Being hit turns it on its attacker when it has no target yet.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTarget(Character attacker)
    {
        if (attacker == null || attacker.IsDead() || m_targetCreature != null) return;
        if (!IsEnemy(m_character, attacker)) return;
        m_targetCreature = attacker;
        m_targetStatic = null;
    }

    // Drops a dead or lost target, picks the nearest enemy when alerted or hunting, and reports
    // whether the target is heard and seen.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        canHearTarget = false;
        canSeeTarget = false;
        if (m_targetCreature != null && (m_targetCreature.IsDead() || Vector3.Distance(m_targetCreature.transform.position, transform.position) > m_alertRange + m_viewRange))
            m_targetCreature = null;
        if (m_targetCreature == null && (IsAlerted() || HuntPlayer() || m_enableHuntPlayer))
        {
            m_targetCreature = FindEnemy();
            if (m_targetCreature != null) m_targetStatic = null;
        }
        if (m_targetCreature != null)
        {
            float d = Vector3.Distance(m_targetCreature.transform.position, transform.position);
            canSeeTarget = d <= m_viewRange;
            canHearTarget = d <= m_hearRange;
            if (canSeeTarget || canHearTarget) SetAlerted(true);
        }
        return m_targetCreature != null || m_targetStatic != null;
    }
}

public class AnimalAI : BaseAI { }

// Something the AI can attack that is not a creature (a building piece, a shrine).
public class StaticTarget : MonoBehaviour { }

public class Tameable : MonoBehaviour
{
    public EffectList m_tamedEffect = new();

    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public Character m_character;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
    }

    public void Tame()
    {
        if (m_nview == null || !m_nview.IsValid() || m_character == null || m_character.IsTamed()) return;
        m_nview.GetZDO().Set(ZDOVars.s_tamed, true);
        m_tamedEffect?.Create(transform.position, transform.rotation);
    }
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1, m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true;
    }

    public Vector3 m_spawnOffset = Vector3.zero;
    public List<Drop> m_drops = new();

    [NonSerialized] public bool m_dropsEnabled = true;
    [NonSerialized] public Character m_character;

    public void Awake() => m_character = GetComponent<Character>();

    public void SetDropsEnabled(bool enabled) => m_dropsEnabled = enabled;

    // The game's part of a death: the rolled drops fall at the character.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        if (!m_dropsEnabled) return;
        DropItems(GenerateDropList(), m_character.GetCenterPoint() + transform.TransformVector(m_spawnOffset), 0.5f);
    }

    // Each drop rolls its chance, then an amount in its range, times the level when it scales.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        List<KeyValuePair<GameObject, int>> list = new();
        // Level-scaled drops are multiplied by the level here, so level 3 gives 3 times. The game
        // doubles per level instead, 2^(level-1), so level 3 gives 4 times.
        int level = m_character != null ? Mathf.Max(1, m_character.GetLevel()) : 1;
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null || Random.value > drop.m_chance) continue;
            int amount = Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            if (drop.m_levelMultiplier) amount *= level;
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return list;
    }

    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (KeyValuePair<GameObject, int> drop in drops)
            for (int i = 0; i < drop.Value; i++)
            {
                Vector2 offset = Random.insideUnitCircle * dropArea;
                Instantiate(drop.Key, centerPos + new Vector3(offset.x, 0f, offset.y), Quaternion.identity);
            }
    }
}

public class Ragdoll : MonoBehaviour
{
    public bool m_dropItems = true;
    public float m_ttl = 8f;

    [NonSerialized] public ZNetView m_nview;
    List<KeyValuePair<GameObject, int>> m_drops;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    // The ragdoll takes the drops of the character and lets them fall when it goes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Vector3 velocity, float hue, float saturation, float value, CharacterDrop characterDrop)
    {
        if (m_dropItems && characterDrop != null)
        {
            // The list stays in this object's memory here. The game writes it into the ragdoll's
            // ZDO, so whichever client owns the ragdoll when it goes spawns the loot.
            m_drops = characterDrop.GenerateDropList();
            characterDrop.SetDropsEnabled(false);
        }
        Invoke(nameof(DestroyNow), m_ttl);
    }

    public void DestroyNow()
    {
        SpawnLoot(transform.position);
        if (m_nview != null) m_nview.Destroy();
        else Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnLoot(Vector3 center)
    {
        if (m_drops == null) return;
        CharacterDrop.DropItems(m_drops, center + Vector3.up * 0.75f, 0.5f);
        m_drops = null;
    }
}

public class LevelEffects : MonoBehaviour
{
    [Serializable]
    public class LevelSetup
    {
        public float m_scale = 1f;
        public float m_hue, m_saturation, m_value;
        public GameObject m_enableObject;
    }

    public List<LevelSetup> m_levelSetups = new();

    // Setups cover levels 2 and up; the level's setup scales the body and shows its object.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLevelVisualization(int level)
    {
        if (level <= 1 || m_levelSetups.Count < level - 1) return;
        LevelSetup setup = m_levelSetups[level - 2];
        // Only the scale and the object are set here; the game also shifts the body's material
        // colour by the setup's hue, saturation and value.
        transform.localScale = Vector3.one * setup.m_scale;
        if (setup.m_enableObject != null) setup.m_enableObject.SetActive(true);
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
        public bool m_scale;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public bool HasEffects() => m_effectPrefabs != null && m_effectPrefabs.Any(e => e != null && e.m_enabled && e.m_prefab != null);

    // Instantiates each enabled prefab (of the variant, when one is asked) at the point.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID spawnerID = default)
    {
        List<GameObject> created = new();
        if (m_effectPrefabs == null) return created.ToArray();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || effect.m_prefab == null) continue;
            if (variant >= 0 && effect.m_variant >= 0 && effect.m_variant != variant) continue;
            GameObject go = Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (effect.m_scale) go.transform.localScale = effect.m_prefab.transform.localScale * scale;
            if (effect.m_attach && baseParent != null) go.transform.SetParent(baseParent, true);
            created.Add(go);
        }
        return created.ToArray();
    }
}

public class SpawnAbility : MonoBehaviour, IProjectile
{
    public GameObject[] m_spawnPrefab = new GameObject[0];
    public int m_minToSpawn = 1, m_maxToSpawn = 1;
    // At most this many per cast (0: no cap); the weapon's quality can set it instead.
    public int m_maxSpawned;
    public bool m_setMaxInstancesFromWeaponLevel;
    public float m_spawnRadius = 3f;

    [NonSerialized] public Character m_owner;
    [NonSerialized] public ItemDrop.ItemData m_weapon;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_weapon = item;
    }

    // The spawns come on the ability's first frame, after its setup; then it goes.
    public void Start()
    {
        int count = Random.Range(m_minToSpawn, m_maxToSpawn + 1);
        int max = m_setMaxInstancesFromWeaponLevel && m_weapon != null ? m_weapon.m_quality : m_maxSpawned;
        if (max > 0) count = Mathf.Min(count, max);
        for (int i = 0; i < count && m_spawnPrefab.Length > 0; i++)
        {
            GameObject prefab = m_spawnPrefab[Random.Range(0, m_spawnPrefab.Length)];
            if (prefab == null) continue;
            Vector2 offset = Random.insideUnitCircle * m_spawnRadius;
            Instantiate(prefab, transform.position + new Vector3(offset.x, 0f, offset.y), Quaternion.identity);
        }
        Destroy(gameObject);
    }
}

public class CharacterAnimEvent : MonoBehaviour
{
    [NonSerialized] public Character m_character;
    [NonSerialized] public Animator m_animator;
    // While above zero the animation holds (a hit pause); otherwise each step it runs at its base speed.
    [NonSerialized] public float m_pauseTimer;

    public void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_animator = GetComponent<Animator>();
    }

    public void Update() => CustomFixedUpdate(Time.deltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_pauseTimer > 0f) m_pauseTimer -= fixedDeltaTime;
        if (m_animator != null) m_animator.speed = m_pauseTimer > 0f ? 0.001f : 1f;
    }
}

public class DamageText : MonoBehaviour
{
    public enum TextType { Normal, Resistant, Weak, Immune, Heal, TooHard, Blocked, Bonus }

    public class WorldTextInstance
    {
        public Vector3 m_worldPos;
        public GameObject m_gui;
        public float m_timer;
        public TMP_Text m_textField;
        public TextType m_type;
    }

    public static DamageText instance;
    public GameObject m_worldTextBase;
    public float m_textDuration = 1.5f;
    public float m_maxTextDistance = 30f;

    [NonSerialized] public List<WorldTextInstance> m_worldTexts = new();

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowText(HitData.DamageModifier type, Vector3 pos, float dmg, bool player = false)
    {
        TextType textType = type switch
        {
            HitData.DamageModifier.Resistant or HitData.DamageModifier.VeryResistant or HitData.DamageModifier.SlightlyResistant => TextType.Resistant,
            HitData.DamageModifier.Weak or HitData.DamageModifier.VeryWeak or HitData.DamageModifier.SlightlyWeak => TextType.Weak,
            HitData.DamageModifier.Immune or HitData.DamageModifier.Ignore => TextType.Immune,
            _ => TextType.Normal,
        };
        ShowText(textType, pos, dmg, player);
    }

    public void ShowText(TextType type, Vector3 pos, float dmg, bool player = false)
    {
        Player local = Player.m_localPlayer;
        float distance = local != null ? Vector3.Distance(local.transform.position, pos) : 0f;
        string text = type == TextType.Immune ? "$msg_immune" : Mathf.CeilToInt(dmg).ToString();
        AddInworldText(type, pos, distance, text, player && local != null);
    }

    // A number at a point in the world, shown for a moment when near enough.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddInworldText(TextType type, Vector3 pos, float distance, string text, bool mySelf)
    {
        if (distance > m_maxTextDistance) return;
        GameObject gui = m_worldTextBase != null ? Instantiate(m_worldTextBase, transform) : new GameObject("worldtext", typeof(TextMeshProUGUI));
        WorldTextInstance wt = new() { m_worldPos = pos, m_gui = gui, m_type = type, m_textField = gui.GetComponentInChildren<TMP_Text>() };
        if (wt.m_textField != null) wt.m_textField.text = text;
        m_worldTexts.Add(wt);
    }

    public void LateUpdate()
    {
        for (int i = m_worldTexts.Count - 1; i >= 0; i--)
        {
            WorldTextInstance wt = m_worldTexts[i];
            // Texts here only age and vanish after m_textDuration. The game's update also places
            // each one on screen from its world point, lifts it and fades it out.
            wt.m_timer += Time.deltaTime;
            if (wt.m_timer < m_textDuration) continue;
            if (wt.m_gui != null) Destroy(wt.m_gui);
            m_worldTexts.RemoveAt(i);
        }
    }
}

public class Destructible : MonoBehaviour, IDestructible
{
    public float m_health = 1f;

    [NonSerialized] public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    // The hit goes to the owner; the health lives in the ZDO.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit.Clone());
    }

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", m_health) : m_health;

    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner()) return;
        // Only the raw total is taken off here. The game's Destructible first applies its damage
        // modifiers and ignores tools below its minimum tier, and at zero plays its destroyed
        // effects and spawns its remains.
        float health = Mathf.Max(0f, GetHealth() - hit.GetTotalDamage());
        m_nview.GetZDO().Set("health", health);
        if (health <= 0f) m_nview.Destroy();
    }
}

public class WearNTear : MonoBehaviour, IDestructible
{
    // Full health of the piece.
    public float m_health = 100f;
    public bool m_noRoofWear = true;
    public bool m_noSupportWear = true;

    [NonSerialized] public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    // The hit goes to the owner; the health lives in the ZDO.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit.Clone());
    }

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", m_health) : m_health;
    public float GetHealthPercentage() => Mathf.Clamp01(GetHealth() / Mathf.Max(m_health, 0.0001f));

    // The owner lowers the health; at zero the piece breaks.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || GetHealth() <= 0f || hit.GetTotalDamage() <= 0f) return;
        // As with Destructible, only the raw total counts here; the game's WearNTear first applies
        // its material's damage modifiers.
        float health = Mathf.Max(0f, GetHealth() - hit.GetTotalDamage());
        m_nview.GetZDO().Set("health", health);
        if (health <= 0f) m_nview.Destroy();
    }
}
