/*
 * Turns an item tooltip's text into a scrollable region when it grows taller than a share of the
 * screen. Apply is called with the tooltip root and its box. On overflow it wraps the "Text"
 * object in a masked viewport and works out how far the text can move. When the text fits again,
 * it undoes the wrap and restores the saved layout. A State component on the text object carries
 * the saved layout and the scroll values between calls. The LateUpdate postfix reads wheel and
 * right-stick input each frame, eases the offset toward its target, and refreshes the fade padding
 * and the hint.
 */
using System;
using System.IO;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LegendaryLoot;

// Long item tooltips: when the text grows past the cap, it is moved into a masked viewport and
// scrolled with the mouse wheel or the right stick. A hint at the bottom edge of the item box shows
// while there is more to read.
public static class TooltipPaging
{
    /// <summary>
    /// Per-text record attached to the "Text" object itself, so it survives between Apply calls and
    /// the LateUpdate postfix can find it again; the Original, Anchor, Pivot and Offset fields are
    /// what Restore puts back.
    /// </summary>
    private class State : MonoBehaviour
    {
        public Transform OriginalParent;
        public int OriginalIndex;
        public Vector2 AnchorMin, AnchorMax, Pivot, OffsetMin, OffsetMax;
        public bool Scrolling;
        /// <summary>
        /// Scroll is the applied offset, Target is where input wants it, and Max is the largest
        /// allowed offset; Apply and the postfix keep both offsets within 0..Max.
        /// </summary>
        public float Scroll, Target, Max;
        /// <summary>
        /// Compared on each Apply call, so a different text resets both offsets to the top.
        /// </summary>
        public string LastText;
        public RectMask2D Mask;
        public TMP_Text Hint;
        public Image Glow;
        public RectTransform Box;
        /// <summary>
        /// Height at the bottom of the viewport, in the viewport's own units, that stays masked off
        /// so the text ends above the box edge.
        /// </summary>
        public float Cut;
        /// <summary>
        /// Set only when EnsureViewport disabled the text's own LayoutElement, so Restore
        /// re-enables exactly that one.
        /// </summary>
        public LayoutElement TextLayout;
    }

    private const string ViewportName = "LLA_Viewport";
    private const string HintName = "LLA_ScrollHint";
    private const string GlowName = "LLA_ScrollHintGlow";
    /// <summary>
    /// Pixel width of the mask's soft edge, also used as the scroll distance over which the top and
    /// bottom fades blend in.
    /// </summary>
    private const int Fade = 32;
    /// <summary>
    /// Offset change per wheel notch; StickSpeed is units per second at full stick deflection.
    /// </summary>
    private const float WheelStep = 90f;
    private const float StickSpeed = 700f;
    /// <summary>
    /// Rate of the exponential easing; at 60 frames per second each frame closes about 21% of the
    /// remaining gap.
    /// </summary>
    private const float Smoothing = 14f;
    private const float HintHeight = 24f;
    private const float HintBottom = 12f;
    // Distance from the bottom of the scroll area to the item box's bottom edge.
    private const float BottomClear = 46f;
    /// <summary>
    /// Built once by GlowSprite and shared by every hint glow.
    /// </summary>
    private static Texture2D s_glowTex;
    private static Sprite s_glowSprite;

