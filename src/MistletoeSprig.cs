/*
 * Runs one mounted mistletoe sprig. While in a room with mistletoe enabled, Update calls Pulse
 * every frame. On the master client, Pulse picks up to two afflicted player characters under the
 * sprig once per 512-millisecond tick and passes their view IDs to MistletoeItem.Notify. Receive
 * runs on a client for each notification. It drops stale or repeated ticks, flashes a fading green
 * point light, and lowers five statuses by PulseAmount, but only if the local character is one of
 * the two picked and still qualifies locally. OnDestroy reports the sprig to
 * MistletoeItem.MountLost.
 */
using System;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace PeakWinterEvent;

internal sealed class MistletoeSprig : MonoBehaviour
{
    /// <summary>
    /// Radius is the horizontal reach of the upright cylinder under the sprig, and Depth is its
    /// height. PulseAmount is subtracted from each status once per accepted pulse.
    /// </summary>
    private const float Radius = 1.5f, Depth = 3f, PulseAmount = .0125f;
    internal Guid Id;
    /// <summary>
    /// The -1 starts can never equal a real tick, which is always zero or more. A lastMaster of 0
    /// marks that no master has been seen yet.
    /// </summary>
    private int lastSent = -1, lastReceived = -1, lastMaster;
    private float hostReadyAt;
    private Light glow;
    private float glowUntil;
    /// <summary>
    /// CurrentTick always lies between 0 and TickMask, because a logical shift by 9 leaves 23 bits.
    /// Receive masks tick differences with this value so they wrap the same way.
    /// </summary>
    private const int TickMask = 8388607; // 2^23-1
    /// <summary>
    /// For example, a timestamp of -512 (0xFFFFFE00) yields 8388607 rather than -1.
    /// </summary>
    internal static int CurrentTick => unchecked(PhotonNetwork.ServerTimestamp >>> 9); // 512-millisecond ticks, no 32-bit sign jump

    private void OnDestroy() => MistletoeItem.MountLost(this);

    private void Update()
    {
        Pulse();
        if (glow && glow.enabled)
        {
            // The light fades linearly over the same 0.45 s window. With 0.225 s left, visibility
            // is 0.5 and intensity is 0.425. Once it reaches zero the light is disabled, and this
            // branch stops running.
            var visibility = Mathf.Clamp01((glowUntil - Time.time) / .45f);
            glow.intensity = .85f * visibility;
            glow.enabled = visibility > 0f;
        }
    }

    private void ShowPulse()
    {
        if (!glow)
        {
            // The light is built lazily on the first accepted pulse. It is parented to the sprig,
            // so it goes away with it.
            var child = new GameObject("Faerie glow");
            child.transform.SetParent(transform, false);
            child.transform.localPosition = new(0f, -0.28f, 0.19f);
            glow = child.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = new(0.161f, 1f, 0.401f);
            glow.range = 1.8f;
            glow.shadows = LightShadows.None;
        }
        glowUntil = Time.time + .45f;
        glow.intensity = .85f;
        glow.enabled = true;
    }

    internal void Pulse()
    {
        // Handoffs are tracked on every client, not just the master, so a client that later
        // becomes master still waits out the delay.
        if (!WinterLuggageItems.MistletoeEnabled || !PhotonNetwork.InRoom) return;
        var host = PhotonNetwork.MasterClient;
        if (host == null) return;
        int host_id = host.ActorNumber;
        // After a host handoff, wait for the new master to settle before pulsing. The first master
        // seen is not a handoff.
        if (lastMaster != host_id)
        {
            // For example, when the master moves from actor 1 to actor 3, the new master sends
            // nothing for 0.55 s of real time.
            if (lastMaster != 0) hostReadyAt = Time.realtimeSinceStartup + .55f;
            lastMaster = host_id;
        }
        int tick = CurrentTick;
        // lastSent allows at most one send per tick. It is set even when nobody qualifies, so the
        // search also runs only once per tick.
        if (!PhotonNetwork.IsMasterClient || lastSent == tick || Time.realtimeSinceStartup < hostReadyAt) return;

        lastSent = tick;
        SelectRecipients(out var first, out var second);
        // Nothing is sent when no character qualifies; second may still be null.
        if (first) MistletoeItem.Notify(this, tick, first, second);
    }

