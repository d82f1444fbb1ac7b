/*
 * Exercises the vendor features through the game's own store and inventory UI: coin stacks and
 * sell prices, the sell-gear box, the shop shelf with its daily specials, mystery row, tier rows
 * and unique gamble, rerolls, store buttons and tabs, built stalls and the shop input guard. Each
 * test holds a Scene, which starts the game and strips the local player. On dispose the Scene
 * removes the boss keys and recipes it added, so all tests can share one world. Shop state lives
 * in the player's custom data under the LLA. keys, and timed offers are steered by writing UTC
 * tick stamps there. Tests act by pressing buttons and stepping Engine frames, then check rows,
 * prices, coins, drops and the lines the player was told.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using LegendaryLoot.Core;
using LegendaryLoot.Data;
using LegendaryLoot.Vendors;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace LegendaryLoot.Tests;

public class VendorTests
{
    /// <summary>One vendor test's hold on the shared world: a clean player at the origin, and
    /// everything it spawns, sets or learns put back when it ends.</summary>
    private sealed class Scene : IDisposable
    {
        /// <summary>
        /// Where the said-lines record stood at the last Clean. Told searches only the lines said
        /// after it, so messages from setup or earlier tests don't count. The field is static, so
        /// the mark of the latest Scene wins.
        /// </summary>
        static int _said;
        /// <summary>
        /// Boss keys set through Key. Dispose removes each one from both the world keys and the
        /// player's uniques, whichever of the two was used.
        /// </summary>
        readonly List<string> _keys = new();
        /// <summary>
        /// Known recipes from before the test. Dispose puts them back after clearing the ones the
        /// test's own Learn calls added.
        /// </summary>
        readonly HashSet<string> _recipes;
        /// <summary>
        /// Item drops that already existed when the Scene was built. DroppedNear skips them, so it
        /// finds only drops made during this test.
        /// </summary>
        readonly HashSet<ItemDrop> _drops = new(ItemDrop.s_instances);

        public Scene()
        {
            TestGame.Start();
            // This snapshot is taken before the Clear below; taken after it, Dispose would restore
            // an empty set.
            _recipes = new HashSet<string>(P.m_knownRecipes);
            Clean();
            P.m_knownRecipes.Clear();
        }

        public static Player P => Player.m_localPlayer;
        public static Inventory Bags => P.GetInventory();
        public static StoreGui Store => StoreGui.instance;
        public static InventoryGui Gui => InventoryGui.instance;
        public static int Coins => Bags.CountItems("$item_coins");
        public static List<Trader.TradeItem> Items => Store.m_trader.GetAvailableItems();

        /// <summary>
        /// Runs both on creation and on Dispose. Worn items are unequipped before the bags are
        /// emptied. The LLA. keys are removed so the shelf, the specials, the mystery timer and the
        /// list of met stalls all start fresh. Rotation is reset so every test begins with the
        /// player facing the same way.
        /// </summary>
        static void Clean()
        {
            TestGame.CleanUp();
            foreach (var item in Bags.GetAllItems().ToList()) if (item.m_equipped) P.UnequipItem(item);
            Bags.RemoveAll();
            foreach (string key in new[] { "LLA.shop", "LLA.specials", "LLA.mystery", "LLA.stallsMet" }) P.m_customData.Remove(key);
            P.transform.rotation = Quaternion.identity;
            _said = TestGame.SaidMark();
        }

        /// <summary>
        /// ZInput.Reset clears gamepad presses a test left behind, such as the triggers and bumper
        /// in the tab test. One frame is then stepped after the cleanup.
        /// </summary>
        public void Dispose()
        {
            Clean();
            foreach (string key in _keys) { ZoneSystem.instance.RemoveGlobalKey(key); P.m_uniques.Remove(key); }
            P.m_knownRecipes.Clear();
            P.m_knownRecipes.UnionWith(_recipes);
            ZInput.Reset();
            Engine.Frame();
        }

        public static bool Told(string text) => TestGame.SaidLines(_said).Contains(text);

        /// <summary>
        /// Recipes are stored under the item's token, so "AxeFlint" becomes known as
        /// "$item_axeflint".
        /// </summary>
        public void Learn(params string[] items) { foreach (string i in items) P.m_knownRecipes.Add("$item_" + i.ToLowerInvariant()); }

        /// <summary>A boss key, as a world key or the player's own.</summary>
        public void Key(string key, bool own = false)
        {
            _keys.Add(key);
            if (own) P.m_uniques.Add(key); else ZoneSystem.instance.SetGlobalKey(key);
        }

        /// <summary>
        /// Hides the store and interacts with the same trader again, so the shelf is rebuilt from
        /// the current keys, recipes and custom data.
        /// </summary>
        public static void Reopen()
        {
            var trader = Store.m_trader;
            Store.Hide();
            trader.Interact(P, false, false);
        }

        /// <summary>
        /// A null tier gives plain gear with no magic at all. Any tier, Tier.None included, gives a
        /// MagicItem with one IncreaseHealth affix of 5.
        /// </summary>
        public static ItemDrop.ItemData Gear(string prefab, Tier? tier, bool crafted = false) =>
            TestGame.Give(prefab, tier == null ? null : new MagicItem { Tier = tier.Value, Crafted = crafted, Affixes = { new RolledAffix("IncreaseHealth", 5f) } });

        public static void Give(int coins) => Bags.AddItem("Coins", coins, 1, 0, 0L, "");

        /// <summary>
        /// Adds one club per empty slot until none is left, so any coins or returned gear given
        /// later cannot fit.
        /// </summary>
        public static void FillBags() { while (Bags.HaveEmptySlot()) Bags.AddItem("Club", 1, 1, 0, 0L, ""); }

        public static Button Button(string name) => Store.m_rootPanel.transform.Find(name).GetComponent<Button>();

        public static string Text(Component c) => c.GetComponentInChildren<TMP_Text>(true).text;

        /// <summary>
        /// Text of the name label in the built UI row, as opposed to the name held in the trade
        /// item's own data.
        /// </summary>
        public static string Row(int i) => Store.m_itemList[i].transform.Find("name").GetComponent<TMP_Text>().text;

        /// <summary>
        /// Index of the first offer whose name contains the text, or -1 when none does.
        /// </summary>
        public static int Index(string name) => Items.FindIndex(t => t.m_name.Contains(name));

        /// <summary>A drop of the prefab at the player's feet that came down during this test.</summary>
        public ItemDrop DroppedNear(string prefab) =>
            ItemDrop.s_instances.FirstOrDefault(d => d != null && !_drops.Contains(d) && d.gameObject.activeInHierarchy
                && Utils.GetPrefabName(d.gameObject) == prefab && d.transform.position.magnitude < 3f);
    }

    // ----- coins -----

    [Fact]
    public void CoinsTakeTheirStackSizeAndWeightFromVendorsYmlAgainOnEveryReload()
    {
        using var scene = new Scene();
        var shared = ObjectDB.instance.GetItemPrefab("Coins").GetComponent<ItemDrop>().m_itemData.m_shared;
        Assert.Equal(999999, shared.m_maxStackSize);
        // Weight is pushed off zero first, so the 0 read after the edit proves the reload set it.
        shared.m_weight = 0.1f;
        using (TestGame.EditData("vendors.yml", yml => yml.Replace("coinStackSize: 999999", "coinStackSize: 5000")))
        {
            Assert.Equal(5000, shared.m_maxStackSize);
            Assert.Equal(0f, shared.m_weight);
        }
        // Disposing the edit restores the file, and the reload that follows puts the stack size
        // back.
        Assert.Equal(999999, shared.m_maxStackSize);
    }

    /// <summary>
    /// Worked cases: 9500 stays in full and 12345 shows 12.3k. 999999 shows 999k, not 1000k, so the
    /// short form cuts digits instead of rounding up. 1250000 shows 1.25M and 12345678 shows 12.3M,
    /// roughly three significant digits each.
    /// </summary>
    [Theory]
    [InlineData(9500, "9500")]
    [InlineData(12345, "12.3k")]
    [InlineData(999999, "999k")]
    [InlineData(1250000, "1.25M")]
    [InlineData(12345678, "12.3M")]
    public void CoinStacksShowShortCountsInTheGridAndTheExactCountInTheirTooltip(int amount, string label)
    {
        using var scene = new Scene();
        Scene.Give(1);
        var coins = Scene.Bags.GetAllItems()[0];
        // The stack is written directly, even above the 999999 stack size, to reach the million
        // formats.
        coins.m_stack = amount;
        Scene.Gui.Show(null);
        var grid = Scene.Gui.m_playerGrid;
        Assert.Equal(label, grid.GetElement(coins.m_gridPos.x, coins.m_gridPos.y, grid.m_width).m_amount.text);
        // The tooltip keeps the exact count with invariant separators, so 1250000 ends as
        // "1,250,000 coins".
        Assert.EndsWith("<color=#E8C547>" + amount.ToString("N0", CultureInfo.InvariantCulture) + " coins</color>", coins.GetTooltip());
    }

    /// <summary>
    /// Rare gear sells for 30 and crafted Rare gear for 8. A Tier.None item has magic data but no
    /// price, and gear with no magic at all never gets the line.
    /// </summary>
    [Theory]
    [InlineData(Tier.Rare, false, 30)]
    [InlineData(Tier.Rare, true, 8)]
    [InlineData(Tier.None, false, 0)]
    public void GearTooltipsSayWhatTheGearSellsFor(Tier tier, bool crafted, int price)
    {
        using var scene = new Scene();
        string tip = Scene.Gear("AxeFlint", tier, crafted).GetTooltip();
        if (price > 0) Assert.EndsWith("\n\n<color=#A8A8A8>Sells for</color> <color=#E8C547>" + price + " coins</color>", tip);
        else Assert.DoesNotContain("Sells for", tip);
        Assert.DoesNotContain("Sells for", Scene.Gear("Club", null).GetTooltip());
    }

    // ----- selling gear -----

    /// <summary>Opens Haldor's store and presses Sell gear; the sell box opens a frame later.</summary>
    private static Container OpenSellBox()
    {
        TestGame.OpenStore("Haldor");
        Scene.Button("LLA_SellGearButton").Press();
        Engine.Frames(2);
        return Scene.Gui.m_currentContainer;
    }

    /// <summary>
    /// The Move modifier sends the item from the player grid into the open container in one step,
    /// as a quick-move click would.
    /// </summary>
    private static void Move(ItemDrop.ItemData item) =>
        Scene.Gui.OnSelectedItem(Scene.Gui.m_playerGrid, item, item.m_gridPos, InventoryGrid.Modifier.Move);

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void SellGearOpensFromTheStoreAndSellsPricedGearForCoinsInTheBagsOrAtTheFeet(bool bagsFull)
    {
        using var scene = new Scene();
        // Uncommon sells for 5 and Rare for 30, so the box totals 35 coins.
        var axe = Scene.Gear("AxeFlint", Tier.Uncommon);
        var club = Scene.Gear("Club", Tier.Rare);
        var box = OpenSellBox();

        Assert.False(StoreGui.IsVisible());
        Assert.True(InventoryGui.IsVisible());
        Assert.Equal("Sell to Haldor", Scene.Gui.m_containerName.text);
        Assert.Equal("piece_chest_blackmetal_bkg", box.m_bkg.name);
        Assert.Equal("Sell", Scene.Text(Scene.Gui.m_takeAllButton));
        Assert.False(Scene.Gui.m_stackAllButton.gameObject.activeSelf);

        Move(axe);
        Move(club);
        // The bags are filled only after both items are in the box, so the 35 coins have nowhere
        // to go and must drop at the feet.
        if (bagsFull) Scene.FillBags();
        // The Sell label shows the new total only after a frame.
        Engine.Frame();
        Assert.Equal("Sell: 35", Scene.Text(Scene.Gui.m_takeAllButton));
        Scene.Gui.m_takeAllButton.Press();

        Assert.Equal(0, box.m_inventory.NrOfItems());
        Assert.True(Scene.Told("Sold 2 items for 35 coins."));
        if (bagsFull)
        {
            Assert.Equal(0, Scene.Coins);
            Assert.Equal(35, scene.DroppedNear("Coins").m_itemData.m_stack);
            Assert.True(Scene.Told("Your bags are full. The coins fell at your feet."));
        }
        else Assert.Equal(35, Scene.Coins);

        // Closing the box must give the stock take-all and stack-all buttons back to ordinary
        // containers.
        Scene.Gui.Hide();
        Engine.Frame();
        Assert.Equal("Take all", Scene.Text(Scene.Gui.m_takeAllButton));
        Assert.True(Scene.Gui.m_stackAllButton.gameObject.activeSelf);
        // The dropped coins are destroyed so they don't carry into later tests.
        if (bagsFull) ZNetScene.instance.Destroy(scene.DroppedNear("Coins").gameObject);
    }

    [Fact]
    public void LegendaryGearNeedsASecondPressAndAChangedTotalAsksAgain()
    {
        using var scene = new Scene();
        // Legendary sells for 100 and Uncommon for 5, which gives the totals of 100 and 105 below.
        var axe = Scene.Gear("AxeFlint", Tier.Legendary);
        var club = Scene.Gear("Club", Tier.Uncommon);
        var box = OpenSellBox();
        var take = Scene.Gui.m_takeAllButton;

        Move(axe);
        // With Legendary gear in the box, the first press only warns and arms the confirm; no
        // coins move.
        take.Press();
        Engine.Frame();
        Assert.True(Scene.Told("Legendary or Unique gear in the box. Press Sell again to confirm."));
        Assert.Equal("Confirm: 100", Scene.Text(take));
        Assert.Equal(0, Scene.Coins);

        // Adding the club changes the total, so the armed confirm is dropped. The next press warns
        // again and leaves both items in the box, and only the press after that sells.
        Move(club);
        Engine.Frame();
        Assert.Equal("Sell: 105", Scene.Text(take));
        take.Press();
        Assert.Equal(2, box.m_inventory.NrOfItems());
        take.Press();
        Assert.Equal(0, box.m_inventory.NrOfItems());
        Assert.Equal(105, Scene.Coins);
    }

    [Theory]
    [InlineData("equipped", "Unequip it first to sell it.")]
    [InlineData("plain", "Vendors only buy enchanted gear here. Sell treasure in the shop.")]
    [InlineData("unpriced", "This can't be sold here.")]
    [InlineData("swap", "Vendors only buy enchanted gear here. Sell treasure in the shop.")]
    public void TheSellBoxRefusesEquippedAndUnsellableGear(string what, string message)
    {
        using var scene = new Scene();
        // Only the unpriced case uses Tier.None, which is magic with no price. The club is plain
        // gear without magic.
        var axe = Scene.Gear("AxeFlint", what == "unpriced" ? Tier.None : Tier.Rare);
        var plain = Scene.Gear("Club", null);
        var box = OpenSellBox().m_inventory;
        var gui = Scene.Gui;
        // Each case tries one way into the box, and none may get the plain club in. The axe ends
        // up in the box only in the swap case, where it was moved in first.
        switch (what)
        {
            case "equipped":
                Scene.P.EquipItem(axe);
                Move(axe);
                break;
            case "plain":
                Move(plain);
                break;
            case "unpriced":
                // Dragged onto the box's grid.
                gui.SetupDragItem(axe, Scene.Bags, 1);
                gui.OnSelectedItem(gui.m_containerGrid, null, new Vector2i(0, 0), InventoryGrid.Modifier.Select);
                break;
            case "swap":
                // Dropping the box's axe onto the plain club would push the club into the box.
                Move(axe);
                gui.SetupDragItem(axe, box, 1);
                gui.OnSelectedItem(gui.m_playerGrid, plain, plain.m_gridPos, InventoryGrid.Modifier.Select);
                break;
        }
        Assert.True(Scene.Told(message));
        Assert.DoesNotContain(plain, box.GetAllItems());
        Assert.Equal(what == "swap", box.ContainsItem(axe));
    }

    [Theory]
    [InlineData("close", false)]
    [InlineData("save", false)]
    [InlineData("die", false)]
    [InlineData("close", true)]
    public void UnsoldGearGoesBackToTheBagsOrFallsAtTheFeet(string exit, bool bagsFull)
    {
        using var scene = new Scene();
        var player = Scene.P;
        var axe = Scene.Gear("AxeFlint", Tier.Rare);
        var box = OpenSellBox().m_inventory;
        Move(axe);
        if (bagsFull) Scene.FillBags();
        try
        {
            // Closing the screen, saving the profile and dying are the three exits, and each one
            // must empty the box.
            if (exit == "close") Scene.Gui.Hide();
            else if (exit == "save") Game.instance.SavePlayerProfile(false);
            else player.OnDeath();

            Assert.Equal(0, box.NrOfItems());
            if (exit != "die") Assert.False(InventoryGui.IsVisible());
            var dropped = scene.DroppedNear("AxeFlint");
            // With room in the bags, the axe goes back into them. With full bags it falls near the
            // origin, and the player is told so.
            Assert.Equal(bagsFull, dropped != null);
            Assert.Equal(!bagsFull, player.GetInventory().ContainsItem(axe));
            Assert.Equal(bagsFull, Scene.Told("Your bags are full. Unsold gear fell at your feet."));
            if (dropped != null) ZNetScene.instance.Destroy(dropped.gameObject);
        }
        finally
        {
            // Runs even when an assert fails, so a dead player never leaks into the next test.
            if (exit == "die")
            {
                // The game brings the player back at the spawn point.
                Engine.Frame();
                Game.instance.SpawnPlayer(Vector3.zero);
                Engine.Frame();
            }
        }
    }

    // ----- the shop shelf -----

    [Theory]
    [InlineData(null, false, 1f)]
    [InlineData("defeated_bonemass", false, 2.5f)]
    [InlineData("defeated_fader", true, 11f)]
    public void TheShelfHoldsSpecialsTheMysteryATierRowEachAndTheGambleAtTheirPrices(string bossKey, bool own, float blood)
    {
        // The third value is the price factor the shelf should use at that point of progress.
        // Nothing beaten gives 1, Bonemass as a world key gives 2.5, and Fader as the player's own
        // key gives 11. Price rounds its result, so the Epic row with Bonemass costs 4 × 50 × 2.5
        // = 500.
        using var scene = new Scene();
        if (bossKey != null) scene.Key(bossKey, own);
        scene.Learn("AxeFlint");
        TestGame.OpenStore("Haldor");
        var items = Scene.Items;
        int Price(float p) => Mathf.RoundToInt(p * blood);

        int mystery = Scene.Index("Mystery weapon");
        // Layout under test: two specials at 0 and 1, the mystery row at 2, and five tier rows
        // starting at 3. The gamble follows the tier rows only once Fader is beaten, and Resin
        // comes last.
        Assert.Equal(2, mystery);
        Assert.Equal(Price(40), items[mystery].m_price);
        Assert.Contains("One every 24 hours (real time).", items[mystery].m_tooltip);
        for (int i = 0; i < 2; i++)
        {
            Assert.EndsWith("Daily special: new stock tomorrow.</color>", items[i].m_tooltip);
            // Specials cost ten times a tier price, but only for Magic, Rare, Epic or Legendary;
            // Uncommon's price of 5 is not in the allowed set.
            Assert.Contains(items[i].m_price, new[] { 12f, 30f, 50f, 100f }.Select(p => Price(10 * p)));
        }

        string type = items[3].m_name.Substring(items[3].m_name.LastIndexOf(' ') + 1);
        var tiers = new[] { ("Uncommon", 5f), ("Magic", 12f), ("Rare", 30f), ("Epic", 50f), ("Legendary", 100f) };
        for (int i = 0; i < tiers.Length; i++)
        {
            // Row 3 + i holds tier i + 1, so this assert also ties the Tier enum's order to
            // Uncommon through Legendary. The UI row must show the same coloured name.
            Assert.Equal(Tiers.Colorize(tiers[i].Item1, (Tier)(i + 1)) + " " + type, items[3 + i].m_name);
            Assert.Equal(Price(4 * tiers[i].Item2), items[3 + i].m_price);
            Assert.Equal(items[3 + i].m_name, Scene.Row(3 + i));
        }
        int gamble = Scene.Index("Unique</color>");
        Assert.Equal(bossKey == "defeated_fader" ? 8 : -1, gamble);
        // The gamble costs 2500 times the factor, so 27500 with Fader's factor of 11.
        if (gamble > 0) Assert.Equal(Price(2500), items[gamble].m_price);
        Assert.Equal("Resin", items[items.Count - 1].m_prefab.name);
        // Every offer gets a UI row, with none skipped.
        Assert.Equal(items.Count, Scene.Store.m_itemList.Count);
    }

    [Theory]
    [InlineData("special")]
    [InlineData("mystery")]
    [InlineData("tier")]
    [InlineData("gamble")]
    public void BuyingARowTakesItsCoinsAndGivesGearWithItsMagic(string row)
    {
        using var scene = new Scene();
        // A fixed seed makes the rolled tiers and items repeat from run to run.
        UnityEngine.Random.InitState(7);
        // AxeFlint feeds Haldor's shelf. StaffSkeleton is the only staff the BogWitch can offer,
        // so the unique from the gamble must be built on it.
        scene.Learn("AxeFlint", "StaffSkeleton");
        if (row == "gamble") scene.Key("defeated_fader");
        TestGame.OpenStore(row == "gamble" ? "BogWitch" : "Haldor");
        Scene.Give(30000);
        int mystery = Scene.Index("Mystery");
        // The indexes follow the shelf layout. mystery + 3 is the Rare row, because Uncommon sits
        // at mystery + 1. mystery + 6 is the gamble, which comes after the five tier rows.
        int index = row switch { "special" => 0, "mystery" => mystery, "tier" => mystery + 3, _ => mystery + 6 };
        var offer = Scene.Items[index];
        Scene.Store.SelectItem(index, false);
        Scene.Store.BuySelectedItem();

        Assert.Equal(30000 - offer.m_price, Scene.Coins);
        var bought = Scene.Bags.GetAllItems().Single(i => i.m_shared.m_name != "$item_coins");
        var magic = bought.GetMagic();
        Assert.NotNull(magic);
        // The pickup message arrives as its raw key followed by the localized item name.
        Assert.True(Scene.Told("msg_added " + Localization.instance.Localize(bought.m_shared.m_name)));
        switch (row)
        {
            case "special":
                Assert.Equal(offer.m_price, Mathf.RoundToInt(10 * DataStore.Vendors.TierPrice(magic.Tier)));
                // A bought special leaves the list, and reopening must not roll a replacement:
                // only one special remains.
                Assert.DoesNotContain(Scene.Items, t => t.m_name == offer.m_name && t.m_tooltip == offer.m_tooltip);
                Scene.Reopen();
                Assert.Equal(1, Scene.Items.Count(t => t.m_tooltip.Contains("Daily special")));
                break;
            case "mystery":
                Assert.Contains("Sold out. Back in 23h 59m.", Scene.Items[Scene.Index("Mystery")].m_tooltip);
                break;
            case "tier":
                Assert.Equal(Tier.Rare, magic.Tier);
                break;
            case "gamble":
                Assert.True(magic.IsUnique);
                Assert.Equal("StaffSkeleton", bought.m_dropPrefab.name);
                break;
        }
    }

    [Theory]
    [InlineData("coins", "Not enough coins.")]
    [InlineData("full", "Your inventory is full")]
    [InlineData("nothing", "The vendor has nothing like that right now.")]
    [InlineData("sold out", "Sold out. Back in 23h 59m.")]
    public void ABuyIsRefusedWithItsMessage(string why, string message)
    {
        using var scene = new Scene();
        if (why != "nothing") scene.Learn("AxeFlint");
        // Mystery purchases are stamped per vendor as name=UTC ticks. Stamping the current time
        // makes Haldor's row sold out for a full day.
        if (why == "sold out") Scene.P.m_customData["LLA.mystery"] = "haldor=" + DateTime.UtcNow.Ticks;
        TestGame.OpenStore("Haldor");
        Scene.Give(why == "coins" ? 100 : 30000);
        if (why == "full") Scene.FillBags();
        int before = Scene.Bags.NrOfItems();
        // The coins and full cases use the Rare row at mystery + 3, which costs 4 × 30 = 120 at
        // factor 1, more than the 100 coins given. The other cases use the mystery row.
        int index = Scene.Index("Mystery") + (why == "coins" || why == "full" ? 3 : 0);
        Scene.Store.SelectItem(index, false);
        // Only a lack of coins and a sold-out row count as unaffordable. Full bags and an empty
        // offer pass this check and are refused at purchase instead.
        Assert.Equal(why != "coins" && why != "sold out", Scene.Store.CanAfford(Scene.Items[index]));
        Scene.Store.BuySelectedItem();

        Assert.True(Scene.Told(message));
        Assert.Equal(why == "coins" ? 100 : 30000, Scene.Coins);
        Assert.Equal(before, Scene.Bags.NrOfItems());
    }

    [Fact]
    public void TheMysteryRowSellsOutForADayWithItsNameGreyedAndComesBackAfter()
    {
        using var scene = new Scene();
        scene.Learn("AxeFlint");
        // Bought 23.5 hours ago, so under half an hour is left and the tooltip shows 0h 2 followed
        // by the minutes.
        Scene.P.m_customData["LLA.mystery"] = "haldor=" + (DateTime.UtcNow - TimeSpan.FromHours(23.5)).Ticks;
        TestGame.OpenStore("Haldor");
        Scene.Give(100);
        int i = Scene.Index("Mystery");
        var name = Scene.Store.m_itemList[i].transform.Find("name").GetComponent<TMP_Text>();
        Assert.Contains("Sold out. Back in 0h 2", Scene.Items[i].m_tooltip);
        Assert.False(Scene.Store.CanAfford(Scene.Items[i]));
        Assert.Equal(Color.grey, name.color);
        // While sold out, the name is plain grey text and its animated MysteryText is turned off.
        Assert.False(name.GetComponent<MysteryText>().enabled);
        Assert.Equal("Mystery weapon", name.text);

        // A stamp from 25 hours ago is more than a day old, so the row is buyable again.
        Scene.P.m_customData["LLA.mystery"] = "haldor=" + (DateTime.UtcNow - TimeSpan.FromHours(25)).Ticks;
        Scene.Reopen();
        i = Scene.Index("Mystery");
        name = Scene.Store.m_itemList[i].transform.Find("name").GetComponent<TMP_Text>();
        Assert.True(Scene.Store.CanAfford(Scene.Items[i]));
        Assert.True(name.GetComponent<MysteryText>().enabled);
        // MysteryText needs a frame to write its coloured letters. After that the name starts with
        // a colour tag, and the M is wrapped in one.
        Engine.Frame();
        Assert.StartsWith("<color=#", name.text);
        Assert.Contains("M</color>", name.text);
    }

    [Fact]
    public void TodaysTypeRerollsForItsRisingPriceToAnotherType()
    {
        using var scene = new Scene();
        // Two known types, Axe and Knife, mean a reroll always has another type to move to.
        scene.Learn("AxeFlint", "KnifeEmberling");
        TestGame.OpenStore("Haldor");
        Scene.Give(100);
        var reroll = Scene.Button("LLA_RerollButton");
        string Type()
        {
            string row = Scene.Items[Scene.Index("Mystery") + 1].m_name;
            return row.Substring(row.LastIndexOf(' ') + 1);
        }
        string before = Type();
        // The first reroll costs 50, so 100 coins leave 50. The next reroll costs 60, and that one
        // is refused with the type and coins unchanged.
        Assert.Equal("Reroll 50", Scene.Text(reroll.transform.Find("LLA_RerollPrice")));

        reroll.Press();
        Assert.NotEqual(before, Type());
        Assert.Equal(50, Scene.Coins);
        Assert.Equal("Reroll 60", Scene.Text(reroll.transform.Find("LLA_RerollPrice")));
        // The reroll count is kept at the end of the LLA.shop value.
        Assert.EndsWith(",1", Scene.P.m_customData["LLA.shop"]);

        string after = Type();
        reroll.Press();
        Assert.True(Scene.Told("Rerolling costs 60 coins."));
        Assert.Equal(after, Type());
        Assert.Equal(50, Scene.Coins);

        // Only the type now shown is left known, so a reroll has nowhere to go and must be refused
        // before it charges.
        Scene.P.m_knownRecipes.Remove("$item_knifeemberling");
        Scene.P.m_knownRecipes.Remove("$item_axeflint");
        scene.Learn(after == "Axe" ? "AxeFlint" : "KnifeEmberling");
        Scene.Reopen();
        Scene.Button("LLA_RerollButton").Press();
        Assert.True(Scene.Told("Nothing else to show yet."));
        Assert.Equal(50, Scene.Coins);
    }

    [Fact]
    public void TheShelfOffersOnlyKnownRecipesAndIsRebuiltOnEachShow()
    {
        using var scene = new Scene();
        // With no recipes known, the BogWitch shows no staff rows and no specials, but the mystery
        // row is still there. One staff recipe then brings five tier rows and two specials.
        TestGame.OpenStore("BogWitch");
        Assert.DoesNotContain(Scene.Items, t => t.m_name.EndsWith(" Staff") || t.m_tooltip.Contains("Daily special"));
        Assert.Contains(Scene.Items, t => t.m_name == "Mystery magic item");

        scene.Learn("StaffEmberling");
        Scene.Reopen();
        Assert.Equal(5, Scene.Items.Count(t => t.m_name.EndsWith(" Staff")));
        Assert.Equal(2, Scene.Items.Count(t => t.m_tooltip.Contains("Daily special")));
    }

    // ----- store buttons, note, tabs and rows -----

    [Fact]
    public void ShopsGetSellGearRerollTheNoteTabsAndWiderRowsAndOtherVendorsOnlySellGear()
    {
        using var scene = new Scene();
        scene.Learn("AxeFlint");
        TestGame.OpenStore("Haldor");
        var panel = Scene.Store.m_rootPanel.transform;
        var sell = Scene.Button("LLA_SellGearButton");
        var reroll = Scene.Button("LLA_RerollButton");
        var title = StoreNote.FindTitle(Scene.Store);
        var note = title.transform.parent.Find("LLA_ShopNote");
        Assert.True(reroll.gameObject.activeSelf);
        Assert.Equal("Reroll today's item type", reroll.GetComponent<UITooltip>().m_text);
        // Sell sits left of centre and reroll right of it, matching the left and right bumpers
        // bound to them.
        Assert.True(((RectTransform)sell.transform).anchoredPosition.x < 0f && ((RectTransform)reroll.transform).anchoredPosition.x > 0f);
        Assert.Equal("JoyLBumper", sell.GetComponent<UIGamePad>().m_zinputKey);
        Assert.Equal("JoyRBumper", reroll.GetComponent<UIGamePad>().m_zinputKey);
        Assert.True(note.gameObject.activeSelf);
        Assert.Equal(StoreNote.Text, note.GetComponent<TMP_Text>().text);
        // On shops the note takes the title's place, so the title text is hidden.
        Assert.False(title.enabled);
        Assert.True(title.transform.parent.Find("LLA_Tab_STORE").gameObject.activeSelf);
        Assert.True(title.transform.parent.Find("LLA_Tab_QUESTS").gameObject.activeSelf);
        Assert.Equal(120f, Tabs.ListExtra);
        // Every row is widened by ListExtra to 600.
        Assert.All(Scene.Store.m_itemList, row => Assert.Equal(600f, ((RectTransform)row.transform).sizeDelta.x));
        Assert.True(Scene.Store.m_itemList[Scene.Index("Mystery")].transform.Find("name").GetComponent<MysteryText>().enabled);

        Scene.Store.Hide();
        // The stall's store reuses the same button and note objects, so each show must switch
        // them. A stall gets only Sell, centred, with the title back and no quests tab.
        var stall = TestGame.Spawn("LLA_Stall_Tavern", new Vector3(0f, 0f, 2f));
        stall.GetComponentInChildren<Trader>().Interact(Scene.P, false, false);
        Assert.True(sell.gameObject.activeSelf);
        Assert.Equal(0f, ((RectTransform)sell.transform).anchoredPosition.x);
        Assert.False(reroll.gameObject.activeSelf);
        Assert.False(note.gameObject.activeSelf);
        Assert.True(title.enabled);
        Assert.False(title.transform.parent.Find("LLA_Tab_QUESTS").gameObject.activeSelf);
    }

    [Fact]
    public void TheTriggersAndTabsSwitchBetweenStoreAndQuestsAndTheBumperSellsGear()
    {
        using var scene = new Scene();
        scene.Learn("AxeFlint");
        TestGame.OpenStore("Haldor");
        var title = StoreNote.FindTitle(Scene.Store);
        var note = title.transform.parent.Find("LLA_ShopNote").GetComponent<TMP_Text>();
        // ZInput.Reset in Dispose clears this flag and the presses that follow.
        ZInput.s_gamepadActive = true;

        ZInput.Press("JoyRTrigger");
        Engine.Frame();
        Assert.Equal(Tabs.Tab.Quests, Tabs.Current);
        // The quests tab rebuilds the list without shop offers and keeps one UI row per item. It
        // also shows the quest note or the empty note and hides the reroll button.
        Assert.DoesNotContain(Scene.Items, t => t.m_name.StartsWith("Mystery"));
        Assert.Equal(Scene.Items.Count, Scene.Store.m_itemList.Count);
        Assert.Contains(note.text, new[] { StoreNote.QuestText, StoreNote.EmptyText });
        Assert.False(Scene.Button("LLA_RerollButton").gameObject.activeSelf);
        Assert.True(title.transform.parent.Find("LLA_TabHintL").gameObject.activeSelf);

        ZInput.Press("JoyLTrigger");
        Engine.Frame();
        Assert.Equal(Tabs.Tab.Store, Tabs.Current);
        Assert.Equal(StoreNote.Text, note.text);
        title.transform.parent.Find("LLA_Tab_QUESTS").GetComponent<Button>().Press();
        Assert.Equal(Tabs.Tab.Quests, Tabs.Current);
        title.transform.parent.Find("LLA_Tab_STORE").GetComponent<Button>().Press();
        Assert.Contains(Scene.Items, t => t.m_name.StartsWith("Mystery"));

        // The left bumper opens the sell box the same way the Sell gear button does. Three frames
        // cover the box opening a frame after the press.
        ZInput.Press("JoyLBumper");
        Engine.Frames(3);
        Assert.False(StoreGui.IsVisible());
        Assert.Equal("Sell to Haldor", Scene.Gui.m_containerName.text);
    }

    // ----- stalls -----

    [Fact]
    public void StallsAreBuiltFromTheirBlueprintAndJoinTheHammerOnTheirTab()
    {
        using var scene = new Scene();
        // Seven pieces: four floor tiles, the chest, the fire pit and the vendor.
        Assert.Contains("Stall Tavern Stall: built from 7 pieces.", TestGame.Log);
        var prefab = ZNetScene.instance.GetPrefab("LLA_Stall_Tavern");
        var piece = prefab.GetComponent<Piece>();
        Assert.Equal(Piece.PieceCategory.Furniture, piece.m_category);
        Assert.Equal(Piece.UsageTagFlags.Furniture | Piece.UsageTagFlags.Decor, piece.m_usage);
        Assert.Equal(new[] { "Wood:20", "Resin:5" }, piece.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));
        Assert.Same(ObjectDB.instance.GetItemPrefab("MeadTasty").GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0], piece.m_icon);
        Assert.Same(ZNetScene.instance.GetPrefab("wood_floor_1x1").GetComponent<Piece>().m_placeEffect, piece.m_placeEffect);

        var parts = prefab.transform.Cast<Transform>().ToList();
        Assert.Equal(4, parts.Count(t => t.name == "wood_floor_1x1"));
        var chest = parts.Single(t => t.name == "piece_chest_wood");
        Assert.Equal(new Vector3(0.5f, 0.1f, -0.5f), chest.localPosition);
        // The chest carries no Container, so it can't be opened as storage.
        Assert.Null(chest.GetComponent<Container>());
        var fire = parts.Single(t => t.name == "fire_pit");
        Assert.True(fire.Find("_enabled").gameObject.activeSelf);
        Assert.False(fire.Find("_empty").gameObject.activeSelf);
        var vendor = parts.Single(t => t.name == "LLA_StallNpc_Tavern");
        // The vendor is a Trader without a Character. The prefab itself refuses interaction and
        // opens no store; only placed stalls trade.
        Assert.Null(vendor.GetComponent<Character>());
        Assert.Equal("Tavern", vendor.GetComponent<StallVendor>().Key);
        Assert.Equal("Tavern Stall", vendor.GetComponent<Trader>().m_name);
        Assert.False(vendor.GetComponent<Trader>().Interact(Scene.P, false, false));
        Assert.False(StoreGui.IsVisible());

        var table = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        Assert.Contains(prefab, table.m_pieces);
        // Marking the stall's name as known makes it show under Furniture in the hammer's table.
        table.UpdateAvailable(new HashSet<string> { piece.m_name }, Scene.P, false, false);
        Assert.Contains(piece, table.m_availablePiecesByCategory[(int)Piece.PieceCategory.Furniture]);
    }

    [Fact]
    public void APlacedStallSellsTheKnownKindsAtBiomePricesAndItsBossItemOnceBeaten()
    {
        using var scene = new Scene();
        var stall = TestGame.Spawn("LLA_Stall_Tavern", new Vector3(0f, 0f, 2f));
        var vendor = stall.GetComponentInChildren<Trader>();
        Assert.True(vendor.Interact(Scene.P, false, false));
        // A stall offers only kinds the player knows, so it starts empty.
        Assert.Empty(Scene.Items);

        // Knowing the base mead recipe unlocks the finished MeadTasty, and QueensJam comes in a
        // stack of 5.
        scene.Learn("MeadBaseTasty", "QueensJam");
        Scene.Reopen();
        string Goods() => string.Join(", ", Scene.Items.Select(t => t.m_prefab.name + " x" + t.m_stack + " " + t.m_price));
        Assert.Equal("MeadTasty x1 20, QueensJam x5 15", Goods());

        // Beating Eikthyr adds the boss item, HardAntler.
        scene.Key("defeated_eikthyr");
        Scene.Reopen();
        Assert.Equal("MeadTasty x1 20, QueensJam x5 15, HardAntler x1 50", Goods());
        Scene.Store.Hide();
        // The first biome's buy multiplier goes from 1.0 to 1.5. 20 becomes 30, and 15 becomes
        // 22.5, which rounds to 23. HardAntler stays at 50, so the boss item is not scaled by it.
        using (TestGame.EditData("vendors.yml", yml => yml.Replace("biomeBuyMultiplier: [1.0,", "biomeBuyMultiplier: [1.5,")))
        {
            vendor.Interact(Scene.P, false, false);
            Assert.Equal("MeadTasty x1 30, QueensJam x5 23, HardAntler x1 50", Goods());
            // 30 coins pay for the scaled mead exactly, leaving none.
            Scene.Give(30);
            Scene.Store.SelectItem(0, false);
            Scene.Store.BuySelectedItem();
            Assert.Equal(0, Scene.Coins);
            Assert.Equal(1, Scene.Bags.CountItems("$item_meadtasty"));
        }
    }

    [Fact]
    public void AStallVendorTurnsToThePlayerGreetsOnceTalksAndPlaysItsVoice()
    {
        using var scene = new Scene();
        var def = DataStore.Vendors.Stalls["Tavern"];
        float chance = def.VoiceChance;
        // The voice chance is forced to 100 so the voice plays on the first frame. It is restored
        // in finally because the definition is shared data.
        def.VoiceChance = 100f;
        try
        {
            // Turned away: the vendor stands a metre in front of the player, facing away.
            var stall = TestGame.Spawn("LLA_Stall_Tavern", new Vector3(0f, 0f, 2f), 180f);
            var vendor = stall.GetComponentInChildren<Trader>();
            // Spawned turned 180 degrees, the vendor faces +z, away from the player at the origin.
            // Two seconds later it has turned to face -z, towards the player.
            Assert.True(vendor.transform.forward.z > 0.9f);
            Engine.Frame();
            Assert.Single(UnityEngine.Object.FindObjectsOfType<AudioSource>(), a => a.name.StartsWith("LLA_Audio_tavernkeeper_") && a.lastPlayed != null);
            Engine.Seconds(2f);
            Assert.True(vendor.transform.forward.z < -0.9f);

            // The first talk gives the greeting and records the stall in LLA.stallsMet; later
            // opens get the ordinary line.
            vendor.Interact(Scene.P, false, false);
            Assert.Equal(def.Greeting, Chat.instance.GetNpcText(vendor.gameObject));
            Assert.Equal("Tavern", Scene.P.m_customData["LLA.stallsMet"]);
            Scene.Reopen();
            Assert.Equal("What'll it be?", Chat.instance.GetNpcText(vendor.gameObject));

            Scene.Store.Hide();
            // With the store closed, forty seconds in one-second steps give the vendor time to
            // speak an idle line from its Talk list.
            Engine.Seconds(40f, 1f);
            Assert.Contains(Chat.instance.GetNpcText(vendor.gameObject), def.Talk);
        }
        finally { def.VoiceChance = chance; }
    }

    // ----- the shop input guard -----

    [Fact]
    public void TheShopInputGuardLeavesEverythingAloneWithoutTheOtherCombatPlugin()
    {
        using var scene = new Scene();
        TestGame.OpenStore("Haldor");
        // The shop still counts as open, but without the other combat plugin the guard adds no
        // Harmony patches under its own id and writes no log line.
        Assert.True(MenuInputGuard.ShopOpen);
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains("MiviTix.LegendaryLootARPG.menuguard"));
        Assert.DoesNotContain(TestGame.Log, l => l.StartsWith("Shop input guard"));
    }
}
