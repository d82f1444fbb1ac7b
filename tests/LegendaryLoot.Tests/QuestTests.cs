/*
 * Plays the vendors' quest boards through the real store window, one scenario per test. Each test
 * opens a Q scope, which starts the game, quiets world events, puts ten offers per vendor on the
 * board, wipes bags, quests and creatures, sets any boss keys, and undoes all of that in Dispose.
 * The helpers read results from the player's "LLA.quests" custom data (one line per quest, fields
 * split on '|'), from minimap pins, from creatures tagged with the quest id and from the lines
 * said since the last clean. Time moves only through Engine.Seconds and Engine.Frame, and a new
 * day comes from pushing net time forward by one day length.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LegendaryLoot.Core;
using LegendaryLoot.Data;
using LegendaryLoot.Vendors;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace LegendaryLoot.Tests;

/// <summary>The vendors' quest boards and their quests, played in the shared world.</summary>
public class QuestTests
{
    /// <summary>One quest test's hold on the shared world: a player at the origin with empty bags and
    /// no quests, world events and hunts kept quiet, and what it set put back when it ends.</summary>
    private sealed class Q : IDisposable
    {
        /// <summary>
        /// Mark in the said-lines record, reset by every Clean, so Told and Last only see lines
        /// said after the scope last cleaned the world; it is static because the helpers reading it
        /// are static.
        /// </summary>
        static int _said;
        /// <summary>
        /// Global keys this scope set, removed again in Dispose.
        /// </summary>
        readonly string[] _keys;
        /// <summary>
        /// Read by field initializers, which run before the constructor body turns these switches
        /// off, so they hold the world's own values for Dispose to put back.
        /// </summary>
        readonly bool _events = DataStore.Events.Enabled, _hunted = DataStore.Events.Hunted.Enabled;
        readonly int _offers = DataStore.Quests.OffersPerVendor;

        public Q(params string[] keys)
        {
            // The game must be running before the player, the zone system or any data store is
            // touched below.
            TestGame.Start();
            // A disabled host clears its events and their circles on its next tick.
            DataStore.Events.Enabled = DataStore.Events.Hunted.Enabled = false;
            // Runs the engine long enough for the disabled host to get the tick in which it clears
            // its events and circles.
            Engine.Seconds(1.5f, 0.5f);
            // Every title of the step on the board, whatever the day.
            DataStore.Quests.OffersPerVendor = 10;
            // Cleans only after the settings change, so no event or creature left by an earlier
            // test survives into this one.
            Clean();
            _keys = keys;
            // Keys such as defeated_eikthyr open boss-gated content, for example Hildir's delve
            // and the biomes that raise rewards.
            foreach (string key in keys) ZoneSystem.instance.SetGlobalKey(key);
        }

        public static Player P => Player.m_localPlayer;
        public static Inventory Bags => P.GetInventory();
        public static StoreGui Store => StoreGui.instance;
        public static List<Trader.TradeItem> Items => Store.m_trader.GetAvailableItems();
        public static int Index(string name) => Items.FindIndex(t => t.m_name.Contains(name));
        /// <summary>
        /// Exact match against whole lines said since the mark, not a substring search.
        /// </summary>
        public static bool Told(string text) => TestGame.SaidLines(_said).Contains(text);
        /// <summary>
        /// Skips lines starting with "[", and gives "" when nothing was said, so string asserts
        /// never see null.
        /// </summary>
        public static string Last => TestGame.SaidLines(_said).LastOrDefault(s => !s.StartsWith("[")) ?? "";

        static void Clean()
        {
            TestGame.CleanUp();
            Bags.RemoveAll();
            QuestBoard.ResetAll();
            // Copies the list with ToList before destroying, so the loop does not walk the live
            // character list while it changes; the player stays.
            foreach (var c in Character.GetAllCharacters().ToList()) if (!c.IsPlayer()) ZNetScene.instance.Destroy(c.gameObject);
            // One frame lets the destroys take effect before the said mark is taken.
            Engine.Frame();
            _said = TestGame.SaidMark();
        }

        public void Dispose()
        {
            // Cleans before removing the keys, while the world still matches what the test ran in.
            Clean();
            foreach (string key in _keys) ZoneSystem.instance.RemoveGlobalKey(key);
            DataStore.Quests.OffersPerVendor = _offers;
            DataStore.Events.Enabled = _events;
            DataStore.Events.Hunted.Enabled = _hunted;
            Engine.Frame();
        }

        /// <summary>Meets the vendor at the origin, opens its store and switches to the Quests tab.</summary>
        public static void Board(string vendor)
        {
            // Puts the player at the origin, where the vendor is met; hunt distances are checked
            // from here.
            P.transform.position = Vector3.zero;
            TestGame.OpenStore(vendor);
            // The Quests tab button is found as a sibling of the store title, by its object name.
            StoreNote.FindTitle(Store).transform.parent.Find("LLA_Tab_QUESTS").GetComponent<Button>().Press();
            Assert.Equal(Tabs.Tab.Quests, Tabs.Current);
        }

        /// <summary>Selects the row and presses the buy button's action.</summary>
        public static void Press(int index)
        {
            // The buy button's action depends on the selected row: Accept on an offer, Abandon and
            // then Abandon? on an active quest, Claim on a finished one.
            Store.SelectItem(index, false);
            Store.BuySelectedItem();
            // One frame so the list, the selection and the button text rebuild after the press.
            Engine.Frame();
        }

        /// <summary>
        /// Passes true so the label is found even while it sits on an inactive child.
        /// </summary>
        public static string Button => Store.m_buyButton.GetComponentInChildren<TMP_Text>(true).text;
        /// <summary>
        /// Row children read by these tests are "name", "price" and "icon".
        /// </summary>
        public static TMP_Text Text(int row, string child) => Store.m_itemList[row].transform.Find(child).GetComponent<TMP_Text>();

        /// <summary>The saved fields of the quest with this title.</summary>
        public static string[] Saved(string title) =>
            P.m_customData.TryGetValue("LLA.quests", out var blob)
                ? blob.Split('\n').Select(l => l.Split('|')).FirstOrDefault(f => f.Length > 3 && f[3] == title) : null;

        public static Vector3 Target(string[] f) => new(F(f[6]), F(f[7]), F(f[8]));
        public static Vector3 Pin(string[] f) => new(F(f[9]), 0f, F(f[10]));
        /// <summary>
        /// Invariant culture, so '.' is read as the decimal point whatever the machine's locale is.
        /// </summary>
        static float F(string s) => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture);

        public static List<Minimap.PinData> Pins(string title) => Minimap.instance.m_pins.Where(p => p.m_name == title).ToList();
        /// <summary>
        /// Every event-area circle on the map, whatever its name.
        /// </summary>
        public static List<Minimap.PinData> Circles => Minimap.instance.m_pins.Where(p => p.m_type == Minimap.PinType.EventArea).ToList();

        /// <summary>The living creatures spawned for the quest.</summary>
        public static List<Character> Spawned(string id) => Character.GetAllCharacters()
            .Where(c => !c.IsDead() && c.m_nview.IsValid() && c.m_nview.GetZDO().GetString("LLA_Quest") == id).ToList();

        /// <summary>Accepts the bounty row, walks into its circle, kills what comes and walks back.</summary>
        public static void Bounty(string title, int difficulty)
        {
            Board("Haldor");
            // A title's rows come in the order Normal, Hard, Very Hard, so adding difficulty 0–2
            // picks the row.
            Press(Index(title) + difficulty);
            var f = Saved(title);
            // Standing on the pin puts the player inside the circle, which is what makes the foes
            // come.
            P.transform.position = Pin(f);
            Engine.Seconds(1.5f, 0.5f);
            foreach (var c in Spawned(f[0])) TestGame.Kill(c);
            Engine.Frame();
            // Reopening the board rebuilds the list, so the finished quest shows as row 0 for the
            // claim.
            Board("Haldor");
        }

        /// <summary>Runs the check with a fresh copy of quests.yml changed, and puts the world's back.</summary>
        public static void With(Action<QuestFile> change, Action check)
        {
            var saved = DataStore.Quests;
            // A fresh read of the file, so changes never touch the live DataStore.Quests object
            // that is put back.
            var copy = TestGame.ReadData<QuestFile>("quests.yml");
            // Prepare runs before the change, so the change works on prepared data.
            copy.Prepare();
            change(copy);
            DataStore.Quests = copy;
            QuestBoard.Refresh();
            try { check(); }
            finally { DataStore.Quests = saved; QuestBoard.Refresh(); }
        }
    }

    // ----- the board -----

    [Fact]
    public void TheBoardShowsYourQuestsFirstThenTodaysOffersWithTooltipsRewardsAndTheLimit()
    {
        using var q = new Q();
        Q.Board("Haldor");
        // Nine rows: three titles with three difficulties each, all on the board because the scope
        // asks for ten offers.
        Assert.Equal(9, Q.Items.Count);
        Assert.All(Q.Items, t => Assert.StartsWith("<color=#E8C547>BOUNTY:</color> ", t.m_name));
        int tusker = Q.Index("The Old Tusker");
        string[] tags = { "<color=#7CFC7C>(Normal)</color>", "<color=#FFA040>(Hard)</color>", "<color=#FF5050>(Very Hard)</color>" };
        string[] goals = { "Slay a 0-1 star enemy_boar.", "Slay a 1-3 star enemy_boar.", "Slay a 3+ star enemy_boar." };
        string[] rewards = { "60 coins</color> + a weapon", "90 coins</color> + a weapon (boss tier bump)", "150 coins</color> + a weapon (a tier higher)" };
        for (int d = 0; d < 3; d++)
        {
            var row = Q.Items[tusker + d];
            Assert.Equal("<color=#E8C547>BOUNTY:</color> The Old Tusker " + tags[d], row.m_name);
            Assert.Equal("A boar the size of a cart has been rooting up the fields.\n\n" + goals[d] + "\n\n<color=#A8A8A8>Reward:</color> <color=#E8C547>" + rewards[d], row.m_tooltip);
            // The row's tooltip component carries the same text as the trade item.
            Assert.Equal(row.m_tooltip, Q.Store.m_itemList[tusker + d].GetComponent<UITooltip>().m_text);
            var price = Q.Text(tusker + d, "price");
            Assert.Equal(goals[d], price.text);
            Assert.Equal(FontStyles.Italic, price.fontStyle);
            // Quest rows hide the item icon.
            Assert.False(Q.Store.m_itemList[tusker + d].transform.Find("icon").gameObject.activeSelf);
        }
        var order = Q.Items.Select(t => t.m_name).ToList();
        // Reopening on the same day gives the same rows in the same order.
        Q.Board("Haldor");
        Assert.Equal(order, Q.Items.Select(t => t.m_name));

        // An accepted quest comes first, and its title leaves the offers.
        Q.Press(tusker);
        Assert.Equal("<color=#8FD3FF>ACTIVE:</color> The Old Tusker " + tags[0], Q.Items[0].m_name);
        Assert.EndsWith("\n\n<color=#A8A8A8>Press Abandon twice to give it up.</color>", Q.Items[0].m_tooltip);
        Assert.Equal("Find it in the circled area.", Q.Text(0, "price").text);
        // 9 offers, minus the title's 3 rows, plus 1 active row gives 7.
        Assert.Equal(7, Q.Items.Count);

        // At the vendor's limit the offers grey out, warn and refuse.
        Q.With(f => f.MaxActivePerVendor = 1, () =>
        {
            Q.Board("Haldor");
            // Skip(1) leaves out the active row; every offer reads as unaffordable.
            Assert.All(Q.Items.Skip(1), t => Assert.False(Q.Store.CanAfford(t)));
            Assert.EndsWith("<color=#E06060>You have too many quests here. Finish or abandon one first.</color>", Q.Items[1].m_tooltip);
            Assert.Equal(Color.grey, Q.Text(1, "name").color);
            Q.Press(1);
            Assert.True(Q.Told("Finish or abandon a quest here first."));
            // The refused press added no second active quest.
            Assert.Single(Q.Items, t => t.m_name.Contains("ACTIVE"));
        });

        // One offer a day: the same all day, another on other days, and none at Hildir before a boss.
        Q.With(f => f.OffersPerVendor = 2, () =>
        {
            var seen = new HashSet<string>();
            for (int day = 0; day < 6; day++)
            {
                Q.Board("Haldor");
                // Row 0 is the active quest, so row 1 is the first offer of the day.
                string today = Q.Items[1].m_name;
                Q.Board("Haldor");
                Assert.Equal(today, Q.Items[1].m_name);
                seen.Add(today);
                // One day length added to net time moves the board to the next day.
                ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + EnvMan.instance.m_dayLengthSec);
            }
            // Over six days at least two different titles must have come up.
            Assert.True(seen.Count > 1);
        });
        Q.Board("Hildir");
        // With no boss key Hildir has no quests, and the shop note shows the empty text instead.
        Assert.Empty(Q.Items);
        Assert.Equal(StoreNote.EmptyText, StoreNote.FindTitle(Q.Store).transform.parent.Find("LLA_ShopNote").GetComponent<TMP_Text>().text);
    }

    [Fact]
    public void TheBuyButtonAcceptsThenAbandonsOnTheSecondPressAndTheSelectionStaysInTheList()
    {
        using var q = new Q();
        Q.Board("Haldor");
        int last = Q.Items.Count - 1;
        // From "<color…>BOUNTY:</color> Title <color…>(Very Hard)</color>", text after the first
        // "</color> " and before " <color" gives the bare title.
        string title = Q.Items[last].m_name.Split("</color> ")[1].Split(" <color")[0];
        Q.Store.SelectItem(last, false);
        Engine.Frame();
        Assert.Equal("Accept", Q.Button);
        Q.Press(last);
        Assert.True(Q.Told("BOUNTY: " + title + " <color=#FF5050>(Very Hard)</color> - check your map."));
        Assert.Equal(7, Q.Items.Count);
        // The accepted offer's row is gone, but the selection moves to the row now at the same
        // place, index 6.
        Assert.Same(Q.Items[6], Q.Store.m_selectedItem);

        Q.Store.SelectItem(0, false);
        Engine.Frame();
        Assert.Equal("Abandon", Q.Button);
        Q.Press(0);
        Assert.True(Q.Told("Press again to abandon this quest."));
        Assert.Equal("Abandon?", Q.Button);
        // The first press only arms the abandon; nothing leaves the list.
        Assert.Equal(7, Q.Items.Count);
        Q.Press(0);
        Assert.True(Q.Told("Abandoned: " + title));
        Assert.Null(Q.Saved(title));
        Assert.Empty(Q.Pins(title));
        Assert.Empty(Q.Circles);
        // Taken today: the title stays off the board.
        Assert.Equal(6, Q.Items.Count);
        Assert.Equal(-1, Q.Index(title));
        // With its row removed, the selection falls back to row 0.
        Assert.Same(Q.Items[0], Q.Store.m_selectedItem);
    }

    // ----- hunts and camps -----

    [Theory]
    [InlineData("The Old Tusker", null, 1)]
    [InlineData("Greydwarf Camp", "defeated_eikthyr", 5)]
    public void ABountyMarksItsSpotAndCircleSpawnsFoesThatHuntYouAndCountsTheirDeaths(string title, string key, int count)
    {
        // A null key means no global keys at all.
        using var q = new Q(key != null ? new[] { key } : new string[0]);
        Q.Board("Haldor");
        Q.Press(Q.Index(title));
        var f = Q.Saved(title);
        // Fields 1–3 hold kind, vendor and title; a single foe means a Hunt, several a Camp.
        Assert.Equal(new[] { count == 1 ? "Hunt" : "Camp", "haldor", title }, f[1..4]);
        var target = Q.Target(f);
        // A hunt's target lies 400–1000 m from the origin; the camp lands on this world's one
        // Greydwarf camp.
        if (count == 1) Assert.InRange(target.magnitude, 400f, 1000f);
        else Assert.Equal(new Vector3(-900f, 0f, 900f), target);
        var pin = Assert.Single(Q.Pins(title));
        Assert.Equal(Minimap.PinType.Boss, pin.m_type);
        Assert.True(pin.m_save);
        // The pin's map position is the one saved in fields 9 and 10.
        Assert.InRange(Utils.DistanceXZ(Q.Pin(f), pin.m_pos), 0f, 0.01f);
        // The pin may sit up to 40 m from the true target.
        Assert.InRange(Utils.DistanceXZ(pin.m_pos, target), 0f, 40f);
        var circle = Assert.Single(Q.Circles);
        Assert.Equal(pin.m_pos, circle.m_pos);
        // The circle is 120 units across and is not saved with the map.
        Assert.Equal(120f, circle.m_worldSize);
        Assert.False(circle.m_save);

        // Nothing comes while you are away; in the circle they come for you.
        Engine.Seconds(1.5f, 0.5f);
        // While the player is away from the circle, nothing spawns.
        Assert.Empty(Q.Spawned(f[0]));
        Q.P.transform.position = pin.m_pos;
        Engine.Seconds(1.5f, 0.5f);
        var foes = Q.Spawned(f[0]);
        Assert.Equal(count, foes.Count);
        foreach (var foe in foes)
        {
            // Foes appear close to the target: within 2 m for a lone beast, within 8 m for a camp.
            Assert.InRange(Utils.DistanceXZ(foe.transform.position, target), 0f, count == 1 ? 2f : 8f);
            Assert.Contains(Utils.GetPrefabName(foe.gameObject), count == 1 ? new[] { "Boar" } : new[] { "Greydwarf", "Greydwarf_Shaman" });
            // Each foe targets the player and is set to hunt them.
            Assert.Same(Q.P, foe.GetComponent<MonsterAI>().m_targetCreature);
            Assert.True(foe.GetComponent<MonsterAI>().HuntPlayer());
        }

        for (int i = 0; i < count; i++)
        {
            TestGame.Kill(foes[i]);
            // Each kill but the last reports progress, e.g. "Greydwarf Camp: 3 of 5" after the
            // third of five.
            if (i < count - 1) Assert.Equal(title + ": " + (i + 1) + " of " + count, Q.Last);
        }
        Assert.Equal("BOUNTY complete: " + title + ". Return to haldor.", Q.Last);
        // Field 13 becomes "1" once the quest is done.
        Assert.Equal("1", Q.Saved(title)[13]);
        Assert.Empty(Q.Pins(title));
        Assert.Empty(Q.Circles);
        Engine.Seconds(1.5f, 0.5f);
        // After completion, standing in the old spot spawns no more foes.
        Assert.Empty(Q.Spawned(f[0]));

        Q.Board("Haldor");
        Assert.StartsWith("<color=#7CFC7C>DONE:</color> " + title, Q.Items[0].m_name);
        Assert.Equal("Done! Claim your reward.", Q.Text(0, "price").text);
        Q.Store.SelectItem(0, false);
        Engine.Frame();
        // A finished quest's row turns the button into Claim.
        Assert.Equal("Claim", Q.Button);
    }

    // ----- delves -----

    [Fact]
    public void ADelvePlacesAGlowingChestDeepInTheDungeonRefillsItAndOpeningTheChestFindsIt()
    {
        using var q = new Q("defeated_eikthyr");
        Q.Board("Hildir");
        Assert.Equal("<color=#E8C547>DELVE:</color> Burial Chambers", Assert.Single(Q.Items).m_name);
        Assert.Contains("+ a piece of armor", Q.Items[0].m_tooltip);
        Q.Press(0);
        Assert.True(Q.Told("DELVE: Burial Chambers - check your map."));
        var f = Q.Saved("Burial Chambers");
        var target = Q.Target(f);
        // The delve goes to one of this world's two crypts.
        Assert.Contains(target, new[] { new Vector3(1200f, 0f, 400f), new Vector3(-1500f, 0f, -300f) });
        Assert.Equal(Minimap.PinType.Hildir1, Assert.Single(Q.Pins("Burial Chambers")).m_type);
        Assert.Empty(Q.Circles);

        // The dungeon's creatures were slain before.
        var dungeon = UnityEngine.Object.FindObjectsOfType<DungeonGenerator>().Single(d => Utils.DistanceXZ(d.transform.position, target) < 1f);
        var spawners = dungeon.GetComponentsInChildren<CreatureSpawner>();
        // Spawning each creature and destroying it at once makes the dungeon look already cleared
        // before the player arrives.
        foreach (var sp in spawners) ZNetScene.instance.Destroy(sp.Spawn().gameObject);
        Q.P.transform.position = dungeon.transform.position;
        Engine.Seconds(1.5f, 0.5f);

        Assert.True(Q.Told("Somewhere in here, a chest glows... and the dead stir."));
        f = Q.Saved("Burial Chambers");
        // The chest is found by the ZDOID saved in fields 14 and 15.
        var chest = ZNetScene.instance.FindInstance(new ZDOID(long.Parse(f[14]), uint.Parse(f[15])));
        TestGame.Track(chest);
        Assert.Equal("TreasureChest_forestcrypt", Utils.GetPrefabName(chest));
        // The chest stands deep inside, at a fixed offset from the dungeon's origin.
        Assert.Equal(dungeon.transform.position + new Vector3(-10f, 0.05f, 34f), chest.transform.position);
        Assert.NotNull(chest.GetComponent<LightShaft>());
        // Spawners of slain creatures spawn again, except the one beside the entrance.
        Engine.Seconds(2f, 0.5f);
        // Spawners are in child order; only the first, beside the entrance, stays empty.
        Assert.Equal(new[] { false, true, true, true }, spawners.Select(sp => sp.SpawnedCreatureStillExists(sp.m_nview.GetZDO().GetConnection().m_target)));

        chest.GetComponent<Container>().Interact(Q.P, false, false);
        Assert.True(Q.Told("You found the burial gift! Return to hildir."));
        Engine.Frame();
        // The glow is gone one frame after the chest is opened, and the flame child a frame later.
        Assert.Null(chest.GetComponent<LightShaft>());
        Engine.Frame();
        Assert.Null(chest.transform.Find("LLA_FlameOuter"));
        Assert.Equal("1", Q.Saved("Burial Chambers")[13]);
        Assert.Empty(Q.Pins("Burial Chambers"));
        Q.Board("Hildir");
        Assert.StartsWith("<color=#7CFC7C>DONE:</color> Burial Chambers", Q.Items[0].m_name);
    }

    // ----- trophies and rewards -----

    [Fact]
    public void ATrophyQuestCountsTheTrophiesInTheBagsAndTakesThemOnClaim()
    {
        using var q = new Q();
        Q.Board("BogWitch");
        Q.Press(Q.Index("Boar Heads"));
        Assert.True(Q.Told("QUEST: Boar Heads"));
        Assert.Equal("<color=#8FD3FF>ACTIVE:</color> Boar Heads", Q.Items[0].m_name);
        Assert.Equal("You have 0 of 3.", Q.Text(0, "price").text);
        Assert.Empty(Q.Pins("Boar Heads"));

        // Four boar trophies, one more than the quest needs.
        Q.Bags.AddItem("TrophyBoar", 4, 1, 0, 0L, "");
        Q.Board("BogWitch");
        Assert.Equal("You have 4 of 3. Claim it!", Q.Text(0, "price").text);
        Q.Store.SelectItem(0, false);
        Engine.Frame();
        Assert.Equal("Claim", Q.Button);
        Q.Press(0);
        // The claim takes exactly three: 4 − 3 leaves 1.
        Assert.Equal(1, Q.Bags.CountItems("$item_trophyboar"));
        Assert.Equal(40, Q.Bags.CountItems("$item_coins"));
        Assert.StartsWith("Quest complete! 40 coins", Q.Last);
        Assert.Null(Q.Saved("Boar Heads"));
        Assert.DoesNotContain(Q.Items, t => t.m_name.Contains("Boar Heads"));
    }

    [Theory]
    [InlineData("The Old Tusker", 0, null, 60, false)]
    [InlineData("Bridge Troll", 2, "defeated_eikthyr", 225, true)]
    public void AClaimPaysCoinsByDifficultyAndBiomeAndARolledItemIntoTheBagsOrAtTheFeet(string title, int difficulty, string key, int coins, bool bagsFull)
    {
        using var q = new Q(key != null ? new[] { key } : new string[0]);
        // A fixed random seed, so the rolled reward is the same on every run.
        UnityEngine.Random.InitState(8);
        Q.Bounty(title, difficulty);
        // The tooltip shows the payout: 60 for a Normal tusker, 225 for a Very Hard bridge troll
        // with the boss key.
        Assert.Contains("<color=#E8C547>" + coins + " coins</color>", Q.Items[0].m_tooltip);
        // Wood stacks fill every slot, so nothing paid can fit in the bags.
        if (bagsFull) while (Q.Bags.HaveEmptySlot()) Q.Bags.AddItem("Wood", 50, 1, 0, 0L, "");
        // Snapshot of the drops already in the world, so only the ones made by the claim are
        // counted.
        var before = new HashSet<ItemDrop>(ItemDrop.s_instances);
        Q.Press(0);

        Assert.StartsWith("Quest complete! " + coins + " coins and <color=#", Q.Last);
        Assert.Null(Q.Saved(title));
        var dropped = ItemDrop.s_instances.Where(d => !before.Contains(d)).ToList();
        dropped.ForEach(d => TestGame.Track(d.gameObject));
        if (bagsFull)
        {
            Assert.True(Q.Told("Your bags are full. The coins fell at your feet."));
            Assert.True(Q.Told("Your bags are full. The reward fell at your feet."));
            Assert.Equal(coins, dropped.Single(d => d.m_itemData.m_shared.m_name == "$item_coins").m_itemData.m_stack);
            // Exactly one dropped item carries magic; that is the rolled reward.
            Assert.Single(dropped, d => d.m_itemData.GetMagic() != null);
        }
        else
        {
            Assert.Equal(coins, Q.Bags.CountItems("$item_coins"));
            var reward = Assert.Single(Q.Bags.GetAllItems(), i => i.m_shared.m_name != "$item_coins");
            Assert.NotNull(reward.GetMagic());
            Assert.Empty(dropped);
        }
    }

    // ----- persistence and reset -----

    [Fact]
    public void QuestsAndTakenOffersAreSavedWithTheCharacterAndReadBackInTheNextSession()
    {
        using var q = new Q();
        Q.Board("Haldor");
        Q.Press(Q.Index("The Old Tusker") + 1);
        var f = Q.Saved("The Old Tusker");
        // A Hard tusker is saved with 17 fields, and field 16 holds difficulty 1.
        Assert.Equal(17, f.Length);
        Assert.Equal("1", f[16]);
        // Taken offers are saved as the day number, then one "vendor:title" line per title.
        Assert.Equal(EnvMan.instance.GetDay() + "\nhaldor:The Old Tusker", Q.P.m_customData["LLA.questsTaken"]);

        // The next session reads the saved quests, older 14-field lines too; a broken line is skipped.
        int log = TestGame.LogMark();
        // Adds an older 14-field Trophy line, which must still load, and a line of kind "Nothing",
        // which must be skipped with a log line.
        Q.P.m_customData["LLA.quests"] += "\nold|Trophy|bogwitch|Boar Heads|0|0|0|0|0|0|0|0|3|0\nbad|Nothing|haldor|X|0|0|0|0|0|0|0|0|1|0";
        // Restarting the game reads the character's saved quests back.
        Game.instance.Start();
        Q.Board("BogWitch");
        Assert.Equal("<color=#8FD3FF>ACTIVE:</color> Boar Heads", Q.Items[0].m_name);
        Assert.Equal("You have 0 of 3.", Q.Text(0, "price").text);
        Assert.Contains("Couldn't read a saved quest", TestGame.LogSince(log));
        Q.Board("Haldor");
        Assert.Equal("<color=#8FD3FF>ACTIVE:</color> The Old Tusker <color=#FFA040>(Hard)</color>", Q.Items[0].m_name);

        // Abandoned, it stays off the board for the rest of the day.
        Q.Press(0);
        // Two presses on the active row: the first arms, the second abandons.
        Q.Press(0);
        Assert.Equal(-1, Q.Index("The Old Tusker"));
        ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + EnvMan.instance.m_dayLengthSec);
        Q.Board("Haldor");
        // A day later the title is back, starting with its Normal row.
        Assert.Equal("<color=#E8C547>BOUNTY:</color> The Old Tusker <color=#7CFC7C>(Normal)</color>", Q.Items[Q.Index("The Old Tusker")].m_name);
    }

    [Fact]
    public void ResetMyQuestsRunsOnceUnticksItselfDropsEveryQuestWithItsPinsAndBringsTodaysOffersBack()
    {
        using var q = new Q();
        Q.Board("Haldor");
        Q.Press(Q.Index("The Old Tusker"));
        Q.Board("BogWitch");
        Q.Press(Q.Index("Boar Heads"));
        var map = Minimap.instance;
        // A pin named after a quest title but with no quest behind it, which the reset must still
        // remove.
        map.AddPin(new Vector3(5000f, 0f, 5000f), Minimap.PinType.Boss, "Bridge Troll", true, false);
        // An unrelated pin, which the reset must keep.
        var home = map.AddPin(new Vector3(10f, 0f, 10f), Minimap.PinType.Boss, "Home", true, false);

        int log = TestGame.LogMark();
        Plugin.ResetQuests.Value = true;
        // Setting the option runs the reset and turns the option back off at once.
        Assert.False(Plugin.ResetQuests.Value);
        Assert.True(Q.Told("Quests reset."));
        // Exactly one "Quests reset" log line, so the reset ran once.
        Assert.Single(TestGame.LogSince(log).Split('\n'), l => l.StartsWith("Quests reset"));
        // The unticked value is also written to the plugin's config file.
        Assert.Contains("Reset my quests = false", System.IO.File.ReadAllText(System.IO.Path.Combine(TestGame.ConfigPath, Plugin.ModGuid + ".cfg")));
        Assert.Equal("", Q.P.m_customData["LLA.quests"]);
        Assert.False(Q.P.m_customData.ContainsKey("LLA.questsTaken"));
        Assert.Empty(Q.Pins("The Old Tusker").Concat(Q.Pins("Bridge Troll")).Concat(Q.Circles));
        Assert.Contains(home, map.m_pins);
        map.RemovePin(home);
        // The store is still open on the BogWitch: its two offers are back, with the QUEST row
        // first.
        Assert.Equal(2, Q.Items.Count);
        Assert.StartsWith("<color=#E8C547>QUEST:</color>", Q.Items[0].m_name);
        Q.Board("Haldor");
        // Haldor's board is full again: nine rows.
        Assert.Equal(9, Q.Items.Count);
    }

    // ----- where quests go -----

    [Theory]
    [InlineData("camp", "Greyling Nest", null)]
    [InlineData("delve", "Burial Chambers", "Burial Chambers: no such place in this world. The quest was dropped.")]
    [InlineData("hunt", "The Old Tusker", "No place for that hunt nearby. Try another.")]
    public void AQuestWithNoPlaceFallsBackToASpotOrIsDroppedOrRefused(string kind, string title, string message)
    {
        using var q = new Q(kind == "delve" ? new[] { "defeated_eikthyr" } : new string[0]);
        // The game has run for over a minute by the time a player takes a quest.
        if (Time.time < 70f) Engine.Seconds(70f - Time.time, 5f);
        int log = TestGame.LogMark();
        Q.With(f =>
        {
            // Names that match no location in the world, so camps and delves find no place.
            f.Camps.ForEach(c => c.Locations = new List<string> { "NoSuchCamp" });
            f.Delves.ForEach(d => d.Locations = new List<string> { "NoSuchCrypt" });
            // A 3000 m minimum and maximum search, so no hunt spot can be found.
            if (kind == "hunt") f.SearchMin = f.SearchMax = 3000f;
        }, () =>
        {
            Q.Board(kind == "delve" ? "Hildir" : "Haldor");
            int rows = Q.Items.Count;
            Q.Press(Q.Index(title));
            // Eleven seconds give the quest time to search for its place and settle.
            Engine.Seconds(11f, 1f);
            var saved = Q.Saved(title);
            if (kind == "camp")
            {
                Assert.Contains("Quests: no NoSuchCamp in this world. Use lla-locations", TestGame.LogSince(log));
                // With no camp to be found, the quest falls back to a spot in the Meadows and
                // still gets its pin.
                Assert.Equal(Heightmap.Biome.Meadows, WorldGenerator.instance.GetBiome(Q.Target(saved)));
                Assert.Single(Q.Pins(title));
                return;
            }
            Assert.Equal(message, Q.Last);
            Assert.Null(saved);
            // A refused hunt leaves the board's rows as they were.
            if (kind == "hunt") Assert.Equal(rows, Q.Items.Count);
        });
    }

    // ----- console -----

    [Fact]
    public void LlaLocationsListsTheWorldsLocationsAndLlaDelvePlacesAChestInTheDungeonYouAreIn()
    {
        using var q = new Q();
        // Each location name with its count, in the order shown.
        Assert.Equal("Crypt2 x2, GoblinCamp2 x1, Greydwarf_camp1 x1, MountainCave02 x1, SunkenCrypt4 x1, SwampHut1 x1", TestGame.Run("lla-locations"));
        // The filter matches case-insensitively: "camp" finds both GoblinCamp2 and
        // Greydwarf_camp1.
        Assert.Equal("GoblinCamp2 x1, Greydwarf_camp1 x1", TestGame.Run("lla-locations camp"));
        Assert.Equal("No locations matching 'zz'.", TestGame.Run("lla-locations zz"));

        // Outside a dungeon the command refuses.
        Assert.Equal("Go inside a dungeon first.", TestGame.Run("lla-delve"));
        // A point inside the SunkenCrypt4 dungeon interior, which sits high above the ground.
        var entrance = new Vector3(300f, 5000f, 2400f);
        Q.P.transform.position = entrance;
        Assert.Equal("Placed: this dungeon (SunkenCrypt4_Dungeon): 5 rooms, 4 spawners, 1 chests, entrance found, 0 spots without floor; "
            + "placed TreasureChest_forestcrypt at the room tomb, 35 m in", TestGame.Run("lla-delve"));
        // The new chest is found by its light shaft within 40 m of the entrance point.
        var chest = UnityEngine.Object.FindObjectsOfType<LightShaft>().Single(s => Vector3.Distance(s.transform.position, entrance) < 40f).gameObject;
        TestGame.Track(chest);
        // The same offset from the dungeon as the chest a delve quest places.
        Assert.Equal(entrance + new Vector3(-10f, 0.05f, 34f), chest.transform.position);
    }
}
