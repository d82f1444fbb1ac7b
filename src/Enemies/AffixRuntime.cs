/*
 * Per-enemy component that holds a legendary's affix names and applies its runtime effects every
 * LateUpdate. Each frame it may re-count nearby players to rescale max health through a ZDO value,
 * hold the spawn scale, spawn visual-only aura copies on their timers, pulse an optional light and
 * speed up the animator during attacks. Aura prefabs are looked up once per name and cached in a
 * static dictionary shared by all enemies. Start must run first, since the aura and attack-speed
 * paths need the cached Character and Animator.
 */
using System.Collections.Generic;
using LegendaryLoot.Data;
using UnityEngine;

namespace LegendaryLoot.Enemies
{
    /// <summary>Marks a spawned enemy as a legendary and carries its affixes.</summary>
    public class AffixRuntime : MonoBehaviour
    {
        public readonly List<string> Affixes = new List<string>();
        public bool Applied;
        public int Stars;
        /// <summary>
        /// Values at or below 1 turn off the animator boost in LateUpdate.
        /// </summary>
        public float AttackSpeed = 1f;
        /// <summary>
        /// The scale that SizeMultiplier multiplies while the spawn scale is held.
        /// </summary>
        public Vector3 BaseScale;

        /// <summary>objects attached to this enemy, destroyed along with it</summary>
        public readonly List<GameObject> Looks = new List<GameObject>();

        public bool Has(string affix) => Affixes.Contains(affix);

        public readonly List<AuraDef> Auras = new List<AuraDef>();
        /// <summary>
        /// Next Time.time at which each aura may fire, keyed by AuraDef instance.
        /// </summary>
        private readonly Dictionary<AuraDef, float> _nextAura = new Dictionary<AuraDef, float>();

        private void PlayAuras()
        {
            if (_c == null || _c.IsDead() || Player.m_localPlayer == null) return;
            bool near = Vector3.Distance(Player.m_localPlayer.transform.position, transform.position) <= 60f;
            foreach (var a in Auras)
            {
                // The timer advances even when no player is near, so an enemy keeps its rhythm
                // instead of firing a burst when someone arrives; the 0.1 floor caps an aura at
                // ten copies per second.
                if (_nextAura.TryGetValue(a, out float t) && Time.time < t) continue;
                _nextAura[a] = Time.time + Mathf.Max(0.1f, a.Interval);
                if (!near) continue;                           // cheap: only while a player is there

                var def = a;
                // A "random" slot picks uniformly from every configured aura whose prefab is set
                // and is not itself "random", and destroys its previous random copy so at most one
                // exists per enemy.
                bool random = string.Equals(a.Prefab, "random", System.StringComparison.OrdinalIgnoreCase);
                if (random)
                {
                    var pool = new List<AuraDef>();
                    foreach (var ad in DataStore.Enemies.Auras.Values)
                        if (ad != null && !string.IsNullOrEmpty(ad.Prefab)
                            && !string.Equals(ad.Prefab, "random", System.StringComparison.OrdinalIgnoreCase))
                            pool.Add(ad);
                    if (pool.Count == 0) continue;
                    def = pool[Random.Range(0, pool.Count)];
                    if (_lastRandom != null) Destroy(_lastRandom);   // drop the previous random one
                }

                var prefab = AuraPrefab(def.Prefab);
                if (prefab == null) continue;
                GameObject go;
                // Restoring the flag in finally keeps it from staying set if Instantiate throws.
                bool prevInit = ZNetView.m_forceDisableInit;     // hush ZNetView errors on the bare
                ZNetView.m_forceDisableInit = true;              // copy (we keep no ZNetView)
                // Instantiating under the inactive holder leaves the copy inactive, so its
                // components can be stripped before any of them wake up.
                try { go = Instantiate(prefab, Holder.transform); }
                finally { ZNetView.m_forceDisableInit = prevInit; }
                // Scripts, colliders and audio are removed at once, leaving only visuals.
                foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true)) DestroyImmediate(mb);
                foreach (var col in go.GetComponentsInChildren<Collider>(true)) DestroyImmediate(col);
                foreach (var src in go.GetComponentsInChildren<AudioSource>(true)) DestroyImmediate(src);

