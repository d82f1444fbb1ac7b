/*
 * Runs one world event from start to finish. Init looks up the event's type settings and biome
 * creature list, announces the event and spawns the opening group according to the type name: a
 * champion, a boss, a shrine followed by a wave, or a plain wave, while an ambush waits. Update
 * then ticks twice a second. It records nearby living players, fails the event when nobody stays
 * near, and decides wins from how many spawned creatures remain. Spawn registers every creature in
 * _tracked, and Track prunes the dead ones while remembering the highest star level defeated.
 * Finish acts only once: it places reward chests on a win, reports the outcome to WorldEvents and
 * destroys this runner's GameObject.
 */
using System.Collections.Generic;
using LegendaryLoot.Data;
using UnityEngine;
using EventType = LegendaryLoot.Data.EventType;
namespace LegendaryLoot.Events
{
    public class EventRunner : MonoBehaviour
    {
        /// <summary>
        /// Shared event configuration, read from DataStore on every access.
        /// </summary>
        private static EventFile Data => DataStore.Events;
        private WorldEvent _ev;
        private EventType _type;
        private BiomeCreatures _creatures;
        /// <summary>
        /// Spawned creatures keyed by network id, each valued by its last seen star count (level
        /// minus one); being a key is what counts as alive.
        /// </summary>
        private readonly Dictionary<ZDOID, int> _tracked = new Dictionary<ZDOID, int>();
        /// <summary>
        /// Every player ever seen near the event. It never shrinks, and it decides both the reward
        /// chests and the Extra scaling.
        /// </summary>
        private readonly Dictionary<long, string> _players = new Dictionary<long, string>();
        private ZDOID _champion = ZDOID.None;
        /// <summary>
        /// Stays None except in Defend events, which lets Finish skip shrine removal.
        /// </summary>
        private ZDOID _shrine = ZDOID.None;
        /// <summary>
        /// Lowest shrine health fraction already announced; starting at 1 lets the half and quarter
        /// warnings each fire at most once.
        /// </summary>
        private float _shrineWarned = 1f;
        /// <summary>
        /// Highest star count among tracked creatures that died or vanished, handed to the reward
        /// chests.
        /// </summary>
        private int _maxStars;
        /// <summary>
        /// Current wave index; -1 means nothing has spawned yet, and the Boss and Champion win
        /// checks wait until it is past that.
        /// </summary>
        private int _wave = -1;
        private float _lastNear;
        private float _started;
        private float _next;
        private bool _sprung;
        /// <summary>
        /// Set by Finish; it stops Update and turns later Finish calls into no-ops.
        /// </summary>
        private bool _done;
        /// <summary>
        /// Update relies on every field set here, so this must run before the first tick.
        /// </summary>
        public void Init(WorldEvent ev)
        {
            _ev = ev;
            // An unknown type leaves _type null, so the next line falls back to default settings;
            // an unknown biome leaves _creatures null, and the event fails at once.
            Data.Types.TryGetValue(ev.Type, out _type);
            Data.Biomes.TryGetValue(ev.Biome, out _creatures);
            _type = _type ?? new EventType();
            // Both clocks start now, so the leave timeout runs even if nobody has been seen yet.
            _started = _lastNear = Time.time;
            if (_creatures == null || _creatures.Creatures.Count == 0)
            {
                Finish(false);
                return;
            }
            // Example: a "Horde" type with no Start text announces "Horde!".
            string start = string.IsNullOrEmpty(_type.Start) ? ev.Type + "!" : _type.Start;
            // An ambush stays silent here; Update announces it when it springs.
            if (ev.Type != "Ambush")
                WorldEvents.Say(ev.Pos, start);
            if (ev.Type == "Champion")
                SpawnChampion();
            else if (ev.Type == "Boss")
                SpawnBoss();
            else if (ev.Type == "Defend")
            {
                // A Defend event cannot run without its shrine, so a failed shrine spawn fails the
                // event before any wave.
                if (SpawnWard()) NextWave(ev.Pos);
                else Finish(false);
            }
            else if (ev.Type != "Ambush" && ev.Type != "Defend")
                NextWave(ev.Pos);
            Plugin.Debug(string.Format("[Events] Running {0} #{1}.", ev.Type, ev.Id));
        }

