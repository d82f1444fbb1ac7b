// Plain stand-in for Unity's UI: RectTransform, Canvas, UnityEngine.Events and UnityEngine.UI,
// written from this project's calls. RectTransform computes its rect, offsets
// and corners for real from anchors, pivot and sizeDelta; there is no layout pass (LayoutRebuilder
// does nothing) and nothing is drawn. Graphics keep their colour, sprite and settings; buttons and
// events invoke their listeners.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, WorldSpace }

    /// <summary>
    /// localPosition stays the truth (the Transform's field); anchoredPosition is read from it
    /// against the parent's rect. Changing anchors, pivot or size keeps the anchoredPosition of
    /// this rect and of the rects below it, as Unity does.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        Vector2 m_anchorMin = new(0.5f, 0.5f), m_anchorMax = new(0.5f, 0.5f), m_sizeDelta = new(100f, 100f), m_pivot = new(0.5f, 0.5f);

        Rect ParentRect() => parent is RectTransform p ? p.rect : default;
        Vector2 AnchorReference()
        {
            var pr = ParentRect();
            return new Vector2(pr.x + pr.width * Mathf.LerpUnclamped(m_anchorMin.x, m_anchorMax.x, m_pivot.x),
                               pr.y + pr.height * Mathf.LerpUnclamped(m_anchorMin.y, m_anchorMax.y, m_pivot.y));
        }

        public Vector2 anchoredPosition
        {
            get { var r = AnchorReference(); return new Vector2(localPosition.x - r.x, localPosition.y - r.y); }
            set { var r = AnchorReference(); localPosition = new Vector3(r.x + value.x, r.y + value.y, localPosition.z); }
        }
        public Vector2 anchorMin { get => m_anchorMin; set => Change(() => m_anchorMin = value); }
        public Vector2 anchorMax { get => m_anchorMax; set => Change(() => m_anchorMax = value); }
        public Vector2 pivot { get => m_pivot; set => Change(() => m_pivot = value); }
        public Vector2 sizeDelta { get => m_sizeDelta; set => Change(() => m_sizeDelta = value); }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(m_sizeDelta, m_pivot);
            set
            {
                var offset = value - offsetMin;
                var ap = anchoredPosition;
                Change(() => m_sizeDelta -= offset);
                anchoredPosition = ap + Vector2.Scale(offset, Vector2.one - m_pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(m_sizeDelta, Vector2.one - m_pivot);
            set
            {
                var offset = value - offsetMax;
                var ap = anchoredPosition;
                Change(() => m_sizeDelta += offset);
                anchoredPosition = ap + Vector2.Scale(offset, m_pivot);
            }
        }

        /// <summary>In local space around the pivot. A root screen-space canvas covers the screen.</summary>
        public Rect rect
        {
            get
            {
                Vector2 size;
                if (parent is RectTransform p)
                {
                    var ps = p.rect.size;
                    size = new Vector2(ps.x * (m_anchorMax.x - m_anchorMin.x) + m_sizeDelta.x, ps.y * (m_anchorMax.y - m_anchorMin.y) + m_sizeDelta.y);
                }
                else
                {
                    var canvas = GetComponent<Canvas>();
                    size = canvas != null && canvas.renderMode != RenderMode.WorldSpace ? new Vector2(Screen.width, Screen.height) : m_sizeDelta;
                }
                return new Rect(-m_pivot.x * size.x, -m_pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>Clockwise from bottom-left, in world space.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0));
        }

        void Change(Action apply)
        {
            var keep = Keep(includeSelf: true);
            apply();
            Restore(keep);
        }
        List<(RectTransform rt, Vector2 pos)> Keep(bool includeSelf)
        {
            var keep = new List<(RectTransform, Vector2)>();
            if (includeSelf) keep.Add((this, anchoredPosition));
            Collect(this, keep);
            return keep;
        }
        static void Collect(Transform t, List<(RectTransform, Vector2)> keep)
        {
            foreach (var c in t.m_children)
            {
                if (c is RectTransform r) keep.Add((r, r.anchoredPosition));
                Collect(c, keep);
            }
        }
        static void Restore(List<(RectTransform rt, Vector2 pos)> keep)
        {
            foreach (var (rt, pos) in keep) rt.anchoredPosition = pos;
        }

        internal override object BeforeParentChange() => Keep(includeSelf: true);
        internal override void AfterParentChange(object state, bool worldPositionStays)
        {
            var keep = (List<(RectTransform rt, Vector2 pos)>)state;
            Restore(worldPositionStays ? keep.Skip(1).ToList() : keep);
        }

        /// <summary>For Instantiate under a parent: the copy keeps the original's anchored positions.</summary>
        internal static void CopyLayout(Transform from, Transform to)
        {
            if (from is RectTransform f && to is RectTransform t) t.anchoredPosition = f.anchoredPosition;
            for (int i = 0; i < Math.Min(from.m_children.Count, to.m_children.Count); i++) CopyLayout(from.m_children[i], to.m_children[i]);
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;

        /// <summary>The top-most canvas above (or at) this one.</summary>
        public Canvas rootCanvas
        {
            get
            {
                var root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }

        public delegate void WillRenderCanvases();
        /// <summary>Raised each frame after LateUpdate (Engine.Frame) and by ForceUpdateCanvases; TMP texts rebuild here.</summary>
        public static event WillRenderCanvases willRenderCanvases;
        public static void ForceUpdateCanvases() => SendWillRenderCanvases();
        internal static void SendWillRenderCanvases() => willRenderCanvases?.Invoke();
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>Listeners added at run time; they are not copied by Instantiate, as in Unity.</summary>
    [Serializable]
    public abstract class UnityEventBase
    {
        [NonSerialized] internal List<Delegate> m_calls = new();
        public void RemoveAllListeners() => m_calls.Clear();
        internal Delegate[] Calls() => m_calls.ToArray();
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => m_calls.Add(call);
        public void Invoke() { foreach (UnityAction c in Calls()) c(); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => m_calls.Add(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> c in Calls()) c(arg0); }
    }
}

namespace UnityEngine.UI
{
    /// <summary>Keeps its colour and settings; the dirty calls only mark it for the next canvas update.</summary>
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : MonoBehaviour
    {
        Color m_Color = Color.white;

        public Color color { get => m_Color; set { if (m_Color == value) return; m_Color = value; SetVerticesDirty(); } }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;

        public virtual void SetVerticesDirty() { }
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced }

        public Sprite sprite;
        public Type type = Type.Simple;
        public bool preserveAspect;
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor;
    }

    public struct SpriteState
    {
        public Sprite highlightedSprite;
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap }

        public bool interactable = true;
        public Transition transition = Transition.ColorTint;
        public ColorBlock colors = new() { normalColor = Color.white, highlightedColor = new Color32(245, 245, 245, 255) };
        public SpriteState spriteState;
        public Graphic targetGraphic;
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }

        /// <summary>What the editor's Reset does for a prefab: the graphic on the same object is the target.</summary>
        protected virtual void Awake()
        {
            if (targetGraphic == null) targetGraphic = GetComponent<Graphic>();
        }

        public virtual void Select() { }
    }

    public class Button : Selectable
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }

        ButtonClickedEvent m_OnClick = new();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }

        /// <summary>A click (Unity's pointer click and submit call this): invokes onClick when active and interactable.</summary>
        public void Press()
        {
            if (!isActiveAndEnabled || !interactable) return;
            m_OnClick.Invoke();
        }
    }

    /// <summary>Holds its content; nothing scrolls.</summary>
    public class ScrollRect : MonoBehaviour
    {
        public RectTransform content;
    }

    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : MonoBehaviour
    {
        public bool ignoreLayout;
        public float minWidth = -1f, minHeight = -1f;
        public float preferredWidth = -1f, preferredHeight = -1f;
    }

    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : MonoBehaviour
    {
        public Vector4 padding;
        public Vector2Int softness;
    }

    /// <summary>No layout pass in this stand-in: rebuild requests are accepted and do nothing.</summary>
    public class LayoutRebuilder
    {
        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }
}
