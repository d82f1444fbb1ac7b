/*
 * Harmony postfixes on Character.Start and Humanoid.Start roll a star level and up to two affixes
 * for eligible non-boss creatures, and store them in the creature's ZDO. Only the ZDO owner rolls;
 * bosses go to BossScaling and flagged uniques go to UniqueEnemies. Every peer then reads those
 * keys back in Apply and builds a local AffixRuntime component that holds size, speed, senses,
 * resistances and glow lights. A patch on RPC_Damage applies Armored reduction to the struck
 * creature. When the local player is hit by an affixed attacker, it adds element damage and side
 * effects, passing pre-hit health and per-hit flags from its prefix to its postfix. Stars are
 * stored as stars + 1, so an unset key (0) means the creature has not been rolled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using LegendaryLoot.Data;
using UnityEngine;

namespace LegendaryLoot.Enemies
{
    /// <summary>Every enemy: star level and difficulty affixes.</summary>
    public static class EnemyScaling
    {
        /// <summary>
        /// ZDO keys shared by every peer. KeyStars holds stars + 1, KeyAffixes holds comma-joined
        /// affix names, and KeyTwin is read back as a ZDOID.
        /// </summary>
        public const string KeyStars = "LLA_Stars";
        public const string KeyAffixes = "LLA_Aff";
        public const string KeyNoLoot = "LLA_NoLoot";
        public const string KeyUnique = "LLA_Unique";
        public const string KeyTwin = "LLA_Twin";
        public const string KeyBoss = "LLA_Boss";
        public const string KeyTwinCopy = "LLA_TwinCopy";
        public const string KeyPlayers = "LLA_Players";

        private static EnemyFile Data => DataStore.Enemies;

        /// <summary>
        /// Wraps OnStart so that a failure on one creature is logged as a warning and does not
        /// throw out of the Start postfix. Both Start patches call this.
        /// </summary>
        private static void SafeStart(Character c)
        {
            try { OnStart(c); }
            catch (Exception ex) { Plugin.Log.LogWarning("Enemy scaling: " + (c?.name) + ": " + ex.Message); }
        }

        private static void OnStart(Character c)
        {
            // Only valid networked non-player characters are handled; players and objects without
            // a live ZNetView are ignored.
            if (c == null || c.IsPlayer() || c.m_nview == null || !c.m_nview.IsValid()) return;
            ZDO zdo = c.m_nview.GetZDO();
            // Bosses roll their own way; everything else rolls here.
            if (c.m_nview.IsOwner() && zdo.GetInt(KeyStars) == 0)
            {
                // The roll happens only on the owner and only while KeyStars is still 0. The
                // result is decided once and then reaches other peers through the ZDO, so a reload
                // or an ownership change does not reroll it.
                if (c.IsBoss()) { if (BossScaling.Eligible(c)) BossScaling.Roll(c, zdo); }
                else if (Eligible(c, zdo)) Roll(c, zdo);
            }
            // Apply runs on every peer, owner or not, and after any roll. Each client therefore
            // builds its runtime from the same ZDO values, and Apply returns early while nothing
            // has been rolled.
            Apply(c, zdo);
        }

        /// <summary>
        /// Rejects bosses, tamed creatures, summons, prefabs whose name starts with LLA_ and
        /// prefabs in the configured exclusion set. It also returns false for every creature when
        /// enemy scaling is disabled.
        /// </summary>
        internal static bool Eligible(Character c, ZDO zdo)
        {
            if (!Data.Enabled || c.IsBoss() || c.IsTamed() || Powers.Summons.IsSummon(c)) return false;
            string prefab = Utils.GetPrefabName(c.gameObject);
            if (prefab.StartsWith("LLA_", StringComparison.Ordinal) || Data.ExcludedSet.Contains(prefab)) return false;
            return true;
        }

        /// <summary>
        /// Counts how many vendor boss keys are set as global keys. The result is 0 when ZoneSystem
        /// is absent, and each key found raises the star chance in Roll.
        /// </summary>
        internal static int BossesDefeated()
        {
            int n = 0;
            foreach (string key in DataStore.Vendors.BossKeys.Keys)
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key)) n++;
            return n;
        }

        /// <summary>
        /// Without biome caps the result is MaxStars. With them, the biome is mapped through its
        /// loot step to the biome name at that step (unknown biomes keep their own name), matched
        /// case-insensitively, and the lower value wins. For example, MaxStars 5 with a matching
        /// cap of 2 gives 2.
        /// </summary>
        internal static int Cap(Vector3 pos)
        {
            int cap = Data.MaxStars;
            if (!Data.UseBiomeCaps || WorldGenerator.instance == null) return cap;
            string biome = WorldGenerator.instance.GetBiome(pos).ToString();
            int step = DataStore.Loot.BiomeStep(biome);
            string effective = step >= 0 ? DataStore.Loot.BiomeAt(step) : biome;
            foreach (KeyValuePair<string, int> kv in Data.BiomeCaps)
                if (string.Equals(kv.Key, effective, StringComparison.OrdinalIgnoreCase)) return Mathf.Min(cap, kv.Value);
            return cap;
        }

        private static void Roll(Character c, ZDO zdo)
        {
            string quest = zdo.GetString("LLA_Quest", "");
            // Units flagged unique take the UniqueEnemies roll instead, but only when they are not
            // quest targets.
            if (zdo.GetBool(KeyUnique, false) && Data.Uniques.Enabled && string.IsNullOrEmpty(quest))
            {
                UniqueEnemies.Roll(c, zdo);
                return;
            }

            int stars;
            // A quest target keeps the level it already has, and its level is not reset here.
            // Level 1 means 0 stars.
            if (!string.IsNullOrEmpty(quest)) stars = Mathf.Max(0, c.GetLevel() - 1); // the quest target already wears its stars
            else
            {
                int cap = Cap(c.transform.position);
                // This is the per-star success chance. For example, StarChance 20 and
                // StarChancePerBoss 5 with two bosses defeated give 0.30.
                float chance = (Data.StarChance + Data.StarChancePerBoss * BossesDefeated()) / 100f;
                stars = 0;
                while (stars < cap && UnityEngine.Random.value < chance) stars++;

                int huntStars = zdo.GetInt("LLA_HuntStars");
                // Hunt stars are also stored +1, and they override both the roll and the biome
                // cap.
                if (huntStars > 0) stars = Mathf.Clamp(huntStars - 1, 0, 5);     // a contracted quarry wears its stars
                else if (zdo.GetBool("LLA_Apex", false))
                    stars = Mathf.Clamp(stars + Mathf.Max(0, DataStore.Events.Hunted.StarBonus), 0, Mathf.Max(Data.MaxStars, stars));    // apex: bonus stars
                c.SetLevel(stars + 1);
            }
            var affixes = new List<string>();
            // At most one effect and at most one infusion are rolled, so a creature carries zero,
            // one or two affixes. Effects need at least one star.
            if (stars >= 1 && UnityEngine.Random.value * 100f < Data.EffectChance)
            {
                string e = Pick(Data.Effects, stars, BiomeStepAt(c.transform.position));
                if (e != null) affixes.Add(e);
            }
            if (stars >= Data.InfusionMinStars && UnityEngine.Random.value * 100f < Data.InfusionChance)
            {
                string i = Pick(Data.Infusions, stars, BiomeStepAt(c.transform.position));
                if (i != null) affixes.Add(i);
            }

            zdo.Set(KeyStars, stars + 1);                        // stored +1: 0 means "not rolled yet"
            // The affix string is empty when nothing was rolled, and Apply skips it in that case.
            zdo.Set(KeyAffixes, string.Join(",", affixes));

            // Only notable creatures are logged: those with affixes or more than two stars.
            if (affixes.Count > 0 || stars > 2)
                Plugin.Debug($"[Enemies] {Utils.GetPrefabName(c.gameObject)}: {stars} stars" + (affixes.Count > 0 ? ", " + string.Join(" ", affixes) : ""));
        }

        /// <summary>
        /// Returns 0 when there is no world generator or when the biome has no loot step, so
        /// minBiome filters treat unknown biomes as the first step.
        /// </summary>
        internal static int BiomeStepAt(Vector3 pos)
        {
            if (WorldGenerator.instance == null) return 0;
            return Mathf.Max(0, DataStore.Loot.BiomeStep(WorldGenerator.instance.GetBiome(pos).ToString()));
        }

        /// <summary>
        /// Makes a weighted random choice among entries allowed for this star count and biome step.
        /// Each entry may set minStars (default 1), weight (default 1) and minBiome (no limit when
        /// absent); a null entry uses all defaults. With A at weight 3 and B at weight 1, the total
        /// is 4. A roll of 2.5 minus 3 is -0.5, so A is picked; a roll of 3.5 becomes 0.5 and then
        /// -0.5, so B is picked.
        /// </summary>
        internal static string Pick(Dictionary<string, Dictionary<string, float>> table, int stars, int biomeStep)
        {
            var names = new List<string>();
            var weights = new List<float>();
            float total = 0f;
            foreach (KeyValuePair<string, Dictionary<string, float>> kv in table)
            {
                Dictionary<string, float> t = kv.Value ?? new Dictionary<string, float>();
                float minStars = t.TryGetValue("minStars", out float ms) ? ms : 1f;
                float w = t.TryGetValue("weight", out float wv) ? wv : 1f;
                if (stars < minStars || w <= 0f) continue;
                if (t.TryGetValue("minBiome", out float mb) && biomeStep < mb) continue;
                names.Add(kv.Key); weights.Add(w); total += w;
            }
            // When the table is empty or every entry is filtered out, the result is null and
            // callers add no affix.
            if (total <= 0f) return null;
            float roll = UnityEngine.Random.value * total;
            for (int i = 0; i < names.Count; i++)
            {
                roll -= weights[i];
                if (roll <= 0f) return names[i];
            }
            // Reached only when float rounding leaves a tiny positive remainder; the last
            // candidate takes it.
            return names[names.Count - 1];
        }

        private static void Apply(Character c, ZDO zdo)
        {
            int stored = zdo.GetInt(KeyStars);
            if (stored == 0) return;
            // The stored value is converted back to a star count; this is where the +1 offset is
            // removed.
            int stars = Mathf.Max(0, stored - 1);
            string buffs = zdo.GetString(KeyAffixes);

            // The existing component is reused if one is present.
            AffixRuntime rt = c.gameObject.GetComponent<AffixRuntime>() ?? c.gameObject.AddComponent<AffixRuntime>();
            // Speed, senses and scale are multiplied in place, so running Apply twice on the same
            // object would compound them. The Applied flag prevents that.
            if (rt.Applied) return;       // safety only
            rt.Applied = true;
            rt.Stars = stars;
            if (!string.IsNullOrEmpty(buffs)) rt.Affixes.AddRange(buffs.Split(','));
            rt.Unique = zdo.GetBool(KeyUnique);
            // A creature counts as a twin when a partner ZDOID is stored or when it carries the
            // Twin affix.
            rt.Twin = zdo.GetZDOID(KeyTwin) != ZDOID.None || rt.Has("Twin");
            rt.TwinCopy = zdo.GetBool(KeyTwinCopy);
            rt.EventBoss = zdo.GetBool("LLA_EventBoss");
            rt.Apex = zdo.GetBool("LLA_Apex");
            if (rt.EventBoss) c.m_defeatSetGlobalKey = "";    // no global keys
            rt.Boss = c.IsBoss();

            // Bosses keep their size. For example, SizePerStar 0.1 at 3 stars gives a 1.3 scale.
            // BaseScale records the prefab scale before the change.
            if (!rt.Boss && stars >= Data.SizeFromStars && Data.SizePerStar > 0f)
            {
                rt.BaseScale = c.transform.localScale;
                rt.SizeMultiplier = 1f + Data.SizePerStar * stars;
                c.transform.localScale = rt.BaseScale * rt.SizeMultiplier;
            }

            // Affix names with no case here change nothing at spawn; Deadly, Leeching, Exhausting,
            // Sapping and Rending act only in the damage patch.
            foreach (string name in rt.Affixes)
            {
                switch (name)
                {
                    case "Quick":
                        // The default +40 gives a 1.4 multiplier on every movement speed.
                        Speed(c, 1f + Data.Get(name, "speed", 40f) / 100f);
                        break;
                    case "Armored":
                        // The default -50 gives 0.5. The 0.1 floor keeps a config value below -90
                        // from stopping or reversing movement.
                        Speed(c, Mathf.Max(0.1f, 1f + Data.Get(name, "speed", -50f) / 100f));
                        break;
                    case "Curious":
                        BaseAI ai = c.GetComponent<BaseAI>();
                        // The default +100 doubles both view and hearing range, and only creatures
                        // with a BaseAI are affected.
                        float k = 1f + Data.Get(name, "senses", 100f) / 100f;
                        if (ai != null) { ai.m_viewRange *= k; ai.m_hearRange *= k; }
                        break;
                    case "Aggressive":
                        if (c.GetComponent<MonsterAI>() is MonsterAI m)
                            m.m_minAttackInterval *= Mathf.Max(0.1f, 1f - Data.Get(name, "interval", 50f) / 100f);
                        rt.AttackSpeed = 1f + Data.Get(name, "attackSpeed", 25f) / 100f;
                        break;
                    // Each infusion resists its own element and becomes weak to its pair: fire
                    // pairs with frost, and lightning pairs with spirit.
                    case "Fire-infused": Element(c, ref c.m_damageModifiers.m_fire, ref c.m_damageModifiers.m_frost); break;
                    case "Frost-infused": Element(c, ref c.m_damageModifiers.m_frost, ref c.m_damageModifiers.m_fire); break;
                    case "Lightning-infused": Element(c, ref c.m_damageModifiers.m_lightning, ref c.m_damageModifiers.m_spirit); break;
                    case "Spirit-infused": Element(c, ref c.m_damageModifiers.m_spirit, ref c.m_damageModifiers.m_lightning); break;
                    case "Poison-infused":
                        c.m_damageModifiers.m_poison = HitData.DamageModifier.Immune;
                        break;
                }
            }
            // Lights are created for infusions on every creature. Only uniques, and bosses with
            // affixes, get further visual handling.
            InfusionLook(c, rt);
            if (rt.Unique)
                UniqueEnemies.Look(c, rt);
            else if (rt.Boss && rt.Affixes.Count > 0)
            {
                // A boss with affixes gets a UniqueRuntime linked to its affix runtime, with Coat
                // turned off.
                var ur = c.gameObject.GetComponent<UniqueRuntime>() ?? c.gameObject.AddComponent<UniqueRuntime>();
                ur.Runtime = rt;
                ur.Coat = false;
            }
        }

        /// <summary>Movement multiplier shared by all movement speeds.</summary>
        private static void Speed(Character c, float m)
        {
            // All six speed fields are scaled, so walking, running, swimming and flying stay in
            // proportion.
            c.m_speed *= m; c.m_walkSpeed *= m; c.m_runSpeed *= m; c.m_swimSpeed *= m; c.m_flySlowSpeed *= m; c.m_flyFastSpeed *= m;
        }

        /// <summary>
        /// Resistance is raised to Resistant unless the creature is already Resistant,
        /// VeryResistant, Immune or Ignore. The paired element only changes from Normal to Weak, so
        /// an existing resistance to it is kept. For example, fire Weak becomes Resistant, while
        /// frost Resistant stays Resistant.
        /// </summary>
        private static void Element(Character c, ref HitData.DamageModifier resist, ref HitData.DamageModifier weak)
        {
            HitData.DamageModifier orig = resist;
            if (orig != HitData.DamageModifier.Resistant && orig != HitData.DamageModifier.VeryResistant
                && orig != HitData.DamageModifier.Immune && orig != HitData.DamageModifier.Ignore) resist = HitData.DamageModifier.Resistant;
            if (weak == HitData.DamageModifier.Normal) weak = HitData.DamageModifier.Weak;
        }

        /// <summary>Infused creatures glow with their element.</summary>
        private static void InfusionLook(Character c, AffixRuntime r)
        {
            foreach (string n in r.Affixes)
            {
                Color col;
                switch (n)
                {
                    case "Fire-infused": col = new Color(1f, 0.35f, 0.10f); break;
                    case "Frost-infused": col = new Color(0.45f, 0.8f, 1f); break;
                    case "Lightning-infused": col = new Color(0.55f, 0.7f, 1f); break;
                    case "Spirit-infused": col = new Color(0.85f, 0.8f, 1f); break;
                    case "Poison-infused": col = new Color(0.35f, 1f, 0.25f); break;
                    case "Chaos-infused": col = new Color(0.8f, 0.3f, 1f); r.ChaosLight = true; break;
                    // Affixes that are not infusions get no light.
                    default: continue;
                }
                // Configurable world aura: the element's prefab hangs off the creature.
                if (Data.Auras.TryGetValue(n, out AuraDef def) && def != null && !string.IsNullOrEmpty(def.Prefab)) r.Auras.Add(def);

                // The light is parented to the creature, so it follows movement and is destroyed
                // with it. Each infusion adds its own light.
                var go = new GameObject("LLA_InfusionGlow");
                go.transform.SetParent(c.transform, false);
                go.transform.position = c.GetCenterPoint();
                var l = go.AddComponent<Light>();
                l.type = LightType.Point;
                l.color = col;
                // The range grows with size; a 1.3 size multiplier gives 3.9.
                l.range = 3f * Mathf.Max(1f, r.SizeMultiplier);
                l.intensity = 1.6f;
                l.shadows = LightShadows.None;
                // When there are several infusions, Glow refers to the last light created.
                r.Glow = l;
            }
        }

        /// <summary>
        /// Returns null for null creatures and for creatures that Apply has not yet processed,
        /// since only Apply adds the component.
        /// </summary>
        public static AffixRuntime Of(Character c) => c != null ? c.GetComponent<AffixRuntime>() : null;

        /// <summary>True for creatures flagged to drop nothing.</summary>
        public static bool NoLoot(Character c) => c != null && c.m_nview != null && c.m_nview.IsValid()
            && c.m_nview.GetZDO().GetBool(KeyNoLoot);

        /// <summary>Affixed foes drop extra loot stars.</summary>
        public static int LootStarBonus(Character c)
        {
            // Stars alone give no bonus; the creature needs at least one affix.
            AffixRuntime r = Of(c);
            return r != null && r.Affixes.Count > 0 ? Data.AffixLootStars : 0;
        }

        /// <summary>Splitting affix: two weakened copies spawn on death.</summary>
        private static void Split(Character c, AffixRuntime r)
        {
            // The copies come from the registered prefab of the same name. If that prefab cannot
            // be found, nothing spawns.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(c.gameObject)) : null;
            if (prefab == null) return;
            // By default two stars are lost, with a floor of 0, so a 3-star parent yields 1-star
            // copies.
            int stars = Mathf.Max(0, r.Stars - (int)Data.Get("Splitting", "starsLost", 2f));
            for (int i = 0; i < 2; i++)
            {
                // The copies appear one unit to the left and one to the right of the parent,
                // raised 0.3 so they do not start inside the ground.
                Vector3 pos = c.transform.position + c.transform.right * (i == 0 ? -1f : 1f) + Vector3.up * 0.3f;
                Character child = UnityEngine.Object.Instantiate(prefab, pos, c.transform.rotation).GetComponent<Character>();
                if (child == null || child.m_nview == null || !child.m_nview.IsValid()) continue;
                child.SetLevel(stars + 1);
                ZDO z = child.m_nview.GetZDO();
                // Setting KeyStars before the copies' Start runs makes OnStart skip rolling them.
                // They therefore keep only the reduced stars and no affixes.
                z.Set(KeyStars, stars + 1);
                z.Set(KeyAffixes, "");
                z.Set(KeyNoLoot, true);   // copies drop nothing
            }
            Plugin.Debug($"[Enemies] {c.m_name} split into two {stars}-star copies.");
        }

        // ── affix combat ──
        private static readonly Dictionary<ZDOID, float> RendCooldown = new Dictionary<ZDOID, float>(); // per attacker ZDO

        /// <summary>
        /// Candidate elements for Chaos-infused; any choice not listed among the other cases falls
        /// back to poison.
        /// </summary>
        private static readonly string[] Elements = { "fire", "frost", "lightning", "spirit", "poison" };

        /// <summary>Poison-infused noxious eruption: a toxic cloud centred on the creature.</summary>
        private static void PoisonCloud(Character source, float poison)
        {
            if (source == null) return;
            float radius = Data.Get("Poison-infused", "radius", 3f);
            Powers.Fx.Broadcast("vfx_blob_attack", source.transform.position, 1f);
            foreach (Player p in Player.GetAllPlayers())
            {
                // Every player within the radius (default 3) is hit, not only the local one.
                if (Vector3.Distance(p.transform.position, source.transform.position) > radius) continue;
                var hit = new HitData { m_point = p.transform.position };
                hit.m_damage.m_poison = poison;
                hit.SetAttacker(source);
                // Through ApplyDamage, as Bleed's ticks: the cloud cannot trigger affixes again.
                p.ApplyDamage(hit, showDamageText: true, triggerEffects: true, HitData.DamageModifier.Normal);
            }
        }

        /// <summary>Rending: the cut keeps weeping. Damage ticks for a few seconds.</summary>
        private static IEnumerator Bleed(Player p, float total, float duration)
        {
            // Damage comes in ticks every 0.5 s. A 5 s duration gives 10 ticks; a 200 max-health
            // player at the default 10% takes 20 in total, 2 per tick.
            if (p == null || total <= 0f) yield break;
            p.Message(MessageHud.MessageType.TopLeft, "You're bleeding!");
            int ticks = Mathf.Max(1, Mathf.RoundToInt(duration * 2f));
            float each = total / ticks;
            for (int i = 0; i < ticks; i++)
            {
                yield return new WaitForSeconds(0.5f);
                // The bleed stops early if the player is destroyed or dies.
                if (p == null || p.IsDead()) yield break;
                var hit = new HitData { m_point = p.GetCenterPoint(), m_hitType = HitData.HitType.Undefined };
                hit.m_damage.m_damage = each;
                // Ticks use triggerEffects false and have no attacker, so they cannot start affix
                // effects.
                p.ApplyDamage(hit, showDamageText: true, triggerEffects: false, HitData.DamageModifier.Normal);
            }
        }

        // ── patches ──

        [HarmonyPatch(typeof(Character), nameof(Character.Start))]
        private static class Patch_Start { private static void Postfix(Character __instance) => SafeStart(__instance); }

        /// <summary>
        /// Humanoid has its own Start, so it is patched too in order to reach humanoid enemies.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Start))]
        private static class Patch_HumanoidStart { private static void Postfix(Humanoid __instance) => SafeStart(__instance); }

        /// <summary>The level visuals only cover what the prefab provides: clamp to the last setup.</summary>
        [HarmonyPatch(typeof(LevelEffects), nameof(LevelEffects.SetupLevelVisualization))]
        private static class Patch_LevelLook
        {
            private static void Prefix(LevelEffects __instance, ref int level)
            {
                int count = __instance.m_levelSetups != null ? __instance.m_levelSetups.Count : 0;
                // Levels beyond the prefab's visual setups reuse the last one. With 2 setups,
                // level 5 becomes 3.
                if (count > 0 && level > count + 1) level = count + 1;
            }
        }

        /// <summary>Affixes prefix the hover name; bosses also show their star count, uniques turn gold.</summary>
        [HarmonyPatch(typeof(Character), nameof(Character.GetHoverName))]
        private static class Patch_Name
        {
            private static void Postfix(Character __instance, ref string __result)
            {
                AffixRuntime r = Of(__instance);
                if (r == null || __instance.IsPlayer()) return;     // players keep their own names
                // Uniques are shown in gold rather than with the Apex tag.
                if (r.Apex && !r.Unique)
                    __result = "<color=#FF5A36>Apex</color> " + __result;
                if (r.Unique)
                {
                    string buffs = r.Affixes.Count > 0 ? string.Join(" ", r.Affixes) + " " : "";
                    __result = "<color=#D4AF37>" + buffs + __result + "</color>";   // gold: unmistakable loot
                    return;
                }
                if (r.Affixes.Count == 0) return;       // plain star creatures keep their name
                // Bosses also show their star count, for example "(1 star)" or "(3 stars)".
                if (r.Boss)
                    __result = "<color=#FFB347>" + string.Join(" ", r.Affixes) + "</color> " + __result
                        + (r.Stars > 0 ? $" <color=#FFB347>({r.Stars} star{(r.Stars == 1 ? "" : "s")})</color>" : "");
                else
                    __result = "<color=#FFB347>" + string.Join(" ", r.Affixes) + "</color> " + __result;
            }
        }

        /// <summary>Armored foes take less damage; outgoing affixes hitting the local player add element damage and side effects.</summary>
        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        private static class Patch_Damage
        {
            /// <summary>
            /// High priority lets this prefix change damage before lower-priority prefixes read it.
            /// </summary>
            [HarmonyPriority(Priority.High)]
            private static void Prefix(Character __instance, HitData hit, out float __state)
            {
                // Health before the hit is passed to the postfix, which uses it to measure damage
                // dealt and to detect death.
                __state = __instance.GetHealth();
                // These flags are reset on every hit so that a previous hit's leech or frost state
                // cannot carry over.
                _frostHit = false; _leechFrom = null;
                if (hit == null) return;

                AffixRuntime self = Of(__instance);
                if (self != null && self.Has("Armored"))
                    hit.ApplyModifier(Mathf.Max(0f, 1f + Data.Get("Armored", "damageTaken", -25f) / 100f));

                Player player = __instance as Player;
                // The rest applies only when the victim is this client's own player.
                if (player == null || player != Player.m_localPlayer) return;

                AffixRuntime atk = Of(hit.GetAttacker());
                if (atk == null || atk.Affixes.Count == 0) return;

                UniqueEnemies.ScaleOutgoing(atk, hit);

                // This total is taken after unique scaling, and element extras are fractions of
                // it.
                float total = hit.GetTotalDamage();
                // At the defaults, a 20% chance multiplies damage by 1.5. The total is recomputed
                // so that element extras scale with the crit.
                if (atk.Has("Deadly") && UnityEngine.Random.value * 100f < Data.Get("Deadly", "chance", 20f))
                {
                    hit.ApplyModifier(Data.Get("Deadly", "damage", 150f) / 100f);
                    total = hit.GetTotalDamage();
                }

                foreach (string name in atk.Affixes)
                {
                    switch (name)
                    {
                        // The default adds 25% of the total as the element, so a 40-damage hit
                        // gains 10 fire.
                        case "Fire-infused": hit.m_damage.m_fire += total * Data.Get(name, "extra", 25f) / 100f; break;
                        case "Frost-infused": hit.m_damage.m_frost += total * Data.Get(name, "extra", 25f) / 100f; _frostHit = true; break;
                        case "Lightning-infused": hit.m_damage.m_lightning += total * Data.Get(name, "extra", 25f) / 100f; break;
                        case "Spirit-infused": hit.m_damage.m_spirit += total * Data.Get(name, "extra", 25f) / 100f; break;
                        case "Poison-infused":
                            // At the defaults, a 10% chance releases a cloud that deals poison
                            // equal to 50% of the hit.
                            if (UnityEngine.Random.value * 100f < Data.Get(name, "chance", 10f))
                                PoisonCloud(hit.GetAttacker(), total * Data.Get(name, "extra", 50f) / 100f);
                            break;
                        case "Chaos-infused":
                            float ch = total * Data.Get(name, "extra", 25f) / 100f;
                            // Random.Range with ints excludes the upper bound, so each of the five
                            // elements can be chosen.
                            switch (Elements[UnityEngine.Random.Range(0, Elements.Length)])
                            {
                                case "fire": hit.m_damage.m_fire += ch; break;
                                case "frost": hit.m_damage.m_frost += ch; _frostHit = true; break;
                                case "lightning": hit.m_damage.m_lightning += ch; break;
                                case "spirit": hit.m_damage.m_spirit += ch; break;
                                default: hit.m_damage.m_poison += ch; break;
                            }
                            break;
                        // Only the attacker is recorded here; the heal happens in the postfix once
                        // the damage is known.
                        case "Leeching": _leechFrom = hit.GetAttacker(); break;
                        case "Exhausting": player.UseStamina(player.GetMaxStamina() * Data.Get(name, "percent", 15f) / 100f); break;
                        case "Sapping": player.UseEitr(player.GetMaxEitr() * Data.Get(name, "percent", 30f) / 100f); break;
                        case "Rending":
                            // The cooldown is checked before the chance roll and set only on a
                            // success, so failed rolls do not start a cooldown.
                            ZDOID key = hit.m_attacker;
                            if (RendCooldown.TryGetValue(key, out float ready) && Time.time < ready) break;
                            if (UnityEngine.Random.value * 100f >= Data.Get(name, "chance", 25f)) break;
                            RendCooldown[key] = Time.time + Data.Get(name, "cooldown", 30f);
                            Plugin.Instance.StartCoroutine(Bleed(player, player.GetMaxHealth() * Data.Get(name, "percent", 10f) / 100f, Data.Get(name, "duration", 5f)));
                            break;
                    }
                }
            }

            /// <summary>
            /// Runs after the damage has been applied, so current health minus __state is the
            /// damage this hit dealt.
            /// </summary>
            private static void Postfix(Character __instance, HitData hit, float __state)
            {
                if (!__instance.IsPlayer() && hit != null) UniqueEnemies.OnHurt(__instance, hit, __state);
                // Leeching: the attacker heals by a share of the damage dealt.
                if (_leechFrom != null && __instance == Player.m_localPlayer)
                {
                    float dealt = __state - __instance.GetHealth();
                    // The default 20% means 50 damage dealt heals the attacker 10. A dead attacker
                    // is not healed.
                    if (dealt > 0f && !_leechFrom.IsDead()) _leechFrom.Heal(dealt * Data.Get("Leeching", "percent", 20f) / 100f, true);
                    _leechFrom = null;
                }
                // Frost: set the player's frost effect duration once the damage has landed.
                if (_frostHit && __instance == Player.m_localPlayer)
                {
                    _frostHit = false;
                    StatusEffect se = __instance.GetSEMan().GetStatusEffect(SEMan.s_statusEffectFrost);
                    // The frost effect's remaining time is reset to frostSeconds (default 3) and
                    // its timer restarted.
                    if (se != null) { se.m_ttl = Data.Get("Frost-infused", "frostSeconds", 3f); se.m_time = 0f; }
                }
                // Splitting affix: death spawns two weakened copies.
                if (!(__state > 0f && __instance.GetHealth() <= 0f) || __instance.IsPlayer()) return;
                AffixRuntime r = Of(__instance);
                // Only the owner splits the creature, so one death spawns a single pair of copies.
                if (r == null || !r.Has("Splitting") || __instance.m_nview == null || !__instance.m_nview.IsOwner()) return;
                Split(__instance, r);
            }
        }

        /// <summary>
        /// These carry per-hit state from the prefix to the postfix of the same RPC_Damage call.
        /// </summary>
        [ThreadStatic] private static bool _frostHit;
        [ThreadStatic] private static Character _leechFrom;
    }
}
