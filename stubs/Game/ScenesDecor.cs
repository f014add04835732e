// Stand-in for the level ground of the game's biomes where hot springs and snowmen can stand, built in code: not the game.
using UnityEngine;

public static partial class GameHost
{
    // A level shelf 60 by 60 beside the segment's middle luggage, flush with the slope at its uphill
    // edge and reaching 60 downhill.
    static void Terrace(Transform parent, string material, Vector3 floor) =>
        Ground(parent, "Terrace", material, floor + new Vector3(-20, 0, -30), Quaternion.identity, 60, 60);
}
