/*
 * Static helpers that let player powers hurt and hinder enemies: building typed damage, single
 * hits, radius queries sorted by distance, radial blasts, chain lightning, lobbed projectiles that
 * can carry a summon, timed ground zones that grant a stat bonus, and a slowing aura. EnemiesNear
 * is the shared target query for Nova, ChainLightning and AuraTick, and Nova and ChainLightning
 * deal their damage through HitOne. The zone list and the aura's slowed-animator map are static
 * state, and a postfix on Game.Start empties both. Two Harmony patches on Projectile flag
 * thrown-weapon hits and return a recall-tagged weapon to the thrower, re-equipping it from a
 * coroutine.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using LegendaryLoot.Effects;
using UnityEngine;

namespace LegendaryLoot.Powers
{
    /// Small resources shared by the AoE effects of runes, specials and bosses.
    public static class Areas
    {
        /// <summary>
        /// A timed circle that adds Value to the named stat for a player standing inside it; Ring
        /// is the marker drawn for it.
        /// </summary>
        private class Zone
        {
            public Vector3 Center;
            public float Radius;
            /// <summary>
            /// Absolute Time.time deadline, not a duration.
            /// </summary>
            public float Until;
            public float Value;
            public string Stat;
            public GameObject Ring;
        }

        /// <summary>
        /// Live zones; ZoneBonus prunes expired entries when it runs, and nothing else removes them
        /// except ClearZones.
        /// </summary>
        private static readonly List<Zone> Zones = new List<Zone>();
        /// <summary>
        /// Characters whose animator the aura has slowed, with that animator cached so its speed
        /// can be reset to 1 when they leave range or the aura stops.
        /// </summary>
        private static readonly Dictionary<Character, Animator> AuraSlowed = new Dictionary<Character, Animator>();

        /// True while a thrown weapon's hit is being processed (set by a Harmony prefix).
        public static bool InThrownHit;

        /// Damage of a named type: fire, frost, lightning, poison, spirit, slash, pierce or blunt.
        public static HitData.DamageTypes Typed(string type, float amount)
        {
            HitData.DamageTypes d = new HitData.DamageTypes();
            // A null type becomes an empty string, and matching ignores case; any unknown name,
            // such as "arcane", lands in the untyped m_damage bucket.
            switch ((type ?? "").ToLowerInvariant())
            {
                case "fire": d.m_fire = amount; break;
                case "frost": d.m_frost = amount; break;
                case "lightning": d.m_lightning = amount; break;
                case "poison": d.m_poison = amount; break;
                case "spirit": d.m_spirit = amount; break;
                case "slash": d.m_slash = amount; break;
                case "pierce": d.m_pierce = amount; break;
                case "blunt": d.m_blunt = amount; break;
                default: d.m_damage = amount; break;
            }
            return d;
        }

        /// A plain damaging hit from the player, with a small push away from `from`.
        public static void HitOne(Player owner, Character c, HitData.DamageTypes damage, Vector3 from, float stagger, Skills.SkillType skill)
        {
            if (c == null || c.IsDead()) return;
            Vector3 dir = c.transform.position - from;
            dir.y = 0f;
            // Horizontal push direction from the source; if the target is almost exactly at `from`
            // (squared distance at most 0.001), the owner's facing is used so the direction is
            // never zero.
            dir = dir.sqrMagnitude > 0.001f ? dir.normalized : owner.transform.forward;
            // A damage total of zero skips the hit but can still stagger, so this method can also
            // serve as a pure push.
            if (damage.GetTotalDamage() > 0f)
            {
                HitData hd = new HitData();
                hd.m_damage = damage;
                hd.m_point = c.GetCenterPoint();
                hd.m_dir = dir;
                hd.m_skill = skill;
                hd.m_hitType = HitData.HitType.Undefined;
                hd.SetAttacker(owner);
                c.Damage(hd);
            }
            // Checks death again because the damage just applied may have killed the target; only
            // whether stagger is above zero matters, not its size.
            if (stagger > 0f && !c.IsDead()) c.Stagger(dir);
        }

        /// Enemies within `radius` of `point`, nearest first.
        public static List<Character> EnemiesNear(Player owner, Vector3 point, float radius, Character skip = null)
        {
            List<Character> result = new List<Character>();
            foreach (Character c in Character.GetAllCharacters())
            {
                // Skips the owner, the optional `skip`, the dead and every player, so no player is
                // ever returned even if they count as an enemy.
                if (c == null || c == owner || c == skip || c.IsDead() || c.IsPlayer()) continue;
                if (!BaseAI.IsEnemy(owner, c)) continue;
                // Squared distance against radius squared avoids a square root; this is a full 3D
                // distance, so height counts, unlike ZoneBonus.
                if ((c.transform.position - point).sqrMagnitude > radius * radius) continue;
                result.Add(c);
            }
            // Nearest first; ChainLightning depends on this order to pick the closest unhit enemy.
            result.Sort((a, b) => (a.transform.position - point).sqrMagnitude.CompareTo((b.transform.position - point).sqrMagnitude));
            return result;
        }

        /// A radial blast: a world effect, an optional sound and a hit on everything in range.
        public static void Nova(Player owner, Vector3 point, float radius, HitData.DamageTypes damage, float stagger, string fx, Skills.SkillType skill, string sound = null)
        {
            Plugin.Debug($"Blast ({fx}) at {point}, radius {radius}, damage {damage.GetTotalDamage():0}");
            // Effect scale is radius/4 clamped to 0.5–2: radius 6 gives 1.5, radius 12 caps at 2,
            // radius 1 floors at 0.5.
            Fx.Broadcast(fx, point, Mathf.Clamp(radius / 4f, 0.5f, 2f));
            Specials.Sound(sound, point);
            // The effect goes to every client, but the hits are applied only by this caller.
            foreach (Character c in EnemiesNear(owner, point, radius))
                HitOne(owner, c, damage, point, stagger, skill);
        }

        // ---------------------------------------------------------------- chain lightning

        /// Jumps lightning from `first` to the nearest unhit enemy in range, `jumps` times.
        public static void ChainLightning(Player owner, Character first, float damage, int jumps, float range)
        {
            if (first == null) return;
            // `first` counts as already hit and only gets a flash; this method deals it no damage.
            HashSet<Character> hit = new HashSet<Character> { first };
            Character source = first;
            Fx.Play("lightning", first.GetCenterPoint(), 0.6f);
            // Each jump searches around the latest victim, so the chain can wander up to jumps ×
            // range from `first`; with jumps 3 and range 5 it strikes at most three more enemies,
            // each within 5 of the previous one, and stops early if none is left in range.
            for (int i = 0; i < jumps; i++)
            {
                Character next = null;
                foreach (Character c in EnemiesNear(owner, source.transform.position, range))
                {
                    if (hit.Contains(c)) continue;
                    next = c;
                    break;
                }
                if (next == null) break;
                hit.Add(next);
                Bolt.Draw(source.GetCenterPoint(), next.GetCenterPoint());
                Fx.Play("lightning", next.GetCenterPoint(), 0.6f);
                // Pushes away from the previous victim's position with no stagger.
                HitOne(owner, next, Typed("lightning", damage), source.transform.position, 0f, Skills.SkillType.ElementalMagic);
                source = next;
            }
        }

        // ---------------------------------------------------------------- thrown projectiles

        /// Launches the bow's projectile along a ballistic arc biased towards `target`.
        public static void Lob(Player owner, Vector3 target, string[] itemNames, string summon, float duration, int max)
        {
            GameObject source = Fx.FindItem(itemNames);
            ItemDrop drop = source != null ? source.GetComponent<ItemDrop>() : null;
            // The projectile comes from the first listed item that exists; with none found, or no
            // attack projectile on it, nothing is launched.
            GameObject prefab = drop?.m_itemData?.m_shared?.m_attack?.m_attackProjectile;
            if (prefab == null) return;

            Vector3 origin = owner.GetEyePoint() + owner.transform.forward * 0.6f;
            // The speed of 14 only sets the flight time; Ballistic then scales the velocity to fit
            // that time.
            Vector3 velocity = Ballistic(origin, target, 14f);
            GameObject go = Object.Instantiate(prefab, origin, Quaternion.LookRotation(velocity));
            IProjectile proj = go.GetComponent<IProjectile>();
            if (proj == null) return;

            HitData ammo = new HitData();
            // A summon throw carries no item damage; a plain throw uses the item's own damage.
            if (string.IsNullOrEmpty(summon)) ammo.m_damage = drop.m_itemData.GetDamage();
            ammo.m_hitType = HitData.HitType.Undefined;
            ammo.m_skill = Skills.SkillType.None;
            ammo.SetAttacker(owner);
            proj.Setup(owner, velocity, 10f, ammo, null, null);

            if (!string.IsNullOrEmpty(summon))
            {
                // For summon throws the native projectile's on-hit spawns, splash radius and
                // damage are stripped, so the impact does nothing by itself; the added Tag records
                // the summon name, duration and cap.
                Projectile native = go.GetComponent<Projectile>();
                if (native != null)
                {
                    native.m_spawnOnHit = null;
                    // Replaced with an empty list rather than null, and only when a list was
                    // already present.
                    if (native.m_randomSpawnOnHit != null) native.m_randomSpawnOnHit = new List<GameObject>();
                    native.m_aoe = 0f;
                    native.m_damage = new HitData.DamageTypes();
                    Projectiles.Tag tag = go.AddComponent<Projectiles.Tag>();
                    tag.Summon = summon;
                    tag.SummonDuration = duration;
                    tag.SummonMax = max;
                }
            }
        }

        /// <summary>
        /// Horizontal distance / speed gives a flight time clamped to 0.35–1.6 s, and the velocity
        /// covers delta in that time plus 10 × time upward: a level target 7 m away gives 0.5 s and
        /// (14 forward, 5 up); at 42 m the time caps at 1.6 s, so the throw goes faster (26.25
        /// forward, 16 up); at 2 m the time floors at 0.35 s.
        /// </summary>
        private static Vector3 Ballistic(Vector3 from, Vector3 to, float speed)
        {
            Vector3 delta = to - from;
            float flight = Mathf.Clamp(new Vector3(delta.x, 0f, delta.z).magnitude / speed, 0.35f, 1.6f);
            Vector3 v = delta / flight;
            v.y += 10f * flight; // leftover gravity so it actually lands on `to`
            return v;
        }

        // ---------------------------------------------------------------- ground zones

        public static void AddZone(Vector3 center, float radius, float duration, string stat, float value)
        {
            // Until is stored as an absolute game time.
            Zone z = new Zone { Center = center, Radius = radius, Until = Time.time + duration, Stat = stat, Value = value };
            // An orange ring of the zone's radius is drawn with the same duration.
            z.Ring = Ring.Create(center, radius, new Color(1f, 0.32f, 0.1f), duration, true);
            Zones.Add(z);
        }

        public static float ZoneBonus(Player p, string stat)
        {
            if (p == null || Zones.Count == 0) return 0f;
            float total = 0f;
            Vector3 at = p.transform.position;
            // Walks backwards so RemoveAt on an expired zone doesn't skip the next entry.
            for (int i = Zones.Count - 1; i >= 0; i--)
            {
                Zone z = Zones[i];
                if (Time.time > z.Until) { Zones.RemoveAt(i); continue; }
                // Stat names match without regard to case.
                if (!string.Equals(z.Stat, stat, System.StringComparison.OrdinalIgnoreCase)) continue;
                Vector3 delta = at - z.Center;
                // Distance is flattened, so standing above or below the centre still counts as
                // inside.
                delta.y = 0f;
                // Overlapping zones for the same stat stack: two zones of value 5 give 10.
                if (delta.sqrMagnitude <= z.Radius * z.Radius) total += z.Value;
            }
            return total;
        }

        /// <summary>
        /// Destroys every ring and forgets all zones, whether or not they have expired.
        /// </summary>
        public static void ClearZones()
        {
            foreach (Zone z in Zones) if (z.Ring != null) Object.Destroy(z.Ring);
            Zones.Clear();
        }

        // ---------------------------------------------------------------- slowing aura

        private static float _nextAuraPulse;
        /// <summary>
        /// One ring reused across ticks; it is hidden rather than destroyed when the aura is off.
        /// </summary>
        private static FollowRing _auraRing;

        /// <summary>
        /// Called repeatedly with fresh stats each time; percent is capped at 90, so a slowed
        /// animator never drops below speed 0.1.
        /// </summary>
        public static void AuraTick(Player p)
        {
            float radius = PlayerStats.Get(p, "SlowAuraRadius");
            float percent = Mathf.Clamp(PlayerStats.Get(p, "SlowAuraPercent"), 0f, 90f);
            // With no radius, no percent or a dead player, every slowed animator is restored and
            // the ring is hidden.
            if (radius <= 0f || percent <= 0f || p.IsDead())
            {
                ReleaseAura();
                if (_auraRing != null) _auraRing.gameObject.SetActive(false);
                return;
            }
            if (_auraRing == null) _auraRing = FollowRing.Create(new Color(0.7f, 0.9f, 1f, 0.45f));
            _auraRing.gameObject.SetActive(true);
            _auraRing.Follow(p.transform, radius);

            // Animator speed factor: 40 percent gives 0.6.
            float speed = 1f - percent / 100f;
            List<Character> near = EnemiesNear(p, p.transform.position, radius);
            // The debuff is resent at most every 0.5 s, while the animator speed is applied on
            // every tick.
            bool pulse = Time.time >= _nextAuraPulse;
            if (pulse) _nextAuraPulse = Time.time + 0.5f;

            HashSet<Character> seen = new HashSet<Character>();
            foreach (Character c in near)
            {
                // Bosses are left out entirely: no debuff and no animation slowdown.
                if (c.IsBoss()) continue;
                seen.Add(c);
                if (pulse) Debuffs.Send(c, DebuffKind.Slow, percent, 1f, 1);
                // The animator is looked up once per character and cached, a missing one included,
                // so no character is searched twice.
                if (!AuraSlowed.TryGetValue(c, out Animator anim))
                {
                    anim = c.GetComponentInChildren<Animator>();
                    AuraSlowed[c] = anim;
                }
                if (anim != null) anim.speed = speed;
            }

            // Entries are collected first and removed afterwards, since a Dictionary can't change
            // while it is enumerated; this covers characters that left the radius and destroyed
            // ones.
            List<Character> gone = new List<Character>();
            foreach (KeyValuePair<Character, Animator> kv in AuraSlowed)
                if (kv.Key == null || !seen.Contains(kv.Key)) gone.Add(kv.Key);
            foreach (Character c in gone)
            {
                // Destroyed characters are dropped without touching their animator.
                if (c != null && AuraSlowed[c] != null) AuraSlowed[c].speed = 1f;
                AuraSlowed.Remove(c);
            }
        }

        /// <summary>
        /// Resets every cached animator to normal speed and empties the map.
        /// </summary>
        private static void ReleaseAura()
        {
            foreach (KeyValuePair<Character, Animator> kv in AuraSlowed)
                if (kv.Key != null && kv.Value != null) kv.Value.speed = 1f;
            AuraSlowed.Clear();
        }

        // ---------------------------------------------------------------- seasons

        public static readonly string[] Seasons = { "fire", "frost", "lightning", "poison" };

        /// <summary>
        /// Case-sensitive, unlike Typed; unknown names give white.
        /// </summary>
        public static Color SeasonColor(string season)
        {
            switch (season)
            {
                case "fire": return new Color(1f, 0.45f, 0.12f);
                case "frost": return new Color(0.55f, 0.85f, 1f);
                case "lightning": return new Color(0.78f, 0.74f, 1f);
                case "poison": return new Color(0.45f, 0.92f, 0.3f);
                default: return Color.white;
            }
        }

        public static string CurrentSeason(float period)
        {
            // Season index = floor(time / period) mod 4, with the period at least 1 s: with a
            // period of 30, time 95 gives 3 ("poison") and time 125 gives 4 mod 4 = 0 ("fire").
            int index = (int)(Time.time / Mathf.Max(1f, period)) % Seasons.Length;
            return Seasons[index];
        }

        /// <summary>
        /// Scales only the one matching elemental field; physical types and unknown or differently
        /// cased names leave the damage unchanged.
        /// </summary>
        public static void BoostType(ref HitData.DamageTypes d, string type, float factor)
        {
            switch (type)
            {
                case "fire": d.m_fire *= factor; break;
                case "frost": d.m_frost *= factor; break;
                case "lightning": d.m_lightning *= factor; break;
                case "poison": d.m_poison *= factor; break;
            }
        }

        // ---------------------------------------------------------------- recalled weapons

        /// Puts the returned weapon back in the hand once nothing else is held, for up to three seconds.
        private static IEnumerator EquipWhenFree(Player owner, ItemDrop.ItemData item)
        {
            // Polls every 0.1 s for up to 3 s (about 30 tries) and stops at the first condition
            // that makes equipping moot.
            float waited = 0f;
            while (waited < 3f)
            {
                if (owner == null || owner.IsDead() || item == null) yield break;
                if (owner.IsItemEquiped(item)) yield break;
                if (!owner.GetInventory().ContainsItem(item)) yield break;
                // An occupied right hand ends the wait at once rather than retrying.
                if (owner.GetRightItem() != null) yield break;
                if (item.m_shared.m_useDurability && item.m_durability <= 0f)
                {
                    owner.Message(MessageHud.MessageType.Center, Localization.instance.Localize(item.m_shared.m_name) + " is broken. Repair it to wield it again.");
                    yield break;
                }
                // A failed equip is retried on the next poll; success ends the coroutine.
                if (owner.EquipItem(item, true)) yield break;
                yield return new WaitForSeconds(0.1f);
                waited += 0.1f;
            }
        }

        [HarmonyPatch(typeof(Projectile), "OnHit")]
        private static class Patch_ThrownHit
        {
            /// <summary>
            /// Runs before other prefixes so the flag is already set for them; a non-null
            /// m_spawnItem marks a projectile that carries a thrown item.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Projectile __instance) { InThrownHit = __instance.m_spawnItem != null; }
            /// <summary>
            /// Cleared after the hit so later damage isn't mistaken for a thrown hit.
            /// </summary>
            private static void Postfix() { InThrownHit = false; }
        }

        [HarmonyPatch(typeof(Projectile), "SpawnOnHit")]
        private static class Patch_Recall
        {
            private static void Prefix(Projectile __instance)
            {
                // Acts only on items thrown by the local player whose projectile carries a Tag
                // with Recall set.
                ItemDrop.ItemData weapon = __instance.m_spawnItem;
                if (weapon == null) return;
                Player thrower = __instance.m_owner as Player;
                if (thrower == null || thrower != Player.m_localPlayer) return;
                Projectiles.Tag tag = __instance.GetComponent<Projectiles.Tag>();
                if (tag == null || !tag.Recall) return;
                // If the inventory refuses the item, the native drop goes ahead unchanged.
                if (!thrower.GetInventory().AddItem(weapon)) return;
                __instance.m_spawnItem = null; // the native code won't drop a copy in front of you
                // The coroutine runs on the plugin's MonoBehaviour, since this static class has
                // none.
                Plugin.Instance.StartCoroutine(EquipWhenFree(thrower, weapon));
                Fx.Play("lightning", thrower.GetCenterPoint(), 0.5f);
                Bolt.Draw(__instance.transform.position, thrower.GetCenterPoint());
            }
        }

        // ---------------------------------------------------------------- cleanup

        [HarmonyPatch(typeof(Game), "Start")]
        private static class Patch_Reset
        {
            private static void Postfix()
            {
                // Resets static state when a game starts so zones and slowed characters from the
                // previous session don't carry over; the map is cleared without resetting speeds.
                ClearZones();
                AuraSlowed.Clear();
            }
        }
    }
}
