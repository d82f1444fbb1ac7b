using LegendaryLoot.Core;
using UnityEngine;
using UnityEngine.UI;

namespace LegendaryLoot;

/// <summary>
/// A fast glint that drifts across a slot, for uniques only. Cheap by design: a masked sliver on one
/// image, shown for under half a second of every twenty and disabled the rest of the time, so a
/// stash of uniques still costs next to nothing.
/// </summary>
public class IconShine : MonoBehaviour
{
    private const string ChildName = "LLA_Shine";
    private const float Period = 20f;
    private const float SweepTime = 0.45f;
    private const float Strength = 0.75f;

    private static Sprite _sprite;

    private Image _image;
    private RectTransform _rt;
    private RectTransform _parent;

    /// <summary>
    /// Turns the glint on or off for a slot. Safe to call every grid refresh.
    /// </summary>
    public static void Set(Image background, bool on)
    {
        if (background == null) return;
        Transform existing = background.transform.Find(ChildName);

        if (!on)
        {
            // Activation is changed only when it differs, so repeated refreshes do not fire enable
            // and disable events.
            if (existing != null && existing.gameObject.activeSelf) existing.gameObject.SetActive(false);
            return;
        }

        if (existing == null)
        {
            // The band is taller than the plate and tilted. This mask clips it to the plate.
            if (background.GetComponent<RectMask2D>() == null) background.gameObject.AddComponent<RectMask2D>();

            GameObject go = new(ChildName, typeof(RectTransform));
            go.transform.SetParent(background.transform, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.localRotation = Quaternion.Euler(0f, 0f, -25f);

            Image img = go.AddComponent<Image>();
            img.sprite = Sprite();
            img.raycastTarget = false;
            // The parent is set and the Image added before this component, because Awake caches
            // both.
            go.AddComponent<IconShine>();
            existing = go.transform;
        }

        if (!existing.gameObject.activeSelf) existing.gameObject.SetActive(true);
    }

    private void Awake()
    {
        _image = GetComponent<Image>();
        _rt = (RectTransform)transform;
        _parent = (RectTransform)transform.parent;
    }

    private void Update()
    {
        // Period 20 and sweep 0.45 mean the glint shows for the first 0.45 s of every 20. At
        // 20.225 s the cycle is 0.5: the band is centred at alpha 0.75. Unscaled time keeps it
        // running while the game is paused, and every unique glints at the same moment.
        float cycle = (Time.unscaledTime % Period) / SweepTime;
        if (cycle > 1f)
        {
            if (_image.enabled) _image.enabled = false;
            return;
        }

        _image.enabled = true;
        Vector2 size = _parent.rect.size;
        // The band is 14% of the slot wide and twice its height, so it still spans the plate when
        // tilted.
        _rt.sizeDelta = new Vector2(size.x * 0.14f, size.y * 2f);
        // It travels from 0.9 slot widths left of centre to 0.9 right, starting and ending outside
        // the mask.
        _rt.anchoredPosition = new Vector2(Mathf.Lerp(-0.9f, 0.9f, cycle) * size.x, 0f);
        // A sine over the sweep gives alpha 0 at both ends and full strength in the middle.
        _image.color = new Color(1f, 0.97f, 0.85f, Strength * Mathf.Sin(cycle * Mathf.PI));
    }

    /// <summary>
    /// One soft white band, built once and shared by every glint.
    /// </summary>
    private static Sprite Sprite()
    {
        if (_sprite != null) return _sprite;

        const int w = 32;
        const int h = 4;
        Texture2D tex = new(w, h, TextureFormat.ARGB32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        Color32[] pixels = new Color32[w * h];
        for (int x = 0; x < w; x++)
        {
            float t = ((x + 0.5f) / w) * 2f - 1f;
            float a = Mathf.Clamp01(1f - Mathf.Abs(t));
            // This is smoothstep on a triangle falling from the centre column, so the band fades
            // softly to transparent edges.
            a = a * a * (3f - 2f * a);
            for (int y = 0; y < h; y++) pixels[y * w + x] = new Color32(255, 255, 255, (byte)(a * 255));
        }

        tex.SetPixels32(pixels);
        tex.Apply();
        _sprite = UnityEngine.Sprite.Create(tex, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f));
        return _sprite;
    }
}
