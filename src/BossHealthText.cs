/*
 * Draws a boss's current and maximum health as numbers on its health bar. After each
 * EnemyHud.UpdateHuds, the postfix walks the tracked huds and skips non-bosses and huds missing
 * parts. When the setting is off it removes the label; otherwise it gets one from Label and
 * rewrites the text on every update.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace LegendaryLoot;

// Adds a "current / max" label over the boss health bar.
public static class BossHealthText
{
    private const string LabelName = "LLA_BossHealth";

    /// <summary>
    /// Looks under the slow health bar's parent, or the bar itself if it has no parent, so later
    /// calls find the clone the first call made by name; returns null only when no label exists and
    /// there is no name text to clone from.
    /// </summary>
    private static TextMeshProUGUI Label(EnemyHud.HudData hud)
    {
        var parent = hud.m_healthSlow.transform.parent != null ? hud.m_healthSlow.transform.parent : hud.m_healthSlow.transform;
        var existing = parent.Find(LabelName);
        if (existing != null) return existing.GetComponent<TextMeshProUGUI>();
        if (hud.m_name == null) return null;
        var go = Object.Instantiate(hud.m_name.gameObject, parent, false);
        go.name = LabelName;
        foreach (var c in go.GetComponents<Component>())      // keep only the text behaviour
            if (c is MonoBehaviour && !(c is TextMeshProUGUI)) Object.Destroy(c);
        var rt = (RectTransform)go.transform;
        // Zero-to-one anchors with zero offsets stretch the label over the whole parent, so the
        // centred text sits in the middle of the bar.
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.pivot = new Vector2(0.5f, 0.5f);
        rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
        rt.SetAsLastSibling();                                // draw over the fill
        var tmp = go.GetComponent<TextMeshProUGUI>();
        tmp.alignment = TextAlignmentOptions.Center;
        tmp.enableAutoSizing = false;
        // For example, a 30 pt name gives 18 pt, while a 16 pt name would give 9.6 and is raised
        // to the 12 pt floor.
        tmp.fontSize = Mathf.Max(12f, hud.m_name.fontSize * 0.6f);
        tmp.color = Color.white;
        tmp.outlineWidth = 0.25f; tmp.outlineColor = new Color32(0, 0, 0, 255);
        tmp.enableWordWrapping = false; tmp.overflowMode = TextOverflowModes.Overflow;
        tmp.raycastTarget = false;
        return tmp;
    }

    [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
    private static class Patch_Update
    {
        private static void Postfix(EnemyHud __instance)
        {
            foreach (var kv in __instance.m_huds)
            {
                var character = kv.Key; var hud = kv.Value;
                if (character == null || hud == null || hud.m_gui == null || !character.IsBoss()) continue;
                if (hud.m_healthSlow == null) continue;
                // Turned off, a label already made goes instead of freezing on its last numbers.
                if (!Plugin.BossHealthNumbers.Value)
                {
                    var old = Utils.FindChild(hud.m_gui.transform, LabelName);
                    if (old != null) Object.Destroy(old.gameObject);
                    continue;
                }
                var tmp = Label(hud);
                if (tmp == null) continue;
                // Health is clamped at 0 and max at 1, and CeilToInt makes a boss with 0.3 health
                // show 1 rather than 0; N0 adds group separators, e.g. "1,235 / 5,000".
                var hp = Mathf.Max(0f, character.GetHealth());
                var max = Mathf.Max(1f, character.GetMaxHealth());
                tmp.text = $"{Mathf.CeilToInt(hp):N0} / {Mathf.CeilToInt(max):N0}";
            }
        }
    }
}
