/*
 * Builds the trade list for a vendor stall from the game's item data. For() first calls Build,
 * which runs once per ObjectDB instance: it sorts enabled recipes into six named kinds and maps
 * each fermenter output to its input prefab. Every kind named in the stall's Sells is then
 * filtered to items the local player knows and priced by biome step, and fixed Items are appended
 * once their boss counts as beaten. The finished list is cached per stall name, but only the last
 * computed key is kept, so a cache hit needs the previous call to have been for the same stall in
 * the same state.
 */
using System.Collections.Generic;
using System.Text;
using LegendaryLoot.Data;
using LegendaryLoot.Loot;
using UnityEngine;

namespace LegendaryLoot.Vendors;

public static class StallStock
{
    /// <summary>
    /// Fermenter output prefab to its input prefab, filled by Build, so a mead's recipe knowledge
    /// and biome step can come from its base.
    /// </summary>
    private static readonly Dictionary<GameObject, GameObject> MeadBase =
        new Dictionary<GameObject, GameObject>();

    private static readonly Dictionary<string, List<Trader.TradeItem>> Cache =
        new Dictionary<string, List<Trader.TradeItem>>();

    /// <summary>
    /// Lowercase kind name to prefabs, keyed only by the six names Build creates; a Sells key
    /// matching none of them contributes nothing.
    /// </summary>
    private static Dictionary<string, List<GameObject>> _kinds;
    /// <summary>
    /// The ObjectDB the tables were built from; when a different instance appears, Build clears
    /// every cache and rebuilds.
    /// </summary>
    private static ObjectDB _builtFor;
    private static string _cacheKey;

    public static List<Trader.TradeItem> For(StallDef def)
    {
        var list = new List<Trader.TradeItem>();
        Player player = Player.m_localPlayer;
        // This empty list is returned without being cached.
        if (def == null || player == null) return list;
        Build();
        // For example, stall "Brewer" with 57 known recipes and two Items where only the first
        // boss is beaten gives "Brewer|57|<hash>|10", so learning a recipe or beating a boss
        // forces a rebuild.
        string key = def.Name + "|" + player.m_knownRecipes.Count + "|" +
                     DataStore.Vendors.GetHashCode() + "|" + Unlocks(def, player);
        // Returns the same List instance as the earlier call, so callers share it.
        if (_cacheKey == key && Cache.TryGetValue(def.Name, out List<Trader.TradeItem> cached))
            return cached;
        foreach (var sell in def.Sells)
        {
            if (sell.Value == null || !_kinds.TryGetValue(sell.Key.ToLowerInvariant(), out List<GameObject> objs))
                continue;
            foreach (GameObject go in objs)
            {
                if (!Known(player, go)) continue;
                ItemDrop item = go.GetComponent<ItemDrop>();
                // A negative step from BiomeStep is clamped to 0, so the first multiplier applies.
                int step = Mathf.Max(0, BiomeStep(go));
                // This rounds half up with a minimum of 1: Price 10 at multiplier 1.25 gives
                // floor(13.0) = 13, while Price 3 at 0.1 gives floor(0.8) = 0, raised to 1.
                int price = Mathf.Max(1, Mathf.FloorToInt(sell.Value.Price *
                    VendorTables.AtStep(DataStore.Vendors.BiomeBuyMultiplier, step) + 0.5f));
                list.Add(new Trader.TradeItem
                {
                    m_prefab = item,
                    m_stack = Mathf.Clamp(sell.Value.Stack, 1, Mathf.Max(1, item.m_itemData.m_shared.m_maxStackSize)),
                    m_price = price, m_name = "", m_tooltip = "", m_buyKey = "", m_incrementKey = "",
                    m_requiredGlobalKey = "", m_buyPlayerEffects = new EffectList()
                });
            }
        }
        // Fixed items use their configured price unscaled; Mathf.RoundToInt rounds .5 to the even
        // number, so 2.5 becomes 2.
        if (def.Items != null)
            foreach (StallItem stock in def.Items)
            {
                if (stock == null || string.IsNullOrEmpty(stock.Item) || !Beaten(stock.Boss, player)) continue;
                GameObject prefab = ObjectDB.instance.GetItemPrefab(stock.Item);
                ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (item == null) { Plugin.Debug("Stall " + def.Name + ": no item called " + stock.Item + "."); continue; }
                list.Add(new Trader.TradeItem
                {
                    m_prefab = item,
                    m_stack = Mathf.Clamp(stock.Stack, 1, Mathf.Max(1, item.m_itemData.m_shared.m_maxStackSize)),
                    m_price = Mathf.Max(1, Mathf.RoundToInt(stock.Price)),
                    m_name = "", m_tooltip = "", m_buyKey = "", m_incrementKey = "",
                    m_requiredGlobalKey = "", m_buyPlayerEffects = new EffectList()
                });
            }
        // The key is stored only after a full build, together with this stall's list.
        _cacheKey = key;
        Cache[def.Name] = list;
        return list;
    }

    /// <summary>
    /// One character per Items entry, '1' when its boss is beaten and '0' otherwise, including null
    /// entries. Three items with only the second boss beaten give "010".
    /// </summary>
    private static string Unlocks(StallDef def, Player p)
    {
        if (def.Items == null || def.Items.Count == 0) return "";
        var sb = new StringBuilder();
        foreach (var stock in def.Items)
            sb.Append(stock != null && Beaten(stock.Boss, p) ? '1' : '0');
        return sb.ToString();
    }

