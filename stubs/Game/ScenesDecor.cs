// Stand-in for scene content of the game's levels that the winter decor looks for (level ground where hot springs and
// snowmen can stand, the ancient case), built in code from the plugin's paths: not the game.
using UnityEngine;
using Photon.Pun;

public static partial class GameHost
{
    // A level shelf 60 by 60 beside the segment's middle luggage, flush with the slope at its uphill
    // edge and reaching 60 downhill.
    static void Terrace(Transform parent, string material, Vector3 floor) =>
        Ground(parent, "Terrace", material, floor + new Vector3(-20, 0, -30), Quaternion.identity, 60, 60);

    // The ancient case: its shell and lid with chains, hearts and old fittings of its own.
    static void AncientCase(Transform parent, Vector3 at)
    {
        var go = At(parent, "LuggageAncient", typeof(PhotonView));
        go.transform.position = at;
        foreach (var part in new[] { "luggage", "luggage/Lid", "luggage/brackets.003", "luggage/Armature/Chain.001", "luggage/Armature (1)/Chain.001",
            "luggage/Heart", "luggage/Heart (1)", "luggage/Handle.003", "luggage/Lid/Clasps (1)", "luggage/Lid/Clasps.001 (1)" })
            Model(go.transform, part, "M_LuggageAncient", part == "luggage" ? 1 : .5f);
        go.AddComponent<Luggage>();
    }
}
