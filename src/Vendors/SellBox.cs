/*
 * Turns a hidden container parented to the local player into a sell box shown in the game's own
 * inventory screen, and uses Harmony patches so the take-all button sells, stack-all is blocked
 * and unsellable or equipped items are refused. Open hides the shop and waits one frame, then
 * GetBox builds or reuses the container and InventoryGui shows it. While the box is open, the
 * InventoryGui.Update postfix relabels the button with the running total and hides stack-all; once
 * it is closed, it restores both. Sell needs a second press for some tiers, tracked by _armed and
 * _armedTotal. Unsold items go back to the player when the container is set not in use, before a
 * profile save and on the local player's death.
 */
using System.Collections;
using HarmonyLib;
using LegendaryLoot.Core;
using LegendaryLoot.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LegendaryLoot.Vendors;

/// <summary>
/// The Vendor's player-side sellbox.
///
/// The box is a hidden container carried by the player and shown in the game's own inventory screen.
/// "Take all" is relabelled and pointed at the sale.
/// </summary>
public static class SellBox
{
    /// <summary>
    /// The grid is 8 by 4, so the box holds at most 32 item slots.
    /// </summary>
    private const int Width = 8;
    private const int Height = 4;
    /// <summary>
    /// Distance in world units between trader and player beyond which UpdateUi closes the
    /// inventory.
    /// </summary>
    private const float WalkAwayDistance = 12f;

    /// <summary>
    /// One box shared by every patch below; all the static state lives as long as the game session.
    /// </summary>
    private static Container _box;
    private static Trader _trader;
    /// <summary>
    /// The confirmation is tied to the total that was shown; if the box contents change the total,
    /// the arming is dropped.
    /// </summary>
    private static bool _armed;
    private static int _armedTotal;
    /// <summary>
    /// Original take-all label; non-null also means the button is currently relabelled and must be
    /// restored.
    /// </summary>
    private static string _takeAllText;
    private static bool _stackAllWasActive;

    /// <summary>
    /// Reference comparison against the single box, so it is false until GetBox has run at least
    /// once.
    /// </summary>
    public static bool Is(Container c) => c != null && _box != null && c == _box;
    public static bool IsInventory(Inventory inv) => inv != null && _box != null && _box.m_inventory == inv;
    public static bool IsOpen => _box != null && InventoryGui.instance != null && InventoryGui.instance.m_currentContainer == _box && InventoryGui.IsVisible();

    public static void Open(Trader trader)
    {
        var player = Player.m_localPlayer;
        if (player == null || InventoryGui.instance == null) return;

        if (StoreGui.instance != null) StoreGui.instance.Hide();

        // Clearing _armed here keeps a confirmation from an earlier visit from carrying into this
        // one.
        _trader = trader;
        _armed = false;

        // Hide the shop before the inventory goes up, or the two sit on top of each other for a frame.
        Plugin.Instance.StartCoroutine(OpenNextFrame(player));
    }

    private static IEnumerator OpenNextFrame(Player p)
    {
        yield return null;
        // The player is checked again after the one-frame wait, since they may have died or
        // changed in between.
        if (p == null || p != Player.m_localPlayer || p.IsDead()) yield break;

        var box = GetBox(p);
        var who = _trader != null ? Localization.instance.Localize(_trader.m_name) : "the vendor";
        box.m_inventory.m_name = "Sell to " + who;

        InventoryGui.instance.Show(box, 1);
    }

    private static Container GetBox(Player p)
    {
        // The cached box is reused only while it still hangs under this player's transform; a
        // different player object gets a new box.
        if (_box != null && _box.transform.parent == p.transform) return _box;

        var go = new GameObject("LLA_SellBox");
        // Because the object is inactive, Unity does not run the added Container's Awake, so its
        // size and inventory are filled in by hand below.
        go.SetActive(false);
        go.transform.SetParent(p.transform, false);

        _box = go.AddComponent<Container>();
        _box.m_name = "Sell";
        _box.m_width = Width;
        _box.m_height = Height;
        Sprite sprite = null;
        // The background sprite is borrowed from the black-metal chest, then the wooden chest;
        // with neither or no ZNetScene the sprite stays null.
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("piece_chest_blackmetal") ?? ZNetScene.instance.GetPrefab("piece_chest_wood") : null;
        var src = prefab != null ? prefab.GetComponent<Container>() : null;
        if (src != null) sprite = src.m_bkg;

        _box.m_bkg = sprite;
        _box.m_inventory = new Inventory("Sell", sprite, Width, Height);
        return _box;
    }

    /// <summary>
    /// Only items with a positive SellPrice count toward total and count; for prices 50, 0 and 120
    /// the result is 170 with count 2, and needsConfirm is set if any priced magic item's tier
    /// needs it.
    /// </summary>
    private static int Total(out bool needsConfirm, out int count)
    {
        needsConfirm = false;
        count = 0;
        var total = 0;
        if (_box == null) return 0;

        foreach (var item in _box.m_inventory.GetAllItems())
        {
            var price = SellPrice.Of(item);
            if (price <= 0) continue;
            total += price;
            count++;
            var m = item.GetMagic();
            if (m != null && DataStore.Vendors.NeedsConfirm(m.Tier)) needsConfirm = true;
        }

        return total;
    }

