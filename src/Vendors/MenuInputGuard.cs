using System;
using HarmonyLib;
using UnityEngine;

namespace LegendaryLoot.Vendors;

/// <summary>
/// A shop is a menu: while one is open, clicking in it doesn't swing a weapon.
///
/// The attack-input patches of another combat mod are looked up by name on the first shop open
/// and given a prefix that skips them while <see cref="StoreGui.IsVisible"/> is true. If that mod
/// isn't installed, nothing is patched.
/// </summary>
public static class MenuInputGuard
{
    public static bool ShopOpen => StoreGui.IsVisible();

    private static bool _done;
    private static readonly string[] Targets =
    {
        "KeenCombat.Patches.AttackInputPatch:Postfix",
        "KeenCombat.Patches.AttackInputPatch:Prefix",
    };

    // Prefix on the targets: false skips them while a shop is open.
    private static bool Guard() => !ShopOpen;

    private static void PatchOthers()
    {
        if (_done) return;
        // Set before patching, so a failed patch isn't retried on later shop opens.
        _done = true;
        // A separate Harmony id keeps these patches apart from the plugin's own.
        var harmony = new Harmony("MiviTix.LegendaryLootARPG.menuguard");
        var guard = AccessTools.Method(typeof(MenuInputGuard),
            nameof(Guard));
        foreach (string id in Targets)
        {
            var parts = id.Split(':');
            var t = AccessTools.TypeByName(parts[0]);
            var m = t != null ? AccessTools.Method(t, parts[1]) : null;
            // A missing type or method is skipped without a log line.
            if (m == null) continue;
            try
            {
                // A Harmony prefix that returns false skips the patched method.
                harmony.Patch(m, prefix: new HarmonyMethod(guard));
                Plugin.Log.LogInfo($"Shop input guard: {id} pauses while a shop is open.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Shop input guard couldn't patch {id}: {e.Message}");
            }
        }
    }

    [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.Show))]
    private static class Patch_Show
    {
        /// <summary>
        /// A prefix, so the guard is in place before the first shop becomes visible.
        /// </summary>
        private static void Prefix() => PatchOthers();
    }
}
