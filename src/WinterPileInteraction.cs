/*
 * Holds the pieces that make one snow pile usable and persistent. A pickup component on each pile
 * forwards interaction to WinterPiles.Request. A serializable state records every pile's route,
 * position, normal and taken flag, with two base64 binary forms: a full layout that Read validates
 * entry by entry, and a compact taken-bit message that ApplyTaken merges only when its revision is
 * newer. A Harmony postfix on Quicksave.SaveNow writes the full layout beside the quicksave, keyed
 * by a SHA-256 hash of that save file. Load returns the layout only while the save still matches
 * that hash.
 */
using System;

using System.Collections.Generic;

using System.IO;

using System.Linq;


using System.Runtime.InteropServices;

using System.Security.Cryptography;

using BepInEx;

using BepInEx.Bootstrap;

using ExitGames.Client.Photon;

using HarmonyLib;

using Peak;

using Peak.Afflictions;

using Photon.Pun;

using Photon.Realtime;

using PEAKLib.Core;

using PEAKLib.Core.Extensions;

using PEAKLib.UI;

using UnityEngine;

using UnityEngine.UI;

using Zorro.ControllerSupport;

using Zorro.Core;

namespace PeakWinterEvent;

// ---------------------- pickup spot --------------------

internal sealed class WinterPileInteraction : MonoBehaviour, IInteractible

{

    /// <summary>
    /// Position of this pile in WinterPileState.piles; pickup requests and the view dictionary use
    /// it as the pile id.
    /// </summary>
    int index;

    /// <summary>
    /// Item whose name, slot check and highlight apply to this pile; CreateView passes the snowball
    /// item here.
    /// </summary>
    Item item;

    Renderer mesh;

    /// <summary>
    /// One reused property block, so highlighting does not allocate on each hover.
    /// </summary>
    MaterialPropertyBlock properties;



    /// <summary>
    /// Must run before hover or interaction, since Highlight and IsInteractible read these fields;
    /// CreateView calls it right after AddComponent.
    /// </summary>
    internal void Initialize(int id, Item prefab, Renderer renderer)

    {

        index = id; item = prefab; mesh = renderer;

        properties = new();

    }



    /// <summary>
    /// Unity object checks fail for destroyed objects too, so a lost item or character blocks
    /// interaction, as does a full inventory for that item id.
    /// </summary>
    public bool IsInteractible(Character interactor) => item && interactor && interactor.player.HasEmptySlot(item.itemID);

    /// <summary>
    /// Does not take the pile itself; Request either collects on the master or sends a pickup event
    /// to it.
    /// </summary>
    public void Interact(Character interactor) => WinterPiles.Request(index, interactor);

    public string GetName() => item.GetName();

    public string GetInteractionText() => LocalizedText.GetText("PICKUP");

    public Vector3 Center() => transform.position;

    public Transform GetTransform() => transform;

    public void HoverEnter() => Highlight(1);

    public void HoverExit() => Highlight(0);

    /// <summary>
    /// The block is read back first so other per-renderer values survive; only the interactable
    /// float is set, to 1 on hover and 0 on exit.
    /// </summary>
    void Highlight(float value)

    {

        mesh.GetPropertyBlock(properties);

        properties.SetFloat(Item.PROPERTY_INTERACTABLE, value);

        mesh.SetPropertyBlock(properties);

    }

}

