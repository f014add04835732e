/*
 * Works out where on the map the player currently is for pile placement. ActiveSegment returns the
 * active map segment and its vanilla Segment for the given scene, or null when the scene, map
 * handler or terrain is not ready. Resolve turns a Segment and biome into a route index from 0 to
 * 7, or -1 when no route applies.
 */
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace PeakWinterEvent;

internal static class PileRoutes
{
    // Final Ascent stages map to the shipped segment by their kind, and only while their terrain is
    // active; otherwise the current map segment is used.
    internal static MapHandler.MapSegment ActiveSegment(Scene scene, out Segment stage)
    {
        stage = default;
        if (!scene.isLoaded || !MapHandler.ExistsAndInitialized ||
            Singleton<MapHandler>.Instance.gameObject.scene != scene) return null;
        if (FinalAscentCompat.Active && !Singleton<MapHandler>.Instance.inNadir)
        {
            var mapped = FinalAscentCompat.Stage;
            if (mapped == null || !mapped.Terrain || !mapped.Terrain.activeInHierarchy) return null;
            // Kinds are matched by exact string. For example, "Mesa" maps to Desert, and an
            // unlisted kind yields null.
            Segment? mappedStage = mapped.Kind switch
            {
                "Shore" => Segment.Beach,
                "Roots" or "Tropics" => Segment.Alpine,
                "Mesa" or "Alpine" => Segment.Desert,
                "Gloom" or "Caldera" => Segment.Volcano,
                "Citadel" or "Kiln" => Segment.Kiln,
                "Nadir" => Segment.Peak,
                _ => null
            };
            if (mappedStage == null) return null;
            stage = mappedStage.Value;
            return mapped.Segment;
        }
        stage = MapHandler.CurrentSegmentNumber;
        // The Peak segment is taken from the void biome rather than the current map segment.
        var segment = stage == Segment.Peak ? Peak.VoidBiome.instance?.segment
            : MapHandler.CurrentMapSegment;
        return segment != null && segment.segmentParent && segment.segmentParent.activeInHierarchy
            ? segment
            : null;
    }

    /// <summary>
    /// Indices 3 to 7 exist only when expanded. Volcano and Kiln both accept Caldera and Gloom but
    /// give them different indices. Example: Kiln with Thermalia gives 6 when expanded and -1
    /// otherwise.
    /// </summary>
    internal static int Resolve(Segment segment, Biome.BiomeType biome, bool expanded) => segment switch
    {
        Segment.Beach when biome == Biome.BiomeType.Shore => 0,
        Segment.Alpine when biome is Biome.BiomeType.Alpine or Biome.BiomeType.Tropics => 1,
        Segment.Desert when biome == Biome.BiomeType.Desert => 2,
        Segment.Volcano when expanded && biome == Biome.BiomeType.Caldera => 3,
        Segment.Kiln when expanded && biome == Biome.BiomeType.Caldera => 4,
        Segment.Volcano when expanded && biome == Biome.BiomeType.Gloom => 5,
        Segment.Kiln when expanded && biome is Biome.BiomeType.Gloom or Biome.BiomeType.Thermalia
            => 6,
        Segment.Peak when expanded => 7,
        _ => -1,
    };
}
