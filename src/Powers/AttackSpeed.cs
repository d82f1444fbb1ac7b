using HarmonyLib;
using LegendaryLoot.Effects;
using UnityEngine;
namespace LegendaryLoot.Powers;

// Attack speed (swing animation), draw speed (bow/crossbow draw) and reload
// speed. Legendaries feed the typed custom values ModifyAttackSpeed / QuickDraw,
// potions the "attackSpeed" buff; weapon skills above 100 add mastery.
public static class AttackSpeed
{
    private const float MaxBonus = 100f; // %, matches the stat scaler max

    public const float PointsPerPercent = 5f; // skill levels above 100 give +1% per 5 levels

    public static float MasteryBonus(Player p, Skills.SkillType skill)
    {
        if (p == null || skill == Skills.SkillType.None)
            return 0f;
        var level = p.GetSkills().GetSkillLevel(skill); // can exceed 100 with bonuses
        return Mathf.Max(0f, level - 100f) / PointsPerPercent; // +20% at 120, nothing at 100
    }

    // The skill of the weapon in hand; unarmed when nothing is held.
    private static Skills.SkillType WeaponSkill(Player p)
    {
        var weapon = p.GetCurrentWeapon();
        // With nothing in hand the Unarmed skill is used.
        return weapon == null ? Skills.SkillType.Unarmed : weapon.m_shared.m_skillType;
    }

    private static bool IsRanged(Skills.SkillType s) => s == Skills.SkillType.Bows || s == Skills.SkillType.Crossbows;

    // Swing-side bonus (animation speed): own effects + potion buffs + weapon mastery.
    // Bows and crossbows keep the effect bonus but gain no mastery percentage here.
    public static float AttackBonus(Player p)
    {
        if (p == null)
            return 0f;
        var skill = WeaponSkill(p);
        // Ranged mastery is counted in DrawBonus instead, so it never speeds the swing animation.
        var mastery = IsRanged(skill) ? 0f : MasteryBonus(p, skill);
        return Mathf.Clamp(PlayerStats.Get(p, "ModifyAttackSpeed") + Buffs.Get("attackSpeed") + mastery, -50f, MaxBonus);
    }

    // Draw-side bonus (bow draw and crossbow reload): QuickDraw
    // effects + the swing-side bonus + mastery of a held bow or crossbow.
    public static float DrawBonus(Player p)
    {
        if (p == null)
            return 0f;
        var skill = WeaponSkill(p);
        var mastery = IsRanged(skill) ? MasteryBonus(p, skill) : 0f;
        // This includes AttackBonus, which is already clamped, and then clamps the total again.
        // For example, QuickDraw 30 plus attack 20 plus mastery 10 gives 60%.
        return Mathf.Clamp(
            PlayerStats.Get(p, "QuickDraw")
            + AttackBonus(p)
            + mastery,
            -50f, MaxBonus);
    }

    // Swing speed is reapplied while the local player attacks. The speed we
    // wrote last is remembered so it is not multiplied again on the next
    // frame; it is reset when the swing ends or the attack is paused.
    private static float _lastSet = -1f; // speed last written this swing

    [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
    private static class Patch_AnimSpeed
    {
        private static void Postfix(CharacterAnimEvent __instance)
        {
            var p = Player.m_localPlayer;
            if (p == null || __instance.m_character != p || __instance.m_animator == null)
                return;
            if (!p.InAttack() || __instance.m_pauseTimer > 0f)
            {
                _lastSet = -1f; // End of swing: next attack base can be freely re-imported
                return;
            }

            var bonus = AttackBonus(p);
            if (Mathf.Abs(bonus) < 0.01f)
                return;
            var current = __instance.m_animator.speed;
            // If the game has written a new base speed it no longer matches, and the bonus is
            // applied once to the new base.
            if (Mathf.Abs(current - _lastSet) < 0.0001f)
                return; // already holds our value
            // With a base of 1.0, +50% gives 1.5, +100% gives 2.0 and -50% gives 0.5.
            _lastSet = current * (1f + bonus / MaxBonus);
            __instance.m_animator.speed = _lastSet;
        }
    }

    // Speeds up the draw of the local player's bow.
    [HarmonyPatch(typeof(Humanoid), "GetAttackDrawPercentage")]
    private static class Patch_Draw
    {
        private static void Postfix(Humanoid __instance, ref float __result)
        {
            if (__result <= 0f || __result >= 1f || __instance != Player.m_localPlayer)
                return; // only mid-draw values
            // The cast holds because the check above ensured this is the local player.
            var bonus = DrawBonus((Player)__instance);
            if (Mathf.Abs(bonus) < 0.01f)
                return;
            // The clamp keeps the value from exceeding a full draw. For example, 0.4 at +50%
            // becomes 0.6.
            __result = Mathf.Clamp01(__result * (1f + bonus / MaxBonus));
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetWeaponLoadingTime")]
    private static class Patch_Reload
    {
        private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            var p = Player.m_localPlayer;
            // Only the local player's equipped items are affected.
            if (p == null || __result <= 0f || !p.IsItemEquiped(__instance))
                return;
            var bonus = DrawBonus(p);
            if (Mathf.Abs(bonus) < 0.01f)
                return;
            // Dividing shortens the load time: 2s becomes 1s at +100% and 4s at -50%.
            __result = __result / (1f + bonus / MaxBonus);
        }
    }
}