    /// <summary>
    /// With isItem false the cap is unbounded, so the text never pages, and a viewport left from
    /// earlier is unwrapped.
    /// </summary>
    public static void Apply(GameObject root, GameObject box, bool isItem)
    {
        Transform t = Utils.FindChild(root.transform, "Text");
        TMP_Text text = t != null ? t.GetComponent<TMP_Text>() : null;
        if (text == null) return;

        // Reuses the component added on earlier calls, so the scroll position is kept while the
        // text is unchanged.
        State state = text.GetComponent<State>() ?? text.gameObject.AddComponent<State>();
        if (box != null) state.Box = box.transform as RectTransform;

        if (text.text != state.LastText)
        {
            state.LastText = text.text;
            state.Scroll = state.Target = 0f;
        }

        float cap = isItem ? TextHeightCap(root) : float.MaxValue;
        float height = text.preferredHeight;

        // While scrolling, hold the view unless clearly back within bounds, so it can't flicker.
        bool overflow = isItem && (state.Scrolling ? height > cap - 40f : height > cap);

        // With a cap of 700, paging starts above 700 and stops only at 660 or less, so text near
        // the limit does not wrap and unwrap on alternate calls.
        if (overflow)
        {
            EnsureViewport(text, state, cap);

            RectTransform tr = (RectTransform)text.transform;
            // Gives the text its full preferred height; it hangs from the viewport's top edge, and
            // the mask clips the part below.
            tr.sizeDelta = new Vector2(tr.sizeDelta.x, height);
            var viewport = (RectTransform)tr.parent;
            Rect rect = viewport.rect;
            // Bottom of the scroll area: it clears the bottom edge of the item box, taking the box's
            // scale into account. Without a known box a fixed margin above the viewport floor is used.
            float floor = rect.yMin + 30f;
            if (state.Box != null)
            {
                // c[0] is the box's bottom-left corner in world space; only its height in the
                // viewport's local space is used.
                var c = new Vector3[4];
                state.Box.GetWorldCorners(c);
                float bottomInView = viewport.InverseTransformPoint(c[0]).y;
                // Converts BottomClear from box units to viewport units: with box scale 1 and
                // viewport scale 0.5 the ratio is 2, so 92 units are kept clear. A zero scale on
                // either side falls back to 1.
                float scaleRatio = state.Box.lossyScale.y > 0f && viewport.lossyScale.y > 0f
                    ? state.Box.lossyScale.y / viewport.lossyScale.y : 1f;
                floor = bottomInView + BottomClear * scaleRatio;
            }
            // Example: a viewport spanning -300 to 300 with the floor at -250 gives Cut 50. The
            // clamp keeps Cut from going negative and keeps at least a fifth of the viewport
            // visible.
            state.Cut = Mathf.Clamp(floor - rect.yMin, 0f, rect.height * 0.8f);
            float visible = rect.height - state.Cut;
            // Continuing the example, a 900-unit text gives visible 550 and Max 900 - 30 - 550 +
            // 32 + 4 = 356; a short enough text gives 0. Target and Scroll are clamped next
            // because the new Max can be smaller than the kept offsets.
            state.Max = Mathf.Max(0f, height - 30f - visible + Fade + 4f);
            state.Target = Mathf.Clamp(state.Target, 0f, state.Max);
            state.Scroll = Mathf.Clamp(state.Scroll, 0f, state.Max);
            ApplyScroll(text, state);
        }
        else if (state.Scrolling)
        {
            Restore(text, state);
        }

        // Uses the text's pre-wrap parent when one was recorded, otherwise the box.
        KeepTitleOnTop(state.OriginalParent != null ? state.OriginalParent : (box != null ? box.transform : null));
        // Runs on both paths, so the hint is also hidden again after Restore.
        UpdateHint(box, text, state);
    }

    // Keeps the title above the text (or the viewport that wraps it).
    private static void KeepTitleOnTop(Transform parent)
    {
        if (parent == null) return;
        Transform topic = parent.Find("Topic");
        if (topic == null) return;
        // Finds the first sibling index held by the viewport or the bare text; if "Topic" comes
        // later, it is moved to that index so it precedes them, and the layout is rebuilt only
        // when something moved.
        int boundary = int.MaxValue;
        for (int i = 0; i < parent.childCount; i++)
        {
            Transform child = parent.GetChild(i);
            if (child.name == ViewportName || child.name == "Text") boundary = Mathf.Min(boundary, i);
        }
        if (boundary != int.MaxValue && topic.GetSiblingIndex() > boundary)
        {
            topic.SetSiblingIndex(boundary);
            LayoutRebuilder.MarkLayoutForRebuild((RectTransform)parent);
        }
    }

    private static float TextHeightCap(GameObject root)
    {
        // Measures against the root canvas height when there is one, otherwise the raw screen
        // height, times the configured fraction clamped to 0.3..0.95. Example: 1080 × 0.7 = 756,
        // minus a 40-unit title and the 24-unit hint, gives 692; the result never drops below 120.
        Canvas canvas = root.GetComponentInParent<Canvas>();
        canvas = canvas != null ? canvas.rootCanvas : null;
        float screen = (canvas != null ? ((RectTransform)canvas.transform).rect.height : Screen.height)
            * Mathf.Clamp(Plugin.TooltipMaxHeight.Value, 0.3f, 0.95f);
        // The title sits above it, so the scroller gets the rest of the cap.
        Transform t = Utils.FindChild(root.transform, "Topic");
        TMP_Text title = t != null ? t.GetComponent<TMP_Text>() : null;
        float titleHeight = title != null && title.gameObject.activeInHierarchy ? title.preferredHeight : 0f;
        return Mathf.Max(120f, screen - titleHeight - HintHeight);
    }

