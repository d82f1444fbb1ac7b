using LegendaryLoot.Core;
using LegendaryLoot.Data;
using LegendaryLoot.Loot;
using UnityEngine;

namespace LegendaryLoot.Vendors;

public static class SellPrice
{
    /// <summary>Price for the whole stack; 0 for items that aren't magic or whose tier has no price.</summary>
    public static int Of(ItemDrop.ItemData item)
    {
        MagicItem magic = item?.GetMagic();
        if (magic == null) return 0;

        VendorTables v = DataStore.Vendors;

        // Price by rarity tier, scaled by the item's biome step and cut for crafted items.
        float price = v.TierPrice(magic.Tier);
        // A tier with no price makes the item unsellable.
        if (price <= 0f) return 0;

        int step = ItemPool.GetItemBiomeStep(item.m_dropPrefab);
        price *= VendorTables.AtStep(v.BiomeSellMultiplier, Mathf.Max(0, step));
        if (magic.Crafted) price *= v.CraftedSellShare;

        // Each item sells for at least 1 coin, times the stack (0 counts as 1): 12.4 -> 12, stack
        // 3 -> 36.
        return Mathf.Max(1, Mathf.RoundToInt(price)) * Mathf.Max(1, item.m_stack);
    }

    /// <summary>
    /// Equipped items never sell.
    /// </summary>
    public static bool CanSell(ItemDrop.ItemData item) => item != null && !item.m_equipped
        && Of(item) > 0;
}
