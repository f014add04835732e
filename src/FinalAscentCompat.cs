/*
 * Links this mod to TrueFinalAscent by reflection. Attach binds the plugin's stage fields,
 * properties and getters once. Refresh runs lazily at most once per frame from the public
 * properties. It rebuilds a cache of stage records, ordered as the itinerary yields them, whenever
 * the map instance or the plugin's build generation changes. It also resolves which stage the
 * current run is in. If binding fails, inRun stays null, so Active, Stage and Stages stay at their
 * cleared values and OwnsWind is false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Zorro.Core;

namespace PeakWinterEvent;

/// Reads TrueFinalAscent's stage itinerary through reflection when that plugin is loaded.
internal static class FinalAscentCompat
{
    internal const string PluginId = "com.DortaTra.peak.truefinalascent";
    /// <summary>
    /// Maps each itinerary stage object to its record, so the current stage can be looked up by
    /// reference.
    /// </summary>
    static readonly Dictionary<object, StageInfo> stages = new();
    static readonly List<StageInfo> ordered = new();
    static Func<bool> inRun, built, ownsWind;
    static Func<object> current;
    static Func<IEnumerable> itinerary;
    static FieldInfo kind, ordinal, group, withinGroup, mod, terrain, root, fire, biome;
    static AccessTools.FieldRef<int> generation;
    static PropertyInfo offset;
    /// <summary>
    /// frame holds the last refreshed frame. lastGeneration and map mark which build the cache was
    /// made from. A value of -1 forces a rebuild.
    /// </summary>
    static int frame = -1, lastGeneration = -1;
    static MapHandler map;
    static bool running;
    static StageInfo stage;
    /// <summary>
    /// Snapshot of one stage, with a MapSegment built around its terrain and campfire.
    /// </summary>
    internal sealed class StageInfo
    {
        internal string Kind;
        internal int Ordinal;
        internal GameObject Root, Terrain, Campfire;
        internal Vector3 Offset;
        internal MapHandler.MapSegment Segment;
    }
    internal static bool Active { get { Refresh(); return running; } }
    internal static bool OwnsWind => ownsWind?.Invoke() ?? false;
    internal static StageInfo Stage { get { Refresh(); return stage; } }
    internal static IReadOnlyList<StageInfo> Stages { get { Refresh(); return ordered; } }
    internal static void Attach()
    {
        // Does nothing unless the plugin is registered with a live instance.
        if (!Chainloader.PluginInfos.TryGetValue(PluginId, out PluginInfo info) || !info.Instance) return;
        try
        {
            Assembly assembly = info.Instance.GetType().Assembly;
            // The true argument makes a missing type throw, so one absent member aborts the whole
            // binding.
            Type T(string name) => assembly.GetType("TrueFinalAscent." + name, true);
            Func<bool> Getter(string type, string name)
                => (Func<bool>)AccessTools.PropertyGetter(T(type), name).CreateDelegate(typeof(Func<bool>));
            Type stages = T("FinalAscentSegments");
            Type stage = T("FinalAscentStage");
            kind = Field(stage, "Kind");
            ordinal = Field(stage, "Ordinal");
            group = Field(stage, "SegmentIndex");
            withinGroup = Field(stage, "ChainIndex");
            mod = Field(stage, "Mod");
            root = Field(stage, "Root");
            terrain = Field(stage, "Terrain");
            fire = Field(stage, "Campfire");
            biome = Field(stage, "Type");
            offset = AccessTools.Property(stage, "Offset")
                ?? throw new MissingMemberException(stage.FullName, "Offset");
            generation = AccessTools.StaticFieldRefAccess<int>(Field(stages, "BuildGeneration"));
            current = (Func<object>)AccessTools.PropertyGetter(stages, "CurrentStage")
                .CreateDelegate(typeof(Func<object>));
            itinerary = (Func<IEnumerable>)AccessTools.Method(stages, "AllStages").CreateDelegate(typeof(Func<IEnumerable>));
            ownsWind = Getter("FinalAscentWindStormQuiet", "Hushed");
            built = Getter("FinalAscentBuilder", "Done");
            inRun = Getter("Api.TfaBiomes", "IsFinalAscentRun");
        }
        catch (Exception exception)
        {
            // Clearing these turns the public properties off, because Refresh returns early when
            // inRun is null.
            inRun = null;
            ownsWind = null;
            WinterPlugin.Log.LogWarning($"TrueFinalAscent stage integration unavailable: {exception.Message}");
        }
    }
    static void Refresh()
    {
        if (inRun == null || frame == Time.frameCount) return;
        frame = Time.frameCount;
        running = inRun();
        stage = null;
        // Outside a built run, the cached stages are dropped and Stage stays null.
        if (!running || !built() || !MapHandler.ExistsAndInitialized)
        {
            if (ordered.Count != 0) ForgetStages();
            return;
        }
        MapHandler current = Singleton<MapHandler>.Instance;
        int serial = generation();
        // The cache is rebuilt only when the MapHandler instance or the plugin's BuildGeneration
        // differs from what was cached.
        if (current != map || serial != lastGeneration)
        {
            ForgetStages();
            map = current;
            lastGeneration = serial;
            foreach (object itinerant in itinerary())
            {
                // Skips null entries, stages that have a Mod value and stage objects already
                // recorded.
                if (itinerant is null || mod.GetValue(itinerant) != null || stages.ContainsKey(itinerant)) continue;
                GameObject terrainObject = (GameObject)terrain.GetValue(itinerant);
                GameObject rootObject = (GameObject)root.GetValue(itinerant);
                // Stages lacking terrain or root, or whose terrain is in another scene than the
                // map, are left out.
                if (!terrainObject || !rootObject || terrainObject.scene != current.gameObject.scene) continue;
                int position = (int)ordinal.GetValue(itinerant);
                // A negative ordinal falls back to group × 16 + chain index. For example, group 2
                // and chain 3 give 35.
                if (position < 0) position = (int)group.GetValue(itinerant) * 16 + (int)withinGroup.GetValue(itinerant);
                GameObject campfire = (GameObject)fire.GetValue(itinerant);
                MapHandler.MapSegment segment = new()
                {
                    _biome = (Biome.BiomeType)biome.GetValue(itinerant),
                    _segmentParent = terrainObject,
                    _segmentCampfire = campfire
                };
                StageInfo info = new()
                {
                    Kind = kind.GetValue(itinerant).ToString(),
                    Ordinal = position,
                    Offset = (Vector3)offset.GetValue(itinerant),
                    Terrain = terrainObject,
                    Root = rootObject,
                    Campfire = campfire,
                    Segment = segment
                };
                ordered.Add(info);
                stages.Add(itinerant, info);
            }
        }
        // The Nadir is staged as its own terrain, but piles would leak under it.
        if (current.inNadir || MapHandler.CurrentSegmentNumber == Segment.Peak) return;
        // Looks up the plugin's current stage in the cache. An unknown object leaves Stage null.
        object active = FinalAscentCompat.current();
        if (active != null) stages.TryGetValue(active, out stage);
    }
    static void ForgetStages()
    {
        stages.Clear();
        ordered.Clear();
        map = null;
        lastGeneration = -1;
    }
    internal static void Clear()
    {
        ForgetStages();
        // Resetting frame makes the next property read refresh again, even within the same frame.
        frame = -1;
        stage = null;
        running = false;
    }
    internal static FieldInfo Field(Type type, string name)
        => AccessTools.Field(type, name) ?? throw new MissingFieldException(type.FullName, name);
}