    /// <summary>True when the named boss has been beaten: its defeat key is set,
    ///  or the player knows its trophy.</summary>
    public static bool Beaten(string boss, Player p)
    {
        // An empty boss name means the item has no gate.
        if (string.IsNullOrEmpty(boss)) return true;
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(boss) : null;
        // An unknown boss prefab counts as not beaten, so the item stays hidden.
        if (prefab == null) return false;
        Character ch = prefab.GetComponent<Character>();
        string flag = ch != null ? ch.m_defeatSetGlobalKey : null;
        if (!string.IsNullOrEmpty(flag) &&
            ((ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(flag)) ||
             (p != null && p.HaveUniqueKey(flag))))
            return true;
        // Fallback: the boss counts as beaten if the player knows any drop whose prefab name
        // starts with "Trophy".
        CharacterDrop drop = prefab.GetComponent<CharacterDrop>();
        if (drop != null && p != null)
            foreach (var d in drop.m_drops)
            {
                if (d?.m_prefab == null || !d.m_prefab.name.StartsWith("Trophy", System.StringComparison.Ordinal)) continue;
                ItemDrop item = d.m_prefab.GetComponent<ItemDrop>();
                if (item != null && p.IsMaterialKnown(item.m_itemData.m_shared.m_name)) return true;
            }
        return false;
    }

    /// <summary>A mead counts as known once the recipe of its Mead Base is known.</summary>
    private static bool Known(Player p, GameObject item) =>
        p.IsRecipeKnown((MeadBase.TryGetValue(item, out GameObject brew) ? brew : item).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);

    private static int BiomeStep(GameObject item)
    {
        int step = ItemPool.GetItemBiomeStep(item);
        // A mead with no biome step of its own takes the step of its base.
        if (step < 0 && MeadBase.TryGetValue(item, out GameObject brew)) step = ItemPool.GetItemBiomeStep(brew);
        return step;
    }

    private static void Build()
    {
        ObjectDB db = ObjectDB.instance;
        // Repeated calls against the same ObjectDB do nothing.
        if (db == null || (db == _builtFor && _kinds != null)) return;
        _builtFor = db;
        // Cached lists and the mead map refer to prefabs from the previous database, so they are
        // discarded.
        Cache.Clear();
        _cacheKey = null;
        MeadBase.Clear();
        _kinds = new Dictionary<string, List<GameObject>>();
        foreach (string kind in new[] { "meads", "dishes", "arrows", "bolts", "bombs", "ballista" })
            _kinds[kind] = new List<GameObject>();
        GameObject fprefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("fermenter") : null;
        Fermenter fermenter = fprefab != null ? fprefab.GetComponent<Fermenter>() : null;
        // Without a "fermenter" prefab, the meads list and MeadBase stay empty.
        if (fermenter != null)
            foreach (var conv in fermenter.m_conversion)
            {
                if (conv?.m_from == null || conv.m_to == null) continue;
                // If two conversions share an output, the later one sets the base; the output is
                // listed only once.
                MeadBase[conv.m_to.gameObject] = conv.m_from.gameObject;
                if (!_kinds["meads"].Contains(conv.m_to.gameObject)) _kinds["meads"].Add(conv.m_to.gameObject);
            }
        foreach (Recipe r in db.m_recipes)
        {
            if (r == null || r.m_item == null || !r.m_enabled) continue;
            GameObject go = r.m_item.gameObject;
            ItemDrop.ItemData.SharedData s = r.m_item.m_itemData.m_shared;
            string n = go.name;
            string station = r.m_craftingStation != null ? r.m_craftingStation.m_name : "";
            // The else-if chain puts each recipe in at most one kind. Dishes are cauldron food
            // that are not feasts and not mead bases; meads come only from the fermenter.
            if (s.m_itemType == ItemDrop.ItemData.ItemType.Consumable && s.m_food > 0 &&
                station == "$piece_cauldron" && n.IndexOf("Feast", System.StringComparison.OrdinalIgnoreCase) < 0 &&
                !MeadBase.ContainsValue(go)) Add("dishes", go);
            else if (s.m_itemType == ItemDrop.ItemData.ItemType.Ammo && s.m_ammoType == "$ammo_arrows") Add("arrows", go);
            else if (s.m_itemType == ItemDrop.ItemData.ItemType.Ammo && s.m_ammoType == "$ammo_bolts") Add("bolts", go);
            else if (n.StartsWith("Bomb", System.StringComparison.Ordinal)) Add("bombs", go);
            else if (n.StartsWith("TurretBolt", System.StringComparison.Ordinal)) Add("ballista", go);
        }
        Plugin.Debug($"Stall goods: {_kinds["meads"].Count} meads, {_kinds["dishes"].Count} dishes, {_kinds["arrows"].Count} arrows, " +
                     $"{_kinds["bolts"].Count} bolts, {_kinds["bombs"].Count} bombs, {_kinds["ballista"].Count} ballista ammo.");
    }

    private static void Add(string kind, GameObject go)
    {
        // Several recipes can produce the same prefab, so duplicates are skipped.
        if (!_kinds[kind].Contains(go)) _kinds[kind].Add(go);
    }
}
