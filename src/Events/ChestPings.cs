using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace LegendaryLoot.Events
{
    // Minimap pins for a player's reward chests. The server announces a chest's position to its
    // owner; the client keeps the positions in the player's custom data and shows a pin for each.
    // A ping is dropped once the player is near, the area is loaded and no live marked chest with
    // items stands there.
    public static class ChestPings
    {
        private const string Rpc = "LLA_ChestPing";
        private const string SaveKey = "LLA.chestPings";   // ';'-joined "x,y,z" of the owner's own unclaimed chests
        /// <summary>
        /// Distances here are flat x/z, so height differences never split one chest into two.
        /// </summary>
        private const float Match = 4f;            // positions this close count as the same chest
        private const float CheckRange = 40f;      // past this, liveness is not checked

        private static readonly List<Vector3> Pings = new List<Vector3>();
        private static readonly Dictionary<int, Minimap.PinData> Pins = new Dictionary<int, Minimap.PinData>();
        internal static readonly HashSet<Container> Live = new HashSet<Container>();
        private static Player _loadedFor;              // the pings list above is whoever's these are
        private const float PulseSeconds = 5f;         // a new pin blinks long enough to be spotted
        private static readonly Dictionary<int, float> Pulse = new Dictionary<int, float>();
        private static GameObject _driver;

        /// <summary>Server: tell the owner a reserved chest exists at the given position.</summary>
        public static void Announce(long playerId, Vector3 pos)
        {
            if (ZRoutedRpc.instance == null) return;
            // Every client receives the call; OnPing ignores it unless the local player is
            // playerId.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, playerId, pos);
        }

        private static void OnPing(long sender, long playerId, Vector3 pos)
        {
            var me = Player.m_localPlayer;
            if (me == null || me.GetPlayerID() != playerId) return;
            // Loading first merges the ping into this player's saved list rather than into a list
            // loaded for someone else.
            Load(me);
            Add(pos);
            Save(me);
            // The pulse uses the same key as the pin, so UpdatePulses can find it.
            Pulse[Key(pos)] = Time.time;
            try { Tick(); } catch (Exception ex) { Plugin.Log.LogWarning("Chest pings: " + ex.Message); }
        }

        private static void Add(Vector3 pos)
        {
            // Announcements within 4 m of a known ping are ignored, so repeats do not stack.
            foreach (var p in Pings) if (Flat(p, pos) < Match) return;   // already known
            Pings.Add(pos);
        }

        /// <summary>Drops the pings whose chest is gone or emptied, pins the rest and removes
        /// the pins of dropped pings.</summary>
        private static void Tick()
        {
            var me = Player.m_localPlayer;
            var map = Minimap.instance;
            if (me == null || map == null) return;
            Load(me);
            // Destroyed containers compare equal to null in Unity and are pruned here.
            Live.RemoveWhere(c => c == null);

            bool changed = false;
            // Iterating backwards keeps indices valid across RemoveAt.
            for (int i = Pings.Count - 1; i >= 0; i--)
            {
                var pos = Pings[i];
                if (Flat(me.transform.position, pos) > CheckRange) continue;   // too far away to look
                // A chest in an area that is not ready may not have awoken yet, so dropping the
                // ping now would lose it.
                if (!ZNetScene.instance.IsAreaReady(pos)) continue;            // its terrain is not loaded yet
                bool open = false;
                foreach (var c in Live)
                    if (Flat(c.transform.position, pos) < Match && c.GetInventory() != null && c.GetInventory().NrOfItems() > 0)
                    { open = true; break; }
                // A ping is cleared when no live chest within 4 m holds items.
                if (open) continue;

                Pings.RemoveAt(i);
                changed = true;
            }
            if (changed) Save(me);

            var pinned = new HashSet<int>();
            foreach (var pos in Pings)
            {
                int k = Key(pos);
                pinned.Add(k);
                // A pin is re-added if the map no longer holds it.
                if (!Pins.TryGetValue(k, out var pin) || pin == null || !map.m_pins.Contains(pin))
                {
                    pin = map.AddPin(pos, Minimap.PinType.Ping, "", false, false, 0, default);
                    pin.m_animate = true;
                    Pins[k] = pin;
                }
            }
            // The keys are copied because Pins changes inside the loop.
            foreach (var k in new List<int>(Pins.Keys))
            {
                if (pinned.Contains(k)) continue;
                if (Pins[k] != null) map.RemovePin(Pins[k]);
                Pins.Remove(k);
            }
        }

        /// <summary>Blinks the newest pins for a few seconds so a new pin is noticed.</summary>
        private static void UpdatePulses()
        {
            if (Pulse.Count == 0) return;
            foreach (var k in new List<int>(Pulse.Keys))
            {
                float age = Time.time - Pulse[k];
                bool done = age >= PulseSeconds;
                if (Pins.TryGetValue(k, out var pin) && pin != null)
                    pin.m_doubleSize = !done && age % 1f < 0.5f;
                else if (age > PulseSeconds + 2f) done = true;   // no pin showed up
                if (done) Pulse.Remove(k);
            }
        }

        private static int Key(Vector3 pos)
        {
            // Built from rounded x and z only, so positions that round alike share one pin.
            return Mathf.RoundToInt(pos.x) * 73856093 ^ Mathf.RoundToInt(pos.z) * 19349663;
        }
        private static float Flat(Vector3 a, Vector3 b)
        {
            a.y = 0f; b.y = 0f; return Vector3.Distance(a, b);
        }

        private static void Load(Player p)
        {
            // Each player object is loaded once; a different player reloads from its own data.
            if (_loadedFor == p) return;
            _loadedFor = p;
            Pings.Clear();
            if (p.m_customData == null || !p.m_customData.TryGetValue(SaveKey, out var raw) || string.IsNullOrEmpty(raw)) return;
            foreach (var part in raw.Split(';'))
            {
                var a = part.Split(',');
                // Malformed parts are skipped silently.
                if (a.Length == 3
                    && float.TryParse(a[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                    && float.TryParse(a[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
                    && float.TryParse(a[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
                    Pings.Add(new Vector3(x, y, z));
            }
        }

        private static void Save(Player p)
        {
            if (p?.m_customData == null) return;
            var parts = new List<string>();
            foreach (var pos in Pings)
                parts.Add(string.Format(CultureInfo.InvariantCulture, "{0:0.#},{1:0.#},{2:0.#}", pos.x, pos.y, pos.z));
            // An empty list removes the key instead of storing an empty string.
            if (parts.Count == 0) p.m_customData.Remove(SaveKey);
            else p.m_customData[SaveKey] = string.Join(";", parts);
        }

        // ------------------------------------------------------------------ console

        public static string Debug(string? arg)
        {
            var me = Player.m_localPlayer;
            if (me == null) return "";
            Load(me);
            // Only the pings are cleared here; their pins go on the next Tick.
            if (arg == "clear") { Pings.Clear(); Save(me); return "Reward chest pings cleared."; }
            if (Pings.Count == 0) return "No reward chest pings.";
            var dist = new List<string>();
            foreach (var pos in Pings) dist.Add(string.Format("{0:0} m away", Flat(me.transform.position, pos)));
            return string.Format("{0} reward chest ping(s): {1}.", Pings.Count, string.Join(", ", dist));
        }

        // ------------------------------------------------------------------ hooks

        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        private static class Patch_Start
        {
            private static void Postfix()
            {
                // Each game start re-registers the RPC and resets all static state, so no pings or
                // pins carry over from a previous session.
                ZRoutedRpc.instance.Register<long, Vector3>(Rpc, ChestPings.OnPing);
                Pings.Clear();
                Pins.Clear();
                Pulse.Clear();
                Live.Clear();
                _loadedFor = null;
                // The driver is created once and survives scene loads.
                if (_driver != null) return;
                _driver = new GameObject("LLA_ChestPings");
                UnityEngine.Object.DontDestroyOnLoad(_driver);
                _driver.AddComponent<Driver>();
            }
        }

        // A marked reward chest that loads is tracked as live; if it is the local player's and
        // still holds items, its position is added as a ping.
        [HarmonyPatch(typeof(Container), nameof(Container.Awake))]
        private static class Patch_Awake
        {
            private static void Postfix(Container __instance)
            {
                var zdo = __instance.m_nview != null && __instance.m_nview.IsValid() ? __instance.m_nview.GetZDO() : null;
                long mark = zdo != null ? zdo.GetLong("LLA_ChestFor", 0L) : 0L;
                // The ZDO holds the owner's id; 0 means the chest is unmarked.
                if (mark == 0L) return;                  // a plain chest

                Live.Add(__instance);
                var me = Player.m_localPlayer;
                // Empty marked chests are still tracked as live but add no ping.
                if (me != null && mark == me.GetPlayerID() && __instance.GetInventory() != null && __instance.GetInventory().NrOfItems() > 0)
                {
                    Load(me);
                    int before = Pings.Count;
                    Add(__instance.transform.position);
                    if (Pings.Count != before) Save(me);
                }
            }
        }

        // Runs the pulses every frame and the ping check once a second.
        private class Driver : MonoBehaviour
        {
            private float _next;
            private void Update()
            {
                UpdatePulses();
                // Pulses run every frame to blink, while the scan is limited to once a second.
                if (Time.time < _next) return;
                _next = Time.time + 1f;
                // The exception is caught and logged, so a failing Tick does not break Update.
                try { Tick(); } catch (Exception ex) { Plugin.Log.LogWarning("Chest pings: " + ex.Message); }
            }
        }
    }
}
