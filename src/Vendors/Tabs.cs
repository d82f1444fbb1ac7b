using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LegendaryLoot.Vendors
{
    public static class Tabs
    {
        public enum Tab { Store, Quests }

        public static Tab Current = Tab.Store;
        private static TMP_Text _title;
        private static TMP_Text _storeLabel;
        private static TMP_Text _questsLabel;
        private static TMP_Text _hintLeft;
        private static TMP_Text _hintRight;
        private static Button _storeBox;
        private static Button _questsBox;
        private static Sprite _normalSprite;
        private static string _titleText;
        private static string _buyText;
        private static Color _activeColor;
        private const float WidenBy = 0.2f;
        private static bool _widened;
        public static float ListExtra;

        public static bool QuestsOpen
        {
            // Current keeps its value after the window closes, so this also checks visibility and
            // reads false once the shop is hidden.
            get { return Current == Tab.Quests && StoreGui.IsVisible(); }
        }

        [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.Show))]
        private static class Patch_Show
        {
            private static void Prefix()
            {
                // Every showing opens on the store tab, whatever tab was left open last time.
                Current = Tab.Store;
            }

            /// <summary>
            /// Low priority makes this run after postfixes of normal priority, so their changes to
            /// the window come first.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(StoreGui __instance)
            {
                // Read before Ensure, which sets _widened, so the refill happens only on the
                // showing that did the widening.
                bool fill = !_widened;
                Ensure(__instance);
                Apply(__instance);
                // The first show lays the list out before the window is
                // widened, so the columns do not reach the new edge.
                if (fill && _widened) __instance.FillList();
            }
        }

        private static void Ensure(StoreGui store)
        {
            // The tabs are built once. If the title is not found, nothing is kept and the next
            // showing tries again; so does widening a panel that was not laid out yet.
            if (_storeLabel != null) { if (!_widened) Widen(store); return; }

            _title = StoreNote.FindTitle(store);
            if (_title == null) return;

            Widen(store);

            _titleText = _title.text;
            _activeColor = _title.color;

            _storeLabel = MakeTab(store, _title, "STORE", -1, () => Switch(Tab.Store), out _storeBox);
            _questsLabel = MakeTab(store, _title, "QUESTS", 1, () => Switch(Tab.Quests), out _questsBox);
            _hintLeft = MakeHint(_title, -1);
            _hintRight = MakeHint(_title, 1);
        }

        // Widens the shop panel by a share of its width, together with the
        // list's centred ancestors, and keeps the scrollbar and sell button
        // in step with the new edge.
        private static void Widen(StoreGui store)
        {
            var panel = (RectTransform)store.m_rootPanel.transform;
            var before = panel.rect.width;
            // Before the panel is laid out its rect is still zero, and a share
            // of that would widen nothing.
            if (before <= 1f) return;
            // For example, a panel 800 wide grows by 160, which is 80 on each side.
            float extra = before * WidenBy;
            Grow(panel, extra);
            // Every ancestor that centres its own width around this panel has
            // to grow by the same amount, or the list sits to one side of it.
            for (Transform t = store.m_listRoot; t != null && t != panel; t = t.parent)
            {
                var rt = t as RectTransform;
                // Stretched ancestors already follow their parent's width, so only fixed-width
                // ones need resizing.
                if (rt != null && rt.anchorMin.x == rt.anchorMax.x) Grow(rt, extra);
            }
            KeepScrollbarBeside(store);
            ListExtra = extra;
            // The sell button follows the right edge, which moved by half the
            // extra width.
            MoveOutside(store.m_sellButton != null ? store.m_sellButton.transform : null, panel, extra / 2f);
            _widened = true;
            Plugin.Debug(string.Format("Shop window widened from {0:0} to {1:0}.", before, panel.rect.width));
        }

        // Walks up to the topmost transform that holds this button, inside the
        // panel when the button is part of it and beside it otherwise, and
        // moves that, unless it is already anchored to the panel's right edge.
        private static void MoveOutside(Transform button, RectTransform root, float dx)
        {
            if (button == null) return;
            var moved = button;
            if (button.IsChildOf(root))
            {
                while (moved.parent != null && moved.parent != root) moved = moved.parent;
            }
            else
            {
                while (moved.parent != null && moved.parent != root.parent) moved = moved.parent;
            }
            var rt = moved as RectTransform;
            // A rect anchored to the panel's right edge already moves with that edge, and shifting
            // it again would double the move.
            if (rt != null && rt.IsChildOf(root) && rt.anchorMin.x >= 0.99f && rt.anchorMax.x >= 0.99f)
                return;
            // dx is in the panel's local units, so it is converted to world space before being
            // added to the world position.
            moved.position += root.TransformVector(new Vector3(dx, 0f, 0f));
            Plugin.Debug(string.Format("Moved {0} right by {1:0} for the wider shop.", moved.name, dx));
        }

        // The scrollbar belongs to the list, so it has to stay against the list
        // once that grows.
        private static void KeepScrollbarBeside(StoreGui store)
        {
            if (store.m_listScroll == null || store.m_listRoot == null) return;
            // Rebuild the layout first so the corners reflect the new width.
            Canvas.ForceUpdateCanvases();
            var view = store.m_listRoot.parent as RectTransform ?? store.m_listRoot;
            var bar = (RectTransform)store.m_listScroll.transform;
            // A bar inside the view moves with the view and needs no shift.
            if (bar.IsChildOf(view)) return;
            var corners = new Vector3[4];
            view.GetWorldCorners(corners);
            // World corners run from bottom-left clockwise, so index 2 is top-right and index 0 is
            // bottom-left.
            float viewRight = corners[2].x;
            bar.GetWorldCorners(corners);
            float barLeft = corners[0].x;
            // A 4-unit gap, scaled into world space so it holds at any canvas scale.
            float gap = 4f * bar.lossyScale.x;
            if (barLeft >= viewRight + gap) return;
            bar.position += new Vector3(viewRight + gap - barLeft, 0f, 0f);
        }

        // A point-anchored rect grows through its size, a stretched one
        // through its offsets on both sides.
        private static void Grow(RectTransform rt, float extra)
        {
            if (rt.anchorMin.x == rt.anchorMax.x)
            {
                rt.sizeDelta = new Vector2(rt.sizeDelta.x + extra, rt.sizeDelta.y);
                return;
            }
            // Half of the extra goes on each side so the centre stays put. For example, extra 160
            // takes 80 off offsetMin.x and adds 80 to offsetMax.x.
            rt.offsetMin = new Vector2(rt.offsetMin.x - extra / 2f, rt.offsetMin.y);
            rt.offsetMax = new Vector2(rt.offsetMax.x + extra / 2f, rt.offsetMax.y);
        }

        // A copy of the game's own button, so the tab takes on whatever sprite,
        // border and hover the theme gives buttons.
        private static TMP_Text MakeTab(StoreGui store, TMP_Text title, string text, int side, Action onClick, out Button box)
        {
            var model = store.m_buyButton.gameObject;
            var go = UnityEngine.Object.Instantiate(model, title.transform.parent, false);
            go.name = "LLA_Tab_" + text;

            var pad = go.GetComponent<UIGamePad>();
            // This stops the copied buy button's gamepad hint from appearing on the tab.
            if (pad != null && pad.m_hint != null) UnityEngine.Object.Destroy(pad.m_hint);

            // The clone still carries the copy's own handlers and its
            // translation key; left alone they would rename or reposition it.
            foreach (var comp in go.GetComponentsInChildren<Component>(true))
                if (comp != null && (comp.GetType().Name == "Localize" || comp is UIGamePad || comp is UITooltip))
                    UnityEngine.Object.Destroy(comp);

            box = go.GetComponent<Button>();
            // A fresh event drops the buy handler the clone carried over, which would otherwise
            // fire on a tab click.
            box.onClick = new Button.ButtonClickedEvent();
            box.onClick.AddListener(() => onClick());
            box.interactable = true;
            // This records the unlit sprite before SetBox ever swaps it, because SetBox restores
            // from this value.
            if (_normalSprite == null && box.image != null) _normalSprite = box.image.sprite;

            var label = go.GetComponentInChildren<TMP_Text>(true);
            if (label != null)
            {
                label.text = text;
                label.font = title.font;
                label.fontSharedMaterial = title.fontSharedMaterial;
                label.enableAutoSizing = false;
                label.fontSize = title.fontSize * 0.62f;
                label.enableWordWrapping = false;
                label.alignment = TextAlignmentOptions.Center;
                label.raycastTarget = false;
            }

            // The offset is ±(150 + 8) / 2 = ±79, which puts the two 150-wide tabs 8 apart,
            // centred on the title.
            Place((RectTransform)go.transform, title.rectTransform, new Vector2(TabWidth, TabHeight), side * (TabWidth + TabGap) / 2f);
            return label;
        }

        // Takes its lit and unlit look from the button itself rather than
        // inventing one, so it tracks whatever theme and sprite set the copied
        // button is using.
        private static void SetBox(Button box, bool active)
        {
            if (box == null || box.image == null) return;
            if (box.transition == Selectable.Transition.SpriteSwap)
            {
                var img = box.image;
                // With no highlighted sprite set, the active tab keeps the normal sprite.
                img.sprite = active && box.spriteState.highlightedSprite != null
                    ? box.spriteState.highlightedSprite
                    : _normalSprite;
            }
            else if (box.transition == Selectable.Transition.ColorTint)
            {
                box.image.color = active ? box.colors.highlightedColor : box.colors.normalColor;
            }
        }

        private static TMP_Text MakeHint(TMP_Text title, int side)
        {
            string action = side < 0 ? "JoyLTrigger" : "JoyRTrigger";

            // Falls back to LT/RT when no key string is bound for the trigger.
            string bound = null;
            try { bound = Localization.instance.GetBoundKeyString(action, true); } catch {}
            string text = string.IsNullOrEmpty(bound) ? (side < 0 ? "LT" : "RT") : bound;

            var go = new GameObject(side < 0 ? "LLA_TabHintL" : "LLA_TabHintR", typeof(RectTransform));
            go.transform.SetParent(title.transform.parent, false);
            var tmp = go.AddComponent<TextMeshProUGUI>();
            tmp.font = title.font;
            tmp.fontSize = title.fontSize * 0.5f;
            tmp.color = new Color(0.9f, 0.85f, 0.75f);
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.raycastTarget = false;
            tmp.text = text;
            // At ±178 a 44-wide hint spans 156 to 200 from the centre, just outside a tab's outer
            // edge at 154.
            Place((RectTransform)go.transform, title.rectTransform, new Vector2(44f, 40f), side * 178f);
            return tmp;
        }

        // Centred on the title's centre whatever its pivot, then shifted
        // sideways by dx and slightly down.
        private static void Place(RectTransform rt, RectTransform title, Vector2 size, float dx)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            var wrect = title.rect;
            // This moves from the pivot to the centre. For example, pivot x 0 and width 200 give
            // +100.
            var tc = title.localPosition + new Vector3(
                (0.5f - title.pivot.x) * wrect.width,
                (0.5f - title.pivot.y) * wrect.height, 0f);
            rt.localPosition = tc + new Vector3(dx, -10f, 0f);
        }

        private const float TabWidth = 150f;
        private const float TabHeight = 46f;
        private const float TabGap = 8f;

        public static void Switch(Tab tab)
        {
            var store = StoreGui.instance;
            // Choosing the open tab again does nothing, so the list is not refilled and the
            // selection is not reset.
            if (store == null || Current == tab) return;
            Current = tab;
            // Apply runs first so the labels and button sets match the new tab before the data is
            // refreshed and the list refilled.
            Apply(store);
            Shop.Refresh();
            QuestBoard.Refresh();
            store.FillList();
            // The note reads whether the board just built is empty.
            StoreNote.SetFor(Current);
            // The first entry is selected only when the list has one.
            if (store.m_itemList.Count > 0) store.SelectItem(0, true);
        }

        public static void Apply(StoreGui store)
        {
            bool generated = Shop.ShopOf(store.m_trader, out _) != null;
            // A shop that is not generated never shows the quests tab. Its own title is shown and
            // the tabs are hidden.
            if (!generated) Current = Tab.Store;

            if (_title != null) _title.enabled = !generated;
            if (_storeBox != null) _storeBox.gameObject.SetActive(generated);
            if (_questsBox != null) _questsBox.gameObject.SetActive(generated);

            if (_storeLabel != null) _storeLabel.color = Current == Tab.Store ? _activeColor : Dim(_activeColor);
            if (_questsLabel != null) _questsLabel.color = Current == Tab.Quests ? _activeColor : Dim(_activeColor);
            SetBox(_storeBox, Current == Tab.Store);
            SetBox(_questsBox, Current == Tab.Quests);

            bool pad = ZInput.IsGamepadActive();
            if (_hintLeft != null) _hintLeft.gameObject.SetActive(generated && pad);
            if (_hintRight != null) _hintRight.gameObject.SetActive(generated && pad);

            // On the quest tab the buy button takes the quest board's label for
            // the selected entry; on the store tab it gets its own text back.
            var label = store.m_buyButton != null ? store.m_buyButton.GetComponentInChildren<TMP_Text>(true) : null;
            if (label != null)
            {
                // The button's own text is captured once, before it is first relabelled, so the
                // store tab can restore it.
                if (_buyText == null) _buyText = label.text;
                label.text = Current == Tab.Quests
                    ? QuestBoard.ButtonLabel(store.m_selectedItem)
                    : _buyText;
            }

            StoreNote.SetFor(Current);
            StoreButtons.SetFor(Current);
        }

        private static Color Dim(Color c)
        {
            // The colour is scaled to 55% and alpha to 80%. For example, white becomes (0.55,
            // 0.55, 0.55, 0.8).
            return new Color(c.r * 0.55f, c.g * 0.55f, c.b * 0.55f, c.a * 0.8f);
        }

        // Each point-anchored item card is widened by the amount the list grew
        // and shifted by half of it.
        [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.FillList))]
        private static class Patch_FillList
        {
            /// <summary>
            /// Running first makes later postfixes see cards that are already widened.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Postfix(StoreGui __instance)
            {
                // ListExtra stays 0 until Widen succeeds, so an unwidened list is left as the game
                // builds it.
                if (ListExtra <= 0f) return;
                foreach (var go in __instance.m_itemList)
                {
                    var rt = go.transform as RectTransform;
                    // Stretched cards already follow the list's width.
                    if (rt == null || rt.anchorMin.x != rt.anchorMax.x) continue;
                    var keep = rt.anchoredPosition;
                    rt.sizeDelta = new Vector2(rt.sizeDelta.x + ListExtra, rt.sizeDelta.y);
                    // For example, with ListExtra 160 a card grows by 160 and moves 80 left.
                    rt.anchoredPosition = new Vector2(keep.x - ListExtra / 2f, keep.y);
                }
            }
        }

        [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.Update))]
        private static class Patch_Update
        {
            private static void Postfix(StoreGui __instance)
            {
                if (!StoreGui.IsVisible()) return;
                // The tabs are active only for generated shops, so other traders are left
                // untouched.
                if (_storeBox == null || !_storeBox.gameObject.activeInHierarchy) return;

                // While the tabs are shown the store title stays hidden.
                if (_title != null && _title.enabled) _title.enabled = false;

                var label = __instance.m_buyButton != null ? __instance.m_buyButton.GetComponentInChildren<TMP_Text>(true) : null;
                string want = Current == Tab.Quests ? QuestBoard.ButtonLabel(__instance.m_selectedItem) : _buyText;
                // This is checked every frame so the label follows the selected entry. The text is
                // assigned only when it differs.
                if (label != null && want != null && label.text != want) label.text = want;

                // With both triggers pressed in the same frame, the store tab wins.
                if (ZInput.GetButtonDown("JoyLTrigger"))
                {
                    Switch(Tab.Store);
                }
                else if (ZInput.GetButtonDown("JoyRTrigger"))
                {
                    Switch(Tab.Quests);
                }

                bool pad = ZInput.IsGamepadActive();
                // Only the left hint's state is compared, because the two hints are always toggled
                // together.
                if (_hintLeft != null && _hintLeft.gameObject.activeSelf != pad)
                {
                    _hintLeft.gameObject.SetActive(pad);
                    _hintRight.gameObject.SetActive(pad);
                }
            }
        }
    }
}
