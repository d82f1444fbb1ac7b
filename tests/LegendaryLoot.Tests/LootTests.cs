/*
 * Integration tests for the loot system, run against a live game world started by TestGame. The
 * nested helper W starts the world at a seed, swaps loot tables in and out, spawns creatures with
 * fixed stars, kills them, and collects only the magic drops that appear during one action. Each
 * test snapshots ItemDrop.s_instances first and hands that snapshot to Tidy in a finally block, so
 * only the drops it made are destroyed. Settings and data edits are applied through disposables,
 * which put the old value back when the using scope ends, after any finally block inside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LegendaryLoot.Core;
using LegendaryLoot.Data;
using LegendaryLoot.Loot;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace LegendaryLoot.Tests;

/// <summary>
/// Several tests read settings and data files that others change, so each one resets what it
/// changes, either through disposables or in its finally block.
/// </summary>
public class LootTests
{
    /// <summary>The world as the loot tests use it: creatures, kills, players, drops, settings.</summary>
    private static class W
    {
        /// <summary>
        /// The local player. The logout test replaces it for a while, and SetLocalPlayer puts the
        /// old one back.
        /// </summary>
        public static Player Me => Player.m_localPlayer;

        /// <summary>Starts the world at midday, so no night bonus joins the rolls; returns the drops there are.</summary>
        public static HashSet<ItemDrop> Start(int seed)
        {
            // The seed goes in after the game starts, so the random state that the rolls see is
            // set only by the seed.
            TestGame.Start();
            EnvMan.instance.SetDayFraction(0.5f);
            Random.InitState(seed);
            // The returned set is a snapshot of the drops that already exist. Tidy and the tests
            // compare against it, so world drops that were there before are never removed.
            return new HashSet<ItemDrop>(ItemDrop.s_instances);
        }

        /// <summary>Loot tables read afresh from loot.yml, for the test to change; the loaded ones come back when disposed.</summary>
        public static IDisposable Tables(out LootTables tables)
        {
            // The loaded tables are kept aside before the swap. The undo closure puts them back
            // whatever the test did to the fresh copy.
            var saved = DataStore.Loot;
            DataStore.Loot = tables = TestGame.ReadData<LootTables>("loot.yml");
            // Prepare runs before the tables are handed to the test. Only plain fields such as
            // chances are changed later, so they need no second Prepare.
            tables.Prepare();
            return new TestGame.Undo(() => DataStore.Loot = saved);
        }

        /// <summary>A creature as spawned, its stars already rolled (so no random stars or affixes).</summary>
        public static Character Creature(string prefab, Vector3 at, int stars = 0, bool unique = false) =>
            TestGame.Creature(prefab, at, z => { z.Set("LLA_Stars", stars + 1); if (unique) z.Set("LLA_Unique", true); }, stars + 1);

        /// <summary>
        /// Each ZDO stores the other's ZDOID. The tests show that killing the first twin drops
        /// nothing and the second twin's death then pays out.
        /// </summary>
        public static void Twins(Character a, Character b)
        {
            // The ZDOIDs must be linked before either creature dies, because the first kill checks
            // for a living twin.
            a.m_nview.GetZDO().Set("LLA_Twin", b.GetZDOID());
            b.m_nview.GetZDO().Set("LLA_Twin", a.GetZDOID());
        }

        /// <summary>The magic drops that appear while the action runs.</summary>
        public static List<ItemDrop> Drops(Action act)
        {
            // Only drops that are new since this snapshot and carry magic data count. Plain drops
            // from the creature's own table are ignored.
            var before = new HashSet<ItemDrop>(ItemDrop.s_instances);
            act();
            return ItemDrop.s_instances.Where(d => !before.Contains(d) && d.m_itemData.IsMagic()).ToList();
        }

        /// <summary>
        /// Returns null for an unreserved drop, so comparing with a player ID string works without
        /// a separate key check.
        /// </summary>
        public static string Owner(ItemDrop d) => d.m_itemData.m_customData.TryGetValue(PersonalLoot.OwnerKey, out var o) ? o : null;

        /// <summary>
        /// The step of the pool the item was filed under, not the step of the place where it
        /// dropped.
        /// </summary>
        public static int Step(ItemDrop d) => ItemPool.GetItemBiomeStep(d.m_itemData.m_dropPrefab);

        /// <summary>Removes the drops that came since the start and what the test spawned.</summary>
        public static void Tidy(HashSet<ItemDrop> before)
        {
            // ToList copies the set first, because Destroy can change ItemDrop.s_instances while
            // it is being enumerated.
            foreach (var d in ItemDrop.s_instances.Where(d => !before.Contains(d)).ToList()) ZNetScene.instance.Destroy(d.gameObject);
            TestGame.CleanUp();
        }

        /// <summary>
        /// Items without a drop prefab are skipped, so the name check never reads null.
        /// </summary>
        public static List<ItemDrop.ItemData> Inventory(string prefab) =>
            Me.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).ToList();

        /// <summary>Every item of the loot pool with the biome step it was filed under.</summary>
        public static Dictionary<string, int> Pool()
        {
            var all = new Dictionary<string, int>();
            // Steps are walked in ascending order, with weapons before other gear. If a name
            // appeared twice, the later entry would overwrite the earlier one in the dictionary.
            for (int step = 0; step < DataStore.Loot.BiomeOrder.Count; step++)
                foreach (bool weapons in new[] { true, false })
                    foreach (var e in ItemPool.Get(step, weapons) ?? new List<ItemPool.Entry>())
                        all[e.Prefab.name] = e.BiomeStep;
            // ItemPool.Get can return null for an empty step and weapon pair. The empty fallback
            // list lets the loop pass over it.
            return all;
        }

        /// <summary>
        /// Guaranteed skips the drop-chance roll, so every call yields an item and the tests look
        /// only at tier, pool and affixes.
        /// </summary>
        public static LootRoller.Result Roll(int step, int stars = 0, bool boss = false) =>
            LootRoller.Roll(new LootRoller.Context { BiomeStep = step, Stars = stars, Boss = boss, Guaranteed = true, Source = "test" });
    }

    [Fact]
    public void AKillDropsGearByChanceBiomeAndStarsReservedToTheKillerOnceWithOrWithoutRagdoll()
    {
        // With seed 1 and every chance except per-star set to zero, a 0-star Greyling has 0% and a
        // 2-star one has 0.5 × 2 = 100%, so both outcomes are fixed.
        var world = W.Start(1);
        using var debug = TestGame.Setting(Plugin.DebugLogging, true);
        using var tables = W.Tables(out var loot);
        // The tables are a fresh copy, so these edits are undone when the using scope disposes
        // after the finally block.
        loot.DropChanceBase = loot.DropChancePerBiomeStep = 0f;
        loot.DropChancePerStar = 0.5f;
        try
        {
            // Only log lines written after this mark are searched, so output from earlier tests
            // cannot match.
            int mark = TestGame.LogMark();
            var plain = W.Creature("Greyling", new Vector3(3, 0, 3));
            Assert.Empty(W.Drops(() => TestGame.Kill(plain, W.Me)));
            Assert.Contains("[Loot] Greyling (0 stars): no drop (0% chance)", TestGame.LogSince(mark));

            var starred = W.Creature("Greyling", new Vector3(3, 0, 3), stars: 2);
            var drop = Assert.Single(W.Drops(() => TestGame.Kill(starred, W.Me)));
            // The kill happens near the origin, so the drop comes from the step 0 pool and is
            // reserved for the killer's player ID.
            Assert.Equal(0, W.Step(drop));
            Assert.Equal(W.Me.GetPlayerID().ToString(), W.Owner(drop));
            Assert.Contains("[Loot] Greyling (2 stars): ", TestGame.LogSince(mark));
            // A swarm multiplier of 0 takes the same 100% chance down to nothing for a Tick, which
            // shows that the swarm factor is applied after stars.
            loot.SwarmDropMultiplier = 0f;
            Assert.Empty(W.Drops(() => TestGame.Kill(W.Creature("Tick", new Vector3(3, 0, 3), stars: 2), W.Me)));

            // A ragdoll holds the roll until it spills its loot, once. Skeletons are BlackForest's.
            var skeleton = W.Creature("Skeleton", new Vector3(2000, 0, 0), stars: 2);
            // The skeleton's kill itself adds no drop. The roll waits in the ragdoll until it
            // spills its loot.
            Assert.Empty(W.Drops(() => TestGame.Kill(skeleton, W.Me)));
            var ragdoll = Object.FindObjectsOfType<Ragdoll>().Single(r => r.name.StartsWith("Skeleton_ragdoll"));
            TestGame.Track(ragdoll.gameObject);
            var held = W.Drops(() =>
            {
                // SpawnLoot is called twice on purpose. Only one drop may come out, so a second
                // spill must find the roll already spent.
                ragdoll.SpawnLoot(ragdoll.transform.position);
                ragdoll.SpawnLoot(ragdoll.transform.position);
            });
            drop = Assert.Single(held);
            // Step 1 comes from the kill at x = 2000, away from the step 0 area.
            Assert.Equal(1, W.Step(drop));
            Assert.Equal(W.Me.GetPlayerID().ToString(), W.Owner(drop));
        }
        finally { W.Tidy(world); }
    }

    [Fact]
    public void ABossDropsForEachPlayerInRangeAndNothingWhileItsTwinLives()
    {
        var world = W.Start(2);
        // One player stands 10 units from the origin and one 300 units away. The first boss kill
        // gives the near one and the killer two drops each, and the far one none.
        var near = TestGame.OtherPlayer(4242, "Astrid", new Vector3(10, 0, 0));
        var far = TestGame.OtherPlayer(4343, "Bjorn", new Vector3(300, 0, 0));
        try
        {
            var boss = W.Creature("Eikthyr", new Vector3(0, 0, 5));
            var drops = W.Drops(() => TestGame.Kill(boss, W.Me));
            Assert.Equal(2, drops.Count(d => W.Owner(d) == W.Me.GetPlayerID().ToString()));
            Assert.Equal(2, drops.Count(d => W.Owner(d) == "4242"));
            // Four drops in total proves the far player got none: two for the killer plus two for
            // the near player.
            Assert.Equal(4, drops.Count);

            var first = W.Creature("Eikthyr", new Vector3(0, 0, 5));
            var second = W.Creature("Eikthyr", new Vector3(0, 0, 5));
            W.Twins(first, second);
            Assert.Empty(W.Drops(() => TestGame.Kill(first, W.Me)));
            // A frame passes after the first twin dies, so its death settles before the second
            // kill checks for a living twin.
            Engine.Frame();
            // With a range of 10, the near player stands √(10² + 5²) ≈ 11.2 from the boss at (0,
            // 0, 5) and falls outside, so only the killer's two drops remain.
            using var range = TestGame.Setting(Plugin.BossLootRange, 10f);
            drops = W.Drops(() => TestGame.Kill(second, W.Me));
            Assert.Equal(2, drops.Count);
            Assert.All(drops, d => Assert.Equal(W.Me.GetPlayerID().ToString(), W.Owner(d)));
        }
        finally { W.Tidy(world); }
    }

    [Fact]
    public void AUniqueEnemyDropsSeveralGuaranteedDropsAndTheLastTwinPays()
    {
        var world = W.Start(3);
        try
        {
            var first = W.Creature("Greyling", new Vector3(4, 0, 4), stars: 2, unique: true);
            var second = W.Creature("Greyling", new Vector3(4, 0, 4), stars: 2, unique: true);
            W.Twins(first, second);
            Assert.Empty(W.Drops(() => TestGame.Kill(first, W.Me)));
            Engine.Frame();
            var drops = W.Drops(() => TestGame.Kill(second, W.Me));
            // Max(1, …) matches a unique count of zero or less being raised to one drop. The next
            // check requires the data to ask for more than one.
            Assert.Equal(Mathf.Max(1, DataStore.Enemies.Uniques.Drops), drops.Count);
            Assert.True(drops.Count > 1);
            Assert.All(drops, d => Assert.Equal(W.Me.GetPlayerID().ToString(), W.Owner(d)));
        }
        finally { W.Tidy(world); }
    }

    [Theory]
    [InlineData(0, 0, false, 1f, 0.10f)]
    [InlineData(2, 2, false, 1f, 0.22f)]
    [InlineData(2, 2, true, 1f, 0.11f)]
    [InlineData(0, 0, false, 3f, 0.30f)]
    [InlineData(7, 5, false, 3f, 1f)]
    public void DropChanceAddsBiomeAndStarsThenScalesBySettingAndSwarm(int step, int stars, bool swarm, float multiplier, float expected)
    {
        // DropChance is a pure calculation, so no tables are swapped. The rows rely on the shipped
        // loot.yml values.
        W.Start(4);
        using var m = TestGame.Setting(Plugin.DropMultiplier, multiplier);
        var ctx = new LootRoller.Context { BiomeStep = step, Stars = stars, Swarm = swarm };
        // From the rows: 0.10 at step 0 with 0 stars grows to 0.22 at step 2 with 2 stars. Swarm
        // halves that to 0.11, a multiplier of 3 turns 0.10 into 0.30, and step 7 with 5 stars at
        // ×3 is clamped to a certainty of 1.
        Assert.Equal(expected, LootRoller.DropChance(in ctx), 4);
    }

    // Mistlands: 3% base. The preset scales it, the cap (15) holds except for a boss (x3), then
    // uniqueChanceScale (0.5) and the Unique drop rate apply.
    [Theory]
    [InlineData(UniqueChancePreset.Off, 5f, false, 0f)]
    [InlineData(UniqueChancePreset.Half, 1f, false, 0.75f)]
    [InlineData(UniqueChancePreset.Normal, 1f, false, 1.5f)]
    [InlineData(UniqueChancePreset.Triple, 2f, false, 9f)]
    [InlineData(UniqueChancePreset.Ten, 2f, false, 15f)]
    [InlineData(UniqueChancePreset.Ten, 2f, true, 90f)]
    [InlineData(UniqueChancePreset.Always, 1f, false, 100f)]
    public void UniqueChanceFollowsThePresetTheDropRateAndTheBossRule(UniqueChancePreset preset, float rate, bool boss, float expected)
    {
        // BiomeStep 5 is the Mistlands row, whose base is 3%.
        W.Start(5);
        using var p = TestGame.Setting(Plugin.UniqueChance, preset);
        using var r = TestGame.Setting(Plugin.UniqueDropRate, rate);
        var ctx = new LootRoller.Context { BiomeStep = 5, Boss = boss };
        // Traced for Ten at rate 2: 3 × 10 = 30, capped to 15, halved to 7.5, then doubled to 15.
        // As a boss, 30 × 3 = 90 is not capped, and × 0.5 × 2 keeps it at 90. Always gives 100
        // whatever the rate.
        Assert.Equal(expected, LootRoller.UniqueChancePercent(in ctx), 3);
    }

    [Fact]
    public void RolledTiersFollowTheOddsAndBumpsAndAffixesFitTheirTierRanges()
    {
        W.Start(6);
        // Uniques are off, so the unique gate never turns a roll into a Unique and the top tier
        // seen depends on odds and bumps alone.
        using var noUniques = TestGame.Setting(Plugin.UniqueChance, UniqueChancePreset.Off);
        // Meadows odds stop at Rare; stars or a boss bump one tier at most.
        foreach (var (stars, boss, top) in new[] { (0, false, Tier.Rare), (5, false, Tier.Epic), (0, true, Tier.Epic) })
        {
            var tiers = new HashSet<Tier>();
            // 200 rolls per case are taken so that both the top tier and Uncommon show up at least
            // once with this seed.
            for (int i = 0; i < 200; i++)
            {
                var r = W.Roll(0, stars, boss);
                var magic = r.Magic;
                tiers.Add(magic.Tier);
                // A bare ItemData shares the prefab's shared data, so the same eligibility check
                // the roller uses can be run on it.
                var item = new ItemDrop.ItemData { m_shared = r.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared };
                var eligible = AffixRoller.GetEligibleAffixes(item, magic.Tier).Select(a => a.Id).ToList();
                // The affix count is the tier's count unless fewer affixes are eligible for the
                // item, in which case all eligible ones are taken.
                Assert.Equal(Math.Min(Tiers.AffixCount(magic.Tier), eligible.Count), magic.Affixes.Count);
                // No affix id may appear twice on one item.
                Assert.Equal(magic.Affixes.Count, magic.Affixes.Select(a => a.Id).Distinct().Count());
                foreach (var a in magic.Affixes)
                {
                    Assert.Contains(a.Id, eligible);
                    var range = DataStore.AffixById[a.Id].RangeFor(magic.Tier);
                    // A rolled value must lie between the first and last entries of its tier's
                    // range, whatever the range holds in between.
                    Assert.InRange(a.Value, range[0], range[range.Count - 1]);
                }
            }
            // The highest tier seen must equal the expected top exactly, which proves the bump
            // goes up one tier and no further.
            Assert.Equal(top, tiers.Max());
            Assert.Contains(Tier.Uncommon, tiers);
        }
    }

    [Fact]
    public void WeaponShareAndNextBiomeDropsChooseThePool()
    {
        W.Start(7);
        // A result counts as a weapon when the classifier puts its prefab's shared data in a
        // weapon category.
        bool IsWeapon(LootRoller.Result r) => ItemClassifier.IsWeaponCategory(ItemClassifier.Classify(r.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared));
        int Step(LootRoller.Result r) => ItemPool.GetItemBiomeStep(r.Prefab);
        // A weapon share of 1 or 0 makes the pool choice fixed, so 30 rolls at step 1 are enough
        // to prove each side.
        using (TestGame.Setting(Plugin.WeaponShare, 1f))
            Assert.All(Enumerable.Range(0, 30).Select(_ => W.Roll(1)), r => Assert.True(IsWeapon(r)));
        using (TestGame.Setting(Plugin.WeaponShare, 0f))
            Assert.All(Enumerable.Range(0, 30).Select(_ => W.Roll(1)), r => Assert.False(IsWeapon(r)));

        using var tables = W.Tables(out var loot);
        // The next-biome chance is certain here, yet step 0 rolls stay at step 0 until the
        // NextBiomeDrops setting is on.
        loot.NextBiomeChance = 1f;
        Assert.All(Enumerable.Range(0, 30).Select(_ => W.Roll(0)), r => Assert.Equal(0, Step(r)));
        using var next = TestGame.Setting(Plugin.NextBiomeDrops, true);
        Assert.All(Enumerable.Range(0, 30).Select(_ => W.Roll(0)), r => Assert.Equal(1, Step(r)));
    }

    [Fact]
    public void AUniqueDropsOnlyWhereItsBiomeSlotAndItemFitAndItsPowerIsCodedOrUnfinishedAreOn()
    {
        // Always makes the unique gate win on every roll, and a weapon share of 1 keeps the pool
        // to weapons, which the blade's sword needs.
        W.Start(8);
        using var always = TestGame.Setting(Plugin.UniqueChance, UniqueChancePreset.Always);
        using var weapons = TestGame.Setting(Plugin.WeaponShare, 1f);
        // The file is replaced whole for this test, keeping one coded unique, one uncoded one and
        // one disabled one. The using scope puts the old file back.
        using var file = TestGame.EditData("uniques.yml", text => @"
- id: OneEyedKing
  name: One-Eyed King
  minBiome: Mistlands
  allowedOn: [Magic]
- id: TestBlade
  name: Test Blade
  minBiome: BlackForest
  allowedOn: [OneHanded]
  items: [SwordBronze]
- id: TestOff
  name: Test Off
  enabled: false
");
        // Meadows: too early for the blade; no staff for the King. A won gate gives a Legendary.
        var meadows = W.Roll(0);
        // At Meadows no unique fits, yet a won gate still raises the tier to Legendary and leaves
        // no unique id.
        Assert.Equal(Tier.Legendary, meadows.Magic.Tier);
        Assert.Null(meadows.Magic.UniqueId);
        // The blade has no power yet: it drops only with Unfinished Uniques on, and only on its sword.
        Assert.Null(W.Roll(1).Magic.UniqueId);
        // With unfinished uniques on, every step 1 weapon roll becomes the blade, and always on
        // the one sword it allows, across 20 rolls.
        using (TestGame.Setting(Plugin.UnfinishedUniques, true))
            for (int i = 0; i < 20; i++)
            {
                var r = W.Roll(1);
                Assert.Equal(Tier.Unique, r.Magic.Tier);
                Assert.Equal("TestBlade", r.Magic.UniqueId);
                Assert.Equal("SwordBronze", r.Prefab.name);
                // A Unique also carries the Unique tier's full affix count.
                Assert.Equal(Tiers.AffixCount(Tier.Unique), r.Magic.Affixes.Count);
            }
        // The One-Eyed King is coded (registered at Game.Start) and fits a Mistlands staff.
        var king = W.Roll(5);
        // Step 5 is the first step the King's minBiome allows, and the rolled item must be a
        // staff.
        Assert.Equal("OneEyedKing", king.Magic.UniqueId);
        Assert.StartsWith("Staff", king.Prefab.name);
    }

    [Fact]
    public void ACraftedItemRollsWhenTheSettingIsOnAndAnUpgradeKeepsItsMagic()
    {
        W.Start(9);
        var gui = InventoryGui.instance;
        var inv = W.Me.GetInventory();
        // The bronze sword recipe is selected directly, and each Craft call adds the materials it
        // uses before crafting.
        gui.m_selectedRecipe = ObjectDB.instance.m_recipes.Single(r => r.m_item.name == "SwordBronze");
        void Craft(ItemDrop.ItemData upgrade)
        {
            inv.AddItem(ObjectDB.instance.GetItemPrefab("Bronze"), 8);
            inv.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 2);
            // A null upgrade item crafts a new sword. Passing an existing one upgrades it in place
            // instead.
            gui.m_craftUpgradeItem = upgrade;
            gui.DoCrafting(W.Me);
        }
        try
        {
            Craft(null);
            var made = Assert.Single(W.Inventory("SwordBronze"));
            // A crafted sword rolls a tier between Uncommon and Unique and is marked Crafted.
            var magic = made.GetMagic();
            Assert.True(magic.Crafted);
            Assert.InRange(magic.Tier, Tier.Uncommon, Tier.Unique);
            Assert.NotEmpty(magic.Affixes);

            // The serialized magic string is saved as raw text, so the upgrade can be checked to
            // leave it unchanged down to the character.
            string before = made.m_customData[MagicItemExtensions.Key];
            Craft(made);
            var upgraded = Assert.Single(W.Inventory("SwordBronze"));
            // One sword is still present after the upgrade, now at quality 2, with the same magic
            // data.
            Assert.Equal(2, upgraded.m_quality);
            Assert.Equal(before, upgraded.m_customData[MagicItemExtensions.Key]);

            using var off = TestGame.Setting(Plugin.CraftedItemsRoll, false);
            Craft(null);
            // With the setting off, exactly one sword is non-magic: the new one. The upgraded
            // magic sword stays in the inventory next to it.
            Assert.Single(W.Inventory("SwordBronze"), i => !i.IsMagic());
        }
        finally
        {
            // Leftover materials and swords are removed and the recipe is cleared, so later tests
            // see an untouched inventory and crafting screen.
            foreach (var name in new[] { "SwordBronze", "Bronze", "Wood" })
                foreach (var i in W.Inventory(name)) inv.RemoveItem(i);
            gui.m_selectedRecipe = null;
        }
    }

    [Fact]
    public void AnotherPlayersDropIsReservedUntilItExpiresAndPickingUpClearsTheReservation()
    {
        // A base chance of 1 makes every Greyling kill drop exactly one magic item.
        var world = W.Start(10);
        using var tables = W.Tables(out var loot);
        loot.DropChanceBase = 1f;
        var astrid = TestGame.OtherPlayer(4242, "Astrid", new Vector3(2, 0, 0));
        // Marks the chat output, so only messages said after this point are searched.
        int said = TestGame.SaidMark();
        double now = ZNet.instance.GetTimeSeconds();
        try
        {
            var hers = Assert.Single(W.Drops(() => TestGame.Kill(W.Creature("Greyling", new Vector3(2, 0, 2)), astrid)));
            // A drop reserved for another player can be neither picked up nor taken by
            // interacting, and the refusal is said to the local player.
            Assert.False(hers.CanPickup());
            Assert.False(hers.Interact(W.Me, false, false));
            Assert.Contains("This loot belongs to Astrid", TestGame.SaidLines(said));
            Assert.Contains("Reserved for Astrid", hers.GetHoverText());

            // Net time is moved one second past the reservation length, so the reservation has
            // expired by the next interact.
            ZNet.instance.SetNetTime(now + Plugin.PersonalLootMinutes.Value * 60 + 1);
            Assert.True(hers.Interact(W.Me, false, false));
            // == on dictionaries compares references, so this finds the item holding the very
            // dictionary the drop held.
            var taken = W.Me.GetInventory().GetAllItems().Single(i => i.m_customData == hers.m_itemData.m_customData);
            // Pickup strips both the owner and the drop-time keys from the item's custom data.
            Assert.False(taken.m_customData.ContainsKey(PersonalLoot.OwnerKey));
            Assert.False(taken.m_customData.ContainsKey(DropSound.DropTimeKey));
            W.Me.GetInventory().RemoveItem(taken);

            // A drop reserved for the local player shows no reservation text and can be taken at
            // once.
            var mine = Assert.Single(W.Drops(() => TestGame.Kill(W.Creature("Greyling", new Vector3(2, 0, 2)), W.Me)));
            Assert.DoesNotContain("Reserved", mine.GetHoverText());
            Assert.True(mine.Interact(W.Me, false, false));
            taken = W.Me.GetInventory().GetAllItems().Single(i => i.m_customData == mine.m_itemData.m_customData);
            Assert.False(taken.m_customData.ContainsKey(PersonalLoot.OwnerKey));
            W.Me.GetInventory().RemoveItem(taken);
        }
        finally
        {
            // Net time is set back before tidying, so later tests do not start with the clock
            // moved forward.
            ZNet.instance.SetNetTime(now);
            W.Tidy(world);
        }
    }

    [Fact]
    public void UniqueFindIsPublishedOnThePlayersZdoAndRaisesTheKillersUniqueChance()
    {
        var world = W.Start(11);
        var me = W.Me;
        // Equipping a trinket with Luck 2 should publish 2 as Unique Find on the local player's
        // ZDO after a frame.
        TestGame.Equip("TrinketBronzeHealth", new MagicItem { Tier = Tier.Rare, Affixes = { new RolledAffix("Luck", 2f) } });
        var lucky = TestGame.OtherPlayer(4242, "Astrid", new Vector3(2, 0, 0));
        var plain = TestGame.OtherPlayer(4343, "Bjorn", new Vector3(-2, 0, 0));
        try
        {
            Engine.Frame();
            Assert.Equal(2f, W.Me.m_nview.GetZDO().GetFloat(DropPatches.UniqueFindZdoKey));

            // Mistlands kills with no Unique chance of their own: only the killer's Unique Find counts.
            lucky.m_nview.GetZDO().Set(DropPatches.UniqueFindZdoKey, 200f);
            using var tables = W.Tables(out var loot);
            loot.DropChanceBase = 1f;
            loot.UniqueChanceCap = 100f;
            // With a base unique chance of 0 in Mistlands and a cap of 100, any Unique must come
            // from the killer's Unique Find alone.
            loot.UniqueBaseChance = new Dictionary<string, float> { ["Mistlands"] = 0f };
            using var rate = TestGame.Setting(Plugin.UniqueDropRate, 2f);
            using var weapons = TestGame.Setting(Plugin.WeaponShare, 1f); // a weapon drop, which a Unique fits
            var drop = Assert.Single(W.Drops(() => TestGame.Kill(W.Creature("Seeker", new Vector3(2, 0, 2)), lucky)));
            Assert.Equal(Tier.Unique, drop.m_itemData.GetMagic().Tier);
            // The same kill by a player without Unique Find gives a non-Unique drop.
            drop = Assert.Single(W.Drops(() => TestGame.Kill(W.Creature("Seeker", new Vector3(2, 0, 2)), plain)));
            Assert.NotEqual(Tier.Unique, drop.m_itemData.GetMagic().Tier);

            // Logout and login: the new player, with the same Luck, publishes it on its own ZDO.
            Player.m_localPlayer = null;
            Game.instance.ContinueLogout();
            // The new player is tracked, so CleanUp removes it after the test.
            var again = TestGame.Track(Game.instance.SpawnPlayer(Vector3.zero).gameObject).GetComponent<Player>();
            TestGame.Equip("TrinketBronzeHealth", new MagicItem { Tier = Tier.Rare, Affixes = { new RolledAffix("Luck", 2f) } });
            Engine.Frame();
            // The value is read from the new player's ZDO, which shows it is published again after
            // login rather than kept from the old one.
            Assert.Equal(2f, again.m_nview.GetZDO().GetFloat(DropPatches.UniqueFindZdoKey));
        }
        finally
        {
            // Restoring the local player and clearing the shutdown flag lets later tests use the
            // game as Start left it.
            me.SetLocalPlayer();
            Game.instance.m_shuttingDown = false;
            W.Tidy(world);
        }
    }

    [Fact]
    public void TheItemPoolIsBuiltFromObjectDbAndRebuiltWithFeastEitrAfterAReload()
    {
        W.Start(12);
        var feast = ObjectDB.instance.GetItemPrefab("FeastMistlands").GetComponent<ItemDrop>().m_itemData.m_shared;
        // Pool maps each item name to the step it was filed under, as the loot roller would see
        // it.
        var pool = W.Pool();
        // Steps from materials and stations; BeltStrength has no recipe but an itemBiomes entry.
        Assert.Equal(0, pool["AxeFlint"]);
        Assert.Equal(1, pool["SwordBronze"]);
        Assert.Equal(1, pool["BeltStrength"]);
        Assert.Equal(4, pool["ArmorPaddedCuirass"]);
        Assert.Equal(5, pool["StaffFireball"]);
        // Built-in exclusions, wooden weapons, crowns and items with no way to get them stay out.
        foreach (var name in new[] { "Tankard", "Club", "HelmetCrownGold", "SwordCheat", "Wood", "FeastMistlands" })
            Assert.DoesNotContain(name, pool.Keys);
        // 30 is the feast's eitr as set by the loaded feastEitr entry. The edit below empties that
        // map.
        Assert.Equal(30f, feast.m_foodEitr);

        // Three text edits: SwordBronze is excluded, the feast eitr entry becomes an empty map,
        // and SwordCheat is given a Plains step.
        using (TestGame.EditData("loot.yml", text => text
                   .Replace("excludedItems: []", "excludedItems: [SwordBronze]")
                   .Replace("  FeastMistlands: 30", "  {}").Replace("feastEitr:\n", "feastEitr:")
                   .Replace("  BeltStrength: BlackForest", "  BeltStrength: BlackForest\n  SwordCheat: Plains")))
        {
            pool = W.Pool();
            Assert.DoesNotContain("SwordBronze", pool.Keys);
            // SwordCheat, kept out by default, comes in at step 4 once itemBiomes names it.
            Assert.Equal(4, pool["SwordCheat"]);
            // With no feast eitr entry the feast goes back to 15, which shows the value is
            // rewritten on every reload rather than left as it was.
            Assert.Equal(15f, feast.m_foodEitr);
        }
        // After the file is restored, the pool and the feast value are rebuilt to their first
        // state.
        pool = W.Pool();
        Assert.Equal(1, pool["SwordBronze"]);
        Assert.DoesNotContain("SwordCheat", pool.Keys);
        Assert.Equal(30f, feast.m_foodEitr);
    }

    [Fact]
    public void AFreshMagicDropPlaysTheDropSoundAndAUniqueItsOwn()
    {
        var world = W.Start(13);
        List<string> Played(string line)
        {
            // Only audio sources that appear during the command and carry the LLA_Audio_ prefix
            // are counted, by the name of the clip they last played.
            var before = new HashSet<AudioSource>(Object.FindObjectsOfType<AudioSource>());
            TestGame.Run(line);
            return Object.FindObjectsOfType<AudioSource>().Where(a => !before.Contains(a) && a.name.StartsWith("LLA_Audio_"))
                .Select(a => a.lastPlayed.name).ToList();
        }
        try
        {
            Assert.Equal(new[] { "magicdrop" }, Played("lla-tier rare"));
            Assert.Equal(new[] { "uniqueitemsound" }, Played("lla-unique OneEyedKing"));
            // An item loaded from the world long after its drop stays quiet.
            var old = ItemDrop.s_instances.Last(d => !world.Contains(d));
            var copy = Object.Instantiate(old.gameObject).GetComponent<ItemDrop>();
            copy.m_itemData = old.m_itemData.Clone();
            copy.m_itemData.m_customData[DropSound.DropTimeKey] = "10.0";
            var loaded = new HashSet<AudioSource>(Object.FindObjectsOfType<AudioSource>());
            Engine.Frame();
            // After one frame no new loot audio source may exist, so a drop loaded with an old
            // drop time stays silent.
            Assert.DoesNotContain(Object.FindObjectsOfType<AudioSource>(), a => !loaded.Contains(a) && a.name.StartsWith("LLA_Audio_"));
        }
        finally { W.Tidy(world); }
    }

    [Fact]
    public void ConsoleLootCommandsRepeatWithABatchSummaryAndAnswerTheirUsage()
    {
        var world = W.Start(14);
        try
        {
            // A single drop answers with tier, item, biome and stars. Batches answer with a count
            // and a summary of tiers.
            Assert.Matches(@"^Dropped \w+ \w+ \(Swamp, 2 stars\)\.$", TestGame.Run("lla-drop Swamp 2"));
            Assert.Matches(@"^Spawned 3 of 3: .+\.$", TestGame.Run("lla-drop 3 boss Plains 1"));
            Assert.Equal("Spawned 2 of 2: 2 Rare.", TestGame.Run("lla-tier 2 rare"));
            Assert.Equal("Spawned 2 of 2: 2 Unique.", TestGame.Run("lla-unique 2 OneEyedKing staff"));
            Assert.Equal("Spawned 2 of 2: 2 Epic.", TestGame.Run("lla-affix 2 Luck epic"));
            var made = ItemDrop.s_instances.Where(d => !world.Contains(d) && d.m_itemData.IsMagic()).ToList();
            // 1 + 3 + 2 + 2 + 2 = 10 magic drops from the five spawn commands above.
            Assert.Equal(10, made.Count);
            Assert.Equal(2, made.Count(d => d.m_itemData.GetAffix("Luck") > 0f && d.m_itemData.GetMagic().Tier == Tier.Epic));
            Assert.Matches(@"^Mistlands, 2 stars: \d+ drops from 100 kills\. Green \d+, Blue \d+, Yellow \d+, Purple \d+, Orange \d+, Unique \d+$",
                TestGame.Run("lla-kill100 Mistlands 2"));
            using (TestGame.Setting(Plugin.DropMultiplier, 3f))
                Assert.StartsWith("DeepNorth, 5 stars: 100 drops from 100 kills.", TestGame.Run("lla-kill100 DeepNorth 5"));

            // A bad tier, or a bad tier after a valid count, gets the usage text instead of a
            // partial spawn.
            Assert.StartsWith("Usage: lla-tier", TestGame.Run("lla-tier bogus"));
            Assert.StartsWith("Usage: lla-tier", TestGame.Run("lla-tier 3 bogus"));
            Assert.StartsWith("Usage: lla-unique", TestGame.Run("lla-unique nobody"));
            Assert.StartsWith("Usage: lla-affix", TestGame.Run("lla-affix"));
            // Affix spawns accept only the tiers up to Legendary, so Unique is refused with its
            // own message.
            Assert.Equal("Tier must be Uncommon, Magic, Rare, Epic or Legendary.", TestGame.Run("lla-affix Luck Unique"));
        }
        finally { W.Tidy(world); }
    }

    [Fact]
    public void EveryUniqueSpawnsWithLlaUniqueOnAnItemItFitsAndItsPowerCoded()
    {
        var world = W.Start(16);
        try
        {
            // Ids are passed in lower case, so the command must match unique ids without regard to
            // case.
            var said = DataStore.Uniques.ToDictionary(u => u.Id, u => TestGame.Run("lla-unique " + u.Id.ToLowerInvariant()));
            Assert.All(DataStore.Uniques, u => Assert.Matches($@"^Spawned {u.Name} on \w+\.$", said[u.Id]));
            // The King only on a staff that summons.
            Assert.Equal("Spawned One-Eyed King on StaffSkeleton.", said["OneEyedKing"]);
            // An extra item word picks which fitting item the unique spawns on.
            Assert.Equal("Spawned Thunderstroke on SpearWolfFang.", TestGame.Run("lla-unique thunderstroke spear"));
        }
        finally { W.Tidy(world); }
    }

    [Fact]
    public void EquippedAffixesChangeDamageArmourStatsSkillsMovementAndIncomingHits()
    {
        W.Start(15);
        var me = W.Me;
        ItemDrop.ItemData Gear(string prefab, params (string id, float value)[] affixes)
        {
            // Gear clones the prefab's item data, so setting magic on it leaves the prefab's own
            // data untouched.
            var item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            var magic = new MagicItem { Tier = Tier.Legendary };
            foreach (var (id, value) in affixes) magic.Affixes.Add(new RolledAffix(id, value));
            item.SetMagic(magic);
            return item;
        }
        float Skill(Skills.SkillType skill) => me.GetSkills().GetSkillLevel(skill);
        // Reads the player's equipment modifier for a named source field, found by its index in
        // the static field list.
        float Modifier(string field) => me.m_equipmentModifierValues[Array.FindIndex(Player.s_equipmentModifierSourceFields, f => f.Name == field)];
        float Regen(bool health)
        {
            float m = 1f;
            // Each SEMan call multiplies m in place, so starting from 1 gives the total regen
            // factor.
            if (health) me.GetSEMan().ModifyHealthRegen(ref m);
            else me.GetSEMan().ModifyStaminaRegen(ref m);
            return m;
        }
        // Baselines are taken before anything is equipped, so each check is a difference from the
        // bare player.
        float hp = me.GetMaxHealth(), stamina = me.GetMaxStamina(), eitr = me.GetMaxEitr(), carry = me.GetMaxCarryWeight();
        float swords = Skill(Skills.SkillType.Swords), run = Skill(Skills.SkillType.Run);
        var gear = new[]
        {
            Gear("SwordBronze", ("ModifyDamage", 20f), ("AddFireDamage", 10f), ("AddSwordsSkill", 5f), ("ModifyAttackStaminaUse", 10f)),
            Gear("ShieldBronzeBuckler", ("ModifyBlockPower", 20f), ("AddSpiritResistancePercentage", 100f)),
            Gear("ArmorIronChest", ("ModifyArmor", 5f), ("IncreaseHealth", 10f), ("IncreaseStamina", 20f), ("RemoveSpeedPenalty", 1f),
                ("AddFireResistancePercentage", 30f), ("AddElementalResistancePercentage", 10f), ("ModifyHealthRegen", 25f)),
            Gear("ArmorLeatherLegs", ("ModifyMovementSpeed", 5f), ("ModifyJumpStaminaUse", 20f), ("AddAllSkills", 2f), ("IncreaseEitr", 15f)),
            Gear("BeltStrength", ("hercules", 10f), ("AddCarryWeight", 50f), ("ModifyStaminaRegen", 50f)),
        };
        try
        {
            foreach (var item in gear) Assert.True(me.EquipItem(item));
            // One frame lets the equipment and status effect updates apply before anything is
            // read.
            Engine.Frame();
            var damage = gear[0].GetDamage();
            Assert.Equal(42f, damage.m_slash, 3);
            // Fire is 10% of the modified 42 slash: 4.2.
            Assert.Equal(4.2f, damage.m_fire, 3);
            Assert.Equal(33.6f, gear[1].GetBaseBlockPower(), 3);
            Assert.Equal(25f, gear[2].GetArmor(), 3);
            Assert.Equal(hp + 10f, me.GetMaxHealth(), 3);
            Assert.Equal(stamina + 20f, me.GetMaxStamina(), 3);
            Assert.Equal(eitr + 15f, me.GetMaxEitr(), 3);
            // The hercules affix at 10 scales carry weight by 1.1 before AddCarryWeight adds its
            // flat 50.
            Assert.Equal(carry * 1.1f + 50f, me.GetMaxCarryWeight(), 3);
            Assert.Equal(1.25f, Regen(true), 3);
            Assert.Equal(1.5f, Regen(false), 3);
            // Swords gains 5 from the sword and 2 from AddAllSkills, and Run gains only the 2.
            Assert.Equal(swords + 7f, Skill(Skills.SkillType.Swords), 3);
            Assert.Equal(run + 2f, Skill(Skills.SkillType.Run), 3);
            // The chest's -5% speed is refunded, +5% is added; stamina use goes down.
            Assert.Equal(0.05f, Modifier("m_movementModifier"), 3);
            Assert.Equal(-0.2f, Modifier("m_jumpStaminaModifier"), 3);
            Assert.Equal(-0.1f, Modifier("m_attackStaminaModifier"), 3);

            // Incoming hits: fire -40%, spirit capped at -75%, then the body armour.
            foreach (var (fire, spirit, left) in new[] { (10f, 0f, 6f), (0f, 10f, 2.5f) })
            {
                float health = me.GetHealth(), armor = me.GetBodyArmor();
                var hit = new HitData { m_point = me.transform.position };
                hit.m_damage.m_fire = fire;
                hit.m_damage.m_spirit = spirit;
                me.Damage(hit);
                // Armour then takes the rest by left² / (left + armour). For example, 6 against an
                // armour of 6 would leave 3.
                Assert.Equal(left * left / (left + armor), health - me.GetHealth(), 3);
            }
        }
        finally
        {
            // Unequipping, a frame and a full heal give later tests a player with no bonuses and
            // no damage taken.
            foreach (var item in gear) me.UnequipItem(item);
            Engine.Frame();
            me.SetHealth(me.GetMaxHealth());
        }
    }

    [Fact]
    public void AnAffixWithNoCodedEffectNeverRolls()
    {
        var world = W.Start(16);
        // The extra affix has weight 1000, so it would win almost every roll if uncoded affixes
        // were eligible.
        using var file = TestGame.EditData("affixes.yml", text => text + @"
- id: TestUncoded
  name: ""+X Test""
  weight: 1000
  values: { Legendary: [1, 2] }
");
        var sword = ObjectDB.instance.GetItemPrefab("SwordBronze").GetComponent<ItemDrop>().m_itemData;
        // The affix is loaded and can be found by id. Only the roller leaves it out.
        Assert.NotNull(DataStore.AffixById["TestUncoded"]);
        for (int i = 0; i < 30; i++)
            Assert.DoesNotContain(AffixRoller.Roll(sword, Tier.Legendary).Affixes, a => a.Id == "TestUncoded");
        // The spawn command still takes the uncoded affix but warns that it has no effect.
        Assert.EndsWith("That affix isn't coded yet, so it does nothing.", TestGame.Run("lla-affix TestUncoded"));
        // Tidy is not in a finally block here, so a failed assertion leaves the spawned drops in
        // the world.
        W.Tidy(world);
    }
}
