/*
 * Keeps stage-scoped placement room properties across quicksaves for the current room and run.
 * Record notes what this client published. Read returns the room value, then a pending own value,
 * then a saved one. On the master, Read also loads the file once per room and run and republishes
 * saved entries missing from the room. The SaveNow postfix merges room and pending values into
 * saved and writes them, with the run ID, through WinterPileCheckpoint beside the quicksave. Bind
 * clears all of this when the room or run changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ExitGames.Client.Photon;
using HarmonyLib;
using Peak;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;

namespace PeakWinterEvent;

// Final Ascent stage-scoped placements are kept in their own file beside the quicksave.
[HarmonyPatch(typeof(Quicksave), "SaveNow")]
internal static class StagePlacementSave
{
    internal const string Marker = ".tfa.";
    /// <summary>
    /// Limit is the size cap handed to ReadPayload.
    /// </summary>
    private const int Limit = 4 * 1024 * 1024;
    /// <summary>
    /// saved holds the entries loaded or last written. sent holds values this client published that
    /// have not yet been written.
    /// </summary>
    private static readonly Dictionary<string, string> saved = new(),
        sent = new();
    private static Room owner;
    private static int authority;
    private static Guid run;
    private static bool loaded, restoreRoom;
    private static float retryAt;
    private static string FileName => Path.Combine(Application.persistentDataPath,
        "winter-chain-placements.dat");

    private static void Bind(Room room)
    {
        var run_id = RunManager.Instance.RunId;
        if (ReferenceEquals(owner, room) && run == run_id)
        {
            // When the master changes, sent is emptied, so values published under the earlier
            // master are neither returned nor written.
            if (authority != room.MasterClientId)
                sent.Clear();
            authority = room.MasterClientId;
            return;
        }
        owner = room;
        authority = room.MasterClientId;
        run = run_id;
        loaded = false;
        restoreRoom = false;
        retryAt = 0f;
        saved.Clear();
        sent.Clear();
    }

    // Only scoped onsen, snowmen and pile keys are ours.
    private static bool OurKey(string key)
    {
        if (key == null || key.Length >= 100) return false;
        bool ours = key.StartsWith("hiccup.winter.onsen.", StringComparison.Ordinal) ||
            key.StartsWith("hiccup.winter.snowmen.", StringComparison.Ordinal) ||
            key.StartsWith("hiccup.winter.piles.", StringComparison.Ordinal);
        // A key needs both a known prefix and the marker. For example, "hiccup.winter.piles.x" is
        // rejected.
        return ours && key.Contains(Marker);
    }

    // Called on every scoped placement publish, so the entries reach the next save.
    internal static void Record(Room room, ExitGames.Client.Photon.Hashtable values)
    {
        Bind(room);
        foreach (System.Collections.DictionaryEntry entry in values)
            if (entry.Key is string key && entry.Value is string value) sent[key] = value;
    }

    // The public room value wins, then this client's own publications, then the saved checkpoint.
    internal static string Read(Room room, string key)
    {
        string public_value = room.CustomProperties[key] as string;
        Bind(room);
        // Non-master clients see only the room value; they never load or restore the file.
        if (!PhotonNetwork.IsMasterClient) return public_value;
        // Once the room shows the value this client sent, the pending copy is dropped.
        if (public_value != null && sent.TryGetValue(key, out string own) && public_value == own)
            sent.Remove(key);
        if (!loaded)
        {
            loaded = true;
            try
            {
                string text = Quicksave.Exists ? WinterPileCheckpoint.ReadPayload(FileName,
                    Quicksave.SaveFile.FullName, Limit) : null;
                if (text != null)
                {
                    using var raw = new MemoryStream(Convert.FromBase64String(text));
                    using var reader = new BinaryReader(raw);
                    // The layout is a version byte of 1, the 16-byte run GUID, then key/value
                    // string pairs. A different version or run restores nothing.
                    if (reader.ReadByte() == 1 && new Guid(reader.ReadBytes(16)) == run)
                    {
                        while (raw.Position < raw.Length)
                        {
                            string saved_key = reader.ReadString();
                            string saved_value = reader.ReadString();
                            // A single bad record throws, and the handler below then discards
                            // every record.
                            if (!OurKey(saved_key) || saved_value.Length > 16 * 1024)
                                throw new IOException("Invalid stage record");
                            saved[saved_key] = saved_value;
                        }
                        restoreRoom = saved.Count > 0;
                    }
                }
            }
            catch (Exception failure) when (failure is IOException or UnauthorizedAccessException
                or FormatException or ArgumentException)
            {
                // The stage records are all-or-nothing.
                saved.Clear();
                WinterPlugin.Log.LogWarning("Could not restore expedition placements: " + failure.Message);
            }
        }
        // Restoring is retried no more than once per second of unscaled time.
        if (restoreRoom && Time.unscaledTime >= retryAt)
            RestoreRoom(room);
        return public_value ?? (sent.TryGetValue(key, out string mine) ? mine
            : saved.TryGetValue(key, out string remembered) ? remembered : null);
    }

    private static void RestoreRoom(Room room)
    {
        var batch = new ExitGames.Client.Photon.Hashtable();
        bool Send()
        {
            if (!WinterRoom.Store(room, batch)) return false;
            foreach (System.Collections.DictionaryEntry entry in batch)
                sent[(string)entry.Key] = (string)entry.Value;
            return true;
        }
        int size = 0;
        // retryAt is set before sending, so a failed store waits a second before the next attempt.
        retryAt = Time.unscaledTime + 1f;
        foreach (var entry in saved)
        {
            // Keys already in the room, or already sent, are skipped, so a retry only sends what
            // is still missing.
            if (room.CustomProperties.ContainsKey(entry.Key) || sent.ContainsKey(entry.Key)) continue;
            batch[entry.Key] = entry.Value;
            size += entry.Key.Length + entry.Value.Length;
            // Batches are flushed once they reach 24000 key-plus-value characters, so a batch can
            // exceed that. Example: three 10000-character entries reach 20000, then 30000, and are
            // sent together.
            if (size >= 24000)
            {
                // On a failed store, restoreRoom stays true, so a later Read tries again.
                if (!Send()) return;
                batch = new();
                size = 0;
            }
        }
        restoreRoom = batch.Count != 0 && !Send();
    }

    // Only the master client writes the scoped placements next to the quicksave.
    private static void Postfix()
    {
        if (PhotonNetwork.CurrentRoom == null || !PhotonNetwork.IsMasterClient ||
            !FinalAscentCompat.Active || !RunManager.Instance ||
            !Quicksave.Exists) return;
        Bind(PhotonNetwork.CurrentRoom);
        try
        {
            foreach (System.Collections.DictionaryEntry entry in PhotonNetwork.CurrentRoom.CustomProperties)
                if (entry.Key is string key && OurKey(key) && entry.Value is string value)
                    saved[key] = value;
            // Pending publications override room values. Clearing sent afterwards lets saved
            // answer for them.
            foreach (var entry in sent) saved[entry.Key] = entry.Value;
            sent.Clear();
            using var raw = new MemoryStream();
            using var writer = new BinaryWriter(raw);
            writer.Write((byte)1);
            writer.Write(run.ToByteArray());
            // saved keeps earlier entries even when the room no longer has them, so they stay in
            // later files.
            foreach (var entry in saved)
            {
                writer.Write(entry.Key);
                writer.Write(entry.Value);
            }
            WinterPileCheckpoint.WritePayload(FileName, Quicksave.SaveFile.FullName,
                Convert.ToBase64String(raw.ToArray()));
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            WinterPlugin.Log.LogWarning("Could not save expedition placements: " + failure.Message);
        }
    }
}
