/*
 * Drives the world-event system end to end inside a running test game: scheduling, map circles and
 * countdown, each event type from claim to win or failure, reward chests and their pings, shrine
 * stones, the Hunted rolls and the console commands. Each test opens with Ev.Fresh, which swaps in
 * a freshly read events file with scheduling and hunts switched off; disposing it clears what the
 * test left and puts the previous data back. Time moves only through the Ev helpers, which run
 * engine frames, so host logic on the once-a-second tick needs about 1.5 s of frames before a
 * change shows. Assertions read the shared event list, ZDO keys on spawned creatures and chests,
 * and what the player was told since the swap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LegendaryLoot.Data;
using LegendaryLoot.Events;
using UnityEngine;
using Xunit;

namespace LegendaryLoot.Tests;

/// <summary>World events, shrines, reward chests and the Hunted, played in the shared world.</summary>
public class EventTests
{
    [Fact]
    public void SchedulerPlacesEventsNearThePlayerWithinTheCapsThenTheyFadeCoolDownAndTheListIsSynced()
    {
        using var data = Ev.Fresh();
        // PerPlayer 10 asks for more events than CapPerPlayer 3 allows, so the later count of
        // exactly 3 shows that the cap wins.
        data.File.PerPlayer = 10;
        data.File.Spacing = 10f;
        data.File.CapPerPlayer = 3;
        // Jumping the net clock 0.8 h and then ticking gives the host's scheduler a due run while
        // the player stands at the origin.
        Ev.Hours(0.8);
        var placed = WorldEvents.All.ToList();
        Assert.Equal(3, placed.Count);
        foreach (var e in placed)
        {
            Assert.Equal("Meadows", e.Biome);
            Assert.Equal(0, e.State);
            // Events land in a ring 60 to 120 m from the player, and the circle shown for each may
            // sit up to 40 m off its true position.
            Assert.InRange(Utils.DistanceXZ(e.Pos, Vector3.zero), 60f, 120f);
            Assert.InRange(Utils.DistanceXZ(e.Circle, e.Pos), 0f, 40f);
            // The scheduler is asserted never to place a Hunted event among these.
            Assert.NotEqual("Hunted", e.Type);
        }

        // An hour on they fade, and no new event comes near their spots until the cooldown is over.
        data.File.CooldownRadius = 1000f;
        // 61 minutes is just past the hour an event lasts, so the empty list means all three faded
        // and, because the 1000 m cooldown radius covers the whole 120 m ring, nothing took their
        // place.
        Ev.Hours(61.0 / 60);
        Assert.Empty(WorldEvents.All);
        // After 46 more minutes the cooldown is over and a new batch of three appears, none of
        // them reusing an old id.
        Ev.Hours(46.0 / 60);
        var next = WorldEvents.All.ToList();
        Assert.Equal(3, next.Count);
        Assert.DoesNotContain(next, e => placed.Any(p => p.Id == e.Id));

        // A client that asks (LLA_EvReq) gets the list (LLA_EvList) with the host's countdown.
        float before = WorldEvents.NextEventsIn;
        // Moving the clock 120 s without ticking leaves the local countdown 120 s stale, so after
        // the reply it should read about 120 s lower; the 119 to 121 range allows for rounding.
        ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + 120);
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), "LLA_EvReq");
        Assert.InRange(WorldEvents.NextEventsIn, before - 121f, before - 119f);
        // The list from the host matches the one already held, in the same order.
        Assert.Equal(next.Select(e => e.Id), WorldEvents.All.Select(e => e.Id));
    }

    [Fact]
    public void EventsShowAsBlueCirclesAndTheLargeMapCountsDownToTheNextEvents()
    {
        using var data = Ev.Fresh();
        // Place puts the event 200 m ahead of the origin, where the player then stands.
        var ev = Ev.Place("Horde", 200f);
        var map = Minimap.instance;
        Engine.Frame();
        // The event's pin is an EventArea pin centred on the shown circle, not on the event's true
        // position.
        var pin = map.m_pins.Single(p => p.m_type == Minimap.PinType.EventArea && p.m_pos == ev.Circle);
        Assert.Equal(160f, pin.m_worldSize);
        Assert.Equal("LLA_EventCircle", pin.m_iconElement.sprite.texture.name);

        // The finally block always puts the map back to small mode so later tests do not start
        // with the large map open.
        try
        {
            map.SetMapMode(Minimap.MapMode.Large);
            Engine.Frame();
            var label = map.m_largeRoot.transform.Find("LLA_EventCountdown").GetComponent<TMPro.TMP_Text>();
            // Worked example: 125.3 s left rounds up to 126, so the label reads "New events in
            // 2:06".
            int left = Mathf.CeilToInt(WorldEvents.NextEventsIn);
            Assert.Equal("New events in " + left / 60 + ":" + (left % 60).ToString("00"), label.text);
            // Disabling events in the file hides the countdown label on the very next frame.
            data.File.Enabled = false;
            Engine.Frame();
            Assert.False(label.gameObject.activeSelf);
        }
        finally { map.SetMapMode(Minimap.MapMode.Small); }

        // A disabled host clears its events, and their circles go.
        Ev.Tick(1.5f);
        // 1.5 s of ticks gives the disabled host a tick to clear its events, which removes every
        // EventArea pin.
        Assert.DoesNotContain(map.m_pins, p => p.m_type == Minimap.PinType.EventArea);
    }

    [Fact]
    public void WalkingIntoAHordeClaimsItAndItsWavesComeUntilTheLastFallsThenTheEventEnds()
    {
        using var data = Ev.Fresh();
        int log = TestGame.LogMark();
        var ev = Ev.Place("Horde", 200f);
        // Before anyone comes near, ticking leaves the event at State 0.
        Ev.Tick(2f);
        Assert.Equal(0, Ev.Known("Horde").State);

        // Standing at z 150 puts the player 50 m from the event at z 200, close enough to claim
        // it.
        Ev.Me.transform.position = new Vector3(0f, 0f, 150f);
        Ev.Claim();
        Assert.Equal(1, Ev.Known("Horde").State);
        // The claiming peer, here the local routed-RPC id, becomes the event's owner and State
        // becomes 1.
        Assert.Equal(ZRoutedRpc.instance.m_id, Ev.Known("Horde").Owner);
        Assert.Contains("A horde is coming!", data.Said);
        Assert.DoesNotContain("World events:", TestGame.LogSince(log));
        var counts = new List<int>();
        // Each pass collects the living raiders tagged with this event's id, checks they hunt the
        // player, kills them all and ticks so the next wave can spawn.
        for (int wave = 0; wave < 3; wave++)
        {
            var raiders = Ev.Spawned("LLA_Event", ev.Id);
            counts.Add(raiders.Count);
            Assert.All(raiders, r => Assert.True(r.GetBaseAI().HuntPlayer()));
            raiders.ForEach(c => TestGame.Kill(c));
            Ev.Tick(1.5f);
        }
        // Waves grow by one: 4, then 5, then 6 raiders.
        Assert.Equal(new[] { 4, 5, 6 }, counts);
        string said = data.Said;
        Assert.Contains("Wave 2 of 3!", said);
        Assert.Contains("Wave 3 of 3!", said);
        Assert.Contains("Event complete! Your reward chest awaits.", said);
        // Once the last wave falls the event leaves the list.
        Assert.Null(Ev.Known("Horde"));
    }

    [Fact]
    public void AnAmbushSpringsOnlyWhenAPlayerComesCloseAndFailsWhenEveryoneLeaves()
    {
        using var data = Ev.Fresh();
        // The ambush sits 30 m ahead; claiming it sets State 1 but spawns nobody while the player
        // stays at that distance.
        var ev = Ev.Place("Ambush", 30f);
        Ev.Claim();
        Assert.Equal(1, Ev.Known("Ambush").State);
        Assert.Empty(Ev.Spawned("LLA_Event", ev.Id));
        Assert.DoesNotContain("Ambush!", data.Said);

        // At z 20 the player is 10 m off, which springs the ambush on the next host tick.
        Ev.Me.transform.position = new Vector3(0f, 0f, 20f);
        Ev.Tick(1.5f);
        var raiders = Ev.Spawned("LLA_Event", ev.Id);
        Assert.Equal(6, raiders.Count);
        // All six raiders appear in a ring 7 to 11 m around the player.
        Assert.All(raiders, r => Assert.InRange(Utils.DistanceXZ(r.transform.position, Ev.Me.transform.position), 7f, 11f));
        Assert.Contains("Ambush!", data.Said);

        // Everyone walks off: after LeaveSeconds the event fails.
        Ev.Me.transform.position = new Vector3(0f, 0f, -140f);
        // With 5 s frames the event survives 80 s of absence and is gone within 95 s.
        Ev.Tick(80f, 5f);
        Assert.NotNull(Ev.Known("Ambush"));
        Ev.Tick(15f, 5f);
        Assert.Null(Ev.Known("Ambush"));
        Assert.DoesNotContain("The event has failed.", data.Said); // said where nobody is
    }

    [Fact]
    public void AnEventStillRunningAfterTwentyMinutesFails()
    {
        using var data = Ev.Fresh();
        Ev.Place("Horde", 30f);
        Ev.Claim();
        Assert.Equal(1, Ev.Known("Horde").State);
        // 1190 s of 10 s frames keeps the event alive; 20 s more passes the 1200 s mark and it
        // fails.
        Ev.Tick(1190f, 10f);
        Assert.NotNull(Ev.Known("Horde"));
        Ev.Tick(20f, 10f);
        Assert.Null(Ev.Known("Horde"));
        Assert.Contains("The event has failed.", data.Said);
    }

    [Fact]
    public void AnEventNextToAPlayersBuildingIsCancelledInsteadOfStarting()
    {
        using var data = Ev.Fresh();
        var ev = Ev.Place("Horde", 30f);
        // A wood chest with the local player as creator stands 10 m from the event position.
        TestGame.Spawn("piece_chest_wood", ev.Pos + Vector3.right * 10f, 0f, piece => piece.GetComponent<Piece>().SetCreator(Ev.Me.GetPlayerID()));
        Ev.Claim();
        // The claim removes the event without spawning raiders or announcing the horde.
        Assert.Null(Ev.Known("Horde"));
        Assert.Empty(Ev.Spawned("LLA_Event", ev.Id));
        Assert.DoesNotContain("A horde is coming!", data.Said);
    }

    [Fact]
    public void AChampionEventIsWonWhenTheChampionFallsAndEachPlayerThereGetsALockedChestWithAPing()
    {
        using var data = Ev.Fresh();
        // A second player, id 777, stands at (5, 0, 25), within the event area at z 30.
        TestGame.OtherPlayer(777L, "Astrid", new Vector3(5f, 0f, 25f));
        var ev = Ev.Place("Champion", 30f);
        Ev.Claim();
        var all = Ev.Spawned("LLA_Event", ev.Id);
        // The champion is the one spawned creature flagged LLA_Unique; the three others escort it.
        var champion = all.Single(c => c.m_nview.GetZDO().GetBool("LLA_Unique"));
        Assert.Equal("Greydwarf", Utils.GetPrefabName(champion.gameObject));
        Assert.Equal(4, all.Count);
        TestGame.Kill(champion);
        // Killing only the champion wins the event on the next tick.
        Ev.Tick(1.5f);
        Assert.Null(Ev.Known("Champion"));
        Assert.Contains("Event complete! Your reward chest awaits.", data.Said);

        var chests = Ev.Chests();
        // One chest is made for each player at the event, each keyed to its owner by LLA_ChestFor.
        Assert.Equal(2, chests.Count);
        var mine = chests.Single(c => c.m_nview.GetZDO().GetLong("LLA_ChestFor") == Ev.Me.GetPlayerID());
        var theirs = chests.Single(c => c.m_nview.GetZDO().GetLong("LLA_ChestFor") == 777L);
        // The local player's chest sits 2.5 m from the circle centre, checked to two decimals.
        Assert.Equal(2.5f, Utils.DistanceXZ(mine.transform.position, ev.Circle), 2);
        Assert.Equal("TreasureChest_meadows", Utils.GetPrefabName(mine.gameObject));
        // The chest carries no RandomSpawn but does carry a LightShaft.
        Assert.Null(mine.GetComponent<RandomSpawn>());
        Assert.NotNull(mine.GetComponent<LightShaft>());
        // Three gear rolls and 10 x 1.5 coins at the first biome.
        var items = mine.GetInventory().GetAllItems();
        Assert.Equal(15, items.Single(i => i.m_shared.m_name == "$item_coins").m_stack);
        Assert.Equal(3, items.Count(i => i.m_shared.m_name != "$item_coins"));

        // Only the owner opens a chest.
        Assert.False(theirs.Interact(Ev.Me, false, false));
        Assert.Contains("This reward is for Astrid.", data.Said);
        Assert.True(mine.Interact(Ev.Me, false, false));

        // The owner's map ping stays, saved with the player, until the chest is emptied.
        Ev.Tick(3f);
        var ping = Minimap.instance.m_pins.Single(p => p.m_type == Minimap.PinType.Ping);
        Assert.Equal(0f, Utils.DistanceXZ(ping.m_pos, mine.transform.position), 1);
        Assert.True(Ev.Me.m_customData.ContainsKey("LLA.chestPings"));
        // Emptying the chest and closing the inventory lets the game remove it within 2 s.
        mine.GetInventory().RemoveAll();
        InventoryGui.instance.Hide();
        Ev.Tick(2f);
        // == null uses Unity's overloaded equality, which is true for a destroyed object even
        // though the C# reference is not null.
        Assert.True(mine == null);
        Assert.DoesNotContain(Minimap.instance.m_pins, p => p.m_type == Minimap.PinType.Ping);
        Assert.False(Ev.Me.m_customData.ContainsKey("LLA.chestPings"));
    }

    [Fact]
    public void ABossEventBringsTheBiomesBossWithoutItsDefeatKeyAndIsWonOnlyWhenItsTwinFallsToo()
    {
        using var data = Ev.Fresh();
        var ev = Ev.Place("Boss", 30f);
        Ev.Claim();
        // The boss is the event creature without the LLA_TwinCopy flag.
        var boss = Ev.Spawned("LLA_Event", ev.Id).Single(c => !c.m_nview.GetZDO().GetBool("LLA_TwinCopy"));
        Assert.Equal("Eikthyr", Utils.GetPrefabName(boss.gameObject));
        Assert.True(boss.m_nview.GetZDO().GetBool("LLA_EventBoss"));
        // An empty m_defeatSetGlobalKey means the event boss's death sets no global key.
        Assert.Equal("", boss.m_defeatSetGlobalKey);
        Assert.Contains("A boss has awoken!", data.Said);

        // Its twin arrives, linked as the enemies code links it, unless it came already.
        var link = boss.m_nview.GetZDO().GetZDOID("LLA_Twin");
        // If the boss already has a linked twin it is used; otherwise one is spawned 3 m away.
        var twin = link != ZDOID.None ? ZNetScene.instance.FindInstance(link).GetComponent<Character>()
            : UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Eikthyr"), boss.transform.position + Vector3.right * 3f, Quaternion.identity).GetComponent<Character>();
        // The link is written both ways so each copy's ZDO names the other.
        boss.m_nview.GetZDO().Set("LLA_Twin", twin.GetZDOID());
        twin.m_nview.GetZDO().Set("LLA_Twin", boss.GetZDOID());
        // A tick lets the event see the linked twin before the first kill.
        Ev.Tick(1.5f);
        TestGame.Kill(boss);
        Ev.Tick(1.5f);
        // With the boss dead but its twin alive, the event is still running.
        Assert.NotNull(Ev.Known("Boss"));
        TestGame.Kill(twin);
        Ev.Tick(1.5f);
        Assert.Null(Ev.Known("Boss"));
        Assert.Contains("Event complete! Your reward chest awaits.", data.Said);
    }

    [Fact]
    public void DefendRaisesAShrineOfProtectionThatRaidersTargetAndPlayersCannotHurtAndItsFallFailsTheEvent()
    {
        using var data = Ev.Fresh();
        // Far from the origin; the player goes there, and the camera with them.
        var ev = Ev.Place("Defend", 130f);
        Ev.Me.transform.position = ev.Pos - new Vector3(0f, 0f, 10f);
        Ev.Claim();
        // The shrine is the WearNTear whose ZDO carries this event's id; ?. skips pieces that have
        // no ZDO.
        var shrine = UnityEngine.Object.FindObjectsOfType<WearNTear>().Single(w => w.m_nview.GetZDO()?.GetInt("LLA_Event") == ev.Id);
        Assert.Equal("Shrine of Protection", shrine.GetComponent<Piece>().m_name);
        // The shrine has no PrivateArea, and its health and LLA_WardMax both start at 300.
        Assert.Null(shrine.GetComponent<PrivateArea>());
        Assert.Equal(300f, shrine.m_health);
        Assert.Equal(300f, shrine.m_nview.GetZDO().GetFloat("LLA_WardMax"));
        Assert.Contains("Defend the Shrine of Protection!", data.Said);

        var raiders = Ev.Spawned("LLA_Event", ev.Id);
        Assert.Equal(4, raiders.Count);
        // Raiders start 26 to 34 m from the event position.
        Assert.All(raiders, r => Assert.InRange(Utils.DistanceXZ(r.transform.position, ev.Pos), 26f, 34f));
        var ai = raiders[0].GetComponent<MonsterAI>();
        // Forcing the player as target is undone within one frame: the AI drops the player and
        // targets the shrine's StaticTarget instead.
        ai.m_targetCreature = Ev.Me;
        Engine.Frame();
        Assert.Null(ai.m_targetCreature);
        Assert.Same(shrine.GetComponent<StaticTarget>(), ai.m_targetStatic);

        // A player's blow does nothing; a raider's counts, and the bar and warnings follow.
        Ev.Hit(shrine, Ev.Me, 200f);
        Assert.Equal(300f, shrine.GetHealth());
        // A raider's 160 leaves 140 of 300; after a tick the bar shows and its fill's anchorMax.x
        // is 140/300, about 0.467.
        Ev.Hit(shrine, raiders[0], 160f);
        Ev.Tick(1.5f);
        Assert.True(shrine.transform.Find("LLA_WardBar").gameObject.activeSelf);
        var fill = shrine.transform.Find("LLA_WardBar/Fill").GetComponent<UnityEngine.UI.Image>();
        Assert.Equal(140f / 300f, fill.rectTransform.anchorMax.x, 3);
        Assert.Contains("The shrine is at half strength!", data.Said);
        // 200 more brings the shrine below zero, which ends the event as a failure.
        Ev.Hit(shrine, raiders[0], 200f);
        Ev.Tick(1.5f);
        Assert.Null(Ev.Known("Defend"));
        string said = data.Said;
        Assert.Contains("The Shrine of Protection has fallen!", said);
        Assert.Contains("The event has failed.", said);
    }

    [Fact]
    public void EventAnnouncementsReachOnlyPlayersNearTheEvent()
    {
        // Only the game is started; no event data is swapped in.
        TestGame.Start();
        int mark = TestGame.SaidMark();
        // Target 0L sends the message to every peer with a position; with the player at the
        // origin, one at 140 m is heard and one at 160 m is not.
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, "LLA_EvMsg", new Vector3(0f, 0f, 140f), "Near the bridge!");
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, "LLA_EvMsg", new Vector3(0f, 0f, 160f), "Far off!");
        string said = TestGame.SaidSince(mark);
        Assert.Contains("Near the bridge!", said);
        Assert.DoesNotContain("Far off!", said);
    }

    [Fact]
    public void AShrineStoneRisesGreetsAndTouchingItGrantsItsGiftEndsTheEventAndFades()
    {
        using var data = Ev.Fresh();
        var ev = Ev.Place("Shrine", 120f);
        Ev.Tick(1.5f);
        // The stone is found by its name, LLA_Shrine_ plus the event id.
        var stone = UnityEngine.Object.FindObjectsOfType<ShrineStone>().Single(s => s.name == "LLA_Shrine_" + ev.Id);
        // The stone has no ZNetView and carries a Light among its children.
        Assert.Null(stone.GetComponent<ZNetView>());
        Assert.NotNull(stone.GetComponentInChildren<Light>());
        // At 120 m the player has not yet been greeted.
        Assert.DoesNotContain("A shrine hums with power.", data.Said);
        Assert.Equal(0, Ev.Known("Shrine").State);

        // At z 80 the player is 40 m from the stone: the greeting comes but the event stays at
        // State 0.
        Ev.Me.transform.position = new Vector3(0f, 0f, 80f);
        Ev.Tick(1.5f);
        Assert.Contains("A shrine hums with power.", data.Said);
        Assert.Equal(0, Ev.Known("Shrine").State);

        // The gift is chosen by multiplying the id as a long by the constant, keeping the low 32
        // bits as uint and taking them mod 4; for id 1 that is 2654435761 mod 4 = 1, the second of
        // four buffs.
        var buff = data.File.Types["Shrine"].Buffs[(int)((uint)(ev.Id * 2654435761L) % 4u)];
        Assert.Contains(buff.Name, stone.GetHoverText());
        // The first touch succeeds and ends the event; a second touch is refused.
        Assert.True(stone.Interact(Ev.Me, false, false));
        Assert.False(stone.Interact(Ev.Me, false, false));
        Assert.Contains(buff.Name + ": " + buff.Text + " for 5 minutes.", data.Said);
        Assert.Equal(buff.Value, LegendaryLoot.Powers.Buffs.Get(buff.Stat));
        // The status effect's name is LLA_ plus the buff name with spaces removed, looked up by
        // its stable hash.
        Assert.True(Ev.Me.GetSEMan().HaveStatusEffect(("LLA_" + buff.Name.Replace(" ", "")).GetStableHashCode()));
        Assert.Null(Ev.Known("Shrine"));
        Ev.Tick(2f);
        Assert.True(stone == null);
        // Clearing the buffs keeps this gift's value from leaking into later tests.
        LegendaryLoot.Powers.Buffs.Clear();
    }

    [Fact]
    public void TheHuntedRollIsSkippedWhileThePlayerIsBusyAndStartsAHuntOnceTheyAreNot()
    {
        using var data = Ev.Fresh();
        // A roll every half minute at 100% chance with no apex chance means a normal hunt starts
        // as soon as no condition blocks it.
        var h = data.File.Hunted;
        h.Enabled = true;
        h.Minutes = 0.5f;
        h.Chance = 100f;
        h.ApexChance = 0f;
        // Debug logging is on so each skipped roll logs its reason.
        using var debug = TestGame.Setting(Plugin.DebugLogging, true);
        int log = TestGame.LogMark();
        GameObject fire = null;
        try
        {
            // Each case switches one condition on, waits for a skipped roll naming that reason,
            // switches it off and takes a fresh log mark so the next wait sees only new lines.
            foreach (var (set, why) in new (Action<bool>, string)[]
            {
                (on => Ev.Me.m_inBed = on, "busy"),
                (on => { if (on) (fire = new GameObject("fire")).AddComponent<EffectArea>().m_type = EffectArea.Type.Fire; else UnityEngine.Object.Destroy(fire); }, "at a base"),
                (on => Ev.Me.m_swimming = on, "at sea"),
                (on => Ev.Me.transform.position = new Vector3(0f, on ? 5000f : 0f, 0f), "indoors"),
            })
            {
                set(true);
                Assert.True(Ev.TickUntil(() => TestGame.LogSince(log).Contains("[Hunted] Roll skipped: " + why + ".")));
                set(false);
                log = TestGame.LogMark();
            }
            Assert.DoesNotContain("You are being hunted!", data.Said);
            // With every condition cleared, a later roll starts the hunt.
            Assert.True(Ev.TickUntil(() => data.Said.Contains("You are being hunted!")));
            Assert.NotEmpty(Ev.Spawned("LLA_Hunt", -1));
        }
        finally
        {
            // The next roll goes back a full default interval away, so no hunt starts in other tests.
            Ev.Clean();
            // Waiting for a skipped roll with a 6 minute interval sets the next roll a full
            // interval away.
            h.Minutes = 6f;
            Ev.Me.m_inBed = true;
            log = TestGame.LogMark();
            Ev.TickUntil(() => TestGame.LogSince(log).Contains("[Hunted] Roll skipped"));
            Ev.Me.m_inBed = false;
        }
    }

    [Fact]
    public void AnApexHuntSendsAStarredPredatorWithEscortsAndItsFallGivesAChest()
    {
        using var data = Ev.Fresh();
        // The console command starts an apex hunt directly, without a roll.
        Assert.Equal("An Apex Predator is coming.", TestGame.Run("lla-hunted apex"));
        var hunters = Ev.Spawned("LLA_Hunt", -1);
        var apex = hunters.Single(c => c.m_nview.GetZDO().GetBool("LLA_Apex"));
        Assert.Equal("Greydwarf", Utils.GetPrefabName(apex.gameObject));
        // The apex is a 3- or 4-star Greydwarf whose LLA_HuntStars matches its level.
        Assert.InRange(apex.GetLevel(), 3, 4);
        Assert.Equal(apex.GetLevel(), apex.m_nview.GetZDO().GetInt("LLA_HuntStars"));
        // It starts 25 to 35 m from the player and already targets them.
        Assert.InRange(Utils.DistanceXZ(apex.transform.position, Ev.Me.transform.position), 25f, 35f);
        Assert.Same(Ev.Me, apex.GetComponent<MonsterAI>().m_targetCreature);
        var escorts = hunters.Where(c => c != apex).ToList();
        Assert.Equal(2, escorts.Count);
        // Two escorts stand 3 to 6 m from the apex.
        Assert.All(escorts, e => Assert.InRange(Utils.DistanceXZ(e.transform.position, apex.transform.position), 3f, 6f));
        string said = data.Said;
        Assert.Contains("An Apex Predator hunts you!", said);
        Assert.Contains("A strong champion has come to test your skill.", said);
        // A second hunt is refused while one is running.
        Assert.Equal("A hunt is already on.", TestGame.Run("lla-hunted"));

        hunters.ForEach(c => TestGame.Kill(c));
        Ev.Tick(1.5f);
        Assert.Contains("The Apex Predator has fallen! A reward awaits.", data.Said);
        var chest = Ev.Chests().Single();
        Assert.Equal(Ev.Me.GetPlayerID(), chest.m_nview.GetZDO().GetLong("LLA_ChestFor"));
        // The apex's chest is placed about 3 m from the player and holds the same 15 coins as an
        // event chest.
        Assert.Equal(3f, Utils.DistanceXZ(chest.transform.position, Ev.Me.transform.position), 1);
        Assert.Equal(15, chest.GetInventory().GetAllItems().Single(i => i.m_shared.m_name == "$item_coins").m_stack);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void APackHuntEndsWhenThePlayerEscapesOrTimeRunsOut(bool escape)
    {
        using var data = Ev.Fresh();
        // A fixed random seed makes the pack's size and kinds repeatable.
        UnityEngine.Random.InitState(3);
        Assert.Equal("You are being hunted.", TestGame.Run("lla-hunted normal"));
        var pack = Ev.Spawned("LLA_Hunt", -1);
        // A normal pack has 2 to 5 Greylings or Boars.
        Assert.InRange(pack.Count, 2, 5);
        Assert.All(pack, c => Assert.Contains(Utils.GetPrefabName(c.gameObject), new[] { "Greyling", "Boar" }));
        Assert.Contains("You are being hunted!", data.Said);

        // Away from the pack the hunt is over within a minute; staying near it, it times out.
        if (escape) Ev.Me.transform.position = new Vector3(0f, 0f, -400f);
        float dt = escape ? 5f : 10f;
        // Escaping, 55 s in 5 s frames keeps the hunt on and 10 s more ends it; staying, 590 s in
        // 10 s frames keeps it on and 20 s more, 610 s, ends it.
        Ev.Tick(escape ? 55f : 590f, dt);
        Assert.DoesNotContain("The hunt is over.", data.Said);
        Ev.Tick(2 * dt, dt);
        Assert.Contains("The hunt is over.", data.Said);
    }

    [Fact]
    public void AHuntEndsWhenTheHuntedDies()
    {
        using var data = Ev.Fresh();
        // The setting is saved and set by hand, and the finally block restores it.
        bool debug = Plugin.DebugLogging.Value;
        Plugin.DebugLogging.Value = true;
        int log = TestGame.LogMark();
        try
        {
            TestGame.Run("lla-hunted normal");
            var me = Ev.Me;
            // A million damage kills the player outright.
            me.Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = 1e6f } });
            Assert.True(me.IsDead());
            // One 1 s frame lets the hunt notice the death and log that it ended without a win.
            Engine.Frame(1f);
            Assert.Contains("[Hunted] Ended without a win.", TestGame.LogSince(log));
        }
        finally
        {
            Plugin.DebugLogging.Value = debug;
            // The player is respawned at the origin before cleaning, since the helpers use the
            // local player.
            Game.instance.SpawnPlayer(Vector3.zero);
            Engine.Frame();
            Ev.Clean();
        }
        // A new hunt starts, showing the old one really ended.
        Assert.Equal("You are being hunted.", TestGame.Run("lla-hunted normal"));
    }

    [Fact]
    public void ConsoleListsAndPlacesEventsStartsHuntsAndListsAndClearsChestPings()
    {
        using var data = Ev.Fresh();
        // With no events placed the command says none are known.
        Assert.Equal("No world events known yet.", TestGame.Run("lla-event"));
        Assert.Equal("Placed a Champion in the Meadows, 30 m ahead. Walk to it.", TestGame.Run("lla-event champion"));
        Ev.Claim();
        var ev = Ev.Known("Champion");
        // The listing shows the id, type, biome, state and distance of each known event.
        Assert.Equal("#" + ev.Id + " Champion (Meadows, under way) 30 m away", TestGame.Run("lla-event"));
        Assert.StartsWith("Unknown event type. Types: Horde, Ambush, Champion, Defend, Boss, Shrine, Hunted", TestGame.Run("lla-event Parade"));
        Assert.Equal("Use: lla-hunted [apex|normal]", TestGame.Run("lla-hunted sideways"));
        // lla-event Hunted starts a hunt of either kind; the disposed data cleans it up.
        Assert.Contains(TestGame.Run("lla-event Hunted"), new[] { "You are being hunted.", "An Apex Predator is coming." });

        // Killing every creature of the champion event wins it and leaves one chest ping 30 m
        // away.
        Ev.Spawned("LLA_Event", ev.Id).ForEach(c => TestGame.Kill(c));
        Ev.Tick(1.5f);
        Assert.Equal("1 reward chest ping(s): 30 m away.", TestGame.Run("lla-chestpings"));
        Assert.Equal("Reward chest pings cleared.", TestGame.Run("lla-chestpings clear"));
        Assert.Equal("No reward chest pings.", TestGame.Run("lla-chestpings"));
    }

    /// <summary>Helpers: a private copy of the event data, time passing, the event's creatures and chests.</summary>
    private static class Ev
    {
        public static Player Me => Player.m_localPlayer;
        /// <summary>
        /// LastOrDefault returns the newest known event of that type, or null once it has ended.
        /// </summary>
        public static WorldEvent Known(string type) => WorldEvents.All.LastOrDefault(e => e.Type == type);

        /// <summary>The world's events data read afresh from its file, with no new events placed and
        /// no hunts rolled; put back, with the events run out and the host's list emptied, when disposed.</summary>
        public sealed class Data : IDisposable
        {
            /// <summary>
            /// The field initializer captures the data in use before the constructor swaps this
            /// file in.
            /// </summary>
            readonly EventFile _saved = DataStore.Events;
            readonly int _said;
            public readonly EventFile File = TestGame.ReadData<EventFile>("events.yml");
            public Data()
            {
                // The file is prepared before its fields are set and before it is put in use.
                File.Prepare();
                File.PerPlayer = 0;
                File.Hunted.Enabled = false;
                DataStore.Events = File;
                // Cleaning, then a tick with events disabled, makes the host empty its list before
                // events are turned back on.
                Clean();
                File.Enabled = false;
                Tick(1.5f);
                File.Enabled = true;
                // The mark is taken last, so messages from setup are not counted in Said.
                _said = TestGame.SaidMark();
            }

            /// <summary>What the player was told since the data was swapped in.</summary>
            public string Said => TestGame.SaidSince(_said);

            /// <summary>
            /// Dispose mirrors the constructor: clean, let the disabled host empty its list, then
            /// restore the saved data.
            /// </summary>
            public void Dispose()
            {
                Clean();
                File.Enabled = false;
                Tick(1.5f);
                DataStore.Events = _saved;
            }
        }

        public static Data Fresh()
        {
            // The game must be running before Data reads the store and ticks.
            TestGame.Start();
            return new Data();
        }

        /// <summary>Frames of dt seconds until the time has passed.</summary>
        public static void Tick(float seconds, float dt = 0.5f) => Engine.Seconds(seconds, dt);

        /// <summary>Two ticks of the events' clock: the host gives the event to the player, whose game then runs it.</summary>
        public static void Claim() => Tick(2.5f);

        /// <summary>Moves the game clock on, then lets the host's once-a-second tick run.</summary>
        public static void Hours(double hours)
        {
            ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + hours * 3600);
            Tick(1.5f);
        }

        /// <summary>
        /// Runs 5 s frames, checking after each, for up to 400 s by default, 80 frames; returns
        /// false if the condition never held.
        /// </summary>
        public static bool TickUntil(Func<bool> done, float seconds = 400f)
        {
            for (float t = 0; t < seconds; t += 5f)
            {
                Engine.Frame(5f);
                if (done()) return true;
            }
            return false;
        }

        /// <summary>Places an event of the type straight ahead of the player, the given distance away.</summary>
        public static WorldEvent Place(string type, float distance)
        {
            // The command places an event 30 m ahead, so standing at distance - 30 puts it at
            // distance from the origin, where the player then returns.
            Me.transform.position = new Vector3(0f, 0f, distance - 30f);
            TestGame.Run("lla-event " + type, 0);
            Me.transform.position = Vector3.zero;
            // One frame lets the new event reach the list before it is looked up.
            Engine.Frame();
            return Known(type);
        }

        /// <summary>Living creatures whose ZDO carries the key with that value (-1: any value).</summary>
        public static List<Character> Spawned(string key, int id) => Character.GetAllCharacters()
            .Where(c => c != null && !c.IsPlayer() && !c.IsDead() && c.m_nview != null && c.m_nview.IsValid()
                        && (id < 0 ? c.m_nview.GetZDO().GetInt(key) != 0 : c.m_nview.GetZDO().GetInt(key) == id)).ToList();

        /// <summary>
        /// Only containers with a nonzero LLA_ChestFor, the owner's player id, count as reward
        /// chests.
        /// </summary>
        public static List<Container> Chests() => UnityEngine.Object.FindObjectsOfType<Container>()
            .Where(c => c.m_nview != null && c.m_nview.IsValid() && c.m_nview.GetZDO().GetLong("LLA_ChestFor") != 0L).ToList();

        public static void Hit(WearNTear piece, Character attacker, float damage)
        {
            var hit = new HitData { m_damage = new HitData.DamageTypes { m_damage = damage } };
            // The attacker is set on the hit so the piece can tell a player's blow from a
            // raider's.
            hit.SetAttacker(attacker);
            piece.Damage(hit);
        }

        /// <summary>Ends the hunt and runs out the events, removes what they and the test left, and
        /// brings the player back to the origin.</summary>
        public static void Clean()
        {
            TestGame.CleanUp();
            // All hunt and event creatures are killed first, and the tick lets their events see it
            // and end.
            foreach (var c in Spawned("LLA_Hunt", -1).Concat(Spawned("LLA_Event", -1))) TestGame.Kill(c);
            Tick(1.5f);
            // Runners, chests and ward bars left by the events are then destroyed, and the chest
            // pings are cleared.
            foreach (var runner in UnityEngine.Object.FindObjectsOfType<EventRunner>()) UnityEngine.Object.Destroy(runner.gameObject);
            foreach (var chest in Chests()) ZNetScene.instance.Destroy(chest.gameObject);
            foreach (var ward in UnityEngine.Object.FindObjectsOfType<WardHealthBar>()) ZNetScene.instance.Destroy(ward.gameObject);
            TestGame.Run("lla-chestpings clear");
            Engine.Frame();
        }
    }
}
