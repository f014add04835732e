/*
 * Applies holiday cosmetics to luggage and items, controlled by a set of feature flags. Apply
 * records the scene and flags, starts the airport decoration and reskins the luggage markers under
 * the Airport map. Tick finishes the airport build once it is ready, then rescans all luggage and
 * items in small, time-limited batches. Every path feeds Refresh, which sorts a component by its
 * type. Harmony patches also send newly enabled items and newly awakened luggage to Refresh, and
 * keep track of opened cases. Reset clears the shared static state.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PeakWinterEvent
{
    internal static class WinterDecor
    {
        /// <summary>
        /// Ornaments that HolidayAirport.Build fills in; Reset deactivates and destroys them.
        /// </summary>
        private static readonly List<GameObject> airport = [];
        /// <summary>
        /// Cases on which OpenLuggageRPC has run, removed again when they are destroyed; each
        /// rescan adds them after ALL_LUGGAGE, so a case in both lists is visited twice.
        /// </summary>
        private static readonly HashSet<Luggage> openedCases = [];
        /// <summary>
        /// Snapshot of the cases being scanned; caseIndex is the next one to visit, and the scan is
        /// unfinished while caseIndex is below Count.
        /// </summary>
        private static readonly List<Luggage> cases = [];
        /// <summary>
        /// Snapshot of the items being scanned, with itemIndex as its cursor in the same way.
        /// </summary>
        private static readonly List<Item> items = [];
        private static int caseIndex;
        private static int itemIndex;
        private static Scene scene;
        private static WinterFeatures flags;
        /// <summary>
        /// Unscaled time before which no new scan may start; Apply sets it to zero so the first
        /// Tick scans at once.
        /// </summary>
        private static float nextScan;
        /// <summary>
        /// The Map root waiting for decoration; it stays set until HolidayAirport reports Ready and
        /// is cleared after Build.
        /// </summary>
        private static Transform airportMap;

        internal static WinterFeatures ActiveFeatures => flags;

        internal static void Apply(Scene activeScene, WinterFeatures settings)
        {
            scene = activeScene;
            flags = settings;
            // Only the Airport scene, and only with at least one of the two airport-related
            // features on.
            if (scene.name == "Airport" && (flags & (WinterFeatures.ChristmasAirport | WinterFeatures.GiftLuggage)) != 0)
            {
                foreach (GameObject root in scene.GetRootGameObjects())
                {
                    if (root.name != "Map")
                        continue;
                    if ((flags & WinterFeatures.ChristmasAirport) != 0)
                    {
                        HolidayAirport.Begin();
                        airportMap = root.transform;
                    }
                    Transform room = root.transform.Find("BL_Airport");
                    // Only the first root named Map is used; without BL_Airport or gift luggage
                    // the search stops here.
                    if (room == null || (flags & WinterFeatures.GiftLuggage) == 0)
                        break;
                    // Enumerating a Transform yields its children as object, so each child is cast
                    // and goes through the Transform branch of Refresh.
                    foreach (object child in room)
                        Refresh((Transform)child);
                    break;
                }
            }
            // The preload runs whether or not a Map root was found.
            if (scene.name == "Airport" && (flags & WinterFeatures.GiftLuggage) != 0)
                HolidayItemSkins.PreloadAncientCase();
            nextScan = 0f;
        }

        internal static void Tick()
        {
            if (airportMap != null && HolidayAirport.Ready())
            {
                HolidayAirport.Build(airportMap, airport);
                airportMap = null;
            }
            // A new scan starts only after both lists from the previous one are fully visited.
            if (caseIndex == cases.Count && itemIndex == items.Count)
            {
                // The wait is measured from the start of the previous scan: a scan that starts at
                // 10.0 s sets nextScan to 10.7, so the next one starts at 10.7 s or later however
                // long the first took.
                if (flags == WinterFeatures.None || Time.unscaledTime < nextScan)
                    return;
                nextScan = Time.unscaledTime + 0.7f;
                cases.Clear();
                items.Clear();
                caseIndex = itemIndex = 0;
                if ((flags & WinterFeatures.GiftLuggage) != 0)
                {
                    cases.AddRange(Luggage.ALL_LUGGAGE);
                    cases.AddRange(openedCases);
                }
                // Items are only scanned when a feature that reskins items is on.
                if ((flags & (WinterFeatures.BingBongHat | WinterFeatures.IdolHat | WinterFeatures.WinterReskins)) != 0)
                    items.AddRange(Item.ALL_ITEMS);
            }
            // About 1 ms of work per frame. The clock is checked after each Refresh, so at least
            // one entry is handled per call. The cursor moves before the call, so the next Tick
            // resumes at the following entry.
            double deadline = Time.realtimeSinceStartupAsDouble + 0.001;
            while (caseIndex < cases.Count)
            {
                Refresh(cases[caseIndex++]);
                if (Time.realtimeSinceStartupAsDouble >= deadline)
                    return;
            }
            while (itemIndex < items.Count)
            {
                Refresh(items[itemIndex++]);
                if (Time.realtimeSinceStartupAsDouble >= deadline)
                    return;
            }
        }

        internal static void Refresh(Component component)
        {
            // Null, inactive or already skinned components, or no active features, end here.
            if (component == null
                || flags == WinterFeatures.None
                || !component.gameObject.activeInHierarchy
                || HolidayItemSkins.IsApplied(component))
                return;
            if (component is Luggage luggage)
            {
                // Luggage is skinned only when it belongs to the scene given to Apply.
                if ((flags & WinterFeatures.GiftLuggage) != 0 && luggage.gameObject.scene == scene)
                    HolidayItemSkins.ApplyLuggage(luggage);
                return;
            }
            // Components that are neither Luggage nor Transform are matched as Items by their UI
            // name.
            if (component is not Transform marked)
            {
                Item item = component as Item;
                if (item == null)
                    return;
                string name = item.UIData?.itemName;
                if ((flags & WinterFeatures.IdolHat) != 0 && name == "Ancient Idol")
                    HolidayItemSkins.ApplyHat(item, true);
                else if ((flags & WinterFeatures.BingBongHat) != 0 && name == "Bing Bong")
                    HolidayItemSkins.ApplyHat(item, false);
                else if ((flags & WinterFeatures.WinterReskins) != 0 && name == "Marshmallow")
                    HolidaySkewers.Refresh(item);
                return;
            }
            // A Transform counts only when it is a direct child of BL_Airport in the tracked
            // Airport scene.
            if (scene.name != "Airport"
                || marked.gameObject.scene != scene
                || (flags & WinterFeatures.GiftLuggage) == 0
                || marked.parent == null
                || marked.parent.name != "BL_Airport")
                return;
            string marker = marked.name;
            // Only these six marker names are skinned.
            if (marker != "LuggageSmall" && marker != "LuggageSmall (2)" && marker != "LuggageBig" && marker != "LuggageBig (1)" && marker != "LuggageBig (2)" && marker != "LuggageEpic")
                return;
            // A marker that already has a Luggage component goes through the Luggage path.
            // Otherwise the marker itself is skinned under its base name, for example "LuggageBig
            // (1)" becomes "LuggageBig".
            if (marked.TryGetComponent(out Luggage materialized))
                Refresh(materialized);
            else
                HolidayItemSkins.ApplyLuggage(marked, marked.name.Split(' ')[0]);
        }

        /// <summary>
        /// Clearing the flags makes Refresh and any scan do nothing until Apply runs again.
        /// openedCases, scene and nextScan are kept.
        /// </summary>
        internal static void Reset()
        {
            airportMap = null;
            flags = WinterFeatures.None;
            cases.Clear();
            items.Clear();
            caseIndex = itemIndex = 0;
            HolidaySkewers.Reset();
            HolidayItemSkins.Reset();
            foreach (GameObject ornament in airport)
            {
                if (ornament == null)
                    continue;
                // Deactivating first hides the ornament at once, because Destroy only takes effect
                // at the end of the frame.
                ornament.SetActive(false);
                UnityEngine.Object.Destroy(ornament);
            }
            airport.Clear();
        }

        /// <summary>
        /// Items enabled at any time are skinned straight away, without waiting for the next scan.
        /// </summary>
        [HarmonyPatch(typeof(Item), "OnEnable")]
        private static class ItemEnabled
        {
            private static void Postfix(Item __instance)
            {
                Refresh(__instance);
            }
        }

        [HarmonyPatch(typeof(Luggage), "Awake")]
        private static class CaseSpawned
        {
            private static void Postfix(Luggage __instance)
            {
                Refresh(__instance);
            }
        }

        /// <summary>
        /// Opened cases are remembered so later rescans still reach them.
        /// </summary>
        [HarmonyPatch(typeof(Luggage), "OpenLuggageRPC")]
        private static class CaseOpened
        {
            private static void Postfix(Luggage __instance)
            {
                openedCases.Add(__instance);
            }
        }

        [HarmonyPatch(typeof(Luggage), "OnDestroy")]
        private static class CaseRemoved
        {
            private static void Prefix(Luggage __instance)
            {
                openedCases.Remove(__instance);
            }
        }
    }
}
