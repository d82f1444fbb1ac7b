using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using HarmonyLib;
using LegendaryLoot.Data;
using UnityEngine;

namespace LegendaryLoot.Vendors;

/// <summary>
/// Vendor stalls built at start-up from blueprint files, for pack authors.
///
/// A stall is a piece made of copies of existing pieces. Their scripts are stripped, apart from lights and the vendor's
/// own, so a stall is a plain decoration. The vendor is a creature with a Trader on top of the same transform. Its
/// dialog is short and generic, and its greeting, chatter and stock come from the stall's definition.
///
/// A blueprint is read from the data folder, or else from the copy embedded in the DLL. Each line under "#Pieces" is
/// prefab;?;x;y;z;qx;qy;qz;qw. It may be followed by a scale in fields 11 to 13 and by item-stand data in field 14.
///
/// Pieces are found by the prefab name the blueprint stores. When that name isn't found, an "SBP_" prefix is
/// stripped and the lookup is tried again. Pieces that still aren't there are skipped.
/// </summary>
public static class Stalls
{
    /// <summary>
    /// Stall prefabs are named Prefix + key, and KeyOf strips this prefix again to find a stall's
    /// definition.
    /// </summary>
    public const string Prefix = "LLA_Stall_";
    private static readonly Dictionary<string, GameObject> Prefabs = new();
    /// <summary>
    /// Holds prefab name plus availability, so the debug line is written once per prefab for each
    /// state it reaches.
    /// </summary>
    private static readonly HashSet<string> _logged = new HashSet<string>();

    /// <summary>
    /// The holder is inactive, so the stall templates under it neither show nor run their scripts
    /// until a copy is placed.
    /// </summary>
    private static GameObject _holder;
    /// <summary>
    /// Set before building, so every later scene or ObjectDB Awake only registers the stalls again.
    /// </summary>
    private static bool _built;

    public static IEnumerable<GameObject> All => Prefabs.Values;

