/*
 * Starts the test game once and checks the plugin's whole start-up: the 0.0.61 banner in the log,
 * the drop multiplier bound at its default of 1, loot.yml installed and its tables loaded, sounds
 * found both by file name and by a stall's voice prefix, and over a hundred Harmony patches owned
 * by the mod's GUID.
 */
using System.Linq;
using HarmonyLib;
using LegendaryLoot.Data;
using UnityEngine;
using Xunit;

namespace LegendaryLoot.Tests;

public class StartTests
{
    [Fact]
    public void PluginStartBindsSettingsLoadsDataAndSoundsAndAppliesEveryPatch()
    {
        TestGame.Start();
        Engine.Frames(5);
        Assert.Contains("Legendary Loot and ARPG 0.0.61 loaded.", TestGame.Log);
        Assert.NotNull(Plugin.DropMultiplier);
        Assert.Equal(1f, Plugin.DropMultiplier.Value);
        Assert.True(System.IO.File.Exists(System.IO.Path.Combine(DataStore.Folder, "loot.yml")));
        Assert.NotEmpty(DataStore.Loot.BiomeOrder);
        Assert.NotNull(SoundLibrary.Get("magicdrop.ogg"));
        Assert.NotEmpty(SoundLibrary.FindPrefix(DataStore.Vendors.Stalls["Tavern"].Voice));
        Assert.True(Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.ModGuid)) > 100);
    }
}
