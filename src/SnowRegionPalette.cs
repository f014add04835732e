/*
 * Declares shared enumerations: two plain lists of routes and regions with implicit values from
 * zero, and a bit-flag set of winter features that callers combine and test with bitwise
 * operators.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using PEAKLib.Items;
using PEAKLib.UI;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.ControllerSupport;
using Zorro.Core;

namespace PeakWinterEvent;

internal enum PileRoute { Shore, Second, Third, Caldera, Kiln, Gloom, Temple, Void }

internal enum SnowRegion { Shore, Tropics, Roots, Mesa, Summit, SummitHold, Caldera, Gloom, VoidShore, Citadel, GloomPeak }

/// <summary>
/// Each single feature sits on its own bit, so any subset fits in one int and ToString prints a set
/// as comma-separated names.
/// </summary>
[Flags]
internal enum WinterFeatures
{
    None = 0,
    ChristmasAirport = 1 << 0,
    SnowTerrain = 1 << 1,
    FallingSnow = 1 << 2,
    HolidayPiles = 1 << 3,
    GiftLuggage = 1 << 4,
    BingBongHat = 1 << 5,
    IdolHat = 1 << 6,
    ExpandedBiomes = 1 << 7,
    WinterReskins = 1 << 8,
    CampfireLights = 1 << 9,
    Snowmen = 1 << 10,
    CustomWinterItems = 1 << 11,
    ChristmasVoid = 1 << 12,
    CapybaraSprings = 1 << 13,
    AlpineWind = 1 << 14,
    ScoutTracks = 1 << 15,
    /// <summary>
    /// OriginalWinterUpdate covers bits 0 to 6; All adds the other nine, so every bit from 0 to 15
    /// is set (value 65535).
    /// </summary>
    OriginalWinterUpdate = ChristmasAirport | SnowTerrain | FallingSnow | HolidayPiles | GiftLuggage | BingBongHat | IdolHat,
    All = OriginalWinterUpdate | ExpandedBiomes | WinterReskins | CampfireLights | Snowmen | CustomWinterItems | ChristmasVoid | CapybaraSprings | AlpineWind | ScoutTracks,
}
