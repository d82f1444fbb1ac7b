using HarmonyLib;
using LegendaryLoot.Core;
using UnityEngine;
using UnityEngine.UI;

namespace LegendaryLoot;

/// <summary>
/// Paints the tier's colour behind every magic icon in any Valheim grid: the player inventory,
/// chests, the hotbar. Magic items get a slot plate tinted by their tier; uniques get an untinted
/// frame with sparkles and a glint; ordinary items get no plate.
/// </summary>
public static class InventoryTierBackground
{
    private const string ChildName = "LLA_TierBackground";

    /// <summary>
    /// Shows, recolours, or hides the background as needed. Safe to call every time a grid updates:
    /// it creates the background only once per slot and swaps the sprite only when it changed.
    /// </summary>
    public static void Apply(Transform slot, Image icon, MagicItem magic)
    {
        if (slot == null) return;

        // Transform.Find with a plain name searches direct children only, so the plate must stay a
        // direct child of the slot under this name.
        Transform existing = slot.Find(ChildName);
        Image image = existing != null ? existing.GetComponent<Image>() : null;

        if (magic == null)
        {
            if (image != null)
            {
                // The plate is hidden rather than destroyed, so the same object is reused when a
                // magic item lands in the slot.
                image.enabled = false;
                IconShine.Set(image, false);
                UniqueStyle.SetSparkles(image, false);
            }
            return;
        }

        if (image == null) image = Create(slot, icon);
        image.enabled = true;
        bool unique = magic.Tier == Tier.Unique;
        Sprite wanted = unique ? UniqueStyle.SlotFoil() : Weathering.SlotGradient();
        if (image.sprite != wanted) image.sprite = wanted;

        // the frame is authored and carries its own colour: leave it white so it shows untinted
        image.color = unique ? Color.white : Tiers.GetColor(magic.Tier);

        // Both extras are set on every call, so a slot that goes from unique to another tier loses
        // them.
        UniqueStyle.SetSparkles(image, unique);
        IconShine.Set(image, unique);
    }

    private static Image Create(Transform slot, Image icon)
    {
        GameObject go = new(ChildName, typeof(RectTransform));
        go.transform.SetParent(slot, false);

        // behind the icon, or the icon art will just cover it
        go.transform.SetSiblingIndex(icon != null && icon.transform.parent == slot ? icon.transform.GetSiblingIndex() : 0);

        // a touch smaller than the slot, so the bright plate is rim rather than a block of colour
        // around the icon
        RectTransform rt = (RectTransform)go.transform;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = new Vector2(2f, 2f);
        rt.offsetMax = new Vector2(-2f, -2f);

        LayoutElement layout = go.AddComponent<LayoutElement>();
        // This keeps a layout group on the slot from moving or resizing the plate.
        layout.ignoreLayout = true;

        Image image = go.AddComponent<Image>();
        image.sprite = Weathering.SlotGradient();
        image.type = Image.Type.Simple;

        // purely decorative: clicks still have to hit the game's own element
        image.raycastTarget = false;
        return image;
    }

    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
    private static class Patch_InventoryGrid
    {
        private static void Postfix(InventoryGrid __instance)
        {
            Inventory inventory = __instance.m_inventory;
            if (inventory == null) return;

            for (int y = 0; y < __instance.m_height; y++)
            {
                for (int x = 0; x < __instance.m_width; x++)
                {
                    InventoryElement element = __instance.GetElement(x, y, __instance.m_width);
                    if (element == null) continue;
                    // An empty cell yields null here, which hides the plate.
                    Apply(element.transform, element.m_icon, inventory.GetItemAt(x, y)?.GetMagic());
                }
            }
        }
    }

    [HarmonyPatch(typeof(HotkeyBar), nameof(HotkeyBar.UpdateIcons))]
    private static class Patch_HotkeyBar
    {
        private static void Postfix(HotkeyBar __instance)
        {
            if (__instance.m_elements == null) return;

            for (int slot = 0; slot < __instance.m_elements.Count; slot++)
            {
                HotkeyBar.ElementData element = __instance.m_elements[slot];
                if (element?.m_go == null) continue;

                MagicItem magic = null;
                if (__instance.m_items != null)
                {
                    foreach (ItemDrop.ItemData item in __instance.m_items)
                    {
                        // A hotbar slot matches the first item whose grid x equals its index. No
                        // match leaves magic null and hides the plate.
                        if (item != null && item.m_gridPos.x == slot) { magic = item.GetMagic(); break; }
                    }
                }

                Apply(element.m_go.transform, element.m_icon, magic);
            }
        }
    }
}
