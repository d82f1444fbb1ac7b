// Plain stand-in for the game's items, inventories, recipes, pieces, containers and item stands,
// written from this project's calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

/// <summary>
/// Imitates the game's item and inventory classes with plain logic. ItemData describes a stack of
/// one item and its per-quality stats. ItemDrop keeps one such item in the world and mirrors it to
/// its ZDO. Inventory holds items on a width-by-height grid with stacking, moving and a text save
/// form. ObjectDB finds item prefabs by name or hash, and Inventory and ItemDrop use it to rebuild
/// items from a prefab name. Container wraps an Inventory and writes it to its ZDO on every change,
/// while Piece, PieceTable, ItemStand, Fireplace and Fermenter are mostly bare fields.
/// </summary>
public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType { None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7, Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23, Trinket = 24 }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_dlc = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public string m_description = "";
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_scaleByQuality;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public PieceTable m_buildPieces;
            // Player.UpdateModifiers sums these over the equipped items.
            public float m_movementModifier;
            public float m_jumpStaminaModifier;
            public float m_attackStaminaModifier;
            public float m_blockStaminaModifier;
            public float m_dodgeStaminaModifier;
            public float m_runStaminaModifier;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_armor;
            public float m_armorPerLevel = 1f;
            public bool m_useDurability;
            public bool m_canBeReparied = true;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public Skills.SkillType m_skillType = Skills.SkillType.None;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_backstabBonus = 4f;
            public bool m_tamedOnly;
            public float m_blockPower = 10f;
            public float m_blockPowerPerLevel;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack;
            public string m_ammoType = "";
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_pickedUp;
        public SharedData m_shared = new SharedData();
        [NonSerialized] public long m_crafterID;
        [NonSerialized] public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        [NonSerialized] public Vector2i m_gridPos;
        [NonSerialized] public bool m_equipped;
        [NonSerialized] public GameObject m_dropPrefab;

        /// <summary>A copy that shares the shared data and owns its custom data.</summary>
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData ?? new Dictionary<string, string>());
            return copy;
        }

        public bool IsWeapon() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.Bow or ItemType.TwoHandedWeapon
            or ItemType.TwoHandedWeaponLeft or ItemType.Torch;

        public bool HaveSecondaryAttack() => m_shared.m_secondaryAttack != null;

        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;

        public Sprite GetIcon()
        {
            var icons = m_shared.m_icons;
            return icons == null || icons.Length == 0 ? null : icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)];
        }

        public Vector3 GetScale() => GetScale(m_quality);
        public Vector3 GetScale(float quality)
        {
            float s = 1f + (quality - 1f) * m_shared.m_scaleByQuality;
            return new Vector3(s, s, s);
        }

        public HitData.DamageTypes GetDamage() => GetDamage(m_quality, m_worldLevel);

        /// <summary>The shared damages plus the per-level damages for each quality above 1.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            HitData.DamageTypes damages = m_shared.m_damages;
            if (quality > 1) damages.Add(m_shared.m_damagesPerLevel, quality - 1);
            return damages;
        }

        public float GetArmor() => GetArmor(m_quality, m_worldLevel);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetArmor(int quality, float worldLevel) => m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel;

        public float GetBaseBlockPower() => GetBaseBlockPower(m_quality);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetBaseBlockPower(int quality) => m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;

        public float GetBlockPower(float skillFactor) => GetBlockPower(m_quality, skillFactor);

        /// <summary>Skill adds up to half the base again.</summary>
        public float GetBlockPower(int quality, float skillFactor)
        {
            float b = GetBaseBlockPower(quality);
            return b + b * skillFactor * 0.5f;
        }

        /// <summary>Seconds to load a weapon that needs reloading (its attack's reload time), 1 otherwise.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetWeaponLoadingTime()
        {
            var attack = m_shared.m_attack;
            return attack != null && attack.m_requiresReload ? attack.m_reloadTime : 1f;
        }

        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, m_worldLevel, stackOverride, true);

        /// <summary>The tooltip text: description, then one line per stat the item has.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool showStats = true)
        {
            var s = item.m_shared;
            var inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder(256);
            sb.Append(s.m_description);
            sb.Append('\n');
            if (!showStats) return Localization.instance.Localize(sb.ToString());
            if (!string.IsNullOrEmpty(item.m_crafterName))
                sb.Append("\n$item_crafter: <color=orange>").Append(item.m_crafterName).Append("</color>");
            if (!s.m_teleportable) sb.Append("\n<color=orange>$item_noteleport</color>");
            if (s.m_value > 0) sb.Append("\n$item_value: <color=orange>").Append((s.m_value * item.m_stack).ToString(inv)).Append("</color>");
            int stack = stackOverride > 0 ? stackOverride : item.m_stack;
            sb.Append("\n$item_weight: <color=orange>").Append((s.m_weight * stack).ToString("0.0", inv)).Append("</color>");
            if (s.m_maxQuality > 1 && !crafting) sb.Append("\n$item_quality: <color=orange>").Append(qualityLevel.ToString(inv)).Append("</color>");
            if (s.m_useDurability)
            {
                float max = item.GetMaxDurability(qualityLevel);
                float cur = crafting ? max : item.m_durability;
                sb.Append("\n$item_durability: <color=orange>").Append(Mathf.CeilToInt(cur / max * 100f).ToString(inv))
                  .Append("%</color> <color=yellow>(").Append(Mathf.CeilToInt(cur).ToString(inv)).Append('/')
                  .Append(Mathf.CeilToInt(max).ToString(inv)).Append(")</color>");
            }
            AppendDamages(sb, item.GetDamage(qualityLevel, worldLevel));
            if (s.m_armor > 0f || s.m_itemType is ItemType.Helmet or ItemType.Chest or ItemType.Legs or ItemType.Shoulder)
                sb.Append("\n$item_armor: <color=orange>").Append(item.GetArmor(qualityLevel, worldLevel).ToString("0", inv)).Append("</color>");
            if (s.m_itemType == ItemType.Shield)
                sb.Append("\n$item_blockarmor: <color=orange>").Append(item.GetBaseBlockPower(qualityLevel).ToString("0", inv)).Append("</color>");
            if (s.m_food > 0f || s.m_foodStamina > 0f || s.m_foodEitr > 0f)
            {
                if (s.m_food > 0f) sb.Append("\n$item_food_health: <color=#ff8080ff>").Append(s.m_food.ToString("0", inv)).Append("</color>");
                if (s.m_foodStamina > 0f) sb.Append("\n$item_food_stamina: <color=#ffff80ff>").Append(s.m_foodStamina.ToString("0", inv)).Append("</color>");
                if (s.m_foodEitr > 0f) sb.Append("\n$item_food_eitr: <color=#9090ffff>").Append(s.m_foodEitr.ToString("0", inv)).Append("</color>");
                sb.Append("\n$item_food_duration: <color=orange>").Append(s.m_foodBurnTime.ToString("0", inv)).Append("s</color>");
            }
            if (s.m_movementModifier != 0f)
                sb.Append("\n$item_movement_modifier: <color=orange>").Append((s.m_movementModifier * 100f).ToString("+0;-0", inv)).Append("%</color>");
            return Localization.instance.Localize(sb.ToString());
        }

        static void AppendDamages(StringBuilder sb, HitData.DamageTypes d)
        {
            var inv = CultureInfo.InvariantCulture;
            void Line(string token, float v)
            {
                if (v > 0f) sb.Append('\n').Append(token).Append(": <color=orange>").Append(Mathf.RoundToInt(v).ToString(inv)).Append("</color>");
            }
            Line("$inventory_damage", d.m_damage);
            Line("$inventory_blunt", d.m_blunt);
            Line("$inventory_slash", d.m_slash);
            Line("$inventory_pierce", d.m_pierce);
            Line("$inventory_chop", d.m_chop);
            Line("$inventory_pickaxe", d.m_pickaxe);
            Line("$inventory_fire", d.m_fire);
            Line("$inventory_frost", d.m_frost);
            Line("$inventory_lightning", d.m_lightning);
            Line("$inventory_poison", d.m_poison);
            Line("$inventory_spirit", d.m_spirit);
        }
    }

    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();
    public ZNetView m_nview;
    public Rigidbody m_body;
    [NonSerialized] public float m_spawnTime;
    bool m_setUp;

    public void Awake()
    {
        s_instances.Add(this);
        m_spawnTime = Time.time;
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        // A world drop shares the shared data of its prefab and knows the prefab it drops as.
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab != null)
        {
            var source = prefab != gameObject ? prefab.GetComponent<ItemDrop>() : null;
            if (source != null) m_itemData.m_shared = source.m_itemData.m_shared;
            m_itemData.m_dropPrefab = prefab;
        }
        SetupFromZdo();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() => SetupFromZdo();

    public void OnDestroy() => s_instances.Remove(this);

    /// <summary>A new drop writes its item to its ZDO; one loaded from the world reads it back.</summary>
    void SetupFromZdo()
    {
        if (m_setUp || m_nview == null || !m_nview.IsValid()) return;
        m_setUp = true;
        if (m_nview.GetZDO().GetInt(KeyDataCount, -1) < 0) Save();
        else Load();
    }

    const string KeyDataCount = "dataCount";

    /// <summary>Writes the item data (durability, stack, quality, variant, crafter, world level,
    /// custom data) into the drop's ZDO.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("durability", m_itemData.m_durability);
        zdo.Set("stack", m_itemData.m_stack);
        zdo.Set("quality", m_itemData.m_quality);
        zdo.Set("variant", m_itemData.m_variant);
        zdo.Set("crafterID", m_itemData.m_crafterID);
        zdo.Set("crafterName", m_itemData.m_crafterName ?? "");
        zdo.Set("worldLevel", m_itemData.m_worldLevel);
        zdo.Set("pickedUp", m_itemData.m_pickedUp ? 1 : 0);
        int i = 0;
        foreach (var kv in m_itemData.m_customData)
        {
            zdo.Set("data_" + i, kv.Key);
            zdo.Set("data__" + i, kv.Value ?? "");
            i++;
        }
        zdo.Set(KeyDataCount, i);
    }

    /// <summary>Reads back what <see cref="Save"/> wrote.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        m_itemData.m_durability = zdo.GetFloat("durability", m_itemData.m_durability);
        m_itemData.m_stack = zdo.GetInt("stack", m_itemData.m_stack);
        m_itemData.m_quality = zdo.GetInt("quality", m_itemData.m_quality);
        m_itemData.m_variant = zdo.GetInt("variant", m_itemData.m_variant);
        m_itemData.m_crafterID = zdo.GetLong("crafterID", m_itemData.m_crafterID);
        m_itemData.m_crafterName = zdo.GetString("crafterName", m_itemData.m_crafterName);
        m_itemData.m_worldLevel = zdo.GetInt("worldLevel", m_itemData.m_worldLevel);
        m_itemData.m_pickedUp = zdo.GetInt("pickedUp", m_itemData.m_pickedUp ? 1 : 0) != 0;
        int count = zdo.GetInt(KeyDataCount, -1);
        if (count < 0) return;
        m_itemData.m_customData = new Dictionary<string, string>();
        for (int i = 0; i < count; i++)
            m_itemData.m_customData[zdo.GetString("data_" + i, "")] = zdo.GetString("data__" + i, "");
    }

    /// <summary>A drop can be auto-picked only half a second after it appeared.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanPickup(bool autoPickup = true)
    {
        if (m_nview != null && !m_nview.IsValid()) return false;
        return !autoPickup || Time.time - m_spawnTime >= 0.5f;
    }

    /// <summary>Picks the item up into the character's inventory and removes the drop.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || character == null || !CanPickup(false)) return false;
        Inventory inv = character.GetInventory();
        if (inv == null) return false;
        if (!inv.CanAddItem(m_itemData))
        {
            character.Message(MessageHud.MessageType.Center, "$msg_noroom", 0, null);
            return false;
        }
        if (!inv.AddItem(m_itemData)) return false;
        if (m_nview != null && m_nview.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName() => Localization.instance.Localize(m_itemData.m_shared.m_name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = m_itemData.m_shared.m_name;
        if (m_itemData.m_quality > 1) text += "[" + m_itemData.m_quality.ToString(CultureInfo.InvariantCulture) + "] ";
        if (m_itemData.m_stack > 1) text += " x" + m_itemData.m_stack.ToString(CultureInfo.InvariantCulture);
        return Localization.instance.Localize(text + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
    }

    /// <summary>Spawns a world drop of the item's prefab holding a copy of the item with the given amount.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject prefab = item.m_dropPrefab;
        if (prefab == null && ObjectDB.instance != null) prefab = ObjectDB.instance.GetItemPrefab(item.m_shared.m_name);
        if (prefab == null) return null;
        var go = Instantiate(prefab, position, rotation);
        var drop = go.GetComponent<ItemDrop>();
        if (drop == null) return null;
        var data = item.Clone();
        if (amount > 0) data.m_stack = amount;
        data.m_equipped = false;
        data.m_dropPrefab = prefab;
        drop.m_itemData = data;
        drop.Save();
        return drop;
    }
}