                // A Height at or below zero falls back to 0.05 above the enemy's pivot.
                float yOff = a.Height > 0f ? a.Height : 0.05f;
                if (a.Follow)
                    go.transform.SetParent(transform, false);        // rides on the enemy
                else
                    go.transform.SetParent(null, false);             // parked where it spawned
                go.transform.position = transform.position + Vector3.up * yOff;
                go.transform.rotation = Quaternion.identity;
                // wanted world scale; a following effect cancels the parent's scale
                var want = prefab.transform.localScale * Mathf.Max(0.05f, def.Scale) * Mathf.Max(1f, SizeMultiplier);
                go.transform.localScale = a.Follow ? Div(want, transform.lossyScale) : want;
                // For a random slot, the slot's own Scale multiplies on top of the picked aura's
                // Scale.
                go.transform.localScale *= random ? Mathf.Max(0.05f, a.Scale) : 1f;
                if (random) _lastRandom = go;
                // Every copy lives four seconds, whatever the interval.
                Destroy(go, 4f);
            }
        }

        bool _boosted;

        static GameObject _holder;
        static readonly Dictionary<string, GameObject> AuraPrefabs = new Dictionary<string, GameObject>();
        GameObject _lastRandom;
        private static GameObject Holder
        {
            get
            {
                if (_holder != null) return _holder;
                _holder = new GameObject("LLA_AuraHolder");
                _holder.SetActive(false);                  // nothing on it auto-runs
                Object.DontDestroyOnLoad(_holder);
                return _holder;
            }
        }
        /// <summary>
        /// Component-wise division with each divisor floored at 0.001.
        /// </summary>
        static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(
            a.x / Mathf.Max(0.001f, b.x), a.y / Mathf.Max(0.001f, b.y), a.z / Mathf.Max(0.001f, b.z));

        static GameObject AuraPrefab(string name)
        {
            // A cached null, for a prefab that was not found, falls through, so the lookup and the
            // warning repeat on each attempt.
            if (AuraPrefabs.TryGetValue(name, out var cached) && cached != null) return cached;
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab == null) Plugin.Log.LogWarning($"enemies.yml: aura effect '{name}' not found.");
            return AuraPrefabs[name] = prefab;
        }

        private void OnDestroy()
        {
            // Attached looks are owned by this enemy and go with it.
            foreach (var l in Looks) if (l != null) Destroy(l);
        }
        Character _c;
        Animator _anim;

        void Start()
        {
            _c = GetComponent<Character>();
            _anim = GetComponentInChildren<Animator>();
        }

        float _nextPlayerCheck;

        /// <summary>Stores the number of extra players in range on the ZDO and re-sets max HP,
        ///  carrying the current fraction. Owner-only (ZDO belongs to one peer), throttled.</summary>
        void CheckPlayers()
        {
            if (Time.time < _nextPlayerCheck) return;
            // The random extra second spreads checks across enemies.
            _nextPlayerCheck = Time.time + 4f + Random.value;
            if (_c == null || _c.IsDead() || _c.m_nview == null || !_c.m_nview.IsValid() || !_c.m_nview.IsOwner()) return;

            int extra = 0;
            if (Plugin.HealthPerExtraPlayer.Value > 0f)
            {
                Nearby.Clear();
                Player.GetPlayersInRange(transform.position, Plugin.ExtraPlayerRange.Value, Nearby);
                // Counts players beyond the first: three in range gives 2; with the per-player
                // setting at 0 it stays 0.
                extra = Mathf.Max(0, Nearby.Count - 1);
            }
            var zdo = _c.m_nview.GetZDO();
            // Unchanged counts skip the health rework.
            if (zdo.GetInt("LLA_Players", 0) == extra) return;
            // Example: 300 of 600 HP is 0.5; if the new max is 900, health becomes 450, and the
            // floor of 1 keeps the enemy alive.
            float frac = _c.GetHealth() / Mathf.Max(1f, _c.GetMaxHealth());   // keep ratio through the change
            zdo.Set("LLA_Players", extra);                                    // replicates to all clients
            _c.SetupMaxHealth();
            _c.SetHealth(Mathf.Max(1f, _c.GetMaxHealth() * frac));
        }
        static readonly List<Player> Nearby = new List<Player>();

        public float SizeMultiplier = 1f;
        private int _sizeFrames = 120;

        private void LateUpdate()
        {
            // other players join/leave without this spawn event → keep re-deciding
            CheckPlayers();

            // keep the scale for the first frames after spawn
            if (SizeMultiplier != 1f && _sizeFrames > 0)
            {
                // The countdown only runs while the multiplier differs from 1, and the scale is
                // rewritten if anything else changed it.
                _sizeFrames--;
                var want = BaseScale * SizeMultiplier;
                if (transform.localScale != want) transform.localScale = want;
            }
            if (Auras.Count > 0) PlayAuras();
            if (Glow != null)
            {
                // The hue completes a full cycle every four seconds.
                if (ChaosLight) Glow.color = Color.HSVToRGB(Mathf.Repeat(Time.time * 0.25f, 1f), 0.8f, 1f);
                // Intensity swings between 1.1 and 1.7.
                Glow.intensity = 1.4f + 0.3f * Mathf.Sin(Time.time * 3f);       // a soft pulse
            }

            if (AttackSpeed <= 1f || _c == null || _anim == null) return;
            bool attacking = _c.InAttack();
            // The _boosted flag makes each multiply pair with exactly one divide as attacks start
            // and end.
            if (attacking && !_boosted) { _anim.speed *= AttackSpeed; _boosted = true; }
            else if (!attacking && _boosted) { _anim.speed /= AttackSpeed; _boosted = false; }
        }
        public UnityEngine.Light Glow;
        public bool ChaosLight;
        public bool Unique, Twin, Boss, TwinCopy;   // rollable-on-spawn flags
        public bool EventBoss;                      // the wandering world boss
        public bool Apex;
    }
}
