using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using LegendaryLoot.Core;
using LegendaryLoot.Data;
using LegendaryLoot.Loot;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LegendaryLoot.Vendors
{
    /// <summary>
    /// The vendors' quest boards. Each vendor posts a few quests a day among its wares:
    ///
    ///   - Hunt (a bounty): kill a named creature in a circled area of its biome.
    ///   - Camp (a bounty): defeat a number of foes at a marked camp.
    ///   - Delve: find the marked chest inside a named dungeon.
    ///   - Trophy: bring in a number of a creature's trophies.
    ///
    /// Progress and the active quests live in your character (Player.m_customData), so they survive
    /// closing the store and a restart, and an offer taken today doesn't come back until tomorrow.
    /// </summary>
    public static class QuestBoard
    {
        /// <summary>
        /// Saved by name, not by number: Save writes the name and EnsureLoaded parses it back, so
        /// renaming a value makes saved quests of that kind unreadable, while reordering is
        /// harmless.
        /// </summary>
        public enum Kind { Hunt, Camp, Delve, Trophy }

        /// <summary>What a quest is called in the store: hunts and camps are both bounties.</summary>
        public static string Label(Kind k)
        {
            return (k == Kind.Hunt || k == Kind.Camp) ? "BOUNTY" : k == Kind.Delve ? "DELVE" : "QUEST";
        }

        public class Quest
        {
            /// <summary>
            /// Also tags spawned creatures and keys the circles and beams; see Accept.
            /// </summary>
            public string Id;
            public Kind Kind;
            public string Vendor;
            public string Title;
            /// <summary>
            /// The campaign step the offer was made at. It sets the reward's coins and its item
            /// tier.
            /// </summary>
            public int Step;
            /// <summary>
            /// An index into the configured difficulties; -1 or out of range means none.
            /// </summary>
            public int Difficulty = -1;
            public bool HasTarget;
            public Vector3 Target;
            /// <summary>Where the map pin and the circle go: Target moved by up to PinOffset in a
            /// random direction, so the map doesn't give the exact spot away.</summary>
            public Vector3 Pin;
            /// <summary>
            /// Kills counted so far for a camp or hunt. Trophy quests count the inventory instead.
            /// </summary>
            public int Progress;
            public int Needed = 1;
            public bool Done;
            /// <summary>When we last asked where a camp or a delve is; -1 when not asking.</summary>
            public float LocatingSince = -1f;
            /// <summary>The marked chest. 0 until one has been placed or chosen.</summary>
            public long ChestUser;
            public long ChestId;
            /// <summary>
            /// Not saved; see KeepSpawned.
            /// </summary>
            public float NextSpawn;
            /// <summary>True while we're waiting to hear where a camp or a delve is.</summary>
            public bool Locating { get { return !HasTarget && LocatingSince >= 0f; } }
        }

        private class Offer
        {
            public Kind Kind;
            public string Title;
            public int Step;
            /// <summary>-1 for offers without a difficulty; bounties are offered once per
            /// difficulty the config defines.</summary>
            public int Difficulty = -1;
        }

        /// <summary>What a row in the store list is: either an offer the vendor is making today, or
        /// one of ours. Matched by the trade item object.</summary>
        private class Row
        {
            public Quest Quest;
            public Offer Offer;
            public string Description;
        }

        private static readonly List<Quest> Active = new List<Quest>();
        /// <summary>
        /// Map circles by quest id; not saved.
        /// </summary>
        private static readonly Dictionary<string, Minimap.PinData> Areas = new Dictionary<string, Minimap.PinData>();
        /// <summary>
        /// Cleared on every list rebuild.
        /// </summary>
        private static readonly Dictionary<Trader.TradeItem, Row> Rows = new Dictionary<Trader.TradeItem, Row>();
        private static Player _loadedFor;
        private const string SaveKey = "LLA.quests";
        private const string TakenKey = "LLA.questsTaken";
        /// <summary>
        /// The quest id on a spawned creature's network data; emptied when it dies.
        /// </summary>
        private const string ZdoKey = "LLA_Quest";

        public static bool LastListEmpty;
        private static List<Trader.TradeItem> _list;
        private static string _listKey;
        private static int _version;
        /// <summary>Abandoning asks twice: one misclick shouldn't lose a quest.</summary>
        private static Quest _abandonArmed;
        private static Minimap _areasFor;
        private static float _nextTick;
        private const string KillRpc = "LLA_QuestKill";
        private static int _floorMask;
        private static GameObject _holder;

        /// <summary>Which kinds of quest a vendor hands out.</summary>
        private static bool Gives(string vendor, Kind k)
        {
            // Vendor names match ignoring case. Any other vendor hands out nothing, so its board
            // is empty.
            switch (vendor.ToLowerInvariant())
            {
                case "haldor":
                    return k == Kind.Hunt || k == Kind.Camp;
                case "hildir":
                    return k == Kind.Delve;
                case "bogwitch":
                    return k == Kind.Trophy;
                default:
                    return false;
            }
        }

        // ----- persistence -------------------------------------------------

        /// <summary>Reads the local character's quests, once per character. One quest per line,
        /// fields separated by '|'.</summary>
        private static void EnsureLoaded()
        {
            var p = Player.m_localPlayer;
            // Compared by reference: the same player object means the list is already loaded.
            // Patch_Register sets _loadedFor to null so a new game session reads again.
            if (p == _loadedFor) return;
            _loadedFor = p;
            // Cleared before any check, so a character with no saved quests starts empty instead
            // of keeping the previous character's list.
            Active.Clear();
            string blob;
            if (p == null || p.m_customData == null || !p.m_customData.TryGetValue(SaveKey, out blob)) return;

            foreach (var line in blob.Split('\n'))
            {
                var f = line.Split('|');
                // Save writes 17 fields. A line with fewer than 14 is skipped; one with 14 or 15
                // fields gets chest 0 and difficulty -1, and one with 16 fields gets difficulty
                // -1.
                if (f.Length < 14) continue;
                // A bad field (an unknown kind name, a number that doesn't parse) loses only its
                // own line; the other quests still load.
                try
                {
                    var q = new Quest
                    {
                        Id = f[0],
                        Kind = (Kind)Enum.Parse(typeof(Kind), f[1]),
                        Vendor = f[2],
                        Title = f[3],
                        Step = Int(f[4]),
                        HasTarget = f[5] == "1",
                        Target = new Vector3(Flt(f[6]), Flt(f[7]), Flt(f[8])),
                        Pin = new Vector3(Flt(f[9]), 0f, Flt(f[10])),
                        Progress = Int(f[11]),
                        Needed = Int(f[12]),
                        Done = f[13] == "1",
                        ChestUser = f.Length > 15 ? long.Parse(f[14], CultureInfo.InvariantCulture) : 0,
                        ChestId = f.Length > 15 ? long.Parse(f[15], CultureInfo.InvariantCulture) : 0,
                        Difficulty = f.Length > 16 ? Int(f[16]) : -1,
                    };
                    // A camp or delve whose spot was never found goes back through Locate, which
                    // asks again.
                    if (!q.HasTarget && (q.Kind == Kind.Camp || q.Kind == Kind.Delve))
                        q.LocatingSince = -1f;
                    Active.Add(q);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Couldn't read a saved quest: " + ex.Message);
                }
            }
        }

        private static void Save()
        {
            var p = Player.m_localPlayer;
            // With no local player nothing is written and the version stays, so the list is not
            // rebuilt either.
            if (p == null) return;
            var sb = new StringBuilder();
            foreach (var q in Active)
            {
                if (sb.Length > 0) sb.Append('\n');
                // '|' separates fields, so a title's '|' is saved as '/'. The reloaded title then
                // no longer matches its config entry or its map pins.
                sb.Append(q.Id).Append('|').Append(q.Kind).Append('|').Append(q.Vendor).Append('|')
                    .Append(q.Title.Replace("|", "/")).Append('|').Append(q.Step).Append('|')
                    .Append(q.HasTarget ? '1' : '0').Append('|')
                    .Append(S(q.Target.x)).Append('|').Append(S(q.Target.y)).Append('|').Append(S(q.Target.z)).Append('|')
                    .Append(S(q.Pin.x)).Append('|').Append(S(q.Pin.z)).Append('|')
                    .Append(q.Progress).Append('|').Append(q.Needed).Append('|').Append(q.Done ? '1' : '0').Append('|')
                    .Append(q.ChestUser.ToString(CultureInfo.InvariantCulture)).Append('|')
                    .Append(q.ChestId.ToString(CultureInfo.InvariantCulture)).Append('|')
                    .Append(q.Difficulty);
            }
            p.m_customData[SaveKey] = sb.ToString();
            // The store list is keyed on the day and the vendor; progress and claims change it too.
            _version++;
        }

        private static int Int(string s) { return int.Parse(s, CultureInfo.InvariantCulture); }
        private static float Flt(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }
        /// <summary>
        /// At most two decimals, invariant culture: 1234.567 is saved as "1234.57", so a reloaded
        /// position can be up to 0.005 off.
        /// </summary>
        private static string S(float f) { return f.ToString("0.##", CultureInfo.InvariantCulture); }

        private static int Day { get { return EnvMan.instance != null ? EnvMan.instance.GetDay() : 0; } }

        /// Which offers the vendors have already made today, per character. The text begins with the
        /// day, so the first new quest of a new day throws yesterday's away.
        private static HashSet<string> TakenToday()
        {
            var set = new HashSet<string>();
            var p = Player.m_localPlayer;
            string blob;
            if (p == null || !p.m_customData.TryGetValue(TakenKey, out blob)) return set;
            var lines = blob.Split('\n');
            // The first line is the day the entries belong to; a list from any other day counts as
            // nothing taken.
            if (lines.Length == 0 || lines[0] != Day.ToString(CultureInfo.InvariantCulture)) return set;
            for (int i = 1; i < lines.Length; i++) set.Add(lines[i]);
            return set;
        }

        private static void MarkTaken(string vendor, string title)
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            var set = TakenToday();
            set.Add(vendor + ":" + title);
            // The set was read as empty if it held another day, so rewriting it under today's day
            // drops older entries. Example: "12\nhaldor:A" seen on day 13 becomes "13\nhaldor:B".
            p.m_customData[TakenKey] = Day.ToString(CultureInfo.InvariantCulture) + "\n" + string.Join("\n", set);
        }

        /// <summary>Run from the console: drops every active quest and restores today's offers.</summary>
        public static void ResetAll()
        {
            var p = Player.m_localPlayer;
            if (p == null) { Plugin.Log.LogInfo("Reset my quests: load into a world first."); return; }
            EnsureLoaded();
            foreach (var q in Active.ToArray()) RemovePin(q);
            foreach (var beam in Beams.Values) if (beam != null) UnityEngine.Object.Destroy(beam);
            Active.Clear();
            // Pins the map still holds under any quest's name are swept too.
            RemoveSavedPins(null, null);
            // With the taken list gone, today's offers come back.
            p.m_customData.Remove(TakenKey);
            Save();
            Refresh();
            if (StoreGui.IsVisible()) StoreGui.instance.FillList();
            p.Message(MessageHud.MessageType.Center, "Quests reset.");
            Plugin.Log.LogInfo("Quests reset: active quests dropped and today's offers restored.");
        }

        private static bool IsBounty(Kind k) { return k == Kind.Hunt || k == Kind.Camp; }

        private static DifficultyDef Diff(int i)
        {
            var list = DataStore.Quests.Difficulties;
            return i >= 0 && i < list.Count ? list[i] : null;
        }

        private static string DiffTag(int i)
        {
            var d = Diff(i);
            return d == null ? "" : " <color=" + d.Color + ">(" + d.Name + ")</color>";
        }

        /// <summary>
        /// Examples: 0 to 0 gives "", 2 to 2 "2-star ", 3 to 5 "3+ star ", 1 to 3 "1-3 star ". The
        /// trailing space lets it sit in front of the creature name.
        /// </summary>
        private static string StarRange(DifficultyDef d)
        {
            if (d == null) return "";
            if (d.MinStars == d.MaxStars) return d.MinStars == 0 ? "" : d.MinStars + "-star ";
            return d.MaxStars >= 5 && d.MinStars >= 3 ? d.MinStars + "+ star " : d.MinStars + "-" + d.MaxStars + " star ";
        }

        /// The campaign step quests are offered at: 0 until a boss key is held, then one past the
        /// shop's boss step, capped at the last biome.
        public static int QuestStep()
        {
            var p = Player.m_localPlayer;
            bool boss = false;
            foreach (var key in DataStore.Vendors.BossKeys.Keys)
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key) ||
                    p != null && p.HaveUniqueKey(key)) { boss = true; break; }
            if (!boss) return 0;
            return Mathf.Min(Shop.BossStep() + 1,
                Mathf.Max(0, DataStore.Loot.BiomeOrder.Count - 1));
        }

        /// <summary>The campaign step of a biome, never below 0.</summary>
        private static int StepOf(string biome)
        {
            // A negative step becomes 0, so such an offer shows from the start.
            return Mathf.Max(0, DataStore.Loot.BiomeStep(biome));
        }

        private static List<Offer> Offers(string vendor)
        {
            var quests = DataStore.Quests;
            int step = QuestStep();
            var left = new List<Offer>();
            if (Gives(vendor, Kind.Hunt))
                foreach (var h in quests.Hunts) left.Add(new Offer { Kind = Kind.Hunt, Title = h.Title, Step = StepOf(h.Biome) });
            if (Gives(vendor, Kind.Camp))
                foreach (var c in quests.Camps) left.Add(new Offer { Kind = Kind.Camp, Title = c.Title, Step = StepOf(c.Biome) });
            if (Gives(vendor, Kind.Delve))
                foreach (var d in quests.Delves) left.Add(new Offer { Kind = Kind.Delve, Title = d.Title, Step = StepOf(d.Biome) });
            if (Gives(vendor, Kind.Trophy))
                foreach (var t in quests.Trophies) left.Add(new Offer { Kind = Kind.Trophy, Title = t.Title, Step = StepOf(t.Biome) });

            left.RemoveAll(o => string.IsNullOrEmpty(o.Title) || o.Step > step);

            // Shuffled per world, vendor and day, and the first per vendor are what this vendor
            // offers today.
            var rng = new System.Random((WorldGenerator.instance != null
                ? WorldGenerator.instance.GetSeed() : 0) * 13 + Day * 7907 + vendor.GetHashCode());
            // Fisher-Yates shuffle: each pass swaps element i with a random one at or below it.
            for (int i = left.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                var t = left[j]; left[j] = left[i]; left[i] = t;
            }

            var taken = TakenToday();
            var list = new List<Offer>();
            // Room counts this vendor's active quests against OffersPerVendor. Example: 3 offers
            // and 1 active leave room for 2 titles; 3 active leave none.
            int room = quests.OffersPerVendor - Active.FindAll(q => q.Vendor == vendor).Count;
            int kept = 0;
            foreach (var o in left)
            {
                if (kept >= room) break;
                // Skipped titles don't use up room, so the next title in the shuffled order takes
                // the slot.
                if (taken.Contains(vendor + ":" + o.Title) ||
                    Active.Exists(q => q.Vendor == vendor && q.Title == o.Title)) continue;
                // Room counts titles, not rows: a bounty with three difficulties is three rows but
                // uses one slot.
                kept++;
                // One row per difficulty, kept next to each other in the list.
                if (IsBounty(o.Kind) && quests.Difficulties.Count > 0)
                    for (int d = 0; d < quests.Difficulties.Count; d++)
                        list.Add(new Offer { Kind = o.Kind, Title = o.Title, Step = o.Step, Difficulty = d });
                else
                    list.Add(o);
            }
            return list;
        }

        /// Makes the next Entries call rebuild the list.
        public static void Refresh()
        {
            _listKey = null;
        }

        /// <summary>The rows, placed among the vendor's wares by StoreGui like the magic rows.</summary>
        public static List<Trader.TradeItem> Entries(Trader trader)
        {
            EnsureLoaded();
            string key;
            Shop.ShopOf(trader, out key);
            if (key == null) return new List<Trader.TradeItem>();

            // Rebuilt whenever vendor, day, save version, campaign step or any tracked trophy
            // count changes, e.g. "haldor|12|5|2|3,0,".
            string sig = key + "|" + Day + "|" + _version + "|" + QuestStep() + "|" + TrophyCountKey();
            if (sig == _listKey && _list != null) { LastListEmpty = _list.Count == 0; return _list; }
            _listKey = sig;

            // Rows is cleared, so trade items from an earlier list are no longer treated as quest
            // rows.
            Rows.Clear();
            _list = new List<Trader.TradeItem>();
            foreach (var q in Active)
                if (q.Vendor == key) AddRow(new Row { Quest = q, Description = Status(q) }, q.Kind, q.Title + DiffTag(q.Difficulty), Tooltip(q));
            foreach (var o in Offers(key))
                AddRow(new Row { Offer = o, Description = Short(o) }, o.Kind, o.Title + DiffTag(o.Difficulty), OfferTooltip(o, key));
            LastListEmpty = _list.Count == 0;
            return _list;
        }

        private static void AddRow(Row row, Kind kind, string title, string tooltip)
        {
            // The label tells an offer from something you've taken, in its own colour.
            string mark = row.Quest == null ? Label(kind) : (row.Quest.Done ? "DONE" : "ACTIVE");
            string col = row.Quest == null ? Coins.GoldHex : (row.Quest.Done ? "#7CFC7C" : "#8FD3FF");
            var ti = new Trader.TradeItem
            {
                m_prefab = null,
                m_stack = 1,
                m_price = 0,
                m_name = "<color=" + col + ">" + mark + ":</color> " + title,
                m_tooltip = tooltip,
                m_incrementKey = "LLA_quest",
                m_buyPlayerEffects = new EffectList(),
            };
            // Looked up by the item when the button is pressed and the row is drawn.
            Rows[ti] = row;
            _list.Add(ti);
        }

        public static bool Is(Trader.TradeItem ti)
        {
            return ti != null && Rows.ContainsKey(ti);
        }

        /// <summary>The store's buy button text for a quest row.</summary>
        public static string ButtonLabel(Trader.TradeItem ti)
        {
            Row row;
            if (ti == null || !Rows.TryGetValue(ti, out row)) return "Accept";
            if (row.Quest == null) return "Accept";
            // A trophy quest with enough trophies shows Claim before it is done; Use hands the
            // trophies in.
            if (row.Quest.Done || row.Quest.Kind == Kind.Trophy && HaveTrophies(row.Quest)) return "Claim";
            return _abandonArmed != row.Quest ? "Abandon" : "Abandon?";
        }

        private static int ActiveCount(string vendor) { return Active.FindAll(q => q.Vendor == vendor).Count; }

        // ----- the store rows ------------------------------------------------

        /// <summary>What the quest pays: coins always, and an item of the kind the quest gives.</summary>
        private static string Reward(Kind k, int step, int difficulty)
        {
            int coins = RewardCoins(k, step, difficulty);
            var def = Diff(difficulty);
            // TierBump wins over BossBump in the text.
            string bump = def == null ? "" : def.TierBump > 0 ? " (a tier higher)" : def.BossBump ? " (boss tier bump)" : "";
            string thing = IsBounty(k) ? "a weapon" + bump : k == Kind.Delve ? "a piece of armor" : "a staff or trinket";
            return "<color=#A8A8A8>Reward:</color> <color=" + Coins.GoldHex + ">" + Coins.Exact(coins) + " coins</color> + " + thing;
        }

        private static int RewardCoins(Kind k, int step, int difficulty)
        {
            var quests = DataStore.Quests;
            float coins = IsBounty(k) ? quests.BountyCoins : k == Kind.Delve ? quests.DelveCoins : quests.TrophyCoins;
            var def = Diff(difficulty);
            if (def != null) coins *= def.Coins;
            // Example: 100 bounty coins, a difficulty with Coins 1.5 and a step multiplier of 2
            // give 300. Never below 1.
            return Mathf.Max(1, Mathf.RoundToInt(coins * VendorTables.AtStep(DataStore.Vendors.BiomeBuyMultiplier, step)));
        }

        private static string Desc(Kind k, string title)
        {
            switch (k)
            {
                case Kind.Hunt:
                    return Hunt(title)?.Description ?? "";
                case Kind.Camp:
                    return Camp(title)?.Description ?? "";
                case Kind.Delve:
                    return Delve(title)?.Description ?? "";
                default:
                    return Trophy(title)?.Description ?? "";
            }
        }

        private static string OfferTooltip(Offer o, string vendor)
        {
            string desc = Desc(o.Kind, o.Title);
            return (desc.Length > 0 ? desc + "\n\n" : "") + Short(o) + "\n\n" + Reward(o.Kind, o.Step, o.Difficulty) +
                (ActiveCount(vendor) >= DataStore.Quests.MaxActivePerVendor
                    ? "\n\n<color=#E06060>You have too many quests here. Finish or abandon one first.</color>" : "");
        }

        private static string Tooltip(Quest q)
        {
            string desc = Desc(q.Kind, q.Title);
            return (desc.Length > 0 ? desc + "\n\n" : "") + Status(q) + "\n\n" + Reward(q.Kind, q.Step, q.Difficulty) +
                (q.Done ? "" : "\n\n<color=#A8A8A8>Press Abandon twice to give it up.</color>");
        }

        private static string Short(Offer o)
        {
            switch (o.Kind)
            {
                case Kind.Hunt:
                    var h = Hunt(o.Title);
                    return h == null ? "" : "Slay a " + StarRange(Diff(o.Difficulty)) + Name(h.Creature) + ".";
                case Kind.Camp:
                    var c = Camp(o.Title);
                    return c == null ? "" : "Defeat " + c.Count + " " + StarRange(Diff(o.Difficulty)) + "foes at a marked camp.";
                case Kind.Delve:
                    return "Find the marked chest in a dungeon.";
                default:
                    var t = Trophy(o.Title);
                    return t == null ? "" : "Bring " + t.Count + " " + Name(t.Trophy) + ".";
            }
        }

        private static string Status(Quest q)
        {
            if (q.Done) return "Done! Claim your reward.";
            switch (q.Kind)
            {
                case Kind.Hunt:
                    return q.HasTarget ? "Find it in the circled area." : "Looking for a spot...";
                case Kind.Camp:
                    return q.HasTarget ? q.Progress + " of " + q.Needed + " defeated." : "Finding the camp...";
                case Kind.Delve:
                    return q.HasTarget ? "Search the circled dungeon." : "Finding the dungeon...";
                default:
                    var d = Trophy(q.Title);
                    // Counted from the inventory each time, not from Progress.
                    int have = d != null ? CountTrophies(d) : 0;
                    return "You have " + have + " of " + q.Needed + "." + (have >= q.Needed ? " Claim it!" : "");
            }
        }

        // ----- localized names ----------------------------------------------

        /// The localized name of a creature or item prefab, or the prefab name if it is neither.
        private static string Name(string prefab)
        {
            // Tries scene prefabs first, then items.
            var p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (p == null && ObjectDB.instance != null) p = ObjectDB.instance.GetItemPrefab(prefab);
            if (p == null) return prefab;
            var c = p.GetComponent<Character>();
            if (c != null) return Localization.instance.Localize(c.m_name);
            var item = p.GetComponent<ItemDrop>();
            return item != null ? Localization.instance.Localize(item.m_itemData.m_shared.m_name) : prefab;
        }

        private static HuntDef Hunt(string t) { return DataStore.Quests.Hunts.Find(d => d.Title == t); }
        private static CampDef Camp(string t) { return DataStore.Quests.Camps.Find(d => d.Title == t); }
        private static DelveDef Delve(string t) { return DataStore.Quests.Delves.Find(d => d.Title == t); }
        private static TrophyDef Trophy(string t) { return DataStore.Quests.Trophies.Find(d => d.Title == t); }

        /// The trophy's item name as the inventory knows it.
        private static string TrophyName(TrophyDef d)
        {
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(d.Trophy) : null;
            var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // The shared name token, which the inventory counts and removes by.
            return item != null ? item.m_itemData.m_shared.m_name : null;
        }

        private static int CountTrophies(TrophyDef d)
        {
            string name = TrophyName(d);
            var p = Player.m_localPlayer;
            if (name == null || p == null) return 0;
            return p.GetInventory().CountItems(name, -1, true);
        }

        // ----- accepting and claiming -----------------------------------------

        private static bool HaveTrophies(Quest q)
        {
            var d = Trophy(q.Title);
            return d != null && CountTrophies(d) >= q.Needed;
        }

        /// Signature of the trophies the active quests ask for: when a player picks one up, the
        /// store list has to be rebuilt to reflect it.
        private static string TrophyCountKey()
        {
            var sb = new StringBuilder();
            foreach (var q in Active)
            {
                if (q.Kind != Kind.Trophy) continue;
                var d = Trophy(q.Title);
                sb.Append(d != null ? CountTrophies(d) : 0).Append(',');
            }
            return sb.ToString();
        }

        private static void Accept(string vendor, Offer o)
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            // Checked here as well as in CanAfford, so a press can't go past MaxActivePerVendor.
            if (ActiveCount(vendor) >= DataStore.Quests.MaxActivePerVendor)
            {
                p.Message(MessageHud.MessageType.Center, "Finish or abandon a quest here first.");
                return;
            }
            var q = new Quest
            {
                Id = ZNet.GetUID().ToString("X") + "-" + DateTime.UtcNow.Ticks.ToString("X"),
                Kind = o.Kind, Vendor = vendor, Title = o.Title, Step = o.Step, Difficulty = o.Difficulty,
            };
            switch (o.Kind)
            {
                case Kind.Hunt:
                    var h = Hunt(o.Title);
                    Vector3 spot;
                    // No spot: nothing is added or marked taken, so the offer stays on the board.
                    if (h == null || !RandomSpot(p.transform.position, h.Biome, h.Water, out spot))
                    { p.Message(MessageHud.MessageType.Center, "No place for that hunt nearby. Try another."); return; }
                    SetTarget(q, spot);
                    break;
                case Kind.Camp:
                    var c = Camp(o.Title);
                    if (c == null) return;
                    q.Needed = Mathf.Max(1, c.Count);
                    Vector3 campSpot;
                    // With named locations the spot may not be known yet. The quest is saved as
                    // Locating, and Tick drops it or falls back to a random spot if no answer
                    // comes.
                    if (c.Locations.Count > 0) Locate(q, c.Locations);
                    else if (RandomSpot(p.transform.position, c.Biome, false, out campSpot)) SetTarget(q, campSpot);
                    else { p.Message(MessageHud.MessageType.Center, "No place for that camp nearby. Try another."); return; }
                    break;
                case Kind.Delve:
                    var d = Delve(o.Title);
                    // A delve without location names is refused without a message, and the offer
                    // stays.
                    if (d == null || d.Locations.Count == 0) return;
                    Locate(q, d.Locations);
                    break;
                case Kind.Trophy:
                    var t = Trophy(o.Title);
                    if (t == null) return;
                    q.Needed = Mathf.Max(1, t.Count);
                    break;
            }

            // Added before Save. Locate may already have saved on a host, without this quest in
            // the list.
            Active.Add(q);
            MarkTaken(vendor, o.Title);
            Save();
            p.Message(MessageHud.MessageType.Center,
                Label(o.Kind) + ": " + o.Title + DiffTag(o.Difficulty) + ((q.HasTarget || q.Locating) ? " - check your map." : ""));
            Plugin.Debug("[Quests] Accepted " + o.Kind + " '" + o.Title + "' from " + vendor + ".");
        }

        /// <summary>Claim a finished quest, or ask again to abandon one in progress.</summary>
        private static void Use(Quest q)
        {
            var p = Player.m_localPlayer;
            if (p == null || q == null) return;

            // Trophies are taken from the inventory and the quest marked done, then it is claimed
            // like any finished quest.
            if (q.Kind == Kind.Trophy && !q.Done && HaveTrophies(q))
            {
                var d = Trophy(q.Title);
                p.GetInventory().RemoveItem(TrophyName(d), q.Needed, -1, true);
                q.Done = true;
            }

            if (q.Done) { Claim(q); return; }

            // A second press abandons; the first one just asks.
            if (_abandonArmed != q)
            {
                _abandonArmed = q;
                p.Message(MessageHud.MessageType.Center, "Press again to abandon this quest.");
                return;
            }
            _abandonArmed = null;
            RemovePin(q);
            if (Beams.TryGetValue(q.Id, out LightShaft beam) && beam != null) UnityEngine.Object.Destroy(beam);
            Active.Remove(q);
            Save();
            p.Message(MessageHud.MessageType.Center, "Abandoned: " + q.Title);
        }

        private static void Claim(Quest q)
        {
            var p = Player.m_localPlayer;
            int coins = RewardCoins(q.Kind, q.Step, q.Difficulty);
            Coins.Give(p, coins);

            var result = RewardItem(q);
            // No shop, an empty pool or no successful roll pays coins only.
            if (result != null) Give(p, result);

            RemovePin(q);
            Active.Remove(q);
            Save();

            // The same sound and flash an ordinary sale makes, and the vendor's row colours refresh.
            var store = StoreGui.instance;
            if (store != null)
            {
                store.m_buyEffects.Create(p.transform.position, Quaternion.identity, null, 1f);
                if (store.m_trader != null) store.m_trader.OnBought(null);
            }

            p.Message(MessageHud.MessageType.Center, "Quest complete! " + Coins.Exact(coins) + " coins" +
                (result != null
                    ? " and " + TooltipPatches.GetDisplayName(Shop.Make(result),
                        Localization.instance.Localize(result.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name))
                    : "") + ".");
            Plugin.Debug("[Quests] Claimed '" + q.Title + "': " + coins + " coins" +
                (result != null ? " + " + Tiers.GetLabel(result.Magic.Tier) + " " + result.Prefab.name : ""));
        }

        /// <summary>The item a quest pays, from the vendor's own wares at the quest's step and
        /// difficulty.</summary>
        private static LootRoller.Result RewardItem(Quest q)
        {
            ShopDef shop = null;
            foreach (var kv in DataStore.Vendors.Shops)
                if (kv.Key.Equals(q.Vendor, StringComparison.OrdinalIgnoreCase)) shop = kv.Value;
            if (shop == null) return null;

            // Everything this vendor can sell at the quest's step.
            var pool = Shop.PoolAll(shop, q.Step);
            if (pool.Count == 0) return null;

            // The tier curve at the quest's step, nudged up by a harder difficulty.
            var tier = LootRoller.RollTier(q.Step, 0f);
            var def = Diff(q.Difficulty);
            if (def != null)
            {
                if (def.TierBump > 0) tier = Tiers.Bump(tier, def.TierBump);
                if (def.BossBump && UnityEngine.Random.value < DataStore.Loot.BossTierBumpChance) tier = Tiers.Bump(tier, 1);
            }

            // At the rolled tier every pool entry is tried once in random order. If none takes an
            // affix roll, one tier lower is tried, down to tier 1; then no item is given.
            for (var t = tier; t > 0; t--)
            {
                // A fresh copy for each tier, so every entry gets its try again at the lower tier.
                var pickable = new List<ItemPool.Entry>(pool);
                while (pickable.Count > 0)
                {
                    int i = UnityEngine.Random.Range(0, pickable.Count);
                    var entry = pickable[i];
                    pickable.RemoveAt(i);
                    var roll = AffixRoller.Roll(new ItemDrop.ItemData { m_shared = entry.Shared }, t, null);
                    if (roll != null) return new LootRoller.Result { Prefab = entry.Prefab, Magic = roll };
                }
            }
            return null;
        }

        /// <summary>Into the inventory, or on the ground if there's no room. It's a reward: it
        /// shouldn't go missing because the player came back heavy.</summary>
        private static void Give(Player p, LootRoller.Result r)
        {
            var inv = p.GetInventory();
            // With no empty slot the reward goes straight to the ground.
            var item = inv.HaveEmptySlot() ? inv.AddItem(r.Prefab.name, 1, 1, 0, 0L, "", false, true) : null;
            if (item != null)
            {
                item.SetMagic(r.Magic);
                inv.Changed(false, false);
                return;
            }
            // Dropped a metre ahead of the player and a metre up. The message shows only when the
            // drop spawned.
            if (DropPatches.Spawn(r, p.transform.position + p.transform.forward + Vector3.up, p) != null)
                p.Message(MessageHud.MessageType.Center, "Your bags are full. The reward fell at your feet.");
        }

        // ----- where things are ------------------------------------------------

        /// A spot in `biome` between SearchMin and SearchMax from `from`, on land or, for a water
        /// hunt, over deep water.
        private static bool RandomSpot(Vector3 from, string biome, bool water, out Vector3 spot)
        {
            // On failure `spot` is left at `from`.
            spot = from;
            var gen = WorldGenerator.instance;
            if (gen == null) return false;
            Heightmap.Biome target;
            // The biome name is parsed ignoring case; an unknown name fails at once.
            if (!Enum.TryParse(biome, true, out target)) return false;

            float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            var quests = DataStore.Quests;
            // 400 tries. After 200 the distance is stretched by 1.6: a 300 to 800 m range becomes
            // 480 to 1280 m.
            for (int i = 0; i < 400; i++)
            {
                float dist = UnityEngine.Random.Range(quests.SearchMin, quests.SearchMax) * (i > 200 ? 1.6f : 1f);
                float a = UnityEngine.Random.value * Mathf.PI * 2f;
                float x = from.x + Mathf.Cos(a) * dist, z = from.z + Mathf.Sin(a) * dist;
                if (gen.GetBiome(x, z, 0.02f, false) != target) continue;
                float h = gen.GetHeight(x, z);
                // Water hunts need the sea floor at least 8 m below the water line; land spots
                // need ground at least 1 m above it.
                if (water ? h > sea - 8f : h < sea + 1f) continue;
                // A water spot sits at sea level, a land spot on the ground height.
                spot = new Vector3(x, water ? sea : h, z);
                return true;
            }
            return false;
        }

        /// <summary>Finds the nearest location with one of these names to a random point away from
        /// the player: directly on a host, by asking the server otherwise.</summary>
        private static void Locate(Quest q, List<string> names)
        {
            var p = Player.m_localPlayer;
            // An early return leaves LocatingSince at -1, so Tick calls Locate again a second
            // later.
            if (p == null || Game.instance == null || names.Count == 0) { return; }

            // Searched from a point some distance away, so it isn't always the nearest one.
            var quests = DataStore.Quests;
            // The search starts SearchMin to SearchMax metres away, in a random direction.
            float a = UnityEngine.Random.value * Mathf.PI * 2f;
            float dist = UnityEngine.Random.Range(quests.SearchMin, quests.SearchMax);
            var from = p.transform.position + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * dist;

            // A host or single player has the location list and picks one directly; a client asks
            // the server, whose answer comes back through Patch_Located.
            if (ZNet.instance != null && ZNet.instance.IsServer() && ZoneSystem.instance != null)
            {
                Vector3 pos; string which;
                if (FindNearest(names, from, out pos, out which))
                {
                    SetTarget(q, pos);
                    Save();
                    Plugin.Debug("[Quests] '" + q.Title + "': " + which + " at " + pos + ".");
                }
                else
                {
                    // Not there: the quest drops on the next tick.
                    q.LocatingSince = Time.time - 60f;
                    Plugin.Log.LogWarning("Quests: no " + string.Join(" / ", names.ToArray()) +
                        " in this world. Use lla-locations to list the world's location names.");
                }
            }
            else
            {
                // A client asks for one name picked at random, while a host searches every name in
                // FindNearest.
                string name = names[UnityEngine.Random.Range(0, names.Count)];
                // Tick gives up after 10 seconds without an answer.
                q.LocatingSince = Time.time;
                // The request carries the prefix and the quest id, so Patch_Located can tell the
                // answer apart and find the quest.
                Game.instance.DiscoverClosestLocation(name, from, LocateRpcPrefix + q.Id, 8, false, false);
                Plugin.Debug("[Quests] Looking for the closest " + name + " to " + from + " for '" + q.Title + "'.");
            }
        }

        /// <summary>Prefix of the pin names we ask the server about, so its answer can be told
        /// apart from the game's own.</summary>
        private const string LocateRpcPrefix = "LLA|";

        /// The nearest location whose prefab name is one of `names`. Exact names first, then any
        /// whose name contains one of them.
        public static bool FindNearest(List<string> names, Vector3 from, out Vector3 pos, out string which)
        {
            pos = Vector3.zero;
            which = null;
            float bestDist = float.MaxValue;
            // Pass 0 matches whole names, pass 1 names containing one of them. The second pass
            // runs only when the first found nothing.
            for (int pass = 0; pass < 2; pass++)
            {
                bool exact = pass == 0;
                foreach (var instance in ZoneSystem.instance.m_locationInstances.Values)
                {
                    var lp = instance.m_location != null ? instance.m_location.m_prefabName : null;
                    if (string.IsNullOrEmpty(lp)) continue;
                    bool match = false;
                    foreach (var name in names)
                    {
                        if (string.IsNullOrEmpty(name)) continue;
                        if (exact ? lp.Equals(name, StringComparison.OrdinalIgnoreCase)
                                  : lp.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                        { match = true; break; }
                    }
                    if (!match) continue;
                    // Distance across the ground only; height is ignored.
                    float d = Flat(instance.m_position, from);
                    if (d < bestDist) { bestDist = d; pos = instance.m_position; which = lp; }
                }
                // An exact match is never beaten by a longer name that merely contains it.
                if (which != null) return true;
            }
            return false;
        }

        /// The prefab names of this world's locations with their counts, for the console. Host
        /// only: clients don't have the list.
        public static string ListLocations(string filter)
        {
            if (ZoneSystem.instance == null || ZNet.instance == null || !ZNet.instance.IsServer())
                return "Only the host (or single player) can list locations.";
            var counts = new SortedDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var li in ZoneSystem.instance.m_locationInstances.Values)
            {
                var lp = li.m_location != null ? li.m_location.m_prefabName : null;
                if (string.IsNullOrEmpty(lp)) continue;
                if (!string.IsNullOrEmpty(filter) && lp.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                int n;
                // A location seen three times shows as "name x3". Names are sorted ignoring case.
                counts[lp] = counts.TryGetValue(lp, out n) ? n + 1 : 1;
            }
            if (counts.Count == 0) return "No locations matching '" + filter + "'.";
            var rows = new List<string>();
            foreach (var kv in counts) rows.Add(kv.Key + " x" + kv.Value);
            return string.Join(", ", rows.ToArray());
        }

        /// Sets the quest's spot and marks it on the map, at `Pin`: the spot moved by up to
        /// PinOffset in a random direction.
        private static void SetTarget(Quest q, Vector3 pos)
        {
            // HasTarget with LocatingSince at -1 makes Locating false, so Tick stops asking.
            q.HasTarget = true;
            q.LocatingSince = -1f;
            q.Target = pos;
            float off = DataStore.Quests.PinOffset;
            var ring = UnityEngine.Random.insideUnitCircle * off;
            // The pin has no height and lies up to PinOffset from the target: with a 40 m offset,
            // anywhere in a 40 m disc around it.
            q.Pin = new Vector3(pos.x + ring.x, 0f, pos.z + ring.y);
            AddPin(q);
        }

        /// The map pin's icon: a Hildir pin for a delve, a boss pin otherwise.
        private static Minimap.PinType PinType(Quest q)
        {
            return q.Kind == Kind.Delve ? Minimap.PinType.Hildir1 : Minimap.PinType.Boss;
        }

        /// Adds the quest's pin, replacing one already saved for it at the same spot.
        private static void AddPin(Quest q)
        {
            // Trophy quests never get a pin or circle.
            if (Minimap.instance == null || !q.HasTarget || q.Kind == Kind.Trophy) return;

            // Pins are added with saving on, so the map may still hold this quest's pin from an
            // earlier session. Removing any within 2 m first avoids a second copy.
            RemoveSavedPins(q.Pin, q.Title);
            Minimap.instance.AddPin(q.Pin, PinType(q), q.Title, true, false, 0, default);
            EnsureArea(q);
        }

        private static void RemovePin(Quest q)
        {
            // Only a quest with a target ever had a pin.
            if (q.HasTarget) RemoveSavedPins(q.Pin, q.Title);
            Minimap.PinData area;
            if (Areas.TryGetValue(q.Id, out area))
            {
                if (Minimap.instance != null && area != null) Minimap.instance.RemovePin(area);
                Areas.Remove(q.Id);
            }
        }

        /// <summary>Removes our own pins: of our types, and named after `title`, or after any quest
        /// when there is none. `at` limits the sweep to pins within two metres of a spot.</summary>
        private static void RemoveSavedPins(Vector3? at, string title)
        {
            var m = Minimap.instance;
            if (m == null) return;
            var names = new HashSet<string>();
            // With no title, every hunt, camp and delve title in the config is swept. Trophy
            // titles aren't, since they never get pins.
            if (title != null)
            {
                names.Add(title);
            }
            else
            {
                var quests = DataStore.Quests;
                foreach (var h in quests.Hunts) names.Add(h.Title);
                foreach (var c in quests.Camps) names.Add(c.Title);
                foreach (var d in quests.Delves) names.Add(d.Title);
            }
            // A copy: RemovePin changes the list.
            foreach (var pin in m.m_pins.ToArray())
            {
                // Only the two pin types this code places are considered.
                if (pin.m_type != Minimap.PinType.Boss && pin.m_type != Minimap.PinType.Hildir1) continue;
                if (!names.Contains(pin.m_name)) continue;
                // With no spot given, matching pins go at any distance.
                if (at == null || Utils.DistanceXZ(pin.m_pos, at.Value) <= 2f) m.RemovePin(pin);
            }
        }

        /// The circle on the map around a bounty's pin, made locally and held for the quest's run.
        private static void EnsureArea(Quest q)
        {
            if (Minimap.instance == null || !q.HasTarget || !IsBounty(q.Kind)) return;
            // A new map (another world) holds none of the old circles.
            if (_areasFor != Minimap.instance) { Areas.Clear(); _areasFor = Minimap.instance; }

            Minimap.PinData area;
            if (Areas.TryGetValue(q.Id, out area) && area != null) return;
            // Not saved with the map, so circles are made again each session as Tick calls
            // EnsureArea.
            var pin = Minimap.instance.AddPin(q.Pin, Minimap.PinType.EventArea, "", false, false, 0L, default);
            if (pin == null) return;
            // The circle's size is its diameter.
            pin.m_worldSize = DataStore.Quests.AreaRadius * 2f;
            Areas[q.Id] = pin;
        }

        // ----- the world's side of it --------------------------------------------

        private static void Tick(Player p)
        {
            Vector3 at = p.transform.position;
            // A copy: NotFound can remove a quest during the loop.
            foreach (var q in Active.ToArray())
            {
                if (q.Done) continue;
                if (!q.HasTarget)
                {
                    if (q.Kind == Kind.Camp || q.Kind == Kind.Delve)
                    {
                        // Not asked yet, so ask. Asked more than 10 seconds ago with no answer, so
                        // give up. Tick runs once a second, so that is about 10 to 11 seconds.
                        if (q.LocatingSince < 0f)
                            Locate(q, q.Kind == Kind.Camp
                                ? (Camp(q.Title)?.Locations ?? new List<string>())
                                : (Delve(q.Title)?.Locations ?? new List<string>()));
                        else if (Time.time - q.LocatingSince > 10f) NotFound(p, q);
                    }
                    continue;
                }

                switch (q.Kind)
                {
                    case Kind.Hunt:
                    case Kind.Camp:
                        EnsureArea(q);
                        // Nothing is spawned or set hunting while the player is inside an
                        // interior.
                        if (p.InInterior()) break;

                        // The creatures are kept spawned once the player is near enough that the
                        // circle's near edge is in reach.
                        var quests = DataStore.Quests;
                        // The circle is centred on the pin, up to PinOffset from the target, so
                        // its edge can be AreaRadius + PinOffset from the target; 20 m more is
                        // added. Example: approach 100, radius 60, offset 40 give 120 m.
                        float approach = Mathf.Max(quests.ApproachDistance, quests.AreaRadius + quests.PinOffset + 20f);
                        if (Flat(at, q.Target) < approach) KeepSpawned(q);

                        // Inside the circle, they come for the player.
                        if (Flat(at, q.Pin) < quests.AreaRadius) Hunt(q, p);
                        break;
                    case Kind.Delve:
                        // The dungeon counts as this delve's only within 150 m across the ground
                        // of the located spot.
                        if (p.InInterior() && Flat(at, q.Target) < 150f) DelveInside(p, q);
                        break;
                }
            }
        }

        /// The location search came up empty. A camp falls back to a random spot in its biome;
        /// otherwise the quest is dropped.
        private static void NotFound(Player p, Quest q)
        {
            // Cleared first, so a camp that gets a random spot doesn't time out again.
            q.LocatingSince = -1f;
            if (q.Kind == Kind.Camp)
            {
                var c = Camp(q.Title);
                Vector3 spot;
                if (c != null && RandomSpot(p.transform.position, c.Biome, false, out spot)) { SetTarget(q, spot); Save(); return; }
            }
            // The quest had no target, so there is no pin to remove.
            Active.Remove(q);
            Save();
            p.Message(MessageHud.MessageType.Center, q.Title + ": no such place in this world. The quest was dropped.");
        }

        private static float Flat(Vector3 a, Vector3 b)
        {
            return new Vector2(a.x - b.x, a.z - b.z).magnitude;
        }

        /// Spawns the quest's creatures that are still owed and not alive, at most every fifteen
        /// seconds. Each is tagged with the quest's id so its death can be counted.
        private static void KeepSpawned(Quest q)
        {
            // NextSpawn isn't saved, so after a load the first check can spawn at once.
            if (Time.time < q.NextSpawn) return;
            int spawned = 0;
            foreach (var c in Character.GetAllCharacters())
            {
                var zdo = c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
                // Only loaded, living characters carrying this quest's id count as already
                // spawned.
                if (zdo != null && !c.IsDead() && zdo.GetString(ZdoKey, "") == q.Id) spawned++;
            }
            // Example: 5 needed, 2 killed, 1 alive give 2 to spawn.
            int need = q.Needed - q.Progress - spawned;
            if (need <= 0) return;
            // The 15 s wait starts only when something was owed.
            q.NextSpawn = Time.time + 15f;

            // The stars come from the quest's difficulty, or the first one if it has none.
            var def = Diff(q.Difficulty) ?? Diff(0);
            // With no difficulties configured, 0 or 1 stars. hi is never below lo.
            int lo = def != null ? def.MinStars : 0, hi = def != null ? Mathf.Max(def.MinStars, def.MaxStars) : 1;
            string[] names;
            if (q.Kind == Kind.Hunt)
            {
                var hunt = Hunt(q.Title);
                if (hunt == null) { return; }
                names = new[] { hunt.Creature };
            }
            else
            {
                var camp = Camp(q.Title);
                if (camp == null || camp.Creatures.Count == 0) { return; }
                names = camp.Creatures.ToArray();
            }
            for (int i = 0; i < need; i++)
            {
                // A camp's first creature is its last listed one, at the top of the star range.
                string creature = names[q.Kind == Kind.Hunt ? 0 : (spawned + i == 0 ? names.Length - 1 : UnityEngine.Random.Range(0, names.Length))];
                var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(creature) : null;
                // A missing prefab is logged and skipped; the creature stays owed and is tried
                // again 15 s later.
                if (prefab == null) { Plugin.Log.LogWarning("quests.yml: no creature called " + creature + "."); continue; }
                // Hunt creatures land within 2 m of the target, camp foes within 8 m.
                var ring = UnityEngine.Random.insideUnitCircle * (q.Kind == Kind.Hunt ? 2f : 8f);
                var spot = q.Target + new Vector3(ring.x, 0f, ring.y);
                var h = q.Kind == Kind.Hunt ? Hunt(q.Title) : null;
                if (h != null && h.Water) spot.y = ZoneSystem.instance.m_waterLevel;
                else { float ground; if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(spot, out ground)) spot.y = ground + 0.5f; }
                var c = UnityEngine.Object.Instantiate(prefab, spot, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f)).GetComponent<Character>();
                if (c == null) continue;
                // Level is stars + 1: 2 stars is level 3. Clamped to 1 to 10.
                int level = (q.Kind == Kind.Camp && spawned + i == 0 ? hi : UnityEngine.Random.Range(lo, hi + 1)) + 1;
                c.SetLevel(Mathf.Clamp(level, 1, 10));
                Plugin.Debug("[Quests] " + creature + " for '" + q.Title + "' (" + (Diff(q.Difficulty)?.Name ?? "no difficulty") + "): " + (level - 1) + " stars.");
                // This tag links the creature's death back to the quest through Patch_Death.
                c.m_nview.GetZDO().Set(ZdoKey, q.Id);
            }
            Plugin.Debug("[Quests] Spawned " + need + " for '" + q.Title + "' at " + q.Target + ".");
        }

        private static void Hunt(Quest q, Player p)
        {
            foreach (var c in Character.GetAllCharacters())
            {
                // Only the client that owns a creature changes its AI here.
                if (c.IsDead() || c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner()) continue;
                if (c.m_nview.GetZDO().GetString(ZdoKey, "") != q.Id) continue;
                var ai = c.GetComponent<MonsterAI>();
                // A creature already after this player is left as is.
                if (ai == null || ai.m_targetCreature == p) continue;
                ai.SetHuntPlayer(true);
                ai.SetAlerted(true);
                ai.m_targetCreature = p;
            }
        }

        private static void OnKill(string id)
        {
            // Every client hears of a kill; the one holding the quest counts it.
            EnsureLoaded();
            var q = Active.Find(x => x.Id == id);
            if (q == null || q.Done) return;
            q.Progress++;
            // A finished bounty loses its pin and circle right away.
            if (q.Progress >= q.Needed) { q.Done = true; RemovePin(q); }
            Save();
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                q.Done ? Label(q.Kind) + " complete: " + q.Title + ". Return to " + VendorName(q.Vendor) + "."
                    : q.Title + ": " + q.Progress + " of " + q.Needed);
        }

        private static string VendorName(string v)
        {
            return v.Equals("BogWitch", StringComparison.OrdinalIgnoreCase) ? "the Bog Witch" : v;
        }

        private static readonly Dictionary<string, LightShaft> Beams = new Dictionary<string, LightShaft>();

        /// Inside a delve's dungeon: marks the quest's chest with a beam. The first visit places a
        /// chest of its own; failing that, one of the dungeon's own chests is marked, and with no
        /// chest at all the delve counts as found.
        private static void DelveInside(Player p, Quest q)
        {
            // The id is stored as a long and cast back to uint to rebuild the ZDOID.
            var id = new ZDOID(q.ChestUser, (uint)q.ChestId);
            // Null while the chest's object isn't loaded; the beam then waits for a later tick.
            var chest = q.ChestId != 0 && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;

            GameObject placed;
            // A chest is placed only while none is recorded. Its id is saved at once, so later
            // visits find the same chest.
            if (q.ChestId == 0 && PlaceChest(p, q, out placed))
            {
                var uid = placed.GetComponent<ZNetView>().GetZDO().m_uid;
                q.ChestUser = uid.UserID; q.ChestId = uid.ID;
                Save();
                chest = placed;
                // Bringing the dungeon's dead back is a config option.
                int back = DataStore.Quests.RefillDelves ? Refill(p.transform.position) : 0;
                // The stronger message needs at least three spawners set to refill.
                p.Message(MessageHud.MessageType.Center, back >= 3 ? "Somewhere in here, a chest glows... and the dead stir."
                    : "Somewhere in here, a chest glows...");
            }

            // Still 0 here means placement failed this time.
            if (q.ChestId == 0)
            {
                Plugin.Log.LogInfo("Delve '" + q.Title + "': couldn't place a chest; marking one of the dungeon's own.");
                Container best = null;
                float bestDist = -1f;
                // Keeps the farthest non-player container within 150 m, since nearer ones are
                // skipped.
                foreach (var cc in UnityEngine.Object.FindObjectsOfType<Container>())
                {
                    if (cc.m_nview == null || !cc.m_nview.IsValid()) continue;
                    if (SellBox.Is(cc)) continue;
                    if (cc.GetComponent<Piece>() != null && cc.GetComponent<Piece>().IsPlacedByPlayer()) continue;
                    var dist = Vector3.Distance(cc.transform.position, p.transform.position);
                    if (dist > 150f || dist <= bestDist) continue;
                    best = cc;
                    bestDist = dist;
                }

                if (best == null)
                {
                    // No chest to mark: the delve counts as found.
                    q.Done = true;
                    RemovePin(q);
                    Save();
                    p.Message(MessageHud.MessageType.Center, (Delve(q.Title)?.Found ?? "You found it!") + " Return to " + VendorName(q.Vendor) + ".");
                    return;
                }

                var uid = best.m_nview.GetZDO().m_uid;
                q.ChestUser = uid.UserID;
                q.ChestId = uid.ID;
                Save();
                chest = best.gameObject;
                p.Message(MessageHud.MessageType.Center, "Somewhere in here, a chest glows...");
            }

            if (chest != null)
            {
                LightShaft beam;
                // One beam per quest, made again if the old one has been destroyed.
                if (!Beams.TryGetValue(q.Id, out beam) || beam == null)
                    Beams[q.Id] = LightShaft.Mark(chest, Tier.Legendary);
            }
        }

        private static bool PlaceChest(Player p, Quest q, out GameObject chest)
        {
            string report;
            return PlaceChest(p, Delve(q.Title)?.Chest, q.Title, out chest, out report);
        }

        /// <summary>Places a chest in the dungeon the player is in, on a clear floor spot as far from
        /// the entrance as its rooms, spawners and chests go. `report` says what was found and where
        /// the chest went, and is logged when one is placed.</summary>
        public static bool PlaceChest(Player p, string chestName, string why, out GameObject chest, out string report)
        {
            chest = null;
            report = "";
            if (ZNetScene.instance == null) { report = "no scene"; return false; }

            // The delve's own chest if it names one, else the crypt chest, else a wooden one.
            GameObject prefab = null;
            // The delve's named chest if it exists, then the crypt chest, then a wooden one; the
            // first prefab found wins.
            foreach (var name in new[] { chestName, "TreasureChest_forestcrypt", "piece_chest_wood" })
            {
                if (!string.IsNullOrEmpty(name) && (prefab = ZNetScene.instance.GetPrefab(name)) != null) break;
            }
            if (prefab == null) { report = "no chest prefab"; return false; }
            if (_floorMask == 0)
                _floorMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");

            var inside = Dungeon.At(p.transform.position);
            // Without an entrance, depth is measured from the player.
            var root = inside.Entrance != null ? inside.Entrance.transform.position : p.transform.position;

            // Candidate spots: every room but the end caps, every spawner, and just in front of
            // every chest that isn't the player's.
            var marks = new List<KeyValuePair<string, Vector3>>();
            int rooms = 0, spawners = 0, chests = 0;
            foreach (var r in inside.Rooms)
            {
                if (r == null || r.m_endCap) continue;
                rooms++;
                marks.Add(new KeyValuePair<string, Vector3>("room " + r.name, r.transform.position));
            }
            foreach (var sp in CreatureSpawner.m_creatureSpawners)
            {
                if (sp == null || !inside.Contains(sp.transform.position)) continue;
                spawners++;
                marks.Add(new KeyValuePair<string, Vector3>("spawner", sp.transform.position));
            }
            foreach (var c in UnityEngine.Object.FindObjectsOfType<Container>())
            {
                if (c == null || SellBox.Is(c)) continue;
                if (c.GetComponent<Piece>() != null && c.GetComponent<Piece>().IsPlacedByPlayer()) continue;
                if (!inside.Contains(c.transform.position)) continue;
                chests++;
                // Beside a chest the candidate sits 1.2 m in front of it, so the new one doesn't
                // overlap it.
                marks.Add(new KeyValuePair<string, Vector3>("chest " + c.name, c.transform.position + c.transform.forward * 1.2f));
            }

            // The deepest spot with a floor under it, within 400 m of the entrance.
            string placeMark = null;
            Vector3 placeAt = Vector3.zero;
            float placeDepth = -1f;
            int noFloor = 0;
            foreach (var mark in marks)
            {
                var at = mark.Value;
                if (!Character.InInterior(at)) continue;
                float depth = Vector3.Distance(at, root);
                // The candidate farthest in a straight line from the entrance wins, up to 400 m.
                // Ties keep the earlier one.
                if (depth > 400f || depth <= placeDepth) continue;
                Vector3 spot;
                if (!Floor(at, out spot)) { noFloor++; continue; }
                placeDepth = depth;
                placeMark = mark.Key;
                placeAt = spot;
            }

            report = "this dungeon (" + inside.Name + "): " + rooms + " rooms, " + spawners + " spawners, " + chests
                + " chests, entrance " + (inside.Entrance != null ? "found" : "not found") + ", " + noFloor + " spots without floor; ";
            // A best spot under 8 m from the entrance fails, as does no spot at all.
            if (placeMark == null || placeDepth < 8f) { report += "no spot deep enough"; return false; }

            // Made under an inactive holder, so nothing in it runs before it is in place.
            if (_holder == null)
            {
                _holder = new GameObject("LLA_ChestHolder");
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }
            // Under the inactive holder nothing on the chest runs yet. Its RandomSpawn parts are
            // removed before it first becomes active.
            chest = UnityEngine.Object.Instantiate(prefab, _holder.transform);
            foreach (var randomSpawn in chest.GetComponentsInChildren<RandomSpawn>(true))
                UnityEngine.Object.DestroyImmediate(randomSpawn);
            chest.transform.position = placeAt;
            chest.transform.rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
            // Unparented with its world position kept, then activated, so the chest starts at its
            // final spot.
            chest.transform.SetParent(null, true);
            chest.SetActive(true);

            var nv = chest.GetComponent<ZNetView>();
            // A chest without a valid network view is destroyed, and placement fails.
            if (nv == null || !nv.IsValid())
            {
                UnityEngine.Object.Destroy(chest);
                chest = null;
                report += "the chest didn't register";
                return false;
            }
            report += "placed " + prefab.name + " at the " + placeMark + ", " + placeDepth.ToString("0") + " m in";
            Plugin.Log.LogInfo("Delve '" + why + "': " + report + ".");
            return true;
        }

        /// Lets the dungeon's spawners whose creature is gone spawn again, except those right next
        /// to the player. Returns how many will.
        private static int Refill(Vector3 from)
        {
            int back = 0;
            var inside = Dungeon.At(from);
            // A copy of the spawner list.
            foreach (var sp in CreatureSpawner.m_creatureSpawners.ToArray())
            {
                if (sp == null || sp.m_nview == null || !sp.m_nview.IsValid()) continue;
                var at = sp.transform.position;
                // Spawners within 15 m of the player stay as they are.
                if (!Character.InInterior(at) || !inside.Contains(at) || Vector3.Distance(at, from) < 15f) continue;
                var zdo = sp.m_nview.GetZDO();
                var link = zdo.GetConnection();
                // Only spawners whose creature is gone are touched.
                if (link == null || link.m_type != ZDOExtraData.ConnectionType.Spawned || sp.SpawnedCreatureStillExists(link.m_target)) continue;
                // The spawner's data is written next, so this client takes ownership if needed.
                if (!sp.m_nview.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
                // Clears the spawner's link to its dead creature and resets its alive time.
                zdo.SetConnection(ZDOExtraData.ConnectionType.None, ZDOID.None);
                zdo.Set(ZDOVars.s_aliveTime, 0L);
                back++;
            }
            if (back > 0)
                Plugin.Debug("[Quests] Delve: " + back + " of this dungeon's creatures will return.");
            return back;
        }

        /// A floor just below `at` with headroom above it and nothing in the way of a chest.
        private static bool Floor(Vector3 at, out Vector3 spot)
        {
            spot = at;
            // Until the mask is built, every layer counts.
            int mask = _floorMask != 0 ? _floorMask : -1;
            RaycastHit hit;
            // A floor at most 2 m below the candidate: the ray starts 0.5 m above it and runs 2.5
            // m down.
            if (!Physics.Raycast(at + Vector3.up * 0.5f, Vector3.down, out hit, 2.5f, mask)) return false;
            // 5 cm above the hit, so the chest doesn't sink into the floor.
            spot = hit.point + Vector3.up * 0.05f;
            // Needs clear space from 0.1 to 1.5 m above the spot.
            if (Physics.Raycast(spot + Vector3.up * 0.1f, Vector3.up, 1.4f, mask)) return false;
            // A 0.45 m capsule reaching 0.1 to 1.35 m above the spot; triggers are ignored.
            if (Physics.CheckCapsule(spot + Vector3.up * 0.55f, spot + Vector3.up * 0.9f, 0.45f, mask, QueryTriggerInteraction.Ignore)) return false;
            return true;
        }

        // ----- the store's list ------------------------------------------------

        /// Widens a row's text from `left` to the row's right edge, left-aligned.
        private static void Stretch(TMP_Text t, float left, RectTransform row)
        {
            var rt = t.rectTransform;
            var parent = (RectTransform)rt.parent;
            // The row's left edge and its right edge less 10, both turned into the text's parent
            // space.
            float x0 = parent.InverseTransformPoint(row.TransformPoint(new Vector3(left, 0f, 0f))).x;
            float x1 = parent.InverseTransformPoint(row.TransformPoint(new Vector3(row.rect.xMax - 10f, 0f, 0f))).x;
            // Never narrower than 40.
            float width = Mathf.Max(40f, x1 - x0);
            float height = rt.rect.height;
            // Keeps the text's vertical centre. Example: pivot y 0 and height 20 put the centre 10
            // above localPosition.
            float y = rt.localPosition.y + (0.5f - rt.pivot.y) * height;
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            // With a left-middle pivot, localPosition x is the text's left edge.
            rt.pivot = new Vector2(0f, 0.5f);
            rt.sizeDelta = new Vector2(width, height);
            rt.localPosition = new Vector3(x0, y, rt.localPosition.z);
            t.alignment = TextAlignmentOptions.MidlineLeft;
        }

        /// The buy button on a quest row accepts, claims or abandons instead.
        [HarmonyPatch(typeof(StoreGui), "BuySelectedItem")]
        private static class Patch_Button
        {
            /// <summary>
            /// Runs first and returns false for quest rows, so the game's purchase never runs for
            /// them.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(StoreGui __instance)
            {
                var ti = __instance.m_selectedItem;
                Row row;
                // Ordinary wares go through untouched.
                if (ti == null || !Rows.TryGetValue(ti, out row)) return true;
                string vendor;
                Shop.ShopOf(__instance.m_trader, out vendor);
                if (row.Offer != null) Accept(vendor, row.Offer);
                else Use(row.Quest);
                // The list has to be rebuilt: accepting removes an offer's rows and adds an active
                // one.
                Refresh();
                int index = __instance.GetSelectedItemIndex();
                __instance.FillList();
                // The list may have shortened, so the old index is clamped to the new end.
                if (index >= 0) __instance.SelectItem(Mathf.Min(index, __instance.m_itemList.Count - 1), false);
                return false;
            }
        }

        /// A quest row is always usable, an offer only while the vendor has room for another quest.
        [HarmonyPatch(typeof(StoreGui), "CanAfford")]
        private static class Patch_CanAfford
        {
            private static void Postfix(Trader.TradeItem item, ref bool __result)
            {
                Row row;
                if (item == null || !Rows.TryGetValue(item, out row)) return;
                string vendor;
                // Quest rows are always affordable. An offer is only while this vendor is under
                // MaxActivePerVendor.
                __result = row.Quest != null || StoreGui.instance != null &&
                    Shop.ShopOf(StoreGui.instance.m_trader, out vendor) != null &&
                    ActiveCount(vendor) < DataStore.Quests.MaxActivePerVendor;
            }
        }

        /// The server's answer to Locate on a client.
        [HarmonyPatch(typeof(Game), "RPC_DiscoverLocationResponse")]
        private static class Patch_Located
        {
            private static bool Prefix(string pinName, Vector3 pos)
            {
                // Answers without our prefix go on to the game as usual.
                if (pinName == null || !pinName.StartsWith(LocateRpcPrefix, StringComparison.Ordinal)) return true;
                EnsureLoaded();
                string id = pinName.Substring(LocateRpcPrefix.Length);
                var q = Active.Find(x => x.Id == id);
                // An answer for a quest that is gone or already placed is dropped.
                if (q != null && !q.HasTarget)
                {
                    SetTarget(q, pos);
                    Save();
                    Plugin.Debug("[Quests] '" + q.Title + "' is at " + pos + ".");
                }
                // Our answers never reach the game's own handler.
                return false;
            }
        }

        /// Once a second for the local player.
        [HarmonyPatch(typeof(Player), "Update")]
        private static class Patch_Tick
        {
            private static void Postfix(Player __instance)
            {
                // Other players' updates and anything within a second of the last tick return at
                // once.
                if (__instance != Player.m_localPlayer || Time.time < _nextTick) return;
                _nextTick = Time.time + 1f;
                EnsureLoaded();
                if (Active.Count > 0) Tick(__instance);
            }
        }

        /// A quest creature's death is sent to everyone, once.
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class Patch_Death
        {
            private static void Prefix(Character __instance, out float __state)
            {
                __state = __instance.GetHealth();
            }

            private static void Postfix(Character __instance, float __state)
            {
                // Only a hit that takes the creature from alive to dead counts.
                if (__state <= 0f || __instance.GetHealth() > 0f) return;
                var zdo = __instance.m_nview != null && __instance.m_nview.IsValid() ? __instance.m_nview.GetZDO() : null;
                var id = zdo?.GetString(ZdoKey, "");
                if (string.IsNullOrEmpty(id)) return;
                // The tag is emptied first, so the kill is only ever sent once.
                zdo.Set(ZdoKey, "");
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, KillRpc, id);
            }
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class Patch_Register
        {
            private static void Postfix()
            {
                // Registered again each game start; the name must match the one Patch_Death sends.
                ZRoutedRpc.instance.Register<string>(KillRpc, (sender, id) => OnKill(id));
                _loadedFor = null;
            }
        }

        /// Opening a delve's marked chest finishes the delve.
        [HarmonyPatch(typeof(Container), "Interact")]
        private static class Patch_OpenChest
        {
            private static void Postfix(Container __instance, Humanoid character)
            {
                if (character == null || character != Player.m_localPlayer ||
                    __instance.m_nview == null || !__instance.m_nview.IsValid()) return;
                var id = __instance.m_nview.GetZDO().m_uid;
                EnsureLoaded();
                foreach (var q in Active)
                {
                    // The chest must match both halves of its recorded id.
                    if (q.Kind != Kind.Delve || q.Done || q.ChestId == 0 || q.ChestUser != id.UserID || q.ChestId != id.ID) continue;
                    q.Done = true;
                    RemovePin(q);
                    Save();
                    LightShaft beam;
                    // The beam goes with the finished delve.
                    if (Beams.TryGetValue(q.Id, out beam) && beam != null) UnityEngine.Object.Destroy(beam);
                    character.Message(MessageHud.MessageType.Center,
                        (Delve(q.Title)?.Found ?? "You found it!") + " Return to " + VendorName(q.Vendor) + ".");
                }
            }
        }

        /// Keeps the selection inside the list, which the quest rows can shorten.
        [HarmonyPatch(typeof(StoreGui), "SelectItem")]
        private static class Patch_SelectInRange
        {
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(StoreGui __instance, ref int index)
            {
                int count = __instance.m_itemList != null ? __instance.m_itemList.Count : 0;
                // The UI list and the trader's items can differ in length while quest rows change;
                // the shorter one bounds the index.
                int available = __instance.m_trader != null ? __instance.m_trader.GetAvailableItems().Count : 0;
                count = Mathf.Min(count, available);
                // With nothing to select, the selection is cleared, the button updated and the
                // game's method skipped.
                if (count <= 0)
                {
                    __instance.m_selectedItem = null;
                    __instance.UpdateBuyButton();
                    return false;
                }
                index = Mathf.Clamp(index, 0, count - 1);
                return true;
            }
        }

        /// Quest rows show their description where the price goes, without the coin and icon.
        [HarmonyPatch(typeof(StoreGui), "FillList")]
        private static class Patch_FillList
        {
            private static void Postfix(StoreGui __instance)
            {
                // Only while the quest tab is open.
                if (!Tabs.QuestsOpen || __instance.m_trader == null) return;
                var items = __instance.m_trader.GetAvailableItems();
                // UI elements and trade items are paired by index.
                for (int i = 0; i < items.Count && i < __instance.m_itemList.Count; i++)
                {
                    Row row;
                    if (!Rows.TryGetValue(items[i], out row)) continue;
                    var element = __instance.m_itemList[i];
                    var priceT = Utils.FindChild(element.transform, "price", Utils.IterativeSearchType.DepthFirst);
                    var price = priceT != null ? priceT.GetComponent<TMP_Text>() : null;
                    if (price != null)
                    {
                        price.text = row.Description;
                        price.color = new Color(0.85f, 0.82f, 0.75f);
                        price.fontStyle = FontStyles.Italic;
                        price.enableWordWrapping = false;
                        price.overflowMode = TextOverflowModes.Ellipsis;
                    }
                    var icon = element.transform.Find("icon");
                    foreach (var img in element.GetComponentsInChildren<Image>(true))
                    {
                        if (img.gameObject == element) continue;
                        if (icon != null && img.transform == icon) continue;
                        // Coin images are picked out by a sprite name containing "coin". The row's
                        // own image and the icon are kept.
                        if ((img.sprite != null ? img.sprite.name : "").IndexOf("coin", StringComparison.OrdinalIgnoreCase) >= 0)
                            img.enabled = false;
                    }
                    float left = 0f;
                    if (icon != null)
                    {
                        var iconRect = (RectTransform)icon;
                        // The icon's left edge; the texts are stretched from there once the icon
                        // is hidden.
                        left = iconRect.localPosition.x - iconRect.pivot.x * iconRect.rect.width;
                        icon.gameObject.SetActive(false);
                    }
                    var nameT = element.transform.Find("name");
                    var rowRect = (RectTransform)element.transform;
                    foreach (var text in new[] { nameT != null ? nameT.GetComponent<TMP_Text>() : null, price })
                    {
                        // Without an icon the texts keep their layout.
                        if (text != null && icon != null) Stretch(text, left, rowRect);
                    }
                }
            }
        }
    }
}