    private static void EnsureViewport(TMP_Text text, State state, float cap)
    {
        RectTransform tr = (RectTransform)text.transform;
        Transform native = tr.parent;
        if (native == null) return;

        // The first overflow does the wrapping; later calls find the text already inside the
        // viewport and only update its height.
        if (native.name != ViewportName)
        {
            // Saved before any change, so Restore can put the text back at the same index with the
            // same anchors, pivot and offsets.
            state.OriginalParent = native;
            state.OriginalIndex = tr.GetSiblingIndex();
            state.AnchorMin = tr.anchorMin; state.AnchorMax = tr.anchorMax; state.Pivot = tr.pivot;
            state.OffsetMin = tr.offsetMin; state.OffsetMax = tr.offsetMax;
            // Captured before reparenting; the viewport's LayoutElement pins its width to this
            // value, so the surrounding layout keeps the same width.
            float width = tr.rect.width;

            var go = new GameObject(ViewportName, typeof(RectTransform));
            go.transform.SetParent(native, false);
            // Takes the text's slot, so the viewport sits where the text was in the parent's
            // order.
            go.transform.SetSiblingIndex(state.OriginalIndex);
            var vrt = (RectTransform)go.transform;
            vrt.anchorMin = tr.anchorMin; vrt.anchorMax = tr.anchorMax; vrt.pivot = tr.pivot;
            vrt.anchoredPosition = tr.anchoredPosition;
            vrt.sizeDelta = new Vector2(tr.sizeDelta.x, cap);

            var le = go.AddComponent<LayoutElement>();
            le.preferredWidth = width;
            le.minWidth = width;
            state.Mask = go.AddComponent<RectMask2D>();
            // Softens only the top and bottom edges, by Fade pixels.
            state.Mask.softness = new Vector2Int(0, Fade);

            // Reparents without keeping world position, then anchors the text to the viewport's
            // top and stretches it across the width while keeping its vertical offsets.
            tr.SetParent(go.transform, false);
            tr.anchorMin = new Vector2(0f, 1f);
            tr.anchorMax = new Vector2(1f, 1f);
            tr.pivot = new Vector2(0.5f, 1f);
            tr.offsetMin = new Vector2(0f, tr.offsetMin.y);
            tr.offsetMax = new Vector2(0f, tr.offsetMax.y);

            LayoutElement textLayout = text.GetComponent<LayoutElement>();
            // Restore turns back on what is turned off here.
            if (textLayout != null && textLayout.enabled) { textLayout.enabled = false; state.TextLayout = textLayout; }
        }

        // At this point tr.parent is the viewport, which carries the LayoutElement added above;
        // both heights are pinned to the cap so the layout reserves exactly that space.
        LayoutElement viewportLayout = tr.parent.GetComponent<LayoutElement>();
        viewportLayout.preferredHeight = cap;
        viewportLayout.minHeight = cap;
        state.Scrolling = true;
        // Rebuilds the viewport's parent, which is the layout that must resize around it.
        LayoutRebuilder.MarkLayoutForRebuild((RectTransform)tr.parent.parent);
    }

    private static void Restore(TMP_Text text, State state)
    {
        RectTransform tr = (RectTransform)text.transform;
        Transform native = tr.parent;
        // Only unwraps when the text is still inside a viewport and its original parent is known;
        // otherwise it just clears the scroll values.
        if (native != null && native.name == ViewportName && state.OriginalParent != null)
        {
            tr.SetParent(state.OriginalParent, false);
            tr.SetSiblingIndex(state.OriginalIndex);
            tr.anchorMin = state.AnchorMin; tr.anchorMax = state.AnchorMax; tr.pivot = state.Pivot;
            tr.offsetMin = state.OffsetMin; tr.offsetMax = state.OffsetMax;
            if (state.TextLayout != null) { state.TextLayout.enabled = true; state.TextLayout = null; }
            // Destroyed only after the text has been moved out, so the text is not destroyed along
            // with it.
            UnityEngine.Object.Destroy(native.gameObject);
            LayoutRebuilder.MarkLayoutForRebuild((RectTransform)state.OriginalParent);
        }
        state.Scrolling = false;
        state.Scroll = state.Target = state.Max = 0;
    }

