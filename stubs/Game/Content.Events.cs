// Plain stand-in for the game's content that world events name, written from this project's calls
// and its events.yml: the reward chests, the ward stone of the Defend event, and the stones and
// torches a shrine is built from. The creatures and bosses of the events and hunts are Content's.
using UnityEngine;

public static partial class Content
{
    static partial void AddEvents()
    {
        // Reward chests: the meadows chest keeps its stock spawner, which the event strips.
        foreach (var name in new[] { "TreasureChest_meadows", "TreasureChest_forestcrypt", "piece_chest_wood" })
        {
            var chest = Prefab(name, typeof(ZNetView), typeof(Container));
            chest.GetComponent<Container>().m_name = name == "piece_chest_wood" ? "$piece_chestwood" : "$piece_chesttreasure";
            if (name == "TreasureChest_meadows") chest.AddComponent<RandomSpawn>();
            if (name == "piece_chest_wood") chest.AddComponent<Piece>().m_name = "$piece_chestwood";
            Prefabs.Add(chest);
        }

        // The ward stone that a Defend event copies: a piece with health, a ward area, a raid target.
        var ward = Prefab("guard_stone", typeof(ZNetView), typeof(Piece), typeof(WearNTear), typeof(PrivateArea), typeof(StaticTarget));
        ward.GetComponent<Piece>().m_name = "$piece_guardstone";
        ward.GetComponent<WearNTear>().m_health = 1000f;
        Prefabs.Add(ward);

        // What a shrine stone is built from: a stone pillar with a glowing material, or a torch.
        foreach (var name in new[] { "stone_pillar", "piece_groundtorch_mist", "piece_groundtorch" })
        {
            var piece = Prefab(name, typeof(ZNetView), typeof(Piece), typeof(WearNTear), typeof(MeshRenderer));
            piece.GetComponent<Piece>().m_name = "$piece_" + name.Replace("piece_", "").Replace("_", "");
            piece.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name };
            if (name != "stone_pillar") piece.AddComponent<AudioSource>();
            Prefabs.Add(piece);
        }
    }
}
