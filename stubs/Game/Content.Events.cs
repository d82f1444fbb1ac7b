// Plain stand-in for the game's content that world events name, written from this project's calls
// and its events.yml: the creatures and bosses of the events and hunts, the reward chests, the ward
// stone of the Defend event, the stones and torches a shrine is built from, and the shrine's effect.
using UnityEngine;

public static partial class Content
{
    /// <summary>Creatures: name, base health, faction; bosses also set their defeat key.</summary>
    static readonly (string Name, float Health, Character.Faction Faction, string BossKey)[] EventCreatures =
    {
        ("Greyling", 40, Character.Faction.ForestMonsters, null), ("Boar", 10, Character.Faction.AnimalsVeg, null),
        ("Neck", 5, Character.Faction.AnimalsVeg, null), ("Greydwarf", 40, Character.Faction.ForestMonsters, null),
        ("Greydwarf_Shaman", 60, Character.Faction.ForestMonsters, null), ("Skeleton", 40, Character.Faction.Undead, null),
        ("Troll", 600, Character.Faction.ForestMonsters, null), ("Draugr", 100, Character.Faction.Undead, null),
        ("Blob", 50, Character.Faction.Undead, null), ("Leech", 60, Character.Faction.Undead, null),
        ("Abomination", 800, Character.Faction.Undead, null), ("Wolf", 80, Character.Faction.MountainMonsters, null),
        ("Drake", 100, Character.Faction.MountainMonsters, null), ("Fenring", 150, Character.Faction.MountainMonsters, null),
        ("StoneGolem", 1000, Character.Faction.MountainMonsters, null), ("Goblin", 175, Character.Faction.PlainsMonsters, null),
        ("Deathsquito", 10, Character.Faction.PlainsMonsters, null), ("GoblinBrute", 800, Character.Faction.PlainsMonsters, null),
        ("Seeker", 300, Character.Faction.MistlandsMonsters, null), ("Tick", 30, Character.Faction.MistlandsMonsters, null),
        ("Gjall", 1500, Character.Faction.MistlandsMonsters, null), ("Charred_Melee", 600, Character.Faction.Demon, null),
        ("Charred_Archer", 400, Character.Faction.Demon, null), ("Morgen", 2500, Character.Faction.Demon, null),
        ("Eikthyr", 500, Character.Faction.Boss, "defeated_eikthyr"), ("gd_king", 2500, Character.Faction.Boss, "defeated_gdking"),
        ("Bonemass", 5000, Character.Faction.Boss, "defeated_bonemass"), ("Dragon", 7500, Character.Faction.Boss, "defeated_dragon"),
        ("GoblinKing", 10000, Character.Faction.Boss, "defeated_goblinking"), ("SeekerQueen", 12500, Character.Faction.Boss, "defeated_queen"),
        ("Fader", 20000, Character.Faction.Boss, "defeated_fader"),
    };

    static partial void AddEvents()
    {
        foreach (var c in EventCreatures)
        {
            if (Find(c.Name) != null) continue;
            var go = Prefab(c.Name, typeof(ZNetView), typeof(Rigidbody), typeof(Humanoid), typeof(MonsterAI));
            var character = go.GetComponent<Humanoid>();
            character.m_name = "$enemy_" + c.Name.ToLowerInvariant();
            character.m_health = c.Health;
            character.m_faction = c.Faction;
            character.m_boss = c.BossKey != null;
            character.m_defeatSetGlobalKey = c.BossKey ?? "";
            Prefabs.Add(go);
        }

        // Reward chests: the meadows chest keeps its stock spawner, which the event strips.
        foreach (var name in new[] { "TreasureChest_meadows", "TreasureChest_forestcrypt", "piece_chest_wood" })
        {
            if (Find(name) != null) continue;
            var chest = Prefab(name, typeof(ZNetView), typeof(Container));
            chest.GetComponent<Container>().m_name = name == "piece_chest_wood" ? "$piece_chestwood" : "$piece_chesttreasure";
            if (name == "TreasureChest_meadows") chest.AddComponent<RandomSpawn>();
            if (name == "piece_chest_wood") chest.AddComponent<Piece>().m_name = "$piece_chestwood";
            Prefabs.Add(chest);
        }

        // The ward stone that a Defend event copies: a piece with health, a ward area, a raid target.
        if (Find("guard_stone") == null)
        {
            var ward = Prefab("guard_stone", typeof(ZNetView), typeof(Piece), typeof(WearNTear), typeof(PrivateArea), typeof(StaticTarget));
            ward.GetComponent<Piece>().m_name = "$piece_guardstone";
            ward.GetComponent<WearNTear>().m_health = 1000f;
            Prefabs.Add(ward);
        }

        // What a shrine stone is built from: a stone pillar with a glowing material, or a torch.
        foreach (var name in new[] { "stone_pillar", "piece_groundtorch_mist", "piece_groundtorch" })
        {
            if (Find(name) != null) continue;
            var piece = Prefab(name, typeof(ZNetView), typeof(Piece), typeof(WearNTear), typeof(MeshRenderer));
            piece.GetComponent<Piece>().m_name = "$piece_" + name.Replace("piece_", "").Replace("_", "");
            piece.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name };
            if (name != "stone_pillar") piece.AddComponent<AudioSource>();
            Prefabs.Add(piece);
        }

        // The shrine's recurring effect.
        if (Find("fx_Potion_fireresist") == null)
            Prefabs.Add(Prefab("fx_Potion_fireresist", typeof(ZNetView), typeof(ParticleSystem)));
    }
}
