/*
 * Runs world events: the host keeps the list of live events, places new ones around players and
 * retires old ones, and every peer keeps a copy, draws it on the map and starts events when a
 * player walks up. Once a second, Driver runs ServerTick on the host and ClientTick wherever a
 * local player exists. Each change on the host is sent as a full list over ListRpc, and OnList
 * rebuilds Known and the map pins from it. A client asks the host to start a nearby event; the
 * host marks the first asker as owner, and that owner's client runs an EventRunner whose end comes
 * back over EndRpc, removing the event and putting its spot on cooldown. Winning can produce a
 * reward chest locked to one player, which the Container patches enforce.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using LegendaryLoot.Core;
using LegendaryLoot.Data;
using LegendaryLoot.Loot;
using LegendaryLoot.Vendors;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LegendaryLoot.Events
{
    /// World events appear near players on their own. Each shows its region
    /// as a blue circle on the map; walk up to it to start it.
    public static class WorldEvents
    {
        /// <summary>
        /// Routed RPC names, registered in Patch_Start; sender and receiver match on these strings.
        /// </summary>
        private const string ListRpc = "LLA_EvList";
        private const string RequestRpc = "LLA_EvReq";
        private const string StartRpc = "LLA_EvStart";
        private const string EndRpc = "LLA_EvEnd";
        private const string MessageRpc = "LLA_EvMsg";

        public const string KeyEvent = "LLA_Event";
        /// <summary>
        /// ZDO keys on reward chests: KeyChestFor holds the owner's player id, with 0 meaning an
        /// ordinary chest, and KeyChestName holds the name shown to others.
        /// </summary>
        public const string KeyChestFor = "LLA_ChestFor";
        public const string KeyChestName = "LLA_ChestName";
        public const string KeyEventBoss = "LLA_EventBoss";

        /// <summary>
        /// Read through DataStore on every access, so settings replaced there apply from the next
        /// tick.
        /// </summary>
        private static EventFile Data { get { return DataStore.Events; } }
        /// <summary>
        /// Host-only, authoritative list of live events; every peer sees only the copy in Known.
        /// </summary>
        private static readonly List<WorldEvent> Server = new List<WorldEvent>();
        /// <summary>
        /// Spots of faded or ended events, each with the server time in seconds when its cooldown
        /// lapses.
        /// </summary>
        private static readonly List<KeyValuePair<Vector3, double>> Cooldowns = new List<KeyValuePair<Vector3, double>>();
        /// <summary>
        /// Incremented for each event TryPlace or DebugSpawn creates.
        /// </summary>
        private static int _nextId = 1;
        /// <summary>
        /// This peer's copy of the host list, keyed by id and rebuilt on every OnList.
        /// </summary>
        private static readonly Dictionary<int, WorldEvent> Known = new Dictionary<int, WorldEvent>();
        /// <summary>
        /// Time.time of the last start request sent per event id, so a request is not repeated
        /// within 5 seconds.
        /// </summary>
        private static readonly Dictionary<int, float> StartAsked = new Dictionary<int, float>();
        /// <summary>
        /// Events this client owns and is running, so ClientTick starts at most one runner per id.
        /// </summary>
        private static readonly Dictionary<int, EventRunner> Runners = new Dictionary<int, EventRunner>();
        private static GameObject _driver;
        /// <summary>
        /// Server time of the next top-up; 0 after Patch_Start makes the first host tick top up at
        /// once.
        /// </summary>
        private static double _nextCheck;
        /// <summary>
        /// _requested and _requestAt make the client ask for the list once, 3 seconds after its
        /// first tick.
        /// </summary>
        private static bool _requested;
        private static float _requestAt;
        /// <summary>
        /// Inactive parent for new reward chests, created once and kept across scene loads.
        /// </summary>
        private static GameObject _holder;
        /// <summary>
        /// Local Time.time at which the host's next top-up falls; -1 until a list with a timer
        /// arrives.
        /// </summary>
        private static float _nextEventsAt = -1f;

        // =====================================================================
        // The host's clock: fade old events, grow new ones where players are.
        // =====================================================================

        private static void ServerTick()
        {
            // All event times here are server seconds from ZNet, the same clock Created and
            // Cooldowns use.
            double now = ZNet.instance.GetTimeSeconds();
            bool changed = false;
            // When events are switched off, the list is emptied and broadcast once; later ticks
            // return early with nothing to send.
            if (!Data.Enabled)
            {
                if (Server.Count > 0) { Server.Clear(); Broadcast(); }
                return;
            }

            // Walks backwards so RemoveAt does not skip an entry. With LifetimeMinutes 20, an
            // event is removed 1200 seconds after Created and its spot is cooled for
            // CooldownMinutes.
            for (int i = Server.Count - 1; i >= 0; i--)
            {
                WorldEvent e = Server[i];
                if (now - e.Created < Data.LifetimeMinutes * 60f) continue;
                Server.RemoveAt(i);
                Cooldowns.Add(new KeyValuePair<Vector3, double>(e.Pos, now + Data.CooldownMinutes * 60f));
                changed = true;
                Plugin.Debug("[Events] " + e.Type + " #" + e.Id + " faded.");
            }
            // Drops cooldowns whose end has passed.
            Cooldowns.RemoveAll(delegate (KeyValuePair<Vector3, double> c) { return c.Value < now; });

            if (now >= _nextCheck)
            {
                // The 0.25 floor keeps top-ups at least 15 seconds apart, so a CheckMinutes of 0
                // checks every 15 seconds.
                _nextCheck = now + Mathf.Max(0.25f, Data.CheckMinutes) * 60f;
                TopUp(now);
                // Marked changed even if TopUp placed nothing, so clients get a fresh countdown
                // after every check.
                changed = true;
            }
            if (changed) Broadcast();
        }

        private static List<Vector3> PlayerPositions()
        {
            List<Vector3> positions = new List<Vector3>();
            // The host's own player counts only on a non-dedicated host; remote players are taken
            // from each peer's reference position, and peers with no character id are left out.
            if (!ZNet.instance.IsDedicated() && Player.m_localPlayer != null)
                positions.Add(Player.m_localPlayer.transform.position);
            foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers())
                if (peer != null && !peer.m_characterID.IsNone()) positions.Add(peer.m_refPos);
            return positions;
        }

        private static bool TopUp(double now)
        {
            List<Vector3> players = PlayerPositions();
            if (players.Count == 0) return false;
            // Caps the total list; for example CapPerPlayer 3 with 2 players gives 6, cut to 5 if
            // CapMax is 5.
            int cap = Mathf.Min(Data.CapMax, Data.CapPerPlayer * players.Count);
            bool added = false;

            foreach (Vector3 p in players)
            {
                // Counts events already within NearRange of this player; an event near two players
                // counts for both.
                int near = 0;
                foreach (WorldEvent e in Server)
                    if (Flat(e.Pos, p) < Data.NearRange) near++;

                // Stops for this player once PerPlayer events are near, the cap is reached, or
                // TryPlace fails its 40 tries.
                while (near < Data.PerPlayer && Server.Count < cap && TryPlace(p, players, out WorldEvent ev))
                {
                    // Stamped in server time, which ServerTick compares against the lifetime.
                    ev.Created = now;
                    Server.Add(ev);
                    near++;
                    added = true;
                    Plugin.Debug("[Events] " + ev.Type + " #" + ev.Id + " in the " + ev.Biome + " at " + ev.Pos.ToString("F0") + ".");
                }
            }
            return added;
        }

        private static bool TryPlace(Vector3 from, List<Vector3> players, out WorldEvent ev)
        {
            ev = null;
            WorldGenerator world = WorldGenerator.instance;
            // Without the world generator or zone system no point can be tested, so nothing is
            // placed.
            if (world == null || ZoneSystem.instance == null) return false;
            float ocean = ZoneSystem.instance.m_waterLevel;
            // An event may only land in a biome whose step is at or below this value.
            int questStep = QuestBoard.QuestStep();
            // The type is chosen once; all 40 tries below use it.
            string type = PickType();
            if (type == null) return false;

            // Up to 40 random points on a ring between SpawnMin and SpawnMax around the player.
            for (int attempt = 0; attempt < 40; attempt++)
            {
                float angle = UnityEngine.Random.value * Mathf.PI * 2f;
                float distance = UnityEngine.Random.Range(Data.SpawnMin, Data.SpawnMax);
                float x = from.x + Mathf.Cos(angle) * distance;
                float z = from.z + Mathf.Sin(angle) * distance;
                // The biome's enum name is the key into Data.Biomes and the loot steps.
                string biome = world.GetBiome(x, z, 0.02f, false).ToString();

                BiomeCreatures table;
                // The biome needs a creature table with at least one entry, otherwise another
                // point is tried.
                if (!Data.Biomes.TryGetValue(biome, out table) || table == null || table.Creatures.Count == 0) continue;
                int step = DataStore.Loot.BiomeStep(biome);
                // A negative step is rejected as well as one past the player's quests.
                if (step < 0 || step > questStep) continue; // never past the player's quests
                float y = world.GetHeight(x, z);
                // Points under or within 1 m of the water level are rejected.
                if (y < ocean + 1f) continue;
                Vector3 pos = new Vector3(x, y, z);
                if (TooClose(pos, players)) continue;

                // The map circle is drawn around a point up to CircleOffset away from the real
                // spot, so the event's place lies inside the circle without sitting at its centre.
                Vector2 jitter = UnityEngine.Random.insideUnitCircle * Data.CircleOffset;
                // An id is only taken when a point passes every test.
                ev = new WorldEvent
                {
                    Id = _nextId++,
                    Type = type,
                    Pos = pos,
                    Circle = pos + new Vector3(jitter.x, 0f, jitter.y),
                    Step = step,
                    Biome = biome
                };
                return true;
            }
            return false;
        }

        private static bool TooClose(Vector3 pos, List<Vector3> players)
        {
            foreach (Vector3 p in players)
                if (Flat(pos, p) < Data.SpawnMin * 0.9f) return true;
            // Keeps Spacing from live events and CooldownRadius from spots still cooling down.
            foreach (WorldEvent e in Server)
                if (Flat(pos, e.Pos) < Data.Spacing) return true;
            foreach (KeyValuePair<Vector3, double> c in Cooldowns)
                if (Flat(pos, c.Key) < Data.CooldownRadius) return true;
            return false;
        }

        /// <summary>
        /// Weighted pick over types with a positive weight. With weights A 1 and B 3, total is 4; a
        /// roll of 2.5 becomes 1.5 after A and -1.5 after B, so B is chosen. Returns null when no
        /// type has a positive weight.
        /// </summary>
        private static string PickType()
        {
            float total = 0f;
            foreach (KeyValuePair<string, EventType> pair in Data.Types)
                if (pair.Value != null && pair.Value.Weight > 0f) total += pair.Value.Weight;
            if (total <= 0f) return null;

            float roll = UnityEngine.Random.value * total;
            foreach (KeyValuePair<string, EventType> pair in Data.Types)
            {
                if (pair.Value == null || pair.Value.Weight <= 0f) continue;
                roll -= pair.Value.Weight;
                if (roll <= 0f) return pair.Key;
            }
            return null;
        }

        // =====================================================================
        // Network.
        // =====================================================================

        private static void Broadcast()
        {
            // Sends the whole list each time; the field order must match the reads in OnList
            // exactly.
            ZPackage pkg = new ZPackage();
            pkg.Write(Server.Count);
            foreach (WorldEvent e in Server)
            {
                pkg.Write(e.Id);
                pkg.Write(e.Type);
                pkg.Write(e.Pos);
                pkg.Write(e.Circle);
                pkg.Write(e.Step);
                pkg.Write(e.Biome);
                pkg.Write(e.State);
                pkg.Write(e.Owner);
            }
            // The host's timer, so every countdown agrees.
            pkg.Write((float)Math.Max(0d, _nextCheck - ZNet.instance.GetTimeSeconds()));
            // Sent to target 0, the routed-RPC broadcast address; receivers rebuild Known in
            // OnList.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, ListRpc, pkg);
        }

        private static void OnList(long sender, ZPackage pkg)
        {
            // Known is replaced as a whole, so events missing from the host list drop out here.
            Known.Clear();
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                WorldEvent e = new WorldEvent();
                e.Id = pkg.ReadInt();
                e.Type = pkg.ReadString();
                e.Pos = pkg.ReadVector3();
                e.Circle = pkg.ReadVector3();
                e.Step = pkg.ReadInt();
                e.Biome = pkg.ReadString();
                e.State = pkg.ReadInt();
                e.Owner = pkg.ReadLong();
                Known[e.Id] = e;
            }
            // Read only if bytes remain after the events; 90 seconds received at local time 500
            // sets the countdown target to 590.
            if (pkg.GetPos() < pkg.Size()) _nextEventsAt = Time.time + pkg.ReadSingle();
            // Adds pins for new events and removes pins for events that are gone.
            Pins.Sync();
        }

        /// <summary>
        /// Any peer may ask; only the host answers, and it answers everyone.
        /// </summary>
        private static void OnRequest(long sender)
        {
            if (ZNet.instance != null && ZNet.instance.IsServer()) Broadcast();
        }

        /// <summary>
        /// The first request wins: the event moves from State 0 to 1 with the sender as Owner, and
        /// later requests for it fail the State check.
        /// </summary>
        private static void OnStart(long sender, int id)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            WorldEvent ev = Server.Find(delegate (WorldEvent e) { return e.Id == id; });
            if (ev == null || ev.State != 0) return;
            ev.State = 1;
            ev.Owner = sender;
            Broadcast();
        }

        /// <summary>
        /// The event is removed and cooled whatever the result: 1 for a win, 0 for a loss, 2 for a
        /// cancel near a base.
        /// </summary>
        private static void OnEnd(long sender, int id, int result)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            WorldEvent ev = Server.Find(delegate (WorldEvent e) { return e.Id == id; });
            if (ev == null) return;
            Server.Remove(ev);
            Cooldowns.Add(new KeyValuePair<Vector3, double>(ev.Pos, ZNet.instance.GetTimeSeconds() + Data.CooldownMinutes * 60f));
            Broadcast();
        }

        // ---------------------------------------------------------------------
        // What the UI shows.
        public static float NextEventsIn
        {
            // -1 before any timer is known, otherwise seconds left, floored at 0: a target of 100
            // at time 40 gives 60.
            get { return _nextEventsAt < 0f ? -1f : Mathf.Max(0f, _nextEventsAt - Time.time); }
        }
        /// <summary>
        /// The client's copy, for the UI and other modules.
        /// </summary>
        public static IEnumerable<WorldEvent> All { get { return Known.Values; } }

        // =====================================================================
        // The client: ask for the list, notice who is near, start a runner.
        // =====================================================================

        private static void ClientTick(Player p)
        {
            // The first tick sets the request time 3 seconds ahead; once sent, the request is not
            // sent again until Patch_Start clears the flag.
            if (!_requested)
            {
                if (_requestAt <= 0f) _requestAt = Time.time + 3f;
                if (Time.time >= _requestAt)
                {
                    _requested = true;
                    ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), RequestRpc);
                }
            }
            // Runs every tick, so pins appear even when the map is created after the list arrived.
            Pins.Sync();
            // Shrines get every known event, even while the player is dead.
            Shrines.Tick(p, Known.Values);
            if (p.IsDead()) return;

            // This peer's routed id, compared with the Owner the host set from the start request's
            // sender.
            long me = ZRoutedRpc.instance.m_id;
            // A copy, since a host answering at once replaces Known while this loops.
            foreach (WorldEvent ev in new List<WorldEvent>(Known.Values))
            {
                // Shrines are handled on their own; nothing here to meet.
                if (ev.Type == "Shrine") continue;
                // An event under way is only picked up by its owner, who starts a runner for it
                // once.
                if (ev.State == 1)
                {
                    if (ev.Owner == me && !Runners.ContainsKey(ev.Id)) StartRunner(ev);
                    continue;
                }
                // Only horizontal distance counts, so height differences do not matter.
                if (Flat(p.transform.position, ev.Pos) > Data.ActivateRange) continue;
                if (p.InInterior()) continue;
                float asked;
                // The host's answer comes later over the network, so a request at time 10 is not
                // repeated before 15.
                if (StartAsked.TryGetValue(ev.Id, out asked) && Time.time - asked < 5f) continue;
                StartAsked[ev.Id] = Time.time;
                // Checked only at the moment of starting; result 2 makes the host drop the event
                // and cool its spot.
                if (NearBase(ev.Pos))
                {
                    // Cancel it instead of starting.
                    ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), EndRpc, ev.Id, 2);
                    Plugin.Debug("[Events] " + ev.Type + " #" + ev.Id + " was next to a base; cancelled.");
                    continue;
                }
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), StartRpc, ev.Id);
            }
        }

        /// An event refuses to start where it would spawn on top of
        /// someone's building. Events are for the wild.
        private static bool NearBase(Vector3 pos)
        {
            // A base counts if a player-base effect area covers the point within the radius, or if
            // any player-placed piece is within it.
            float radius = Data.BaseDistance;
            if (EffectArea.IsPointInsideArea(pos, EffectArea.Type.PlayerBase, radius) != null) return true;
            List<Piece> pieces = new List<Piece>();
            Piece.GetAllPiecesInRadius(pos, radius, pieces);
            foreach (Piece piece in pieces)
                if (piece != null && piece.IsPlacedByPlayer()) return true;
            return false;
        }

        private static void StartRunner(WorldEvent ev)
        {
            // The runner lives on its own GameObject and reports back through Finished or End.
            GameObject go = new GameObject("LLA_Event_" + ev.Id);
            EventRunner runner = go.AddComponent<EventRunner>();
            runner.Init(ev);
            Runners[ev.Id] = runner;
        }

        /// <summary>
        /// Sends an end with any result code straight to the host, leaving Runners untouched.
        /// </summary>
        internal static void End(int id, int result)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), EndRpc, id, result);
        }

        /// <summary>
        /// Clears the runner entry first, then reports 1 for a win and 0 for a loss.
        /// </summary>
        internal static void Finished(WorldEvent ev, bool won)
        {
            Runners.Remove(ev.Id);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), EndRpc, ev.Id, won ? 1 : 0);
        }

        /// One message for whoever is near the place.
        internal static void Say(Vector3 pos, string text)
        {
            // Goes to every peer; each one decides in OnMessage whether it is close enough.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, MessageRpc, pos, text);
        }

        private static void OnMessage(long sender, Vector3 pos, string text)
        {
            Player me = Player.m_localPlayer;
            // The reach is at least 150 m, or LeaveRange plus 30: with LeaveRange 200 a player
            // within 230 m sees it.
            if (me == null || Flat(me.transform.position, pos) >= Mathf.Max(150f, Data.LeaveRange + 30f)) return;
            me.Message(MessageHud.MessageType.Center, text);
        }

        // =====================================================================
        // Helpers.
        // =====================================================================

        internal static float Flat(Vector3 a, Vector3 b)
        {
            // Distance on the ground plane only: (0,50,0) and (3,0,4) are 5 apart.
            return new Vector2(a.x - b.x, a.z - b.z).magnitude;
        }

        // =====================================================================
        // A reward chest you earned. It is yours: private, waiting where you
        // stood, and you cannot empty it twice.
        // =====================================================================

        internal static void RewardChest(WorldEvent ev, Vector3 at, long playerId, string playerName, int stars)
        {
            // Spawns the chest at the given spot, locks it to one player and fills it with rolled
            // gear and coins.
            if (ZNetScene.instance == null) return;
            GameObject prefab = null;
            // The configured chest comes first, then stock prefabs; empty names are skipped and
            // the first one found is used.
            foreach (string name in new[] { Data.Chest, "TreasureChest_meadows", "TreasureChest_forestcrypt", "piece_chest_wood" })
            {
                if (string.IsNullOrEmpty(name)) continue;
                prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab != null) break;
            }
            if (prefab == null) return;

            float ground;
            // Moves the chest onto solid ground when a height is found there.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out ground)) at.y = ground;

            // Never let a stock chest spawner turn it into two.
            if (_holder == null)
            {
                // Children of an inactive parent stay inactive, so the RandomSpawn components can
                // be removed before the chest ever wakes.
                _holder = new GameObject("LLA_EventChestHolder");
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }
            GameObject go = UnityEngine.Object.Instantiate(prefab, _holder.transform);
            foreach (RandomSpawn rs in go.GetComponentsInChildren<RandomSpawn>(true)) UnityEngine.Object.DestroyImmediate(rs);
            go.transform.position = at;
            go.transform.rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
            // Detached keeping its world position, then woken, which starts its network view and
            // container.
            go.transform.SetParent(null, true);
            go.SetActive(true);

            ZNetView nv = go.GetComponent<ZNetView>();
            Container chest = go.GetComponent<Container>();
            // A prefab without a valid network view or a container is thrown away.
            if (nv == null || !nv.IsValid() || chest == null) { UnityEngine.Object.Destroy(go); return; }
            // Owner id and name live in the ZDO, where the Container patches read them.
            nv.GetZDO().Set(KeyChestFor, playerId);
            nv.GetZDO().Set(KeyChestName, playerName ?? "");
            // Set on this instance; Patch_ChestAwake sets it again when the chest wakes later.
            chest.m_autoDestroyEmpty = true;
            Inventory inv = chest.GetInventory();
            // Empties whatever the prefab's inventory came with, so only the rewards below remain.
            inv.RemoveAll();

            // Gear, rolled the guaranteed way and kept where the quests are.
            DataStore.Events.Types.TryGetValue(ev.Type, out EventType typeData);
            {
                // A negative GearRolls on the type falls back to the global value: type -1 with
                // global 3 gives 3 rolls.
                int gear = (typeData != null && typeData.GearRolls >= 0) ? typeData.GearRolls : DataStore.Events.GearRolls;
                for (int i = 0; i < Mathf.Max(0, gear); i++)
                {
                    // Each roll is guaranteed, uses the event's biome step and clamps stars to 0
                    // through 5.
                    LootRoller.Result result = LootRoller.Roll(new LootRoller.Context
                    {
                        BiomeStep = ev.Step,
                        Stars = Mathf.Clamp(stars, 0, 5),
                        Guaranteed = true,
                        Boss = typeData != null && typeData.BossLoot,
                        UniquePercent = typeData != null ? typeData.UniquePercent : 0f,
                        Source = "event " + ev.Type + " (" + stars + " stars)"
                    });
                    // A roll that yields nothing is skipped.
                    if (result != null) inv.AddItem(Shop.Make(result));
                }
            }

            // Gold is the base amount times the type's multiplier times the step's sell
            // multiplier: 100 × 1.5 × 2 gives 300.
            int gold = Mathf.RoundToInt(DataStore.Events.Gold
                                        * (typeData != null ? typeData.GoldMultiplier : 1f)
                                        * VendorTables.AtStep(DataStore.Vendors.BiomeSellMultiplier, Mathf.Max(0, ev.Step)));
            GameObject coin = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
            if (gold > 0 && coin != null)
            {
                // Works on a clone of the prefab's item data, so setting the stack size leaves the
                // prefab alone.
                ItemDrop.ItemData stack = coin.GetComponent<ItemDrop>().m_itemData.Clone();
                stack.m_dropPrefab = coin;
                stack.m_stack = gold;
                inv.AddItem(stack);
            }

            // A beam of light, so it can be seen from across the biome.
            LightShaft.Mark(go, Tier.Legendary);
            // And one call out across the server, so it is not only seen. The chest woke before it
            // was marked, so it is handed to the pings as live here.
            ChestPings.Live.Add(chest);
            // The announcement carries the owner's id and the chest's spot.
            ChestPings.Announce(playerId, at);
        }

        // =====================================================================
        // Debug.
        // =====================================================================

        public static string DebugList()
        {
            // Lists this peer's copy with distances from the local player, for a console command.
            if (Known.Count == 0) return "No world events known yet.";
            Player me = Player.m_localPlayer;
            List<string> lines = new List<string>();
            foreach (WorldEvent e in Known.Values)
                lines.Add("#" + e.Id + " " + e.Type + " (" + e.Biome
                          + (e.State == 1 ? ", under way" : "")
                          + ") " + (me != null ? Flat(me.transform.position, e.Pos).ToString("0") + " m away" : ""));
            return string.Join("; ", lines.ToArray());
        }

        public static string DebugSpawn(string type)
        {
            // Only the host holds Server, so only it can add events.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return "Only the host (or single player) can place events.";
            Player me = Player.m_localPlayer;
            if (me == null) return "";
            string key = null;
            foreach (string k in Data.Types.Keys)
                if (string.Equals(k, type, StringComparison.OrdinalIgnoreCase)) key = k;
            if (key == null) return "Unknown event type. Types: " + string.Join(", ", new List<string>(Data.Types.Keys).ToArray()) + ".";

            // Hunted events are placed by their own module.
            if (key == "Hunted") return Hunted.Debug(null);

            // Placed 30 m ahead on the ground, skipping every TryPlace test; a biome with no step
            // gets step 0.
            Vector3 pos = me.transform.position + me.transform.forward * 30f;
            if (ZoneSystem.instance != null) pos.y = ZoneSystem.instance.GetGroundHeight(pos);
            string biome = WorldGenerator.instance.GetBiome(pos.x, pos.z, 0.02f, false).ToString();
            WorldEvent ev = new WorldEvent
            {
                Id = _nextId++,
                Type = key,
                Pos = pos,
                Circle = pos,
                Step = Mathf.Max(0, DataStore.Loot.BiomeStep(biome)),
                Biome = biome,
                Created = ZNet.instance.GetTimeSeconds()
            };
            // Created is set now, so it fades after the usual lifetime like any placed event.
            Server.Add(ev);
            Broadcast();
            return "Placed a " + key + " in the " + biome + ", 30 m ahead. Walk to it.";
        }

        // ---------------------------------------------------------------------
        // Patches.
        // ---------------------------------------------------------------------

        [HarmonyPatch(typeof(Game), "Start")]
        private static class Patch_Start
        {
            private static void Postfix()
            {
                // Registered on each Game start, with handler signatures matching what each sender
                // writes.
                ZRoutedRpc.instance.Register<ZPackage>(ListRpc, new Action<long, ZPackage>(OnList));
                ZRoutedRpc.instance.Register(RequestRpc, new Action<long>(OnRequest));
                ZRoutedRpc.instance.Register<int>(StartRpc, new Action<long, int>(OnStart));
                ZRoutedRpc.instance.Register<int, int>(EndRpc, new Action<long, int, int>(OnEnd));
                ZRoutedRpc.instance.Register<Vector3, string>(MessageRpc, new Action<long, Vector3, string>(OnMessage));

                // Clears the state of a previous session; with _nextCheck at 0, the host tops up
                // on its first tick.
                Server.Clear();
                Cooldowns.Clear();
                Known.Clear();
                _requested = false;
                _nextCheck = 0;

                // A single driver object is created and kept across scene loads.
                if (_driver == null)
                {
                    _driver = new GameObject("LLA_WorldEvents");
                    UnityEngine.Object.DontDestroyOnLoad(_driver);
                    _driver.AddComponent<Driver>();
                }
            }
        }

        private class Driver : MonoBehaviour
        {
            private float _next;

            private void Update()
            {
                // Runs at most once a second, and only once networking exists.
                if (Time.time < _next || ZNet.instance == null || ZRoutedRpc.instance == null) return;
                _next = Time.time + 1f;

                try
                {
                    // A listen host runs both ticks, serving the list and acting as a client.
                    if (ZNet.instance.IsServer()) ServerTick();
                    if (Player.m_localPlayer != null) ClientTick(Player.m_localPlayer);
                }
                catch (Exception ex)
                {
                    // Errors are logged and the next tick tries again.
                    Plugin.Log.LogWarning("World events: " + ex);
                }
            }
        }

        /// The event's circle is a pin like any other, but always blue.
        private static class Pins
        {
            /// <summary>
            /// Pin per event id, tied to the Minimap instance in _map.
            /// </summary>
            private static readonly Dictionary<int, Minimap.PinData> Circles = new Dictionary<int, Minimap.PinData>();
            private static Minimap _map;
            private static Sprite _blue;

            private static Sprite BlueCircle
            {
                get
                {
                    if (_blue != null) return _blue;
                    // Built once and cached in _blue.
                    Texture2D tex = new Texture2D(256, 256, TextureFormat.RGBA32, false);
                    tex.wrapMode = TextureWrapMode.Clamp;
                    tex.name = "LLA_EventCircle";
                    Color32[] pixels = new Color32[256 * 256];
                    float c = 128f;
                    for (int y = 0; y < 256; y++)
                    {
                        for (int x = 0; x < 256; x++)
                        {
                            // d is the pixel's distance from the centre, as a fraction of the
                            // radius. Outside 1 is clear, from 0.94 to 1 is the rim, and inside is
                            // faint; pixel (250,128) gives about 0.957, so it is rim.
                            float d = Mathf.Sqrt((x + 0.5f - c) * (x + 0.5f - c) + (y + 0.5f - c) * (y + 0.5f - c)) / c;
                            // A soft disc with a stronger rim.
                            float a = d > 1f ? 0f : (d > 0.94f ? 0.85f : 0.22f);
                            pixels[y * 256 + x] = new Color32(70, 150, 255, (byte)(a * 255f));
                        }
                    }
                    tex.SetPixels32(pixels);
                    tex.Apply(false, false);
                    _blue = Sprite.Create(tex, new Rect(0, 0, 256, 256), new Vector2(0.5f, 0.5f));
                    return _blue;
                }
            }

            /// Puts the blue sprite back on every event pin after the map
            /// updates its pins.
            public static void Recolor()
            {
                foreach (Minimap.PinData pd in Circles.Values)
                {
                    if (pd == null || pd.m_iconElement == null) continue;
                    // The sprite is only reassigned when it differs; a white tint leaves the
                    // texture's own blue.
                    if (pd.m_iconElement.sprite != BlueCircle) pd.m_iconElement.sprite = BlueCircle;
                    pd.m_iconElement.color = Color.white;
                }
            }

            public static void Sync()
            {
                Minimap map = Minimap.instance;
                if (map == null) return;
                // A new map instance means a new session, whose old pins no longer exist on it.
                if (_map != map) { Circles.Clear(); _map = map; }

                // Copies the keys, since entries are removed while looping.
                var gone = new List<int>(Circles.Keys);
                foreach (int id in gone)
                {
                    if (Known.ContainsKey(id)) continue;
                    if (Circles[id] != null) map.RemovePin(Circles[id]);
                    Circles.Remove(id);
                }
                foreach (WorldEvent ev in Known.Values)
                {
                    if (Circles.ContainsKey(ev.Id)) continue;
                    // Each event gets one pin at its offset circle, sized to a world diameter of
                    // twice CircleRadius.
                    Minimap.PinData pin = map.AddPin(ev.Circle, Minimap.PinType.EventArea, "", false, false);
                    if (pin != null) pin.m_worldSize = WorldEvents.Data.CircleRadius * 2f;
                    Circles[ev.Id] = pin;
                }
            }
        }

        [HarmonyPatch(typeof(Minimap), "UpdatePins")]
        private static class Patch_BluePins
        {
            private static void Postfix()
            {
                // Runs after each UpdatePins so event pins keep the blue circle.
                Pins.Recolor();
            }
        }

        /// The large map shows how long until the next events.
        [HarmonyPatch(typeof(Minimap), "Update")]
        private static class Patch_Countdown
        {
            private static TMP_Text _label;

            private static void Postfix(Minimap __instance)
            {
                // The label hangs under the large map's root, so it comes
                // and goes with it.
                if (__instance.m_mode != Minimap.MapMode.Large || __instance.m_largeRoot == null)
                {
                    return;
                }
                if (_label == null)
                {
                    // Borrow the biome name's own TMP label, so it is the
                    // game's font, and hang it under the map caption.
                    TMP_Text biome = __instance.m_biomeNameLarge;
                    if (biome == null) return;
                    // The copy keeps the game's font and style; its other MonoBehaviours are
                    // destroyed, leaving only the text.
                    GameObject go = UnityEngine.Object.Instantiate(biome.gameObject, __instance.m_largeRoot.transform, false);
                    go.name = "LLA_EventCountdown";
                    foreach (MonoBehaviour m in go.GetComponents<MonoBehaviour>())
                        if (!(m is TMP_Text)) UnityEngine.Object.Destroy(m);
                    _label = go.GetComponent<TMP_Text>();
                    RectTransform rt = (RectTransform)go.transform;
                    // Anchored at the top centre of the large map, 70 units down.
                    rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
                    rt.pivot = new Vector2(0.5f, 1f);
                    rt.sizeDelta = new Vector2(500f, 40f);
                    rt.anchoredPosition = new Vector2(0f, -70f);
                    _label.alignment = TextAlignmentOptions.Center;
                    _label.fontSize = Mathf.Max(18f, biome.fontSize * 0.6f);
                    _label.color = new Color(0.6f, 0.82f, 1f);
                    _label.enableWordWrapping = false;
                    _label.raycastTarget = false;
                }

                // Hidden while events are off or before any timer has arrived.
                float next = WorldEvents.Data.Enabled
                             ? WorldEvents.NextEventsIn : -1f;
                bool show = next >= 0f;
                if (_label.gameObject.activeSelf != show) _label.gameObject.SetActive(show);
                if (!show) return;
                // Rounds up, so 125.3 seconds shows as 2:06 and a last fraction as 0:01.
                int total = Mathf.CeilToInt(next);
                _label.text = "New events in " + (total / 60) + ":" + (total % 60).ToString("00");
            }
        }

        /// A chest made by an event belongs to whoever beat it.
        [HarmonyPatch(typeof(Container), "Interact")]
        private static class Patch_PersonalChest
        {
            private static bool Prefix(Container __instance, Humanoid character, ref bool __result)
            {
                // Interaction by anything other than a player, or with a chest lacking a valid
                // network view, proceeds as usual.
                if (__instance.m_nview == null || !__instance.m_nview.IsValid() || !(character is Player me)) return true;
                long owner = __instance.m_nview.GetZDO().GetLong(KeyChestFor, 0L);
                // Owner 0 means an ordinary chest; the owner opens it as usual.
                if (owner == 0L || owner == me.GetPlayerID()) return true;
                string name = __instance.m_nview.GetZDO().GetString(KeyChestName, "");
                me.Message(MessageHud.MessageType.Center, "This reward is for " + (string.IsNullOrEmpty(name) ? "someone else" : name) + ".");
                // Returning false skips the original Interact, with false as its result.
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Container), "Awake")]
        private static class Patch_ChestAwake
        {
            private static void Postfix(Container __instance)
            {
                // Any container whose ZDO carries an owner gets the flag again each time it wakes,
                // since RewardChest set it only on the instance it made.
                if (__instance.m_nview != null && __instance.m_nview.IsValid() && __instance.m_nview.GetZDO().GetLong(KeyChestFor, 0L) != 0L)
                    __instance.m_autoDestroyEmpty = true;
            }
        }
    }
}
