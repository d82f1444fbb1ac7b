using System.Collections.Generic;
using HarmonyLib;
using LegendaryLoot.Effects;
using UnityEngine;
using UnityEngine.UI;
namespace LegendaryLoot.Powers;

// The crit system: CritChance / CritDamage stats and buffs are routed here.
// Crits show as a bigger, golden damage number with a "!"; the marker is
// recorded by Roll and consumed by the DamageText patch (matched by position).
public static class Crits
{
    public const float BaseMultiplier = 1.5f;
    public const float MaxMultiplier = 2.5f;

    public const float BaseChance = 5f; // Baseline crit chance % (Players can increase with legendary/potions to 55%)
    public const float MaxChance = 55f;

    /// <summary>
    /// There is no lower bound, so enough negative stat drops the chance to zero or below, and the
    /// roll then never crits.
    /// </summary>
    public static float Chance(Player p) => Mathf.Min(MaxChance, BaseChance + PlayerStats.Get(p, "CritChance") + Buffs.Get("critChance"));

    public static float Multiplier(Player p)
        => Mathf.Min(MaxMultiplier, BaseMultiplier + (PlayerStats.Get(p, "CritDamage") + Buffs.Get("critDamage")) / 100f); // CritDamage in percent

    // Attack-time hook; `force` skips the chance roll.
    // Sneak attacks (unaware enemy, fresh backstab) never crit.
    public static void Roll(Player self, Character target, HitData hit, bool force)
    {
        // The sneak check runs before the roll, so even a forced crit is skipped on a sneak
        // attack.
        if (IsSneakAttack(target, hit))
            return;
        if (!force && Random.value * 100f >= Chance(self))
            return;

        var multiplier = Multiplier(self);
        hit.m_damage.Modify(multiplier);
        if (hit.m_staggerMultiplier < 100f)
            hit.m_staggerMultiplier /= multiplier; // the crit doesn't raise stagger

        // The hit point and time are the only link to the damage number shown later.
        Pending.Add(new Marker { Point = hit.m_point, Time = Time.time });
        if (Pending.Count > 32)
            Pending.RemoveAt(0); // drop the oldest when crits miss their number
    }

    // Mirrors Character.RPC_Damage's backstab math: unaware target + fresh
    // backstab window = the sneak bonus would apply.
    private static bool IsSneakAttack(Character target, HitData hit)
    {
        var ai = target != null ? target.GetBaseAI() : null;
        return ai != null && !ai.IsAlerted() && hit.m_backstabBonus > 1f && Time.time - target.m_backstabTime > 300f;
    }

    // ---- marker recording + float text styling

    private static readonly List<Marker> Pending = new List<Marker>();

    private struct Marker { public Vector3 Point; public float Time; }

    [HarmonyPatch(typeof(DamageText), "AddInworldText")]
    private static class Patch_CritText
    {
        private static readonly Color Gold = new Color32(255, 178, 30, 255);

        // Prefix runs before the entry is added: a pending crit near the
        // number's position marks it; Postfix styles the newest entry.
        private static void Prefix(Vector3 pos, string text, out bool __state)
        {
            __state = false;
            if (Pending.Count == 0 || string.IsNullOrEmpty(text))
                return;
            var now = Time.time;
            // Scanning runs newest first, so the most recent nearby crit is the one matched.
            for (var i = Pending.Count - 1; i >= 0; i--)
            {
                if (now - Pending[i].Time > 2f)
                    Pending.RemoveAt(i); // stale, nothing showed it
                else if ((Pending[i].Point - pos).sqrMagnitude <= 6.25f)
                {
                    Pending.RemoveAt(i); // consumed even if the number isn't shown
                    __state = true;
                    break;
                }
            }
        }
        private static void Postfix(DamageText __instance, bool __state)
        {
            if (!__state || __instance.m_worldTexts == null || __instance.m_worldTexts.Count == 0)
                return;
            // This relies on AddInworldText appending its entry at the end of the list.
            var wi = __instance.m_worldTexts[__instance.m_worldTexts.Count - 1];
            if (wi?.m_textField == null)
                return;
            wi.m_textField.text += "!";
            wi.m_textField.color = Gold;
            wi.m_textField.fontSize *= 1.35f;
        }
    }
}
