/*
 * Changes how hard non-player, untamed characters hit and how much damage they take while it is
 * night, and tells the local player when night begins and ends. Active requires the enemy data,
 * the night block and the environment's night check to all agree. Settings fall back to defaults
 * when the night block is missing.
 */
using HarmonyLib;
using LegendaryLoot.Data;
using UnityEngine;

namespace LegendaryLoot.Enemies
{
    /// <summary>enemies.yml night block: ambient mob changes while the sun is down.</summary>
    public static class Night
    {
        /// <summary>
        /// A missing block yields a fresh default each time it is read.
        /// </summary>
        private static NightSettings S => DataStore.Enemies.Night ?? new NightSettings();
        public static bool Active => DataStore.Enemies.Enabled && S.Enabled
                                     && EnvMan.instance != null && EnvMan.IsNight();
        /// <summary>
        /// Bosses are included only when the Bosses setting is on.
        /// </summary>
        private static bool Applies(Character c) => c != null && !c.IsPlayer() && !c.IsTamed()
                                                   && (!c.IsBoss() || S.Bosses);

        // Tells the local player when night falls and when dawn breaks.
        [HarmonyPatch(typeof(Player), "Update")]
        private static class Patch_Message
        {
            static float _next;
            static void Postfix(Player __instance)
            {
                // Checks run once per second and only for the local player.
                if (__instance != Player.m_localPlayer || Time.time < _next) return;
                _next = Time.time + 1f;
                int cur = Active ? 1 : 0;

                // While _last is -1, the first check only records the state without sending a
                // message; messages are also skipped while the player is dead.
                if (_last >= 0 && cur != _last && !__instance.IsDead())
                {
                    string text = cur == 1 ? S.NightText : S.DawnText;
                    if (!string.IsNullOrEmpty(text)) __instance.Message(MessageHud.MessageType.Center, text);
                }
                _last = cur;
            }
        }
        static int _last = -1;

        [HarmonyPatch(typeof(Game), "Start")]
        private static class Patch_Reset { static void Postfix() => _last = -1; }


        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class Patch_Damage
        {
            [HarmonyPriority(Priority.High)]
            static void Prefix(Character __instance, HitData hit)
            {
                if (hit == null || !Active) return;
                try
                {
                    // Example: Damage 50 multiplies the hit by 1.5; values below -100 clamp to 0.
                    // Both rules apply when one affected character hits another.
                    if (Applies(hit.GetAttacker()) && S.Damage != 0f)
                        hit.ApplyModifier(Mathf.Max(0f, 1f + S.Damage / 100f));
                    // Example: Health 100 halves incoming damage, acting like doubled HP; values
                    // at or below -100 are skipped.
                    if (Applies(__instance) && S.Health > -100f)
                        hit.ApplyModifier(1f / Mathf.Max(0.01f, 1f + S.Health / 100f));
                }
                catch (System.Exception e) { Plugin.Log.LogWarning("Night: " + e.Message); }
            }
        }
    }
}