    // The mask's padding fades the text in at the top once scrolled and at the bottom cut edge.
    private static void ApplyScroll(TMP_Text text, State state)
    {
        var tr = (RectTransform)text.transform;
        // The text's pivot is at its top, so a positive offset moves it up and reveals lower
        // lines.
        tr.anchoredPosition = new Vector2(tr.anchoredPosition.x, state.Scroll);
        if (state.Mask != null)
        {
            // Padding is left, bottom, right, top. At Scroll 0 the top padding is -Fade, which
            // pushes the soft edge outside the viewport so the first line is unfaded; from Scroll
            // 32 the top padding is 0 and the fade shows.
            float up = Mathf.Clamp01(state.Scroll / Fade);
            float down = state.Max > 0f ? Mathf.Clamp01((state.Max - state.Scroll) / Fade) : 0f;
            // Bottom padding stays at Cut while far from the end and eases down to at most 30 over
            // the last Fade units. With Cut 50, it is 40 at Max - 16 and 30 at Max; with Max 0 it
            // is always the smaller value.
            float bottom = Mathf.Lerp(Mathf.Min(state.Cut, 30f), state.Cut, down);
            state.Mask.padding = new Vector4(0f, bottom, 0f, -Fade * (1f - up));
        }
    }

    // "Scroll for more" hint with a dark glow behind it; hidden once the end is reached.
    private static void UpdateHint(GameObject box, TMP_Text text, State state)
    {
        if (box == null) return;

        // Looks for a hint left under the box by an earlier call before building one, and builds
        // one only while the text is scrolling.
        if (state.Hint == null)
        {
            Transform existing = box.transform.Find(HintName);
            if (existing != null)
            {
                state.Hint = existing.GetComponent<TMP_Text>();
                Transform existingGlow = box.transform.Find(GlowName);
                if (existingGlow != null) state.Glow = existingGlow.GetComponent<Image>();
            }
            else if (state.Scrolling)
            {
                // The glow is created before the hint; both ignore the box's layout and are
                // anchored to its bottom-right corner.
                var gGo = new GameObject(GlowName, typeof(RectTransform));
                gGo.transform.SetParent(box.transform, false);
                gGo.AddComponent<LayoutElement>().ignoreLayout = true;
                var grt = (RectTransform)gGo.transform;
                grt.anchorMin = grt.anchorMax = new Vector2(1f, 0f);
                grt.pivot = new Vector2(0.5f, 0.5f);
                state.Glow = gGo.AddComponent<Image>();
                state.Glow.sprite = GlowSprite();
                state.Glow.color = new Color(0f, 0f, 0f, 0.92f);
                state.Glow.raycastTarget = false;

                var go = new GameObject(HintName, typeof(RectTransform));
                // Created inactive; the show check below switches it on.
                go.SetActive(false);
                go.transform.SetParent(box.transform, false);
                // Outside the box's layout, anchored to the box's own bottom right corner.
                go.AddComponent<LayoutElement>().ignoreLayout = true;
                var rt = (RectTransform)go.transform;
                rt.anchorMin = new Vector2(1f, 0f);
                rt.anchorMax = new Vector2(1f, 0f);
                rt.pivot = new Vector2(1f, 0f);
                // The right edge sits 30 units in from the box's right side, and the hint spans 12
                // to 36 in height.
                rt.anchoredPosition = new Vector2(-30f, HintBottom);
                rt.sizeDelta = new Vector2(240f, HintHeight);
                TMP_Text hint = go.AddComponent<TextMeshProUGUI>();
                hint.font = text.font;
                hint.fontSize = text.fontSize * 0.7f;
                hint.alignment = TextAlignmentOptions.BottomRight;
                hint.color = new Color(0.75f, 0.72f, 0.65f, 0.9f);
                hint.raycastTarget = false;
                state.Hint = hint;
            }
        }

        if (state.Hint == null) return;

        Transform hintTf = state.Hint.transform;
        // Hidden within 2 units of Max, so it disappears at the end even if easing stops just
        // short.
        bool show = state.Scrolling && state.Scroll < state.Max - 2f;
        hintTf.gameObject.SetActive(show);
        if (state.Glow != null) state.Glow.gameObject.SetActive(show);
        if (!show) return;

        state.Hint.font = text.font;
        state.Hint.text = TooltipFonts.SmallCaps("Scroll for more");

        // Glow centred behind the hint text.
        if (state.Glow != null)
        {
            var hintRt = (RectTransform)hintTf;
            float width = Mathf.Min(state.Hint.preferredWidth, hintRt.sizeDelta.x);
            var glowRt = (RectTransform)state.Glow.transform;
            // Centres the glow on the right-aligned text: its centre x is half the text width left
            // of the hint's right edge, and y = 12 + 12 = 24 is the middle of the hint's 12..36
            // span.
            glowRt.anchoredPosition = new Vector2(hintRt.anchoredPosition.x - width * 0.5f, hintRt.anchoredPosition.y + HintBottom);
            glowRt.sizeDelta = new Vector2(width + 110f, 70f);
            // Glow, then hint, move to the end of the sibling list, so both draw over the box's
            // contents and the hint draws over the glow.
            state.Glow.transform.SetAsLastSibling();
        }
        hintTf.SetAsLastSibling();
    }

