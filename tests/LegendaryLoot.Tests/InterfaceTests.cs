/*
 * Drives the plug-in's on-screen features in the test game and checks the objects they build: boss
 * health numbers, extra enemy stars, tier plates in inventory slots, flames on drops, recipe
 * search and its gamepad keyboard, the character sheet, styled tooltips and sounds. Each test
 * calls TestGame.Start and builds creatures or items through the Ui helpers. It then advances time
 * with Engine.Frame or Engine.Seconds so the plug-in's per-frame code runs, and finds the
 * plug-in's objects by their LLA_ names. Plugin settings are static and shared by every test, so a
 * test that changes one writes it back in its finally block before TestGame.CleanUp.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using LegendaryLoot.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace LegendaryLoot.Tests;

public class InterfaceTests
{
    /// <summary>Small helpers for these tests: creatures near the player, items in the player's
    /// inventory, the plug-in's objects on the screen. TestGame.CleanUp removes the creatures and items.</summary>
    private static class Ui
    {
        public static Character Creature(string name, bool boss, int level)
        {
            // Tracking the object lets TestGame.CleanUp destroy it, so a creature never leaks into
            // the next test's enemy HUD.
            var c = TestGame.Track(new GameObject(name)).AddComponent<Character>();
            c.m_name = name;
            c.m_boss = boss;
            // Placed a few units from the origin so the enemy HUD has a creature near the player
            // to show.
            c.transform.position = new Vector3(3f, 0f, 3f);
            // The level is set last, after the name and boss flag, so the HUD sees the final
            // values on its first frame.
            c.SetLevel(level);
            return c;
        }

        public static ItemDrop.ItemData Item(string prefab, int x, int y, MagicItem magic)
        {
            // The item goes to the requested grid slot; the assert makes a test fail here if the
            // slot was taken, rather than later on a wrong plate.
            var item = TestGame.Give(prefab, magic, new Vector2i(x, y));
            Assert.Equal(new Vector2i(x, y), item.m_gridPos);
            return item;
        }

        public static Image Plate(Transform slot)
        {
            var plate = slot.Find("LLA_TierBackground");
            // Returns null when the slot never got a plate, so tests can tell "never added" (null)
            // apart from "added but turned off" (disabled Image).
            return plate != null ? plate.GetComponent<Image>() : null;
        }

        public static Transform GridSlot(int x, int y)
        {
            var grid = InventoryGui.instance.m_playerGrid;
            // GetElement takes the grid width to turn (x, y) into an index into the grid's element
            // list.
            return grid.GetElement(x, y, grid.m_width).transform;
        }

        /// <summary>
        /// The search field is found by name two levels above the recipe list root, the place where
        /// it is expected to sit.
        /// </summary>
        public static TMP_InputField Search() => InventoryGui.instance.m_recipeListRoot.parent.parent.Find("LLA_RecipeSearch").GetComponent<TMP_InputField>();

        /// <summary>
        /// Lists the item names of the recipes the crafting panel currently offers, after any
        /// search filter.
        /// </summary>
        public static string[] Listed() => InventoryGui.instance.m_availableRecipes.Select(r => r.m_item.m_itemData.m_shared.m_name).ToArray();

        /// <summary>Holds a button for one frame.</summary>
        public static void Press(string button)
        {
            // The release comes after the frame, so each Press is seen as exactly one down and one
            // up, and repeated presses don't merge into a hold.
            ZInput.Press(button);
            Engine.Frame();
            ZInput.Release(button);
        }

        /// <summary>
        /// Three recipes the tests teach the player, so the recipe list has known names to filter.
        /// </summary>
        public static readonly string[] Recipes = { "$item_axeflint", "$item_club", "$item_armorleatherchest" };

        /// <summary>Hovers the slot at (x, y) and returns the tooltip popup it shows.</summary>
        public static GameObject Hover(int x, int y)
        {
            var slot = GridSlot(x, y);
            // OnHoverStart is called directly instead of moving a pointer; repeating it rebuilds
            // the popup with the current settings.
            slot.GetComponent<UITooltip>().OnHoverStart(slot.gameObject);
            return UITooltip.m_tooltip;
        }

        /// <summary>
        /// Utils.FindChild searches the popup's whole hierarchy, so parts inside a viewport or
        /// frame are still found by name.
        /// </summary>
        public static T Part<T>(GameObject popup, string name) => Utils.FindChild(popup.transform, name).GetComponent<T>();
    }

    [Fact]
    public void BossBarShowsCurrentAndMaxHealthOnlyWithTheSettingOn()
    {
        TestGame.Start();
        // The current culture is saved so the finally block can put it back for other tests.
        var culture = CultureInfo.CurrentCulture;
        var boss = Ui.Creature("TestBoss", true, 1);
        try
        {
            // Invariant culture fixes the thousands separator as a comma, which the expected label
            // text depends on.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            boss.SetMaxHealth(5000f);
            boss.SetHealth(1234.3f);
            Plugin.BossHealthNumbers.Value = false;
            Engine.Frame();
            var bar = EnemyHud.instance.m_huds[boss].m_healthSlow.transform.parent;
            // With the setting off, no label object is created at all, rather than a hidden one.
            Assert.Null(bar.Find("LLA_BossHealth"));

            Plugin.BossHealthNumbers.Value = true;
            Engine.Frame();
            var label = bar.Find("LLA_BossHealth").GetComponent<TextMeshProUGUI>();
            // 1234.3 shows as 1,235, so the current value is rounded up rather than to the nearest
            // whole number.
            Assert.Equal("1,235 / 5,000", label.text);
            Assert.Equal(Color.white, label.color);
            boss.SetHealth(0.3f);
            Engine.Frame();
            // Rounding up keeps a living boss with 0.3 health at "1" instead of "0"; the label is
            // the same object and is updated in place.
            Assert.Equal("1 / 5,000", label.text);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
            // Written back as true, the value the other tests expect.
            Plugin.BossHealthNumbers.Value = true;
            TestGame.CleanUp();
        }
    }

    [Fact]
    public void EnemiesAboveTwoStarsGetExtraStarsAtTheRowsSpacing()
    {
        TestGame.Start();
        // Level 5 needs two stars beyond the row that the game's own HUD builds.
        var enemy = Ui.Creature("TestGreydwarf", false, 5);
        try
        {
            Engine.Frame();
            var row = EnemyHud.instance.m_huds[enemy].m_level3;
            Assert.True(row.gameObject.activeSelf);
            // Only the plug-in's added stars carry the LLA_Star prefix, so the game's own stars in
            // the row are left out.
            var extra = row.Cast<Transform>().Where(t => t.name.StartsWith("LLA_Star")).Select(t => (RectTransform)t).ToList();
            Assert.Equal(2, extra.Count);
            Assert.All(extra, t => Assert.True(t.gameObject.activeSelf));
            // The extra stars step 16 units apart, continuing the row: 32 for the first, 48 for
            // the second.
            Assert.Equal(new[] { 32f, 48f }, extra.Select(t => t.anchoredPosition.x));

            enemy.SetLevel(4);
            Engine.Frame();
            // At level 4 only the first extra star stays on; the stars are toggled, not destroyed,
            // so the same list is reused.
            Assert.Equal(new[] { true, false }, extra.Select(t => t.gameObject.activeSelf));
            enemy.SetLevel(3);
            Engine.Frame();
            Assert.True(row.gameObject.activeSelf);
            // At level 3 the game's row is still shown while both extras are hidden.
            Assert.All(extra, t => Assert.False(t.gameObject.activeSelf));
        }
        finally { TestGame.CleanUp(); }
    }

    [Fact]
    public void MagicItemsGetTierPlatesInTheGridAndHotbarAndUniquesTheirFoilSparklesAndGlint()
    {
        TestGame.Start();
        // Hotbar slot 3 shows bag slot (3,0), which this test expects empty.
        var bags = Player.m_localPlayer.GetInventory();
        // Any item already in (3,0) is removed so hotbar slot 3 has nothing to draw a plate
        // behind.
        if (bags.GetItemAt(3, 0) is { } left) bags.RemoveItem(left);
        var rare = Ui.Item("AxeFlint", 2, 0, new MagicItem { Tier = Tier.Rare, Affixes = { new RolledAffix("ModifyDamage", 10) } });
        var unique = Ui.Item("Club", 3, 1, new MagicItem { Tier = Tier.Unique, UniqueId = "OneEyedKing" });
        var plain = Ui.Item("Wood", 4, 1, null);
        try
        {
            InventoryGui.instance.Show(null);
            Engine.Frame();
            var plate = Ui.Plate(Ui.GridSlot(2, 0));
            Assert.True(plate.enabled);
            // Every tiered plate shares one gradient sprite and is tinted with the tier colour.
            Assert.Same(Weathering.SlotGradient(), plate.sprite);
            Assert.Equal(Tiers.GetColor(Tier.Rare), plate.color);
            // Sibling index 0 puts the plate behind the slot's icon and other children.
            Assert.Equal(0, plate.transform.GetSiblingIndex());
            // A plain item's slot gets no plate object at all.
            Assert.Null(Ui.Plate(Ui.GridSlot(4, 1)));

            var foil = Ui.Plate(Ui.GridSlot(3, 1));
            // A unique's plate uses the foil sprite untinted (white) instead of a tier colour.
            Assert.Same(UniqueStyle.SlotFoil(), foil.sprite);
            Assert.Equal(Color.white, foil.color);
            Assert.Equal(3, foil.transform.Find("LLA_Sparkles").childCount);
            var glint = foil.transform.Find("LLA_Shine").GetComponent<Image>();
            Assert.True(glint.gameObject.activeSelf);
            // The glint sweeps for 0.45 s of every 20 s of unscaled time, also while the game is paused.
            Time.timeScale = 0f;
            try
            {
                // Waits until 0.2 s past the next multiple of 20 s; for example at unscaled time
                // 13.5 it waits 6.7 s to reach 20.2, inside the sweep window.
                Engine.Seconds(20f - Time.unscaledTime % 20f + 0.2f);
                Assert.True(glint.enabled);
                // An alpha above 0.5 shows the glint is partway through its sweep, not just
                // enabled at zero.
                Assert.True(glint.color.a > 0.5f);
                // 20.2 + 0.5 = 20.7 s is past the 0.45 s window, so the glint must be off again.
                Engine.Seconds(0.5f);
                Assert.False(glint.enabled);
            }
            finally { Time.timeScale = 1f; }

            var hotbar = Object.FindObjectOfType<HotkeyBar>();
            // Hotbar element 2 shows bag slot (2,0), so it carries the rare axe's plate too.
            Assert.Equal(Tiers.GetColor(Tier.Rare), Ui.Plate(hotbar.m_elements[2].m_go.transform).color);
            Assert.Null(Ui.Plate(hotbar.m_elements[3].m_go.transform));

            // A slot whose item loses its magic, or turns from unique to a tier, drops the extras.
            rare.SetMagic(null);
            unique.SetMagic(new MagicItem { Tier = Tier.Epic });
            Engine.Frame();
            // The same plate object is kept but disabled once its item has no magic.
            Assert.False(plate.enabled);
            Assert.False(Ui.Plate(hotbar.m_elements[2].m_go.transform).enabled);
            // Turning unique into Epic swaps the foil back to the shared gradient on the same
            // Image.
            Assert.Same(Weathering.SlotGradient(), foil.sprite);
            Assert.False(foil.transform.Find("LLA_Sparkles").gameObject.activeSelf);
            // Sparkles and glint are deactivated, not destroyed.
            Assert.False(glint.gameObject.activeSelf);
        }
        finally { TestGame.CleanUp(); }
    }

    [Fact]
    public void MagicDropsStandInATierFlameWithTheSettingOnAndMarkedChestsAlways()
    {
        TestGame.Start();
        var prefab = ObjectDB.instance.GetItemPrefab("AxeFlint");
        // Cloned so the prefab's shared item data isn't changed by SetMagic.
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        // Each drop reuses the one cloned item with new magic and an x offset, so the drops stand
        // apart along one line.
        ItemDrop Drop(MagicItem magic, float x)
        {
            item.SetMagic(magic);
            var drop = ItemDrop.DropItem(item, 1, new Vector3(x, 0f, 30f), Quaternion.identity);
            TestGame.Track(drop.gameObject);
            return drop;
        }
        var rare = Drop(new MagicItem { Tier = Tier.Rare }, 0f);
        var unique = Drop(new MagicItem { Tier = Tier.Unique, UniqueId = "OneEyedKing" }, 2f);
        var plain = Drop(null, 4f);
        var chest = TestGame.Track(new GameObject("TestChest")).AddComponent<Container>();
        try
        {
            Engine.Frame();
            // A drop with no magic gets no LightShaft component.
            Assert.Null(plain.GetComponent<LightShaft>());
            Assert.NotNull(rare.GetComponent<LightShaft>());
            var light = rare.transform.Find("LLA_Glow").GetComponent<Light>();
            Assert.Equal(Tiers.GetColor(Tier.Rare), light.color);
            // The light's range is checked to three decimal places.
            Assert.Equal(2.9f, light.range, 3);
            var flame = rare.transform.Find("LLA_FlameOuter");
            Assert.NotNull(flame.GetComponent<MeshRenderer>());
            // The rare flame is about 5 units tall.
            Assert.InRange(flame.localScale.y, 4.9f, 5.1f);
            Assert.NotNull(rare.transform.Find("LLA_FlameCore"));

            Assert.Equal((Color)new Color32(0xD8, 0x86, 0x3A, 0xFF), unique.transform.Find("LLA_Glow").GetComponent<Light>().color);
            // A unique's flame is taller than the rare's, between 6.1 and 6.4 units, and it gains
            // a sparkle particle system.
            Assert.InRange(unique.transform.Find("LLA_FlameOuter").localScale.y, 6.1f, 6.4f);
            Assert.NotNull(unique.transform.Find("LLA_UniqueSparkles").GetComponent<ParticleSystem>());

            // With the setting off no flame is added; a marked chest still gets one.
            Plugin.ShowLightShafts.Value = false;
            var off = Drop(new MagicItem { Tier = Tier.Epic }, 6f);
            // Mark returns the LightShaft it puts on the chest, the same component GetComponent
            // finds afterwards.
            Assert.Same(LightShaft.Mark(chest.gameObject, Tier.Legendary), chest.GetComponent<LightShaft>());
            Engine.Frame();
            // This drop was made after the setting went off, so it gets no flame; the earlier
            // drops keep theirs.
            Assert.Null(off.GetComponent<LightShaft>());
            // The chest's glow takes the colour of the tier passed to Mark.
            Assert.Equal(Tiers.GetColor(Tier.Legendary), chest.transform.Find("LLA_Glow").GetComponent<Light>().color);
        }
        finally
        {
            // Written back as true for the other tests.
            Plugin.ShowLightShafts.Value = true;
            TestGame.CleanUp();
        }
    }

    [Fact]
    public void RecipeSearchFiltersTheListByTheTypedNameAndClearsWhenTheInventoryCloses()
    {
        TestGame.Start();
        var gui = InventoryGui.instance;
        // HashSet.Add is true only for a recipe that wasn't known yet, so the list holds just the
        // ones this test added and cleanup leaves the player's own recipes alone.
        var learned = Ui.Recipes.Where(Player.m_localPlayer.m_knownRecipes.Add).ToList();
        try
        {
            gui.Show(null);
            var field = Ui.Search();
            Assert.Equal("Search recipes...", ((TMP_Text)field.placeholder).text);
            // The recipe list's container has its top edge lowered by 44 units.
            Assert.Equal(-44f, ((RectTransform)gui.m_recipeListRoot.parent).offsetMax.y);
            // The listed names are compared as sets with the three learned recipes.
            Assert.Subset(Ui.Listed().ToHashSet(), Ui.Recipes.ToHashSet());

            // Leading and trailing spaces and upper case still match the lower-case "axe" in the
            // item name.
            field.text = " AXE ";
            Assert.Contains("$item_axeflint", Ui.Listed());
            Assert.All(Ui.Listed(), n => Assert.Contains("axe", n));
            // The rows the panel builds match the filtered list one for one.
            Assert.Equal(Ui.Listed().Length, gui.m_recipeList.Count);

            // While the field has focus the game reads it as chat, so the keys don't move the player.
            field.ActivateInputField();
            // The game treats the field's focus as chat focus.
            Assert.True(Chat.instance.HasFocus());
            gui.Hide();
            Assert.False(Chat.instance.HasFocus());
            // Hiding the inventory drops chat focus and empties the field.
            Assert.Equal("", field.text);
            gui.Show(null);
            Assert.Subset(Ui.Listed().ToHashSet(), Ui.Recipes.ToHashSet());

            // With the setting off the list stays whole, whatever the field holds.
            Plugin.RecipeSearchEnabled.Value = false;
            field.text = "axe";
            // The field still holds "axe", but with the setting off the list isn't filtered.
            Assert.Subset(Ui.Listed().ToHashSet(), Ui.Recipes.ToHashSet());
        }
        finally
        {
            Plugin.RecipeSearchEnabled.Value = true;
            gui.Hide();
            // Only the recipes this test added are removed.
            foreach (var r in learned) Player.m_localPlayer.m_knownRecipes.Remove(r);
        }
    }

    [Fact]
    public void RightStickOpensAKeyboardWhoseKeysTypeAndCloseWhileGameInputIsSwallowed()
    {
        TestGame.Start();
        var gui = InventoryGui.instance;
        var learned = Ui.Recipes.Where(Player.m_localPlayer.m_knownRecipes.Add).ToList();
        // A gamepad hint bound to JoyButtonA with a click counter shows whether an A press reached
        // the game's own UI.
        var hint = TestGame.Track(new GameObject("TestHint")).AddComponent<UIGamePad>();
        hint.m_zinputKey = "JoyButtonA";
        int clicks = 0;
        hint.gameObject.AddComponent<Button>().onClick.AddListener(() => clicks++);
        var worn = TestGame.Give("AxeFlint");
        // The test expects the axe's durability to stay at 1 through the stick presses.
        worn.m_shared.m_useDurability = true;
        worn.m_durability = 1f;
        try
        {
            gui.Show(null);
            var field = Ui.Search();
            // Gamepad mode is turned on so the field shows its stick hint.
            ZInput.s_gamepadActive = true;
            Engine.Frame();
            // The hint names the right-stick button in brackets.
            Assert.Equal("[JoyRStick]", field.transform.Find("LLA_SearchHint").GetComponent<TMP_Text>().text);

            // The platform's keyboard opens on the focused field, unless the mod's is asked for.
            TMP_InputField.s_virtualKeyboardAvailable = true;
            // With a platform keyboard available, the stick only focuses the field and the
            // plug-in's keyboard stays closed.
            Ui.Press("JoyRStick");
            Assert.True(field.isFocused);
            Assert.False(OnScreenKeyboard.IsOpen);
            field.DeactivateInputField();
            // With this setting on, the same press opens the plug-in's keyboard even though a
            // platform keyboard is available.
            Plugin.AlwaysModKeyboard.Value = true;
            Ui.Press("JoyRStick");
            Assert.True(OnScreenKeyboard.IsOpen);
            Assert.Equal(1f, worn.m_durability);
            var keyboard = Object.FindObjectOfType<OnScreenKeyboard>();
            // The keyboard is parented to the inventory GUI.
            Assert.Same(gui.transform, keyboard.transform.parent);

            // The d-pad moves on the keyboard only (Q to A); A types the selected key, X deletes,
            // Y adds one space.
            var selected = gui.m_playerGrid.m_selected;
            var recipe = gui.m_selectedRecipe;
            Ui.Press("JoyDPadDown");
            // The player grid selection and selected recipe stay unchanged, so the d-pad press
            // went only to the keyboard.
            Assert.Equal(selected, gui.m_playerGrid.m_selected);
            Assert.Same(recipe, gui.m_selectedRecipe);
            Ui.Press("JoyButtonA");
            Ui.Press("JoyDPadRight");
            Ui.Press("JoyButtonA");
            // Typing runs A on the first key, then right, then A again, which gives "as".
            Assert.Equal("as", field.text);
            Ui.Press("JoyButtonX");
            Ui.Press("JoyButtonY");
            Ui.Press("JoyButtonY");
            // "as" minus one letter is "a", the first Y adds a space, and the second Y leaves "a "
            // as it is.
            Assert.Equal("a ", field.text);
            Assert.Contains("Search: <color=#FFE9A0>a </color>", keyboard.transform.Find("Preview").GetComponent<TMP_Text>().text);
            // No A press typed on the keyboard reached the hint button.
            Assert.Equal(0, clicks);

            Ui.Press("JoyButtonB");
            Assert.False(OnScreenKeyboard.IsOpen);
            // Right after the keyboard closes, input is still blocked, so the B that closed it
            // doesn't reach the game.
            Assert.True(OnScreenKeyboard.Blocking);
            Engine.Frames(2);
            // Two frames later the block is lifted.
            Assert.False(OnScreenKeyboard.Blocking);
            Ui.Press("JoyButtonA");
            // Now A reaches the hint button once.
            Assert.Equal(1, clicks);
        }
        finally
        {
            // Clears the gamepad flag and any held buttons for the next test.
            ZInput.Reset();
            TMP_InputField.s_virtualKeyboardAvailable = false;
            Plugin.AlwaysModKeyboard.Value = false;
            worn.m_shared.m_useDurability = false;
            gui.Hide();
            foreach (var r in learned) Player.m_localPlayer.m_knownRecipes.Remove(r);
            TestGame.CleanUp();
        }
    }

    [Fact]
    public void CompendiumOpensOnTheCharacterSheetAndItRefreshesWhileOpen()
    {
        TestGame.Start();
        var player = Player.m_localPlayer;
        var axe = Ui.Item("AxeFlint", 5, 2, new MagicItem { Tier = Tier.Rare, Affixes = { new RolledAffix("ModifyDamage", 10), new RolledAffix("IncreaseHealth", 5) } });
        var club = Ui.Item("Club", 6, 2, new MagicItem { Tier = Tier.Unique, UniqueId = "OneEyedKing", Affixes = { new RolledAffix("ModifyDamage", 15) } });
        var dialog = Object.FindObjectsOfType<TextsDialog>(true).Single();
        try
        {
            player.EquipItem(axe);
            // A damage buff is added so the sheet's active-effects section has something to show;
            // it is expected to be gone within the two seconds waited below.
            Powers.Buffs.Add("damage", 20f, 1f, 1);
            // Setup opens the dialog on the character sheet as its first topic.
            dialog.Setup(player);
            Assert.Equal(CharacterSheet.Title, dialog.m_texts[0].m_topic);
            string text = dialog.m_textArea.text;
            foreach (var section in new[] { "Active effects", "Offense", "Defense", "Resources", "Movement and stamina", "All bonuses from gear" })
                Assert.Contains("<b>" + section + "</b>", text);
            Assert.Contains("Damage: <color=orange>+20%", text);
            Assert.Contains("Weapon: <color=orange>item_axeflint</color>", text);
            // Carriage returns are removed so the check holds whatever line endings the sheet
            // uses.
            Assert.Contains("+10% damage\n", text.Replace("\r", ""));
            Assert.Contains("+5 health", text);
            // The unique section appears only when a unique is equipped.
            Assert.DoesNotContain("Unique powers", text);

            // Soon after, with the buff gone and the unique in hand, the sheet says so.
            player.EquipItem(club);
            // Setup isn't called again, so the new text shows the sheet refreshing on its own
            // while open.
            Engine.Seconds(2f);
            text = dialog.m_textArea.text;
            Assert.DoesNotContain("Damage: <color=orange>+20%", text);
            Assert.Contains("<b>Unique powers</b>", text);
            Assert.Contains(">One-Eyed King</color>: Its summon rises", text);
            Assert.Contains("+15% damage", text);
        }
        finally
        {
            dialog.gameObject.SetActive(false);
            TestGame.CleanUp();
        }
    }

    [Fact]
    public void ItemTooltipsCarryTheAffixBlockAndMagicNamesAreStyledInTitlesAndHoverTexts()
    {
        TestGame.Start();
        string rare = Tiers.GetHex(Tier.Rare);
        var axe = Ui.Item("AxeFlint", 7, 2, new MagicItem { Tier = Tier.Rare, Crafted = true, Affixes = { new RolledAffix("ModifyDamage", 10), new RolledAffix("IncreaseHealth", 5.5f) } });
        var club = Ui.Item("Club", 7, 3, new MagicItem { Tier = Tier.Unique, UniqueId = "OneEyedKing" });
        try
        {
            string tip = axe.GetTooltip();
            // The affix block comes after the base tooltip's weight line.
            Assert.True(tip.IndexOf("Weight:") < tip.IndexOf("lla_affixes"));
            // An empty link named lla_affixes marks where the block starts, followed by the tier
            // heading and a grey crafted note.
            Assert.Contains("\n\n<link=\"lla_affixes\"></link>\n<color=" + rare + "><font=\"LLA-Heading\">Rare</font></color> <color=#9a9a9a>(crafted)</color>\n", tip);
            Assert.Contains("<color=" + rare + "><font=\"LLA-Affix\">+10% damage</font></color>\n", tip);
            // Whole values print without decimals (+10%), and a fractional 5.5 keeps its one
            // decimal.
            Assert.Contains("<font=\"LLA-Affix\">+5.5 health</font>", tip);
            // The marker appears exactly once, so the block is never added twice to one tooltip.
            Assert.Single(tip.Split("lla_affixes").Skip(1));
            string uniqueTip = club.GetTooltip();
            // A unique's heading uses the gold shine wrapping instead of a tier colour alone.
            Assert.Contains(GoldShine.Wrap("Unique") + "</font>", uniqueTip);
            Assert.Contains("<font=\"LLA-Description\">Its summon rises", uniqueTip);

            InventoryGui.instance.Show(null);
            Engine.Frame();
            // Slot tooltips use the tier-coloured item name as their title.
            Assert.Equal("<color=" + rare + ">item_axeflint</color>", Ui.GridSlot(7, 2).GetComponent<UITooltip>().m_topic);
            // A unique's name gets both its tier colour and the gold shine.
            string king = "<color=" + Tiers.GetHex(Tier.Unique) + ">" + GoldShine.Wrap("One-Eyed King") + "</color>";
            Assert.Equal(king, Ui.GridSlot(7, 3).GetComponent<UITooltip>().m_topic);

            // On the ground: the hover name and text, and whom someone else's loot is kept for.
            var drop = ItemDrop.DropItem(club, 1, new Vector3(0f, 0f, 30f), Quaternion.identity);
            TestGame.Track(drop.gameObject);
            Assert.Equal(king, drop.GetHoverName());
            // The ground hover text begins with the same styled name on its own line.
            Assert.StartsWith(king + "\n", drop.GetHoverText());
            Assert.DoesNotContain("Reserved", drop.GetHoverText());
            // Reserving takes the item data, a player id and a name; the hover text then ends with
            // a grey line naming who the loot is kept for.
            LegendaryLoot.Loot.PersonalLoot.Reserve(drop.m_itemData, 42L, "Astrid");
            Assert.EndsWith("\n<color=#9a9a9a>Reserved for Astrid</color>", drop.GetHoverText());
        }
        finally { TestGame.CleanUp(); }
    }

    [Fact]
    public void TooltipLookFollowsTheFontFrameTextureAndHeightSettings()
    {
        TestGame.Start();
        var rare = Ui.Item("AxeFlint", 6, 3, new MagicItem { Tier = Tier.Rare });
        var magic = new MagicItem { Tier = Tier.Unique, UniqueId = "OneEyedKing" };
        // Twelve affixes give the unique enough text to pass the height limit set below.
        for (int i = 0; i < 12; i++) magic.Affixes.Add(new RolledAffix("ModifyDamage", i + 1));
        var unique = Ui.Item("Club", 7, 3, magic);
        try
        {
            InventoryGui.instance.Show(null);
            Engine.Frame();
            var popup = Ui.Hover(6, 3);
            var topic = Ui.Part<TMP_Text>(popup, "Topic");
            var text = Ui.Part<TMP_Text>(popup, "Text");
            Assert.Equal("LLA-Heading", topic.font.name);
            Assert.StartsWith("<smallcaps>", topic.text);
            Assert.Equal("LLA-Label", text.font.name);
            // The empty lla_styled link marks text that has already been styled.
            Assert.StartsWith("<link=\"lla_styled\"></link><smallcaps>", text.text);
            Assert.Equal(new Vector4(30f, 30f, 30f, 0f), topic.margin);
            Assert.Equal(new Vector4(30f, 4f, 30f, 30f), text.margin);
            var frame = Ui.Part<Image>(popup, "LLA_TooltipFrame");
            Assert.True(frame.enabled);
            Assert.Same(Weathering.Frame(), frame.sprite);
            Assert.Equal(Image.Type.Sliced, frame.type);
            // The frame is the popup's last child, so it draws above everything else.
            Assert.Equal(popup.transform.childCount - 1, frame.transform.GetSiblingIndex());
            var glow = Ui.Part<Image>(popup, "LLA_TooltipGlow");
            Assert.Same(Weathering.InnerGlow(), glow.sprite);
            Assert.Equal(Tiers.GetColor(Tier.Rare), glow.color);
            var wash = Ui.Part<Image>(popup, "LLA_TooltipWash");
            Assert.Equal(0, wash.transform.GetSiblingIndex());
            var darker = Tiers.GetColor(Tier.Rare) * 0.5f;
            darker.a = 1f;
            // The wash is the tier colour halved with alpha forced back to 1; for example a
            // channel of 0.8 becomes 0.4.
            Assert.Equal(darker, wash.color);

            // The wash is rebuilt when the texture strength changes.
            var oldWash = wash.sprite;
            Plugin.TooltipTextureStrength.Value = 0.9f;
            Ui.Hover(6, 3);
            Assert.NotSame(oldWash, wash.sprite);
            // Comparing one pixel shows the new texture's content changed, not just the sprite
            // object.
            Assert.NotEqual(oldWash.texture.GetPixel(100, 100), wash.sprite.texture.GetPixel(100, 100));

            Plugin.TooltipFontChoice.Value = TooltipFont.Norse;
            Ui.Hover(6, 3);
            Assert.Equal("Norse SDF", topic.font.name);
            Assert.Equal("Norse SDF", text.font.name);
            Plugin.TooltipFontChoice.Value = TooltipFont.Vanilla;
            Plugin.TooltipFrame.Value = false;
            Ui.Hover(6, 3);
            // The vanilla choice gives the topic the bold game font.
            Assert.Equal("Norsebold SDF", topic.font.name);
            Assert.False(frame.enabled);
            Assert.False(glow.enabled);
            Assert.True(wash.enabled);
            // With the frame off, the text margins go back to zero while the wash stays on.
            Assert.Equal(Vector4.zero, text.margin);
            Plugin.TooltipFontChoice.Value = TooltipFont.Designed;
            Plugin.TooltipFrame.Value = true;

            // A unique's gold frame stands out by six units and carries its crests; its long text
            // scrolls once it passes the max height, with a hint until the end.
            popup = Ui.Hover(7, 3);
            frame = Ui.Part<Image>(popup, "LLA_TooltipFrame");
            Assert.Same(UniqueStyle.Frame(), frame.sprite);
            // A negative offsetMin pushes the frame six units past the popup on the left and
            // bottom.
            Assert.Equal(new Vector2(-6f, -6f), frame.rectTransform.offsetMin);
            Assert.True(frame.transform.Find("LLA_CrestTop").gameObject.activeSelf);
            text = Ui.Part<TMP_Text>(popup, "Text");
            // Until the text is too tall, it sits directly under the popup.
            Assert.Same(popup.transform, text.transform.parent);
            Plugin.TooltipMaxHeight.Value = 0.3f;
            Ui.Hover(7, 3);
            // Once the text passes the limit, it is moved into a viewport that clips and scrolls
            // it.
            Assert.Equal("LLA_Viewport", text.transform.parent.name);
            var hint = Ui.Part<TMP_Text>(popup, "LLA_ScrollHint");
            Assert.True(hint.gameObject.activeSelf);
            Assert.Equal("<smallcaps>Scroll for more</smallcaps>", hint.text);
            ZInput.s_mouseScrollWheel = -1f;
            Engine.Frame();
            // Wheel down moves the text up inside the viewport.
            Assert.True(((RectTransform)text.transform).anchoredPosition.y > 0f);
            Engine.Frames(60);
            // After sixty frames of scrolling the end is reached and the hint hides.
            Assert.False(hint.gameObject.activeSelf);
            ZInput.s_mouseScrollWheel = 0f;
            Plugin.TooltipMaxHeight.Value = 0.8f;
            Ui.Hover(7, 3);
            // Raising the limit again puts the text back directly under the popup.
            Assert.Same(popup.transform, text.transform.parent);
        }
        finally
        {
            ZInput.Reset();
            Plugin.TooltipFontChoice.Value = TooltipFont.Designed;
            Plugin.TooltipFrame.Value = true;
            Plugin.TooltipTextureStrength.Value = 0.3f;
            Plugin.TooltipMaxHeight.Value = 0.8f;
            // The popup is hidden so the next test starts without it.
            UITooltip.HideTooltip();
            TestGame.CleanUp();
        }
    }

    [Fact]
    public void NamedSoundsAreFoundInThePluginsFoldersAndPlayedAtAPointAndAMissingOneStaysSilent()
    {
        TestGame.Start();
        var host = Object.FindObjectOfType<Plugin>();
        string dll = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
        // The copied clip goes under the plug-in's data folder next to the DLL, so Load must
        // search that folder as well as the DLL's own audio folder.
        string dataAudio = Path.Combine(dll, "LegendaryLootARPG", "audio", "lla_test_chime.ogg");
        Directory.CreateDirectory(Path.GetDirectoryName(dataAudio));
        File.Copy(Path.Combine(dll, "audio", "magicdrop.ogg"), dataAudio, true);
        try
        {
            // The mark lets LogSince read only lines logged from here on.
            int mark = TestGame.LogMark();
            SoundLibrary.Load(host, "lla_test_chime.ogg", "nosuch.ogg");
            // A frame is run before the log is read, so whatever Load set going has a frame to
            // report.
            Engine.Frame();
            Assert.Contains("Sound loaded: lla_test_chime.ogg", TestGame.LogSince(mark));
            // A missing file is logged and skipped; it doesn't stop the others from loading.
            Assert.Contains("Audio file not found: nosuch.ogg (put it in the mod's audio folder)", TestGame.LogSince(mark));

            SoundLibrary.PlayAt("nosuch.ogg", Vector3.zero);
            SoundLibrary.PlayAt("MagicDrop.ogg", new Vector3(5f, 0f, 5f), 0.7f);
            // The true flag sends the sound to the GUI mixer group and bypasses reverb zones.
            SoundLibrary.PlayAt("lla_test_chime.ogg", Vector3.zero, 1f, 25f, true);
            var sources = Object.FindObjectsOfType<AudioSource>().Where(a => a.gameObject.name.StartsWith("LLA_Audio_")).ToList();
            // The missing name creates no object, and "MagicDrop.ogg" gives the lower-case name
            // magicdrop with no extension.
            Assert.Equal(new[] { "LLA_Audio_magicdrop", "LLA_Audio_lla_test_chime" }, sources.Select(a => a.gameObject.name));
            var drop = sources[0];
            Assert.Equal(new Vector3(5f, 0f, 5f), drop.transform.position);
            // Get with a different letter case returns the same clip, so lookups ignore case.
            Assert.Same(SoundLibrary.Get("magicdrop.ogg"), drop.played.Single().clip);
            Assert.Equal(0.7f, drop.played.Single().volumeScale);
            // Default sounds are fully 3D, fade linearly out to 40 units and play through the SFX
            // group.
            Assert.Equal((1f, 40f, AudioRolloffMode.Linear, "SFX"), (drop.spatialBlend, drop.maxDistance, drop.rolloffMode, drop.outputAudioMixerGroup.name));
            Assert.Equal(("GUI", true), (sources[1].outputAudioMixerGroup.name, sources[1].bypassReverbZones));

            // The temporary objects go once their clip has played.
            Engine.Seconds(SoundLibrary.Get("magicdrop.ogg").length + 0.7f);
            // Unity's == treats a destroyed object as null, which is how removal is checked.
            Assert.All(sources, a => Assert.True(a == null));
        }
        finally { File.Delete(dataAudio); }
    }
}
