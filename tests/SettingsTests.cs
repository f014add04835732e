/*
 * Checks the winter event's settings: the title-screen button and overlay with their layout and
 * controller navigation, the Mod Settings path when ModConfig loads, and how the host's switches
 * reach a room. Host.Start boots the plugin with given switches or a setup callback, and Host.Load
 * runs a scene for a given number of frames. Click and Label drive and read overlay buttons by
 * their object names. Network tests create Photon rooms, using HostRoomOptions for the host's own
 * room, and check room properties and which decorations appear. RoomFeatures.Resolve and the
 * preset helpers are also called directly, without a scene.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using PEAKLib.ModConfig.Components;
using Photon.Pun;
using Photon.Realtime;
using StandIn;
using TMPro;
using UnityEngine;
using Xunit;
using Button = UnityEngine.UI.Button;
using Navigation = UnityEngine.UI.Navigation;

namespace PeakWinterEvent.Tests;

public class SettingsTests
{
    /// <summary>
    /// The switches a fresh config starts with, as the last test asserts.
    /// </summary>
    const WinterFeatures Default = WinterFeatures.All & ~WinterFeatures.AlpineWind;
    /// <summary>
    /// One frame is stepped after the click so the overlay can rebuild its labels and layout.
    /// </summary>
    static void Click(string name) { Host.Find(name).GetComponent<Button>().onClick.Invoke(); Engine.Step(); }
    /// <summary>
    /// Includes inactive children, so a label can be read even while its text object is hidden.
    /// </summary>
    static string Label(string button) => Host.Find(button).GetComponentInChildren<TMP_Text>(true).text;
    /// <summary>
    /// Reads the file on disk, so the checks prove a setting was saved, not just held in memory.
    /// </summary>
    static string Cfg => File.ReadAllText(Host.Plugin.Config.ConfigFilePath);
    /// <summary>
    /// Loads the ModConfig plugin through the chainloader; used as a setup callback for Host.Start.
    /// </summary>
    static void ModConfig() => Chainloader.LoadPlugin(typeof(PEAKLib.ModConfig.ModConfigPlugin), AppContext.BaseDirectory);
    static ConfigEntry<T> Entry<T>(string section, string key) => (ConfigEntry<T>)Host.Plugin.Config[new ConfigDefinition(section, key)];

    [Fact]
    public void TitleOverlayChangesAreSavedAndReadBackAtTheNextStart()
    {
        Host.Start();
        Host.Load("Title", 5);
        var open = Host.Find("Winter Event Settings");
        // The new button is placed directly after the Buttons group among its siblings.
        Assert.Equal(Host.Find("Buttons").transform.GetSiblingIndex() + 1, open.transform.GetSiblingIndex());
        // Moving up from Credits reaches the new button, so controllers can reach it.
        Assert.Same(open.GetComponent<Button>(), Host.Find("Credits").GetComponent<Button>().navigation.selectOnUp);
        Click("Winter Event Settings");
        Assert.False(open.activeSelf);
        // The overlay shows 19 buttons, presets and switches together, and opens with the preset
        // marked Custom.
        Assert.Equal(19, Host.Find("Winter settings").GetComponentsInChildren<Button>().Length);
        Assert.Contains(Host.Find("Panel").GetComponentsInChildren<TMP_Text>(), t => t.text == "Presets   [Custom]");
        Click("Original Winter Update");
        Assert.Equal(WinterFeatures.OriginalWinterUpdate, WinterSettings.Preferences());
        Assert.Equal("Original Winter Update   [Active]", Label("Original Winter Update"));
        Click("Scout tracks in snow");
        Assert.Equal("Scout tracks in snow   [ON]", Label("Scout tracks in snow"));
        // The change is written to disk at once, and the switches the preset turned off are saved
        // as false.
        Assert.Contains("Scout tracks in snow = true", Cfg, StringComparison.OrdinalIgnoreCase);
        Assert.Contains("Christmas Void = false", Cfg, StringComparison.OrdinalIgnoreCase);
        var warning = Host.Find("Alpine storm warning");
        var hover = Host.Find(WinterSettings.AlpineWindLabel).GetComponent<WinterWarningHover>();
        // The alpine warning stays hidden until the pointer is over the wind switch.
        Assert.False(warning.activeSelf);
        hover.OnPointerEnter(null);
        Assert.True(warning.activeSelf);
        hover.OnPointerExit(null);
        Assert.False(warning.activeSelf);
        Click("Done");
        // Done destroys the overlay and shows the title button again.
        Assert.Null(Host.Find("Winter settings"));
        Assert.True(open.activeSelf);
        Host.Clean();
        // keep: true starts over on the saved config, so the preset and the later switch are read
        // back from disk.
        Host.Start(keep: true);
        Assert.Equal(WinterFeatures.OriginalWinterUpdate | WinterFeatures.ScoutTracks, WinterSettings.Preferences());
    }

    [Fact]
    public void TitleButtonAndOverlayFitTheScreenAsTheCommentsWorkOut()
    {
        Host.Start();
        try
        {
            // The safe area starts 100 px in, so the button's left anchor is 100 / 1920 ≈ 0.052 of
            // the screen.
            Screen.safeArea = new Rect(100, 0, 1720, 1080);
            Host.Load("Title", 2);
            var rect = (RectTransform)Host.Find("Winter Event Settings").transform;
            Assert.Equal(100 / 1920f, rect.anchorMin.x, 5);
            Assert.Equal((new Vector2(20, 12), new Vector2(270, 39)), (rect.anchoredPosition, rect.sizeDelta));
            Screen.safeArea = new Rect(0, 0, 200, 100);
            Engine.Step();
            // On a 200 × 100 safe area the margins shrink to 8 and 4, and the width becomes 200 −
            // 2 × 8 = 184.
            Assert.Equal((Vector2.zero, new Vector2(8, 4), new Vector2(184, 39)), (rect.anchorMin, rect.anchoredPosition, rect.sizeDelta));
            (Screen.width, Screen.height, Screen.safeArea) = (800, 600, new Rect(0, 0, 800, 600));
            Click("Winter Event Settings");
            // Ten rows in the right column: 281 + 9 * 52 + 34 + 73 = 856 high.
            var panel = (RectTransform)Host.Find("Panel").transform;
            Assert.Equal(new Vector2(838, 856), panel.sizeDelta);
            // The scale shrinks the 856-high panel to 584 px on the 600 px screen.
            Assert.Equal(584f / 856, panel.localScale.x, 5);
            var title = Host.Find("Panel").transform.GetChild(0) as RectTransform;
            Assert.Equal((new Vector2(28, -76), new Vector2(-28, -12)), (title.offsetMin, title.offsetMax));
            Host.Clean();
        }
        finally { (Screen.width, Screen.height, Screen.safeArea) = (1920, 1080, new Rect(0, 0, 1920, 1080)); }
    }

    [Fact]
    public void ControllerNavigationRunsThroughTheNewButtonAndWrapsTheOverlayColumns()
    {
        Host.Start();
        Host.Load("Title", 5);
        static Button B(string name) => Host.Find(name).GetComponent<Button>();
        // The game resets Quit's links; the next frame splices the new button in again.
        B("Quit").navigation = new() { mode = Navigation.Mode.Explicit, selectOnUp = B("Play"), selectOnDown = B("Credits") };
        Engine.Step();
        Assert.Same(B("Winter Event Settings"), B("Quit").navigation.selectOnDown);
        Assert.Same(B("Credits"), B("Winter Event Settings").navigation.selectOnDown);
        Click("Winter Event Settings");
        // Moving right from the left column's row goes to the matching row in the right column.
        Assert.Same(B("Winter in additional biomes"), B("Christmas Airport").navigation.selectOnRight);
        // The right column is longer: its last rows lead left to the left column's last.
        Assert.Same(B("Santa hat on Ancient Idol"), B("Scout tracks in snow").navigation.selectOnLeft);
        Assert.Same(B("Done"), B("Scout tracks in snow").navigation.selectOnDown);
        // Vertical moves wrap: up from All reaches Done, and down from Done returns to All.
        Assert.Same(B("Done"), B("All").navigation.selectOnUp);
        Assert.Same(B("Santa hat on Ancient Idol"), B("Done").navigation.selectOnUp);
        Assert.Same(B("All"), B("Done").navigation.selectOnDown);
        Host.Clean();
    }

    [Fact]
    public void OverlayStaysShutWhileEnteringARoomAndClosesOnEscapeOrWhenThePageHides()
    {
        Host.Start();
        Host.Load("Title", 5);
        // While entering a room the button click is ignored. The flag is static, so it is cleared
        // in finally.
        NetworkingUtilities.EnteringRoom = true;
        try { Click("Winter Event Settings"); }
        finally { NetworkingUtilities.EnteringRoom = false; }
        Assert.Null(Host.Find("Winter settings"));
        var open = Host.Find("Winter Event Settings");
        Click("Winter Event Settings");
        // Opening the overlay selects All, so a controller has a starting point.
        Assert.Same(Host.Find("All"), UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject);
        UnityEngine.InputSystem.Keyboard.current = new();
        try
        {
            UnityEngine.InputSystem.Keyboard.current.escapeKey.isPressed = true;
            Engine.Step();
        }
        finally { UnityEngine.InputSystem.Keyboard.current = null; }
        Assert.Null(Host.Find("Winter settings"));
        // Escape closes the overlay and gives selection back to the title button.
        Assert.Same(open, UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject);
        Click("Winter Event Settings");
        // Hiding the main page closes the overlay too, and the button comes back.
        Host.Find("MainPage").SetActive(false);
        Engine.Step();
        Assert.Null(Host.Find("Winter settings"));
        Assert.True(open.activeSelf);
        Host.Clean();
    }

    [Fact]
    public void ModSettingsPresetAppliesAHostingChangeRelabelsAndTheListWarns()
    {
        Host.Start(ModConfig);
        // With ModConfig present the plugin logs where the settings live and adds no title button.
        Assert.Contains(ManualLogSource.Lines.Skip(Host.Logged), l => l.Contains("Host preferences are in Settings > Mod Settings."));
        Host.Load("Title", 5);
        Assert.Null(Host.Find("Winter Event Settings"));
        var preset = Entry<string>("Presets", "Preset");
        Assert.Equal("Custom", preset.Value);
        preset.Value = "Original Winter Update";
        Assert.Equal(WinterFeatures.OriginalWinterUpdate, WinterSettings.Preferences());
        preset.Value = "All";
        Assert.Equal(WinterFeatures.All, WinterSettings.Preferences());
        // Changing a single switch by hand turns the preset back to Custom, and that is saved.
        Entry<bool>("Hosting", "Falling snow").Value = false;
        Assert.Equal("Custom", preset.Value);
        Assert.Contains("Preset = Custom", Cfg);
        var menu = UnityEngine.Object.FindFirstObjectByType<ModSettingsMenu>();
        menu.ShowSettings("PEAK Winter Event");
        var cell = menu.m_spawnedCells.Single(c => c.m_text.text == WinterSettings.AlpineWindLabel);
        var warning = cell.transform.Find("Alpine storm warning").gameObject;
        Assert.False(warning.activeSelf);
        cell.GetComponent<WinterWarningHover>().OnPointerEnter(null);
        Assert.True(warning.activeSelf);
        // Only one warning hover exists, on the alpine wind cell.
        Assert.Single(menu.GetComponentsInChildren<WinterWarningHover>(true));
        Host.Clean();
    }

    [Fact]
    public void ModSettingsResyncsAStalePresetKeepsSwitchesOnCustomAndWarnsOnlyOnItsOwnPage()
    {
        Host.Start(() =>
        {
            // The stale preset file is written before ModConfig loads. Since the defaults are not
            // all on, the preset is resynced to Custom.
            File.WriteAllText(Path.Combine(BepInEx.Paths.ConfigPath, WinterPlugin.Id + ".cfg"), "[Presets]\nPreset = All\n");
            ModConfig();
        });
        var preset = Entry<string>("Presets", "Preset");
        Assert.Equal("Custom", preset.Value);
        preset.Value = "All";
        // Going back to Custom keeps the switches that All turned on.
        preset.Value = "Custom";
        Assert.Equal(WinterFeatures.All, WinterSettings.Preferences());
        Host.Load("Title", 5);
        var menu = UnityEngine.Object.FindFirstObjectByType<ModSettingsMenu>();
        menu.ShowSettings("PEAKLib.ModConfig");
        // Another mod's page gets no warning hover.
        Assert.Empty(menu.GetComponentsInChildren<WinterWarningHover>(true));
        // A disabled ModConfig leaves the settings on the title screen.
        Host.Start(() => { ModConfig(); Chainloader.PluginInfos[WinterModConfig.PluginId].Instance.enabled = false; });
        Assert.False(WinterPlugin.UsingModConfig);
        Host.Load("Title", 5);
        Assert.NotNull(Host.Find("Winter Event Settings"));
        Host.Clean();
    }

    [Fact]
    public void HostSwitchesGoIntoTheNewRoomAndDecideWhatTheSceneGets()
    {
        Host.Start(WinterFeatures.BingBongHat, offline: false);
        Assert.True(PhotonNetwork.CreateRoom("winter", NetworkingUtilities.HostRoomOptions()));
        // The room property holds the switches as an int.
        Assert.Equal((int)WinterFeatures.BingBongHat, PhotonNetwork.CurrentRoom.CustomProperties[WinterSettings.RoomKey]);
        // The room's value rules, not a later local change.
        Host.Switches(WinterFeatures.All);
        Host.Load("Airport");
        Assert.NotNull(Host.Find("Winter Santa hat"));
        Assert.Equal(0, Host.Count("Winter gift ribbon"));
        Host.Clean();
    }

    [Fact]
    public void JoiningClientWaitsThreeSecondsForTheHostThenUsesAllUntilItsValueArrives()
    {
        Host.Start(WinterFeatures.None, offline: false);
        // A room made without HostRoomOptions has no host value, so this client waits.
        PhotonNetwork.CreateRoom("someone else's", new RoomOptions());
        Host.Load("Airport", 150);
        Assert.Equal(0, Host.Count("Winter gift ribbon"));
        Engine.Step(60);
        // After the wait the client falls back to all features and shows the four gift ribbons.
        Assert.Equal(4, Host.Count("Winter gift ribbon"));
        Assert.Contains(ManualLogSource.Lines.Skip(Host.Logged), l => l.Contains("Host winter settings unavailable"));
        // When the host's value arrives, the scene is redone to match it: ribbons gone, hat
        // present.
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [WinterSettings.RoomKey] = (int)WinterFeatures.BingBongHat });
        Engine.Step(30);
        Assert.Equal(0, Host.Count("Winter gift ribbon"));
        Assert.NotNull(Host.Find("Winter Santa hat"));
        Host.Clean();
    }

    [Fact]
    public void ANewRoomWaitsForItsOwnHostInsteadOfKeepingTheLastRoomsSwitches()
    {
        Host.Start(WinterFeatures.GiftLuggage, offline: false);
        PhotonNetwork.CreateRoom("first", NetworkingUtilities.HostRoomOptions());
        Host.Load("Airport");
        Assert.Equal(4, Host.Count("Winter gift ribbon"));
        // The second room has no host value yet, so none of the first room's ribbons appear.
        PhotonNetwork.CreateRoom("second", new RoomOptions());
        Host.Load("Airport", 120);
        Assert.Equal(0, Host.Count("Winter gift ribbon"));
        Host.Clean();
    }

    [Fact]
    public void OfflineRunKeepsTheSwitchesItStartedWithUntilTheMenu()
    {
        Host.Start(WinterFeatures.GiftLuggage);
        Host.Load("Airport");
        Assert.Equal(4, Host.Count("Winter gift ribbon"));
        // Switches changed during an offline run do not alter the running scene.
        Host.Switches(WinterFeatures.None);
        Engine.Step(30);
        Assert.Equal(4, Host.Count("Winter gift ribbon"));
        // Kept through the menu while in the room; a new run after leaving it reads the switches again.
        Host.Load("Title", 5);
        Host.Load("Airport");
        Assert.Equal(4, Host.Count("Winter gift ribbon"));
        PhotonNetwork.LeaveRoom();
        Host.Load("Title", 5);
        Host.Load("Airport");
        // After leaving the room, the new run reads the switches again and gets None.
        Assert.Equal(0, Host.Count("Winter gift ribbon"));
        Host.Clean();
    }

    [Fact]
    public void AirportShowsAVersionNoticeWhileAnotherPlayerHasAnotherVersion()
    {
        Host.Start(offline: false);
        PhotonNetwork.CreateRoom("winter", NetworkingUtilities.HostRoomOptions());
        var ana = new Photon.Realtime.Player(2, "Ana");
        ana.CustomProperties[WinterSettings.PlayerVersionKey] = "0.9.0";
        PhotonNetwork.CurrentRoom.AddPlayer(ana);
        // Ben has no version property, so only Ana, with a different version, is named.
        PhotonNetwork.CurrentRoom.AddPlayer(new Photon.Realtime.Player(3, "Ben"));
        try
        {
            Host.Load("Airport");
            Assert.Equal(WinterPlugin.Version, PhotonNetwork.LocalPlayer.CustomProperties[WinterSettings.PlayerVersionKey]);
            // The box sits 12 px from the top-left, 460 wide and 36 high.
            Assert.Equal((new Rect(12, 12, 460, 36), "Winter Event: Ana has v0.9.0. Your version is 1.0.1."), Assert.Single(GUI.Drawn));
            // The comment's example: a 400 px screen gives a 376 px box.
            Screen.width = 400;
            Engine.Step();
            Assert.Equal(376, Assert.Single(GUI.Drawn).position.width);
            ana.SetCustomProperties(new Hashtable { [WinterSettings.PlayerVersionKey] = WinterPlugin.Version });
            // Once Ana reports the same version, the notice is gone after the frames run.
            Engine.Step(130);
            Assert.Empty(GUI.Drawn);
            Host.Clean();
        }
        finally { Screen.width = 1920; }
    }

    [Fact]
    public void ResolveWaitsOutTheGraceFallsBackAndKeepsTheLastValidHostValue()
    {
        // RoomFeatures is built with 10, and the checks treat 13 as the end of the wait: at 12.9
        // it still waits, at 13 it falls back.
        var features = new RoomFeatures(10);
        Hashtable Value(object v) => new() { [WinterSettings.RoomKey] = v };
        Assert.False(features.Resolve(null, 12.9f, out bool fallback));
        // A value with an unknown bit is rejected and treated like no value, so the wait goes on.
        Assert.False(features.Resolve(Value(1 << 16), 12.9f, out fallback));
        // A string is not accepted, so at the deadline Active falls back to All with fallback
        // true.
        Assert.True(features.Resolve(Value("3"), 13, out fallback));
        Assert.Equal((true, WinterFeatures.All), (fallback, features.Active));
        Assert.True(features.Resolve(Value(3), 13.1f, out fallback));
        Assert.Equal((false, (WinterFeatures)3), (fallback, features.Active));
        // Once a valid value is held, a missing or invalid later value keeps it.
        foreach (object later in new object[] { null, (int)WinterFeatures.All | 1 << 16 })
        {
            Assert.True(features.Resolve(later == null ? new Hashtable() : Value(later), 99, out fallback));
            Assert.Equal((false, (WinterFeatures)3), (fallback, features.Active));
        }
        // Zero is valid and switches everything off.
        Assert.True(features.Resolve(Value(0), 99, out fallback));
        Assert.Equal(WinterFeatures.None, features.Active);
    }

    [Fact]
    public void SwitchesDefaultToAllButAlpineWindAndPresetsDropUnknownBitsAndSaveOnlyWhenTheConfigDoes()
    {
        var plugin = Host.Start();
        Assert.Equal(Default, WinterSettings.Preferences());
        Assert.Equal(WinterFeatures.All, WinterSettings.Choices.Aggregate(WinterFeatures.None, (all, c) => all | c.flag));
        // Bits outside the known features are dropped from a preset.
        WinterSettings.ApplyPreset(WinterFeatures.OriginalWinterUpdate | (WinterFeatures)(1 << 20));
        Assert.Equal(WinterFeatures.OriginalWinterUpdate, WinterSettings.Preferences());
        Assert.True(plugin.Config.SaveOnConfigSet);
        plugin.Config.SaveOnConfigSet = false;
        WinterSettings.ApplyPreset(WinterFeatures.None);
        Assert.False(plugin.Config.SaveOnConfigSet);
        // With SaveOnConfigSet off, the None preset is not written to disk: the file still holds
        // the earlier saved state.
        Assert.Contains("Christmas Airport = true", Cfg, StringComparison.OrdinalIgnoreCase);
        Assert.Equal(WinterFeatures.None, WinterSettings.Preferences());
    }
}
