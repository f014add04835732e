// Starts WinterPlugin for a test the way its host does: a fresh stand-in engine, fresh config and
// data folders, BepInEx's chainloader, the bundles loaded; then scenes are loaded and frames stepped.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Photon.Pun;
using PeakWinterEvent;
using StandIn;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;
using Xunit;

namespace PeakWinterEvent.Tests;

internal static class Host
{
    internal static WinterPlugin Plugin;
    /// <summary>Log lines there were when the last Start began; Errors and Clean read those after.</summary>
    internal static int Logged;

    static Host() => GameHost.Install();

    /// <summary>Fresh engine, folders and offline room; before runs ahead of the plugin's Awake
    /// (e.g. to load an optional plugin or write a config file). Keep is true to reuse the last
    /// test's config and data folders, as a second start of the game would.</summary>
    internal static WinterPlugin Start(Action before = null, bool keep = false, bool offline = true)
    {
        Logged = ManualLogSource.Lines.Count;
        Stop();
        Engine.Reset();
        Chainloader.PluginInfos.Clear();
        PhotonNetwork.OfflineMode = false;
        PhotonNetwork.LeaveRoom();
        if (!keep)
        {
            string work = Path.Combine(Path.GetTempPath(), "winter-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Engine.PersistentDataPath = Path.Combine(work, "data"));
            Directory.CreateDirectory(BepInEx.Paths.ConfigPath = Path.Combine(work, "config"));
        }
        before?.Invoke();
        Plugin = (WinterPlugin)Chainloader.LoadPlugin(typeof(WinterPlugin), AppContext.BaseDirectory);
        for (int i = 0; i < 60 && !WinterAssets.CanApply; i++) Engine.Step();
        // A solo run goes offline after the start, as the game does from its menu.
        PhotonNetwork.OfflineMode = offline;
        return Plugin;
    }

    /// <summary>Starts the plugin, then sets the Hosting switches to exactly these features.</summary>
    internal static WinterPlugin Start(WinterFeatures switches, bool keep = false, bool offline = true)
    {
        Start(keep: keep, offline: offline);
        Switches(switches);
        return Plugin;
    }

    /// <summary>Destroys the plugin's object so its OnDestroy runs, as when the game quits.</summary>
    internal static void Stop()
    {
        if (!Plugin) { Plugin = null; return; }
        UnityEngine.Object.Destroy(Plugin.gameObject);
        Engine.Step();
        Plugin = null;
    }

    /// <summary>Sets the Hosting switches to exactly these features.</summary>
    internal static void Switches(WinterFeatures features) => WinterSettings.ApplyPreset(features);

    /// <summary>Loads a scene and steps frames so Poll, ApplyVisuals and the ticks run.</summary>
    internal static Scene Load(string name, int frames = 60)
    {
        SceneManager.LoadScene(name);
        Engine.Step(frames);
        return SceneManager.GetActiveScene();
    }

    internal static string[] Errors(int from = -1) => ManualLogSource.Lines.Skip(from < 0 ? Logged : from).Where(l => l.Contains("[Error:")).ToArray();

    /// <summary>No exception caught and no error logged since the start.</summary>
    internal static void Clean()
    {
        Assert.Empty(Engine.Exceptions);
        Assert.Empty(Errors());
    }

    // A remote player's scout beside the local one: a copy of the local scout woken under actor 2.
    internal static Character Friend(Vector3 offset)
    {
        var actor = new Photon.Realtime.Player(2, "Friend");
        PhotonNetwork.CurrentRoom.AddPlayer(actor);
        var me = Character.localCharacter;
        var crate = new GameObject("crate");
        crate.SetActive(false);
        var go = UnityEngine.Object.Instantiate(me.gameObject, crate.transform, false);
        go.name = "Friend";
        go.GetComponent<PhotonView>().OwnerActorNr = 2;
        go.transform.SetParent(null, false);
        go.transform.position = me.transform.position + offset;
        var player = new GameObject("Friend player");
        player.SetActive(false);
        player.AddComponent<PhotonView>().OwnerActorNr = 2;
        var friend = go.GetComponent<Character>();
        friend.player = player.AddComponent<Player>();
        friend.player.character = friend;
        player.SetActive(true);
        UnityEngine.Object.Destroy(crate);
        return friend;
    }

    // Puts a new stack of the item in the scout's pockets and selects it, as picking up and equipping do.
    internal static Item Hold(Character c, int itemID, ItemInstanceData data = null)
    {
        Assert.True(c.player.AddItem((ushort)itemID, data, out ItemSlot slot));
        c.refs.items.EquipSlot(Optionable<byte>.Some(slot.itemSlotID));
        Engine.Step();
        return c.data.currentItem;
    }

    internal static GameObject Find(string name) =>
        Engine.Objects(SceneManager.GetActiveScene()).FirstOrDefault(o => o.name == name);

    internal static int Count(string name) =>
        Engine.Objects(SceneManager.GetActiveScene()).Count(o => o.name == name);
}
