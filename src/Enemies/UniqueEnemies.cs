/*
 * Turns ordinary creatures into gold-glowing unique enemies with extra stars and affixes, and runs
 * the combat effects those affixes add. A per-player countdown decides when the next natural spawn
 * near the local player becomes unique, while dungeon spawners are picked by a seeded draw per
 * zone and remember the result in their ZDO. Spawn, awake, max-health, update and death hooks on
 * game classes feed the shared static state here, and the stars, affixes, twin links and flags
 * they write into creature ZDOs are read back later. Reflect and pull effects are decided by the
 * creature's owner and then sent by routed RPC to the client owning the targeted player, which
 * applies them locally.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using LegendaryLoot.Data;
using LegendaryLoot.Powers;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace LegendaryLoot.Enemies
{
    /// <summary>
    /// Holds only static state, so one countdown and one set of cached values serve the whole game
    /// session.
    /// </summary>
    public static class UniqueEnemies
    {
        /// <summary>
        /// Gold hex colour meant for tinting unique enemy names in rich text.
        /// </summary>
        public const string NameColor = "#D4AF37";
        /// <summary>
        /// ZDO key on a unique dungeon creature pointing back to the spawner that made it.
        /// </summary>
        private const string KeySource = "LLA_USrc";
        /// <summary>
        /// ZDO key on a dungeon spawner: 0 means undecided, 1 means its spawns become unique, 2
        /// means they do not, 3 means its unique has died.
        /// </summary>
        private const string KeyPick = "LLA_UPick";
        /// <summary>
        /// ZDO key counting how many Summoner health thresholds a creature has already passed.
        /// </summary>
        private const string KeySummon = "LLA_SumStage";
        /// <summary>
        /// Key in the player's custom data where the remaining countdown is stored as text.
        /// </summary>
        private const string TimerKey = "LLA.uniqueTimer";
        private const string ReflectRpc = "LLA_Reflect";
        private const string PullRpc = "LLA_Pull";

        private static readonly Color GlowColor = new Color(1f, 0.78f, 0.25f);

        /// <summary>
        /// Lazily built layer mask; 0 means it has not been computed yet.
        /// </summary>
        private static int _solidMask;
        private static bool _ready;
        /// <summary>
        /// _left is seconds remaining on the countdown and starts at -1 until a player's timer is
        /// loaded; _saveAt is the Time.time when the next periodic save is due.
        /// </summary>
        private static float _left = -1f, _saveAt;
        /// <summary>
        /// Player whose stored timer is in _timerLoadedFor; a different local player triggers a
        /// reload.
        /// </summary>
        private static Player _timerLoadedFor;

        /// <summary>
        /// True only while a non-event SpawnSystem.Spawn runs, so the Awake hook knows to capture a
        /// creature; per-thread so calls on other threads cannot see it.
        /// </summary>
        [ThreadStatic] private static bool _inSpawn;
        [ThreadStatic] private static Character _spawned; // first non-player spawned during SpawnSystem.Spawn

        /// <summary>
        /// Shortcuts into the loaded enemy settings, read fresh on every access.
        /// </summary>
        private static EnemyFile Data => DataStore.Enemies;
        private static UniqueEnemySettings S => DataStore.Enemies.Uniques;

        // --------------------------- selection ---------------------------

        public static void Roll(Character c, ZDO zdo)
        {
            var pos = c.transform.position;
            // The star cap is never below MinStars, so a biome cap lower than the minimum does not
            // cut uniques down.
            var cap = Mathf.Max(S.MinStars, Data.UseBiomeCaps ? EnemyScaling.Cap(pos) : Data.MaxStars);
            // Chance per extra star grows with each defeated boss; for example StarChance 20 plus
            // StarChancePerBoss 5 with two bosses gives 0.3.
            var chance = (Data.StarChance + Data.StarChancePerBoss * EnemyScaling.BossesDefeated()) / 100f;
            var stars = S.MinStars;
            while (stars < cap && Random.value < chance) stars++;
            var step = EnemyScaling.BiomeStepAt(pos);
            var affixes = new List<string>();
            // Each unique can get at most one boss affix and one normal affix; a null pick just
            // leaves that slot empty.
            var boss = EnemyScaling.Pick(Data.BossAffixes, stars, step);
            if (boss != null) affixes.Add(boss);
            var normal = PickNormal(stars, step);
            if (normal != null) affixes.Add(normal);
            // Level is stars + 1 (one star is level 2), and the same value goes into LLA_Stars so
            // hooks reading the ZDO agree with the creature's level.
            zdo.Set("LLA_Stars", stars + 1);
            zdo.Set("LLA_Aff", string.Join(",", affixes));
            c.SetLevel(stars + 1);
            Plugin.Debug(string.Format("[Enemies] Unique {0}: {1} stars, {2}", Utils.GetPrefabName(c.gameObject), stars, string.Join(" ", affixes)));
        }

        internal static string PickNormal(int stars, int step)
        {
            // Copies Effects into a new dictionary so that merging infusions never changes the
            // stored settings.
            var pool = new Dictionary<string, Dictionary<string, float>>(Data.Effects);
            if (stars >= Data.InfusionMinStars)
                foreach (var kv in Data.Infusions)
                    pool[kv.Key] = kv.Value;
            return EnemyScaling.Pick(pool, stars, step);
        }

        public static void Look(Character c, AffixRuntime r)
        {
            // Adds a child point light without shadows near the creature's centre, so the glow
            // follows it.
            var glow = new GameObject("LLA_UniqueGlow");
            glow.transform.SetParent(c.transform, false);
            glow.transform.position = c.GetCenterPoint() + Vector3.up * 0.5f;
            var light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = GlowColor;
            // Glow range grows with creature size but never shrinks below 4.5; a size multiplier
            // of 1.4 gives 6.3.
            light.range = 4.5f * Mathf.Max(1f, r.SizeMultiplier);
            light.intensity = 2f;
            light.shadows = LightShadows.None;
            var aura = S.Aura;
            // An aura with no prefab, or with the prefab "none" in any letter case, is skipped.
            if (aura != null && !string.IsNullOrEmpty(aura.Prefab) && !aura.Prefab.Equals("none", StringComparison.OrdinalIgnoreCase))
                r.Auras.Add(aura);
            // Reuses an existing UniqueRuntime so a repeated call does not stack components.
            var runtime = c.gameObject.GetComponent<UniqueRuntime>() ?? c.gameObject.AddComponent<UniqueRuntime>();
            runtime.Light = light;
            runtime.Runtime = r;
        }

        public static void ScaleOutgoing(AffixRuntime from, HitData hit)
        {
            // Enraged scales only the plain and physical damage types; with the default 20 each
            // becomes 1.2 times.
            if (from.Has("Enraged"))
            {
                var m = 1f + Data.Get("Enraged", "damage", 20f) / 100f;
                hit.m_damage.m_damage *= m;
                hit.m_damage.m_blunt *= m;
                hit.m_damage.m_slash *= m;
                hit.m_damage.m_pierce *= m;
                hit.m_damage.m_chop *= m;
                hit.m_damage.m_pickaxe *= m;
            }
            // Elementalist scales only the elemental and spirit damage types, leaving the physical
            // ones alone.
            if (from.Has("Elementalist"))
            {
                var m = 1f + Data.Get("Elementalist", "damage", 20f) / 100f;
                hit.m_damage.m_fire *= m;
                hit.m_damage.m_frost *= m;
                hit.m_damage.m_lightning *= m;
                hit.m_damage.m_poison *= m;
                hit.m_damage.m_spirit *= m;
            }
            // Multipliers stack one after another: boss stars first, then event boss, then twin.
            if (from.Boss && from.Stars > 0) hit.ApplyModifier(BossScaling.DamageMultiplier(from.Stars));
            if (from.EventBoss) hit.ApplyModifier(EventBossPercent(false) / 100f);
            // Twins hit weaker: a boss twin uses TwinDamage as a direct percent (75 gives 0.75),
            // while a normal twin uses 100 plus its offset (default -25 also gives 0.75), and both
            // are floored at 0.
            if (from.Twin)
            {
                if (from.Boss)
                {
                    hit.ApplyModifier(Mathf.Max(0f, Data.Bosses.TwinDamage / 100f));
                    return;
                }
                hit.ApplyModifier(Mathf.Max(0f, 1f + Data.Get("Twin", "damage", -25f) / 100f));
            }
        }

        /// <summary>
        /// Expects before to be the creature's health before the hit was applied, so the loss can
        /// be measured here.
        /// </summary>
        public static void OnHurt(Character c, HitData hit, float before)
        {
            var r = EnemyScaling.Of(c);
            // Only the owner of the creature's ZDO acts, so effects and ZDO writes happen once,
            // not on every client.
            if (r == null || r.Affixes.Count == 0 || c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner()) return;
            // Measures the damage actually taken after resistances from the health change, not
            // from the hit values.
            var taken = before - c.GetHealth();
            if (taken <= 0f) return;

            if (r.Has("Reflective"))
            {
                var attacker = hit.GetAttacker() as Player;
                // Reflection only answers living player attackers; with chance 20 and percent 30,
                // a 100-damage hit sends 30 back one time in five.
                if (attacker != null && !attacker.IsDead() && Random.value * 100f < Data.Get("Reflective", "chance", 20f))
                {
                    var amount = taken * Data.Get("Reflective", "percent", 30f) / 100f;
                    // The RPC goes to the attacker's owning client, which applies the damage there
                    // through ReflectLocal.
                    ZRoutedRpc.instance.InvokeRoutedRPC(attacker.GetOwner(), ReflectRpc, amount);
                }
            }
            // Reflection still fires on a killing blow, but mending and summoning are skipped for
            // a creature that just died.
            if (c.IsDead() || c.GetHealth() <= 0f) return;

            if (r.Has("Mending"))
            {
                var runtime = c.GetComponent<UniqueRuntime>();
                if (runtime != null) runtime.TryMend();
            }
            if (r.Has("Summoner"))
            {
                var zdo = c.m_nview.GetZDO();
                // Step is clamped to 5–95 percent, so there is always at least one threshold and
                // never more than twenty.
                var step = Mathf.Clamp(Data.Get("Summoner", "step", 33f), 5f, 95f) / 100f;
                var stage = zdo.GetInt(KeySummon, 0);
                var lost = 1f - c.GetHealth() / Mathf.Max(1f, c.GetMaxHealth());
                // Catches up on every threshold crossed by one big hit; with step 0.33 and 70
                // percent health lost, stages 1 and 2 both fire and summon twice, while 0.99 is
                // not yet reached.
                while (lost >= step * (stage + 1) && step * (stage + 1) < 1f)
                {
                    stage++;
                    // The stage is saved before summoning, so a threshold is not replayed on later
                    // hits or after ownership moves.
                    zdo.Set(KeySummon, stage);
                    Summon(c, r);
                }
            }
        }

        private static void Summon(Character c, AffixRuntime r)
        {
            List<string> adds = null;
            // A boss with no Adds entry for its prefab summons nothing; other creatures call
            // copies of their own prefab.
            if (c.IsBoss() && !Data.Bosses.Adds.TryGetValue(Utils.GetPrefabName(c.gameObject), out adds)) return;
            var own = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(c.gameObject)) : null;
            var count = Mathf.Clamp((int)Data.Get("Summoner", "count", 2f), 1, 10);
            var stars = Mathf.Clamp((int)Data.Get("Summoner", "addStars", 1f), 0, 5);
            for (var i = 0; i < count; i++)
            {
                // Spreads adds evenly around a ring, each nudged by up to half a slot; with count
                // 2 they land on roughly opposite sides.
                var angle = (i + Random.value * 0.5f) * Mathf.PI * 2f / count;
                // Ring radius is the creature's radius plus 2, raised half a unit so adds do not
                // start in the ground.
                var at = c.transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (2f + c.GetRadius()) + Vector3.up * 0.5f;
                var prefab = own;
                if (adds != null)
                {
                    // An empty Adds list ends the whole summon at once.
                    if (adds.Count == 0) return;
                    prefab = ZNetScene.instance.GetPrefab(adds[Random.Range(0, adds.Count)]);
                }
                if (prefab == null)
                {
                    Plugin.Log.LogWarning("Summoner: no creature to call for " + c.m_name + ".");
                    continue;
                }
                var add = Object.Instantiate(prefab, at, c.transform.rotation).GetComponent<Character>();
                if (add == null || add.m_nview == null || !add.m_nview.IsValid()) continue;
                var zdo = add.m_nview.GetZDO();
                zdo.Set("LLA_Stars", stars + 1);
                // Adds get stars but no affixes and are flagged to drop no loot, so farming
                // summons gives nothing.
                zdo.Set("LLA_Aff", "");
                zdo.Set("LLA_NoLoot", true);
                add.SetLevel(stars + 1);
                var ai = add.GetComponent<BaseAI>();
                if (ai != null)
                {
                    // Adds come alerted and hunting players instead of idling.
                    ai.SetAlerted(true);
                    ai.SetHuntPlayer(true);
                }
                SafeFx("fx_perfectdodge", at);
            }
            Plugin.Debug(string.Format("[Enemies] {0} summoned {1} {2}-star adds.", c.m_name, count, stars));
        }

        /// <summary>
        /// Reports whether this creature's linked twin is still around, for code that treats the
        /// pair together.
        /// </summary>
        public static bool TwinAlive(Character c)
        {
            if (c == null || c.m_nview == null || !c.m_nview.IsValid()) return false;
            var id = c.m_nview.GetZDO().GetZDOID("LLA_Twin");
            if (id == ZDOID.None) return false;
            var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            // A loaded twin counts only if it is alive with health above zero.
            if (go != null)
            {
                var twin = go.GetComponent<Character>();
                return twin != null && !twin.IsDead() && twin.GetHealth() > 0f;
            }
            // An unloaded twin counts as alive as long as its ZDO still exists.
            return ZDOMan.instance != null && ZDOMan.instance.GetZDO(id) != null;
        }

        internal static void MakeTwin(Character c)
        {
            var zdo = c.m_nview.GetZDO();
            // A creature that already has a twin link never makes a second twin.
            if (zdo.GetZDOID("LLA_Twin") != ZDOID.None) return;
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(c.gameObject)) : null;
            if (prefab == null) return;
            // Places the copy to the creature's right, far enough apart for their sizes, and
            // slightly raised.
            var at = c.transform.position + c.transform.right * (1.5f + c.GetRadius() * 2f) + Vector3.up * 0.3f;
            var twin = Object.Instantiate(prefab, at, c.transform.rotation).GetComponent<Character>();
            if (twin == null || twin.m_nview == null || !twin.m_nview.IsValid()) return;
            var tz = twin.m_nview.GetZDO();
            // Copies stars, affixes and unique, boss and event flags, so the twin rolls nothing of
            // its own.
            tz.Set("LLA_Stars", zdo.GetInt("LLA_Stars", 0));
            tz.Set("LLA_Aff", zdo.GetString("LLA_Aff", ""));
            tz.Set("LLA_Unique", zdo.GetBool("LLA_Unique", false));
            tz.Set("LLA_Boss", zdo.GetBool("LLA_Boss", false));
            tz.Set("LLA_EventBoss", zdo.GetBool("LLA_EventBoss", false));
            if (zdo.GetBool("LLA_EventBoss", false)) tz.Set("LLA_Event", zdo.GetInt("LLA_Event", 0));
            // Links both ZDOs to each other; LLA_TwinCopy marks which one is the copy.
            tz.Set("LLA_Twin", zdo.m_uid);
            tz.Set("LLA_TwinCopy", true);
            zdo.Set("LLA_Twin", tz.m_uid);
            // Non-boss twins take their level from the stored stars, floored at 1.
            if (!c.IsBoss()) twin.SetLevel(Mathf.Max(1, zdo.GetInt("LLA_Stars", 0)));
            // Both max-health recalculations run after the link is written, so the max-health hook
            // sees LLA_Twin and applies the twin health cut to both.
            twin.SetupMaxHealth();
            twin.SetHealth(twin.GetMaxHealth());
            c.SetupMaxHealth();
            c.SetHealth(c.GetMaxHealth());
            Plugin.Debug("[Enemies] Twin " + c.m_name + " arrived with its partner.");
        }

        /// <summary>
        /// Returns a percent for event bosses: health when the flag is true, damage otherwise.
        /// </summary>
        internal static float EventBossPercent(bool health)
        {
            // Without a Boss event type the defaults are 50 percent health and 75 percent damage;
            // configured values are floored at 1.
            if (!DataStore.Events.Types.TryGetValue("Boss", out LegendaryLoot.Data.EventType type) || type == null)
                return health ? 50f : 75f;
            return Mathf.Max(1f, health ? type.HealthPercent : type.DamagePercent);
        }

        // --------------------------- pull and reflect ---------------------------

        private static int SolidMask
        {
            get
            {
                if (_solidMask == 0)
                    _solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
                return _solidMask;
            }
        }

        /// <summary>
        /// Picks the nearest player the creature can reach in a straight line and asks that
        /// player's client to pull them in; returns false when nobody fits.
        /// </summary>
        internal static bool TryPull(Character c)
        {
            var range = Data.Get("Black Hole", "range", 20f);
            var players = new List<Player>();
            Player.GetPlayersInRange(c.transform.position, range, players);
            Player target = null;
            var best = float.MaxValue;
            // Players already within reach + 1 are skipped as too close to need pulling.
            var reach = c.GetRadius() + 2f;
            foreach (var p in players)
            {
                if (p == null || p.IsDead() || p.IsTeleporting()) continue;
                var dist = Vector3.Distance(p.transform.position, c.transform.position);
                // Keeps the closest candidate so far; the costly path check runs only for players
                // nearer than the current best.
                if (dist <= reach + 1f || dist >= best || !ClearPath(c.GetCenterPoint(), p.GetCenterPoint())) continue;
                target = p;
                best = dist;
            }
            if (target == null) return false;

            var dir = target.transform.position - c.transform.position;
            dir.y = 0f;
            // Pulls along the flat direction to the player; if they stand almost straight above or
            // below, it uses the creature's facing.
            dir = dir.sqrMagnitude > 0.01f ? dir.normalized : c.transform.forward;
            // The landing point is reach away from the creature toward the player, just outside
            // its radius.
            var dest = c.transform.position + dir * reach;
            // Searches for ground from 3 above down to 8 below the landing point; with no hit it
            // falls back to the creature's height.
            if (Physics.Raycast(dest + Vector3.up * 3f, Vector3.down, out var ground, 8f, SolidMask))
                dest.y = ground.point.y + 0.1f;
            else
                dest.y = c.transform.position.y + 0.1f;
            // Movement happens on the target's own client, because that client moves its player.
            ZRoutedRpc.instance.InvokeRoutedRPC(target.GetOwner(), PullRpc, dest);
            return true;
        }

        private static bool ClearPath(Vector3 from, Vector3 to)
        {
            // Any solid layer blocking the line between the centres refuses the pull.
            if (Physics.Linecast(from, to, SolidMask)) return false;
            if (ZoneSystem.instance == null) return true;
            var length = Vector3.Distance(from, to);
            // Samples the line every 1.5 units for lava, so nobody is dragged across it; a 4-unit
            // line checks 0, 1.5 and 3.
            for (var d = 0f; d <= length; d += 1.5f)
            {
                var point = Vector3.Lerp(from, to, length > 0f ? d / length : 0f);
                if (ZoneSystem.instance.IsLava(point, false)) return false;
            }
            return true;
        }

        /// <summary>
        /// Runs on the pulled player's client as a coroutine started by the pull RPC.
        /// </summary>
        private static IEnumerator PullLocal(Vector3 dest)
        {
            var p = Player.m_localPlayer;
            if (p == null || p.IsDead()) yield break;
            p.Message(MessageHud.MessageType.TopLeft, "You're pulled in!", 0, null, false);
            if (ZNetScene.instance != null && ZNetScene.instance.GetPrefab("fx_perfectdodge") != null)
                Fx.Play("fx_perfectdodge", p.transform.position, 1f);
            var start = p.transform.position;
            // Moves the player over 0.35 seconds along a straight line with an arc that peaks 1.2
            // above it at halfway (sin of half of pi).
            for (var t = 0f; t < 0.35f; t += Time.deltaTime)
            {
                if (p == null || p.IsDead()) yield break;
                var k = t / 0.35f;
                var pos = Vector3.Lerp(start, dest, k) + Vector3.up * Mathf.Sin(k * Mathf.PI) * 1.2f;
                p.transform.position = pos;
                // Setting the rigidbody position and clearing its velocity each frame stops
                // physics from pushing against the scripted move.
                if (p.m_body != null)
                {
                    p.m_body.position = pos;
                    p.m_body.velocity = Vector3.zero;
                }
                yield return null;
            }
            if (p == null) yield break;
            // Snaps exactly to the destination, since the loop ends one frame short of t reaching
            // 0.35.
            p.transform.position = dest;
            if (p.m_body != null)
            {
                p.m_body.position = dest;
                p.m_body.velocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Runs on the attacker's client and deals the reflected amount as plain damage at their
        /// centre.
        /// </summary>
        private static void ReflectLocal(float amount)
        {
            var p = Player.m_localPlayer;
            if (p == null || p.IsDead() || amount <= 0f) return;
            var hit = new HitData { m_point = p.GetCenterPoint(), m_hitType = HitData.HitType.Undefined };
            hit.m_damage.m_damage = amount;
            // Zero or negative amounts are dropped before this, so only real damage is applied.
            p.ApplyDamage(hit, true, false, HitData.DamageModifier.Normal);
            p.Message(MessageHud.MessageType.TopLeft, "Damage reflected!", 0, null, false);
        }

        // --------------------------- timer ---------------------------

        public static float MinutesLeft => _ready ? 0f : Mathf.Max(0f, _left) / 60f;

        public static bool Ready => _ready;

        /// <summary>
        /// The countdown stops while the player is missing, dead, indoors, teleporting, in bed or
        /// inside a player base area.
        /// </summary>
        public static bool Paused(Player p)
        {
            return p == null || p.IsDead() || p.InInterior() || p.IsTeleporting() || p.InBed()
                || EffectArea.IsPointInsideArea(p.transform.position, EffectArea.Type.PlayerBase, 0f) != null;
        }

        private static float NewTimer()
        {
            // Draws a random length in minutes and returns seconds; the minimum is at least 0.1
            // and the maximum never below the minimum, so MinMinutes 20 and MaxMinutes 40 give
            // 1200 to 2400.
            return Random.Range(Mathf.Max(0.1f, S.MinMinutes), Mathf.Max(S.MinMinutes, S.MaxMinutes)) * 60f;
        }

        private static void LoadTimer(Player p)
        {
            _timerLoadedFor = p;
            _ready = false;
            // Restores the saved seconds; missing custom data or text that will not parse starts a
            // fresh countdown.
            _left = p.m_customData != null && p.m_customData.TryGetValue(TimerKey, out var stored)
                && float.TryParse(stored, NumberStyles.Float, CultureInfo.InvariantCulture, out var left) ? left : NewTimer();
            // A stored 0 means the timer was already ready when saved.
            if (_left <= 0f) _ready = true;
            // Delays the first save by 10 seconds after loading.
            _saveAt = Time.time + 10f;
        }

        private static void SaveTimer(Player p)
        {
            _saveAt = Time.time + 10f;
            if (p?.m_customData != null)
                p.m_customData[TimerKey] = (_ready ? 0f : _left).ToString("0.#", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Sets the remaining seconds directly and saves at once; 0 or less makes the timer ready.
        /// </summary>
        public static void SetTimer(float seconds)
        {
            _left = Mathf.Max(0f, seconds);
            _ready = _left <= 0f;
            SaveTimer(Player.m_localPlayer);
        }

        // --------------------------- dungeons ---------------------------

        private static void Decide(CreatureSpawner trigger)
        {
            var zone = ZoneSystem.GetZone(trigger.transform.position);
            var spawners = new List<CreatureSpawner>();
            foreach (var sp in Object.FindObjectsOfType<CreatureSpawner>())
            {
                if (sp == null || sp.m_nview == null || !sp.m_nview.IsValid()) continue;
                // Keeps only valid, interior spawners in the same zone whose creature passes Fits.
                if (!Character.InInterior(sp.transform.position) || ZoneSystem.GetZone(sp.transform.position) != zone || !Fits(sp)) continue;
                spawners.Add(sp);
            }
            // Sorts by x, then z, then y so the list order depends only on positions, not on the
            // order FindObjectsOfType returns.
            spawners.Sort((a, b) =>
            {
                var pa = a.transform.position;
                var pb = b.transform.position;
                var cmp = pa.x.CompareTo(pb.x);
                if (cmp == 0) cmp = pa.z.CompareTo(pb.z);
                return cmp != 0 ? cmp : pa.y.CompareTo(pb.y);
            });
            // Seeds a RNG from the world seed mixed with the zone coordinates, so one zone always
            // gets the same draw.
            var rng = new System.Random((WorldGenerator.instance != null ? WorldGenerator.instance.GetSeed() : 0) ^ zone.x * 73856093 ^ zone.y * 19349663);
            // Number of uniques is DungeonMin to DungeonMax inclusive, capped by the spawner
            // count; Next's upper bound is exclusive, hence the + 1.
            var picks = Math.Min(spawners.Count, rng.Next(Mathf.Max(0, S.DungeonMin), Mathf.Max(S.DungeonMin, S.DungeonMax) + 1));
            // Fisher–Yates shuffle with the seeded RNG; the first picks spawners after it are
            // chosen.
            for (var i = spawners.Count - 1; i > 0; i--)
            {
                var j = rng.Next(i + 1);
                (spawners[i], spawners[j]) = (spawners[j], spawners[i]);
            }
            for (var i = 0; i < spawners.Count; i++)
            {
                var zdo = spawners[i].m_nview.GetZDO();
                // Only undecided spawners are written, so earlier choices and deaths (3) are never
                // overwritten.
                if (zdo.GetInt(KeyPick, 0) == 0) zdo.Set(KeyPick.GetStableHashCode(), i < picks ? 1 : 2, true);
            }
            var own = trigger.m_nview.GetZDO();
            // The trigger itself may have failed Fits; marking it 2 stops it from running the draw
            // again.
            if (own.GetInt(KeyPick, 0) == 0) own.Set(KeyPick.GetStableHashCode(), 2, true);
            Plugin.Debug(string.Format("[Enemies] Dungeon at {0}: {1} unique enemies among {2} spawners.", zone, picks, spawners.Count));
        }

        private static bool Fits(CreatureSpawner sp)
        {
            var prefab = sp.m_creaturePrefab;
            var c = prefab != null ? prefab.GetComponent<Character>() : null;
            // Bosses, missing prefabs and creatures without a Character never become dungeon
            // uniques.
            if (c == null || c.m_boss) return false;
            var name = prefab.name;
            // Prefabs with the LLA_ prefix and names in the excluded set are left out.
            return !name.StartsWith("LLA_", StringComparison.Ordinal) && !Data.ExcludedSet.Contains(name);
        }

        /// <summary>
        /// Broadcasts the effect only when the prefab exists, so an unknown name does nothing.
        /// </summary>
        internal static void SafeFx(string name, Vector3 at)
        {
            if (ZNetScene.instance != null && ZNetScene.instance.GetPrefab(name) != null)
                Fx.Broadcast(name, at, 1f);
        }

        public static string DebugSpawn(GameObject prefab, int stars, string boss, string normal)
        {
            var p = Player.m_localPlayer;
            var at = p.transform.position + p.transform.forward * 6f + Vector3.up;
            var c = Object.Instantiate(prefab, at, Quaternion.identity).GetComponent<Character>();
            var zdo = c.m_nview.GetZDO();
            zdo.Set("LLA_Unique", true);
            // With no stars or affixes given, only the unique flag is set and stars and affixes
            // stay unset.
            if (stars < 0 && boss == null && normal == null)
                return "Spawned a unique " + prefab.name + " (rolled like a natural one).";
            // Negative stars take the biome cap at the spawn point, never below MinStars.
            if (stars < 0) stars = Mathf.Max(S.MinStars, EnemyScaling.Cap(at));
            var step = EnemyScaling.BiomeStepAt(at);
            // A null boss or normal affix is rolled as usual, while a given name is used as it is.
            boss = boss ?? EnemyScaling.Pick(Data.BossAffixes, stars, step);
            normal = normal ?? PickNormal(stars, step);
            var affixes = new List<string>();
            if (boss != null) affixes.Add(boss);
            if (normal != null) affixes.Add(normal);
            zdo.Set("LLA_Stars", stars + 1);
            zdo.Set("LLA_Aff", string.Join(",", affixes));
            c.SetLevel(stars + 1);
            return string.Format("Spawned a {0}-star unique {1}: {2}.", stars, prefab.name, string.Join(" ", affixes));
        }

        // --------------------------- patches ---------------------------

        [HarmonyPatch(typeof(Character), "SetupMaxHealth")]
        private static class Patch_MaxHealth
        {
            private static void Postfix(Character __instance)
            {
                // Runs on the owner for non-players and scales the max health the game just set
                // up.
                if (__instance.IsPlayer() || __instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return;
                var zdo = __instance.m_nview.GetZDO();
                var mult = 1f;
                if (zdo.GetBool("LLA_Boss", false))
                    mult *= BossScaling.HealthMultiplier(Mathf.Max(0, zdo.GetInt("LLA_Stars", 0) - 1));
                if (zdo.GetZDOID("LLA_Twin") != ZDOID.None)
                {
                    // A boss twin uses TwinHealth as a direct percent floored at 1 percent; a
                    // normal twin uses 100 plus its offset, floored at 5 percent, so -25 gives
                    // 0.75.
                    if (zdo.GetBool("LLA_Boss", false))
                        mult *= Mathf.Max(0.01f, Data.Bosses.TwinHealth / 100f);
                    else
                        mult *= Mathf.Max(0.05f, 1f + Data.Get("Twin", "health", -25f) / 100f);
                }
                if (zdo.GetBool("LLA_EventBoss", false)) mult *= EventBossPercent(true) / 100f;
                var players = zdo.GetInt("LLA_Players", 0);
                // Adds a share per extra player; with 50 percent each and LLA_Players 2 the factor
                // is 1 + 0.5 × 2 = 2.
                if (players > 0) mult *= 1f + Mathf.Max(0f, Plugin.HealthPerExtraPlayer.Value) / 100f * players;
                // Changes nothing when the combined factor is about 1.
                if (!Mathf.Approximately(mult, 1f)) __instance.SetMaxHealth(__instance.GetMaxHealth() * mult);
            }
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class Patch_Register
        {
            private static void Postfix()
            {
                // Registers both RPCs when a game starts so routed calls from creature owners find
                // a handler.
                ZRoutedRpc.instance.Register<float>(ReflectRpc, (sender, amount) => ReflectLocal(amount));
                ZRoutedRpc.instance.Register<Vector3>(PullRpc, (sender, dest) => Plugin.Instance.StartCoroutine(PullLocal(dest)));
                // Forces the timer to reload for whichever local player comes next.
                _timerLoadedFor = null;
            }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class Patch_Timer
        {
            private static void Postfix(Player __instance)
            {
                // Counts down only for the local player and only while both uniques and enemy
                // features are enabled.
                if (__instance != Player.m_localPlayer || !S.Enabled || !Data.Enabled) return;
                if (_timerLoadedFor != __instance) LoadTimer(__instance);
                if (_ready || Paused(__instance)) return;
                // Counts down by real frame time; no countdown happens while paused or after
                // reaching ready.
                _left -= Time.deltaTime;
                if (_left <= 0f)
                {
                    _ready = true;
                    Plugin.Debug("[Enemies] Unique enemy timer done: the next natural spawn nearby becomes a unique enemy.");
                }
                // Saves every 10 seconds instead of every frame.
                if (Time.time >= _saveAt) SaveTimer(__instance);
            }
        }

        [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
        private static class Patch_NaturalSpawn
        {
            /// <summary>
            /// Event spawns are never captured, so only natural spawns can become uniques.
            /// </summary>
            private static void Prefix(bool eventSpawner)
            {
                _inSpawn = !eventSpawner;
                _spawned = null;
            }

            /// <summary>
            /// Runs after the spawn; Awake has placed the first non-player creature created during
            /// it in _spawned.
            /// </summary>
            private static void Postfix(Vector3 spawnPoint)
            {
                var c = _spawned;
                // Clears the capture state before any check can return, so a later Awake cannot be
                // caught by mistake.
                _inSpawn = false;
                _spawned = null;
                try
                {
                    var p = Player.m_localPlayer;
                    if (!_ready || c == null || p == null || !S.Enabled || !Data.Enabled) return;
                    // The spawn must land within S.Range of the local player, and a paused player
                    // gets no unique.
                    if (Paused(p) || Vector3.Distance(p.transform.position, spawnPoint) > S.Range) return;
                    if (c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner()) return;
                    var zdo = c.m_nview.GetZDO();
                    // Creatures that already have stars are skipped, so existing uniques are never
                    // marked twice.
                    if (zdo.GetInt("LLA_Stars", 0) != 0 || !EnemyScaling.Eligible(c, zdo)) return;
                    zdo.Set("LLA_Unique", true);
                    // Marking a unique uses up the ready state and starts a new countdown, saved
                    // at once.
                    _ready = false;
                    _left = NewTimer();
                    SaveTimer(p);
                    Plugin.Debug(string.Format("[Enemies] {0} spawned as a unique enemy; next in {1:0} minutes.", Utils.GetPrefabName(c.gameObject), _left / 60f));
                }
                catch (Exception e) { Plugin.Log.LogWarning("Unique enemies: " + e.Message); }
            }
        }

        [HarmonyPatch(typeof(Character), "Awake")]
        private static class Patch_Awake
        {
            private static void Postfix(Character __instance)
            {
                // Keeps only the first non-player awakened during the spawn, as a group spawn can
                // create several.
                if (_inSpawn && _spawned == null && !__instance.IsPlayer()) _spawned = __instance;
            }
        }

        [HarmonyPatch(typeof(CreatureSpawner), "Spawn")]
        private static class Patch_DungeonSpawn
        {
            private static void Postfix(CreatureSpawner __instance, ZNetView __result)
            {
                try
                {
                    if (__result == null || !S.Enabled || !Data.Enabled || __instance.m_nview == null || !__instance.m_nview.IsValid()) return;
                    if (!Character.InInterior(__instance.transform.position)) return;
                    var spawnerZdo = __instance.m_nview.GetZDO();
                    // The first spawn in an undecided spawner runs the zone-wide draw; after that
                    // the stored pick is read.
                    if (spawnerZdo.GetInt(KeyPick, 0) == 0) Decide(__instance);
                    // Only spawners picked with 1 make uniques; 2 means never, and 3 means its
                    // unique has already died.
                    if (spawnerZdo.GetInt(KeyPick, 0) != 1) return;
                    var c = __result.GetComponent<Character>();
                    if (c == null || !__result.IsValid()) return;
                    var zdo = __result.GetZDO();
                    if (!EnemyScaling.Eligible(c, zdo)) return;
                    zdo.Set("LLA_Unique", true);
                    // Records the spawner on the creature so its death can close that spawner.
                    zdo.Set(KeySource, spawnerZdo.m_uid);
                }
                catch (Exception e) { Plugin.Log.LogWarning("Unique enemies (dungeon): " + e.Message); }
            }
        }

        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class Patch_Death
        {
            /// <summary>
            /// Runs before death is handled; a dead dungeon unique marks its spawner 3, so that
            /// spawner never makes another unique.
            /// </summary>
            private static void Prefix(Character __instance)
            {
                if (__instance.IsPlayer() || __instance.m_nview == null || !__instance.m_nview.IsValid()) return;
                var zdo = __instance.m_nview.GetZDO();
                if (!zdo.GetBool("LLA_Unique", false)) return;
                var source = zdo.GetZDOID(KeySource);
                if (source == ZDOID.None || ZDOMan.instance == null) return;
                ZDOMan.instance.GetZDO(source)?.Set(KeyPick.GetStableHashCode(), 3, true);
            }
        }
    }
}
