// Plays the host's part: sets up the stand-in host, loads WinterPlugin through the BepInEx
// stand-in, loads the scenes named on the command line and shows what the plugin did in each.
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

string[] scenes = args.Length > 0 ? args : new[] { "Title", "Airport", "Level_0" };
string pluginFolder = AppContext.BaseDirectory;
string work = Path.Combine(pluginFolder, "host");
Directory.CreateDirectory(Engine.PersistentDataPath = Path.Combine(work, "persistent"));
Directory.CreateDirectory(Paths.ConfigPath = Path.Combine(work, "config"));
GameHost.Install();
Engine.FrameSeconds = 1 / 60.0; // frames at the game's pace, so the plugin's background work keeps up
Chainloader.LoadPlugin(typeof(PeakWinterEvent.WinterPlugin), pluginFolder);
Engine.Step(30);
PhotonNetwork.OfflineMode = true; // a solo run
foreach (string name in scenes)
{
    int logged = ManualLogSource.Lines.Count;
    SceneManager.LoadScene(name);
    var before = new HashSet<GameObject>(Engine.Objects(SceneManager.GetActiveScene()));
    Engine.Step(180);
    Console.WriteLine($"== {name}");
    foreach (string line in ManualLogSource.Lines.Skip(logged)) Console.WriteLine("  log: " + line);
    var objects = Engine.Objects(SceneManager.GetActiveScene());
    var made = objects.Where(o => !before.Contains(o) && (!o.transform.parent || before.Contains(o.transform.parent.gameObject))).ToList();
    Console.WriteLine($"  made by the plugin: {made.Count} object(s)");
    foreach (var group in made.GroupBy(o => PathOf(o.transform))) Console.WriteLine($"    {group.Key}{(group.Count() > 1 ? $" x{group.Count()}" : "")}");
    // Objects of the scene that carry the plugin's components (some are made while the scene loads).
    foreach (var group in objects.Where(before.Contains).Select(o => (o, names: string.Join(", ", o.GetComponents<Component>()
        .Where(c => c && c.GetType().Assembly == typeof(PeakWinterEvent.WinterPlugin).Assembly).Select(c => c.GetType().Name))))
        .Where(x => x.names != "").GroupBy(x => $"{PathOf(x.o.transform)} [{x.names}]"))
        Console.WriteLine($"  with the plugin's components: {group.Key}{(group.Count() > 1 ? $" x{group.Count()}" : "")}");
}
UnityEngine.Object.Destroy(Chainloader.PluginInfos["glacierdev.peak.winterevent"].Instance.gameObject);
Engine.Step();
Console.WriteLine("Plugin destroyed.");

static string PathOf(Transform t) => t.parent ? PathOf(t.parent) + "/" + t.name : t.name;
