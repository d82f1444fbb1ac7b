using System.Globalization;
using HarmonyLib;
using LegendaryLoot.Core;
using LegendaryLoot.Data;
using LegendaryLoot.Loot;
using UnityEngine;

namespace LegendaryLoot.Vendors;

/// <summary>
/// The currency: recognising coin stacks, tuning the coin prefab from the vendor tables, compact
/// count labels in the grid, sell prices in tooltips, and paying the player.
/// </summary>
public static class Coins
{
    public const string PrefabName = "Coins";
    public const string SharedName = "$item_coins";

    // The one gold in the interface.
    public const string GoldHex = "#E8C547";

    // =====================================================================================
    // Weight and stack size: straight onto the live prefab, again on every data reload.
    // =====================================================================================

    static Coins() => DataStore.Reloaded += Apply;

    /// <summary>
    /// Either the shared name or the drop prefab name is enough to count as a coin.
    /// </summary>
    public static bool IsCoin(ItemDrop.ItemData item)
        => item != null && (item.m_shared.m_name == SharedName
            || (item.m_dropPrefab != null && item.m_dropPrefab.name == PrefabName));

    public static GameObject Prefab => ObjectDB.instance != null
        ? ObjectDB.instance.GetItemPrefab(PrefabName) : null;

    /// <summary>Rewrites the live prefab's shared data from the vendor tables. Safe to call any time the
    /// data store reloads.</summary>
    public static void Apply()
    {
        GameObject prefab = Prefab;
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return;

        var v = DataStore.Vendors;
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        // A stack size of 0 or less keeps the prefab's own.
        if (v.CoinStackSize > 0) shared.m_maxStackSize = v.CoinStackSize;
        // This only ever sets the weight to zero; clearing the flag leaves the current weight as
        // it is.
        if (v.CoinsWeightless) shared.m_weight = 0f;
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
    private static class Patch_Awake
    {
        /// <summary>
        /// The prefab is re-tuned whenever the item database wakes or copies another.
        /// </summary>
        private static void Postfix() => Apply();
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    private static class Patch_Copy
    {
        private static void Postfix() => Apply();
    }

    // =====================================================================================
    // Compacted amounts in the grid slot's count label, written every UpdateGui.
    // =====================================================================================
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
    private static class Patch_GridAmount
    {
        private static void Postfix(InventoryGrid __instance)
        {
            Inventory inv = __instance.m_inventory;
            if (inv == null) return;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                // Only coin stacks are relabelled; other items keep the native text.
                if (!IsCoin(item)) continue;
                InventoryElement el = __instance.GetElement(
                    item.m_gridPos.x, item.m_gridPos.y, __instance.m_width);
                // Runs after the native update, so the compact label replaces the raw count.
                if (el != null && el.m_amount != null) el.m_amount.text = Short(item.m_stack);
            }
        }
    }

    // =====================================================================================
    // Tooltips: exact coin counts, and the sell price of everything that sells.
    //
    // Thousands separators via CultureInfo.InvariantCulture: language settings must not
    // change what a screenshot says.
    // =====================================================================================
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[]
    {
        typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool),
    })]
    [HarmonyPriority(Priority.VeryLow)]
    private static class Patch_Tooltip
    {
        // Very low priority runs this after other postfixes, so the price line comes last.
        private static void Postfix(ItemDrop.ItemData item, int stackOverride, ref string __result)
        {
            if (item == null || __result == null) return;

            if (IsCoin(item))
            {
                // The grid label is compacted; the tooltip gives the exact count.
                int n = stackOverride > 0 ? stackOverride : item.m_stack;
                // TrimEnd first so exactly one blank line separates the added line.
                __result = __result.TrimEnd() + "\n\n<color=" + GoldHex + ">"
                    + Exact(n) + " coins</color>";
                return;
            }

            // Non-magic and unpriced items return 0 and get no price line.
            int price = SellPrice.Of(item);
            if (price > 0)
                __result = __result.TrimEnd() + "\n\n<color=#A8A8A8>Sells for</color> <color="
                    + GoldHex + ">" + Exact(price) + " coins</color>";
        }
    }

    /// <summary>Compacted amount for the grid's count label: 9,500 -> 9500, 12,345 -> 12.3k,
    /// 125,000 -> 125k, 1,250,000 -> 1.25M. No separators below 10,000, and no rounding up.</summary>
    public static string Short(int amount)
    {
        var inv = CultureInfo.InvariantCulture;
        if (amount < 10000) return amount.ToString(inv);
        // 12,345: floor(123.45) = 123 -> 12.3k; 99,999 gives 99.9k, never 100k.
        if (amount < 100000) return (Mathf.Floor(amount / 100f) / 10f).ToString("0.#", inv) + "k";
        // Integer division truncates: 999,999 -> 999k.
        if (amount < 1000000) return (amount / 1000).ToString(inv) + "k";
        if (amount < 10000000) return (Mathf.Floor(amount / 10000f) / 100f).ToString("0.##", inv) + "M";
        // 12,345,678: floor(123.45678) / 10 -> 12.3M.
        return (Mathf.Floor(amount / 100000f) / 10f).ToString("0.#", inv) + "M";
    }

    /// <summary>
    /// 1234567 -&gt; "1,234,567".
    /// </summary>
    public static string Exact(int amount) => amount.ToString("N0", CultureInfo.InvariantCulture);

    // =====================================================================================
    // Paying the player.
    // =====================================================================================
    public static void Give(Player player, int amount)
    {
        // Zero or negative amounts pay nothing.
        if (player == null || amount <= 0) return;
        GameObject prefab = Prefab;
        if (prefab == null) return;

        Inventory inv = player.GetInventory();
        // Lands in bags, or on the ground if there is no room.
        if (inv.CanAddItem(prefab, amount) && inv.AddItem(prefab, amount)) return;

        // Stack and prefab are set on a clone, not on the prefab's own item data.
        ItemDrop.ItemData drop = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        drop.m_dropPrefab = prefab;
        drop.m_stack = amount;
        Transform t = player.transform;
        // Dropped 0.6 ahead of the player and 1 up.
        ItemDrop.DropItem(drop, amount, t.position + t.forward * 0.6f + Vector3.up, t.rotation);
        player.Message(MessageHud.MessageType.Center, "Your bags are full. The coins fell at your feet.");
    }
}