    private static void Sell()
    {
        var player = Player.m_localPlayer;
        if (player == null || _box == null) return;

        var total = Total(out var needsConfirm, out var count);
        if (count == 0)
        {
            player.Message(MessageHud.MessageType.Center, "Put gear in the box to sell it.");
            return;
        }

        // The first press arms with the current total and returns; a second press at the same
        // total sells. If arming happened at 300 and a 40-coin item is then added, 340 differs and
        // the warning repeats.
        if (needsConfirm && (!_armed || _armedTotal != total))
        {
            _armed = true;
            _armedTotal = total;
            player.Message(MessageHud.MessageType.Center, "Legendary or Unique gear in the box. Press Sell again to confirm.");
            return;
        }

        var inv = _box.m_inventory;
        // A copy is iterated because items are removed from the inventory during the loop; items
        // priced zero stay and are returned later by ReturnItems.
        foreach (var item in new System.Collections.Generic.List<ItemDrop.ItemData>(inv.GetAllItems()))
            if (SellPrice.Of(item) > 0) inv.RemoveItem(item);

        // Coins are paid only after the priced items are gone, matching the total computed before
        // removal.
        Coins.Give(player, total);
        _armed = false;

        if (StoreGui.instance != null && StoreGui.instance.m_sellEffects != null)
            StoreGui.instance.m_sellEffects.Create(player.transform.position, Quaternion.identity, null, 1f, -1, default);

        if (_trader != null) _trader.OnSold();

        player.Message(MessageHud.MessageType.Center, $"Sold {count} item{(count == 1 ? "" : "s")} for {Coins.Exact(total)} coins.");
        Plugin.Debug($"Sold {count} items for {total} coins.");
    }

    /// <summary>Give everything back when the box closes.</summary>
    public static void ReturnItems()
    {
        if (_box == null) return;
        var inv = _box.m_inventory;
        if (inv == null || inv.NrOfItems() == 0) return;

        var player = Player.m_localPlayer;
        var dropped = false;

        // Each item is first moved into the player's bags; MoveItemToThis may leave part of a
        // stack behind, so ContainsItem decides whether the rest must be dropped.
        foreach (var item in new System.Collections.Generic.List<ItemDrop.ItemData>(inv.GetAllItems()))
        {
            if (player != null && player.GetInventory().CanAddItem(item))
            {
                player.GetInventory().MoveItemToThis(inv, item);
                if (!inv.ContainsItem(item)) continue;
            }

            // With no local player nothing can be moved or dropped, so items stay in the box.
            if (player == null) continue;
            inv.RemoveItem(item);

            var t = player.transform;
            // The leftover drops 0.6 units in front of the player and one unit up.
            ItemDrop.DropItem(item, item.m_stack, t.position + t.forward * 0.6f + Vector3.up, t.rotation);
            dropped = true;
        }

        if (dropped) player.Message(MessageHud.MessageType.Center, "Your bags are full. Unsold gear fell at your feet.");
    }

    private static void Refuse(ItemDrop.ItemData item)
    {
        var player = Player.m_localPlayer;
        if (player == null || item == null) return;

        // Equipped takes priority over the other reasons; magic items that SellPrice rejects get
        // the second message, anything else the third.
        var why = item.m_equipped
            ? "Unequip it first to sell it."
            : item.IsMagic()
                ? "This can't be sold here."
                : "Vendors only buy enchanted gear here. Sell treasure in the shop.";

        player.Message(MessageHud.MessageType.Center, why);
    }

    /// <summary>
    /// Runs after every InventoryGui.Update frame, so it handles both the open box and the frame
    /// after it closes by any route.
    /// </summary>
    private static void UpdateUi(InventoryGui gui)
    {
        var take = gui.m_takeAllButton;
        var label = take != null ? take.GetComponentInChildren<TMP_Text>(true) : null;

        if (IsOpen)
        {
            // The original label is captured only once, before the first relabel, so it is not
            // overwritten with "Sell".
            if (label != null && _takeAllText == null) _takeAllText = label.text;

            var total = Total(out _, out var count);
            // Disarms as soon as the total shown no longer matches the armed one, so the label
            // never says Confirm for a stale amount.
            if (_armed && _armedTotal != total) _armed = false;

            if (label != null)
                label.text = count == 0 ? "Sell" : _armed ? "Confirm: " + Coins.Exact(total) : "Sell: " + Coins.Exact(total);

            // Stack-all is hidden only if it was showing, and that fact is remembered so restoring
            // does not turn on a button that was off.
            if (gui.m_stackAllButton != null && gui.m_stackAllButton.gameObject.activeSelf)
            {
                _stackAllWasActive = true;
                gui.m_stackAllButton.gameObject.SetActive(false);
            }

            var player = Player.m_localPlayer;
            // Walking more than 12 units from the trader closes the inventory.
            if (_trader != null && player != null && Vector3.Distance(_trader.transform.position, player.transform.position) > WalkAwayDistance)
                gui.Hide();
            return;
        }

        // The inventory is a singleton and closes with Escape without ever telling us, so every exit comes through here.
        if (_takeAllText != null)
        {
            if (label != null) label.text = _takeAllText;
            _takeAllText = null;
            if (_stackAllWasActive && gui.m_stackAllButton != null) gui.m_stackAllButton.gameObject.SetActive(true);
            _stackAllWasActive = false;
        }
    }