        void Update()
        {
            // Throttles the logic to every half second, and stops it entirely once finished.
            if (_done || Time.time < _next)
                return;
            _next = Time.time + 0.5f;
            var near = new List<Player>();
            Player.GetPlayersInRange(_ev.Pos, Data.LeaveRange, near);
            foreach (var p in near)
            {
                if (p == null || p.IsDead())
                    continue;
                // Dead players neither join the reward list nor keep the event alive.
                _players[p.GetPlayerID()] = p.GetPlayerName();
                _lastNear = Time.time;
            }
            // Fails once no living player has been within LeaveRange for more than LeaveSeconds,
            // or 1200 seconds after the start regardless.
            if (Time.time - _lastNear > Data.LeaveSeconds || Time.time - _started > 1200f)
            {
                Finish(false);
                return;
            }
            // Until sprung, an ambush only watches for the first living player within TriggerRange
            // on the horizontal plane, then spawns its wave around that player instead of the
            // event centre.
            if (_ev.Type == "Ambush" && !_sprung)
            {
                foreach (var p in near)
                {
                    if (p != null && !p.IsDead() && WorldEvents.Flat(p.transform.position, _ev.Pos) <= _type.TriggerRange)
                    {
                        _sprung = true;
                        WorldEvents.Say(_ev.Pos, string.IsNullOrEmpty(_type.Start) ? "Ambush!" : _type.Start);
                        NextWave(p.transform.position);
                        break;
                    }
                }
                // Returns even after springing, so the new wave is first counted on the next tick.
                return;
            }
            int alive = Track();
            // When the shrine is gone, WardCheck has already failed the event.
            if (_ev.Type == "Defend" && !WardCheck())
                return;
            switch (_ev.Type)
            {
                case "Boss":
                    // Linked twins join tracking before the count is checked, so a twin keeps the
                    // boss event going after the boss dies.
                    AddTwins();
                    if (alive == 0 && _wave >= 0)
                        Finish(true);
                    break;
                case "Champion":
                    // The champion wins once Track has dropped its id; escorts left alive do not
                    // matter.
                    if (!_tracked.ContainsKey(_champion) && _wave >= 0)
                        Finish(true);
                    break;
                default:
                    if (alive <= 0)
                    {
                        // Example: with Waves [3, 5], clearing wave 0 gives 0 + 1 < 2, so wave 1
                        // spawns and "Wave 2 of 2!" is announced. Clearing that gives 2 < 2, which
                        // is false, so the event is won. With no Waves, Max(1, 0) allows a single
                        // wave.
                        if (_wave + 1 < Mathf.Max(1, _type.Waves.Count))
                        {
                            NextWave(_ev.Pos);
                            WorldEvents.Say(_ev.Pos, string.Format("Wave {0} of {1}!", _wave + 1, _type.Waves.Count));
                        }
                        else Finish(true);
                    }
                    break;
            }
        }

        /// <summary>
        /// Counts tracked creatures still alive and drops the rest. It loops over a copy of the
        /// keys because entries are changed and removed inside the loop.
        /// </summary>
        private int Track()
        {
            int alive = 0;
            foreach (ZDOID id in new List<ZDOID>(_tracked.Keys))
            {
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
                Character c = go != null ? go.GetComponent<Character>() : null;
                bool gone;
                if (c != null)
                {
                    // A loaded creature is gone when dead or at zero health; otherwise its star
                    // count is refreshed, so level 3 is stored as 2.
                    gone = c.IsDead() || c.GetHealth() <= 0f;
                    if (!gone)
                        _tracked[id] = Mathf.Max(0, c.GetLevel() - 1);
                }
                else
                    gone = ZDOMan.instance == null || ZDOMan.instance.GetZDO(id) == null;
                if (gone)
                {
                    // The last stored stars count toward _maxStars even for a creature that
                    // vanished rather than died.
                    _maxStars = Mathf.Max(_maxStars, _tracked[id]);
                    _tracked.Remove(id);
                    continue;
                }
                alive++;
            }
            return alive;
        }

