/*
 * Adds the loot data of magic items to the game's tooltips and hover texts. GetDisplayName renames
 * and colors the title. BuildAffixBlock builds a marked text block holding the tier, any unique
 * description and one line per rolled affix, using FormatAffix to fill each value into its
 * template. Harmony postfixes insert that block into item tooltips and put the display name into
 * inventory titles and world hover texts. The hover text also notes items reserved for another
 * player.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using TMPro;
using UnityEngine;
using LegendaryLoot.Core;
using LegendaryLoot.Data;
using LegendaryLoot.Loot;

namespace LegendaryLoot;

// Restyles item tooltips and hover texts: the renamed item at its tier color, the tier label,
// the rolled affixes and a note when the item is reserved for another player.
public static class TooltipPatches
{
    /// <summary>
    /// An empty link placed at the start of each block; when a tooltip already contains it, the
    /// block has already been added.
    /// </summary>
    private const string OurMarker = "<link=\"lla_affixes\"></link>";

    // Our block goes in front of this marker when it is present.
    private const string KeenCombatMarker = "<link=\"kc_skill\">";

    // Item name with unique name and tier color applied.
    public static string GetDisplayName(ItemDrop.ItemData item, string vanillaName)
    {
        MagicItem magic = item.GetMagic();
        if (magic == null) return vanillaName;

        // The unique's own name replaces the vanilla one only when its definition exists and has a
        // name; uniques also get the gold wrap, and every magic name gets the tier color.
        string baseName = vanillaName;
        if (magic.IsUnique && DataStore.UniqueById.TryGetValue(magic.UniqueId, out UniqueDef def)
            && !string.IsNullOrEmpty(def.Name))
            baseName = def.Name;

        if (magic.IsUnique) baseName = GoldShine.Wrap(baseName);
        return Tiers.Colorize(baseName, magic.Tier);
    }

    public static string BuildAffixBlock(ItemDrop.ItemData item)
    {
        MagicItem magic = item.GetMagic();
        // Non-magic items return null, which the tooltip postfix treats as nothing to add.
        if (magic == null) return null;

        string color = Tiers.GetHex(magic.Tier);
        var sb = new StringBuilder();
        sb.Append(OurMarker).Append('\n');
        // Bold is added only when the tooltip fonts are not active.
        string tierLabel = TooltipFonts.Active ? Tiers.GetLabel(magic.Tier) : $"<b>{Tiers.GetLabel(magic.Tier)}</b>";
        if (magic.IsUnique) tierLabel = GoldShine.Wrap(tierLabel);
        sb.Append($"<color={color}>{TooltipFonts.Wrap(FontRole.Heading, tierLabel)}</color>");
        if (magic.Crafted) sb.Append(" <color=#9a9a9a>(crafted)</color>");
        sb.Append('\n');

        if (magic.IsUnique && DataStore.UniqueById.TryGetValue(magic.UniqueId, out UniqueDef def))
            sb.Append($"<color={color}>{TooltipFonts.Wrap(FontRole.Description, def.Description)}</color>\n");

        foreach (RolledAffix affix in magic.Affixes)
            sb.Append($"<color={color}>{TooltipFonts.Wrap(FontRole.Affix, FormatAffix(affix))}</color>\n");

        return sb.ToString();
    }

    // "+12% chance" from the def's template plus rolled value (whole numbers drop the .0).
    public static string FormatAffix(RolledAffix a)
    {
        // Falls back to the raw affix id when there is no definition or it has no template; toggle
        // affixes show their template unchanged.
        if (!DataStore.AffixById.TryGetValue(a.Id, out AffixDef def) || string.IsNullOrEmpty(def.Tooltip))
            return a.Id;
        if (def.Toggle) return def.Tooltip;
        // For example, 12 becomes "12" and 12.34 becomes "12.3".
        string v = a.Value.ToString(a.Value % 1f == 0f ? "0" : "0.#", CultureInfo.InvariantCulture);
        return XToken.Replace(def.Tooltip, v);
    }

    // A standalone X only, never one inside a word.
    private static readonly Regex XToken = new(@"(?<![A-Za-z])X(?![A-Za-z])", RegexOptions.Compiled);

    /// <summary>
    /// Low priority makes this postfix run after normal-priority postfixes, so it sees their
    /// additions to the result.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
        new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    [HarmonyPriority(Priority.Low)]
    private static class Patch_GetTooltip
    {
        private static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            // The marker check keeps the block from being added twice.
            if (item == null || __result == null || __result.Contains(OurMarker)) return;
            string block = BuildAffixBlock(item);
            if (block == null) return;

            // The block goes right before the other marker when present; otherwise the result is
            // trimmed and the block follows a blank line.
            int cut = __result.IndexOf(KeenCombatMarker, StringComparison.Ordinal);
            __result = cut >= 0
                ? __result.Substring(0, cut) + block + __result.Substring(cut)
                : __result.TrimEnd() + "\n\n" + block;
        }
    }

    // Inventory tooltip: mark it for styling and show the display name as its title.
    [HarmonyPatch(typeof(InventoryGrid), "CreateItemTooltip")]
    private static class Patch_CreateItemTooltip
    {
        private static void Prefix(ItemDrop.ItemData item, UITooltip tooltip)
        {
            // Marks the tooltip before the game fills it.
            TooltipStyle.MarkItemTooltip(tooltip, item);
        }

        private static void Postfix(ItemDrop.ItemData item, UITooltip tooltip)
        {
            if (item == null || tooltip == null || !item.IsMagic()) return;
            string title = GetDisplayName(item, Localization.instance.Localize(item.m_shared.m_name));
            // Replaces only the title, passing back the tooltip's current text, anchor and
            // position.
            tooltip.Set(title, tooltip.m_text, tooltip.m_anchor, tooltip.m_fixedPosition);
        }
    }

    // Hover text of a dropped item: recolor the item name.
    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.GetHoverText))]
    private static class Patch_GetHoverText
    {
        private static void Postfix(ItemDrop __instance, ref string __result)
        {
            ItemDrop.ItemData item = __instance.m_itemData;
            if (item == null || string.IsNullOrEmpty(__result)) return;

            if (item.IsMagic())
            {
                string vanilla = Localization.instance.Localize(item.m_shared.m_name);
                // Only the first occurrence of the localized name is replaced; if it is not found,
                // the text is left as is.
                int at = __result.IndexOf(vanilla, StringComparison.Ordinal);
                if (at >= 0)
                    __result = __result.Substring(0, at) + GetDisplayName(item, vanilla) + __result.Substring(at + vanilla.Length);
            }

            // Note for loot reserved for another player.
            long requester = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            // With no local player the requester id is 0; the reserved note is checked for every
            // item, magic or not.
            if (PersonalLoot.IsReservedForOther(item, requester, out string holder))
                __result += "\n<color=#9a9a9a>Reserved for " + (string.IsNullOrEmpty(holder) ? "another player" : holder) + "</color>";
        }
    }

    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.GetHoverName))]
    private static class Patch_GetHoverName
    {
        private static void Postfix(ItemDrop __instance, ref string __result)
        {
            // Replaces the whole hover name, not just a part of it.
            if (__instance.m_itemData != null && __instance.m_itemData.IsMagic())
                __result = GetDisplayName(__instance.m_itemData, Localization.instance.Localize(__instance.m_itemData.m_shared.m_name));
        }
    }
}
