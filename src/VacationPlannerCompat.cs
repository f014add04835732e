/*
 * Adds a Harmony prefix to the room-property handler of the plugin identified by PluginId, but
 * only when that plugin is loaded with a live instance at exactly version 2.2.0. The prefix skips
 * the handler when every changed key is a winter key.
 */
using BepInEx;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using HarmonyLib;
using UnityEngine;

namespace PeakWinterEvent;

/// <summary>Preserves VacationPlanner while avoiding its duplicated room-property tally on winter keys.</summary>
internal static class VacationPlannerCompat
{
    internal const string PluginId = "com.github.dravalor.VacationPlanner";

    internal static void Apply(Harmony harmony)
    {
        if (!Chainloader.PluginInfos.TryGetValue(PluginId, out PluginInfo info)
            || !info.Instance || info.Metadata.Version != new System.Version(2, 2, 0))
            return;

        try
        {
            System.Type type = info.Instance.GetType().Assembly.GetType("VacationPlanner.NetworkSync");
            System.Reflection.MethodInfo method = type?.GetMethod(
                "OnRoomPropertiesUpdate", new[] { typeof(Hashtable) });
            // Patches only when the type itself declares the method, not when it inherits it; any
            // reflection or patching exception is logged as a warning instead.
            if (method != null && method.DeclaringType == type)
            {
                harmony.Patch(method, prefix: new HarmonyMethod(
                    typeof(VacationPlannerCompat), nameof(ShouldTally)));
            }
        }
        catch (System.Exception exception)
        {
            WinterPlugin.Log.LogWarning("VacationPlanner vote optimization unavailable: " + exception.Message);
        }
    }

    static bool ShouldTally(Hashtable __0)
    {
        // __0 binds the first argument by position. The handler runs unless the table is non-empty
        // and every key is a string starting with hiccup.winter.
        if (__0 == null || __0.Count == 0)
            return true;

        foreach (System.Collections.DictionaryEntry entry in __0)
        {
            if (!(entry.Key is string key) || !key.StartsWith("hiccup.winter.", System.StringComparison.Ordinal))
                return true;
        }
        return false;
    }
}