public class Inventory
{
    public string m_name = "";
    public Sprite m_bkg;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public int m_width = 4;
    public int m_height = 4;
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool HaveEmptySlot() => GetEmptySlots() > 0;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public bool HaveItem(string name) => m_inventory.Any(i => i.m_shared.m_name == name);

    /// <summary>The hotbar's items: those in the first row's first eight slots.</summary>
    public void GetBoundItems(List<ItemDrop.ItemData> bound)
    {
        bound.Clear();
        bound.AddRange(m_inventory.Where(i => i.m_gridPos.y == 0 && i.m_gridPos.x < 8));
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (var i in m_inventory)
            if (i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)) n += i.m_stack;
        return n;
    }

    internal bool Inside(int x, int y) => x >= 0 && y >= 0 && x < m_width && y < m_height;

    /// <summary>The first free slot, row by row; x and y are -1 when there is none.</summary>
    public Vector2i FindEmptySlot(bool topFirst = true)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i { x = x, y = y };
        return new Vector2i { x = -1, y = -1 };
    }

    int FreeStackSpace(string name, int quality)
    {
        int n = 0;
        foreach (var i in m_inventory)
            if (i.m_shared.m_name == name && i.m_quality == quality && i.m_stack < i.m_shared.m_maxStackSize)
                n += i.m_shared.m_maxStackSize - i.m_stack;
        return n;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return false;
        var item = drop.m_itemData;
        if (stack <= 0) stack = item.m_stack;
        return FreeStackSpace(item.m_shared.m_name, 1) + GetEmptySlots() * Mathf.Max(1, item.m_shared.m_maxStackSize) >= stack;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (item == null) return false;
        if (stack <= 0) stack = item.m_stack;
        return FreeStackSpace(item.m_shared.m_name, item.m_quality) + GetEmptySlots() * Mathf.Max(1, item.m_shared.m_maxStackSize) >= stack;
    }

    /// <summary>Tops up stacks of the same item, then takes the rest into a free slot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item)) return false;
        TopUpStacks(item);
        if (item.m_stack <= 0) { Changed(); return true; }
        var slot = FindEmptySlot();
        if (slot.x < 0) return false;
        item.m_gridPos = slot;
        m_inventory.Add(item);
        Changed();
        return true;
    }

    /// <summary>Moves as much of the item as fits onto stacks of the same item; returns the last stack topped up.</summary>
    ItemDrop.ItemData TopUpStacks(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData last = null;
        if (item.m_shared.m_maxStackSize <= 1) return null;
        foreach (var s in m_inventory)
        {
            if (item.m_stack <= 0) break;
            if (s == item || s.m_shared.m_name != item.m_shared.m_name || s.m_quality != item.m_quality) continue;
            int move = Mathf.Min(s.m_shared.m_maxStackSize - s.m_stack, item.m_stack);
            if (move <= 0) continue;
            s.m_stack += move;
            item.m_stack -= move;
            last = s;
        }
        return last;
    }

    /// <summary>Puts amount of the item at (x, y): into an empty slot, or onto a stack of the same
    /// item there when stacking is allowed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool allowStack)
    {
        if (item == null || amount <= 0 || !Inside(x, y)) return false;
        amount = Mathf.Min(amount, item.m_stack);
        var at = GetItemAt(x, y);
        if (at == null)
        {
            var placed = amount == item.m_stack ? item : item.Clone();
            placed.m_stack = amount;
            placed.m_gridPos = new Vector2i { x = x, y = y };
            m_inventory.Add(placed);
            Changed();
            return true;
        }
        if (!allowStack || at == item || at.m_shared.m_name != item.m_shared.m_name || at.m_quality != item.m_quality) return false;
        if (at.m_stack + amount > at.m_shared.m_maxStackSize) return false;
        at.m_stack += amount;
        Changed();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos) => item != null && AddItem(item, item.m_stack, pos.x, pos.y, true);

    /// <summary>Adds amount of the prefab's item, in as many stacks as it takes.</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || !CanAddItem(prefab, amount)) return false;
        int max = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
        for (int left = amount; left > 0;)
        {
            int n = Mathf.Min(left, max);
            if (AddItem(Utils.GetPrefabName(prefab), n, 1, 0, 0L, "") == null) return false;
            left -= n;
        }
        return true;
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, bool fullDurability = true)
        => AddItem(name, stack, quality, variant, crafterID, crafterName, new Vector2i { x = -1, y = -1 }, pickedUp, fullDurability, true);

    /// <summary>Makes a new item of the named prefab and adds it, at position when that slot is free,
    /// otherwise onto matching stacks and then a free slot. Returns the item as it sits in the
    /// inventory, or null.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, Vector2i position, bool pickedUp, bool fullDurability, bool notify)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        var item = drop.m_itemData.Clone();
        item.m_customData = new Dictionary<string, string>();
        item.m_dropPrefab = prefab;
        item.m_quality = Mathf.Max(1, quality);
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName ?? "";
        item.m_pickedUp = pickedUp;
        item.m_equipped = false;
        item.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, item.m_shared.m_maxStackSize));
        if (fullDurability) item.m_durability = item.GetMaxDurability();

        ItemDrop.ItemData placed = null;
        if (Inside(position.x, position.y) && GetItemAt(position.x, position.y) == null)
        {
            item.m_gridPos = position;
            m_inventory.Add(item);
            placed = item;
        }
        else
        {
            if (!CanAddItem(item)) return null;
            placed = TopUpStacks(item);
            if (item.m_stack > 0)
            {
                var slot = FindEmptySlot();
                if (slot.x < 0) return placed;
                item.m_gridPos = slot;
                m_inventory.Add(item);
                placed = item;
            }
        }
        if (notify) Changed();
        return placed;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    /// <summary>Takes amount of the named item, smallest stacks first.</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var i in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality))
                     .OrderBy(i => i.m_stack).ToList())
        {
            if (amount <= 0) break;
            int take = Mathf.Min(i.m_stack, amount);
            i.m_stack -= take;
            amount -= take;
            if (i.m_stack <= 0) m_inventory.Remove(i);
        }
        Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    /// <summary>Moves the whole item from another inventory into this one, back to its old place if it doesn't fit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (fromInventory == null || item == null || !CanAddItem(item)) return;
        var from = item.m_gridPos;
        fromInventory.RemoveItem(item);
        item.m_equipped = false;
        if (!AddItem(item)) fromInventory.AddItem(item, from);
    }

    /// <summary>Moves amount of the item to (x, y) here; false when the slot holds something else.</summary>
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (fromInventory == null || item == null || amount <= 0 || !Inside(x, y)) return false;
        amount = Mathf.Min(amount, item.m_stack);
        var at = GetItemAt(x, y);
        if (at == item) return true;
        bool whole = amount == item.m_stack;
        if (at == null || at.m_shared.m_name == item.m_shared.m_name && at.m_quality == item.m_quality && at.m_stack + amount <= at.m_shared.m_maxStackSize)
        {
            if (whole) fromInventory.RemoveItem(item);
            if (!AddItem(item, amount, x, y, true))
            {
                if (whole) fromInventory.m_inventory.Add(item);
                return false;
            }
            if (!whole) fromInventory.RemoveItem(item, amount);
            return true;
        }
        // Something else in the slot swaps places with the whole moved item.
        if (!whole) return false;
        var back = item.m_gridPos;
        if (fromInventory == this)
        {
            at.m_gridPos = back;
            item.m_gridPos = new Vector2i { x = x, y = y };
            Changed();
            return true;
        }
        fromInventory.m_inventory.Remove(item);
        m_inventory.Remove(at);
        item.m_gridPos = new Vector2i { x = x, y = y };
        m_inventory.Add(item);
        at.m_gridPos = back;
        fromInventory.m_inventory.Add(at);
        Changed();
        fromInventory.Changed();
        return true;
    }

    public void MoveAll(Inventory fromInventory)
    {
        foreach (var item in fromInventory.GetAllItems().ToList()) MoveItemToThis(fromInventory, item);
    }

    /// <summary>Tells the listeners. clampStacks drops empty stacks and caps overfull ones; no
    /// weight is kept, so updateWeight changes nothing.</summary>
    public void Changed(bool updateWeight = true, bool clampStacks = true)
    {
        if (clampStacks)
        {
            m_inventory.RemoveAll(i => i == null || i.m_stack <= 0);
            foreach (var i in m_inventory) i.m_stack = Mathf.Min(i.m_stack, Mathf.Max(1, i.m_shared.m_maxStackSize));
        }
        m_onChanged?.Invoke();
    }

    /// <summary>The items as text, one per line, for a container's ZDO.</summary>
    public string SaveToString()
    {
        var sb = new StringBuilder();
        var inv = CultureInfo.InvariantCulture;
        foreach (var i in m_inventory)
        {
            string prefab = i.m_dropPrefab != null ? Utils.GetPrefabName(i.m_dropPrefab) : i.m_shared.m_name;
            sb.Append(B64(prefab)).Append('\t').Append(i.m_stack.ToString(inv)).Append('\t')
              .Append(i.m_durability.ToString("R", inv)).Append('\t').Append(i.m_gridPos.x.ToString(inv)).Append('\t')
              .Append(i.m_gridPos.y.ToString(inv)).Append('\t').Append(i.m_quality.ToString(inv)).Append('\t')
              .Append(i.m_variant.ToString(inv)).Append('\t').Append(i.m_crafterID.ToString(inv)).Append('\t')
              .Append(B64(i.m_crafterName ?? "")).Append('\t').Append(i.m_worldLevel.ToString(inv)).Append('\t')
              .Append(i.m_pickedUp ? '1' : '0');
            foreach (var kv in i.m_customData) sb.Append('\t').Append(B64(kv.Key)).Append(':').Append(B64(kv.Value ?? ""));
            sb.Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>Replaces the contents with what <see cref="SaveToString"/> wrote; unknown prefabs are skipped.</summary>
    public void LoadFromString(string text)
    {
        m_inventory.Clear();
        var inv = CultureInfo.InvariantCulture;
        foreach (var line in (text ?? "").Split('\n'))
        {
            var p = line.Split('\t');
            if (p.Length < 11) continue;
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(UnB64(p[0])) : null;
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            var item = drop.m_itemData.Clone();
            item.m_customData = new Dictionary<string, string>();
            item.m_dropPrefab = prefab;
            item.m_stack = int.Parse(p[1], inv);
            item.m_durability = float.Parse(p[2], inv);
            item.m_gridPos = new Vector2i { x = int.Parse(p[3], inv), y = int.Parse(p[4], inv) };
            item.m_quality = int.Parse(p[5], inv);
            item.m_variant = int.Parse(p[6], inv);
            item.m_crafterID = long.Parse(p[7], inv);
            item.m_crafterName = UnB64(p[8]);
            item.m_worldLevel = int.Parse(p[9], inv);
            item.m_pickedUp = p[10] == "1";
            for (int k = 11; k < p.Length; k++)
            {
                int eq = p[k].IndexOf(':');
                if (eq > 0) item.m_customData[UnB64(p[k].Substring(0, eq))] = UnB64(p[k].Substring(eq + 1));
            }
            m_inventory.Add(item);
        }
        Changed();
    }

    static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
    static string UnB64(string s) => Encoding.UTF8.GetString(Convert.FromBase64String(s));
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    readonly Dictionary<string, GameObject> m_itemByName = new Dictionary<string, GameObject>();
    readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();
    int m_registeredCount = -1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    /// <summary>Takes over another database's items, recipes and status effects.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        m_itemByName.Clear();
        m_itemByHash.Clear();
        foreach (var go in m_items)
        {
            if (go == null) continue;
            m_itemByName[go.name] = go;
            m_itemByHash[go.name.GetStableHashCode()] = go;
        }
        m_registeredCount = m_items.Count;
    }

    void EnsureRegisters()
    {
        if (m_registeredCount != m_items.Count) UpdateRegisters();
    }

    public GameObject GetItemPrefab(string name)
    {
        if (name == null) return null;
        EnsureRegisters();
        return m_itemByName.TryGetValue(name, out var go) && go != null ? go : null;
    }

    public GameObject GetItemPrefab(int hash)
    {
        EnsureRegisters();
        return m_itemByHash.TryGetValue(hash, out var go) && go != null ? go : null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (var se in m_StatusEffects)
            if (se != null && se.name.GetStableHashCode() == nameHash) return se;
        return null;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, Feasts = 5, Food = 6, Meads = 7, Max = 8, All = 100 }
    [Flags] public enum UsageTagFlags { None = 0, Misc = 1, Decor = 2, Crafting = 4, Building = 8, Furniture = 16 }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        /// <summary>The first level takes m_amount, each upgrade m_amountPerLevel per level.</summary>
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public UsageTagFlags m_usage = UsageTagFlags.Misc;
    public bool m_enabled = true;
    public bool m_canBeRemoved = true;
    public bool m_primaryTarget;
    public bool m_randomTarget = true;
    public EffectList m_placeEffect = new EffectList();
    public Requirement[] m_resources = new Requirement[0];
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public long m_creator;

    public void Awake()
    {
        s_allPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_creator = m_nview.GetZDO().GetLong("creator", 0L);
    }

    public void OnDestroy() => s_allPieces.Remove(this);

    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("creator", m_creator) : m_creator;

    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("creator", uid);
    }

    public bool IsPlacedByPlayer() => GetCreator() != 0L;

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (var piece in s_allPieces)
            if (piece != null && piece.gameObject.activeInHierarchy && Vector3.Distance(p, piece.transform.position) < radius)
                pieces.Add(piece);
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    [NonSerialized] public List<Piece> m_availablePieces = new List<Piece>();
    [NonSerialized] public List<List<Piece>> m_availablePiecesByCategory = new List<List<Piece>>();

    /// <summary>Lists the pieces the player may build: known ones (by name), or all of them without
    /// placement cost; by category, an All piece in every category.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        m_availablePieces.Clear();
        m_availablePiecesByCategory.Clear();
        for (int i = 0; i < (int)Piece.PieceCategory.Max; i++) m_availablePiecesByCategory.Add(new List<Piece>());
        foreach (var go in m_pieces)
        {
            var piece = go != null ? go.GetComponent<Piece>() : null;
            if (piece == null || !piece.m_enabled) continue;
            if (!noPlacementCost && (knownRecipies == null || !knownRecipies.Contains(piece.m_name))) continue;
            m_availablePieces.Add(piece);
            if (piece.m_category == Piece.PieceCategory.All)
                foreach (var list in m_availablePiecesByCategory) list.Add(piece);
            else if ((int)piece.m_category >= 0 && (int)piece.m_category < m_availablePiecesByCategory.Count)
                m_availablePiecesByCategory[(int)piece.m_category].Add(piece);
        }
    }
}

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public bool m_autoDestroyEmpty;
    [NonSerialized] public Inventory m_inventory;
    [NonSerialized] public ZNetView m_nview;
    bool m_loading;
    bool m_loaded;

    /// <summary>Makes the inventory and fills it from the ZDO; every change is saved back.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        if (m_nview != null && m_nview.IsValid()) Load();
    }

    /// <summary>A container whose ZDO was attached after Awake loads here.</summary>
    public void Start()
    {
        if (!m_loaded && m_nview != null && m_nview.IsValid()) Load();
    }

    public Inventory GetInventory() => m_inventory;

    void OnContainerChanged()
    {
        if (m_loading) return;
        Save();
    }

    /// <summary>
    /// This stub stores its own tab-separated text with Base64 fields under "items". The game
    /// stores a Base64 binary package there, so neither format reads the other's data.
    /// </summary>
    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid() || m_inventory == null) return;
        m_nview.GetZDO().Set("items", m_inventory.SaveToString());
    }

    public void Load()
    {
        if (m_nview == null || !m_nview.IsValid() || m_inventory == null) return;
        m_loaded = true;
        string text = m_nview.GetZDO().GetString("items", "");
        if (string.IsNullOrEmpty(text)) return;
        m_loading = true;
        try { m_inventory.LoadFromString(text); }
        finally { m_loading = false; }
    }

    /// <summary>Opens the container in the inventory screen.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        // This stub opens the inventory screen at once. The game first checks ward and privacy
        // access, then asks the owner to open the container, which is refused while it is in use.
        if (hold || character == null) return false;
        if (m_inventory == null) return false;
        if (InventoryGui.instance != null && character == Player.m_localPlayer) InventoryGui.instance.Show(this, 1);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsOwner() => m_nview == null || !m_nview.IsValid() || m_nview.IsOwner();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInUse(bool inUse)
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set("InUse", inUse ? 1 : 0);
        if (!inUse) OnContainerChanged();
        // A container that goes when emptied is looked at when it is closed.
        if (!inUse && m_autoDestroyEmpty && m_inventory.NrOfItems() == 0 && m_nview != null && m_nview.IsValid() && m_nview.IsOwner()
            && ZNetScene.instance != null)
            ZNetScene.instance.Destroy(gameObject);
    }

    /// <summary>Moves the local player's unequipped items that this container already holds into it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int StackAll()
    {
        var player = Player.m_localPlayer;
        if (player == null || m_inventory == null) return 0;
        Inventory from = player.GetInventory();
        int moved = 0;
        foreach (var item in from.GetAllItems().ToList())
        {
            if (item.m_equipped || item.m_shared.m_maxStackSize <= 1 || !m_inventory.HaveItem(item.m_shared.m_name)) continue;
            int before = from.NrOfItems();
            m_inventory.MoveItemToThis(from, item);
            if (from.NrOfItems() < before) moved++;
        }
        return moved;
    }
}