[Serializable] internal sealed class WinterPileState
{
    /// <summary>
    /// Caps the base64 text Read accepts; the checkpoint allows this plus 64 characters for its
    /// hash line.
    /// </summary>
    internal const int MaxEncodedLength = 16 * 1024;
    /// <summary>
    /// Leading version byte of the full layout; Read rejects any other value, and the taken-bit
    /// form carries none.
    /// </summary>
    const byte Format = 3;
    [Serializable] public sealed class Entry { public int segment; public Vector3 position, normal; public bool taken; }
    /// <summary>
    /// run must be a Guid in "N" form, since Encode parses it with ParseExact and would throw
    /// otherwise.
    /// </summary>
    public string run, scene;
    /// <summary>
    /// segments is a bitmask of routes whose placement has finished; it travels as one byte, so
    /// only routes 0 to 7 fit.
    /// </summary>
    public int revision, segments;
    public List<Entry> piles = new();

    // The pile is marked taken before the award runs; a failed award restores it.
    internal bool TryTake(int index, Func<bool> award)
    {
        // The unsigned cast turns a negative index into a huge value, so one comparison rejects
        // both ends.
        if ((uint) index >= piles.Count || piles[index].taken) return false;
        // Entry is a class, so setting taken here changes the stored pile.
        var entry = piles[index]; entry.taken = true;
        bool granted = false;
        // If award returns false or throws, granted stays false and the finally block clears the
        // flag again; an exception still propagates.
        try { return granted = award(); }
        finally { if (!granted) entry.taken = false; }
    }

    // Full layout: run, scene, revision and segment header, then every pile's segment, flag, position and normal.
    internal string Encode()
    {
        using var output = new MemoryStream();
        using var writer = new BinaryWriter(output);
        writer.Write(Format); writer.Write(Guid.ParseExact(run, "N").ToByteArray()); writer.Write(scene);
        // Each pile then takes 26 bytes: one segment byte, one flag byte and six 4-byte floats.
        // Ten piles give a 260-byte body.
        writer.Write(revision); writer.Write((byte) segments); writer.Write((ushort) piles.Count);
        foreach (var entry in piles)
        {
            writer.Write((byte) entry.segment); writer.Write(entry.taken);
            writer.Write(entry.position.x); writer.Write(entry.position.y); writer.Write(entry.position.z);
            writer.Write(entry.normal.x); writer.Write(entry.normal.y); writer.Write(entry.normal.z);
        }
        return Convert.ToBase64String(output.ToArray());
    }

    /// <summary>
    /// Returns null on any mismatch instead of throwing, so a bad room value or checkpoint is
    /// simply ignored.
    /// </summary>
    internal static WinterPileState Read(string encoded, string run, string scene)
    {
        if (string.IsNullOrEmpty(encoded) || encoded.Length > MaxEncodedLength) return null;
        try
        {
            using var input = new MemoryStream(Convert.FromBase64String(encoded));
            using var reader = new BinaryReader(input);
            if (reader.ReadByte() != Format || new Guid(reader.ReadBytes(16)).ToString("N") != run
                || reader.ReadString() != scene) return null;
            var state = new WinterPileState { run = run, scene = scene, revision = reader.ReadInt32(),
                segments = reader.ReadByte() };
            int count = reader.ReadUInt16();
            // Revision must be positive and the bytes left must equal count × 26 exactly; for 3
            // piles, 78 bytes must remain.
            if (state.revision <= 0 || input.Length - input.Position != count * 26) return null;
            // A finite causal quota: 120+120+120+12+6+28+10+8 piles at their precise frozen basis.
            var placed = new int[8];
            for (int i = 0; i < count; i++)
            {
                var entry = new Entry { segment = reader.ReadByte(), taken = reader.ReadBoolean(),
                    position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()),
                    normal = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()) };
                // An entry needs a route below 8 whose bit is set, must stay within Capacity for
                // that route, a position under 1e5 in length, a normal of at most about unit
                // length, and the same minimum upward slope placement uses.
                if (entry.segment >= placed.Length || (state.segments & 1 << entry.segment) == 0
                    || ++placed[entry.segment] > WinterPilePlacement.Capacity(entry.segment)
                    || entry.position.sqrMagnitude >= 1e10f || entry.normal.sqrMagnitude >= 1.01f
                    || entry.normal.y < WinterPilePlacement.MinUp) return null;
                state.piles.Add(entry);
            }
            return input.Position == input.Length ? state : null;
        }
        catch (Exception exception) when (exception is IOException or FormatException or ArgumentException) { return null; }
    }

    // Only the taken bits travel, behind the run, scene, revision and layout header.
    internal string EncodeTaken()
    {
        using var output = new MemoryStream();
        using var writer = new BinaryWriter(output);
        writer.Write(Guid.ParseExact(run, "N").ToByteArray()); writer.Write(scene);
        writer.Write(revision); writer.Write((byte) segments); writer.Write((ushort) piles.Count);
        // One bit per pile, rounded up: 9 piles need 2 bytes. Pile 10 goes to bits[1], bit 2.
        var bits = new byte[(piles.Count + 7) / 8];
        for (int i = 0; i < piles.Count; i++) if (piles[i].taken) bits[i >> 3] |= (byte) (1 << (i & 7));
        writer.Write(bits); return Convert.ToBase64String(output.ToArray());
    }

    // Accepted only for the same run and scene, a matching layout and a strictly later revision.
    internal void ApplyTaken(string encoded)
    {
        // A taken-bit message for the 16-bit pile count fits well below this length, so longer
        // input is dropped.
        if (string.IsNullOrEmpty(encoded) || encoded.Length > 512) return;
        try
        {
            using var input = new MemoryStream(Convert.FromBase64String(encoded));
            using var reader = new BinaryReader(input);
            var current = new Guid(reader.ReadBytes(16)); string currentScene = reader.ReadString();
            if (current.ToString("N") != run || currentScene != scene) return;
            int revision = reader.ReadInt32();
            // Layout byte, pile count and remaining byte length must all match this state, so bits
            // are never applied to another layout.
            if (revision <= this.revision || reader.ReadByte() != segments
                || reader.ReadUInt16() != piles.Count || input.Length - input.Position != (piles.Count + 7) / 8) return;
            var bits = reader.ReadBytes((piles.Count + 7) / 8);
            // Bits only ever set taken, never clear it, so a pile collected locally stays
            // collected.
            for (int i = 0; i < piles.Count; i++) if ((bits[i >> 3] & 1 << (i & 7)) != 0) piles[i].taken = true;
            // Adopting the revision makes a repeated or older message fail the strictly-later
            // test.
            this.revision = revision;
        }
        catch (Exception exception) when (exception is IOException or FormatException or ArgumentException) { }
    }
}