        private int Extra()
        {
            // Extra creatures for each recorded player beyond the first. Example: 3 players with
            // PerExtraPlayer 0.75 gives RoundToInt(1.5) = 2.
            return Mathf.RoundToInt(Mathf.Max(0, _players.Count - 1) * _type.PerExtraPlayer);
        }

        private void NextWave(Vector3 around)
        {
            _wave++;
            // Waves past the end of the list repeat the last entry's size. With no list, the base
            // size is 4.
            int count = (_type.Waves.Count > 0 ? _type.Waves[Mathf.Clamp(_wave, 0, _type.Waves.Count - 1)] : 4) + Extra();
            if (_ev.Type == "Horde")
                count = Enemies.EnemyCount.Multiply(count);
            bool close = _ev.Type == "Ambush";
            bool siege = _ev.Type == "Defend";
            StaticTarget shrine = null;
            if (siege)
            {
                GameObject sObj = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(_shrine) : null;
                shrine = sObj != null ? sObj.GetComponent<StaticTarget>() : null;
            }
            // Defend raiders appear on a ring of WaveDistance ± 4 m with WaveDistance at least 12,
            // so 20 gives 16 to 24 m. Ambush uses 7 to 11 m, and other types 10 to 18 m.
            float waveDistance = Mathf.Max(12f, _type.WaveDistance);
            for (int i = 0; i < count; i++)
            {
                // Init guaranteed this list is non-empty.
                string name = _creatures.Creatures[Random.Range(0, _creatures.Creatures.Count)];
                Character c = siege ? Spawn(name, around, waveDistance - 4f, waveDistance + 4f, false) : Spawn(name, around, close ? 7f : 10f, close ? 11f : 18f, false);
                MonsterAI ai = c != null ? c.GetComponent<MonsterAI>() : null;
                if (ai != null && shrine != null)
                    ai.m_targetStatic = shrine;
                // The stored shrine id is what Raiders' UpdateTarget patch reads to keep the
                // raider attacking the shrine.
                if (c != null && siege)
                    c.m_nview.GetZDO().Set(Raiders.KeyTarget, _shrine);
            }
        }

        private void SpawnChampion()
        {
            // Marks the event as started for the Champion win check.
            _wave = 0;
            // Falls back to ordinary creatures when the biome lists no champions.
            List<string> pool = _creatures.Champions.Count > 0 ? _creatures.Champions : _creatures.Creatures;
            Character champ = Spawn(pool[Random.Range(0, pool.Count)], _ev.Pos, 0f, 2f, true);
            // Without a champion there is nothing to win, so the event fails.
            if (champ == null)
            {
                Finish(false);
                return;
            }
            _champion = champ.m_nview.GetZDO().m_uid;
            int escorts = Mathf.Max(0, _type.Escorts) + Extra();
            for (int i = 0; i < escorts; i++)
                Spawn(_creatures.Creatures[Random.Range(0, _creatures.Creatures.Count)], _ev.Pos, 4f, 9f, false);
        }

