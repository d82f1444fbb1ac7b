/*
 * Runs timed hunts against the local player. A Harmony postfix on Game.Start resets the roll timer
 * and the current hunt, and it creates one persistent driver whose Update calls Tick about once a
 * second. Tick either advances the running HuntRun or, once the roll interval has passed and
 * CanHunt finds nothing in the way, rolls Chance and calls Start. Start picks an apex entry or a
 * pack from the per-biome tables, spawns the creatures through HuntRun.Spawn and stores the run in
 * _run, the only state kept between ticks. HuntRun.Update returns true when the hunt ends, won or
 * not, and Tick then drops it; Debug calls Start directly with a forced kind.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LegendaryLoot.Data;
using LegendaryLoot.Enemies;
using UnityEngine;

namespace LegendaryLoot.Events
{
    /// <summary>
    /// The Hunted.
    ///
    /// Every few minutes, out in the open and away from a base, a roll may
    /// start a hunt. Usually a pack from the biome you are standing in. More
    /// rarely an apex predator from that biome's rows, with its escort. It may
    /// instead come from a biome further up, and when the biome has none the
    /// rows below are used.
    ///
    /// The hunt is won when every hunter is dead, and the players caught in it
    /// get reward chests. Dying, losing the hunters for too long or running out
    /// of time ends it without a win. All of it lives in the Hunted settings file.
    /// </summary>
    public static class Hunted
    {
        /// <summary>
        /// The one object carrying Driver. It is marked DontDestroyOnLoad and kept across
        /// Game.Start calls, so the postfix never makes a second driver.
        /// </summary>
        static GameObject _driver;
        /// <summary>
        /// Time.time of the next roll. A negative value means none is scheduled yet, so the first
        /// eligible tick only schedules a roll and does not roll.
        /// </summary>
        static float _nextRoll = -1f;
        /// <summary>
        /// The hunt in progress, or null. While it is set, Tick does not roll and Debug refuses to
        /// start another hunt.
        /// </summary>
        static HuntRun _run;
        /// <summary>
        /// Grows by one for each Start that reaches a run, even if that start then fails. Every
        /// hunter is tagged with this value, and its negation becomes the reward event's id.
        /// </summary>
        static int _nextId = 1;
        /// <summary>
        /// ZDO key for a hunter's rolled star count plus one. It is written only when stars were
        /// rolled.
        /// </summary>
        public const string KeyStars = "LLA_HuntStars";
        /// <summary>
        /// ZDO key holding the id of the hunt a creature belongs to.
        /// </summary>
        public const string KeyHunt = "LLA_Hunt";
        /// <summary>
        /// ZDO key set to true only on the apex creature, not on its escort.
        /// </summary>
        public const string KeyApex = "LLA_Apex";

        /// <summary>
        /// Falls back to a fresh default HuntedSettings when no Hunted section is loaded, so
        /// callers need no null checks. The fallback is a new object on every read.
        /// </summary>
        static HuntedSettings S
        {
            get
            {
                return DataStore.Events.Hunted ?? new HuntedSettings();
            }
        }

        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        static class Patch_Start
        {
            static void Postfix()
            {
                // A new game starts with a fresh interval and no hunt carried over from the last
                // world.
                _nextRoll = -1f;
                _run = null;
                if (_driver != null)
                {
                    return;
                }
                _driver = new GameObject("LLA_Hunted");
                UnityEngine.Object.DontDestroyOnLoad(_driver);
                _driver.AddComponent<Driver>();
            }
        }

        class Driver : MonoBehaviour
        {
            float _next;

            /// <summary>
            /// Throttles Tick to one call per second of Time.time. _next starts at 0, so the first
            /// frame ticks at once.
            /// </summary>
            void Update()
            {
                if (Time.time < _next)
                {
                    return;
                }
                _next = Time.time + 1f;
                // Logs any exception instead of letting it escape, so one failed tick does not
                // stop the next one a second later.
                try
                {
                    Tick();
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning(string.Format("Hunted: {0}", e));
                }
            }
        }

        /// <summary>
        /// Roll every so many minutes, when nothing keeps the player from
        /// being hunted. A running hunt is updated instead.
        /// </summary>
        static void Tick()
        {
            Player p = Player.m_localPlayer;
            // With no player or world systems, the hunt is dropped without End, so no message and
            // no reward.
            if (p == null || ZNetScene.instance == null || WorldGenerator.instance == null)
            {
                _run = null;
                return;
            }
            // The roll timer is left alone during a hunt. If the hunt outlasts the interval, a
            // roll can follow as soon as it ends.
            if (_run != null)
            {
                if (_run.Update(p))
                {
                    _run = null;
                }
                return;
            }
            // While the feature is disabled, _nextRoll keeps its value and simply waits.
            if (!DataStore.Events.Enabled || !S.Enabled)
            {
                return;
            }
            if (_nextRoll < 0f)
            {
                // Example: Minutes 4 gives 240 s. Anything below 0.5 is clamped to 30 s.
                _nextRoll = Time.time + Mathf.Max(0.5f, S.Minutes) * 60f;
                return;
            }
            if (Time.time < _nextRoll)
            {
                return;
            }
            // The next roll is scheduled before the checks, so a skipped or failed roll still
            // waits a full interval.
            _nextRoll = Time.time + Mathf.Max(0.5f, S.Minutes) * 60f;
            string why;
            if (!CanHunt(p, out why))
            {
                Plugin.Debug("[Hunted] Roll skipped: " + why + ".");
                return;
            }
            // Chance is a percentage. With Chance 25 a hunt starts when value*100 lands below 25;
            // 0 never starts one and 100 or more always does.
            if (UnityEngine.Random.value * 100f >= S.Chance)
            {
                return;
            }
            // Start's returned message is ignored here. A failed start just leaves _run null until
            // the next roll.
            Start(p, null);
        }

        /// <summary>
        /// Checks the blockers in order and reports the first one found; why stays null, and the
        /// result is true, only when none apply.
        /// </summary>
        static bool CanHunt(Player p, out string why)
        {
            why = null;
            Vector3 pos = p.transform.position;
            if (p.IsDead() || p.IsTeleporting() || p.InBed() || p.IsSleeping() || p.InDebugFlyMode())
            {
                why = "busy";
            }
            else if (p.InInterior())
            {
                why = "indoors";
            }
            else if (p.IsAttachedToShip() || p.GetControlledShip() != null || p.IsSwimming())
            {
                why = "at sea";
            }
            else if (AtBase(pos))
            {
                why = "at a base";
            }
            else if (RandEventSystem.HaveActiveEvent())
            {
                why = "a raid is on";
            }
            else if (BiomeStep(pos) < 0)
            {
                why = "no biome";
            }
            return why == null;
        }

        static bool AtBase(Vector3 pos)
        {
            // A negative BaseDistance counts as 0. The position is at a base if it is within that
            // range of a player-base area, a fire area, or any piece placed by a player.
            float d = Mathf.Max(0f, S.BaseDistance);
            if (EffectArea.IsPointInsideArea(pos, EffectArea.Type.PlayerBase, d) != null)
            {
                return true;
            }
            if (EffectArea.IsPointInsideArea(pos, EffectArea.Type.Fire, d) != null)
            {
                return true;
            }
            List<Piece> found = new List<Piece>();
            Piece.GetAllPiecesInRadius(pos, d, found);
            foreach (Piece piece in found)
            {
                if (piece != null && piece.IsPlacedByPlayer())
                {
                    return true;
                }
            }
            return false;
        }

        static string BiomeName(Vector3 pos)
        {
            Heightmap.Biome b = WorldGenerator.instance.GetBiome(pos);
            return b.ToString();
        }

        static int BiomeStep(Vector3 pos)
        {
            string biome = BiomeName(pos);
            // Ocean gives -1 whatever the loot table says, so CanHunt never rolls there.
            if (string.Equals(biome, "Ocean", StringComparison.OrdinalIgnoreCase))
            {
                return -1;
            }
            return DataStore.Loot.BiomeStep(biome);
        }

        /// <summary>
        /// A null kind rolls apex or pack by the settings, "apex" forces apex and any other string
        /// forces a pack. The method returns a message for the caller and stores the run in _run
        /// only on success.
        /// </summary>
        static string Start(Player p, string kind)
        {
            Vector3 pos = p.transform.position;
            // A negative step is clamped to 0 so Debug can start a hunt where CanHunt would
            // refuse. The biome then comes from the loot order, or the raw biome name when the
            // order has none.
            int step = Mathf.Max(0, BiomeStep(pos));
            string biome = DataStore.Loot.BiomeAt(step) ?? BiomeName(pos);
            List<HuntPick> apexRows = PicksFor(S.Predators, biome);
            // A forced apex skips both the ApexChance roll and the check for rows, so the search
            // below may still find none.
            bool apex = kind == "apex" || (kind == null && apexRows.Count > 0 && UnityEngine.Random.value * 100f < S.ApexChance);
            if (apex)
            {
                // The chance to be hunted by the apex of a biome further up:
                // the first biome above with rows becomes the pool.
                if (!S.NoNextZone.Exists(delegate (string n) { return string.Equals(n, biome, StringComparison.OrdinalIgnoreCase); }) && UnityEngine.Random.value * 100f < S.NextZoneChance)
                {
                    // Example: at step 2 the loop checks steps 3, 4 and upward and takes the first
                    // biome with rows.
                    for (int up = step + 1; up < DataStore.Loot.BiomeOrder.Count; up++)
                    {
                        List<HuntPick> next = PicksFor(S.Predators, DataStore.Loot.BiomeOrder[up]);
                        if (next.Count > 0)
                        {
                            apexRows = next;
                            break;
                        }
                    }
                }
                // Runs only while the pool is still empty, so a pool found above is kept.
                // Otherwise it walks down from step-1 to 0.
                for (int down = step - 1; down >= 0 && apexRows.Count == 0; down--)
                {
                    apexRows = PicksFor(S.Predators, DataStore.Loot.BiomeOrder[down]);
                }
                if (apexRows.Count == 0)
                {
                    return "No apex predators listed for this biome or below.";
                }
            }
            // The run is built before spawning because Spawn writes the run's Id onto every
            // hunter.
            HuntRun run = new HuntRun();
            run.Id = _nextId++;
            run.Hunted = p;
            run.Step = step;
            run.Biome = biome;
            run.Apex = apex;
            run.Started = Time.time;
            run.LastSeen = Time.time;
            if (apex)
            {
                HuntPick pick = Pick(apexRows);
                if (pick == null || pick.Creatures.Count == 0)
                {
                    return "Empty predator entry.";
                }
                string prefab = pick.Creatures[UnityEngine.Random.Range(0, pick.Creatures.Count)];
                // Stars from the entry's range, or none when it sets none.
                int stars = pick.MinStars >= 0 ? UnityEngine.Random.Range(pick.MinStars, Mathf.Max(pick.MinStars, pick.MaxStars) + 1) : -1;
                Character apexCharacter = run.Spawn(prefab, pos, true, stars);
                if (apexCharacter == null)
                {
                    return "Couldn't spawn " + prefab + ".";
                }
                foreach (string ally in pick.With)
                {
                    // The escort lands 3 to 6 m around the apex rather than the player, with no
                    // stars and no apex mark.
                    run.Spawn(ally, apexCharacter.transform.position, false, -1, 3f, 6f);
                }
                p.Message(MessageHud.MessageType.Center, S.ApexStart);
                if (!string.IsNullOrEmpty(S.ApexSubtitle))
                {
                    p.Message(MessageHud.MessageType.TopLeft, S.ApexSubtitle);
                }
                Plugin.Debug("[Hunted] Apex " + prefab + (stars >= 0 ? string.Format(" ({0} stars)", stars) : "") + " hunts " + p.GetPlayerName() + " in the " + biome + ".");
            }
            else
            {
                List<HuntPick> packRows = PicksFor(S.Packs, biome);
                HuntPick row = Pick(packRows);
                if (row != null && row.Creatures.Count > 0)
                {
                    // One row from this biome's packs, each creature with its
                    // own star roll.
                    int n = EnemyCount.Multiply(UnityEngine.Random.Range(Mathf.Max(1, row.Min), Mathf.Max(row.Min, row.Max) + 1));
                    for (int i = 0; i < n; i++)
                    {
                        int starsHere = row.MinStars >= 0 ? UnityEngine.Random.Range(row.MinStars, Mathf.Max(row.MinStars, row.MaxStars) + 1) : -1;
                        run.Spawn(row.Creatures[UnityEngine.Random.Range(0, row.Creatures.Count)], pos, false, starsHere);
                    }
                }
                else
                {
                    // With no pack rows, the plain creature list for the biome from the events
                    // file is used. Those creatures get no star roll.
                    BiomeCreatures list = Creatures(biome);
                    if (list == null || list.Creatures.Count == 0)
                    {
                        return "No creatures listed for the " + biome + ".";
                    }
                    int n = EnemyCount.Multiply(UnityEngine.Random.Range(Mathf.Max(1, S.MinWave), Mathf.Max(S.MinWave, S.MaxWave) + 1));
                    for (int i = 0; i < n; i++)
                    {
                        run.Spawn(list.Creatures[UnityEngine.Random.Range(0, list.Creatures.Count)], pos, false);
                    }
                }
                // Unknown prefabs and failed spawns are not tracked, so Count can be lower than n,
                // down to zero.
                if (run.Count == 0)
                {
                    return "Nothing could be spawned.";
                }
                p.Message(MessageHud.MessageType.Center, S.Start);
                Plugin.Debug(string.Format("[Hunted] {0} creatures hunt {1} in the {2}.", run.Count, p.GetPlayerName(), biome));
            }
            _run = run;
            return apex ? "An Apex Predator is coming." : "You are being hunted.";
        }

        /// <summary>
        /// Gathers rows from every key that matches the biome case-insensitively. It drops null
        /// rows, rows with zero or negative weight and rows with no creatures, so Pick only ever
        /// sees positive weights.
        /// </summary>
        static List<HuntPick> PicksFor(Dictionary<string, List<HuntPick>> table, string biome)
        {
            List<HuntPick> picks = new List<HuntPick>();
            if (biome != null && table != null)
            {
                foreach (KeyValuePair<string, List<HuntPick>> kv in table)
                {
                    if (!string.Equals(kv.Key, biome, StringComparison.OrdinalIgnoreCase) || kv.Value == null)
                    {
                        continue;
                    }
                    foreach (HuntPick p in kv.Value)
                    {
                        if (p != null && p.Weight > 0f && p.Creatures.Count > 0)
                        {
                            picks.Add(p);
                        }
                    }
                }
            }
            return picks;
        }

        /// <summary>
        /// Weighted pick. Example: weights 1 and 3 give a total of 4; a roll of 2.5 leaves 1.5
        /// after the first row and -1.5 after the second, so the second row wins. The last row
        /// covers float rounding, and an empty list returns null.
        /// </summary>
        static HuntPick Pick(List<HuntPick> list)
        {
            float total = 0f;
            foreach (HuntPick p in list)
            {
                total += p.Weight;
            }
            if (total <= 0f)
            {
                return null;
            }
            float roll = UnityEngine.Random.value * total;
            foreach (HuntPick p in list)
            {
                roll -= p.Weight;
                if (roll <= 0f)
                {
                    return p;
                }
            }
            return list[list.Count - 1];
        }

        static BiomeCreatures Creatures(string biome)
        {
            // Returns the first entry whose key matches case-insensitively.
            foreach (KeyValuePair<string, BiomeCreatures> kv in DataStore.Events.Biomes)
            {
                if (string.Equals(kv.Key, biome, StringComparison.OrdinalIgnoreCase))
                {
                    return kv.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Debug: start a hunt now, next to yourself: lla-hunted [apex|normal].
        /// </summary>
        public static string Debug(string kind)
        {
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                // With no local player the command returns an empty message and starts nothing.
                return "";
            }
            if (_run != null)
            {
                return "A hunt is already on.";
            }
            if (kind != null)
            {
                // Lowercasing lets "APEX" work. A null kind behaves like the timed roll.
                kind = kind.ToLowerInvariant();
            }
            if (kind != null && kind != "apex" && kind != "normal")
            {
                return "Use: lla-hunted [apex|normal]";
            }
            return Start(p, kind);
        }

        /// <summary>
        /// The hunt itself: every hunter is tagged with the hunt's id and
        /// tracked with its stars; the loop sees when the last of them is gone
        /// and hands over the reward.
        /// </summary>
        class HuntRun
        {
            public int Id;
            public int Step;
            public string Biome;
            public bool Apex;
            public Player Hunted;
            public float Started;
            public float LastSeen;
            /// <summary>
            /// Each hunter's ZDOID mapped to its last seen star count (level minus one). A hunter
            /// stays in the map until Update finds it dead or gone.
            /// </summary>
            readonly Dictionary<ZDOID, int> _tracked = new Dictionary<ZDOID, int>();
            /// <summary>
            /// Player id to name for everyone seen alive within 60 m of the hunted during the hunt.
            /// Entries are only ever added, and these players get the reward chests.
            /// </summary>
            readonly Dictionary<long, string> _players = new Dictionary<long, string>();
            /// <summary>
            /// Highest star count among the hunters seen to die, used to rate the reward.
            /// </summary>
            int _maxStars;

            public int Count
            {
                get
                {
                    return _tracked.Count;
                }
            }

            public Character Spawn(string prefabName, Vector3 around, bool apex, int stars = -1, float min = -1f, float max = -1f)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
                if (prefab == null)
                {
                    Plugin.Log.LogWarning("Hunted: no creature called " + prefabName + ".");
                    return null;
                }
                // A negative min or max means "use SpawnMin/SpawnMax", and max is never allowed
                // below min.
                if (min < 0f)
                {
                    min = S.SpawnMin;
                }
                if (max < 0f)
                {
                    max = Mathf.Max(min, S.SpawnMax);
                }
                Vector3 spawn = around;
                // Up to 12 random points on a ring are tried until one stands on ground more than
                // 0.5 m above water. If all of them fail, the last point is used anyway.
                for (int tries = 0; tries < 12; tries++)
                {
                    float a = UnityEngine.Random.value * Mathf.PI * 2f;
                    float d = UnityEngine.Random.Range(min, max);
                    spawn = around + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * d;
                    float gh;
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(spawn, out gh, 1000))
                    {
                        spawn.y = gh;
                    }
                    if (ZoneSystem.instance == null || spawn.y > ZoneSystem.instance.m_waterLevel + 0.5f)
                    {
                        break;
                    }
                }
                // Lifts the spawn half a metre so the creature does not start inside the ground.
                spawn.y += 0.5f;
                GameObject obj = UnityEngine.Object.Instantiate(prefab, spawn, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                Character c = obj.GetComponent<Character>();
                // An object without a valid networked Character returns null and is never tracked.
                if (c == null || c.m_nview == null || !c.m_nview.IsValid())
                {
                    return null;
                }
                ZDO zdo = c.m_nview.GetZDO();
                zdo.Set(KeyHunt, Id);
                if (apex)
                {
                    zdo.Set(KeyApex, true);
                }
                if (stars >= 0)
                {
                    // The game's level 1 means no stars, so the stored value is stars plus one: 2
                    // stars becomes level 3.
                    zdo.Set(KeyStars, stars + 1);
                    c.SetLevel(stars + 1);
                }
                BaseAI ai = obj.GetComponent<BaseAI>();
                if (ai != null)
                {
                    ai.SetHuntPlayer(true);
                    ai.SetAlerted(true);
                }
                MonsterAI mon = obj.GetComponent<MonsterAI>();
                if (mon != null && Hunted != null)
                {
                    mon.m_targetCreature = Hunted;
                }
                // Starts at 0 stars; Update refreshes the value while the hunter is alive.
                _tracked[zdo.m_uid] = 0;
                return c;
            }

            /// <summary>
            /// One second: note the players around, record the stars of the
            /// hunters still alive, then see whether anyone is left standing.
            /// </summary>
            public bool Update(Player p)
            {
                // A changed local player or the hunted's death ends the hunt with FailText.
                if (p != Hunted || p.IsDead())
                {
                    End(false, S.FailText);
                    return true;
                }
                List<Player> near = new List<Player>();
                Player.GetPlayersInRange(p.transform.position, 60f, near);
                foreach (Player q in near)
                {
                    if (q != null && !q.IsDead())
                    {
                        _players[q.GetPlayerID()] = q.GetPlayerName();
                    }
                }
                int alive = 0;
                bool seen = false;
                // Iterates over a copy of the keys because dead hunters are removed inside the
                // loop.
                foreach (ZDOID id in new List<ZDOID>(_tracked.Keys))
                {
                    GameObject obj = ZNetScene.instance.FindInstance(id);
                    Character c = obj != null ? obj.GetComponent<Character>() : null;
                    bool dead;
                    if (c != null)
                    {
                        // A loaded hunter is dead when flagged so or when its health is at zero or
                        // below.
                        dead = c.IsDead() || c.GetHealth() <= 0f;
                        if (!dead)
                        {
                            // Example: level 3 is recorded as 2 stars.
                            _tracked[id] = Mathf.Max(0, c.GetLevel() - 1);
                            if (WorldEvents.Flat(c.transform.position, p.transform.position) < S.EscapeRange)
                            {
                                seen = true;
                            }
                        }
                    }
                    else
                    {
                        // An unloaded hunter counts as dead only once its ZDO is gone. Until then
                        // it stays alive but is never counted as seen.
                        dead = ZDOMan.instance == null || ZDOMan.instance.GetZDO(id) == null;
                    }
                    if (dead)
                    {
                        // The last recorded stars are kept, so a hunter whose level was never read
                        // counts as 0.
                        _maxStars = Mathf.Max(_maxStars, _tracked[id]);
                        _tracked.Remove(id);
                    }
                    else
                    {
                        alive++;
                    }
                }
                if (alive == 0)
                {
                    Win(p);
                    return true;
                }
                if (seen)
                {
                    LastSeen = Time.time;
                }
                // Example: with EscapeSeconds 30, spending more than 30 s with no living hunter
                // within EscapeRange ends the hunt. TimeoutMinutes caps the whole hunt from
                // Started.
                if (Time.time - LastSeen > S.EscapeSeconds || Time.time - Started > S.TimeoutMinutes * 60f)
                {
                    End(false, S.EscapeText);
                    return true;
                }
                return false;
            }

            /// <summary>
            /// A reward chest for each player caught in the hunt, set in a
            /// ring in front of the hunted, rated by the highest star defeated.
            /// </summary>
            void Win(Player p)
            {
                WorldEvent ev = new WorldEvent();
                // The reward event uses the negated hunt id, so hunt 5 becomes -5.
                ev.Id = -Id;
                ev.Type = "Hunted";
                ev.Pos = p.transform.position;
                ev.Circle = p.transform.position;
                ev.Step = Step;
                ev.Biome = Biome;
                int n = 0;
                // count is taken before the hunted is added as a fallback, so a lone player gets
                // count 1.
                int count = Mathf.Max(1, _players.Count);
                Vector3 front = p.transform.position + p.transform.forward * 3f;
                if (_players.Count == 0)
                {
                    _players[p.GetPlayerID()] = p.GetPlayerName();
                }
                foreach (KeyValuePair<long, string> kv in _players)
                {
                    // Example: three players get angles of 0, 120 and 240 degrees, 2.5 m around a
                    // point 3 m in front of the hunted. A single chest sits on that point itself.
                    float a = n++ * Mathf.PI * 2f / count;
                    Vector3 at = front + (count > 1 ? new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 2.5f : Vector3.zero);
                    WorldEvents.RewardChest(ev, at, kv.Key, kv.Value, _maxStars);
                }
                p.Message(MessageHud.MessageType.Center, Apex ? S.ApexWinText : S.WinText);
                Plugin.Debug(string.Format("[Hunted] Won ({0}); highest star defeated {1}, {2} players.", Apex ? "apex" : "pack", _maxStars, _players.Count));
            }

            void End(bool won, string text)
            {
                // Shows the text only while the hunted is alive. Living hunters are left in the
                // world.
                if (Hunted != null && !Hunted.IsDead() && !string.IsNullOrEmpty(text))
                {
                    Hunted.Message(MessageHud.MessageType.Center, text);
                }
                Plugin.Debug("[Hunted] Ended without a win.");
            }
        }
    }
}