    // The two Scouts nearest directly underneath the sprig, by squared distance; ties go to the
    // lower PhotonView ID.
    internal void SelectRecipients(out Character first, out Character second)
    {
        first = null;
        second = null;
        // Infinite starting distances let the first qualifying character take the first slot.
        float firstDistance = float.PositiveInfinity, secondDistance = float.PositiveInfinity;
        var mistletoe = transform.position;
        foreach (Character scout in Character.AllCharacters)
        {
            // Passing the current second distance as a cutoff makes Eligible reject farther
            // characters before their status and line-of-sight checks.
            if (!Eligible(scout, mistletoe, secondDistance, out float distance)) continue;

            int scout_id = scout.photonView.ViewID;
            // first cannot be null when it is dereferenced here: an eligible distance is finite,
            // so a tie with an infinite firstDistance never happens. Example: A at 2.0 takes
            // first, B at 1.0 pushes A to second, then C at 1.0 with a lower view ID than B takes
            // first, B becomes second and A drops out.
            if (distance < firstDistance || (distance == firstDistance && scout_id < first.photonView.ViewID))
            {
                second = first;
                secondDistance = firstDistance;
                first = scout;
                firstDistance = distance;
            }
            else if (scout != first && (distance < secondDistance ||
                (distance == secondDistance && scout_id < second.photonView.ViewID)))
            {
                second = scout;
                secondDistance = distance;
            }
        }
    }

    /// <summary>
    /// These are the statuses a pulse lowers. Together with Spores, they also decide whether a
    /// character counts as afflicted.
    /// </summary>
    private static readonly CharacterAfflictions.STATUSTYPE[] LanternStatuses =
    [
        CharacterAfflictions.STATUSTYPE.Cold, CharacterAfflictions.STATUSTYPE.Injury,
        CharacterAfflictions.STATUSTYPE.Poison, CharacterAfflictions.STATUSTYPE.Drowsy,
        CharacterAfflictions.STATUSTYPE.Hot,
    ];

    private static bool Eligible(Character scout, Vector3 origin, float maxDistanceSquared,
        out float distance)
    {
        distance = 0f;
        if (!scout || !scout.data || !scout.photonView || !scout.gameObject.activeInHierarchy ||
            !scout.IsPlayerControlled || scout.IsGhost || scout.data.dead ||
            scout.data.isSkeleton || scout.statusesLocked ||
            scout.refs == null || !scout.refs.ragdoll || !scout.refs.afflictions ||
            !scout.refs.ragdoll.partDict.TryGetValue(BodypartType.Torso, out var torso) || !torso)
            return false;

        var scout_torso = torso.transform.position;
        var offset = origin - scout_torso;
        // The torso must be strictly below the sprig, no more than Depth lower, and within Radius
        // horizontally. Example: a torso 1 m down and 1 m sideways passes (1 ≤ 2.25), and its
        // distance is 2.
        if (offset.y <= 0f || offset.y > Depth ||
            offset.x * offset.x + offset.z * offset.z > Radius * Radius) return false;
        distance = offset.sqrMagnitude;
        if (distance > maxDistanceSquared) return false; // can't beat the current top 2

        var afflictions = scout.refs.afflictions;
        // Spores makes a character eligible, but a pulse never lowers it, since it is not in
        // LanternStatuses.
        bool afflicted = afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Spores) > 0f;
        if (!afflicted)
            foreach (var status in LanternStatuses)
                if (afflictions.GetCurrentStatus(status) > 0f) { afflicted = true; break; }
        // Environment only, never another Character's collider.
        return afflicted && !Physics.Linecast(origin, scout_torso, HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap), QueryTriggerInteraction.Ignore);
    }

    internal void Receive(int tick, int firstId, int secondId)
    {
        // Accept a tick at most three ticks old (or one ahead of the local clock), and only if it is
        // newer than the last one received.
        int age = unchecked(CurrentTick - tick & TickMask),
            forward = unchecked(tick - lastReceived & TickMask);
        if (!WinterLuggageItems.MistletoeEnabled || tick < 0 || tick > TickMask||
            age > 3 && age != TickMask ||
            lastReceived >= 0 &&
            (forward == 0 || forward > TickMask >> 1)) return;
        // Every client that accepts the tick records it and shows the flash, even if it is not a
        // recipient.
        lastReceived = tick;
        ShowPulse();

        var scout = Character.localCharacter;
        // Only the character's owner applies the effect. Eligibility is checked again against its
        // own view of position and statuses, with no distance cap.
        if (!scout || !scout.photonView || !scout.photonView.IsMine ||
            scout.photonView.ViewID != firstId && scout.photonView.ViewID != secondId ||
            !Eligible(scout, transform.position, float.PositiveInfinity, out _)) return;

        var afflictions = scout.refs.afflictions;
        foreach (var status in LanternStatuses)
            afflictions.SubtractStatus(status, PulseAmount, false, false);
    }
}