public class ItemStand : MonoBehaviour
{
    public Transform m_attach;
    public Transform m_attachOther;
    public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();

    /// <summary>The attach point for the item: m_attach when the stand takes its type, else null.</summary>
    public Transform GetAttach(ItemDrop.ItemData item)
        => item != null && (m_supportedTypes.Count == 0 || m_supportedTypes.Contains(item.m_shared.m_itemType)) ? m_attach : null;

    /// <summary>The item prefab's child called "attach", which is what a stand shows.</summary>
    public static GameObject GetAttachPrefab(GameObject item)
    {
        if (item == null) return null;
        var t = item.transform.Find("attach");
        return t != null ? t.gameObject : null;
    }

    /// <summary>The object a stand clones for an attach prefab.</summary>
    public static GameObject GetAttachGameObject(GameObject prefab) => prefab;
}

public class Fireplace : MonoBehaviour
{
    public GameObject m_enabledObject;
    public GameObject m_enabledObjectHigh;
    public GameObject m_fullObject;
    public GameObject m_halfObject;
    public GameObject m_emptyObject;
}

public class Fermenter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

/// <summary>
/// These interfaces are empty in this stub. In the game, Interactable declares Interact and
/// UseItem, and Hoverable declares GetHoverText and GetHoverName, so code here can't call those
/// methods through the interfaces.
/// </summary>
public interface Interactable { }
public interface Hoverable { }
