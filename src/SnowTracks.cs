/*
 * Decides where players leave snow prints and passes each one to SnowTrackMarks. Apply enables
 * sampling only in loaded scenes named WilIsland or starting with Level_. Each Tick walks the
 * character list round-robin under a credit budget, samples in-range players, then ticks the
 * marks. Sample lays alternating boot prints from hip movement, plus a pair of palm prints at a
 * ledge after a climb ends. Harmony patches supply footstep cues, ledge tops and climb releases,
 * and drop destroyed characters.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Scripting;

namespace PeakWinterEvent;

internal static class SnowTracks
{
    static Scene scene;
    static PhysicsScene physics;
    static Boolean enabled;
    static readonly Dictionary<Character, Trail> trails = new(16);
    /// <summary>
    /// cursor persists across frames so sampling resumes where the last frame stopped. credit is
    /// the number of stamps currently allowed.
    /// </summary>
    static Int32 cursor;
    static Int32 segment;
    static Single credit;
    const Int32 Burst = 6;
    const Single Range = 110.0F;

    /// <summary>
    /// Per-character state, kept until the character is destroyed, the segment changes or Reset
    /// runs.
    /// </summary>
    sealed class Trail
    {
        /// <summary>
        /// Hip position at the last print or baseline.
        /// </summary>
        internal Vector3 lastStep;
        /// <summary>
        /// Recorded ledge point, plus the flat unit direction from the wall into the ledge.
        /// </summary>
        internal Vector3 lip;
        internal Vector3 inward;
        internal Vector3 lastPalms;
        internal Single sampleAt;
        internal Single stepAt;
        /// <summary>
        /// A value far in the past means no ledge top has been seen recently.
        /// </summary>
        internal Single topAt = -10.0F;
        internal Single mantleUntil;
        internal Single clearOfPalmsAt;
        internal Boolean grounded;
        /// <summary>
        /// Set by a footstep sound; it shortens the stride needed for the next print.
        /// </summary>
        internal Boolean cue;
        internal Boolean left;
        internal Boolean sawTop;
    }

    internal static void Apply(Scene current, Boolean on)
    {
        // Reset runs first, so a disabled or non-matching scene is left with no trails or prints.
        Reset();
        if (!on || !current.isLoaded || (current.name != "WilIsland" && !current.name.StartsWith("Level_", StringComparison.Ordinal))) return;
        scene = current;
        physics = current.GetPhysicsScene();
        enabled = true;
    }

    internal static void Reset()
    {
        enabled = false;
        segment = -1;
        cursor = 0;
        credit = Burst;
        trails.Clear();
        TrackSurface.ForgetContacts();
        SnowTrackMarks.Clear();
    }

    internal static void Tick()
    {
        if (!enabled) return;
        if (!scene.isLoaded)
        {
            Reset();
            return;
        }

        if (MapHandler.ExistsAndInitialized)
        {
            Int32 current = (Byte)MapHandler.CurrentSegmentNumber;
            if (current != segment)
            {
                // The first segment seen after Reset (segment -1) is only recorded. Later changes
                // drop every trail and print.
                if (segment != -1)
                {
                    trails.Clear();
                    TrackSurface.ForgetContacts();
                    SnowTrackMarks.Clear();
                }
                segment = current;
            }
        }

        Character local = Character.observedCharacter;
        // With no usable observed character, nothing is sampled, but existing prints still age and
        // fade.
        if (!local || local.refs == null || !local.refs.hip) { SnowTrackMarks.Tick(Snowfall.IsFalling || DayNightManager.instance && DayNightManager.instance.snowstormWindFactor > 0.1F); return; }

        // Sample a few players per frame in turn, limited to those within
        // range of the observed character.
        Vector3 origin = local.refs.hip.transform.position;
        List<Character> all = Character.AllCharacters;
        Int32 count = all.Count;
        // Credit refills at 60 per second up to Burst, and each Stamp spends one. For example, at
        // 30 frames per second each frame adds 2.
        credit = Mathf.Min(Burst, credit + Time.deltaTime * 60.0F);
        Single tick = Time.time;
        // Visits each character at most once per frame and stops as soon as credit falls below 1.
        for (Int32 n = 0; n < count && credit >= 1.0F; n++, cursor++)
        {
            if (cursor >= count) cursor = 0;
            Character scout = all[cursor];
            if (!scout || !scout.IsPlayerControlled || scout.refs == null || !scout.refs.hip || !scout.data) continue;
            trails.TryGetValue(scout, out Trail trail);
            if (trail != null && tick < trail.sampleAt) continue;

            Vector3 hip = scout.refs.hip.transform.position;
            // Out-of-range or inactive players lose their baseline and mantle window and are
            // checked again after 0.4 s.
            if ((hip - origin).sqrMagnitude > Range * Range || !scout.isActiveAndEnabled)
            {
                if (trail != null) trail.grounded = trail.cue = false;
                if (trail != null)
                {
                    trail.mantleUntil = 0.0F;
                    trail.sampleAt = tick + 0.4F;
                }
                continue;
            }

            if (trail == null)
                trails.Add(scout, trail = new());
            Sample(scout, trail, hip, tick);
        }

        SnowTrackMarks.Tick(Snowfall.IsFalling || DayNightManager.instance && DayNightManager.instance.snowstormWindFactor > 0.1F);
    }

    /// <summary>
    /// Each call either stamps the pending palm prints or considers one boot print, and it
    /// schedules the next sample 0.09 s later.
    /// </summary>
    static void Sample(Character scout, Trail trail, Vector3 hip, Single now)
    {
        CharacterData data = scout.data;
        trail.sampleAt = now + 0.09F;
        if (
            !data.fullyConscious ||
            data.isCarried ||
            data.carrierCondor ||
            data.fallSeconds > 0.0F ||
            data.currentClimbHandle ||
            data.isClimbingAnything ||
            !data.isGrounded ||
            data.isJumping
        )
        {
            trail.grounded = trail.cue = false;
            // Only losing consciousness, being carried or climbing cancels a pending mantle. A
            // jump or fall leaves it to expire.
            if (!data.fullyConscious || data.isCarried || data.isClimbingAnything) trail.mantleUntil = 0.0F;
            return;
        }

        if (trail.mantleUntil > 0.0F)
        {
            if (now <= trail.mantleUntil)
            {
                if (!scout.refs.animator || !data.isInWater)
                {
                    // Wait until there is credit for both palms.
                    if (credit < 2.0F)
                    {
                        // Being due again now means the next frame's visit retries, rather than
                        // waiting 0.09 s.
                        trail.sampleAt = now;
                        return;
                    }
                    Hands(trail, data.groundPos, now);
                }
            }
            // The window is used up whether or not the palms stamped.
            trail.mantleUntil = 0.0F;
        }

        Vector3 delta = hip - trail.lastStep;
        Single drop = delta.y;
        delta.y = 0.0F;
        Single squared = delta.sqrMagnitude;
        // Falls and large jumps in position become a fresh baseline.
        if (!trail.grounded || squared > 3.5F * 3.5F || Mathf.Abs(drop) > 1.4F)
        {
            trail.grounded = true;
            trail.cue = false;
            trail.lastStep = hip;
            return;
        }

        // Flat stride needed is 0.43 after a footstep cue, otherwise 1.12 when sprinting or 0.83
        // when walking, with at least 0.21 s between prints.
        Single need = trail.cue ? 0.43F : data.isSprinting ? 1.12F : 0.83F;
        if (now < trail.stepAt || squared < need * need || credit < 1.0F)
            return;

        Vector3 forward = data.lookDirection_Flat;
        forward.y = 0.0F;
        // Without a usable look direction, the flat movement direction is used.
        if (forward.sqrMagnitude < 0.01F) forward = delta;
        forward.Normalize();
        // Cross(up, forward) points right, so a left print sits 0.14 to the left of the hip. It
        // then drops to the ground height.
        Vector3 point = hip + Vector3.Cross(Vector3.up, forward) * (trail.left ? -0.14F : 0.14F);
        point.y = data.groundPos.y;

        // Do not stamp the boots through the very prints left by palms a
        // fraction of a metre away.
        if (now >= trail.clearOfPalmsAt || (point - trail.lastPalms).sqrMagnitude >= 0.56F * 0.56F)
            if ((!scout.refs.animator || !data.isInWater) && Stamp(point, forward, false, trail.left))
                trail.left = !trail.left;
        // The baseline and timer advance even when no print was made.
        trail.lastStep = hip;
        trail.stepAt = now + 0.21F;
        trail.cue = false;
    }

    /// <summary>
    /// Places two palm prints on the recorded lip if the ground under the player lies within 1.5
    /// flat and a small height band of it.
    /// </summary>
    static void Hands(Trail trail, Vector3 ground, Single now)
    {
        Vector3 flat = ground - trail.lip;
        Single drop = flat.y;
        flat.y = 0.0F;
        // Only a ledge just recorded from the climber's own contacts counts.
        if (flat.sqrMagnitude > 1.5F * 1.5F || drop < -0.35F || drop > (trail.sawTop ? 0.7F : 1.05F))
            return;

        Single reach = Vector3.Dot(flat, trail.inward);
        // With a seen top, the player may be no more than 0.28 behind the lip. Otherwise the
        // player must be at least 0.025 past it and no more than 0.14 below it.
        if (trail.sawTop ? reach < -0.28F : drop < -0.14F || reach < 0.025F)
            return;

        Vector3 point = trail.lip + trail.inward * (trail.sawTop ? 0.18F : 0.31F);
        point.y = ground.y;
        Vector3 apart = Vector3.Cross(Vector3.up, trail.inward) * 0.19F;
        // The non-short-circuit | tries both palms, so both spend credit.
        Boolean stamped = Stamp(point - apart, trail.inward, true, true) | Stamp(point + apart, trail.inward, true, false);

        // Palms that landed keep the next boot print from stamping over them.
        if (stamped)
        {
            trail.lastPalms = point;
            trail.clearOfPalmsAt = now + 1.5F;
        }
    }

    /// <summary>
    /// Spends one credit even on failure. The ray starts 0.43 above the point and runs 0.87 down,
    /// so it finds surfaces up to 0.44 below it.
    /// </summary>
    static Boolean Stamp(Vector3 point, Vector3 forward, Boolean hand, Boolean left)
    {
        credit -= 1.0F;
        if (!physics.Raycast(point + Vector3.up * 0.43F, Vector3.down, out RaycastHit hit, 0.87F, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
            return false;

        // Only hits accepted by SnowSurfaces produce a print.
        if (!SnowSurfaces.TryTrackContact(ref hit))
            return false;

        SnowTrackMarks.Add(hit.point, hit.normal, forward, hand, left);
        return true;
    }

    [HarmonyPatch(typeof(FootStepPlayer), "PlayStep")]
    static class Footfall
    {
        /// <summary>
        /// Flags a footstep for characters that already have a trail.
        /// </summary>
        static void Postfix(FootStepPlayer __instance)
        {
            Character scout = __instance.character;
            if (enabled && scout && trails.TryGetValue(scout, out Trail trail)) trail.cue = true;
        }
    }

    // Remembers the top of a ledge a climber reaches.
    [HarmonyPatch(typeof(CharacterClimbing), "CheckFallDamage")]
    static class Ledge
    {
        static void Prefix(CharacterClimbing __instance, RaycastHit hit)
        {
            Character scout = __instance.character;
            // Only fairly upward-facing hits (normal y of at least 0.62) while climbing count as a
            // ledge top.
            if (!enabled || !scout || !scout.data.isClimbing || hit.normal.y < 0.62F) return;
            if (!trails.TryGetValue(scout, out Trail trail)) return;
            trail.topAt = Time.time;
            trail.lip = hit.point;
        }
    }

    // When a climber lets go of a wall, arms a short window in which palm
    // prints may be left at the ledge.
    [HarmonyPatch(typeof(CharacterClimbing), "StopClimbingRpc")]
    static class ReleasedWall
    {
        static void Prefix(CharacterClimbing __instance, out Boolean __state)
        {
            // Records whether the character was climbing before the release ran.
            __state = enabled && __instance.character && __instance.character.data.isClimbing;
        }

        static void Postfix(CharacterClimbing __instance, Boolean __state)
        {
            Character scout = __instance.character;
            // Continues only if climbing actually stopped during this call.
            if (!__state || scout.data.isClimbing || !trails.TryGetValue(scout, out Trail trail)) return;
            Single now = Time.time;
            // A top recorded less than 0.25 s before letting go is kept as the lip; otherwise the
            // climb position becomes the lip.
            trail.sawTop = now - trail.topAt < 0.25F;
            if (!trail.sawTop) trail.lip = scout.data.climbPos;
            trail.topAt = -10.0F;

            Vector3 facing = -scout.data.climbNormal;
            facing.y = 0.0F;
            // A wall normal that is nearly vertical gives no usable inward direction, so no mantle
            // window opens.
            if (facing.sqrMagnitude < 0.04F) return;
            trail.inward = facing.normalized;
            // Palm prints may be stamped for 1.15 s after the release.
            trail.mantleUntil = now + 1.15F;
        }
    }

    [HarmonyPatch(typeof(Character), "OnDestroy")]
    static class Left
    {
        static void Prefix(Character __instance)
        {
            trails.Remove(__instance);
        }
    }
}
