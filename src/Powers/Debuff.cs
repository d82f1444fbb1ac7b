using HarmonyLib;
using LegendaryLoot.Effects;
using UnityEngine;
namespace LegendaryLoot.Powers;

// Status effect carrying a typed debuff.
public class SE_LLA : SE_Stats
{
    public DebuffKind Kind;
    public float Value;
    public int Stacks = 1;
}

// Typed debuffs applied onto characters. Rides StatusEffect so SEMan
// replicates active effects; an RPC routes each application to the
// target's owner.
public static class Debuffs
{
    // Each kind has its own effect name hash, so a re-proc refreshes instead of adding a second effect

    private const string Rpc = "LLA_Debuff";

    /// <summary>
    /// The hash is stable across processes, so every client derives the same id for a kind.
    /// </summary>
    public static int Hash(DebuffKind kind) => ("LLA_" + kind.ToString()).GetStableHashCode();

    public static bool Has(Character c, DebuffKind kind) => c?.GetSEMan()?.HaveStatusEffect(Hash(kind)) == true;

    public static SE_LLA Get(Character c, DebuffKind kind) => c?.GetSEMan()?.GetStatusEffect(Hash(kind)) as SE_LLA;

    // Sends the debuff to the target's owner, which applies it.
    public static void Send(Character target, DebuffKind kind, float value, float duration, int maxStacks = 1)
    {
        // Zero or negative durations are dropped before anything is sent.
        if (target == null || target.m_nview == null || !target.m_nview.IsValid() || duration <= 0f)
            return;
        target.m_nview.InvokeRPC(Rpc, (int)kind, value, duration, maxStacks);
    }

    private static void Apply(Character c, DebuffKind kind, float value, float duration, int maxStacks)
    {
        if (c == null || c.IsDead() || !c.m_nview.IsOwner())
            return; // .Register runs on every client; only the owner acts
        var sem = c.GetSEMan();
        if (sem == null)
            return;

        if (kind == DebuffKind.Bleed)
        {
            var existing = Get(c, kind);
            // Only Bleed stacks. At the stack cap, and for every other kind, a fresh effect is
            // built below.
            if (existing != null && existing.Stacks < Mathf.Max(1, maxStacks))
            {
                existing.Stacks++;
                existing.Value += value; // total damage = sum of application sizes
                // The tick rate is recomputed against the new full duration. For example, 20 + 10
                // = 30 damage over 5s at 0.5s ticks gives 10 ticks of -3.
                existing.m_healthPerTick = -existing.Value / Mathf.Max(1f, duration / existing.m_tickInterval);
                existing.ResetTime();
                return;
            }
        }

        var se = ScriptableObject.CreateInstance<SE_LLA>();
        se.name = "LLA_" + kind.ToString();
        // The empty name keeps the effect off the HUD.
        se.m_name = ""; // no HUD name
        se.m_nameHash = Hash(kind);
        se.Kind = kind;
        se.Value = value;
        se.m_ttl = duration;
        switch (kind)
        {
            case DebuffKind.Slow:
                // The value is a percent clamped to 0–100, so 30 gives -0.3 speed.
                se.m_speedModifier = -Mathf.Clamp01(value / 100f);
                break;
            case DebuffKind.Paralyze:
                // -1 stops movement completely.
                se.m_speedModifier = -1f;
                c.Stagger(-c.transform.forward);
                break;
            case DebuffKind.Drained:
                var zdo = c.m_nview.GetZDO();
                // These values are written to the ZDO so every client can read the drain window
                // and heal amount.
                zdo.Set(Specials.KeyDrainedUntil, (float)ZNet.instance.GetTimeSeconds() + duration); // network time, shared by all clients
                zdo.Set(Specials.KeyDrainHeal, value);
                break;
            case DebuffKind.Bleed:
                se.m_tickInterval = 0.5f;
                // For example, 40 damage over 4s at 0.5s ticks gives 8 ticks of -5. Max(1) keeps
                // durations shorter than a tick from multiplying the damage.
                se.m_healthPerTick = -value / Mathf.Max(1f, duration / se.m_tickInterval); // value = total damage
                break;
        }
        sem.AddStatusEffect(se, true, 0, 0f, -1);
    }

    [HarmonyPatch(typeof(Character), "Awake")]
    private static class Patch_Register
    {
        private static void Postfix(Character __instance)
        {
            // Characters without a ZDO cannot receive RPCs, so registration is skipped.
            if (__instance.m_nview == null || __instance.m_nview.GetZDO() == null)
                return;
            // The handler is registered on every instance and captures its own character.
            __instance.m_nview.Register<int, float, float, int>(Rpc, (_, kind, value, duration, maxStacks) => Apply(__instance, (DebuffKind)kind, value, duration, maxStacks));
        }
    }

    // Vulnerable amplifies all incoming damage by its value in percent.

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    private static class Patch_Vulnerable
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            var se = Get(__instance, DebuffKind.Vulnerable);
            if (se != null && hit != null)
                hit.m_damage.Modify(1f + se.Value / 100f);
        }
    }
}
