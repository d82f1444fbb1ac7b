using System;
using UnityEngine;

namespace LegendaryLoot.Events;

// A glowing stone with a breathing light. Touching it (interact key) applies the shrine's buff to the
// player, then it fades away. Hovering shows its name and a line of text.
public class ShrineStone : MonoBehaviour, Hoverable, Interactable
{
    private int _id;
    private Data.ShrineBuff? _buff;
    private Light? _light;
    private float _fadeStart = -1f;
    private Color _color;
    private float _nextFx;
    private bool _used;

    public void Setup(int id, Data.ShrineBuff buff)
    {
        _id = id;
        _buff = buff;
        // A missing or unparseable colour falls back to white, so the light and the hover text
        // always get a valid colour.
        if (!ColorUtility.TryParseHtmlString(buff.Color ?? "#FFFFFF", out _color)) _color = Color.white;
        var glow = new GameObject("Glow");
        glow.transform.SetParent(transform, false);
        glow.transform.localPosition = Vector3.up * 1.6f;
        _light = glow.AddComponent<Light>();
        _light.type = LightType.Point;
        _light.color = _color;
        _light.range = 9f;
        _light.intensity = 2.5f;
        _light.shadows = LightShadows.None;
        // max brightness via the renderer's emission; gentle pulse in Update
        foreach (var r in GetComponentsInChildren<Renderer>(true))
            foreach (var m in r.materials)
                if (m.HasProperty("_EmissionColor")) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", _color * 0.6f); }
        // A random delay of up to one second keeps several stones from firing their effects in
        // step.
        _nextFx = Time.time + UnityEngine.Random.value;
    }

    private void Update()
    {
        if (_fadeStart >= 0f)
        {
            // k falls from 1 to 0 over 1.5 s. For example, 0.75 s in, k is 0.5 and the intensity
            // is 1.25.
            float k = 1f - (Time.time - _fadeStart) / 1.5f;
            if (_light != null) _light.intensity = 2.5f * Mathf.Max(0f, k);
            if (k <= 0f) UnityEngine.Object.Destroy(gameObject);
            return;
        }
        // The idle pulse swings between 1.4 and 2.8 intensity.
        if (_light != null) _light.intensity = 2.1f + 0.7f * Mathf.Sin(Time.time * 2.2f);
        // recurring FX
        if (Time.time >= _nextFx && !string.IsNullOrEmpty(_buff.Fx))
        {
            _nextFx = Time.time + 2.5f;
            PlayFx(_buff.Fx, transform.position + Vector3.up * 0.4f);
        }
    }

    // One-shot prefab instantiation: no ZNetView/ZNetScene spawn callbacks, no colliders or emitters that
    // keep running — just the visual, then cleaned up after a few seconds. The clone is made under an
    // inactive holder with ZNetView init disabled, so the prefab's behaviours never start up.
    private static void PlayFx(string name, Vector3 at)
    {
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
        if (prefab == null) return;
        var holder = new GameObject("LLA_FxHolder");
        holder.SetActive(false);
        // The old flag is restored in finally, so a failed Instantiate cannot leave network init
        // disabled for everything spawned after it.
        bool wasForce = ZNetView.m_forceDisableInit;
        ZNetView.m_forceDisableInit = true;          // keep any ZNetView on the clone from registering
        GameObject clone;
        try { clone = UnityEngine.Object.Instantiate(prefab, holder.transform); }
        finally { ZNetView.m_forceDisableInit = wasForce; }
        // Behaviours are stripped while the holder is still inactive, so their Awake and OnEnable
        // never run.
        foreach (var mb in clone.GetComponentsInChildren<MonoBehaviour>(true)) UnityEngine.Object.DestroyImmediate(mb);
        foreach (var c in clone.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
        foreach (var a in clone.GetComponentsInChildren<AudioSource>(true)) UnityEngine.Object.DestroyImmediate(a);
        clone.transform.position = at;
        // Detaching from the inactive holder is what activates the clone, now holding only
        // visuals.
        clone.transform.SetParent(null, worldPositionStays: true);
        UnityEngine.Object.Destroy(holder);
        UnityEngine.Object.Destroy(clone, 4f);
    }

    /// <summary>
    /// Only the first call sets the start time, so repeated calls never restart the fade.
    /// </summary>
    public void FadeAway() { if (_fadeStart < 0f) _fadeStart = Time.time; }

    public string GetHoverName() => _buff?.Name ?? "Shrine";
    public float GetHoverOffset() => 1.2f;
    public string GetHoverText()
    {
        if (_used || _fadeStart >= 0f)
            return $"<color={_buff?.Color ?? "#FFFFFF"}>{GetHoverName()}</color>\n(its power is spent)";
        return Localization.instance.Localize($"<color={_buff!.Color}>{GetHoverName()}</color>\n{_buff.Text}\n[<color=yellow><b>$KEY_Use</b></color>] Touch the shrine");
    }
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // _used is set before Grant, so any later call is refused.
        if (hold || _used || _fadeStart >= 0f) return false;
        // Only the local player can trigger the grant.
        if (user is not Player p || p != Player.m_localPlayer) return false;
        _used = true;
        Shrines.Grant(p, _buff!);
        WorldEvents.End(_id, 1);   // complete the event this shrine belongs to
        FadeAway();
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