    // A soft dark ellipse that fades out towards its edges.
    private static Sprite GlowSprite()
    {
        // Returns the cached sprite after the first build.
        if (s_glowSprite != null) return s_glowSprite;
        const int W = 128, H = 64;
        s_glowTex = new Texture2D(W, H, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
        };
        Color32[] pixels = new Color32[W * H];
        for (int y = 0; y < H; y++)
        {
            for (int x = 0; x < W; x++)
            {
                // Maps each pixel centre to -1..1 on both axes, so the ellipse fills the 128×64
                // texture.
                float dx = (x + 0.5f) / W * 2f - 1f;
                float dy = (y + 0.5f) / H * 2f - 1f;
                float r = Mathf.Sqrt(dx * dx + dy * dy);
                float a = Mathf.Clamp01(1f - r);
                // Smoothstep of 1 - r: the centre gets alpha 255, half radius gets 127, and the
                // edge and corners get 0.
                a = a * a * (3f - 2f * a);
                pixels[y * W + x] = new Color32(0, 0, 0, (byte)(a * 255f));
            }
        }
        s_glowTex.SetPixels32(pixels);
        s_glowTex.Apply();
        s_glowSprite = Sprite.Create(s_glowTex, new Rect(0, 0, W, H), new Vector2(0.5f, 0.5f));
        return s_glowSprite;
    }

    [HarmonyPatch(typeof(UITooltip), "LateUpdate")]
    private static class Patch_LateUpdate
    {
        /// <summary>
        /// Runs after every UITooltip's LateUpdate but acts only for the current tooltip whose text
        /// is paging.
        /// </summary>
        private static void Postfix(UITooltip __instance)
        {
            if (UITooltip.m_current != __instance || UITooltip.m_tooltip == null) return;
            Transform t = Utils.FindChild(UITooltip.m_tooltip.transform, "Text");
            State state = t != null ? t.GetComponent<State>() : null;
            if (state == null || !state.Scrolling) return;

            TMP_Text text = t.GetComponent<TMP_Text>();
            float dt = Time.unscaledDeltaTime;

            float wheel = ZInput.GetMouseScrollWheel();
            // Wheel down adds one step and wheel up subtracts one; readings within ±0.01 are
            // ignored.
            if (wheel < -0.01f) state.Target += WheelStep;
            else if (wheel > 0.01f) state.Target -= WheelStep;

            float stickY = ZInput.GetJoyRightStickY();
            float stickX = ZInput.GetJoyRightStickX();
            // Uses whichever stick axis is pushed further, with a 0.2 dead zone; full deflection
            // held for one second moves 700 units.
            float stick = Mathf.Abs(stickX) > Mathf.Abs(stickY) ? stickX : stickY;
            if (Mathf.Abs(stick) > 0.2f) state.Target += stick * StickSpeed * dt;

            state.Target = Mathf.Clamp(state.Target, 0f, state.Max);
            float prev = state.Scroll;
            // Frame-rate independent easing: at dt 1/60 the factor is 1 - e^-0.233 ≈ 0.21. The
            // snap below ends the approach once within half a unit.
            state.Scroll = Mathf.Lerp(state.Scroll, state.Target, 1f - Mathf.Exp(-Smoothing * dt));
            if (Mathf.Abs(state.Scroll - state.Target) < 0.5f) state.Scroll = state.Target;

            // Skips the mask and hint updates on frames where the offset did not move.
            if (Mathf.Approximately(prev, state.Scroll)) return;
            ApplyScroll(text, state);
            // Passes the text's pre-wrap parent as the box; with none recorded, UpdateHint returns
            // without touching the hint.
            UpdateHint(state.OriginalParent != null ? state.OriginalParent.gameObject : null, text, state);
        }
    }
}
