// Plain stand-in for TextMesh Pro, written from this project's calls. A text keeps its settings
// and builds a simple real textInfo: rich-text tags stripped, one character info per character,
// four vertices per visible character (half the font size wide, one font size per line) coloured
// from the text colour or a surrounding <color> tag, one mesh per font (<font> tags resolve through
// MaterialReferenceManager). Dirty texts rebuild in Canvas.willRenderCanvases, which Engine.Frame
// raises after LateUpdate, and then raise OnPreRenderText. Font assets are not rasterised.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Left = 513, Center = 514, Right = 516, BottomRight = 1028, MidlineLeft = 4097 }

    [Flags]
    public enum FontStyles { Normal = 0, Italic = 2 }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }

    public class TMP_SpriteAsset : ScriptableObject { }

    /// <summary>Created from a font file; keeps its name, hashes, material and fallback list.</summary>
    public class TMP_FontAsset : ScriptableObject
    {
        public int hashCode;
        public Material material;
        public int materialHashCode;
        public List<TMP_FontAsset> fallbackFontAssetTable = new();
        public bool getFontFeatures = true;

        /// <summary>From a font file on disk, with a distance-field material over an empty atlas;
        /// null (with a warning) when the file is missing.</summary>
        public static TMP_FontAsset CreateFontAsset(string fontFilePath, int faceIndex, int samplingPointSize, int atlasPadding, GlyphRenderMode renderMode, int atlasWidth, int atlasHeight)
        {
            if (string.IsNullOrEmpty(fontFilePath) || !File.Exists(fontFilePath))
            {
                Debug.LogWarning("Unable to load font face at path " + fontFilePath + ".");
                return null;
            }
            // The faceIndex, samplingPointSize, atlasPadding and renderMode arguments are ignored
            // here, and no glyph is ever added to the atlas. TextMesh Pro loads the face with
            // these settings and renders glyphs into the atlas.
            var asset = CreateInstance<TMP_FontAsset>();
            asset.name = Path.GetFileNameWithoutExtension(fontFilePath);
            asset.hashCode = TMP_TextUtilities.GetHashCode(asset.name);
            asset.material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = asset.name + " Atlas Material" };
            asset.material.SetTexture("_MainTex", new Texture2D(atlasWidth, atlasHeight, TextureFormat.Alpha8, false) { name = asset.name + " Atlas" });
            asset.materialHashCode = TMP_TextUtilities.GetSimpleHashCode(asset.material.name);
            return asset;
        }
    }

    public static class TMP_TextUtilities
    {
        /// <summary>Case-insensitive (ASCII upper-cased) djb2-xor hash.</summary>
        public static int GetHashCode(string s)
        {
            int h = 0;
            foreach (var c in s ?? "") h = ((h << 5) + h) ^ (c >= 'a' && c <= 'z' ? c - 32 : c);
            return h;
        }
        public static int GetSimpleHashCode(string s)
        {
            int h = 0;
            foreach (var c in s ?? "") h = ((h << 5) + h) ^ c;
            return h;
        }
    }

    /// <summary>The font assets and materials that font tags can name, by hash code.</summary>
    public class MaterialReferenceManager
    {
        static readonly Dictionary<int, TMP_FontAsset> s_fontAssets = new();

        public static void AddFontAsset(TMP_FontAsset fontAsset)
        {
            if (fontAsset != null) s_fontAssets[fontAsset.hashCode] = fontAsset;
        }
        public static bool TryGetFontAsset(int hashCode, out TMP_FontAsset fontAsset)
            => s_fontAssets.TryGetValue(hashCode, out fontAsset) && fontAsset != null;
    }

    public struct TMP_CharacterInfo
    {
        public char character;
        public bool isVisible;
        public int materialReferenceIndex;
        public int vertexIndex;
        public Vector3 bottomLeft, topLeft, topRight, bottomRight;
        public float ascender, descender;
    }

    public struct TMP_MeshInfo
    {
        public Vector3[] vertices;
        public Color32[] colors32;
        public int vertexCount;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public int lineCount;
        public TMP_CharacterInfo[] characterInfo = Array.Empty<TMP_CharacterInfo>();
        public TMP_MeshInfo[] meshInfo = Array.Empty<TMP_MeshInfo>();
    }

    public abstract class TMP_Text : Graphic
    {
        static readonly HashSet<TMP_Text> s_dirty = new();
        static TMP_Text() => Canvas.willRenderCanvases += RebuildDirty;

        const float WidthPerSize = 0.5f, Ascent = 0.8f, Descent = 0.2f;

        string m_text = "";
        TMP_FontAsset m_fontAsset;
        Material m_sharedMaterial;
        float m_fontSize = 36f;
        FontStyles m_fontStyle = FontStyles.Normal;
        TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        bool m_enableWordWrapping = true, m_enableAutoSizing, m_isRichText = true;
        TextOverflowModes m_overflowMode = TextOverflowModes.Overflow;
        Vector4 m_margin;
        TMP_SpriteAsset m_spriteAsset;
        float m_outlineWidth;
        Color32 m_outlineColor = new(0, 0, 0, 255);
        bool m_havePropertiesChanged;

        /// <summary>Raised with the fresh textInfo each time the mesh is rebuilt, before it is drawn.</summary>
        [field: NonSerialized] public event Action<TMP_TextInfo> OnPreRenderText;

        void Set<T>(ref T field, T value) { field = value; m_havePropertiesChanged = true; SetVerticesDirty(); }

        public virtual string text
        {
            get => m_text;
            set { if (m_text == value) return; Set(ref m_text, value); }
        }
        public TMP_FontAsset font
        {
            get => m_fontAsset;
            set { if (m_fontAsset == value) return; Set(ref m_fontAsset, value); m_sharedMaterial = value != null ? value.material : null; }
        }
        public Material fontSharedMaterial
        {
            get => m_sharedMaterial != null ? m_sharedMaterial : m_fontAsset != null ? m_fontAsset.material : null;
            set => Set(ref m_sharedMaterial, value);
        }
        public float fontSize { get => m_fontSize; set => Set(ref m_fontSize, value); }
        public FontStyles fontStyle { get => m_fontStyle; set => Set(ref m_fontStyle, value); }
        public TextAlignmentOptions alignment { get => m_textAlignment; set => Set(ref m_textAlignment, value); }
        public bool enableWordWrapping { get => m_enableWordWrapping; set => Set(ref m_enableWordWrapping, value); }
        public bool enableAutoSizing { get => m_enableAutoSizing; set => Set(ref m_enableAutoSizing, value); }
        public TextOverflowModes overflowMode { get => m_overflowMode; set => Set(ref m_overflowMode, value); }
        public bool richText { get => m_isRichText; set => Set(ref m_isRichText, value); }
        /// <summary>Left, top, right, bottom.</summary>
        public Vector4 margin { get => m_margin; set => Set(ref m_margin, value); }
        public TMP_SpriteAsset spriteAsset { get => m_spriteAsset; set => Set(ref m_spriteAsset, value); }
        public float outlineWidth { get => m_outlineWidth; set => Set(ref m_outlineWidth, value); }
        public Color32 outlineColor { get => m_outlineColor; set => Set(ref m_outlineColor, value); }
        public bool havePropertiesChanged
        {
            get => m_havePropertiesChanged;
            set { m_havePropertiesChanged = value; if (value) SetVerticesDirty(); }
        }

        /// <summary>Marks the text for rebuilding at the next canvas update.</summary>
        public override void SetVerticesDirty() => s_dirty.Add(this);
        protected virtual void OnEnable() => SetVerticesDirty();

        /// <summary>Rebuilds the active dirty texts and hands each its fresh textInfo.</summary>
        static void RebuildDirty()
        {
            foreach (var t in s_dirty.ToList())
            {
                if (t == null) { s_dirty.Remove(t); continue; }
                if (!t.isActiveAndEnabled) continue;
                s_dirty.Remove(t);
                t.m_havePropertiesChanged = false;
                try { t.OnPreRenderText?.Invoke(t.Parse(t.m_text)); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        public float preferredWidth => Measure(Parse(m_text)).x;
        public float preferredHeight => Measure(Parse(m_text)).y;

        /// <summary>Widest line × half the font size, line count × font size, plus the margins.</summary>
        Vector2 Measure(TMP_TextInfo info)
        {
            int widest = 0, run = 0;
            for (int i = 0; i < info.characterCount; i++)
            {
                if (info.characterInfo[i].character == '\n') { run = 0; continue; }
                widest = Math.Max(widest, ++run);
            }
            return new Vector2(widest * m_fontSize * WidthPerSize + m_margin.x + m_margin.z,
                               info.lineCount * m_fontSize + m_margin.y + m_margin.w);
        }

        static readonly HashSet<string> s_tags = new()
        {
            "color", "#", "font", "size", "b", "i", "u", "s", "link", "smallcaps", "lowercase", "uppercase", "allcaps", "alpha", "align",
            "br", "sup", "sub", "mark", "sprite", "style", "noparse", "nobr", "indent", "line-height", "line-indent", "cspace", "mspace",
            "voffset", "width", "margin", "pos", "space", "rotate", "material", "gradient", "page", "font-weight", "strikethrough", "underline",
        };

        static string TagName(string tag)
        {
            var t = tag.StartsWith("/") ? tag.Substring(1) : tag;
            if (t.StartsWith("#")) return "#";
            int end = t.IndexOfAny(new[] { '=', ' ' });
            return (end < 0 ? t : t.Substring(0, end)).ToLowerInvariant();
        }
        static string TagValue(string tag)
        {
            if (tag.StartsWith("#")) return tag;
            int eq = tag.IndexOf('=');
            return eq < 0 ? "" : tag.Substring(eq + 1).Trim().Trim('"', '\'');
        }

        /// <summary>
        /// Alignment, word wrapping, overflow mode, auto-sizing, font style, outline and sprite
        /// asset are only stored. Every line starts at the rect's left edge plus the margin and
        /// runs on without wrapping. TextMesh Pro lays text out using all of these settings.
        /// </summary>
        TMP_TextInfo Parse(string source)
        {
            var info = new TMP_TextInfo();
            var chars = new List<TMP_CharacterInfo>();
            var fonts = new List<TMP_FontAsset> { m_fontAsset };
            var verts = new List<List<Vector3>> { new() };
            var cols = new List<List<Color32>> { new() };
            var colorStack = new Stack<Color32>();
            var fontStack = new Stack<int>();
            Color32 baseColor = color;
            int fontIndex = 0, line = 0;

            var r = rectTransform != null ? rectTransform.rect : default;
            float size = m_fontSize, left = r.xMin + m_margin.x, top = r.yMax - m_margin.y, x = left;
            var s = source ?? "";

            void Add(char ch)
            {
                float baseline = top - line * size - Ascent * size;
                var ci = new TMP_CharacterInfo
                {
                    character = ch, materialReferenceIndex = fontIndex, vertexIndex = verts[fontIndex].Count,
                    ascender = baseline + Ascent * size, descender = baseline - Descent * size,
                };
                if (ch == '\n')
                {
                    ci.bottomLeft = ci.bottomRight = new Vector3(x, ci.descender);
                    ci.topLeft = ci.topRight = new Vector3(x, ci.ascender);
                    chars.Add(ci);
                    line++;
                    x = left;
                    return;
                }
                float w = size * WidthPerSize;
                ci.bottomLeft = new Vector3(x, ci.descender);
                ci.topLeft = new Vector3(x, ci.ascender);
                ci.topRight = new Vector3(x + w, ci.ascender);
                ci.bottomRight = new Vector3(x + w, ci.descender);
                var c = colorStack.Count > 0 ? colorStack.Peek() : baseColor;
                if (baseColor.a < c.a) c.a = baseColor.a;
                ci.isVisible = !char.IsWhiteSpace(ch) && !char.IsControl(ch);
                if (ci.isVisible)
                {
                    verts[fontIndex].AddRange(new[] { ci.bottomLeft, ci.topLeft, ci.topRight, ci.bottomRight });
                    cols[fontIndex].AddRange(new[] { c, c, c, c });
                }
                chars.Add(ci);
                x += w;
            }

            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (ch == '<' && m_isRichText)
                {
                    int close = s.IndexOf('>', i + 1);
                    int reopen = s.IndexOf('<', i + 1);
                    if (close > i + 1 && (reopen < 0 || reopen > close))
                    {
                        var tag = s.Substring(i + 1, close - i - 1);
                        var name = TagName(tag);
                        if (s_tags.Contains(name))
                        {
                            bool closing = tag.StartsWith("/");
                            if (name == "color" || name == "#")
                            {
                                if (closing) { if (colorStack.Count > 0) colorStack.Pop(); }
                                else if (ColorUtility.TryParseHtmlString(TagValue(tag), out var tc)) colorStack.Push(tc);
                            }
                            else if (name == "font")
                            {
                                if (closing) fontIndex = fontStack.Count > 0 ? fontStack.Pop() : 0;
                                else if (MaterialReferenceManager.TryGetFontAsset(TMP_TextUtilities.GetHashCode(TagValue(tag)), out var fa))
                                {
                                    fontStack.Push(fontIndex);
                                    fontIndex = fonts.IndexOf(fa);
                                    if (fontIndex < 0) { fonts.Add(fa); verts.Add(new()); cols.Add(new()); fontIndex = fonts.Count - 1; }
                                }
                            }
                            else if (name == "br" && !closing) Add('\n');
                            // Every other recognised tag, such as size, b or align, is removed
                            // here without any effect. TextMesh Pro applies these tags.
                            i = close;
                            continue;
                        }
                    }
                }
                if (ch == '\r') continue;
                Add(ch);
            }

            info.characterCount = chars.Count;
            // Here characterInfo, and each mesh's vertices and colours, have exactly the used
            // length. In TextMesh Pro these arrays are usually longer than characterCount and
            // vertexCount, so loops over them must stop at those counts.
            info.characterInfo = chars.ToArray();
            info.lineCount = chars.Count == 0 ? 0 : line + 1;
            info.meshInfo = new TMP_MeshInfo[fonts.Count];
            for (int k = 0; k < fonts.Count; k++)
                info.meshInfo[k] = new TMP_MeshInfo { vertices = verts[k].ToArray(), colors32 = cols[k].ToArray(), vertexCount = verts[k].Count };
            return info;
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    /// <summary>Keeps its text (clipped to characterLimit) and focus; editing, submitting and ending
    /// an edit raise the events as TMP does.</summary>
    public class TMP_InputField : Selectable
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }

        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }

        string m_Text = "";
        OnChangeEvent m_OnValueChanged = new();
        SubmitEvent m_OnEndEdit = new(), m_OnSubmit = new();
        [NonSerialized] bool m_isFocused;
        public TMP_Text textComponent;
        public Graphic placeholder;
        public int characterLimit;
        public LineType lineType = LineType.SingleLine;

        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public SubmitEvent onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }
        public SubmitEvent onSubmit { get => m_OnSubmit; set => m_OnSubmit = value; }
        public bool isFocused => m_isFocused;
        /// <summary>Stand-in state: whether the platform offers its own on-screen keyboard.</summary>
        public static bool s_virtualKeyboardAvailable;
        public bool VirtualKeyboardAvailable() => s_virtualKeyboardAvailable;

        public string text
        {
            get => m_Text;
            set
            {
                value ??= "";
                if (lineType == LineType.SingleLine) value = value.Replace("\r", "").Replace("\n", "");
                if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
                if (m_Text == value) return;
                m_Text = value;
                if (textComponent != null) textComponent.text = value;
                if (placeholder != null) placeholder.enabled = value.Length == 0;
                m_OnValueChanged.Invoke(value);
            }
        }

        public void ActivateInputField()
        {
            if (textComponent == null || !isActiveAndEnabled) return;
            // Focus is set at once here. TextMesh Pro only records the request and activates the
            // field in its next LateUpdate, so there isFocused turns true a frame later.
            m_isFocused = true;
        }
        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!m_isFocused) return;
            m_isFocused = false;
            m_OnEndEdit.Invoke(m_Text);
        }
        public override void Select()
        {
            base.Select();
            ActivateInputField();
        }
    }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SDFAA = 4165 }
}
