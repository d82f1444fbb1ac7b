using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace LegendaryLoot.Visuals;

/// <summary>
/// Enemy level stars beyond the native row.
///
/// The native star row is fixed. Rather than ship an asset bundle for a single extra glyph, the
/// row's own last star is cloned and placed at the row's spacing.
/// </summary>
public static class MoreStars
{
    private const string ExtraName = "LLA_Star";

    private static void SetExtra(RectTransform row, int count)
    {
        var stars = new List<RectTransform>();
        var extra = new List<RectTransform>();
        foreach (Transform child in row)
        {
            // Only children carrying an Image count as stars.
            if (child is not RectTransform rt || rt.GetComponent<Image>() == null) continue;
            (child.name.StartsWith(ExtraName) ? extra : stars).Add(rt);
        }
        // No extras wanted and none to hide.
        if (count <= 0 && extra.Count == 0) return;
        if (stars.Count == 0) return;                                  // nothing to copy; never create from nothing

        stars.Sort((a, b) => a.anchoredPosition.x.CompareTo(b.anchoredPosition.x));
        var last = stars[stars.Count - 1];
        // Spacing comes from the last two stars; a lone star steps by its own width.
        Vector2 step = stars.Count > 1
            ? last.anchoredPosition - stars[stars.Count - 2].anchoredPosition
            : new Vector2(last.rect.width, 0f);

        // Clones from earlier calls are reused; only the missing ones are made.
        while (extra.Count < count)
        {
            var clone = (RectTransform)UnityEngine.Object.Instantiate(last.gameObject, row, false).transform;
            // The prefix in the name lets the next call sort clones back into the extra list.
            clone.name = ExtraName + extra.Count;
            extra.Add(clone);
        }
        for (int i = 0; i < extra.Count; i++)
        {
            // Positions are recomputed every call, so they follow the row if native stars move.
            extra[i].anchoredPosition = last.anchoredPosition + step * (i + 1);
            // Clones beyond count are hidden, not destroyed.
            extra[i].gameObject.SetActive(i < count);
        }
    }

    // Runs after every HUD refresh, so the extra stars follow the character's level.
    [HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.UpdateHuds))]
    private static class Patch_UpdateHuds
    {
        private static void Postfix(EnemyHud __instance)
        {
            foreach (var kv in __instance.m_huds)
            {
                var hud = kv.Value;
                if (hud?.m_character == null || hud.m_level3 == null) continue;
                // Stars are level minus one: level 1 has none.
                int stars = hud.m_character.GetLevel() - 1;
                // Below four stars, any clones from a higher level are hidden.
                if (stars < 3) { SetExtra(hud.m_level3, 0); continue; }

                hud.m_level3.gameObject.SetActive(true);               // native shows it only at level 3
                SetExtra(hud.m_level3, stars - 2);                     // 4->1, 5->2, 6->3
            }
        }
    }
}
