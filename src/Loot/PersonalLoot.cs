/*
 * Reserves a rolled item for one player by writing the owner id, owner name and an expiry in
 * server seconds into the item's custom data. For the local player, pickup checks read those keys
 * back. While another player's reservation has not expired, CanPickup reports false, and Interact
 * is skipped with a center-screen message naming the owner. Each patched Inventory.AddItem
 * overload strips the keys, and the drop-time key, before the item is stored.
 */
using System.Globalization;
using HarmonyLib;

namespace LegendaryLoot.Loot
{
    /// <summary>Personal loot: a rolled item can be reserved for one player for the configured number
    /// of minutes. Until then, no one else can pick it up; afterwards it is free for anyone. The
    /// reservation clears once the item enters an inventory.</summary>
    public static class PersonalLoot
    {
        public const string OwnerKey = "LLA.owner";
        public const string OwnerNameKey = "LLA.ownerName";
        public const string UntilKey = "LLA.ownerUntil";

        /// <summary>Reserves a rolled item for its owner, stored in the item's custom data.</summary>
        public static void Reserve(ItemDrop.ItemData item, long playerId, string playerName)
        {
            // Nothing is written for player id 0, a setting of zero or fewer minutes, or with no
            // ZNet instance, so the item stays free to anyone.
            if (playerId == 0 || Plugin.PersonalLootMinutes.Value <= 0f || ZNet.instance == null) return;
            // Example: at server time 1000 s with 2.5 minutes set, the expiry is 1000 + 150 =
            // 1150, stored below as a whole number with no decimals.
            double until = ZNet.instance.GetTimeSeconds() + Plugin.PersonalLootMinutes.Value * 60.0;
            item.m_customData[OwnerKey] = playerId.ToString(CultureInfo.InvariantCulture);
            item.m_customData[OwnerNameKey] = playerName ?? "";
            item.m_customData[UntilKey] = until.ToString("0", CultureInfo.InvariantCulture);
        }

        /// <summary>Removes the reservation and the drop time from an item.</summary>
        public static void Clear(ItemDrop.ItemData item)
        {
            if (item?.m_customData == null) return;
            item.m_customData.Remove(OwnerKey);
            item.m_customData.Remove(OwnerNameKey);
            item.m_customData.Remove(UntilKey);
            item.m_customData.Remove(DropSound.DropTimeKey);
        }

        public static bool IsReservedForOther(ItemDrop.ItemData item, long playerId, out string? ownerName)
        {
            ownerName = null;
            // An item without an owner key is never reserved.
            if (item?.m_customData == null || !item.m_customData.TryGetValue(OwnerKey, out var raw)) return false;
            // An unparsable id, id 0 or the asking player's own id all count as not reserved for
            // someone else.
            if (!long.TryParse(raw, out long owner) || owner == 0 || owner == playerId) return false;
            // The reservation lapses only once server time passes a parsable expiry. A missing or
            // unparsable expiry, or no ZNet instance, keeps it in force.
            if (item.m_customData.TryGetValue(UntilKey, out var until) &&
                double.TryParse(until, NumberStyles.Float, CultureInfo.InvariantCulture, out var t) &&
                ZNet.instance != null && ZNet.instance.GetTimeSeconds() > t) return false;
            // The name stays null when its key is absent, and Interact then shows the generic
            // message.
            item.m_customData.TryGetValue(OwnerNameKey, out ownerName);
            return true;
        }

        /// <summary>
        /// With no local player this is 0, which equals no stored owner, so any unexpired
        /// reservation blocks.
        /// </summary>
        private static long LocalId => Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0;

        [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.CanPickup))]
        private static class Patch_CanPickup
        {
            private static void Postfix(ItemDrop __instance, ref bool __result)
            {
                // Only narrows a pickup the game already allowed; a false result is never turned
                // true.
                if (__result && IsReservedForOther(__instance.m_itemData, LocalId, out _)) __result = false;
            }
        }

        [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Interact))]
        private static class Patch_Interact
        {
            private static bool Prefix(ItemDrop __instance, ref bool __result)
            {
                // Returning false skips the game's own Interact and leaves the result false.
                if (!IsReservedForOther(__instance.m_itemData, LocalId, out var name)) return true;
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                    string.IsNullOrEmpty(name) ? "This loot belongs to another player" : "This loot belongs to " + name, 0, null);
                __result = false;
                return false;
            }
        }

        /// <summary>The reservation clears the moment the item is added to an inventory.</summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData) })]
        private static class Patch_AddItem { private static void Prefix(ItemDrop.ItemData item) => Clear(item); }

        /// <summary>
        /// Same clearing as above, for the overload that also takes grid coordinates and more
        /// arguments.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
        private static class Patch_AddItemAt { private static void Prefix(ItemDrop.ItemData item) => Clear(item); }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
        private static class Patch_AddItemPos { private static void Prefix(ItemDrop.ItemData item) => Clear(item); }
    }
}
