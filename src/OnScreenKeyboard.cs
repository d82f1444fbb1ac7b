/*
 * A single on-screen keyboard panel is built the first time Open is called, on the target field's
 * topmost canvas, using that field's font. It lays out forty character keys and a bottom row of
 * four action keys on a 5-by-10 grid, where a wide key fills several cells. While it is active,
 * Update reads the D-pad or left stick to move the highlight and the face buttons to type, delete,
 * add a space or close, writing straight into the target field's text. The Harmony patches use
 * Blocking to stop the inventory grid, the recipe list and the hint buttons from handling gamepad
 * input while the keyboard is up and for one frame after it closes, and they close the keyboard
 * when the inventory hides.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LegendaryLoot
{
    // A keyboard for typing into a text field with a controller, drawn as a panel near
    // the bottom of the screen. Up/Down/Left/Right moves between keys.
    public class OnScreenKeyboard : MonoBehaviour
    {
        // Digits sit above the letters.
        private static readonly string[] Rows =
        {
            "1234567890",
            "QWERTYUIOP",
            "ASDFGHJKL'",
            "ZXCVBNM-.,",
        };

        /// <summary>
        /// Build reads Rows[r][c] for every c below Cols, so each Rows string must be exactly this
        /// long. The bottom row's key spans (5+2+1+2) must also add up to it.
        /// </summary>
        private const int Cols = 10;
        private const float KeyW = 58f;
        private const float KeyH = 50f;
        /// <summary>
        /// Worked size: width = 10*58 + 9*6 + 40 = 674, and height = 80 + 4*(50+6) + 50 + 50 = 404.
        /// </summary>
        private const float Gap = 6f;

        private static readonly Color KeyColor = new Color(0.16f, 0.12f, 0.08f, 0.95f);
        private static readonly Color KeyText = new Color(0.93f, 0.88f, 0.76f);
        private static readonly Color SelColor = new Color(0.83f, 0.69f, 0.22f, 1f);
        private static readonly Color SelText = new Color(0.12f, 0.08f, 0.03f);

        // True between a keyboard closing and the frame after, so one controller button
        // press cannot both dismiss the keyboard and act on the panel behind it.
        private static int _closedFrame = -10;
        public static bool IsOpen => _instance != null && _instance.gameObject.activeSelf;
        /// <summary>
        /// Example: if the keyboard closed on frame 100, the difference is 0 on frame 100 and 1 on
        /// frame 101, so Blocking is still true, and it turns false on frame 102. The initial -10
        /// keeps it false before any keyboard has closed.
        /// </summary>
        public static bool Blocking => IsOpen || Time.frameCount - _closedFrame <= 1;

        // --- panel -----------------------------------------------------------------

        private class Key
        {
            public string Label;
            public string Insert;   // character typed when the key is a letter or digit
            /// <summary>
            /// A null Action marks a character key, and Press then appends Insert. The keys that
            /// Update creates for buttons set only Action.
            /// </summary>
            public string Action;   // "space", "delete", "clear" or "done" for the others
            public int Row;
            public int Col;
            /// <summary>
            /// Number of grid columns the key covers; every covered cell points at this same Key.
            /// </summary>
            public int Span = 1;

            public Image Back;
            public TMP_Text Text;
        }

        private static OnScreenKeyboard _instance;

        private readonly List<Key> _keys = new List<Key>();
        /// <summary>
        /// Rows 0 to 3 hold characters and row 4 holds the action keys. The spans fill every cell
        /// of row 4, so Selected never returns null.
        /// </summary>
        private Key[,] _grid;
        /// <summary>
        /// The instance is reused, so the highlight stays where it was between openings; the first
        /// opening starts on "Q".
        /// </summary>
        private int _row = 1;
        private int _col;

        private TMP_InputField _target;
        private TMP_Text _preview;
        /// <summary>
        /// Uses unscaled time, so key repeat keeps working when the game's time scale is changed.
        /// </summary>
        private float _repeatAt;
        private Vector2Int _heldDir;
        private int _openedFrame;

        public static void Open(TMP_InputField target)
        {
            if (target == null) { return; }
            if (_instance == null) { Build(target); }
            // Build returns without an instance when it finds no canvas or font. Later calls reuse
            // the first build and only change the target.
            if (_instance == null) { return; }
            _instance._target = target;
            // Update compares against this value so the press that opened the keyboard is not also
            // read as a key press.
            _instance._openedFrame = Time.frameCount;
            _instance.gameObject.SetActive(true);
            _instance.Refresh();
        }

        public static void Close()
        {
            if (_instance == null || !_instance.gameObject.activeSelf) { return; }
            _instance.gameObject.SetActive(false);
            // Only set when an open keyboard actually closes, which starts the one-frame Blocking
            // window.
            _closedFrame = Time.frameCount;
        }

        // Built on first use, as a child of the root canvas.
        private static void Build(TMP_InputField target)
        {
            Canvas root = target.GetComponentInParent<Canvas>();
            // The panel is parented to the topmost canvas rather than the field's nearest canvas.
            root = root != null ? root.rootCanvas : null;
            TMP_Text font = target.textComponent;
            if (root == null || font == null) { return; }

            GameObject go = new GameObject("LLA_OnScreenKeyboard", typeof(RectTransform));
            go.transform.SetParent(root.transform, false);
            RectTransform rt = (RectTransform)go.transform;
            float width = Cols * KeyW + (Cols - 1) * Gap + 40f;
            float height = 80f + Rows.Length * (KeyH + Gap) + KeyH + 50f;

            // Pinned to the bottom centre of the screen.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.sizeDelta = new Vector2(width, height);
            // The pivot is at the bottom, so this lifts the panel's bottom edge 40 units above the
            // bottom of the canvas.
            rt.anchoredPosition = new Vector2(0f, 40f);
            rt.SetAsLastSibling();   // in front of the other panels

            Image frame = go.AddComponent<Image>();
            frame.sprite = Weathering.Frame();
            frame.type = Image.Type.Sliced;
            frame.color = Color.white;

            Image back = NewImage(go.transform, "Back", new Color(0.07f, 0.05f, 0.03f, 0.94f));
            Stretch(back.rectTransform, 8f);
            back.transform.SetAsFirstSibling();   // behind the text and the keys

            OnScreenKeyboard k = go.AddComponent<OnScreenKeyboard>();

            k._preview = NewText(go.transform, font, "Preview", 28f, KeyText);
            // Items are placed top-down from the panel's top-left corner: the preview at y -18,
            // the legend at -60 and the first key row at -100.
            Place(k._preview.rectTransform, new Vector2(20f, -18f), new Vector2(width - 40f, 40f));
            k._preview.alignment = TextAlignmentOptions.Left;

            TMP_Text hint = NewText(go.transform, font, "Legend", 18f, new Color(0.80f, 0.74f, 0.60f));
            Place(hint.rectTransform, new Vector2(20f, -60f), new Vector2(width - 40f, 30f));
            hint.alignment = TextAlignmentOptions.Left;
            // Rich text is on so that any markup in the bound-key strings is interpreted rather
            // than shown as text.
            hint.richText = true;
            hint.text = Glyph("JoyButtonA") + " Type    " + Glyph("JoyButtonX") + " Delete    " +
                        Glyph("JoyButtonY") + " Space    " + Glyph("JoyButtonB") + " Done";

            for (int r = 0; r < Rows.Length; r++)
            {
                for (int c = 0; c < Cols; c++)
                {
                    k._keys.Add(new Key
                    {
                        Label = Rows[r][c].ToString(), Insert = Rows[r][c].ToString().ToLowerInvariant(),
                        Row = r, Col = c,
                    });
                }
            }
            // Row 4 is the row below the last character row: Space covers columns 0-4, Delete 5-6,
            // Clear 7 and Done 8-9.
            k._keys.Add(new Key { Label = "Space", Action = "space", Row = 4, Col = 0, Span = 5 });
            k._keys.Add(new Key { Label = "Delete", Action = "delete", Row = 4, Col = 5, Span = 2 });
            k._keys.Add(new Key { Label = "Clear", Action = "clear", Row = 4, Col = 7, Span = 1 });
            k._keys.Add(new Key { Label = "Done", Action = "done", Row = 4, Col = 8, Span = 2 });

            k._grid = new Key[5, Cols];
            foreach (Key key in k._keys)
            {
                for (int c = 0; c < key.Span; c++) { k._grid[key.Row, key.Col + c] = key; }

                key.Back = NewImage(go.transform, "Key_" + key.Label, KeyColor);
                float x = 20f + key.Col * (KeyW + Gap);
                // Example: a key in row 2 goes at y = -100 - 2*56 = -212, and Space (span 5) is
                // 5*58 + 4*6 = 314 wide.
                float y = -100 - key.Row * (KeyH + Gap);
                Place(key.Back.rectTransform, new Vector2(x, y),
                      new Vector2(key.Span * KeyW + (key.Span - 1) * Gap, KeyH));

                // Wide keys use a smaller font so their word labels fit.
                key.Text = NewText(key.Back.transform, font, "Label", key.Span > 1 ? 20f : 24f, KeyText);
                Stretch(key.Text.rectTransform, 0f);
                key.Text.alignment = TextAlignmentOptions.Center;
                key.Text.text = key.Label;
            }

            _instance = k;
            // Built inactive; Open activates it right after this returns.
            go.SetActive(false);
        }

        // The legend names whichever buttons are bound.
        private static string Glyph(string button)
        {
            return Localization.instance.GetBoundKeyString(button, true);
        }

        private static Image NewImage(Transform parent, string name, Color color)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            Image image = go.AddComponent<Image>();
            image.color = color;
            // Images built here do not catch pointer raycasts, so the keys respond only to
            // controller navigation.
            image.raycastTarget = false;
            return image;
        }

        private static TMP_Text NewText(Transform parent, TMP_Text source, string name, float size, Color color)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
            text.font = source.font;
            text.fontSharedMaterial = source.fontSharedMaterial;
            text.spriteAsset = source.spriteAsset;
            text.fontSize = size;
            text.color = color;
            text.enableWordWrapping = false;
            // Text too long for its box is cut short with an ellipsis instead of wrapping.
            text.overflowMode = TextOverflowModes.Ellipsis;
            text.raycastTarget = false;
            return text;
        }

        private static void Place(RectTransform rt, Vector2 topLeft, Vector2 size)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            // With the anchor and pivot at the parent's top-left corner, positive x moves right
            // and negative y moves down.
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = topLeft;
            rt.sizeDelta = size;
        }

        private static void Stretch(RectTransform rt, float inset)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(inset, inset);
            // Fills the parent minus the inset on each side; the background's 8-unit inset leaves
            // the frame's edge showing.
            rt.offsetMax = new Vector2(-inset, -inset);
        }

        // --- navigation ------------------------------------------------------------

        private Key Selected => _grid[_row, Mathf.Clamp(_col, 0, Cols - 1)];

        private void Refresh()
        {
            // Only _col is clamped here; _row stays within 0 to 4 because Move wraps it.
            Key selected = Selected;
            foreach (Key key in _keys)
            {
                bool on = key == selected;
                key.Back.color = on ? SelColor : KeyColor;
                key.Text.color = on ? SelText : KeyText;
            }
            string text = _target != null ? _target.text : "";
            // Shows the current text after a fixed "Search: " prefix, with an underscore as the
            // cursor.
            _preview.text = "Search: <color=#FFE9A0>" + text + "</color><color=#FFE9A0>_</color>";
        }

        // --- input -----------------------------------------------------------------

        private void Update()
        {
            // Any of these conditions closes the keyboard, which also starts the one-frame
            // Blocking window.
            if (_target == null || !_target.gameObject.activeInHierarchy ||
                !InventoryGui.IsVisible() || !ZInput.IsGamepadActive())
            {
                Close();
                return;
            }

            // A button pressed on the frame this opened must not fire on it.
            if (Time.frameCount == _openedFrame) { return; }

            // Holding a direction scrolls through the keys after a short pause.
            Vector2Int dir = ReadDirection();
            if (dir != Vector2Int.zero)
            {
                // A new direction moves at once and then waits 0.35 s; holding it repeats every
                // 0.09 s. Example: holding right from t=0 moves at 0, 0.35, 0.44, 0.53, and so on.
                if (dir != _heldDir) { Move(dir); _repeatAt = Time.unscaledTime + 0.35f; }
                else if (Time.unscaledTime >= _repeatAt) { Move(dir); _repeatAt = Time.unscaledTime + 0.09f; }
            }
            // Releasing the stick resets this to zero, so the next press moves at once.
            _heldDir = dir;

            // Each branch returns, so at most one button acts per frame, checked in the order A,
            // X, Y, B.
            if (ZInput.GetButtonDown("JoyButtonA")) { Press(Selected); return; }
            if (ZInput.GetButtonDown("JoyButtonX")) { Press(new Key { Action = "delete" }); return; }
            if (ZInput.GetButtonDown("JoyButtonY")) { Press(new Key { Action = "space" }); return; }
            if (ZInput.GetButtonDown("JoyButtonB")) { Press(new Key { Action = "done" }); }
        }

        private static Vector2Int ReadDirection()
        {
            // Earlier checks win, so a diagonal counts as vertical and up beats down.
            if (ZInput.GetButton("JoyDPadUp") || ZInput.GetButton("JoyLStickUp")) { return new Vector2Int(0, -1); }
            if (ZInput.GetButton("JoyDPadDown") || ZInput.GetButton("JoyLStickDown")) { return new Vector2Int(0, 1); }
            if (ZInput.GetButton("JoyDPadLeft") || ZInput.GetButton("JoyLStickLeft")) { return new Vector2Int(-1, 0); }
            if (ZInput.GetButton("JoyDPadRight") || ZInput.GetButton("JoyLStickRight")) { return new Vector2Int(1, 0); }
            return Vector2Int.zero;
        }

        private void Move(Vector2Int dir)
        {
            Key current = Selected;
            if (dir.x != 0)
            {
                // Example: from Space (Col 0, Span 5), right gives 5, which is Delete; left gives
                // -1, which wraps to 9, a Done cell, so _col becomes 8.
                int col = dir.x > 0 ? current.Col + current.Span : current.Col - 1;
                col = (col + Cols) % Cols;
                _col = _grid[_row, col].Col;   // land on the key's column, not a cell of it
            }
            else
            {
                // Adding Rows.Length+1 keeps the sum positive before the modulo, so going up from
                // row 0 gives (0-1+5)%5 = 4, the action row.
                _row = (_row + dir.y + Rows.Length + 1) % (Rows.Length + 1);
                // _col is kept across rows: going down from "E" (col 2) selects Space through cell
                // [4,2], and going back up returns to col 2.
                _col = Mathf.Clamp(_col, 0, Cols - 1);
            }
            Refresh();
        }

        private void Press(Key k)
        {
            if (_target == null) { return; }
            // Null text is treated as empty.
            string text = _target.text ?? "";
            switch (k.Action)
            {
                case "space":
                    // No leading space and no doubles: searching "a b" rather than " a  b".
                    if (text.Length > 0 && !text.EndsWith(" ")) { _target.text = text + " "; }
                    break;
                case "delete":
                    // Removes only the last character; an empty field is left unchanged.
                    if (text.Length > 0) { _target.text = text.Substring(0, text.Length - 1); }
                    break;
                case "clear":
                    _target.text = "";
                    break;
                case "done":
                    Close();
                    // Returns before Refresh, because the panel is already hidden.
                    return;
                case null:
                    // A characterLimit of zero or less means TMP_InputField has no limit, so the
                    // character is always appended.
                    if (text.Length < _target.characterLimit || _target.characterLimit <= 0) { _target.text = text + k.Insert; }
                    break;
            }
            Refresh();
        }

        // Swallow navigation while the keyboard is open, so moving on the keyboard does
        // not also walk the grids and recipes behind it.
        [HarmonyPatch(typeof(InventoryGrid), "UpdateGamepad")]
        private static class Patch_Grid
        {
            /// <summary>
            /// A Harmony prefix that returns false skips the original method. Using Blocking rather
            /// than IsOpen also covers the frame after closing.
            /// </summary>
            private static bool Prefix() { return !OnScreenKeyboard.Blocking; }
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeGamepadInput")]
        private static class Patch_Recipes
        {
            private static bool Prefix() { return !OnScreenKeyboard.Blocking; }
        }

        // Gamepad hint buttons do not fire while the keyboard is up.
        [HarmonyPatch(typeof(UIGamePad), "ButtonPressed")]
        private static class Patch_Hints
        {
            private static void Postfix(ref bool __result)
            {
                // Runs after the original method and overrides its result, so no hint button
                // reports a press.
                if (OnScreenKeyboard.Blocking) { __result = false; }
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "Hide")]
        private static class Patch_Hide
        {
            /// <summary>
            /// Close does nothing when the keyboard is not open, so this is harmless on every
            /// inventory hide.
            /// </summary>
            private static void Postfix() { OnScreenKeyboard.Close(); }
        }
    }
}
