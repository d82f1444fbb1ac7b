using HarmonyLib;
using LegendaryLoot.Core;
using UnityEngine;

namespace LegendaryLoot.Loot;

/// <summary>
/// Hooks the crafting station so that newly crafted items can roll their
/// own affixes instead of being left plain. The station delegates to the
/// shared inventory, and only names the crafted prefab as a string, so
/// this is the one place the item instance and its prefab meet.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
public static class CraftingPatches
{
    private enum Mode { None, NewItem, Upgrade }

    /// <summary>
    /// Set only while DoCrafting runs. The AddItem postfix reads it to tell crafting apart from any
    /// other AddItem call.
    /// </summary>
    private static Mode _mode = Mode.None;
    private static MagicItem _upgradeMagic;

    private static void Prefix(InventoryGui __instance)
    {
        // The game folds the old item into the new one inside AddItem, and
        // the old item is cleared as soon as DoCrafting returns. The magic
        // has to be captured here, while it is still attached.
        if (__instance.m_craftUpgradeItem != null)
        {
            _mode = Mode.Upgrade;
            _upgradeMagic = __instance.m_craftUpgradeItem.GetMagic();
        }
        else
        {
            _mode = Mode.NewItem;
            _upgradeMagic = null;
        }
    }

    /// <summary>
    /// A finalizer runs even when DoCrafting throws, so the mode can never stay set for later
    /// AddItem calls.
    /// </summary>
    private static void Finalizer()
    {
        _mode = Mode.None;
        _upgradeMagic = null;
    }

    /// <summary>
    /// The station names the prefab and finds the result itself, so this is
    /// the only place both the item and its prefab are held together.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), "AddItem", new[]
    {
        typeof(string), typeof(int), typeof(int), typeof(int),
        typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool)
    })]
    private static class Patch_AddCraftedItem
    {
        private static void Postfix(ItemDrop.ItemData __result, string name)
        {
            // None means this AddItem call is not part of crafting.
            if (_mode == Mode.None || __result == null)
            {
                return;
            }

            if (_mode == Mode.Upgrade)
            {
                if (_upgradeMagic != null)
                {
                    // An upgrade carries its old affixes over unchanged rather than rolling again.
                    __result.SetMagic(_upgradeMagic);
                }
                return;
            }

            // Skipped when crafted rolls are switched off or the item already has magic.
            if (!Plugin.CraftedItemsRoll.Value || __result.IsMagic())
            {
                return;
            }

            // Only item types that can carry affixes roll.
            if (!ItemClassifier.CanBeMagic(__result.m_shared))
            {
                return;
            }

            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            if (prefab == null)
            {
                return;
            }

            var magic = LootRoller.RollForCrafted(__result, prefab);
            if (magic != null)
            {
                __result.SetMagic(magic);
            }
        }
    }
}
