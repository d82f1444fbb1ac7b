using System;
using System.Collections.Generic;
using HarmonyLib;
using LegendaryLoot.Data;
using UnityEngine;

namespace LegendaryLoot.Vendors;

/// <summary>
/// The vendor half of a stall. It turns to face a nearby player and says its greeting once per player. It chatters
/// while a player stays close, and it adds a voice line when its definition has one.
/// </summary>
public class StallVendor : MonoBehaviour
{
    /// <summary>
    /// AddVendor sets this after AddComponent, so Awake runs without it. Def therefore reads it on
    /// each call.
    /// </summary>
    public string Key;
    private Trader _trader;
    private ZNetView _nview;
    /// <summary>
    /// One flag for the whole vendor, cleared only when no player is within 12 m.
    /// </summary>
    private bool _greeted;

    public StallDef Def => Key != null && DataStore.Vendors.Stalls.TryGetValue(Key, out StallDef def) ? def : null;

    private void Awake()
    {
        _trader = GetComponent<Trader>();
        _nview = GetComponentInParent<ZNetView>();
    }

    /// <summary>
    /// Not live on the hidden templates, and not until the stall's network object is valid.
    /// </summary>
    public bool Live => _nview != null && _nview.IsValid();

    /// <summary>
    /// Turns towards the closest player within reach. When the local player first comes within greeting distance,
    /// a voice line plays.
    /// </summary>
    private void Update()
    {
        if (!Live) return;
        // 12 m matches the Trader's stand range.
        Player near = Player.GetClosestPlayer(transform.position, 12f);
        if (near == null) { _greeted = false; return; }

        Vector3 to = near.transform.position - transform.position;
        to.y = 0f;
        // Anything under 0.1 m away gives no usable direction for LookRotation.
        if (to.sqrMagnitude > 0.01f)
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(to), 120f * Time.deltaTime);

        // Only the local player triggers this, and only while closest. Five metres matches the
        // greet range. This plays only a voice line. The text greeting comes from Interact.
        if (!_greeted && near == Player.m_localPlayer && to.magnitude < 5f)
        {
            _greeted = true;
            Voice();
        }
    }

    /// <summary>Plays a sound from the definition's Voice prefix, picked at random, at the stall's mouth, at the chance its yml gives.</summary>
    public void Voice()
    {
        StallDef def = Def;
        if (def == null || string.IsNullOrEmpty(def.Voice)) return;
        // VoiceChance is a percentage: 0 never plays, 100 always does.
        if (UnityEngine.Random.value * 100f >= def.VoiceChance) return;

        List<string> clips = SoundLibrary.FindPrefix(def.Voice);
        if (clips.Count > 0) SoundLibrary.PlayAt(clips[UnityEngine.Random.Range(0, clips.Count)], transform.position + Vector3.up, 1f, 25f, true);
    }

    public static StallVendor Of(Trader t) => t != null ? t.GetComponent<StallVendor>() : null;


    // -- patches --------------------------------------------------------------

    /// <summary>
    /// A stall's vendor skips Trader.Update. It turns and greets in its own Update instead.
    /// </summary>
    [HarmonyPatch(typeof(Trader), "Update")]
    private static class Patch_Update
    {
        /// <summary>
        /// Returning false skips Trader.Update for stall vendors only. Other traders run as usual.
        /// </summary>
        private static bool Prefix(Trader __instance) => StallVendor.Of(__instance) == null;
    }

    /// <summary>
    /// A stall only chatters while it is live, no store is open and a player is within greeting range.
    /// </summary>
    [HarmonyPatch(typeof(Trader), "RandomTalk")]
    private static class Patch_RandomTalk
    {
        private static bool Prefix(Trader __instance)
        {
            StallVendor v = StallVendor.Of(__instance);
            if (v == null) return true;

            if (!v.Live || StoreGui.IsVisible() || !Player.IsPlayerInRange(__instance.transform.position, __instance.m_greetRange)) return false;
            if (__instance.m_randomTalk.Count > 0)
                __instance.Say(__instance.m_randomTalk[UnityEngine.Random.Range(0, __instance.m_randomTalk.Count)], "");
            return false;
        }
    }

    /// <summary>Shows a line above the vendor and plays the definition's voice with it.</summary>
    [HarmonyPatch(typeof(Trader), nameof(Trader.Say), new[] { typeof(string), typeof(string) })]
    private static class Patch_Say
    {
        private static bool Prefix(Trader __instance, string text)
        {
            StallVendor v = StallVendor.Of(__instance);
            if (v == null) return true;

            if (!v.Live || Chat.instance == null) return false;
            Chat.instance.SetNpcText(__instance.gameObject, Vector3.up * __instance.m_dialogHeight, 20f, __instance.m_hideDialogDelay, "", text, false);
            v.Voice();
            return false;
        }
    }

    /// <summary>
    /// A stall's vendor only answers once it is live.
    /// </summary>
    [HarmonyPatch(typeof(Trader), "Interact")]
    private static class Patch_Interact
    {
        /// <summary>
        /// Null-check first, so other traders always answer.
        /// </summary>
        private static bool Prefix(Trader __instance) => StallVendor.Of(__instance) == null || StallVendor.Of(__instance).Live;

        /// <summary>Once per stall per player: the definition's greeting line, if it has one.</summary>
        private static void Postfix(Trader __instance, Humanoid character)
        {
            StallVendor v = StallVendor.Of(__instance);
            // Only the local player gets the greeting. That also makes the cast below hold.
            if (v == null || character != Player.m_localPlayer) return;

            StallDef def = v.Def;
            Player player = (Player)character;
            player.m_customData.TryGetValue(MetKey, out string met);
            // The stalls already met are stored with the player as a comma-separated list of keys,
            // for example "Smith,Baker".
            HashSet<string> greeted = new HashSet<string>((met ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            // Without a greeting nothing is recorded, so a greeting added later still plays once.
            if (def == null || string.IsNullOrEmpty(def.Greeting) || greeted.Contains(v.Key)) return;

            greeted.Add(v.Key);
            player.m_customData[MetKey] = string.Join(",", greeted);
            __instance.Say(def.Greeting, "");
        }
    }

    private const string MetKey = "LLA.stallsMet";

    /// <summary>A stall sells the stock its definition gives.</summary>
    [HarmonyPatch(typeof(Trader), nameof(Trader.GetAvailableItems))]
    private static class Patch_Items
    {
        private static void Postfix(Trader __instance, ref List<Trader.TradeItem> __result)
        {
            StallVendor v = StallVendor.Of(__instance);
            if (v == null) return;
            // The definition's stock replaces the Trader's own list completely.
            __result = StallStock.For(v.Def);
        }
    }
}
