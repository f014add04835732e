/*
 * Holds the snowman chain of one run and scene as per-route bit masks, plus positions and recorded
 * rewards, and converts it to a short Base64 string and back. Place and Break update the masks and
 * bump Revision. Encode writes only the positions of placed routes and the rewards still pending,
 * and Read checks every field before it returns a state. SnowmanCheckpoint, a Harmony postfix on
 * the game's quicksave, writes that string alongside the save, and its Load reads it back and
 * gives null on any problem.
 */
using System;
using System.IO;
using HarmonyLib;
using Peak;
using UnityEngine;

namespace PeakWinterEvent;

/// <summary>
/// Authoritative, savable snowman chain. Rewards are recorded once, when a
/// snowman breaks, so peers cannot disagree.
/// </summary>
internal sealed class SnowmanState
{
    internal const int Routes = 9;
    internal const int MaxLength = 512;
    internal readonly Guid Run;
    internal readonly string Scene;
    /// <summary>
    /// Indexed by route; a slot holds data only when the matching bit in Placed, or in Pending for
    /// rewards, is set.
    /// </summary>
    internal readonly Vector3[] Positions = new Vector3[Routes];
    internal readonly ushort[] Rewards = new ushort[Routes];
    /// <summary>
    /// Bit n of each mask stands for route n: every pending route is broken, every broken route is
    /// placed, and every placed route is generated.
    /// </summary>
    internal int Generated, Placed, Broken, Pending;
    internal int Revision = 1;

    internal SnowmanState(Guid run, string scene)
    {
        Run = run;
        Scene = scene;
    }

    internal void Place(int route, bool found, Vector3 point)
    {
        // A route counts as generated even when no site was found; only a found site sets Placed
        // and stores a position.
        Generated |= 1 << route;
        if (found)
        {
            Placed |= 1 << route;
            Positions[route] = point;
        }
        Revision++;
    }

    internal bool Break(int route, ushort? reward)
    {
        int bit = 1 << route;
        // Breaking an unplaced or already broken route is refused, so a reward is recorded at most
        // once.
        if ((Placed & bit) == 0 || (Broken & bit) != 0) return false;
        Broken |= bit;
        // A null reward still marks the route broken but leaves it out of Pending.
        if (reward is { } item)
        {
            Pending |= bit;
            Rewards[route] = item;
        }
        Revision++;
        return true;
    }

    internal string Encode()
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        // Layout: version byte 1, 16 run bytes, scene string, revision, four 16-bit masks, then
        // for each placed route three floats and, if pending, the reward id.
        writer.Write((byte)1);
        writer.Write(Run.ToByteArray());
        writer.Write(Scene);
        writer.Write(Revision);
        writer.Write((ushort)Generated);
        writer.Write((ushort)Placed);
        writer.Write((ushort)Broken);
        writer.Write((ushort)Pending);
        for (int route = 0; route < Routes; route++)
        {
            if ((Placed & (1 << route)) == 0) continue;
            writer.Write(Positions[route].x);
            writer.Write(Positions[route].y);
            writer.Write(Positions[route].z);
            if ((Pending & (1 << route)) != 0) writer.Write(Rewards[route]);
        }
        return Convert.ToBase64String(stream.ToArray());
    }

    /// <summary>Rejects a payload from another run or scene, or one whose route masks disagree.</summary>
    internal static SnowmanState? Read(string payload, Guid run, string scene)
    {
        // The length cap is checked before decoding, which bounds the work spent on any payload.
        if (string.IsNullOrEmpty(payload) || payload.Length > MaxLength) return null;
        try
        {
            using var stream = new MemoryStream(Convert.FromBase64String(payload));
            using var reader = new BinaryReader(stream);
            if (reader.ReadByte() != 1 || new Guid(reader.ReadBytes(16)) != run ||
                reader.ReadString() != scene) return null;
            var state = new SnowmanState(run, scene)
            {
                Revision = reader.ReadInt32(), Generated = reader.ReadUInt16(),
                Placed = reader.ReadUInt16(), Broken = reader.ReadUInt16(),
                Pending = reader.ReadUInt16()
            };
            // Generated below 512, which is 1 << 9, leaves only the nine route bits; the remaining
            // checks enforce the mask nesting.
            if (state.Revision <= 0 || state.Generated >= MaxLength ||
                (state.Placed & ~state.Generated) != 0 || (state.Broken & ~state.Placed) != 0 ||
                (state.Pending & ~state.Broken) != 0)
                return null;
            for (int route = 0; route < Routes; route++)
            {
                if ((state.Placed & (1 << route)) == 0) continue;
                state.Positions[route] = new Vector3(reader.ReadSingle(), reader.ReadSingle(),
                    reader.ReadSingle());
                // Written as a negated comparison so NaN positions fail too, along with any
                // position more than 100000 units from the origin.
                if (!(state.Positions[route].sqrMagnitude < 1e10f)) return null;
                if ((state.Pending & (1 << route)) != 0) state.Rewards[route] = reader.ReadUInt16();
            }
            // Leftover bytes after the last route make the payload invalid.
            return stream.Position == stream.Length ? state : null;
        }
        catch (Exception exception) when (exception is IOException or ArgumentException or FormatException)
        {
            return null;
        }
    }
}

[HarmonyPatch(typeof(Quicksave), nameof(Quicksave.SaveNow))]
internal static class SnowmanCheckpoint
{
    private static string FileName => Path.Combine(
        Application.persistentDataPath, "winter-snowmen-v1.dat");

    private static void Postfix()
    {
        var state = WinterSnowmen.State;
        // Nothing is saved while the chain is scoped or waiting, or when the state belongs to
        // another run.
        if (WinterSnowmen.Chain.Scoped || WinterSnowmen.Chain.Waiting || state == null ||
            !RunManager.Instance || RunManager.Instance.RunId != state.Run)
            return;
        try
        {
            WinterPileCheckpoint.WritePayload(FileName, Quicksave.SaveFile.FullName, state.Encode());
        }
        catch (Exception exception)
        {
            WinterPlugin.Log.LogWarning("Could not save winter snowmen: " + exception.Message);
        }
    }

    internal static SnowmanState? Load(Guid run, string scene)
    {
        try
        {
            // Without a quicksave there is nothing to restore; any exception while reading is
            // logged and treated as no state.
            return Quicksave.Exists
                ? SnowmanState.Read(WinterPileCheckpoint.ReadPayload(FileName,
                    Quicksave.SaveFile.FullName, SnowmanState.MaxLength), run, scene)
                : null;
        }
        catch (Exception exception)
        {
            WinterPlugin.Log.LogWarning("Could not read winter snowmen: " + exception.Message);
            return null;
        }
    }
}
