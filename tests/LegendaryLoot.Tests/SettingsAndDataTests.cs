/*
 * Drives the mod's settings file and YAML data folder through hosted and started test games, then
 * checks what was written to disk and to the log. The settings tests cover the sync notes in the
 * .cfg, a hand edit surviving a restart, and which entries the config sync marks as server-synced.
 * The data tests seed the folder with stale, edited and unstamped copies, then check how the
 * .defaults stamps decide what is replaced, kept or backed up. They also check live reloads,
 * broken files, and the merging of built-in keys that an older copy lacks.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using LegendaryLoot.Data;
using LegendaryLoot.Powers;
using Xunit;

namespace LegendaryLoot.Tests;

public class SettingsAndDataTests
{
    static string Cfg(string folder) => Path.Combine(folder, Plugin.ModGuid + ".cfg");

    /// <summary>
    /// Content stamp in the form the .defaults file stores it: the uppercase hex SHA-1 of the text
    /// after CRLF becomes LF and trailing whitespace is trimmed. A different line ending or final
    /// newline therefore leaves the stamp the same.
    /// </summary>
    static string Stamp(string text)
    {
        using var sha = SHA1.Create();
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text.Replace("\r\n", "\n").TrimEnd()))).Replace("-", "");
    }

    [Fact]
    public void SettingsFileIsWrittenWithSyncNotesAndAnEditHoldsAtTheNextStart()
    {
        string folder = TestGame.TempFolder();
        string first = TestGame.Host(folder);
        Assert.Contains("loaded.", first);
        string cfg = File.ReadAllText(Cfg(folder));
        Assert.Contains("Drop chance multiplier = 1", cfg);
        Assert.Contains("[Synced with server]", cfg);
        Assert.Contains("Debug logging = false", cfg);
        Assert.Contains("Writes every loot roll to the BepInEx log. Useful while testing. [Not synced with server]", cfg);
        Assert.DoesNotContain("Parsed loot.yml.", first);

        // Debug logging was off at the first start, so no parse line appeared. Turning it on in
        // the file and hosting again shows the edit was read back and not reset to the default.
        File.WriteAllText(Cfg(folder), cfg.Replace("Debug logging = false", "Debug logging = true"));
        string second = TestGame.Host(folder);
        Assert.Contains("Parsed loot.yml.", second);
    }

    [Fact]
    public void ConfigLockAndVersionGateAreRegisteredAndTheLocalGameIsTheSourceOfTruth()
    {
        TestGame.Start();
        var sync = Plugin.ConfigSync;
        Assert.Same(Plugin.ServerConfigLocked, sync.LockingConfigEntry);
        Assert.True(sync.IsLocked);
        Assert.True(sync.ModRequired);
        // An older client version is refused, while the plugin's own version passes the gate.
        Assert.False(sync.Accepts("0.0.60"));
        Assert.True(sync.Accepts(Plugin.ModVersion));
        Assert.True(sync.IsSourceOfTruth);
        Assert.Contains(sync.Entries, e => e.BaseConfig == Plugin.DropMultiplier && e.SynchronizedConfig);
        Assert.Contains(sync.Entries, e => e.BaseConfig == Plugin.DebugLogging && !e.SynchronizedConfig);
    }

    [Fact]
    public void DebugLoggingLogsLootRollsOnlyWhenOn()
    {
        TestGame.Start();
        int mark = TestGame.LogMark();
        TestGame.Run("lla-drop");
        Assert.DoesNotContain("[Loot]", TestGame.LogSince(mark));
        using (TestGame.Setting(Plugin.DebugLogging, true))
        {
            mark = TestGame.LogMark();
            TestGame.Run("lla-drop");
            Assert.Contains("[Loot] ", TestGame.LogSince(mark));
        }
    }

    [Fact]
    public void DefaultDataIsInstalledUpgradedKeptOrBackedUp()
    {
        string folder = TestGame.TempFolder();
        string data = Path.Combine(folder, "LegendaryLootARPG");
        Directory.CreateDirectory(data);
        File.WriteAllText(Path.Combine(data, "uniques.yml"), "# an older default\n[]\n");
        File.WriteAllText(Path.Combine(data, "affixes.yml"), "# my own affixes\n[]\n");
        File.WriteAllText(Path.Combine(data, "events.yml"), "# from before the stamps\n{}\n");
        // Three cases are seeded here. uniques.yml still matches its stamp, so it counts as an
        // untouched default and is replaced. affixes.yml differs from its stamp, so it counts as
        // edited and is kept. events.yml has no stamp at all, so it is saved as .bak before the
        // built-in copy goes in. loot.yml is missing and is installed.
        File.WriteAllText(Path.Combine(data, ".defaults"),
            "uniques.yml=" + Stamp("# an older default\n[]\n") + "\naffixes.yml=" + Stamp("# the default I was given\n[]\n") + "\n");

        string output = TestGame.Host(folder);

        string Read(string f) => File.ReadAllText(Path.Combine(data, f));
        Assert.Contains("biomeOrder", Read("loot.yml"));
        Assert.Contains("uniques.yml updated to this version's built-in copy.", output);
        Assert.DoesNotContain("older default", Read("uniques.yml"));
        Assert.Contains("affixes.yml has your own edits, so it was kept.", output);
        Assert.Equal("# my own affixes\n[]\n", Read("affixes.yml"));
        Assert.Contains("Your previous copy is saved as events.yml.bak.", output);
        Assert.Equal("# from before the stamps\n{}\n", Read("events.yml.bak"));
        string stamps = Read(".defaults");
        Assert.Contains("loot.yml=" + Stamp(Read("loot.yml")), stamps);
        Assert.Contains("events.yml=" + Stamp(Read("events.yml")), stamps);
        // The kept affixes.yml keeps its old stamp, so it is still judged against the default it
        // was given and not against its edited text.
        Assert.Contains("affixes.yml=" + Stamp("# the default I was given\n[]\n"), stamps);
    }

    [Fact]
    public void EditedDataReloadsOnTheNextFrameAndABrokenFileKeepsThePreviousTables()
    {
        TestGame.Start();
        using (TestGame.EditData("loot.yml", text => text.Replace("dropChanceBase: 0.10", "dropChanceBase: 0.5")))
        {
            Assert.Equal(0.5f, DataStore.Loot.DropChanceBase);
            int mark = TestGame.LogMark();
            // The broken text is an unclosed flow sequence, so the next reload fails to parse and
            // the tables from the last good read must stay in place.
            File.WriteAllText(Path.Combine(DataStore.Folder, "loot.yml"), "dropChanceBase: [broken\n");
            Assert.True(TestGame.WaitForLog(mark, "Could not read loot.yml"));
            Assert.Equal(0.5f, DataStore.Loot.DropChanceBase);
        }
    }

    [Fact]
    public void BuiltInPowersAndLootKeysMissingFromAnOlderCopyAreMergedIn()
    {
        TestGame.Start();
        int mark = TestGame.LogMark();
        // Both copies lack most built-in content: powers.yml has no affixes and loot.yml sets the
        // biome of only one creature. The merge must add LifeSteal and the Greyling entry, while
        // Neck keeps the copy's Swamp.
        using (TestGame.EditData("powers.yml", _ => "affixes: {}\n"))
        using (TestGame.EditData("loot.yml", _ => "creatureBiomes: { Neck: Swamp }\nexcludedItems: [Club]\n"))
        {
            Assert.Contains("built-in powers your copy didn't have yet", TestGame.LogSince(mark));
            Assert.True(PowerStore.HasAffix("LifeSteal"));
            Assert.Equal("Swamp", DataStore.Loot.CreatureBiomes["Neck"]);
            Assert.Equal("Meadows", DataStore.Loot.CreatureBiomes["Greyling"]);
        }
    }
}
