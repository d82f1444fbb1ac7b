using System.Collections.Generic;
using LegendaryLoot.Data;
using LegendaryLoot.Powers;
using UnityEngine;

namespace LegendaryLoot.Events
{
    /// <summary>
    /// A shrine: a stone and a gift. The whole shrine is one local GameObject,
    /// a copy of a stone pillar or ground torch with its scripts and sounds
    /// stripped off, standing on the spot and carrying one ShrineStone set up
    /// with the shrine's buff. Walk in and it is yours for a few minutes: a
    /// timed buff from Buffs. The stone fades away once the shrine is gone.
    /// </summary>
    public static class Shrines
    {
        /// <summary>
        /// Stones exist only for shrines within 160 m, keyed by event id. Greeted is never cleared,
        /// so each greeting shows once per session.
        /// </summary>
        static readonly Dictionary<int, ShrineStone> Stones = new Dictionary<int, ShrineStone>();
        static readonly HashSet<int> Greeted = new HashSet<int>();

        static GameObject _holder;

        static EventFile Data
        {
            get
            {
                return DataStore.Events;
            }
        }

        internal static EventType Type
        {
            get
            {
                EventType t;
                // Null when the events file has no Shrine type; callers then fall back.
                if (!Data.Types.TryGetValue("Shrine", out t))
                {
                    return null;
                }
                return t;
            }
        }

        /// <summary>
        /// The buff a shrine hands out, picked from the shrine's id.
        /// </summary>
        internal static ShrineBuff BuffFor(int id)
        {
            EventType t = Type;
            if (t == null || t.Buffs == null || t.Buffs.Count == 0)
            {
                return null;
            }
            // The product is taken in long and cut to its low 32 bits, so the same id and list
            // always give the same buff: id 1 with 3 buffs gives 2654435761 % 3 = 1. Reordering or
            // resizing Buffs reassigns every shrine.
            int i = (int)((uint)(id * 2654435761L) % (uint)t.Buffs.Count);
            return t.Buffs[i];
        }

        /// <summary>
        /// Sweep: any live shrine in range gets its stone while you are there,
        /// and is taken away when it has expired.
        /// </summary>
        public static void Tick(Player p, IEnumerable<WorldEvent> events)
        {
            HashSet<int> live = new HashSet<int>();
            foreach (WorldEvent ev in events)
            {
                if (ev.Type != "Shrine")
                {
                    continue;
                }
                live.Add(ev.Id);
                float dist = WorldEvents.Flat(p.transform.position, ev.Pos);
                // Built once per shrine; a failed build returns null and is retried next tick.
                if (dist < 160f && !Stones.ContainsKey(ev.Id))
                {
                    ShrineStone stone = Build(ev);
                    if (stone != null)
                    {
                        Stones[ev.Id] = stone;
                    }
                }
                // The greeting fires the first time within ActivateRange, whether or not a stone
                // exists.
                if (dist < DataStore.Events.ActivateRange && Greeted.Add(ev.Id))
                {
                    EventType et = Type;
                    string text = et != null && !string.IsNullOrEmpty(et.Start) ? et.Start : "A shrine hums with power.";
                    p.Message(MessageHud.MessageType.Center, text);
                }
            }
            // Stones go only when their shrine leaves the event list; walking past 160 m leaves
            // them standing.
            foreach (int id in new List<int>(Stones.Keys))
            {
                if (!live.Contains(id))
                {
                    if (Stones[id] != null)
                    {
                        Stones[id].FadeAway();
                    }
                    Stones.Remove(id);
                }
            }
        }

        /// <summary>
        /// A copy of the first of a few stone and torch prefabs the game has,
        /// made without networking, its scripts and sounds removed.
        /// </summary>
        static ShrineStone Build(WorldEvent ev)
        {
            ShrineBuff buff = BuffFor(ev.Id);
            if (buff == null || ZNetScene.instance == null)
            {
                return null;
            }
            GameObject prefab = null;
            foreach (string name in new string[] { "stone_pillar", "piece_groundtorch_mist", "piece_groundtorch" })
            {
                if ((prefab = ZNetScene.instance.GetPrefab(name)) != null)
                {
                    break;
                }
            }
            if (prefab == null)
            {
                return null;
            }
            // The holder stays inactive, so a copy made under it starts inactive and its scripts
            // don't wake before being stripped.
            if (_holder == null)
            {
                _holder = new GameObject("LLA_ShrineHolder");
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }
            // Keeps the copy's ZNetView from initialising; the old value comes back even if
            // Instantiate throws.
            bool was = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            GameObject obj;
            try
            {
                obj = UnityEngine.Object.Instantiate(prefab, _holder.transform);
            }
            finally
            {
                ZNetView.m_forceDisableInit = was;
            }
            // Destroyed at once, so nothing copied is left when the object turns active below.
            foreach (MonoBehaviour m in obj.GetComponentsInChildren<MonoBehaviour>(true))
            {
                UnityEngine.Object.DestroyImmediate(m);
            }
            foreach (AudioSource a in obj.GetComponentsInChildren<AudioSource>(true))
            {
                UnityEngine.Object.DestroyImmediate(a);
            }
            obj.name = "LLA_Shrine_" + ev.Id.ToString();
            Vector3 at = ev.Pos;
            float gh;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out gh, 1000))
            {
                at.y = gh;
            }
            obj.transform.position = at;
            // Yaw from the id, so a rebuilt shrine faces the same way: id 10 gives 110 degrees.
            obj.transform.rotation = Quaternion.Euler(0f, (ev.Id * 47) % 360, 0f);
            obj.transform.localScale = new Vector3(0.9f, 0.75f, 0.6f);
            // Unparenting, keeping world position, activates the copy; ShrineStone is added
            // afterwards as its only script.
            obj.transform.SetParent(null, true);
            ShrineStone stone = obj.AddComponent<ShrineStone>();
            stone.Setup(ev.Id, buff);
            return stone;
        }

        /// <summary>
        /// The stone handing out its gift: a timed buff for a few minutes,
        /// shown as a status effect.
        /// </summary>
        internal static void Grant(Player p, ShrineBuff buff)
        {
            EventType t = Type;
            // 5 minutes when there is no Shrine type or its Minutes isn't positive.
            float minutes = t != null && t.Minutes > 0f ? t.Minutes : 5f;
            Buffs.Add(buff.Stat, buff.Value, minutes * 60f, 1);
            // The status effect only shows the buff; its lifetime matches the buff's, in seconds.
            StatusEffect se = ScriptableObject.CreateInstance<StatusEffect>();
            se.name = "LLA_" + buff.Name.Replace(" ", "");
            se.m_name = buff.Name;
            se.m_tooltip = buff.Text;
            se.m_ttl = minutes * 60f;
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(buff.Icon) : null;
            ItemDrop iconSource = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // Icon from the first icon of the item named by buff.Icon; with no such item the
            // effect has none.
            if (iconSource != null && iconSource.m_itemData.m_shared.m_icons.Length > 0)
            {
                se.m_icon = iconSource.m_itemData.m_shared.m_icons[0];
            }
            p.GetSEMan().AddStatusEffect(se, true, 0, 0f, 0);
            p.Message(MessageHud.MessageType.Center, string.Format("{0}: {1} for {2:0} minutes.", buff.Name, buff.Text, minutes));
        }
    }
}
