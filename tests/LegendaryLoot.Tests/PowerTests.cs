/*
 * Tests for the power system, run against a powers.yml of test-only affixes. The fixture writes
 * that file once for the class and keeps its load log. Most of its T_ powers count their own
 * firings in n_ buffs. H equips magic items, spawns creatures, sends blows and clears state
 * between tests. Each test equips affixes, then checks damage dealt, counters, spawned objects and
 * status effects. xUnit builds the fixture once per class and a fresh PowerTests for every test,
 * and H.Reset runs both before and after each test.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LegendaryLoot.Core;
using LegendaryLoot.Data;
using LegendaryLoot.Effects;
using LegendaryLoot.Powers;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace LegendaryLoot.Tests;

/// <summary>
/// Writes the powers the tests use into powers.yml, as an admin would, and restores the file
/// afterwards; meanwhile enemies spawn unscaled and the player has a meal in them.
/// </summary>
public sealed class PowersFixture : IDisposable
{
    /// <summary>
    /// Every trigger name. Powers() gives T_Trig one power per entry, each adding to its own
    /// n_&lt;trigger&gt; counter, and the trigger test reads those counters back under the same
    /// names.
    /// </summary>
    public static readonly string[] Triggers = { "passive", "onHit", "whenHit", "onLethal", "onBlock", "onParry", "onKill", "onDodge", "every", "onShoot", "onAttack" };
    /// <summary>
    /// Each condition key with a value that the "met" setup in ConditionsGatePowers satisfies. T_If
    /// gets one onHit power per key, counting into n_&lt;key&gt;, so the keys double as counter
    /// names. That test compares the keys that fired with an expected sequence, so entry order
    /// matters.
    /// </summary>
    public static readonly Dictionary<string, string> Conditions = new()
    {
        ["notBoss"] = "true", ["targetBoss"] = "true", ["targetMinStars"] = "1", ["targetBelowHealth"] = "50", ["targetFullHealth"] = "true",
        ["targetStaggered"] = "true", ["targetSlowed"] = "true", ["firstHitBelowHealth"] = "50", ["selfBelowHealth"] = "50",
        ["selfStaminaAbove"] = "50", ["selfMoving"] = "true", ["selfStillFor"] = "2", ["fromBehind"] = "true", ["secondaryAttack"] = "true",
        ["weaponDamage"] = "fire", ["comboHit"] = "2", ["inCombat"] = "25", ["targetRooted"] = "true", ["thrown"] = "true",
    };

    /// <summary>A power effect that counts its firings in the buff n_name.</summary>
    static string Counter(string name) => $"{{ type: buff, stat: n_{name}, value: 1, duration: 999, maxStacks: 999 }}";

    /// <summary>
    /// Builds the YAML in full. T_Trig and T_If are generated from the two tables, and the rest is
    /// a raw literal where {{…}} interpolates the counter effect. onLethal also gets preventDeath,
    /// so the killing blow in the trigger test leaves the player alive for the triggers after it.
    /// Each T_Bad entry carries exactly one unknown word for the load-log checks.
    /// </summary>
    static string Powers() => "affixes:\n" +
        "  T_Trig:\n" + string.Concat(Triggers.Select(t =>
            $"    - {{ trigger: {t}, every: 1, effects: [{Counter(t)}{(t == "onLethal" ? ", { type: preventDeath }" : "")}] }}\n")) +
        "  T_If:\n" + string.Concat(Conditions.Select(c => $"    - {{ trigger: onHit, conditions: {{ {c.Key}: {c.Value} }}, effects: [{Counter(c.Key)}] }}\n")) +
        $$"""
          T_Limits:
            - { trigger: onHit, cooldown: 5, charges: 2, effects: [{{Counter("cd")}}] }
            - { trigger: onHit, conditions: { everyN: 3 }, effects: [{{Counter("n")}}] }
            - { trigger: onHit, chance: "X/2", effects: [{{Counter("chance")}}] }
            - { trigger: every, every: "1-2", effects: [{{Counter("every")}}] }
          T_BadTrigger: [{ trigger: onSneeze, effects: [{ type: heal }] }]
          T_BadEffect: [{ trigger: onHit, effects: [{ type: heal }] }, { trigger: onHit, effects: [{ type: explode }] }]
          T_BadCondition: [{ trigger: onHit, conditions: { whileSinging: true }, effects: [{ type: heal }] }]
          T_NoCrit: [{ effects: [{ type: stat, stat: CritChance, value: -100 }] }]
          T_Add: [{ trigger: onHit, effects: [{ type: addDamage, percent: 50 }] }]
          T_Sneak: [{ trigger: onHit, effects: [{ type: sneakDamage }] }]
          T_Backstab: [{ trigger: onHit, effects: [{ type: backstabBonus, percent: 100 }] }]
          T_Crit: [{ trigger: onHit, effects: [{ type: forceCrit }] }]
          T_CurHp: [{ trigger: onHit, effects: [{ type: currentHealthDamage, percent: 10 }] }]
          T_Elem: [{ trigger: onHit, effects: [{ type: elementalDamage, damageType: fire, percent: 50 }] }]
          T_Coin: [{ trigger: onHit, effects: [{ type: coinDamage, max: 50, scale: 100 }] }]
          T_Gain: [{ trigger: onHit, effects: [{ type: heal, percentOfDamage: 50 }, { type: stamina, amount: 5 }, { type: adrenaline, amount: 10 }] }]
          T_Meteor: [{ trigger: onHit, cooldown: 10, effects: [{ type: meteor, percentOfDamage: 200 }] }]
          T_Guard: [{ trigger: whenHit, effects: [{ type: reflect, percentOfDamage: 50 }, { type: reduceDamage, percent: 50 }] }]
          T_Debuffs:
            - trigger: onHit
              effects:
                - { type: slow, percent: 30, duration: 5 }
                - { type: paralyze, duration: 5 }
                - { type: bleed, percentOfDamage: 100, duration: 2 }
                - { type: vulnerable, percent: 50, duration: 5 }
                - { type: drain, heal: 50, duration: 5 }
          T_Buffs:
            - { trigger: onHit, effects: [{ type: buff, stat: damage, value: 50, duration: 30 }, { type: buff, stat: berserk, value: 1, duration: 30 }, { type: buff, stat: damageTaken, value: 100, duration: 30 }] }
            - { trigger: onDodge, effects: [{ type: buff, stat: immune, value: 1, duration: 1 }] }
            - { trigger: onLethal, effects: [{ type: preventDeath }] }
          T_FireProof: [{ effects: [{ type: immunity, to: Burning }] }]
          T_Nova: [{ trigger: onHit, effects: [{ type: nova, at: target, radius: 3, amount: 6, damageType: fire, fx: fire }] }]
          T_Strike: [{ trigger: onHit, effects: [{ type: strike, amount: 5 }] }]
          T_Chain: [{ trigger: onHit, effects: [{ type: chainLightning, percentOfDamage: 50, jumps: 2, range: 6 }] }]
          T_Around: [{ trigger: onHit, effects: [{ type: slowNearby, radius: 5, percent: 40, duration: 5 }, { type: root, radius: 5, duration: 5 }, { type: zone, radius: 5, duration: 2, value: 20 }] }]
          T_Aura: [{ effects: [{ type: slowAura, radius: 5, percent: 40 }] }]
          T_Pierce: [{ trigger: onShoot, effects: [{ type: pierce, max: 2, falloff: 50 }] }]
          T_Explode: [{ trigger: onShoot, effects: [{ type: explosive, percent: 50, radius: 3 }] }]
          T_Split: [{ trigger: onShoot, effects: [{ type: split, count: 3, percent: 50 }] }]
          T_Lob: [{ trigger: onHit, effects: [{ type: lob, item: BombOoze }] }]
          T_Windfury: [{ trigger: onHit, effects: [{ type: extraAttack, count: 2, fx: windfury }] }]
          T_Summon: [{ trigger: onHit, effects: [{ type: summon, max: 2, group: pack, duration: 3, damageMult: 0.5, healthMult: 2, scale: 1.5 }] }]
          T_Raven: [{ trigger: onHit, effects: [{ type: summon, at: target, group: ravens, duration: 60, weaponDamagePercent: 50, invulnerable: "true", look: raven }] }]
          T_LobSummon: [{ trigger: onHit, effects: [{ type: lob, item: BombOoze, summon: Wolf, duration: 60, max: 1 }] }]
          T_Burst: [{ trigger: onHit, effects: [{ type: storeBurst, percent: 50, delay: 1, radius: 3, sound: thrashersound.ogg }] }]
          T_Refund: [{ trigger: onAttack, effects: [{ type: refundCost, resource: eitr }] }]
          T_Escape: [{ trigger: whenHit, effects: [{ type: blink, distance: 8 }, { type: vanish, duration: 5, radius: 30, fx: poison, sound: mistcloaksound.ogg }] }]
          T_Body: [{ trigger: whenHit, effects: [{ type: shield, percentMaxHealth: 20 }] }, { effects: [{ type: stat, stat: TarSlowReduction, value: 40 }, { type: stat, stat: SwimSpeed, value: 50 }] }]
        """;

    /// <summary>
    /// Log text from the mark taken just before the edit to just after it, so it holds the load of
    /// the edited file and nothing else.
    /// </summary>
    public readonly string LoadLog;
    /// <summary>
    /// Handle from TestGame.EditData; Dispose disposes it last, after the game state it affects has
    /// been put back.
    /// </summary>
    readonly IDisposable _file;
    /// <summary>
    /// The enemy setting as found, so Dispose writes back whatever it was rather than assuming
    /// true.
    /// </summary>
    readonly bool _enemies;
    /// <summary>
    /// One food instance with fixed health, stamina and eitr. Dispose removes it by reference, so
    /// it must be this same object that was added.
    /// </summary>
    readonly Player.Food _meal = new() { m_name = "TestMeal", m_health = 100f, m_stamina = 50f, m_eitr = 50f };

    public PowersFixture()
    {
        TestGame.Start();
        // Mark taken before the edit so LoadLog starts at the reload of the new file.
        int mark = TestGame.LogMark();
        // The editor ignores the file's current text and returns Powers() in full.
        _file = TestGame.EditData("powers.yml", _ => Powers());
        LoadLog = TestGame.LogSince(mark);
        _enemies = DataStore.Enemies.Enabled;
        DataStore.Enemies.Enabled = false;
        // The meal raises the player's maxima for every test in the class; H.Reset refills up to
        // those maxima.
        Player.m_localPlayer.m_foods.Add(_meal);
        // One frame runs so the added meal and the edited data are picked up before the first test
        // starts.
        Engine.Frame();
    }

    public void Dispose()
    {
        // Teardown runs in reverse order of setup.
        DataStore.Enemies.Enabled = _enemies;
        // The ?. skips the meal when no local player exists at teardown.
        Player.m_localPlayer?.m_foods.Remove(_meal);
        _file.Dispose();
    }
}

/// <summary>The player's gear, the creatures and the blows of the power tests.</summary>
file static class H
{
    /// <summary>
    /// Read on every use, so after the logout test restores the player with SetLocalPlayer, the
    /// helpers follow the same player.
    /// </summary>
    public static Player P => Player.m_localPlayer;

    /// <summary>Equips an item with affixes written "Id:value,Id:value", or as the Unique.</summary>
    public static ItemDrop.ItemData Equip(string prefab, string affixes = "", string unique = null)
    {
        // Affix items are Legendary; giving a unique id makes the item that Unique instead, with
        // the same affix list still applied.
        var magic = new MagicItem { Tier = unique == null ? Tier.Legendary : Tier.Unique, UniqueId = unique };
        // Each "Id:value" entry splits on ':'. RemoveEmptyEntries lets callers write "" +
        // ",T_NoCrit:1" without producing an empty entry. The value parses with the invariant
        // culture, so "0.5" reads the same under any machine locale. Example: "T_Add:1,T_NoCrit:1"
        // yields two RolledAffix, each with value 1.
        foreach (string a in affixes.Split(',', StringSplitOptions.RemoveEmptyEntries))
            magic.Affixes.Add(new RolledAffix(a.Split(':')[0], float.Parse(a.Split(':')[1], CultureInfo.InvariantCulture)));
        var item = TestGame.Equip(prefab, magic);
        // One frame after equipping, so the item's stats and powers are in effect before the
        // caller acts.
        Engine.Frame();
        return item;
    }

    /// <summary>
    /// Creatures stand at height 0 at (x, z); level is passed through and gives the conditions test
    /// its starred wolf.
    /// </summary>
    public static Character Spawn(string prefab, float x, float z, int level = 0) => TestGame.Creature(prefab, new Vector3(x, 0f, z), level: level);

    /// <summary>A melee blow as an attack sends it: from the attacker, landing at the point.</summary>
    public static HitData Blow(Character from, Vector3 at, float slash)
    {
        // The direction runs from the attacker toward the landing point, which is what
        // side-of-body checks read. A player attacker marks the hit PlayerHit; any other attacker
        // marks it EnemyHit.
        var hit = new HitData { m_point = at, m_dir = (at - from.transform.position).normalized,
            m_hitType = from is Player ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit };
        // Only slash is set. Tests needing other damage types, a ranged flag or a backstab bonus
        // change the returned HitData before sending it.
        hit.m_damage.m_slash = slash;
        hit.SetAttacker(from);
        return hit;
    }

    /// <summary>The damage a blow from one to the other did.</summary>
    public static float Hit(Character from, Character to, float slash = 10f, HitData hit = null) =>
        TestGame.Hit(from, to, hit: hit ?? Blow(from, to.GetCenterPoint(), slash));

    /// <summary>
    /// Hit is the player striking a target; Struck is an attacker striking the player. Both default
    /// to 10 slash and return the damage done.
    /// </summary>
    public static float Hit(Character target, float slash = 10f) => Hit(P, target, slash);
    public static float Struck(Character attacker, float slash = 10f) => Hit(attacker, P, slash);
    /// <summary>
    /// Every firing of a counter power adds one stack of value 1 to n_&lt;name&gt;, so the buff
    /// total is the firing count. Rounding turns a float sum such as 2.9999 into 3.
    /// </summary>
    public static int Count(string counter) => Mathf.RoundToInt(Buffs.Get("n_" + counter));
    /// <summary>
    /// The null test uses Unity's overloaded equality, so objects already destroyed are skipped.
    /// </summary>
    public static List<GameObject> Named(string name) => Engine.GameObjects.Where(g => g != null && g.name == name).ToList();
    /// <summary>
    /// Unity names instantiated copies "&lt;prefab&gt;(Clone)". Tests snapshot this list before an
    /// action and Except it afterwards to find only the new copies.
    /// </summary>
    public static List<GameObject> Clones(string prefab) => Named(prefab + "(Clone)");
    /// <summary>
    /// All live summons, whoever owns them; tests expecting none use this to see that clearing
    /// worked.
    /// </summary>
    public static List<Character> Summoned() => Character.GetAllCharacters().Where(Summons.IsSummon).ToList();

    /// <summary>
    /// Matches clips by name prefix, so "ravenattack" finds a clip loaded from ravenattack.ogg.
    /// Returns the last matching source found, or null when none played such a clip.
    /// </summary>
    public static AudioSource Sound(string clip) =>
        Object.FindObjectsOfType<AudioSource>().LastOrDefault(s => s.played.Any(p => p.clip.name.StartsWith(clip)));

    /// <summary>Takes the gear off, removes what the tests made, and puts the player back as it was.</summary>
    public static void Reset()
    {
        // Drops any coins, including the 100 the coinDamage case adds, so coin-based damage starts
        // from the same purse.
        P.GetInventory().RemoveItem("$item_coins", 99999);
        // A lazy query, so projectiles are found only when the loop enumerates, after the summons
        // have been listed.
        var shots = Object.FindObjectsOfType<Projectile>().Select(p => p.gameObject);
        // Summons and projectiles go through ZNetScene so their networked objects are removed with
        // them.
        foreach (var go in Summoned().Select(s => s.gameObject).Concat(shots)) ZNetScene.instance.Destroy(go);
        Buffs.Clear();
        P.GetSEMan().RemoveAllStatusEffects();
        // Puts back the state tests set by hand. The velocity feeds selfMoving, the block timer
        // block and parry, and the attack fields comboHit and secondaryAttack; -1 is the same
        // no-block value the trigger test uses.
        P.m_body.velocity = Vector3.zero;
        P.m_blockTimer = -1f;
        P.m_dodgeInvincible = false;
        P.m_currentAttack = null;
        P.m_currentAttackIsSecondary = false;
        // Attack-speed and slow-aura tests change the player's animator speed, so it returns to 1.
        P.GetComponentInChildren<Animator>().speed = 1f;
        TestGame.CleanUp();
        // Health, stamina and eitr are refilled last, after gear and effects are gone, so every
        // test starts full.
        P.SetHealth(P.GetMaxHealth());
        P.AddStamina(999f);
        P.AddEitr(999f);
    }
}

/// <summary>
/// One instance per test; the shared fixture is injected, and IDisposable lets Reset run after the
/// test as well as before it.
/// </summary>
public class PowerTests : IClassFixture<PowersFixture>, IDisposable
{
    readonly PowersFixture _fixture;

    public PowerTests(PowersFixture fixture)
    {
        _fixture = fixture;
        // Resetting on entry as well as on exit keeps each test from depending on which test ran
        // before it.
        H.Reset();
    }

    public void Dispose() => H.Reset();

    static Player P => H.P;

    [Fact]
    public void PowersYmlIsCheckedEntryByEntryAndTheBuiltInPowersNameEverything()
    {
        string log = _fixture.LoadLog;
        // Each bad entry logs one line naming the affix and its unknown word. The next assertion
        // shows that such an affix is not registered at all.
        Assert.Contains("powers.yml: affix T_BadTrigger uses unknown trigger 'onSneeze', so it stays switched off.", log);
        Assert.Contains("powers.yml: affix T_BadEffect uses unknown effect 'explode', so it stays switched off.", log);
        Assert.Contains("powers.yml: affix T_BadCondition uses unknown condition 'whileSinging', so it stays switched off.", log);
        Assert.False(PowerStore.HasAffix("T_BadTrigger") || PowerStore.HasAffix("T_BadEffect") || PowerStore.HasAffix("T_BadCondition"));
        // Lowercase "t_trig" finds T_Trig, so affix lookup ignores case.
        Assert.True(PowerStore.HasAffix("t_trig"));
        // The totals line counts test and built-in powers together, matching the registry sizes.
        Assert.Contains($"Powers loaded: {PowerStore.Affixes.Count} affixes, {PowerStore.Uniques.Count} Uniques.", log);

        // The built-in powers, merged into the edited copy, all load and name every known word.
        Assert.DoesNotContain(log.Split('\n'), l => l.Contains("unknown") && !l.Contains(" T_Bad"));
        // "Built-in" here means every affix whose id does not start with T_, plus every Unique,
        // flattened to their powers.
        var builtIn = PowerStore.Affixes.Where(e => !e.Key.StartsWith("T_")).Concat(PowerStore.Uniques).SelectMany(e => e.Value).ToList();
        // SetEquals checks both directions for triggers, conditions and effects. Every known word
        // is used by some built-in power, and no built-in power uses a word outside the known
        // sets.
        Assert.True(PowerEngine.KnownTriggers.SetEquals(builtIn.Select(p => p.Trigger)));
        Assert.True(PowerEngine.KnownConditions.SetEquals(builtIn.SelectMany(p => p.Conditions.Keys)));
        Assert.True(PowerEngine.KnownEffects.SetEquals(builtIn.SelectMany(p => p.Effects).Select(e => e["type"])));
        // Every built-in power affix must also be a data affix with a Legendary range, so it can
        // actually roll on loot.
        foreach (string id in PowerStore.Affixes.Keys.Where(k => !k.StartsWith("T_")))
            Assert.NotNull(DataStore.AffixById.GetValueOrDefault(id)?.RangeFor(Tier.Legendary));
        // Every Unique with powers must have a Unique definition; the id is the failure message.
        foreach (string id in PowerStore.Uniques.Keys)
            Assert.True(DataStore.UniqueById.ContainsKey(id), id);
    }

    [Fact]
    public void EveryTriggerRunsThePowersOfTheEquippedItems()
    {
        H.Equip("ArmorLeatherChest", "T_Trig:1");
        H.Equip("AxeFlint");
        var wolf = H.Spawn("Wolf", 0f, 3f);
        // First onHit; the 1000-slash blow later makes the second.
        H.Hit(wolf, 1f);
        H.Struck(wolf, 1f);
        // A block timer of 0.5 counts as a block only. A timer of 0.1 counts as a block and a
        // parry, giving onBlock 2 and onParry 1.
        P.m_blockTimer = 0.5f;
        H.Struck(wolf, 1f);
        P.m_blockTimer = 0.1f;
        H.Struck(wolf, 1f);
        P.m_blockTimer = -1f;
        // Dodge invincibility during a blow fires onDodge; whenHit still fires for it and for the
        // blocked blows.
        P.m_dodgeInvincible = true;
        H.Struck(wolf, 1f);
        P.m_dodgeInvincible = false;
        // This blow is lethal. preventDeath on the same power undoes it, and the next line checks
        // the player is back at full health.
        H.Struck(wolf, 1000f);
        Assert.Equal(P.GetMaxHealth(), P.GetHealth());
        H.Hit(wolf, 1000f);
        // A kill reported by the peer that owns the creature, and one by another player.
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, "LLA_Kill", false, 0, P.GetZDOID(), Vector3.zero);
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, "LLA_Kill", false, 0, new ZDOID(99L, 1u), Vector3.zero);
        // One staff attack fires onAttack and onShoot once each. The 2.5 s afterwards also lets
        // the every: 1 power fire.
        H.Equip("StaffFireball");
        Assert.True(P.StartAttack(null, false));
        Engine.Seconds(2.5f);

        // The passive power's counter is read as a stat; 1 means it applies once, not once per
        // frame.
        Assert.Equal(1f, PlayerStats.Get(P, "n_passive"));
        // Expected counts from the calls above. onHit 2 comes from the two Hit calls, and whenHit
        // 5 from every Struck call. onLethal 1 is the 1000 blow. onBlock 2 and onParry 1 come from
        // the timers. onKill 2 is the kill and the own-id report, and onDodge 1 is the dodged
        // blow.
        Assert.Equal(new[] { 2, 5, 1, 2, 1, 2, 1 }, new[] { "onHit", "whenHit", "onLethal", "onBlock", "onParry", "onKill", "onDodge" }.Select(H.Count));
        Assert.Equal(new[] { 1, 1 }, new[] { "onShoot", "onAttack" }.Select(H.Count));
        // A range, because frame timing decides how many 1 s intervals fall in the test's run.
        Assert.InRange(H.Count("every"), 2, 4);
    }

    [Fact]
    public void CooldownChargesEveryNChanceAndEveryLimitHowOftenAPowerFires()
    {
        // A fixed seed makes the chance rolls repeat from run to run; the range still allows for
        // them.
        UnityEngine.Random.InitState(4);
        H.Equip("ArmorLeatherChest", "T_Limits:100");
        var wolf = H.Spawn("Wolf", 0f, 3f);
        // Over six hits, cooldown 5 with 2 charges fires twice and then waits, and everyN 3 fires
        // on the third and sixth hit.
        for (int i = 0; i < 6; i++) H.Hit(wolf, 1f);
        Assert.Equal(2, H.Count("cd"));
        Assert.Equal(2, H.Count("n"));
        Assert.InRange(H.Count("chance"), 1, 5);
        // Five seconds in 0.5 s steps covers the cooldown and gives back one charge, so the
        // seventh hit lifts cd to 3. The every "1-2" power also fires over that span.
        Engine.Seconds(5f, 0.5f);
        H.Hit(wolf, 1f);
        Assert.Equal(3, H.Count("cd"));
        Assert.InRange(H.Count("every"), 2, 5);
    }

    [Theory, InlineData(true), InlineData(false)]
    public void ConditionsGatePowers(bool met)
    {
        H.Equip("ArmorLeatherChest", "T_If:1");
        // The fire staff supplies weaponDamage fire; the axe does not.
        H.Equip(met ? "StaffFireball" : "AxeFlint");
        // 2.5 s of standing still is what selfStillFor 2 needs; the unmet branch breaks it by
        // moving for a frame.
        Engine.Seconds(2.5f);
        Character target;
        if (met)
        {
            // Level 2 meets targetMinStars 1. At 40% health the wolf is below 50% but not at full
            // health. Alerting it puts both sides in combat.
            target = H.Spawn("Wolf", 0f, 3f, level: 2);
            target.SetHealth(target.GetMaxHealth() * 0.4f);
            target.GetBaseAI().SetAlerted(true);
            // This paralyze is the only setup behind targetStaggered, targetSlowed and
            // targetRooted.
            Debuffs.Send(target, DebuffKind.Paralyze, 100f, 5f);
            // Player at 40% meets selfBelowHealth; stamina is still full from Reset, so
            // selfStaminaAbove also holds.
            P.SetHealth(P.GetMaxHealth() * 0.4f);
            // An attack in progress at combo level 1, marked secondary, stands in for comboHit and
            // secondaryAttack.
            P.m_currentAttack = new Attack { m_currentAttackCainLevel = 1 };
            P.m_currentAttackIsSecondary = true;
            P.m_body.velocity = Vector3.right * 3f;
        }
        else
        {
            // A boss at full health, so only targetBoss and targetFullHealth can pass.
            target = H.Spawn("Eikthyr", 0f, -3f);
            P.m_body.velocity = Vector3.right * 3f;
            Engine.Frame();
            P.m_body.velocity = Vector3.zero;
            // Drains stamina below 50, so selfStaminaAbove fails.
            P.UseStamina(999f);
        }
        int mark = TestGame.LogMark();
        H.Hit(target, 1f);
        // A second hit in the met case. firstHitBelowHealth must still count only once, as the
        // last assertion checks.
        if (met) H.Hit(target, 1f);
        // No condition value failed to parse.
        Assert.DoesNotContain("can't read", TestGame.LogSince(mark));

        string[] opposite = { "targetBoss", "targetFullHealth" };
        // Met expects every key except the two that need a boss at full health, and except thrown,
        // since nothing is thrown. Unmet expects only those two.
        var expected = met ? PowersFixture.Conditions.Keys.Except(opposite).Where(c => c != "thrown") : opposite;
        Assert.Equal(expected, PowersFixture.Conditions.Keys.Where(c => H.Count(c) > 0));
        if (met) Assert.Equal(1, H.Count("firstHitBelowHealth"));
    }

    /// <summary>
    /// T_NoCrit removes random crits, so each figure is exact from 10 slash. Add 50% gives 15, and
    /// backstab percent 100 gives 20. A forced crit gives 15, the same ×1.5 the club's heavy blow
    /// shows. CurHp adds 10% of the wolf's current health, giving 18, and Elem 50% fire gives 15.
    /// </summary>
    [Theory]
    [InlineData("", 10f)]
    [InlineData("T_Add:1", 15f)]
    [InlineData("T_Sneak:1", 40f)]
    [InlineData("T_Backstab:1", 20f)]
    [InlineData("T_Crit:1", 15f)]
    [InlineData("T_CurHp:1", 18f)]
    [InlineData("T_Elem:1", 15f)]
    [InlineData("T_Coin:1", 13.16f)]
    public void HitEffectsChangeTheDamageDealt(string affixes, float dealt)
    {
        H.Equip("AxeFlint", affixes + ",T_NoCrit:1");
        // Coins for the coinDamage case; Reset takes them away again.
        P.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Coins"), 100);
        var wolf = H.Spawn("Wolf", 0f, 3f);
        Assert.Equal(dealt, H.Hit(wolf, 10f), 2);
    }

    [Fact]
    public void HitsHealGiveStaminaAndAdrenalineCallMeteorsAndBlowsAreReflectedAndReduced()
    {
        H.Equip("AxeFlint", "T_Gain:1,T_Meteor:1,T_Guard:1,T_NoCrit:1");
        var wolf = H.Spawn("Wolf", 0f, 3f);
        // At 50 health the heal shows: 50% of the 10 dealt brings the player to 55.
        P.SetHealth(50f);
        P.UseStamina(50f);
        float stamina = P.GetStamina(), adrenaline = P.GetAdrenaline();
        var before = H.Clones("staff_fireball_projectile");
        H.Hit(wolf, 10f);
        Assert.Equal(55f, P.GetHealth(), 2);
        Assert.Equal(stamina + 5f, P.GetStamina(), 2);
        Assert.Equal(adrenaline + 10f, P.GetAdrenaline(), 2);

        // Exactly one new fireball projectile is the meteor. Its 200% of 10 splits into 12 fire
        // and 8 blunt, and it starts 22 up.
        var meteor = Assert.Single(H.Clones("staff_fireball_projectile").Except(before)).GetComponent<Projectile>();
        Assert.Equal(22f, meteor.transform.position.y, 1);
        Assert.Equal(12f, meteor.m_damage.m_fire, 3);
        Assert.Equal(8f, meteor.m_damage.m_blunt, 3);
        // Fine steps let it fall and land. 50 means the wolf lost 30: the 10 of the blow plus the
        // meteor's 20.
        Engine.Seconds(1.5f, 0.02f);
        Assert.Equal(50f, wolf.GetHealth(), 1);

        // reduceDamage 50 halves the 10 the player takes to 5, and reflect sends 5 back, leaving
        // the wolf at 45.
        Assert.Equal(5f, H.Struck(wolf, 10f), 2);
        Assert.Equal(45f, wolf.GetHealth(), 1);
    }

    [Fact]
    public void DebuffsReachTheTargetThroughItsRpcAndWearOff()
    {
        H.Equip("AxeFlint", "T_Debuffs:1,T_NoCrit:1");
        var wolf = H.Spawn("Wolf", 0f, 3f);
        P.SetHealth(50f);
        // 15 dealt. Drain heals the player by half the 10 slash, 50 to 55.
        Assert.Equal(15f, H.Hit(wolf, 10f), 2);
        Assert.Equal(55f, P.GetHealth(), 2);
        // Slow 30% shows as -0.3, and paralyze as -1, which also staggers.
        Assert.Equal(-0.3f, Debuffs.Get(wolf, DebuffKind.Slow).m_speedModifier, 3);
        Assert.Equal(-1f, Debuffs.Get(wolf, DebuffKind.Paralyze).m_speedModifier);
        Assert.True(wolf.IsStaggering());
        Assert.Equal("LLA_Vulnerable", Debuffs.Get(wolf, DebuffKind.Vulnerable).name);
        // A heal of 5 while drained leaves health at 65, so the heal is withheld.
        wolf.Heal(5f);
        Assert.Equal(65f, wolf.GetHealth(), 2);

        // After 2.5 s the bleed, 100% of the damage over 2 s, has taken the wolf from 65 to 50.
        Engine.Seconds(2.5f, 0.25f);
        Assert.Equal(50f, wolf.GetHealth(), 2);
        // Three more seconds pass the 5 s durations, so every status effect is gone and a heal of
        // 5 lands in full.
        Engine.Seconds(3f, 0.25f);
        Assert.Empty(wolf.GetSEMan().GetStatusEffects());
        wolf.Heal(5f);
        Assert.Equal(55f, wolf.GetHealth(), 2);
    }

    [Fact]
    public void BuffsBerserkImmunityAndDamageTakenApplyAndPreventDeathSavesThePlayer()
    {
        H.Equip("AxeFlint", "T_Buffs:1,T_NoCrit:1");
        var wolf = H.Spawn("Wolf", 0f, 3f);
        // 20 dealt with the buffs running; the next assertion shows the +50 damage buff active.
        Assert.Equal(20f, H.Hit(wolf, 10f), 2);
        Assert.Contains(Buffs.Current(), b => b.Stat == "damage" && b.Value == 50f);
        float regen = 1f;
        // Health regen comes out 0 while these buffs run.
        P.GetSEMan().ModifyHealthRegen(ref regen);
        Assert.Equal(0f, regen);
        // damageTaken +100 doubles the 10 the player takes to 20.
        Assert.Equal(20f, H.Struck(wolf, 10f), 2);
        P.SetHealth(P.GetMaxHealth() / 2f);
        // The same blow at half health deals 27.5 instead of 20, so the bonus grows as the player
        // loses health.
        Assert.Equal(27.5f, H.Hit(wolf, 10f), 2);

        P.m_dodgeInvincible = true;
        // The dodge fires onDodge, which grants immune for 1 s, so the 40 blow after it deals 0.
        H.Struck(wolf, 1f);
        P.m_dodgeInvincible = false;
        Assert.Equal(0f, H.Struck(wolf, 40f));
        // 1.2 s outlasts the immunity; the 1000 blow is then survived through preventDeath.
        Engine.Seconds(1.2f);
        H.Struck(wolf, 1000f);
        Assert.Equal(P.GetMaxHealth(), P.GetHealth());

        int burning = "Burning".GetStableHashCode();
        var fireProof = H.Equip("ArmorLeatherChest", "T_FireProof:1");
        // While the item with immunity to Burning is worn, adding Burning returns null. Tared
        // still applies, so only the named effect is blocked.
        Assert.Null(P.GetSEMan().AddStatusEffect(burning));
        Assert.NotNull(P.GetSEMan().AddStatusEffect("Tared".GetStableHashCode()));
        P.UnequipItem(fireProof);
        Engine.Frame();
        // After unequipping and one frame, Burning applies again.
        Assert.NotNull(P.GetSEMan().AddStatusEffect(burning));
    }

    /// <summary>
    /// a is hit; b stands 2 m and c 5 m from a. Nova (radius 3, 6 fire) gives a 16 and b 6, and c
    /// is out of range. Strike adds 5 to the target alone. Chain passes 50% of 10 to both others
    /// within range 6.
    /// </summary>
    [Theory]
    [InlineData("T_Nova:1", 16f, 6f, 0f)]
    [InlineData("T_Strike:1", 15f, 0f, 0f)]
    [InlineData("T_Chain:1", 10f, 5f, 5f)]
    public void AreaPowersHitTheEnemiesAround(string affixes, float first, float near, float far)
    {
        H.Equip("AxeFlint", affixes + ",T_NoCrit:1");
        Character a = H.Spawn("Wolf", 0f, 3f), b = H.Spawn("Wolf", 2f, 3f), c = H.Spawn("Wolf", 0f, 8f);
        Assert.Equal(first, H.Hit(a, 10f), 2);
        Assert.Equal((near, far), (b.GetMaxHealth() - b.GetHealth(), c.GetMaxHealth() - c.GetHealth()));
    }

    [Fact]
    public void SlowsRootsGroundZonesAndTheSlowAuraWithTheirRings()
    {
        // The boss stands about 4.2 m from a, inside the 5 m radius, yet is expected to be spared.
        Character a = H.Spawn("Wolf", 0f, 3f), b = H.Spawn("Wolf", 3f, 3f), far = H.Spawn("Wolf", 0f, 9f), boss = H.Spawn("Eikthyr", -3f, 0f);
        H.Equip("AxeFlint", "T_Around:1,T_NoCrit:1");
        // 12 from 10: the zone's value of 20 already raises the blow that lays it.
        Assert.Equal(12f, H.Hit(a, 10f), 2);
        Assert.Equal(new[] { true, true, false, false }, new[] { a, b, far, boss }.Select(c => Debuffs.Has(c, DebuffKind.Slow)));
        // root shows as a Paralyze debuff, on the same wolves as the slow.
        Assert.Equal(new[] { true, true, false, false }, new[] { a, b, far, boss }.Select(c => Debuffs.Has(c, DebuffKind.Paralyze)));
        Assert.Equal(-0.4f, Debuffs.Get(b, DebuffKind.Slow).m_speedModifier, 3);
        Assert.Equal(20f, Areas.ZoneBonus(P, "damage"));
        Assert.Single(H.Named("LLA_Ring"));
        // The zone lasts 2 s; after 2.5 s its bonus and its ring are gone.
        Engine.Seconds(2.5f);
        Assert.Equal(0f, Areas.ZoneBonus(P, "damage"));
        Assert.Empty(H.Named("LLA_Ring"));

        var aura = H.Equip("ArmorLeatherChest", "T_Aura:1");
        Engine.Frame();
        var ring = Assert.Single(H.Named("LLA_AuraRing"));
        Assert.True(ring.activeSelf);
        // The aura ring's first point lies 5 from a point 0.06 up, matching radius 5.
        Assert.Equal(5f, Vector3.Distance(ring.GetComponent<LineRenderer>().GetPosition(0), Vector3.up * 0.06f), 2);
        // Wolves a and b, within 5 m of the player, run at 0.6 for the 40% slow. The far wolf and
        // the boss stay at 1; a character without an animator counts as 1.
        Assert.Equal(new[] { 0.6f, 0.6f, 1f, 1f }, new[] { a, b, far, boss }.Select(c => c.GetComponentInChildren<Animator>()?.speed ?? 1f));
        P.UnequipItem(aura);
        // Two frames after unequipping, the ring is hidden and a's speed is restored.
        Engine.Frames(2);
        Assert.False(ring.activeSelf);
        Assert.Equal(1f, a.GetComponentInChildren<Animator>().speed);
    }

    [Fact]
    public void CritsAreCappedSneakAttacksNeverCritAndTheCritNumberTurnsGold()
    {
        H.Equip("ArmorLeatherChest", "CritChance:100,CritDamage:500");
        // CritChance 100 is held at 55, and CritDamage 500 gives a 2.5 multiplier.
        Assert.Equal((55f, 2.5f), (Crits.Chance(P), Crits.Multiplier(P)));
        H.Equip("AxeFlint", "T_Crit:1");
        var texts = DamageText.instance.m_worldTexts;
        var aware = H.Spawn("Wolf", 0f, 3f);
        aware.GetBaseAI().SetAlerted(true);
        // A forced crit on an aware wolf gives 10 × 2.5. Its number reads "25!" in gold at 1.35
        // times the 36 size.
        Assert.Equal(25f, H.Hit(aware, 10f), 2);
        var number = texts[^1].m_textField;
        Assert.Equal("25!", number.text);
        Assert.Equal(new Color32(255, 178, 30, 255), (Color32)number.color);
        Assert.Equal(36f * 1.35f, number.fontSize, 2);

        var unaware = H.Spawn("Wolf", 2f, 3f);
        var sneak = H.Blow(P, unaware.GetCenterPoint(), 10f);
        // A backstab bonus of 3 on an unaware wolf gives 30 with no crit, even with forceCrit
        // worn, and the number is plain.
        sneak.m_backstabBonus = 3f;
        Assert.Equal(30f, H.Hit(P, unaware, hit: sneak), 2);
        Assert.Equal("30", texts[^1].m_textField.text);
    }

    [Fact]
    public void AttackDrawAndReloadSpeedFollowTheStats()
    {
        H.Equip("AxeFlint", "ModifyAttackSpeed:30");
        H.Equip("ArmorLeatherChest", "QuickDraw:20");
        var body = P.GetComponentInChildren<Animator>();
        // Each swing plays at the base speed times the bonus, the second one too.
        for (int swing = 0; swing < 2; swing++)
        {
            Assert.True(P.StartAttack(null, false));
            Engine.Frames(2);
            // ModifyAttackSpeed 30 plays the swing at 1.3.
            Assert.Equal(1.3f, body.speed, 3);
            // 0.6 s lets the swing end before the next one starts.
            Engine.Seconds(0.6f);
        }
        P.SetAttackDraw(true);
        Engine.Seconds(0.4f);
        // With QuickDraw 20, 0.4 s of drawing reads as 60%.
        Assert.Equal(0.6f, P.GetAttackDrawPercentage(), 2);
        P.SetAttackDraw(false);
        // At +100% the crossbow loads each bolt in 0.5 s instead of 1 s, before the first shot and after it.
        H.Equip("CrossbowArbalest", "QuickDraw:80");
        // Two bolts, so the second attack needs a reload between shots.
        TestGame.Give("BoltBone").m_stack = 2;
        Engine.Seconds(0.6f);
        Assert.True(P.StartAttack(null, false));
        // 1.1 s covers the first shot plus the 0.5 s reload.
        Engine.Seconds(1.1f);
        Assert.True(P.StartAttack(null, false));
    }

    [Fact]
    public void ExtraProjectilesFanOutAtTheirShareOfTheDamage()
    {
        H.Equip("Bow", "Multishot:50");
        TestGame.Give("ArrowWood");
        var before = H.Clones("bow_projectile");
        Assert.True(P.StartAttack(null, false));
        var shots = H.Clones("bow_projectile").Except(before).Select(g => g.GetComponent<Projectile>()).ToList();
        // 6 degrees apart, give or take the bow's spread; the middle arrow carries the bow's and its own pierce, the others half.
        Assert.Equal(new[] { -1f, 0f, 1f }, shots.Select(s => Mathf.Round(Mathf.Atan2(s.m_vel.x, s.m_vel.z) * Mathf.Rad2Deg / 6f)));
        // The bow's own 22 pierce is doubled on the middle arrow, and each side arrow gets 22.
        Assert.Equal(new[] { 22f, 44f, 22f }, shots.Select(s => s.m_damage.m_pierce));
        // The attack's own projectile count stays 1, so the extra arrows are added beside it.
        Assert.Equal(1, P.m_currentAttack.m_projectiles);
    }

    [Theory]
    [InlineData("T_Pierce:1", 20f, 10f, 0f)]
    [InlineData("T_Explode:1", 30f, 0f, 10f)]
    public void ShotsPierceOrExplode(string affixes, float first, float behind, float beside)
    {
        // Wolf a is 3 m ahead, b 3 m behind a, and c 2 m to a's side. Pierce gives a 20 and, after
        // the 50% falloff, b 10. Explosive adds 50% to a for 30 and hits c for 10; b, 3 m from a,
        // is left at 0.
        H.Equip("StaffIceShards", affixes + ",T_NoCrit:1");
        Character a = H.Spawn("Wolf", 0f, 3f), b = H.Spawn("Wolf", 0f, 6f), c = H.Spawn("Wolf", 2f, 3f);
        // Alerted wolves take no sneak bonus, so only the powers change the figures.
        foreach (var wolf in new[] { a, b, c }) wolf.GetBaseAI().SetAlerted(true);
        Assert.True(P.StartAttack(null, false));
        Engine.Seconds(1f, 0.02f);
        Assert.Equal(new[] { first, behind, beside }, new[] { a, b, c }.Select(w => w.GetMaxHealth() - w.GetHealth()));
    }

    [Fact]
    public void ShotsSplitThrownWeaponsComeBackAndBombsAreLobbed()
    {
        H.Equip("StaffIceShards", "T_Split:1");
        var wolf = H.Spawn("Wolf", 0f, 3f);
        var before = H.Clones("staff_iceshard_projectile");
        Assert.True(P.StartAttack(null, false));
        var shards = new List<Projectile>();
        for (int i = 0; i < 50 && shards.Count == 0; i++)
        {
            Engine.Frame();
            // Split shards are told apart from the main shard by their scale under 0.7. The loop
            // waits up to 50 frames for them to appear.
            shards = H.Clones("staff_iceshard_projectile").Except(before).Select(g => g.GetComponent<Projectile>()).Where(p => p.transform.localScale.x < 0.7f).ToList();
        }
        Assert.Equal(3, shards.Count);
        // Each split shard carries 10 frost, gravity 18 and a 2 s life.
        Assert.All(shards, s => Assert.Equal((10f, 18f, 2f), (s.m_damage.m_frost, s.m_gravity, s.m_ttl)));

        H.Reset();
        int spears = H.Clones("SpearFlint").Count;
        var spear = H.Equip("SpearFlint", "", "Thunderstroke");
        H.Equip("ArmorLeatherChest", "T_If:1,T_NoCrit:1");
        wolf = H.Spawn("Wolf", 0f, 3f);
        wolf.GetBaseAI().SetAlerted(true);
        // A secondary attack with the Thunderstroke spear throws it, so it leaves the inventory.
        Assert.True(P.StartAttack(null, true));
        Assert.False(P.GetInventory().ContainsItem(spear));
        Engine.Seconds(1f, 0.02f);
        // The throw deals 20, and the thrown condition counts once.
        Assert.Equal(20f, wolf.GetMaxHealth() - wolf.GetHealth());
        Assert.Equal(1, H.Count("thrown"));
        // The spear comes back equipped, and no extra spear copy is left in the world.
        Assert.True(P.IsItemEquiped(spear));
        Assert.Equal(spears, H.Clones("SpearFlint").Count);

        H.Reset();
        H.Equip("AxeFlint", "T_Lob:1,T_NoCrit:1");
        wolf = H.Spawn("Wolf", 0f, 3f);
        H.Hit(wolf, 10f);
        Assert.Single(H.Clones("bomb_ooze_projectile"));
        Engine.Seconds(1f, 0.02f);
        // The lobbed bomb lands within 1 s and deals 40.
        Assert.Equal(40f, wolf.GetMaxHealth() - wolf.GetHealth(), 2);
    }

    /// <summary>
    /// Windfury: one swing plus two extra blows, with a tornado. Thrasher: three chained swings
    /// plus one extra, with no tornado.
    /// </summary>
    [Theory]
    [InlineData("T_Windfury:1", 1, 2, "windfurysound", true)]
    [InlineData("Thrasher:1", 3, 1, "thrashersound", false)]
    public void ExtraAttacksStrikeAgainWithTheirSlashAndSound(string affixes, int swings, int extra, string sound, bool tornado)
    {
        H.Equip("AxeFlint", affixes + ",T_NoCrit:1");
        var wolf = H.Spawn("Wolf", 0f, 3f);
        int slashes = 0, tornadoes = 0;
        // Each swing lands its blow; the next starts in the second half of the last, so they chain.
        for (int i = 0; i < swings; i++)
        {
            if (i > 0) Engine.Seconds(0.3f, 0.02f);
            (slashes, tornadoes) = (H.Named("LLA_Slash").Count, H.Named("LLA_Tornado").Count);
            Assert.True(P.StartAttack(null, false));
            H.Hit(wolf, 10f);
        }
        // Only the last swing is compared, and it adds one slash effect.
        Assert.Equal(slashes + 1, H.Named("LLA_Slash").Count);
        Assert.NotNull(H.Sound(sound));
        Assert.Equal(tornadoes + (tornado ? 1 : 0), H.Named("LLA_Tornado").Count);
        Engine.Seconds(0.3f, 0.02f);
        // Every swing and every extra blow deals 10: 30 for Windfury, 40 for Thrasher.
        Assert.Equal(10f * (swings + extra), wolf.GetMaxHealth() - wolf.GetHealth(), 2);
    }

    [Fact]
    public void SummonsFollowTheirOwnerAreCappedPerGroupDealTheirShareAndDespawnInTime()
    {
        H.Equip("AxeFlint", "T_Summon:1,T_NoCrit:1");
        var wolf = H.Spawn("Wolf", 0f, 6f);
        int puffs = H.Clones("fx_perfectdodge").Count;
        // Three hits, but the pack is capped at two summons.
        for (int i = 0; i < 3; i++) H.Hit(wolf, 1f);
        Engine.Frame();
        var pack = H.Summoned();
        Assert.Equal(2, pack.Count);
        // The puff effect counted here rises by one over the three hits.
        Assert.Equal(puffs + 1, H.Clones("fx_perfectdodge").Count);
        var ally = pack[0];
        var zdo = ally.m_nview.GetZDO();
        // Summons join the Players faction, are tamed, and store the owner's name both as their
        // follow target and under LLA_SummonOwner.
        Assert.Equal(Character.Faction.Players, ally.m_faction);
        Assert.True(ally.IsTamed());
        Assert.Equal((P.GetPlayerName(), P.GetPlayerName()), (zdo.GetString(ZDOVars.s_follow), zdo.GetString("LLA_SummonOwner")));
        Assert.Same(P.gameObject, ally.GetComponent<MonsterAI>().m_follow);
        // healthMult 2 gives 160 health, and scale 1.5 is the transform scale.
        Assert.Equal((160f, 1.5f), (ally.GetMaxHealth(), ally.transform.localScale.x));
        // damageMult 0.5 halves 10 to 5, and a blow at its owner does nothing.
        Assert.Equal(5f, H.Hit(ally, wolf, 10f), 2);
        Assert.Equal(0f, H.Hit(ally, P, 10f));
        Assert.Empty(ally.GetComponent<CharacterDrop>().GenerateDropList());
        // The 3 s duration has passed and the summons are gone.
        Engine.Seconds(3.5f);
        Assert.Empty(H.Summoned());
    }

    [Fact]
    public void SummonsLeaveBuildingsAloneTakeTheRavenLookAndAreClearedAtSpawnAndLogout()
    {
        H.Equip("AxeFlint", "T_Raven:1,T_NoCrit:1");
        var wolf = H.Spawn("Wolf", 0f, 3f);
        H.Hit(wolf, 1f);
        var raven = Assert.Single(H.Summoned());
        Assert.NotNull(H.Sound("ravenattack"));
        // The raven look is a child with its own animator set to flying, the body's normal visual
        // is hidden, and FaceTravel turns it with its motion.
        var look = raven.transform.Find("LLA_Look_Seagal");
        var wings = look.GetComponent<Animator>();
        Assert.Equal((true, false, false), (wings.GetBool("flying"), wings.GetBool("landed"), wings.GetBool("idle")));
        Assert.False(raven.transform.Find("Visual").GetComponent<Renderer>().enabled);
        Assert.NotNull(look.GetComponent<FaceTravel>());
        // Marked invulnerable, the raven takes nothing from the wolf, and the wolf does not treat
        // it as an enemy.
        Assert.Equal(0f, H.Hit(wolf, raven, 10f));
        Assert.False(BaseAI.IsEnemy(wolf, raven));
        Assert.Equal(17.5f, H.Hit(raven, wolf, 40f), 2);
        // Its own bite sends the raven sound from where it is and not the wolf's bite sound.
        Engine.Frame();
        raven.transform.position = new Vector3(6f, 0f, 6f);
        var bites = H.Clones("sfx_wolf_attack");
        Assert.True(((Humanoid)raven).StartAttack(wolf, false));
        Assert.Equal(raven.transform.position, H.Sound("ravenattack").transform.position);
        // The raven's own attack adds no wolf-bite sound; the wolf's attack afterwards still adds
        // one.
        Assert.Equal(bites, H.Clones("sfx_wolf_attack"));
        Assert.True(((Humanoid)wolf).StartAttack(raven, false));
        Assert.Single(H.Clones("sfx_wolf_attack").Except(bites));

        var wall = TestGame.Track(new GameObject("wall", typeof(ZNetView), typeof(WearNTear))).GetComponent<WearNTear>();
        var crate = TestGame.Track(new GameObject("crate", typeof(ZNetView), typeof(Piece), typeof(Destructible))).GetComponent<Destructible>();
        var rock = TestGame.Track(new GameObject("rock", typeof(ZNetView), typeof(Destructible))).GetComponent<Destructible>();
        rock.m_health = crate.m_health = 100f;
        // The same 10-slash blow from the raven spares the building piece and the crate that is a
        // Piece, and takes 10 from the rock.
        foreach (IDestructible thing in new IDestructible[] { wall, crate, rock }) thing.Damage(H.Blow(raven, Vector3.zero, 10f));
        Assert.Equal((100f, 100f, 90f), (wall.GetHealth(), crate.GetHealth(), rock.GetHealth()));

        // Spawning the player again clears all summons.
        Game.instance.SpawnPlayer(Vector3.zero);
        Engine.Frame();
        Assert.Empty(H.Summoned());

        H.Equip("AxeFlint", "T_LobSummon:1");
        H.Hit(wolf, 1f);
        Engine.Seconds(1f, 0.02f);
        // A summon released by the lobbed bomb is owned by the player who hit.
        Assert.Equal(P.GetPlayerName(), Assert.Single(H.Summoned()).m_nview.GetZDO().GetString("LLA_SummonOwner"));
        // Logging out takes the summons along (the test's player stays).
        var me = P;
        // The local player is nulled for the logout. The finally block restores it and
        // m_shuttingDown even if the logout throws, so later tests keep a player.
        Player.m_localPlayer = null;
        try { Game.instance.ContinueLogout(); }
        finally { me.SetLocalPlayer(); Game.instance.m_shuttingDown = false; }
        Engine.Frame();
        Assert.Empty(H.Summoned());
    }

    [Fact]
    public void TheOneEyedKingRisesFromTheCastStrongerAndNamedAndReplacesTheLastOne()
    {
        H.Equip("StaffSkeleton", "", "OneEyedKing");
        var wolf = H.Spawn("Wolf", 0f, 8f);

        // The staff's cast, as the game swings it: its ability raises a skeleton.
        Character Cast()
        {
            // Snapshot of all characters, so the single new one after the cast is the raised
            // skeleton.
            var before = Character.GetAllCharacters().ToList();
            Assert.True(P.StartAttack(null, false));
            Engine.Seconds(1f);
            // Tracked so cleanup destroys it with the other test objects.
            return TestGame.Track(Assert.Single(Character.GetAllCharacters().Except(before)).gameObject).GetComponent<Character>();
        }
        var king = Cast();
        Assert.Equal("Skeleton_Friendly", Utils.GetPrefabName(king.gameObject));
        // The king starts at 40 of 40 health with scale 1.5, is named in gold, and deals 25 from a
        // 10 blow.
        Assert.Equal((40f, 40f, 1.5f), (king.GetMaxHealth(), king.GetHealth(), king.transform.localScale.x));
        Assert.Equal("<color=#D4AF37>One-Eyed King</color>", king.GetHoverName());
        Assert.Equal(25f, H.Hit(king, wolf, 10f), 2);
        var (at, ragdolls) = (king.transform.position, H.Clones("Skeleton_ragdoll"));
        var next = Cast();
        // A second cast destroys the first king, so Unity's equality reports it as null, and
        // leaves one new skeleton ragdoll where it stood.
        Assert.True(king == null);
        Assert.Equal(at, TestGame.Track(Assert.Single(H.Clones("Skeleton_ragdoll").Except(ragdolls))).transform.position);
        // Only the newest skeleton carries the LLA_King flag.
        Assert.True(next.m_nview.GetZDO().GetBool("LLA_King"));
    }

    [Fact]
    public void HeavyBlowCritsTheClubsSecondarySwingOnly()
    {
        H.Equip("Club", "HeavyBlow:1,T_NoCrit:1");
        var wolf = H.Spawn("Wolf", 0f, 3f);
        Assert.True(P.StartAttack(null, false));
        // The primary swing deals a plain 10.
        Assert.Equal(10f, H.Hit(wolf, 10f), 2);
        Engine.Seconds(0.6f, 0.02f);
        Assert.True(P.StartAttack(null, true));
        // The secondary swing crits for 15 even with T_NoCrit worn.
        Assert.Equal(15f, H.Hit(wolf, 10f), 2);
    }

    [Fact]
    public void AssassinGivesTheWeaponsSneakBonusAndXMoreOnceToABlowOnTheBack()
    {
        var knife = H.Equip("KnifeFlint", "Assassin:30,T_NoCrit:1");
        var wolf = H.Spawn("Wolf", 0f, 3f);
        float Blow()
        {
            var hit = H.Blow(P, wolf.GetCenterPoint(), 5f);
            // Uses the knife's own backstab bonus, as a real swing would.
            hit.m_backstabBonus = knife.m_shared.m_backstabBonus;
            return H.Hit(P, wolf, hit: hit);
        }
        // Its back to the player, unaware and then aware: 5 × 4 × 1.3.
        Assert.Equal(26f, Blow(), 2);
        Assert.True(wolf.GetBaseAI().IsAlerted());
        // Once alerted, the wolf still takes 26, because the bonus depends on which side the blow
        // lands.
        Assert.Equal(26f, Blow(), 2);
        // Turned to face the player, the wolf takes a plain 5.
        wolf.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
        Assert.Equal(5f, Blow(), 2);
    }

    [Fact]
    public void StoredBurstsBlinkVanishAndRefundTheCost()
    {
        H.Equip("StaffFireball", "T_Burst:1,T_Refund:1,T_NoCrit:1");
        H.Equip("ArmorLeatherChest", "T_Escape:1");
        Character a = H.Spawn("Wolf", 0f, 3f), b = H.Spawn("Wolf", 1f, 3f);
        // Two hits store 50% of their 10s. One second later the burst of 10 hits a, for 30 in all,
        // and b, 1 m away inside radius 3.
        H.Hit(a, 10f);
        H.Hit(a, 10f);
        Engine.Seconds(1.2f);
        Assert.Equal((30f, 10f), (a.GetMaxHealth() - a.GetHealth(), b.GetMaxHealth() - b.GetHealth()));
        Assert.NotNull(H.Sound("thrashersound"));

        var ai = a.GetComponent<MonsterAI>();
        // The wolf is set to target the player, so the vanish has something to clear.
        ai.m_targetCreature = P;
        ai.SetAlerted(true);
        int frost = H.Clones("vfx_iceshard_hit").Count, poison = H.Clones("vfx_ooze_hit").Count;
        H.Struck(a, 1f);
        // Blink moves the player 8 away from the attacker and leaves it 0.1 up.
        Assert.Equal(new Vector3(0f, 0.1f, -8f), P.transform.position);
        Assert.Equal((frost + 2, poison + 1), (H.Clones("vfx_iceshard_hit").Count, H.Clones("vfx_ooze_hit").Count));
        Assert.NotNull(H.Sound("mistcloaksound"));
        Engine.Frame();
        // Vanish clears the wolf's target and alert, so it finds no enemy until the 5 s pass.
        Assert.Null(ai.m_targetCreature);
        Assert.False(ai.IsAlerted());
        Assert.Null(ai.FindEnemy());
        Engine.Seconds(5f);
        Assert.Same(P, ai.FindEnemy());

        P.AddEitr(999f);
        float eitr = P.GetEitr();
        Assert.True(P.StartAttack(null, false));
        // refundCost on attack gives back the staff's eitr, so the total is unchanged.
        Assert.Equal(eitr, P.GetEitr());
    }

    [Fact]
    public void FeathersTurnShotsShieldsAbsorbAndTarAndSwimmingFollowTheStats()
    {
        H.Equip("ArmorLeatherChest", "T_Body:1", "RavenMantle");
        // The RavenMantle Unique starts with 3 feathers.
        Assert.Equal(3, Specials.Feathers);
        var wolf = H.Spawn("Wolf", 0f, 3f);
        var shot = H.Blow(wolf, P.GetCenterPoint(), 10f);
        shot.m_ranged = true;
        int said = TestGame.SaidMark();
        // A ranged shot at the player is turned aside for 0 damage and uses one feather, with a
        // message, a visual effect and a sound.
        Assert.Equal(0f, H.Hit(wolf, P, hit: shot));
        Assert.Equal(2, Specials.Feathers);
        Assert.Contains("A feather turns the shot aside (2 left)", TestGame.SaidLines(said));
        Assert.NotEmpty(H.Clones("vfx_seagull_death"));
        Assert.NotEmpty(H.Clones("sfx_archery_target_hit"));
        // The feather comes back within 10.5 s.
        Engine.Seconds(10.5f, 0.5f);
        Assert.Equal(3, Specials.Feathers);

        // A melee blow now raises the shield, which absorbs the blow entirely.
        Assert.Equal(0f, H.Struck(wolf, 10f));
        var shield = (SE_Shield)P.GetSEMan().GetStatusEffect("Staff_shield".GetStableHashCode());
        // The shield absorbs 20% of max health, with no world-level part, for 15 s.
        Assert.Equal((0.2f * P.GetMaxHealth(), 0f, 15f), (shield.m_absorbDamage, shield.m_absorbDamageWorldLevel, shield.m_ttl));

        var tar = (SE_Stats)P.GetSEMan().AddStatusEffect("Tared".GetStableHashCode());
        // A 40% tar reduction leaves a slow of -0.3.
        Assert.Equal(-0.3f, tar.m_speedModifier, 3);
        // SwimSpeed +50 gives 3 here, and Reset returns it to 2.
        Assert.Equal(3f, P.m_swimSpeed, 3);
        H.Reset();
        Assert.Equal(2f, P.m_swimSpeed, 3);
        // The swim speed affix counts once.
        H.Equip("ArmorLeatherChest", "SwimSpeed:8");
        Engine.Frame();
        // SwimSpeed 8 on top of the base 2 gives 2 × 1.08 = 2.16, applied once.
        Assert.Equal(2.16f, P.m_swimSpeed, 3);
    }

    /// <summary>
    /// Element kinds map to their hit effects, a prefab name plays as itself, and an unknown name
    /// falls back to the fireball hit. The RPC's last argument sets the scale.
    /// </summary>
    [Theory]
    [InlineData("fire", "vfx_fireball_hit")]
    [InlineData("lightning", "vfx_lightning_hit")]
    [InlineData("frost", "vfx_iceshard_hit")]
    [InlineData("poison", "vfx_ooze_hit")]
    [InlineData("stomp", "vfx_stomp")]
    [InlineData("vfx_seagull_death", "vfx_seagull_death")]
    [InlineData("vfx_missing", "vfx_fireball_hit")]
    public void NetworkedEffectsPlayTheNamedPrefabAtThePoint(string kind, string prefab)
    {
        var at = new Vector3(5f, 0f, 5f);
        var before = H.Clones(prefab);
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, "LLA_Fx", kind, at, 2f);
        var made = Assert.Single(H.Clones(prefab).Except(before));
        Assert.Equal((at, 2f), (made.transform.position, made.transform.localScale.x));
        Object.Destroy(made);
    }

    [Fact]
    public void NetworkedSoundsSeasonMotesAndBoltLines()
    {
        var at = new Vector3(4f, 0f, 4f);
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, "LLA_Sound", "ravenattack.ogg", at);
        Assert.Equal(at, H.Sound("ravenattack").transform.position);

        H.Equip("AxeFlint", "T_Strike:1,T_NoCrit:1");
        // Early in a 5 s season, so the second below stays inside it.
        while (Time.time % 5f > 2f) Engine.Frame(0.1f);
        H.Equip("ArmorLeatherChest", "", "RuneofSeasons");
        Engine.Seconds(1f);
        var motes = P.transform.Find("LLA_SeasonMotes");
        Assert.True(motes.gameObject.activeSelf);
        Color season = Areas.SeasonColor(Areas.CurrentSeason(5f));
        Color shown = motes.GetComponent<ParticleSystem>().main.startColor.color;
        // The motes' colour must lie within 0.1, summed over the three channels, of the current
        // season's colour.
        Assert.True(Mathf.Abs(shown.r - season.r) + Mathf.Abs(shown.g - season.g) + Mathf.Abs(shown.b - season.b) < 0.1f);

        var wolf = H.Spawn("Wolf", 0f, 3f);
        var blow = H.Blow(P, wolf.GetCenterPoint(), 0f);
        // Ten each of fire, frost, lightning and poison on a blow with no slash deals 47.5 with
        // the rune and T_Strike worn.
        blow.m_damage.m_fire = blow.m_damage.m_frost = blow.m_damage.m_lightning = blow.m_damage.m_poison = 10f;
        Assert.Equal(47.5f, H.Hit(P, wolf, hit: blow), 2);
        var bolt = Assert.Single(H.Named("LLA_Bolt")).GetComponent<LineRenderer>();
        // The bolt line has 9 points and starts 6 above the wolf's centre.
        Assert.Equal((9, wolf.GetCenterPoint() + Vector3.up * 6f), (bolt.positionCount, bolt.GetPosition(0)));
        Engine.Seconds(0.3f, 0.05f);
        // The bolt line is gone within 0.3 s.
        Assert.Empty(H.Named("LLA_Bolt"));

        H.Reset();
        // Reset removes the rune, and the motes are switched off.
        Assert.False(motes.gameObject.activeSelf);
    }
}