// After each quicksave the pile layout is stored beside it, tied to the save file's hash.
[HarmonyPatch(typeof(Quicksave), nameof(Quicksave.SaveNow))]
internal static class WinterPileCheckpoint
{
    /// <summary>
    /// Single checkpoint file in the game's persistent data folder.
    /// </summary>
    static string PathName => Path.Combine(Application.persistentDataPath, "winter-piles-v1.dat");
    /// <summary>
    /// Hashes the save file's bytes, so any later change to the save makes the stored layout stale.
    /// </summary>
    static string Fingerprint(string path)
    {
        using var stream = File.OpenRead(path);
        using var sha = SHA256.Create(); return Convert.ToBase64String(sha.ComputeHash(stream));
    }

    /// <summary>
    /// Runs after the game's save completes; skipped for scoped or waiting chains and for state
    /// from a different run.
    /// </summary>
    static void Postfix()
    {
        var state = WinterPiles.State;
        if (WinterPiles.Chain.Scoped || WinterPiles.Chain.Waiting || state == null
            || RunManager.Instance == null
            || state.run != RunManager.Instance.RunId.ToString("N")) return;
        // Errors become a warning so a failed layout write does not disturb the game's own save.
        try { Write(PathName, Quicksave.SaveFile.FullName, state); }
        catch (Exception exception) { WinterPlugin.Log.LogWarning($"Could not save winter piles: {exception.Message}"); }
    }

    internal static void Write(string path, string nativeSave, WinterPileState current) =>
        WritePayload(path, nativeSave, current.Encode());

    internal static void WritePayload(string path, string nativeSave, string payload)
    {
        // The hash line and payload go to a temporary file first; File.Replace or File.Move then
        // puts it in place, so the target file is never half-written.
        File.WriteAllText(path + ".tmp", Fingerprint(nativeSave) + "\n" + payload);
        if (File.Exists(path)) File.Replace(path + ".tmp", path, null); else File.Move(path + ".tmp", path);
    }

    internal static WinterPileState Read(string path, string nativeSave, string run, string scene) =>
        WinterPileState.Read(ReadPayload(path, nativeSave, WinterPileState.MaxEncodedLength), run, scene);

    internal static string ReadPayload(string path, string nativeSave, int maxLength)
    {
        // The extra 64 characters cover the 44-character base64 hash and its line break.
        if (!File.Exists(path) || !File.Exists(nativeSave) || new FileInfo(path).Length > maxLength + 64) return null;
        string[] lines = File.ReadAllLines(path);
        // Base64 payloads contain no newline, so a valid file is exactly hash plus payload.
        if (lines.Length != 2 || lines[0] != Fingerprint(nativeSave)) return null;
        return lines[1];
    }

    /// <summary>
    /// Without a quicksave there is nothing to match, so null is returned.
    /// </summary>
    internal static WinterPileState Load(string run, string scene)
    {
        try { return Quicksave.Exists ? Read(PathName, Quicksave.SaveFile.FullName, run, scene) : null; }
        catch (Exception exception) { WinterPlugin.Log.LogWarning($"Could not read winter piles: {exception.Message}"); return null; }
    }
}
