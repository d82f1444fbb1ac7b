/*
 * Tests the enemy features end to end in the simulated game. Each test opens an Arena and spawns
 * creatures through TestGame.Creature, sometimes filling their ZDO first as a peer's data would
 * arrive. It then advances frames or seconds with Engine and checks ZDO keys, stats, hover names,
 * chat lines and new game objects. The Arena must be created first and disposed at the end of the
 * test. Its constructor installs an editable copy of enemies.yml, sets noon, feeds and refills the
 * local player and seeds Random, and Dispose undoes all of this. LLA_Stars holds stars plus one,
 * the same number as the level, so 4 means three stars.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LegendaryLoot.Core;
using LegendaryLoot.Data;
using LegendaryLoot.Enemies;
using UnityEngine;
using Xunit;

namespace LegendaryLoot.Tests;

public class EnemyTests
{
    /// <summary>A fresh copy of enemies.yml to edit, the creatures and drops made meanwhile
    /// removed, and the settings and the time of day put back afterwards.</summary>
    private sealed class Arena : IDisposable
    {
        /// <summary>
        /// The enemy data in force before the test. Dispose puts it back into DataStore.Enemies.
        /// </summary>
        readonly EnemyFile _saved;
        /// <summary>
        /// Every game object present once the leftover creatures are gone. Dispose removes only
        /// root objects that are not in this set, so anything that existed before the test
        /// survives.
        /// </summary>
        readonly HashSet<GameObject> _before;
        /// <summary>
        /// The network time at the start. Dispose restores it so that time advanced by
        /// Engine.Seconds does not carry over into the next test.
        /// </summary>
        readonly double _netTime;
        /// <summary>
        /// The same object that DataStore.Enemies points to, so tests that edit it after
        /// construction change the live settings directly.
        /// </summary>
        public readonly EnemyFile Data;
        public static Player Me => Player.m_localPlayer;

        public Arena()
        {
            TestGame.Start();
            _saved = DataStore.Enemies;
            // Creatures left by other areas' tests (events, hunts) would count here.
            foreach (var c in Character.GetAllCharacters().ToList())
                if (c != Me) ZNetScene.instance.Destroy(c.gameObject);
            // This frame processes the destroys above before the snapshot is taken, so the
            // snapshot does not include the removed creatures.
            Engine.Frame();
            _before = new HashSet<GameObject>(Engine.GameObjects);
            _netTime = ZNet.instance.GetTimeSeconds();
            Data = TestGame.ReadData<EnemyFile>("enemies.yml");
            // Prepare runs before the data is installed. The Excluded case of
            // WhoRollsStarsAndHowMany calls it again after changing the list, so an edit to
            // Excluded needs a new Prepare.
            Data.Prepare();
            DataStore.Enemies = Data;
            // At 0.5 the day is well clear of night: the night test treats 0.8 as night and 0.3 as
            // day. This keeps night bonuses out of damage and health figures.
            EnvMan.instance.SetDayFraction(0.5f);
            Me.m_foods.Add(Food);
            // A frame passes so the player's maxima include the food before health, stamina and
            // eitr are filled. The tests rely on 100 health, 125 stamina and 60 eitr, for example
            // 125 × 0.15 = 18.75 stamina for Exhausting.
            Engine.Frame();
            Me.SetHealth(Me.GetMaxHealth());
            Me.AddStamina(999f);
            Me.AddEitr(999f);
            // A fixed seed makes chance rolls and affix picks repeat from run to run. The poison
            // and night-drop tests reseed on their own.
            UnityEngine.Random.InitState(1);
        }

        /// <summary>100 health, 125 stamina and 60 eitr while it lasts.</summary>
        static readonly Player.Food Food = new() { m_name = "test", m_health = 75f, m_stamina = 50f, m_eitr = 60f };

        public void Dispose()
        {
            DataStore.Enemies = _saved;
            // The value is reset unconditionally because the enemy-count test raises it to 2.
            Plugin.EnemyCount.Value = 1f;
            ZNet.instance.SetNetTime(_netTime);
            TestGame.CleanUp();
            Me.m_inBed = false;
            Me.m_foods.Remove(Food);
            // Max health is recomputed after the food is removed, so the refill below does not use
            // the food's higher maximum.
            Me.SetupMaxHealth();
            Me.SetHealth(Me.GetMaxHealth());
            // The Frost-infused attack leaves a three-second frost effect on the player. Without
            // this line it would carry into the next test.
            Me.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectFrost);
            Me.AddStamina(999f);
            Me.AddEitr(999f);
            // Only new root objects are handled, and their children go with them. Networked
            // objects go through ZNetScene.Destroy. Of the others, only effects (names containing
            // fx_) and zone controllers with a SpawnSystem are destroyed, and the rest are left
            // alone.
            foreach (GameObject go in Engine.GameObjects)
                if (go != null && !_before.Contains(go) && go.transform.parent == null && go != Me.gameObject)
                {
                    if (go.GetComponent<ZNetView>() != null) ZNetScene.instance.Destroy(go);
                    else if (go.name.Contains("fx_") || go.GetComponent<SpawnSystem>() != null) UnityEngine.Object.Destroy(go);
                }
            // This frame processes the destroys so the next test starts without them.
            Engine.Frame();
        }

        /// <summary>The creature as a spawn makes it: awake now, started on the next frame. The
        /// ZDO can be filled in between, as a peer would receive it.</summary>
        /// <summary>A creature whose stars and affixes were rolled already.</summary>
        public static Character Spawn(string prefab, int stars, string affixes, Vector3 at = default) =>
            TestGame.Creature(prefab, at == default ? new Vector3(3, 0, 0) : at, z => { z.Set("LLA_Stars", stars + 1); z.Set("LLA_Aff", affixes); }, stars + 1);
    }

    /// <summary>
    /// Dead characters are left out, so a split parent or a killed unique is not counted among the
    /// living creatures of a prefab.
    /// </summary>
    static List<Character> Creatures(string prefab) =>
        Character.GetAllCharacters().Where(c => c != null && !c.IsDead() && Utils.GetPrefabName(c.gameObject) == prefab).ToList();

    [Fact]
    public void StarsAndAffixesAreRolledOnceWhenACreatureStartsAndAppliedFromItsZdoOnEveryPeer()
    {
        using var w = new Arena();
        // With both chances at 100, a star and an infusion are always rolled. With one effect and
        // one infusion to choose from, the affix string can only be "Quick,Fire-infused".
        w.Data.StarChance = 100;
        w.Data.InfusionChance = 100;
        w.Data.Effects = new() { ["Quick"] = new() };
        w.Data.Infusions = new() { ["Fire-infused"] = new() };
        var prefab = ZNetScene.instance.GetPrefab("Greydwarf");

        // In the Black Forest (1000-2000 m out) the cap is 3 stars; from 3 stars on it grows.
        var c = TestGame.Creature("Greydwarf", new Vector3(1500, 0, 0));
        ZDO zdo = c.m_nview.GetZDO();
        // Three stars, the Black Forest cap, are stored as 4, and the level matches.
        Assert.Equal(4, zdo.GetInt("LLA_Stars"));
        Assert.Equal(4, c.GetLevel());
        Assert.Equal("Quick,Fire-infused", zdo.GetString("LLA_Aff"));
        Assert.Equal(Vector3.one * 1.3f, c.transform.localScale);
        // The run speed is 1.4 times the prefab's value. Scale, speed, resistances and the glow
        // light all follow from the rolled stars and affixes.
        Assert.Equal(prefab.GetComponent<Character>().m_runSpeed * 1.4f, c.m_runSpeed, 3);
        Assert.Equal(HitData.DamageModifier.Resistant, c.m_damageModifiers.m_fire);
        Assert.Equal(HitData.DamageModifier.Weak, c.m_damageModifiers.m_frost);
        Assert.Equal(new Color(1f, 0.35f, 0.10f), c.transform.Find("LLA_InfusionGlow").GetComponent<Light>().color);

        // Another peer owns this one and has rolled it: it is applied as stored, never rerolled.
        var d = TestGame.Creature("Greydwarf", new Vector3(3, 0, 0), z =>
        {
            z.SetOwner(12345L);
            z.Set("LLA_Stars", 2);
            z.Set("LLA_Aff", "Curious,Aggressive,Frost-infused");
        });
        var ai = d.GetComponent<MonsterAI>();
        var pai = prefab.GetComponent<MonsterAI>();
        Assert.Equal(2, d.m_nview.GetZDO().GetInt("LLA_Stars"));
        // The stored affixes show up as doubled view and hearing ranges, half the minimum attack
        // interval, attack speed 1.25, frost resistance and fire weakness.
        Assert.Equal(pai.m_viewRange * 2f, ai.m_viewRange, 3);
        Assert.Equal(pai.m_hearRange * 2f, ai.m_hearRange, 1);
        Assert.Equal(pai.m_minAttackInterval * 0.5f, ai.m_minAttackInterval, 3);
        Assert.Equal(1.25f, EnemyScaling.Of(d).AttackSpeed);
        Assert.Equal(HitData.DamageModifier.Resistant, d.m_damageModifiers.m_frost);
        Assert.Equal(HitData.DamageModifier.Weak, d.m_damageModifiers.m_fire);
        // The frost aura plays around it near the player, and follows it.
        Engine.Frame();
        Assert.NotNull(d.transform.Find("fx_Potion_frostresist(Clone)"));
        // At one star the scale stays at one; by the Black Forest comment above, size grows only
        // from three stars.
        Assert.Equal(Vector3.one, Creatures("Greydwarf").Single(x => x == d).transform.localScale);
    }

    [Theory]
    [InlineData("Tamed")]
    [InlineData("Excluded")]
    [InlineData("Summon")]
    [InlineData("Quest")]
    [InlineData("Hunt")]
    [InlineData("Apex")]
    public void WhoRollsStarsAndHowMany(string kind)
    {
        using var w = new Arena();
        w.Data.StarChance = 100;
        w.Data.Effects.Clear();
        w.Data.Infusions.Clear();
        // The entry is lower-case, yet it is expected to exclude the prefab Greyling.
        if (kind == "Excluded") { w.Data.Excluded = new() { "greyling" }; w.Data.Prepare(); }
        var c = TestGame.Creature("Greyling", new Vector3(3, 0, 0), z =>
        {
            if (kind == "Tamed") z.Set(ZDOVars.s_tamed, true);
            if (kind == "Summon") z.Set("LLA_Summon", true);
            if (kind == "Quest") { z.Set("LLA_Quest", "hunt"); z.Set("level", 4); }
            if (kind == "Hunt") z.Set("LLA_HuntStars", 5);
            if (kind == "Apex") z.Set("LLA_Apex", true);
        });
        // A value of 0 means nothing was stored. Tamed, excluded and summoned creatures roll no
        // stars even with StarChance at 100.
        int stored = c.m_nview.GetZDO().GetInt("LLA_Stars");
        // Meadows caps natural stars at 2; a quest target keeps its own level, a contract its
        // stars, and an apex gets the hunt's star bonus on top.
        int expected = kind switch { "Quest" => 4, "Hunt" => 5, "Apex" => 3 + DataStore.Events.Hunted.StarBonus, _ => 0 };
        Assert.Equal(expected, stored);
        // Only the apex also checks that the level matches the stored stars.
        if (kind == "Apex") Assert.Equal(expected, c.GetLevel());
    }

    [Theory]
    [InlineData(0f, "")]
    [InlineData(1500f, "Curious")]
    public void AnEffectNeedsItsStarsItsBiomeAndAWeight(float x, string picked)
    {
        using var w = new Arena();
        w.Data.StarChance = 100;
        // MaxStars 1 overrides the biome caps, so both positions store 2 (one star).
        w.Data.MaxStars = 1;
        w.Data.Infusions.Clear();
        // Quick needs 2 stars and is out at one star. Armored has weight 0 and is never picked.
        // Curious needs biome 1, so it is picked at 1500 m but not at the centre, where nothing
        // qualifies and the string stays empty.
        w.Data.Effects = new()
        {
            ["Quick"] = new() { ["minStars"] = 2 },
            ["Armored"] = new() { ["weight"] = 0 },
            ["Curious"] = new() { ["minBiome"] = 1 },
        };
        var c = TestGame.Creature("Greyling", new Vector3(x, 0, 0));
        Assert.Equal(2, c.m_nview.GetZDO().GetInt("LLA_Stars"));
        Assert.Equal(picked, c.m_nview.GetZDO().GetString("LLA_Aff"));
    }

    [Theory]
    [InlineData("Deadly")]
    [InlineData("Fire-infused")]
    [InlineData("Frost-infused")]
    [InlineData("Poison-infused")]
    [InlineData("Leeching")]
    [InlineData("Exhausting")]
    [InlineData("Sapping")]
    [InlineData("Rending")]
    [InlineData("Armored")]
    [InlineData("Splitting")]
    public void AffixedAttackersHurtThePlayerTheirWay(string affix)
    {
        using var w = new Arena();
        var me = Arena.Me;
        w.Data.Effects["Deadly"]["chance"] = 100;
        w.Data.Effects["Rending"]["chance"] = 100;
        // The attacker is a 3-star Greydwarf (level 4) two metres away. Deadly and Rending are set
        // to always proc.
        var c = Arena.Spawn("Greydwarf", 3, affix, new Vector3(2, 0, 0));
        if (affix == "Poison-infused")
        {
            // A seed whose first roll wins the cloud.
            int seed = Enumerable.Range(0, 1000).First(s => { UnityEngine.Random.InitState(s); return UnityEngine.Random.value < 0.1f; });
            UnityEngine.Random.InitState(seed);
        }
        // The attacker starts below full health so that the health it leeches shows.
        if (affix == "Leeching") c.SetHealth(20f);
        // This marks the current end of the message log, so SaidSince and SaidLines see only later
        // messages.
        int messages = TestGame.SaidMark();
        float before = me.GetHealth(), stamina = me.GetStamina(), eitr = me.GetEitr();

        // Armored and Splitting act when the creature is hit, so the player attacks instead of the
        // creature.
        if (affix == "Armored" || affix == "Splitting")
        {
            // At 5 health the 10-damage hit kills it, which triggers the split.
            if (affix == "Splitting") c.SetHealth(5f);
            TestGame.Hit(me, c, 10f);
        }
        else TestGame.Hit(c, me, 10f);

        float lost = before - me.GetHealth();
        switch (affix)
        {
            // Each case checks the result of one 10-damage hit. Deadly costs 15, and fire or frost
            // cost 12.5, with frost adding a 3-second frost effect. Leeching brings the attacker
            // from 20 to 22. Exhausting drains 125 × 0.15 = 18.75 stamina and Sapping drains 60 ×
            // 0.3 = 18 eitr.
            case "Deadly": Assert.Equal(15f, lost, 3); break;
            case "Fire-infused": Assert.Equal(12.5f, lost, 3); break;
            case "Frost-infused":
                Assert.Equal(12.5f, lost, 3);
                Assert.Equal(3f, me.GetSEMan().GetStatusEffect(SEMan.s_statusEffectFrost).m_ttl);
                break;
            case "Poison-infused":
                Assert.Equal(15f, lost, 3);
                Assert.Contains(Engine.GameObjects, g => g != null && g.name == "vfx_blob_attack(Clone)");
                break;
            case "Leeching": Assert.Equal(22f, c.GetHealth(), 3); break;
            case "Exhausting": Assert.Equal(125f * 0.15f, stamina - me.GetStamina(), 3); break;
            case "Sapping": Assert.Equal(60f * 0.3f, eitr - me.GetEitr(), 3); break;
            case "Rending":
                Assert.Contains("You're bleeding!", TestGame.SaidSince(messages));
                float hurt = me.GetHealth();
                Engine.Seconds(5.5f, 0.25f);
                // 10% of max health over 5 s (a regeneration tick may land meanwhile).
                Assert.InRange(hurt - me.GetHealth(), 7.4f, 10.01f);
                break;
            // The player's 10 damage arrives as 7.5 on an armoured creature.
            case "Armored": Assert.Equal(c.GetMaxHealth() - 7.5f, c.GetHealth(), 3); break;
            case "Splitting":
                Assert.True(c.IsDead());
                // A frame passes before the copies appear. They are level 2, which is less than
                // the parent's level 4, and they drop no loot.
                Engine.Frame();
                var copies = Creatures("Greydwarf");
                Assert.Equal(2, copies.Count);
                Assert.All(copies, x => Assert.Equal(2, x.GetLevel()));
                Assert.All(copies, x => Assert.True(EnemyScaling.NoLoot(x)));
                break;
        }
    }

    [Fact]
    public void AnAggressiveCreatureSwingsFasterUntilItsAttackEnds()
    {
        using var w = new Arena();
        var boss = (Humanoid)Arena.Spawn("Eikthyr", 1, "Aggressive");
        var body = boss.GetComponentInChildren<Animator>();
        Assert.True(boss.StartAttack(Arena.Me, false));
        Engine.Frame();
        // During the attack the animator runs at 1.25. After a second the attack has ended and the
        // speed is back at 1.
        Assert.Equal(1.25f, body.speed, 3);
        Engine.Seconds(1f);
        Assert.Equal((false, 1f), (boss.InAttack(), body.speed));
    }

    [Fact]
    public void RendingWaitsForItsCooldownPerAttacker()
    {
        using var w = new Arena();
        w.Data.Effects["Rending"]["chance"] = 100;
        var c = Arena.Spawn("Greydwarf", 1, "Rending");
        int messages = TestGame.SaidMark();
        TestGame.Hit(c, Arena.Me, 1f);
        TestGame.Hit(c, Arena.Me, 1f);
        // Two hits in a row give a single bleeding message because the second falls within the
        // cooldown. After 30.5 s the next hit bleeds again.
        Assert.Single(TestGame.SaidLines(messages), m => m == "You're bleeding!");
        Engine.Seconds(30.5f, 0.5f);
        TestGame.Hit(c, Arena.Me, 1f);
        Assert.Equal(2, TestGame.SaidLines(messages).Count(m => m == "You're bleeding!"));
    }

    [Fact]
    public void PoisonCloudsDoNotTriggerTheAttackersAffixesAgain()
    {
        using var w = new Arena();
        // The returned object undoes the file edit when the test ends. Only the cloud's chance
        // changes, from 10 to 100.
        using var file = TestGame.EditData("enemies.yml", t => t.Replace("Poison-infused: { extra: 50, chance: 10,", "Poison-infused: { extra: 50, chance: 100,"));
        var c = Arena.Spawn("Greydwarf", 1, "Poison-infused,Exhausting", new Vector3(2, 0, 0));
        float health = Arena.Me.GetHealth(), stamina = Arena.Me.GetStamina();
        TestGame.Hit(c, Arena.Me, 10f);
        // The loss of 15 health and 18.75 stamina match single Poison-infused and Exhausting hits.
        // If the cloud's damage re-applied Exhausting, the stamina drain would be larger.
        Assert.Equal(15f, health - Arena.Me.GetHealth(), 3);
        Assert.Equal(125f * 0.15f, stamina - Arena.Me.GetStamina(), 3);
    }

    [Theory]
    [InlineData("plain", "Greydwarf")]
    [InlineData("affix", "<color=#FFB347>Quick Curious</color> Greydwarf")]
    [InlineData("apex", "<color=#FFB347>Quick</color> <color=#FF5A36>Apex</color> Greydwarf")]
    [InlineData("unique", "<color=#D4AF37>Enraged Quick Greydwarf</color>")]
    [InlineData("boss", "<color=#FFB347>Enraged</color> Eikthyr <color=#FFB347>(2 stars)</color>")]
    public void HoverNamesCarryAffixStarApexAndUniqueTags(string kind, string name)
    {
        using var w = new Arena();
        // A stored 3 is two stars. Affixes take one colour tag, an apex adds its own tag, a unique
        // wraps its whole name in gold, and a boss shows its star count after the name.
        var c = TestGame.Creature(kind == "boss" ? "Eikthyr" : "Greydwarf", new Vector3(3, 0, 0), z =>
        {
            z.Set("LLA_Stars", 3);
            z.Set("LLA_Aff", kind switch { "plain" => "", "affix" => "Quick,Curious", "apex" => "Quick", _ => "Enraged,Quick" });
            if (kind == "boss") z.Set("LLA_Aff", "Enraged");
            z.Set("LLA_Apex", kind == "apex");
            z.Set("LLA_Unique", kind == "unique");
        });
        Assert.Equal(name, c.GetHoverName());
    }

    [Fact]
    public void LevelVisualsPastThePrefabsSetupsReuseTheLastOne()
    {
        using var w = new Arena();
        // Four stars give level 5. The prefab has fewer level setups than that, so the last one
        // (index 1) is enabled with scale 1.2.
        var c = Arena.Spawn("Greydwarf", 4, "");
        var look = c.GetComponentInChildren<LevelEffects>();
        Assert.Equal(5, c.GetLevel());
        Assert.Equal(Vector3.one * 1.2f, look.transform.localScale);
        Assert.True(look.m_levelSetups[1].m_enableObject.activeSelf);
    }

    [Fact]
    public void BossVariantsRollStarsAndBossAffixesWithHealthAndDamagePerStar()
    {
        using var w = new Arena();
        // Bosses use their own star chance. Eikthyr at x = 3 stores 3, which is two stars.
        w.Data.Bosses.StarChance = 100;
        w.Data.BossAffixes = new() { ["Enraged"] = new() { ["damage"] = 20 } };
        w.Data.Effects = new() { ["Quick"] = new(), ["Curious"] = new() };
        w.Data.Infusions.Clear();
        var boss = TestGame.Creature("Eikthyr", new Vector3(3, 0, 0));
        ZDO zdo = boss.m_nview.GetZDO();
        Assert.Equal(3, zdo.GetInt("LLA_Stars"));
        Assert.True(zdo.GetBool("LLA_Boss"));
        var affixes = zdo.GetString("LLA_Aff").Split(',');
        Assert.Equal("Enraged", affixes[0]);
        // The boss affix comes first, and the ordinary effects follow in either order.
        Assert.Equal(new[] { "Curious", "Quick" }, affixes.Skip(1).OrderBy(a => a));
        // +10% health and +5% damage per star.
        Assert.Equal(500f * 1.2f, boss.GetMaxHealth(), 2);
        Assert.Equal(boss.GetMaxHealth(), boss.GetHealth());
        float before = Arena.Me.GetHealth();
        TestGame.Hit(boss, Arena.Me, 10f);
        Assert.Equal(10f * 1.2f * 1.1f, before - Arena.Me.GetHealth(), 3);
    }

    [Theory]
    [InlineData("twin", 0.75f)]
    [InlineData("bossTwin", 0.5f)]
    [InlineData("eventBoss", 0f)]
    public void HealthMultipliersForTwinsAndEventBosses(string kind, float factor)
    {
        using var w = new Arena();
        bool boss = kind != "twin";
        var c = TestGame.Creature(boss ? "Eikthyr" : "Greyling", new Vector3(3, 0, 0), z =>
        {
            z.Set("LLA_Stars", 1);
            z.Set("LLA_Aff", "");
            z.Set("LLA_Boss", boss);
            // The twin link points at an id that no spawned creature has, yet the factor still
            // applies. An event boss gets a flag instead.
            if (kind != "eventBoss") z.Set("LLA_Twin", new ZDOID(1L, 999999U));
            else z.Set("LLA_EventBoss", true);
        });
        // This is called again after the ZDO is filled so the multipliers apply to max health.
        c.SetupMaxHealth();
        if (kind == "eventBoss")
        {
            // The factor is the Boss event's HealthPercent, raised to at least 1, divided by 100.
            // If there is no such event type it falls back to 0.5. An event boss also leaves no
            // global key when defeated.
            factor = DataStore.Events.Types.TryGetValue("Boss", out var type) && type != null ? Mathf.Max(1f, type.HealthPercent) / 100f : 0.5f;
            Assert.Equal("", c.m_defeatSetGlobalKey);
        }
        // One stored star means no per-star bonus, so max health is the base (500 for Eikthyr, 20
        // for Greyling) times the factor.
        Assert.Equal((boss ? 500f : 20f) * factor, c.GetMaxHealth(), 2);
    }

    [Fact]
    public void HealthGrowsPerExtraPlayerInRangeAndKeepsTheShare()
    {
        using var w = new Arena();
        var c = Arena.Spawn("Greyling", 0, "");
        c.SetHealth(10f);
        // The friend at 20 m counts as an extra player and the one at 200 m does not. One extra
        // player gives 20 × 1.3 = 26 max health. The 10/20 share of health is kept, so health
        // becomes 13.
        var friend = TestGame.OtherPlayer(4242, "Astrid", new Vector3(0, 0, 20));
        TestGame.OtherPlayer(4343, "Bjorn", new Vector3(0, 0, 200));
        Engine.Seconds(5.5f, 0.5f);
        Assert.Equal(1, c.m_nview.GetZDO().GetInt("LLA_Players"));
        Assert.Equal(20f * 1.3f, c.GetMaxHealth(), 2);
        Assert.Equal(13f, c.GetHealth(), 2);
        ZNetScene.instance.Destroy(friend.gameObject);
        Engine.Seconds(5.5f, 0.5f);
        Assert.Equal(0, c.m_nview.GetZDO().GetInt("LLA_Players"));
        Assert.Equal(20f, c.GetMaxHealth(), 2);
    }

    [Fact]
    public void TheUniqueTimerCountsDownPausesIsSavedAndTurnsTheNextNaturalSpawnUnique()
    {
        using var w = new Arena();
        var me = Arena.Me;
        // A 15-second timer is reported as 0.3 minutes (0.25 rounded). After 10.5 s, 4 to 5 s
        // should remain, stored in the player's custom data.
        Assert.Contains("Next unique enemy in 0.3 minutes outside bases and dungeons.", TestGame.Run("lla-uniqueenemy timer 15"));
        Engine.Seconds(10.5f, 0.5f);
        Assert.InRange(float.Parse(me.m_customData["LLA.uniqueTimer"], System.Globalization.CultureInfo.InvariantCulture), 4f, 5f);
        // While the player is in bed, the timer pauses and is not ready. Five more seconds out of
        // bed finish it.
        me.m_inBed = true;
        Engine.Seconds(10f, 0.5f);
        Assert.False(UniqueEnemies.Ready);
        Assert.Contains("(paused here)", TestGame.Run("lla-uniqueenemy timer"));
        me.m_inBed = false;
        Engine.Seconds(5f, 0.5f);
        Assert.True(UniqueEnemies.Ready);
        Assert.Contains("Unique enemy ready", TestGame.Run("lla-uniqueenemy timer"));

        // The zone's spawn list makes the next natural spawn, 40-80 m away.
        UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("_ZoneCtrl"));
        Engine.Frames(2);
        var unique = Creatures("Greydwarf").Single(c => c.m_nview.GetZDO().GetBool("LLA_Unique"));
        Assert.True(EnemyScaling.Of(unique).Unique);
        // The next natural spawn becomes a unique of at least level 3, and the timer restarts at
        // 20 to 40 minutes.
        Assert.True(unique.GetLevel() >= 3);
        Assert.False(UniqueEnemies.Ready);
        Assert.InRange(UniqueEnemies.MinutesLeft, 20f, 40f);
    }

    [Fact]
    public void DungeonSpawnersPickTheirUniquesAndRememberTheKill()
    {
        using var w = new Arena();
        // With the minimum and maximum both at 1, exactly one of the three spawners yields a
        // unique.
        w.Data.Uniques.DungeonMin = w.Data.Uniques.DungeonMax = 1;
        var spawners = new[] { 0f, 5f, 10f }.Select(x => UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Spawner_Skeleton"),
            new Vector3(x, 5000f, 6f), Quaternion.identity).GetComponent<CreatureSpawner>()).ToList();
        // The player and the spawners sit at height 5000, which the test treats as inside a
        // dungeon.
        Arena.Me.transform.position = new Vector3(0, 5000f, 0);
        Engine.Seconds(2.5f, 0.5f);
        var skeletons = Creatures("Skeleton");
        Assert.Equal(3, skeletons.Count);
        var unique = skeletons.Single(c => c.m_nview.GetZDO().GetBool("LLA_Unique"));
        Assert.True(EnemyScaling.Of(unique).Unique);
        ZDO source = ZDOMan.instance.GetZDO(unique.m_nview.GetZDO().GetZDOID("LLA_USrc"));
        Assert.Equal(1, source.GetInt("LLA_UPick"));
        // The unique's source spawner stores 1 and the other two store 2. After the unique is
        // killed, its source stores 3.
        Assert.Equal(new[] { 1, 2, 2 }, spawners.Select(s => s.m_nview.GetZDO().GetInt("LLA_UPick")).OrderBy(n => n));
        unique.SetHealth(1f);
        TestGame.Hit(Arena.Me, unique, 10f);
        Assert.Equal(3, source.GetInt("LLA_UPick"));
    }

    [Fact]
    public void UniqueEnemiesWearTheGoldLook()
    {
        using var w = new Arena();
        Assert.Contains("Spawned a 2-star unique Greydwarf: Enraged Quick.", TestGame.Run("lla-uniqueenemy greydwarf 2 enraged quick"));
        var c = Creatures("Greydwarf").Single();
        Engine.Frame();
        // The unique's first material is a copy named with "(LLA gold)" on the Standard shader. A
        // frame passes before it is checked.
        Material gold = c.GetComponentInChildren<SkinnedMeshRenderer>().sharedMaterials[0];
        Assert.Equal("Greydwarf_mat (LLA gold)", gold.name);
        Assert.Equal("Standard", gold.shader.name);
        ColorUtility.TryParseHtmlString("#FFD15A", out Color want);
        Assert.Equal(want, gold.GetColor("_Color"));
        Assert.NotNull(c.transform.Find("LLA_UniqueGlow").GetComponent<Light>());
        Assert.NotNull(c.transform.Find("fx_Potion_fireresist(Clone)"));
        Assert.Equal("<color=#D4AF37>Enraged Quick Greydwarf</color>", c.GetHoverName());
    }

    [Theory]
    [InlineData("Twin")]
    [InlineData("Mending")]
    [InlineData("Black Hole")]
    [InlineData("Reflective")]
    [InlineData("Summoner")]
    public void UniqueBehavioursRunOnTheOwner(string affix)
    {
        using var w = new Arena();
        var me = Arena.Me;
        // These settings make Mending and Reflective always proc and make Black Hole pull every
        // second within 20 m.
        w.Data.BossAffixes["Mending"] = new() { ["chance"] = 100, ["duration"] = 2, ["percent"] = 50 };
        w.Data.BossAffixes["Black Hole"] = new() { ["interval"] = 1, ["range"] = 20 };
        w.Data.BossAffixes["Reflective"] = new() { ["chance"] = 100, ["percent"] = 30 };
        var c = TestGame.Creature("Greydwarf", new Vector3(10, 0, 0), z =>
        {
            z.Set("LLA_Stars", 3);
            z.Set("LLA_Aff", affix);
            z.Set("LLA_Unique", true);
        }, 3);
        Engine.Frame();
        int messages = TestGame.SaidMark();
        float health = me.GetHealth();
        switch (affix)
        {
            case "Twin":
                Engine.Frame();
                var pair = Creatures("Greydwarf");
                Assert.Equal(2, pair.Count);
                var twin = pair.Single(x => x != c);
                // The twins point at each other, the copy is flagged, and both get 120 × 0.75 = 90
                // max health.
                Assert.Equal(twin.m_nview.GetZDO().m_uid, c.m_nview.GetZDO().GetZDOID("LLA_Twin"));
                Assert.Equal(c.m_nview.GetZDO().m_uid, twin.m_nview.GetZDO().GetZDOID("LLA_Twin"));
                Assert.True(twin.m_nview.GetZDO().GetBool("LLA_TwinCopy"));
                Assert.Equal(120f * 0.75f, twin.GetMaxHealth(), 2);
                Assert.Equal(120f * 0.75f, c.GetMaxHealth(), 2);
                break;
            case "Mending":
                TestGame.Hit(me, c, 50f);
                // The 50-damage hit leaves 70. Within three seconds it heals back to 120, with a
                // healing effect.
                Assert.Equal(70f, c.GetHealth(), 2);
                Engine.Seconds(3f, 0.25f);
                Assert.Equal(120f, c.GetHealth(), 2);
                Assert.Contains(Engine.GameObjects, g => g != null && g.name == "vfx_Potion_health_medium(Clone)");
                break;
            case "Black Hole":
                Engine.Seconds(2f, 0.25f);
                // The player at the origin is not pulled while the creature is not alerted. Once
                // it is alerted, the player ends at (7.5, 0.1, 0), 2.5 m short of the creature at
                // x = 10.
                Assert.Equal(Vector3.zero, me.transform.position);
                c.GetComponent<BaseAI>().SetAlerted(true);
                Engine.Seconds(2f, 0.05f);
                Assert.Contains("You're pulled in!", TestGame.SaidSince(messages));
                Assert.Equal(new Vector3(7.5f, 0.1f, 0f), me.transform.position);
                break;
            case "Reflective":
                TestGame.Hit(me, c, 10f);
                // 30% of the 10 damage, that is 3, comes back to the player.
                Assert.Equal(3f, health - me.GetHealth(), 3);
                Assert.Contains("Damage reflected!", TestGame.SaidSince(messages));
                break;
            default:
                // Losing 50 of 120 health calls two level-2 adds that are alerted and drop no
                // loot, and the summon stage becomes 1.
                TestGame.Hit(me, c, 50f);
                Engine.Frame();
                var adds = Creatures("Greydwarf").Where(x => x != c).ToList();
                Assert.Equal(2, adds.Count);
                Assert.All(adds, a => Assert.Equal(2, a.GetLevel()));
                Assert.All(adds, a => Assert.True(EnemyScaling.NoLoot(a) && a.GetComponent<BaseAI>().IsAlerted()));
                Assert.Equal(1, c.m_nview.GetZDO().GetInt("LLA_SumStage"));
                break;
        }
    }

    [Fact]
    public void EveryBossOfTheCatalogueCallsItsAddsAsASummoner()
    {
        using var w = new Arena();
        foreach (var prefab in Content.Prefabs.Where(p => p.GetComponent<Character>() is { m_boss: true }))
        {
            var boss = TestGame.Creature(prefab.name, new Vector3(10, 0, 0), z => { z.Set("LLA_Stars", 1); z.Set("LLA_Aff", "Summoner"); z.Set("LLA_Boss", true); });
            // A hit of 40% of max health is enough to call the adds. Each boss's two adds must
            // come from its Bosses.Adds list. All of them are destroyed before the next boss.
            TestGame.Hit(Arena.Me, boss, boss.GetMaxHealth() * 0.4f);
            Engine.Frame();
            var adds = Character.GetAllCharacters().Where(EnemyScaling.NoLoot).ToList();
            Assert.Equal(2, adds.Count);
            Assert.All(adds, a => Assert.Contains(Utils.GetPrefabName(a.gameObject), w.Data.Bosses.Adds[prefab.name]));
            Assert.All(adds, a => Assert.True(a.GetLevel() == 2 && a.GetComponent<BaseAI>().IsAlerted()));
            foreach (var c in adds.Append(boss)) ZNetScene.instance.Destroy(c.gameObject);
            Engine.Frame();
        }
    }

    [Fact]
    public void NightBringsItsMessagesAndStrongerCreatures()
    {
        using var w = new Arena();
        int messages = TestGame.SaidMark();
        // Time is advanced both before and after the change of day fraction, so the messages have
        // a chance to appear.
        Engine.Seconds(1.1f, 0.1f);
        EnvMan.instance.SetDayFraction(0.8f);
        Engine.Seconds(1.1f, 0.1f);
        Assert.Contains("Night falls.", TestGame.SaidSince(messages));
        Assert.True(Night.Active);
        var c = Arena.Spawn("Greyling", 0, "");
        float health = Arena.Me.GetHealth();
        TestGame.Hit(c, Arena.Me, 10f);
        // At night the Greyling's 10 damage hurts the player for 13. The player's 13 damage takes
        // only 10 from the Greyling.
        Assert.Equal(13f, health - Arena.Me.GetHealth(), 3);
        TestGame.Hit(Arena.Me, c, 13f);
        Assert.Equal(10f, c.GetMaxHealth() - c.GetHealth(), 3);
        EnvMan.instance.SetDayFraction(0.3f);
        Engine.Seconds(1.1f, 0.1f);
        Assert.Contains("Dawn breaks.", TestGame.SaidSince(messages));
    }

    [Fact]
    public void NightDropsRollBetterTiers()
    {
        using var w = new Arena();
        using var unique = TestGame.Setting(Plugin.UniqueChance, UniqueChancePreset.Off);
        w.Data.Night.Quality = 100000;
        int Best(float dayFraction)
        {
            EnvMan.instance.SetDayFraction(dayFraction);
            var before = new HashSet<GameObject>(Engine.GameObjects);
            // The same kind of creature is killed with the same seed, once at night and once by
            // day. The only difference is the night quality bonus on drop tiers.
            var c = TestGame.Creature("Greyling", new Vector3(3, 0, 40), z => { z.Set("LLA_Stars", 2); z.Set("LLA_Unique", true); }, 2);
            UnityEngine.Random.InitState(7);
            TestGame.Hit(Arena.Me, c, 1000f);
            Engine.Frame();
            return Engine.GameObjects.Where(g => g != null && !before.Contains(g) && g.GetComponent<ItemDrop>()?.m_itemData.GetMagic() != null)
                .Max(g => (int)g.GetComponent<ItemDrop>().m_itemData.GetMagic().Tier);
        }
        Assert.True(Best(0.8f) > Best(0.3f));
    }

    [Fact]
    public void EnemyCountGivesSpawnListsSpawnAreasAndSpawnersMoreCreaturesAndRestoresThem()
    {
        using var w = new Arena();
        Plugin.EnemyCount.Value = 2f;
        // With EnemyCount at 2, every count doubles, so 3 becomes 6.
        Assert.Equal(6, EnemyCount.Multiply(3));

        // A spawn list: the entry's 2 greydwarfs in groups of 2 become up to 4 in groups of 4.
        var zone = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("_ZoneCtrl")).GetComponent<SpawnSystem>();
        var data = zone.m_spawners[0];
        data.m_groupSizeMin = 2;
        Engine.Frame();
        Assert.Equal(4, Creatures("Greydwarf").Count);
        // The spawn entry's settings read as before after the spawn, yet four creatures appeared.
        Assert.Equal((2, 2, 2), (data.m_maxSpawned, data.m_groupSizeMin, data.m_groupSizeMax));
        UnityEngine.Object.Destroy(zone.gameObject);
        foreach (var c in Creatures("Greydwarf")) ZNetScene.instance.Destroy(c.gameObject);

        // A nest with its 2 near still spawns a third.
        var nest = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Spawner_GreydwarfNest"), new Vector3(0, 0, 20), Quaternion.identity).GetComponent<SpawnArea>();
        Arena.Spawn("Greydwarf", 0, "", new Vector3(1, 0, 20));
        Arena.Spawn("Greydwarf", 0, "", new Vector3(-1, 0, 20));
        // A spawn timer of 100 makes the nest spawn at once. Its limits read as normal, yet a
        // third creature joins the two near it.
        nest.m_spawnTimer = 100f;
        Engine.Seconds(2f, 0.5f);
        Assert.Equal(3, Creatures("Greydwarf").Count);
        Assert.Equal((2, 6), (nest.m_maxNear, nest.m_maxTotal));

        // A spawn point makes one more beside its own, at the same level.
        var point = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Spawner_Skeleton"), new Vector3(0, 0, -20), Quaternion.identity).GetComponent<CreatureSpawner>();
        point.m_minLevel = point.m_maxLevel = 2;
        Engine.Seconds(2f, 0.5f);
        var skeletons = Creatures("Skeleton");
        Assert.Equal(2, skeletons.Count);
        // The extra skeleton points back at its spawner through LLA_ExtraOf, and both have the
        // spawner's level 2.
        Assert.Single(skeletons, s => s.m_nview.GetZDO().GetZDOID("LLA_ExtraOf") == point.m_nview.GetZDO().m_uid);
        Assert.All(skeletons, s => Assert.Equal(2, s.GetLevel()));
    }

    [Fact]
    public void ConsoleSpawnsEnemiesUniquesAndBossesAndExplainsWrongArguments()
    {
        using var w = new Arena();
        // The arguments are stars, count, creature and affixes. Four stars give level 5.
        Assert.Equal("Spawned 3 4-star Greydwarf: Fire-infused; Fire-infused; Fire-infused.", TestGame.Run("lla-enemy 4 3 greydwarf fire-infused"));
        var spawned = Creatures("Greydwarf");
        Assert.Equal(3, spawned.Count);
        Assert.All(spawned, c => Assert.Equal(new[] { "Fire-infused" }, EnemyScaling.Of(c).Affixes));
        Assert.All(spawned, c => Assert.Equal(5, c.GetLevel()));
        Assert.StartsWith("Usage: lla-enemy <stars>", TestGame.Run("lla-enemy greydwarf"));
        Assert.Equal("'wolfy' isn't a creature or an enemy affix.", TestGame.Run("lla-enemy 2 wolfy"));

        Assert.Equal("Spawned a 1-star unique Greyling: Black Hole Quick.", TestGame.Run("lla-uniqueenemy greyling 1 blackhole quick"));
        Assert.StartsWith("Usage: lla-uniqueenemy <creature>", TestGame.Run("lla-uniqueenemy 3"));

        Assert.Equal("Spawned a 2-star Eikthyr: Twin Quick.", TestGame.Run("lla-boss eikthyr 2 twin quick"));
        var boss = Creatures("Eikthyr").First(b => b.m_nview.GetZDO().GetZDOID("LLA_Twin") != ZDOID.None);
        // One of the two twin Eikthyrs has 500 × 1.2 (two stars) × 0.5 (boss twin) = 300 max
        // health.
        Assert.Equal(500f * 1.2f * 0.5f, boss.GetMaxHealth(), 2);
        Assert.Equal(2, Creatures("Eikthyr").Count);
        Assert.StartsWith("Usage: lla-boss <boss>", TestGame.Run("lla-boss 2"));
        Assert.StartsWith("'greydwarf' isn't a boss", TestGame.Run("lla-boss greydwarf"));
    }
}