    // --- patches ---

    [HarmonyPatch(typeof(Container), nameof(Container.IsOwner))]
    private static class Patch_IsOwner
    {
        /// <summary>
        /// For the sell box the original IsOwner is skipped and ownership reported as true; other
        /// containers run normally.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(Container __instance, ref bool __result)
        {
            if (!Is(__instance)) return true;
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.SetInUse))]
    private static class Patch_SetInUse
    {
        /// <summary>
        /// The original SetInUse never runs for the box; a close (inUse false) hands all items
        /// back.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(Container __instance, bool inUse)
        {
            if (!Is(__instance)) return true;
            // Closing the box gives everything back.
            if (!inUse) ReturnItems();
            return false;
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.StackAll))]
    private static class Patch_StackAll
    {
        /// <summary>
        /// Skips the container's own stack-all for the sell box only.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(Container __instance) => !Is(__instance);
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnTakeAll))]
    private static class Patch_TakeAll
    {
        /// <summary>
        /// Take all on the sell box runs Sell instead of moving items out.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(InventoryGui __instance)
        {
            if (!Is(__instance.m_currentContainer)) return true;
            Sell();
            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnStackAll))]
    private static class Patch_OnStackAll
    {
        [HarmonyPrefix]
        private static bool Prefix(InventoryGui __instance) => !Is(__instance.m_currentContainer);
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
    private static class Patch_Update
    {
        [HarmonyPostfix]
        private static void Postfix(InventoryGui __instance) => UpdateUi(__instance);
    }

    /// <summary>Keeps equipped gear out of the box.</summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
    private static class Patch_Selected
    {
        /// <summary>
        /// Two cases are refused: a quick move of an equipped item from the player grid, and
        /// dropping a dragged equipped item from another inventory onto the box grid.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod)
        {
            if (!Is(__instance.m_currentContainer)) return true;
            var player = Player.m_localPlayer;
            if (player == null) return true;

            if (mod == InventoryGrid.Modifier.Move && item != null && grid == __instance.m_playerGrid && player.IsItemEquiped(item))
            {
                Refuse(item);
                return false;
            }

            var dragged = __instance.m_dragItem;
            // Comparing the drag source with the box inventory lets items already in the box be
            // rearranged without being refused.
            if (dragged != null && grid == __instance.m_containerGrid
                && __instance.m_dragInventory != SellBox._box.m_inventory && player.IsItemEquiped(dragged))
            {
                Refuse(dragged);
                return false;
            }

            return true;
        }
    }

    /// <summary>Refuses unsellable items moved straight into the box.</summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
    private static class Patch_QuickMove
    {
        // Any move into the box inventory of an item SellPrice.CanSell rejects is stopped; moves
        // into other inventories pass through.
        [HarmonyPrefix]
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item)
        {
            if (!IsInventory(__instance) || SellPrice.CanSell(item)) return true;
            Refuse(item);
            return false;
        }
    }

    /// <summary>Drag-and-drop into or out of the box.</summary>
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
    private static class Patch_Drop
    {
        [HarmonyPrefix]
        private static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, Vector2i pos, ref bool __result)
        {
            var inv = __instance.m_inventory;
            // Rearranging within the same grid is always allowed.
            if (inv == fromInventory) return true;

            if (SellBox.IsInventory(inv) && !SellPrice.CanSell(item))
            {
                Refuse(item);
                __result = false;
                return false;
            }

            // Dropping onto an unsellable item that won't stack would swap it into the box.
            if (SellBox.IsInventory(fromInventory))
            {
                // When dragging out of the box onto an occupied slot, the item already there would
                // swap into the box unless it stacks, which needs the same name and a max stack
                // above one.
                var at = inv.GetItemAt(pos.x, pos.y);
                if (at != null && at != item && !SellPrice.CanSell(at) && (at.m_shared.m_name != item.m_shared.m_name || at.m_shared.m_maxStackSize <= 1))
                {
                    Refuse(at);
                    __result = false;
                    return false;
                }
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(Game), nameof(Game.SavePlayerProfile))]
    private static class Patch_Save
    {
        [HarmonyPrefix]
        private static void Prefix()
        {
            // The box is closed and emptied first so the items are back in the player's inventory
            // when the profile is written.
            if (IsOpen) InventoryGui.instance.Hide();
            ReturnItems();
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
    private static class Patch_Death
    {
        [HarmonyPrefix]
        private static void Prefix(Player __instance)
        {
            // Only the local player's death returns the items; other players' deaths are ignored.
            if (__instance == Player.m_localPlayer) ReturnItems();
        }
    }
}