    /// <summary>
    /// Both patches call TryBuild, so whichever Awake runs second finds the scene and the ObjectDB
    /// ready. Low priority lets other mods' postfixes add their pieces and items first.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    private static class Patch_Scene
    {
        [HarmonyPriority(Priority.Low)]
        private static void Postfix() => TryBuild();
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    private static class Patch_Db
    {
        [HarmonyPriority(Priority.Low)]
        private static void Postfix() => TryBuild();
    }

    /// <summary>Adds each buildable stall to the list of its own category tab.</summary>
    [HarmonyPatch(typeof(PieceTable), "UpdateAvailable")]
    private static class Patch_MiscTab
    {
        /// <summary>
        /// Runs last, so the category lists the game and other mods fill are already complete.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(PieceTable __instance)
        {
            if (Prefabs.Count == 0 || __instance.m_availablePiecesByCategory == null || __instance.m_availablePiecesByCategory.Count == 0) return;

            foreach (GameObject prefab in Prefabs.Values)
            {
                Piece piece = prefab.GetComponent<Piece>();
                if (piece == null) continue;

                bool available = __instance.m_availablePieces.Contains(piece);
                if (Plugin.DebugLogging.Value && _logged.Add(prefab.name + available))
                    Plugin.Log.LogInfo($"Stall {piece.m_name}: in this hammer={__instance.m_pieces.Contains(prefab)}, buildable now={available} "
                        + "(needs every material picked up once), tabs=" + UsageOf(DefOf(prefab)));

                if (!available) continue;

                // The piece's category is kept equal to the list it joins.
                Piece.PieceCategory category = CategoryOf(DefOf(prefab));
                piece.m_category = category;
                int index = (int)category;
                // Enum.TryParse also accepts numeric text, so a category can fall outside the
                // table's lists. Such an index is skipped.
                if (index >= 0 && index < __instance.m_availablePiecesByCategory.Count)
                {
                    List<Piece> list = __instance.m_availablePiecesByCategory[index];
                    // UpdateAvailable runs again and again, so the stall is only added when it
                    // isn't listed yet.
                    if (!list.Contains(piece)) list.Add(piece);
                }
            }
        }
    }

    /// <summary>Builds once the ZNetScene and ObjectDB are ready, then registers the stalls again each time.</summary>
    private static void TryBuild()
    {
        ZNetScene scene = ZNetScene.instance;
        // Building needs both scene pieces and items for icons, hats, materials and stand items.
        // An empty item list means the ObjectDB isn't filled yet.
        if (scene == null || ObjectDB.instance == null || ObjectDB.instance.m_items.Count == 0) return;

        try { BuildAll(scene); }
        catch (Exception e) { Plugin.Log.LogError($"Couldn't build the vendor stalls: {e}"); }

        // This runs even when building threw, so whatever stalls were built still reach the
        // hammer.
        AddToHammer();
    }

    private static void BuildAll(ZNetScene scene)
    {
        if (!_built)
        {
            // The flag is set first, so a stall that throws halfway isn't rebuilt on the next
            // Awake.
            _built = true;
            _holder = new GameObject("LLA_StallPrefabs");
            _holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_holder);

            foreach (KeyValuePair<string, StallDef> kv in DataStore.Vendors.Stalls)
            {
                if (kv.Value == null) continue;
                GameObject go = Build(kv.Key, kv.Value, scene);
                if (go != null) Prefabs[kv.Key] = go;
            }
        }

        // Register these with every scene, otherwise they're never networked.
        foreach (GameObject prefab in Prefabs.Values)
        {
            if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
            // The scene finds network prefabs by the stable hash of their name. Overwriting the
            // entry makes repeated calls harmless.
            scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    // -- hammer ------------------------------------------------------------

    private static void AddToHammer()
    {
        if (ObjectDB.instance == null || Prefabs.Count == 0) return;
        GameObject hammer = ObjectDB.instance.GetItemPrefab("Hammer");
        PieceTable table = hammer != null ? hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
        if (table == null) return;

        foreach (GameObject prefab in Prefabs.Values)
        {
            Piece piece = prefab.GetComponent<Piece>();
            // Materials and icon are resolved again on each call, because they are looked up in
            // the current ObjectDB.
            piece.m_category = CategoryOf(DefOf(prefab));
            piece.m_usage = UsageOf(DefOf(prefab));
            FillRequirements(piece);
            if (!table.m_pieces.Contains(prefab)) table.m_pieces.Add(prefab);
        }
    }

    /// <summary>
    /// The usage tags of a stall: "Misc" by default, otherwise whatever the pack lists ("Decoration" is read as "Decor").
    /// </summary>
    private static Piece.UsageTagFlags UsageOf(StallDef def)
    {
        // Zero means no valid tag was given, which ends in Misc. For example, ["Decoration",
        // "bogus"] gives Decor plus one warning.
        Piece.UsageTagFlags usage = 0;
        foreach (string tag in def?.Tags ?? new List<string>())
        {
            string text = string.Equals(tag, "Decoration", StringComparison.OrdinalIgnoreCase) ? "Decor" : tag;
            if (Enum.TryParse(text, true, out Piece.UsageTagFlags flag)) usage |= flag;
            else Plugin.Log.LogWarning($"vendors.yml: unknown build tab '{tag}'.");
        }

        return usage != 0 ? usage : Piece.UsageTagFlags.Misc;
    }

    /// <summary>
    /// The hammer tab a stall goes under: Misc by default. "Decoration" isn't a real tab and is read as Furniture.
    /// </summary>
    private static Piece.PieceCategory CategoryOf(StallDef def)
    {
        string name = def?.Category;
        if (string.Equals(name, "Decoration", StringComparison.OrdinalIgnoreCase)) name = "Furniture";

        // Max counts the categories and isn't a tab of its own, so it falls back to Misc as well.
        return !string.IsNullOrEmpty(name) && Enum.TryParse(name, true, out Piece.PieceCategory c) && c != Piece.PieceCategory.Max
            ? c
            : Piece.PieceCategory.Misc;
    }

    /// <summary>
    /// Sets the piece's materials from the stall's definition, finding each one by its item-prefab name. Materials
    /// that aren't found are skipped. Fills in the icon if the piece has none yet.
    /// </summary>
    private static void FillRequirements(Piece piece)
    {
        if (piece == null || ObjectDB.instance == null) return;
        StallDef def = DefOf(piece.gameObject);
        if (def == null) return;

        List<Piece.Requirement> requirements = new List<Piece.Requirement>();
        foreach (KeyValuePair<string, int> kv in def.Requirements)
        {
            GameObject item = ObjectDB.instance.GetItemPrefab(kv.Key);
            if (item == null)
            {
                Plugin.Log.LogWarning($"vendors.yml: stall material {kv.Key} not found.");
                continue;
            }

            requirements.Add(new Piece.Requirement { m_resItem = item.GetComponent<ItemDrop>(), m_amount = kv.Value, m_recover = true });
        }

        // The array is replaced, not extended, so repeated calls don't pile up materials.
        piece.m_resources = requirements.ToArray();
        // Icon returns null when it finds no override and no item icon, so this lookup is tried
        // again on each call.
        if (piece.m_icon == null) piece.m_icon = Icon(KeyOf(piece.gameObject), def);
    }

    // -- lookup ------------------------------------------------------------

    public static string KeyOf(GameObject go)
    {
        string name = Utils.GetPrefabName(go);
        // Returns null for anything that isn't a stall. For example, "LLA_Stall_Smith" gives
        // "Smith".
        return name.StartsWith(Prefix, StringComparison.Ordinal) ? name.Substring(Prefix.Length) : null;
    }

    public static StallDef DefOf(GameObject go)
    {
        string key = KeyOf(go);
        // Null also when the key is no longer in the loaded vendor data.
        return key != null && DataStore.Vendors.Stalls.TryGetValue(key, out StallDef def) ? def : null;
    }

    // -- building ------------------------------------------------------------

    private static GameObject Build(string key, StallDef def, ZNetScene scene)
    {
        string blueprint = ReadBlueprint(def.Blueprint);
        if (blueprint == null) { Plugin.Log.LogWarning($"Stall {key}: blueprint '{def.Blueprint}' not found."); return null; }

        // This name must stay Prefix + key. KeyOf reads it back, and the scene registers the
        // prefab by its hash.
        GameObject root = new GameObject(Prefix + key);
        root.transform.SetParent(_holder.transform, false);
        root.layer = LayerMask.NameToLayer("piece");
        root.AddComponent<ZNetView>().m_persistent = true;

        Piece piece = root.AddComponent<Piece>();
        piece.m_name = def.Name;
        piece.m_description = def.Description;
        piece.m_category = CategoryOf(def);
        piece.m_usage = UsageOf(def);
        piece.m_canBeRemoved = true;
        piece.m_icon = Icon(key, def);

        // The stall borrows the placement effect of a plain floor piece. If that piece is missing,
        // the stall is placed without one.
        GameObject floor = scene.GetPrefab("wood_floor_1x1");
        Piece template = floor != null ? floor.GetComponent<Piece>() : null;
        if (template != null) piece.m_placeEffect = template.m_placeEffect;

        int added = 0, missing = 0;
        bool inPieces = false;
        // Trim also removes the '\r' of CRLF files.
        foreach (string raw in blueprint.Split('\n'))
        {
            string line = raw.Trim();
            // Only lines between "#Pieces" and the next "#" header are pieces. Blank lines are
            // skipped, and a malformed line counts as missing.
            if (line.StartsWith("#Pieces")) { inPieces = true; continue; }
            if (line.StartsWith("#")) { inPieces = false; continue; }
            if (!inPieces || line.Length == 0) continue;
            if (AddPiece(root.transform, line, scene)) added++; else missing++;
        }

        AddVendor(root.transform, key, def, scene);

        Plugin.Log.LogInfo($"Stall {def.Name}: built from {added} pieces" + (missing > 0 ? $" ({missing} not found)" : "") + ".");
        return root;
    }

    /// <summary>A blueprint from the data folder if there is one, otherwise the copy this DLL was built with.</summary>
    private static string ReadBlueprint(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        // A file in the data folder wins over the embedded copy. The name is given without its
        // extension.
        string onDisk = Path.Combine(DataStore.Folder, name + ".blueprint");
        if (File.Exists(onDisk)) return File.ReadAllText(onDisk);

        using Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("LegendaryLoot.Blueprints." + name + ".blueprint");
        if (s == null) return null;
        using StreamReader r = new StreamReader(s);
        return r.ReadToEnd();
    }

    /// <summary>
    /// The invariant culture makes "." the decimal point in every locale. A malformed number throws
    /// out of the whole build and is caught only in TryBuild.
    /// </summary>
    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    private static bool AddPiece(Transform root, string line, ZNetScene scene)
    {
        string[] parts = line.Split(';');
        // Fewer than nine fields can't give a position and rotation, so the line counts as
        // missing.
        if (parts.Length < 9) return false;

        string name = parts[0];
        GameObject prefab = scene.GetPrefab(name);
        // For example, "SBP_X" is tried again as "X".
        if (prefab == null && name.StartsWith("SBP_", StringComparison.Ordinal)) prefab = scene.GetPrefab(name.Substring(4));
        if (prefab == null) { Plugin.Debug($"Stall: piece {name} not found, skipped."); return false; }

        GameObject go;
        // The previous value is restored even if Instantiate throws, so a caller that had set the
        // flag keeps it.
        bool was = ZNetView.m_forceDisableInit;
        ZNetView.m_forceDisableInit = true;   // keep the copy's ZNetView from registering itself
        try { go = UnityEngine.Object.Instantiate(prefab, root, false); }
        finally { ZNetView.m_forceDisableInit = was; }
        // Drops the "(Clone)" suffix Unity adds, so the copy carries the blueprint's name.
        go.name = name;

        go.transform.localPosition = new Vector3(F(parts[2]), F(parts[3]), F(parts[4]));
        go.transform.localRotation = new Quaternion(F(parts[5]), F(parts[6]), F(parts[7]), F(parts[8]));
        // Field 11 is index 10. If it isn't a number, the prefab's own scale stays. Fields 12 and
        // 13 must parse, or the build throws.
        if (parts.Length >= 13 && float.TryParse(parts[10], NumberStyles.Float, CultureInfo.InvariantCulture, out float sf))
            go.transform.localScale = new Vector3(sf, F(parts[11]), F(parts[12]));

        // Once its script is stripped, a Fireplace can't switch its fire on by itself, so show it lit here.
        Fireplace fp = go.GetComponent<Fireplace>();
        if (fp != null)
        {
            // The fire is shown at its fullest state.
            foreach (GameObject o in new[] { fp.m_enabledObject, fp.m_enabledObjectHigh, fp.m_fullObject })
                if (o != null) o.SetActive(true);
            foreach (GameObject o in new[] { fp.m_emptyObject, fp.m_halfObject })
                if (o != null) o.SetActive(false);
        }

        // An ItemStand shows its item only through its script. Once that is stripped, put the recorded item on it here.
        ItemStand stand = go.GetComponent<ItemStand>();
        // This must run before Strip, because it reads the stand's attach points from the
        // ItemStand that Strip destroys.
        if (stand != null && parts.Length >= 14) ShowStandItem(stand, parts[13]);
        Strip(go);

        return true;
    }

    /// <summary>Puts the item the blueprint recorded on an item stand.</summary>
    private static void ShowStandItem(ItemStand stand, string data)
    {
        // The value stored under the stable hash of "item" is taken as the item's hash. Zero means
        // the stand is empty.
        int hash = ReadInt(data, "item".GetStableHashCode());
        if (hash == 0 || ObjectDB.instance == null) return;
        GameObject prefab = ObjectDB.instance.GetItemPrefab(hash);
        if (prefab == null) return;

        try
        {
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData;
            GameObject attach = ItemStand.GetAttachPrefab(prefab);
            if (attach == null) return;

            // The attach point for the item's type comes first, then the stand's other-attach
            // point, then the stand itself.
            Transform parent = stand.GetAttach(item) ?? stand.m_attachOther ?? stand.transform;
            GameObject go = UnityEngine.Object.Instantiate(ItemStand.GetAttachGameObject(attach), parent.position, parent.rotation, parent);
            go.transform.localPosition = attach.transform.localPosition;
            go.transform.localRotation = attach.transform.localRotation;
            // For example, an attach scale of 1 with an item scale of 1.5 gives 1.5.
            go.transform.localScale = Vector3.Scale(attach.transform.localScale, item.GetScale());
        }
        catch (Exception e) { Plugin.Debug($"Stall: couldn't show {prefab.name} on a stand: {e.Message}"); }
    }

    /// <summary>The int stored right after a key's hash in a base64 blob, or 0.</summary>
    private static int ReadInt(string base64, int key)
    {
        if (string.IsNullOrEmpty(base64)) return 0;
        byte[] data;
        // Text that isn't valid base64 reads as 0.
        try { data = Convert.FromBase64String(base64); } catch { return 0; }
        byte[] needle = BitConverter.GetBytes(key);
        // i + 8 ensures both the 4-byte key and the 4-byte value after it fit in the blob. The
        // first match wins.
        for (int i = 0; i + 8 <= data.Length; i++)
            if (data[i] == needle[0] && data[i + 1] == needle[1] && data[i + 2] == needle[2] && data[i + 3] == needle[3])
                return BitConverter.ToInt32(data, i + 4);

        return 0;
    }

    /// <summary>
    /// Removes every script a copied piece brings along, except lights and the vendor's own. It also removes
    /// Rigidbodies, which would make the piece roll away.
    /// </summary>
    private static readonly HashSet<string> KeepBehaviours = new HashSet<string> { "LightFlicker", "LightLod", "StallVendor", "Trader" };

    private static void Strip(GameObject go)
    {
        // Unity won't destroy a component that another one requires. Such a component survives a
        // pass and is retried once its dependents are gone, for up to four passes.
        for (int pass = 0; pass < 4; pass++)
        {
            bool any = false;
            MonoBehaviour[] behaviours = go.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = behaviours.Length - 1; i >= 0; i--)
            {
                MonoBehaviour mb = behaviours[i];
                if (mb == null || KeepBehaviours.Contains(mb.GetType().Name)) continue;
                UnityEngine.Object.DestroyImmediate(mb);
                // The reference isn't null after DestroyImmediate only when the component refused
                // to go.
                if (mb != null) any = true;
            }
            if (!any) break;
        }

        // Rigidbodies go after the scripts, which may depend on them.
        foreach (Rigidbody rb in go.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(rb);
    }

    // -- the vendor --------------------------------------------------------

    /// <summary>A Vector3 from a float list from the yml, or the fallback when it's missing.</summary>
    private static Vector3 V(List<float> l, Vector3 fallback) =>
        l == null || l.Count < 3 ? fallback : new Vector3(l[0], l[1], l[2]);

    private static void AddVendor(Transform root, string key, StallDef def, ZNetScene scene)
    {
        GameObject npc = string.IsNullOrEmpty(def.Npc) ? null : scene.GetPrefab(def.Npc);
        if (npc == null) { Plugin.Log.LogWarning($"Stall {key}: vendor creature '{def.Npc}' not found."); return; }

        GameObject body;
        bool was = ZNetView.m_forceDisableInit;
        ZNetView.m_forceDisableInit = true;
        try { body = UnityEngine.Object.Instantiate(npc, root, false); }
        finally { ZNetView.m_forceDisableInit = was; }
        body.name = "LLA_StallNpc_" + key;
        body.transform.localPosition = V(def.NpcPosition, Vector3.zero);
        body.transform.localRotation = Quaternion.Euler(0f, def.NpcRotation, 0f);
        // A scale of zero or below becomes 0.1.
        body.transform.localScale = Vector3.one * Mathf.Max(0.1f, def.NpcScale);

        // -- a hat: the item's attach model, on the helmet socket or, failing that, a bone named like a head ----------
        Transform head = body.GetComponentInChildren<VisEquipment>(true)?.m_helmet;
        if (head == null) head = FindHead(body.transform);
        if (!string.IsNullOrEmpty(def.Hat) && head != null && ObjectDB.instance != null)
        {
            GameObject hatItem = ObjectDB.instance.GetItemPrefab(def.Hat);
            // The item prefab's "attach" child is the model that is worn. Items without one get no
            // hat.
            Transform attach = hatItem != null ? hatItem.transform.Find("attach") : null;
            if (attach != null)
            {
                GameObject hat = UnityEngine.Object.Instantiate(attach.gameObject, head, false);
                hat.name = "LLA_Hat";

                // The yml's position and angle are applied in the NPC's own space. Its scale is relative to the
                // whole NPC and is divided by the bone's own scale.
                Quaternion yaw = body.transform.rotation;
                hat.transform.position = head.position + yaw * V(def.HatPosition, Vector3.zero);
                hat.transform.rotation = yaw * Quaternion.Euler(V(def.HatRotation, Vector3.zero));
                Vector3 bone = head.lossyScale;
                float size = Mathf.Max(0.05f, def.HatScale) * body.transform.lossyScale.x;
                hat.transform.localScale = new Vector3(size / Mathf.Max(1e-4f, Mathf.Abs(bone.x)),
                    size / Mathf.Max(1e-4f, Mathf.Abs(bone.y)), size / Mathf.Max(1e-4f, Mathf.Abs(bone.z)));
                // The hat's colliders are removed, so the hat doesn't block or catch hits.
                foreach (Collider c in hat.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
                // HatLight multiplies the light intensity. A negative value counts as 0, which
                // turns the lights off.
                foreach (Light light in hat.GetComponentsInChildren<Light>(true)) light.intensity *= Mathf.Max(0f, def.HatLight);
            }
            else Plugin.Log.LogWarning($"Stall {key}: hat '{def.Hat}' not found.");
        }
        else if (!string.IsNullOrEmpty(def.Hat)) Plugin.Log.LogWarning($"Stall {key}: no head found on {def.Npc} for the hat.");
        Plugin.Debug($"Stall {key}: hat on bone '{head?.name}'.");

        // Strip runs after the hat is attached, so the hat's scripts go as well, and before the
        // Trader is added.
        Strip(body);

        foreach (Animator animator in body.GetComponentsInChildren<Animator>(true))
        {
            // Without root motion, animations can't walk the vendor off its spot. Events are
            // switched off because the scripts that would receive them are gone.
            animator.applyRootMotion = false;
            animator.fireEvents = false;
        }

        // Put the NPC's colliders on the "piece" layer, like the rest of the stall.
        int blocker = LayerMask.NameToLayer("piece");
        foreach (Collider c in body.GetComponentsInChildren<Collider>(true)) c.gameObject.layer = blocker;

        // Every list and effect list is given a value, so the Trader code never reads a missing
        // one.
        Trader trader = body.AddComponent<Trader>();
        trader.m_name = def.Name;
        // Stand range 12 and greet range 5 match the distances StallVendor.Update uses. Keep them
        // in step.
        trader.m_standRange = 12f;
        trader.m_greetRange = 5f;
        trader.m_byeRange = 8f;
        trader.m_hoverOffset = 0f;
        trader.m_items = new List<Trader.TradeItem>();
        trader.m_useItems = new List<Trader.TraderUseItem>();
        trader.m_hideDialogDelay = 6f;
        trader.m_randomTalkInterval = 40f;
        trader.m_dialogHeight = 1.6f;
        // This is a copy, so the Trader never shares the definition's list.
        trader.m_randomTalk = new List<string>(def.Talk ?? new List<string>());
        trader.m_randomGreets = new List<string> { "Hello!" };
        trader.m_randomGoodbye = new List<string> { "Come back soon!" };
        trader.m_randomStartTrade = new List<string> { "What'll it be?" };
        trader.m_randomBuy = new List<string> { "Enjoy!" };
        trader.m_randomSell = new List<string> { "Pleasure doing business." };
        trader.m_randomGiveItemNo = new List<string> { "I don't need that." };
        trader.m_randomUseItemAlreadyRecieved = new List<string> { "You already gave me that." };
        trader.m_randomTalkConditionals = new List<Trader.ConditionalDialog>();
        trader.m_randomTalkFX = new EffectList();
        trader.m_randomGreetFX = new EffectList();
        trader.m_randomGoodbyeFX = new EffectList();
        trader.m_randomStartTradeFX = new EffectList();
        trader.m_randomBuyFX = new EffectList();
        trader.m_randomSellFX = new EffectList();

        // Key is the only link from the vendor back to its StallDef.
        body.AddComponent<StallVendor>().Key = key;
    }

    /// <summary>A bone named "head", or else the first bone whose name contains "head" but neither "point" nor "end".</summary>
    private static Transform FindHead(Transform t)
    {
        Transform found = null;
        foreach (Transform child in t.GetComponentsInChildren<Transform>(true))
        {
            string n = child.name.ToLowerInvariant();
            // An exact "head" wins even after a partial match. For example, "Head_end" is ignored
            // and "HeadBone" is only kept as a fallback.
            if (n == "head") return child;
            if (found == null && n.Contains("head") && !n.Contains("point") && !n.Contains("end")) found = child;
        }

        return found;
    }

    // -- icon ---------------------------------------------------------------

    private static Sprite Icon(string key, StallDef def)
    {
        // The first override PNG that is found is used: the yml's icon file, then a file named after the stall.
        // With neither, the configured item's own icon shows.
        Sprite override_ = (!string.IsNullOrEmpty(def.IconFile) ? Weathering.LoadOverride(def.IconFile) : null)
            ?? Weathering.LoadOverride(key.ToLowerInvariant() + ".png");
        // An override PNG beats the item icon, even on later calls.
        if (override_ != null) return override_;

        GameObject item = ObjectDB.instance != null && !string.IsNullOrEmpty(def.Icon) ? ObjectDB.instance.GetItemPrefab(def.Icon) : null;
        ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
        // The item's first icon is used. An item with no icons leaves the stall without one.
        return drop != null && drop.m_itemData.m_shared.m_icons.Length > 0 ? drop.m_itemData.m_shared.m_icons[0] : null;
    }
}
