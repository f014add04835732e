// Plays the host's part: sets up the stand-in host, loads the optional plugins named with a + on the
// command line and then WinterPlugin through the BepInEx stand-in, loads the scenes named on the command
// line and shows what the plugin did in each (and on each final-ascent stage, the scout climbing onto it).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Photon.Pun;
using StandIn;
using UnityEngine;
using UnityEngine.SceneManagement;

string[] optional = args.Where(a => a.StartsWith('+')).Select(a => a[1..]).ToArray();
string[] scenes = args.Where(a => !a.StartsWith('+')).ToArray();
if (scenes.Length == 0) scenes = new[] { "Title", "Airport", "Level_0" };
string pluginFolder = AppContext.BaseDirectory;
string work = Path.Combine(pluginFolder, "host");
Directory.CreateDirectory(Engine.PersistentDataPath = Path.Combine(work, "persistent"));
Directory.CreateDirectory(Paths.ConfigPath = Path.Combine(work, "config"));
GameHost.Install();
Engine.FrameSeconds = 1 / 60.0; // frames at the game's pace, so the plugin's background work keeps up
// The optional plugins installed beside it (ModConfig, TrueFinalAscent, VacationPlanner) load first.
foreach (string name in optional)
    Chainloader.LoadPlugin(typeof(GameHost).Assembly.GetTypes().Single(t => t.Name == name + "Plugin" && t.IsDefined(typeof(BepInPlugin), false)), pluginFolder);
Chainloader.LoadPlugin(typeof(PeakWinterEvent.WinterPlugin), pluginFolder);
Engine.Step(30);
PhotonNetwork.OfflineMode = true; // a solo run
foreach (string name in scenes)
{
    Show(name, () =>
    {
        SceneManager.LoadScene(name);
        // With Mod Settings installed, a player opens its page on the winter plugin's settings.
        UnityEngine.Object.FindFirstObjectByType<PEAKLib.ModConfig.Components.ModSettingsMenu>(FindObjectsInactive.Include)?.ShowSettings("PEAK Winter Event");
    });
    // In a final-ascent run the scout climbs onto each stage in turn.
    foreach (var stage in TrueFinalAscent.FinalAscentSegments.Stages.ToArray())
        Show($"{name}, stage {stage.Ordinal} {stage.Kind}", () => Character.localCharacter.transform.position = stage.Campfire.transform.position + Vector3.up);
}
UnityEngine.Object.Destroy(Chainloader.PluginInfos["glacierdev.peak.winterevent"].Instance.gameObject);
Engine.Step();
Console.WriteLine("Plugin destroyed.");

// Does what is asked (a scene load, a climb), steps frames and prints what the plugin did meanwhile.
static void Show(string title, Action act)
{
    int logged = ManualLogSource.Lines.Count;
    var had = new HashSet<Component>(Engine.Objects(SceneManager.GetActiveScene()).SelectMany(Ours));
    act();
    var before = new HashSet<GameObject>(Engine.Objects(SceneManager.GetActiveScene()));
    var ground = before.Where(o => o.layer == HelperFunctions.TerrainLayer).SelectMany(o => o.GetComponents<Renderer>()).ToDictionary(r => r, Looks);
    Engine.Step(180);
    Console.WriteLine($"== {title}");
    foreach (string line in ManualLogSource.Lines.Skip(logged)) Console.WriteLine("  log: " + line);
    var objects = Engine.Objects(SceneManager.GetActiveScene());
    var made = objects.Where(o => !before.Contains(o) && (!o.transform.parent || before.Contains(o.transform.parent.gameObject))).ToList();
    Console.WriteLine($"  made by the plugin: {made.Count} object(s)");
    foreach (var group in made.GroupBy(o => PathOf(o.transform))) Console.WriteLine($"    {group.Key}{(group.Count() > 1 ? $" x{group.Count()}" : "")}");
    // Objects of the scene that got the plugin's components (some are made while the scene loads).
    foreach (var group in objects.Where(before.Contains).Select(o => (o, names: string.Join(", ", Ours(o).Where(c => !had.Contains(c)).Select(c => c.GetType().Name))))
        .Where(x => x.names != "").GroupBy(x => $"{PathOf(x.o.transform)} [{x.names}]"))
        Console.WriteLine($"  with the plugin's components: {group.Key}{(group.Count() > 1 ? $" x{group.Count()}" : "")}");
    // The scene's ground whose materials the plugin changed (snow).
    foreach (var (r, was) in ground.Where(p => p.Key && Looks(p.Key) != p.Value))
        Console.WriteLine($"  ground dressed by the plugin: {PathOf(r.transform)} [{was} -> {Looks(r)}]");
}

static IEnumerable<Component> Ours(GameObject o) => o.GetComponents<Component>().Where(c => c && c.GetType().Assembly == typeof(PeakWinterEvent.WinterPlugin).Assembly);
static string Looks(Renderer r) => string.Join(", ", r.sharedMaterials.Select(m => m ? m.name : "none"));
static string PathOf(Transform t) => t.parent ? PathOf(t.parent) + "/" + t.name : t.name;
