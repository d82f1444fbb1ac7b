using System.Collections.Generic;
using LegendaryLoot.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LegendaryLoot;

/// <summary>
///   Applies the mod's look to item tooltips. The tooltip is a popup GameObject that is rebuilt
///   each time it is shown.
///
///   Colour follows the rarity (inner glow + paper wash) and writing follows the mod-wide font choice.
///   One UpdateTextElements postfix applies fonts, padding, paging and the styled layers.
/// </summary>
public static class TooltipStyle
{
    private const string WashName = "LLA_TooltipWash";
    private const string FrameName = "LLA_TooltipFrame";
    private const string GlowName = "LLA_TooltipGlow";

    /// <summary>
    ///   ItemData for the tooltip currently being populated.
    ///   UITooltip never keeps it - ShowTooltip(ItemData) only feeds m_tooltipStat/m_tooltipTopic -
    ///   so the tooltip postfix would otherwise have to recognise item text by sniffing words.
    /// </summary>
    private static readonly Dictionary<UITooltip, Tier> ItemTooltips = new();

    /// <summary>
    ///   All TMP assets the game itself has loaded ("Norse SDF", "Norsebold SDF", ...).
    ///   One FindObjectsOfTypeAll per session is cheaper than one per tooltip.
    /// </summary>
    private static readonly Dictionary<string, TMP_FontAsset> GameFonts = new();

    public static void MarkItemTooltip(UITooltip tooltip, ItemDrop.ItemData item)
    {
        if (tooltip == null) return;
        // Keys are never removed elsewhere, so the map is capped by wiping it. A tooltip marked
        // before the wipe is styled as non-item until it is marked again.
        if (ItemTooltips.Count > 512) ItemTooltips.Clear();
        // A missing item, or one without magic, still counts as an item tooltip at Tier.Normal. It
        // gets the item fonts but no wash or glow.
        ItemTooltips[tooltip] = item?.GetMagic()?.Tier ?? Tier.Normal;
    }

    /// <summary>
    ///   Restore the font the game shipped with, then point TMP at it.
    ///   The memory lives on the tooltip GameObject, so it dies with the popup.
    /// </summary>
    private static void ApplyFont(GameObject root, FontMemory memory, bool isItem)
    {
        var chosen = Plugin.TooltipFontChoice.Value;
        var styled = isItem && TooltipFonts.Active;

        // The game's own Norse font - used when the mod's own fonts are not active.
        var gameNorse = isItem && chosen == TooltipFont.Norse ? FindGameFont("Norse") : null;

        foreach (var tmp in root.GetComponentsInChildren<TMP_Text>(true))
        {
            // Recorded only on first sight, so later passes start from the shipped font rather
            // than from one this method already swapped in.
            if (!memory.Original.ContainsKey(tmp)) memory.Original[tmp] = tmp.font;
            var original = memory.Original[tmp];

            // Starting from the original means a non-item tooltip, or an item with neither option
            // on, reverts to the shipped font.
            var target = original;
            if (styled)
            {
                TooltipFonts.SetFallback(original);
                // Only the text named Topic is treated as the heading. When the kit has no font
                // for a role, the shipped font stays.
                target = TooltipFonts.Get(tmp.name == "Topic" ? FontRole.Heading : FontRole.Body) ?? original;
            }
            else if (gameNorse != null)
            {
                target = gameNorse;
            }

            // Assigned only on change, so an unchanged text is left alone.
            if (tmp.font != target) tmp.font = target;

            // Case is text transformation, not font rendering - one kit font handles both cases.
            if (styled && tmp.name == "Text") tmp.text = TooltipFonts.Style(tmp.text);

            // The heading gets small caps.
            if (styled && tmp.name == "Topic") tmp.text = TooltipFonts.SmallCaps(tmp.text);

            // The item name and text get a shine sweeping across them.
            if (isItem && (tmp.name == "Topic" || tmp.name == "Text")) GoldShine.Attach(tmp);
        }
    }