        /// <summary>
        /// Builds the Defend shrine from the guard_stone prefab and returns false if it cannot
        /// exist as a networked object.
        /// </summary>
        private bool SpawnWard()
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("guard_stone") : null;
            if (prefab == null)
                return false;
            GameObject holder = new GameObject("LLA_WardHolder");
            holder.SetActive(false);
            // Instantiating under an inactive holder keeps the copy's components from waking
            // before the ward area and random spawn components are stripped.
            GameObject go = Object.Instantiate(prefab, holder.transform);
            foreach (PrivateArea a in go.GetComponentsInChildren<PrivateArea>(true))
                Object.DestroyImmediate(a);
            foreach (RandomSpawn s in go.GetComponentsInChildren<RandomSpawn>(true))
                Object.DestroyImmediate(s);
            Piece piece = go.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_name = "Shrine of Protection";
                piece.m_canBeRemoved = false;
                piece.m_primaryTarget = true;
                piece.m_randomTarget = true;
            }
            WearNTear wnt = go.GetComponent<WearNTear>();
            float max = 300f;
            float tierHealth;
            // An exact biome entry wins and may go below 300. Otherwise the result is the largest
            // entry whose biome step is at most the event step, never below 300. Example: entries
            // at steps 0 and 2 with 200 and 800, and event step 1, give 300.
            if (_type.ShrineHealth != null && _type.ShrineHealth.TryGetValue(_ev.Biome, out tierHealth))
                max = tierHealth;
            else if (_type.ShrineHealth != null)
                foreach (var kv in _type.ShrineHealth)
                    if (DataStore.Loot.BiomeStep(kv.Key) <= _ev.Step)
                        max = Mathf.Max(max, kv.Value);
            max = Mathf.Max(50f, max);
            if (wnt != null)
            {
                wnt.m_health = max;
                wnt.m_noRoofWear = false;
                wnt.m_noSupportWear = false;
            }
            Vector3 pos = _ev.Pos;
            float ground;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(pos, out ground))
                pos.y = ground;
            go.transform.position = pos;
            go.transform.SetParent(null, true);
            Object.Destroy(holder);
            ZNetView nview = go.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
            {
                Object.Destroy(go);
                return false;
            }
            // KeyWardMax is what Raiders uses to recognise this object as a shrine and to restore
            // its health when it loads.
            nview.GetZDO().Set("LLA_Event", _ev.Id);
            nview.GetZDO().Set(Raiders.KeyWardMax, max);
            _shrine = nview.GetZDO().m_uid;
            Raiders.SetupWard(go);
            GameObject glow = new GameObject("LLA_WardGlow");
            glow.transform.SetParent(go.transform, false);
            glow.transform.localPosition = Vector3.up * 2f;
            Light light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(0.35f, 0.65f, 1f);
            light.range = 10f;
            light.intensity = 2.5f;
            LightShaft.Mark(go, Core.Tier.Magic);
            return true;
        }

        /// <summary>
        /// Returns false after failing the event once the shrine has no loaded instance and no ZDO;
        /// an unloaded but existing shrine still counts as standing.
        /// </summary>
        private bool WardCheck()
        {
            GameObject obj = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(_shrine) : null;
            WearNTear wnt = obj != null ? obj.GetComponent<WearNTear>() : null;
            if (obj == null && (ZDOMan.instance == null || ZDOMan.instance.GetZDO(_shrine) == null))
            {
                WorldEvents.Say(_ev.Pos, "The Shrine of Protection has fallen!");
                Finish(false);
                return false;
            }
            if (wnt != null)
            {
                float pct = wnt.GetHealthPercentage();
                // The quarter check comes first. A drop straight from above half to below a
                // quarter announces only the quarter warning, and the lowered _shrineWarned then
                // also suppresses the half warning.
                if (pct <= 0.25f && _shrineWarned > 0.25f)
                {
                    _shrineWarned = 0.25f;
                    WorldEvents.Say(_ev.Pos, "The shrine is about to fall!");
                }
                else if (pct <= 0.5f && _shrineWarned > 0.5f)
                {
                    _shrineWarned = 0.5f;
                    WorldEvents.Say(_ev.Pos, "The shrine is at half strength!");
                }
            }
            return true;
        }

        private void SpawnBoss()
        {
            _wave = 0;
            var pool = new List<string>();
            // Collects bosses from the biomes between Step - TiersLower and Step in BiomeOrder.
            // Example: Step 3 with TiersLower 1 checks steps 2 and 3; biomes without a boss entry
            // are skipped.
            for (int s = Mathf.Max(0, _ev.Step - Mathf.Max(0, _type.TiersLower)); s <= _ev.Step; s++)
            {
                string biome = s < DataStore.Loot.BiomeOrder.Count ? DataStore.Loot.BiomeOrder[s] : null;
                string name;
                if (biome == null || !Data.Bosses.TryGetValue(biome, out name) || string.IsNullOrEmpty(name))
                    continue;
                pool.Add(name);
            }
            if (pool.Count == 0)
            {
                Finish(false);
                return;
            }
            Character boss = Spawn(pool[Random.Range(0, pool.Count)], _ev.Pos, 0f, 3f, false);
            if (boss == null)
            {
                Finish(false);
                return;
            }
            boss.m_nview.GetZDO().Set("LLA_EventBoss", true);
            // An empty key means killing this boss sets no global key.
            boss.m_defeatSetGlobalKey = "";
        }

        /// <summary>
        /// Runs every Boss tick, so a twin whose link appears later is still picked up; new twins
        /// start at 0 stars.
        /// </summary>
        private void AddTwins()
        {
            foreach (ZDOID id in new List<ZDOID>(_tracked.Keys))
            {
                ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
                if (zdo == null)
                    continue;
                ZDOID twin = zdo.GetZDOID("LLA_Twin");
                if (twin != ZDOID.None && !_tracked.ContainsKey(twin) && ZDOMan.instance.GetZDO(twin) != null)
                    _tracked[twin] = 0;
            }
        }

        /// <summary>
        /// Places the creature at a random angle and a distance between minDist and maxDist on the
        /// horizontal plane, snaps it to solid ground, then lifts it 0.5 m. Returns null if the
        /// prefab is missing or has no valid network view.
        /// </summary>
        private Character Spawn(string prefabName, Vector3 around, float minDist, float maxDist, bool champion)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (prefab == null)
            {
                Plugin.Log.LogWarning("World events: no creature called " + prefabName + ".");
                return null;
            }
            float angle = Random.value * Mathf.PI * 2f;
            float dist = Random.Range(minDist, maxDist);
            Vector3 pos = around + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * dist;
            float ground;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(pos, out ground))
                pos.y = ground;
            pos.y += 0.5f;
            GameObject go = Object.Instantiate(prefab, pos, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            Character c = go.GetComponent<Character>();
            if (c == null || c.m_nview == null || !c.m_nview.IsValid())
                return null;
            ZDO zdo = c.m_nview.GetZDO();
            zdo.Set("LLA_Event", _ev.Id);
            if (champion)
                zdo.Set("LLA_Unique", true);
            BaseAI ai = go.GetComponent<BaseAI>();
            if (ai != null)
            {
                // Spawned creatures hunt players and start alerted.
                ai.SetHuntPlayer(true);
                ai.SetAlerted(true);
            }
            // Every successful spawn is tracked, and that tracking is what Update's win checks
            // count.
            _tracked[zdo.m_uid] = 0;
            return c;
        }

        private void Finish(bool won)
        {
            if (_done)
                return;
            _done = true;
            if (won)
            {
                Vector3 chest = _ev.Circle;
                float ground;
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(chest, out ground))
                    chest.y = ground;
                // A chest spot less than 0.5 m above water level moves to the event position.
                if (ZoneSystem.instance != null && chest.y < ZoneSystem.instance.m_waterLevel + 0.5f)
                    chest = _ev.Pos;
                int n = 0;
                int total = Mathf.Max(1, _players.Count);
                foreach (KeyValuePair<long, string> kv in _players)
                {
                    float ang = n++ * Mathf.PI * 2f / total;
                    // Chests are spread evenly on a 2.5 m circle, so 4 players get 0°, 90°, 180°
                    // and 270°; a single player's chest sits at the centre. The Max(1, ...) only
                    // guards the division, and with no recorded players no chest is placed.
                    Vector3 at = chest + (total > 1 ? new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * 2.5f : Vector3.zero);
                    WorldEvents.RewardChest(_ev, at, kv.Key, kv.Value, _maxStars);
                }
                WorldEvents.Say(_ev.Pos, "Event complete! Your reward chest awaits.");
                if (_shrine != ZDOID.None)
                {
                    GameObject shrine = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(_shrine) : null;
                    if (shrine != null && ZNetScene.instance != null)
                        ZNetScene.instance.Destroy(shrine);
                }
            }
            else
                WorldEvents.Say(_ev.Pos, "The event has failed.");
            Plugin.Debug(string.Format("[Events] {0} #{1} {2}; highest star defeated {3}, {4} players.",
                _ev.Type, _ev.Id, won ? "won" : "failed", _maxStars, _players.Count));
            WorldEvents.Finished(_ev, won);
            // Removes this runner, so any later call does nothing.
            Destroy(gameObject);
        }
    }
}
