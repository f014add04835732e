/*
 * Ties a placement's room property keys, seed and coordinate space to the Final Ascent stage it
 * was made in. Refresh must run to pick up a stage change, and Current reports whether the cached
 * state still matches. When Scoped, reads and publishes go through StagePlacementSave; otherwise
 * they use plain room properties.
 */
using System;
using System.Globalization;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;

namespace PeakWinterEvent;

// A placement belongs to the run, the room and exactly one route.
internal sealed class PlacementStage
{
    private readonly string primary, secondary;
    private FinalAscentCompat.StageInfo stage;
    private bool expedition, inNadir;

    internal string Key { get; private set; }
    internal string Extra { get; private set; }
    /// <summary>
    /// Waiting means an expedition is active but there is neither a stage nor the nadir to place
    /// against yet.
    /// </summary>
    internal bool Waiting => expedition && stage == null && !inNadir;
    internal bool Scoped => expedition && !Waiting;
    internal Transform Terrain => stage?.Terrain ? stage.Terrain.transform : null;

    internal PlacementStage(string primary, string secondary = null)
    {
        Key = this.primary = primary;
        Extra = this.secondary = secondary;
    }

    internal bool Refresh()
    {
        var now = FinalAscentCompat.Stage;
        bool active = FinalAscentCompat.Active;
        bool nadir = active && MapHandler.ExistsAndInitialized && Singleton<MapHandler>.Instance.inNadir;
        // When nothing changed, Refresh returns false and leaves the keys as they are.
        if (ReferenceEquals(stage, now) && expedition == active && inNadir == nadir) return false;
        stage = now;
        expedition = active;
        inNadir = nadir;
        // Example: primary "p" with stage Ordinal 2 and Kind "Mesa" becomes "p.tfa.2.Mesa", and in
        // the nadir it becomes "p.tfa.nadir". Unscoped, it stays "p". The ".tfa." matches
        // StagePlacementSave.Marker.
        string scope = Scoped ? ".tfa." +
            (inNadir ? "nadir" : stage.Ordinal.ToString(CultureInfo.InvariantCulture) + "." + stage.Kind) : "";
        Key = primary + scope;
        if (secondary != null) Extra = secondary + scope;
        return true;
    }

    internal bool Current => ReferenceEquals(stage, FinalAscentCompat.Stage) &&
        expedition == FinalAscentCompat.Active &&
        (!expedition || inNadir == (MapHandler.ExistsAndInitialized && Singleton<MapHandler>.Instance.inNadir));

    // Each route gets its own seed derived from the run; XOR keeps it reproducible.
    internal Guid Seed(Guid run)
    {
        // Without a stage, the run seed is returned unchanged.
        if (stage == null) return run;
        byte[] bytes = run.ToByteArray();
        // The tag mixes the ordinal and each character of Kind. Only the first four GUID bytes
        // change, so the same run and stage always give the same seed.
        int tag = unchecked((stage.Ordinal + 1) * 16777619);
        foreach (char c in stage.Kind) tag = unchecked((tag ^ c) * 16777619);
        for (int i = 0; i < 4; i++) bytes[i] ^= (byte)(tag >> 8 * i);
        return new(bytes);
    }

    /// <summary>
    /// Points are stored relative to the stage terrain when there is one. WorldPoint reverses the
    /// conversion.
    /// </summary>
    internal Vector3 StorePoint(Vector3 world) => Terrain
        ? Terrain.InverseTransformPoint(world) : world;
    internal Vector3 WorldPoint(Vector3 point) => Terrain
        ? Terrain.TransformPoint(point) : point;

    internal string Read(Room room, string key) => Scoped
        ? StagePlacementSave.Read(room, key) : room.CustomProperties[key] as string;

    internal bool Publish(Room room, ExitGames.Client.Photon.Hashtable values)
    {
        // The stage save records values only after the room store succeeded.
        if (!WinterRoom.Store(room, values)) return false;
        if (Scoped) StagePlacementSave.Record(room, values);
        return true;
    }
}
