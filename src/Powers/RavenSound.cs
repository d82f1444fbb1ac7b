using System.IO;
using HarmonyLib;
using UnityEngine;

namespace LegendaryLoot.Powers
{
    // The raven summon's sounds, for every client: a sound file played at a point,
    // locally in single player and over the network otherwise.
    public static class RavenSound
    {
        public const string File = "ravenattack.ogg";

        const string Rpc = "LLA_Sound";

        public static void Broadcast(string file, Vector3 pos)
        {
            // With no routed RPC instance, the sound plays only locally.
            if (ZRoutedRpc.instance == null) { SoundLibrary.PlayAt(file, pos, 1f, 40f, false); return; }   // single player
            // Target 0 addresses every peer, this one included, and the registered handler plays
            // the sound there.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, file, pos);
        }

        // A raven summon's attack drops its own start and trigger effects and plays the
        // raven sound once instead.
        [HarmonyPatch(typeof(Attack), "Start")]
        private static class Patch_Attack
        {
            static void Prefix(Attack __instance, Humanoid character)
            {
                if (character == null || Summons.LookOf(character) != "raven") return;
                // The stock effects are emptied so they don't play alongside the raven sound.
                __instance.m_startEffect = new EffectList();
                __instance.m_triggerEffect = new EffectList();
                Broadcast(File, character.transform.position);
            }
        }

        // Registers the sound RPC each time a game starts.
        [HarmonyPatch(typeof(Game), "Start")]
        private static class Patch_Register
        {
            static void Postfix()
            {
                // Each client plays the received sound at the given point, with a 40-unit range.
                ZRoutedRpc.instance.Register<string, Vector3>(Rpc, (_, file, pos) => SoundLibrary.PlayAt(file, pos, 1f, 40f, false));
            }
        }
    }
}
