using System.Collections;
using UnityEngine;
namespace LegendaryLoot.Powers;

// Extra strikes: repeats a copy of a hit `count` more times in a quick burst
// on the same target, with a slash effect in front of the attacker.
public static class ExtraAttacks
{
    // gap between hits so the burst reads as separate strikes
    private const float Gap = 0.07f;

    /// <summary>
    /// The flag is true only during the synchronous Damage call of an extra hit.
    /// </summary>
    public static bool InExtraHit { get; private set; }

    // Extra hits never trigger further extra hits.
    public static void Strike(Player self, Character target, HitData hit, int count, string fx)
    {
        if (InExtraHit || self == null || target == null || hit == null || count <= 0)
            return;
        // The burst uses its own copy, so later changes the caller makes to the hit don't reach
        // it.
        var clone = hit.Clone(); // the burst keeps its own copy of the hit
        Plugin.Debug($"Extra attack '{fx}': {count} more hit(s) on {target.m_name}");

        var dir = self.transform.forward;
        SlashFx.Broadcast(fx, self.transform.position + Vector3.up * 1.1f + dir * 0.5f, dir);

        Plugin.Instance.StartCoroutine(Hits(target, clone, count));
    }

    private static IEnumerator Hits(Character target, HitData template, int count)
    {
        for (var i = 0; i < count; i++)
        {
            // Each hit waits first, so three extra hits land at 0.07s, 0.14s and 0.21s.
            yield return new WaitForSeconds(Gap);
            // The burst stops early if the target dies or is destroyed.
            if (target == null || target.IsDead())
                yield break;
            // A fresh clone each time keeps the position offsets from accumulating.
            var h = template.Clone();
            // Each hit is raised 0.2m more than the last: 0.2, 0.4, 0.6 and so on.
            h.m_point += Random.insideUnitSphere * 0.35f + Vector3.up * (0.2f * (i + 1)); // spread so the damage numbers don't stack
            InExtraHit = true;
            // The finally block clears the flag even if Damage throws.
            try { target.Damage(h); }
            finally { InExtraHit = false; }
        }
    }
}
