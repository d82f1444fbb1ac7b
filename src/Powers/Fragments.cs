/*
 * Splits a connecting projectile into smaller copies that fan out around the impact point, each
 * dealing a percentage of the parent's damage under the parent's owner. Only the local player's
 * own projectiles split, so each client spawns only the fragments for its own shots.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace LegendaryLoot.Powers
{
    // When your projectile connects, a few smaller copies of it diverge from the point of impact.
    public static class Fragments
    {
        public static void Split(Projectile parent, Vector3 point, int count, float percent)
        {
            var owner = parent.m_owner as Player;
            // Projectiles from creatures, remote players or a missing scene produce no fragments.
            if (owner == null || owner != Player.m_localPlayer || ZNetScene.instance == null) return;

            // Spawn the same prefab the parent used.
            GameObject prefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(parent.gameObject));
            if (prefab == null) return;

            HitData.DamageTypes dmg = parent.m_damage;
            // percent is a whole-number percentage: 50 halves every damage type.
            dmg.Modify(percent / 100f);

            for (int i = 0; i < count; i++)
            {
                // Fragments are spread evenly around the circle with up to 20 degrees of jitter.
                // With count 4 the base headings are 0, 90, 180 and 270, and each is tilted 18
                // degrees upward.
                float angle = 360f / count * i + Random.Range(-20f, 20f);
                Vector3 dir = Quaternion.Euler(-18f, angle, 0f) * Vector3.forward;
                Vector3 spawn = point + Vector3.up * 0.4f + dir * 0.3f;

                GameObject go = Object.Instantiate(prefab, spawn, Quaternion.LookRotation(dir));
                go.transform.localScale *= 0.6f;

                var proj = go.GetComponent<IProjectile>();
                // A prefab without an IProjectile cannot be launched, so that copy is destroyed
                // and the loop moves on.
                if (proj == null) { Object.Destroy(go); continue; }

                var hit = new HitData { m_damage = dmg, m_hitType = HitData.HitType.Undefined, m_skill = Skills.SkillType.ElementalMagic };
                hit.SetAttacker(owner);
                proj.Setup(owner, dir * 9f, 10f, hit, null, null);

                // Fragments fall fast and die quickly so they don't snowball.
                var p = proj as Projectile;
                if (p != null)
                {
                    p.m_gravity = Mathf.Max(p.m_gravity, 18f);
                    // A parent ttl of 5 becomes 2, one of 1.5 stays 1.5, and a non-positive ttl
                    // becomes 2.
                    p.m_ttl = Mathf.Min(p.m_ttl > 0f ? p.m_ttl : 2f, 2f);
                }
            }
        }
    }
}