    /// <summary>
    ///   A font asset the game has loaded whose name contains the given text, preferring one that
    ///   is not bold. The result is cached per search text.
    /// </summary>
    private static TMP_FontAsset FindGameFont(string contains)
    {
        // A cached null, or an asset Unity has since destroyed, triggers a fresh scan instead of
        // being returned.
        if (GameFonts.TryGetValue(contains, out var hit) && hit != null) return hit;

        TMP_FontAsset fallback = null;
        foreach (var asset in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
        {
            if (asset == null || asset.name.IndexOf(contains, System.StringComparison.OrdinalIgnoreCase) < 0) continue;
            // The first match is kept only until a name without "bold" turns up, so "Norse SDF"
            // wins over "Norsebold SDF" in either order. A bold asset is used only when nothing
            // else matches.
            if (fallback == null || asset.name.IndexOf("bold", System.StringComparison.OrdinalIgnoreCase) < 0)
                fallback = asset;
        }

        // A failed search caches null too, but the check above rescans it next time.
        GameFonts[contains] = fallback;
        return fallback;
    }

    private static GameObject FindBox(GameObject root)
    {
        // The nearest Image ancestor of the text is the box; else the largest backdrop image.
        var text = Utils.FindChild(root.transform, "Text");
        // Walks up from the text's parent. The root itself is still checked before the walk stops
        // there.
        for (var t = text != null ? text.parent : null; t != null; t = t.parent)
        {
            if (t.GetComponent<Image>() != null) return t.gameObject;
            if (t == root.transform) break;
        }

        // Falls back to the root when no image has a positive area.
        GameObject best = root;
        float bestArea = 0;
        foreach (var img in root.GetComponentsInChildren<Image>(true))
        {
            // Skips the mod's own layers so a frame or wash is never mistaken for the box.
            if (img.name.StartsWith("LLA_")) continue;
            var r = img.rectTransform.rect;
            // Ties keep the earlier image.
            if (r.width * r.height <= bestArea) continue;
            bestArea = r.width * r.height;
            best = img.gameObject;
        }

        return best;
    }

    /// <summary>
    ///   A frame over the whole tooltip box, drawn on top of the other layers.
    /// </summary>
    private static void ApplyFrame(GameObject root, bool show, bool unique)
    {
        // Created only when shown, and kept above every sibling.
        var img = GetOrCreateLayer(root, FrameName, show, true);
        if (img == null) return;
        img.enabled = show;
        // Runs before the early return so the crests are hidden along with the frame.
        UniqueStyle.SetCrests(img, show && unique);
        if (!show) return;

        // Uniques get their own border style.
        img.sprite = unique ? UniqueStyle.Frame() : Weathering.Frame();
        // 9-sliced so the border keeps its width at any tooltip size.
        img.type = Image.Type.Sliced;
        img.color = Color.white;
        // Uniques stick out of the box a little.
        var rt = img.rectTransform;
        // Uniques reach six pixels past the box on every side; other tiers sit flush.
        var overhang = unique ? 6f : 0f; // crest swell needs the extra width
        rt.offsetMin = new Vector2(-overhang, -overhang);
        rt.offsetMax = new Vector2(overhang, overhang);
    }

    private static void ApplyGlow(GameObject root, Tier tier)
    {
        var show = tier != Tier.Normal;
        var img = GetOrCreateLayer(root, GlowName, show, false);
        if (img == null)
        {
            return;
        }

        img.enabled = show;
        if (!show)
        {
            return;
        }

        // Weathered inner glow, tinted by rarity.
        img.sprite = Weathering.InnerGlow();
        img.type = Image.Type.Sliced;
        var glow = Tiers.GetColor(tier);
        // Opacity is forced to 1 whatever alpha the tier colour carries.
        glow.a = 1f;
        img.color = glow;
    }

    /// <summary>
    ///   Weathered paper under the tooltip box, tinted with a darker shade of the rarity colour.
    /// </summary>
    private static void ApplyWash(GameObject root, Tier tier)
    {
        var show = tier != Tier.Normal;
        // Sits 2 px inside the box edges.
        var img = GetOrCreateLayer(root, WashName, show, false, inset: 2f);
        if (img == null) return;
        img.enabled = show;
        if (!show) return;

        img.sprite = Weathering.TooltipWash();
        img.type = Image.Type.Simple; // never tile the sprite - it should cover the tooltip once, not repeat
        // Multiplying a Color halves alpha as well as RGB, so alpha is reset on the next line.
        // Only RGB stays darkened, e.g. 0.8 becomes 0.4.
        var wash = Tiers.GetColor(tier) * 0.5f;
        wash.a = 1f;
        img.color = wash;
    }

    /// <summary>
    ///   A full-rect, never-raycasting Image child. A missing one is only created when it is needed;
    ///   an existing one is reused and moved to the front or back of its siblings.
    /// </summary>
    private static Image GetOrCreateLayer(GameObject root, string name, bool create, bool last, float inset = 0f)
    {
        var found = root.transform.Find(name);
        if (found == null)
        {
            // A hidden layer that was never created stays uncreated, and callers get null.
            if (!create) return null;
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(root.transform, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(inset, inset);
            rt.offsetMax = new Vector2(-inset, -inset);
            go.AddComponent<LayoutElement>().ignoreLayout = true; // never feeds the content sizer
            go.AddComponent<Image>().raycastTarget = false;
            found = go.transform;
        }

        // Reordered on every call, so the layer keeps its place even after the game adds siblings.
        if (last) found.SetAsLastSibling();
        else found.SetAsFirstSibling();
        return found.GetComponent<Image>();
    }

    [HarmonyLib.HarmonyPatch(typeof(UITooltip), "UpdateTextElements")]
    private static class Patch_UpdateTextElements
    {
        private static void Postfix(UITooltip __instance)
        {
            // The popup lives in the static m_tooltip, not on __instance. There is nothing to
            // style when none is shown.
            var root = UITooltip.m_tooltip;
            if (root == null) return;

            // Unmarked tooltips read as non-item with the default tier.
            var isItem = ItemTooltips.TryGetValue(__instance, out var tier);
            // One FontMemory per popup, added the first time it is styled.
            var memory = root.GetComponent<FontMemory>() ?? root.AddComponent<FontMemory>();
            ApplyFont(root, memory, isItem);

            var topic = Utils.FindChild(root.transform, "Topic");
            // Called for every tooltip so the whole-name shine is switched off again on
            // non-uniques.
            if (topic != null) GoldShine.SetWhole(topic.GetComponent<TMP_Text>(), isItem && tier == Tier.Unique);

            var box = FindBox(root);
            TooltipPadding.Apply(root, box, isItem);
            TooltipPaging.Apply(root, box, isItem);
            // The glow needs the frame option; the wash follows the tier alone. Both go to the
            // back, and the wash is applied second, so it ends up under the glow. Swapping these
            // calls swaps the layers.
            ApplyGlow(box, isItem && Plugin.TooltipFrame.Value ? tier : Tier.Normal);
            ApplyWash(box, isItem ? tier : Tier.Normal);
            // The unique flag is not gated on isItem here, because the show flag already hides the
            // frame and its crests on non-item tooltips.
            ApplyFrame(box, isItem && Plugin.TooltipFrame.Value, tier == Tier.Unique);
        }
    }

    /// <summary>
    ///   Remembers which font each TMP_Text shipped with.
    /// </summary>
    private class FontMemory : MonoBehaviour
    {
        public readonly Dictionary<TMP_Text, TMP_FontAsset> Original = new();
    }
}
