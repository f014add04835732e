/*
 * Animates the child pieces of a broken snowman for 0.92 seconds and then destroys the object.
 * Begin snapshots each child's local pose and gives it a random drift and spin, Update rebuilds
 * every piece from that snapshot each frame, and a static set of live instances lets Clear remove
 * any that are still running.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = System.Random;

#nullable enable
namespace PeakWinterEvent;

/// <summary>Local crumble animation for the pieces of a broken snowman.</summary>
internal sealed class SnowmanCrumble : MonoBehaviour
{
    /// <summary>
    /// Every instance between Begin and its destruction; Clear uses it to remove them all at once.
    /// </summary>
    private static readonly HashSet<SnowmanCrumble> active = [];
    private Piece[] pieces;
    private Vector3 axis;
    private float age;

    internal void Begin(Random random)
    {
        active.Add(this);
        pieces = new Piece[transform.childCount];
        var outward = Quaternion.Euler(0f, random.Next(360), 0f) * Vector3.forward;
        // Horizontal axis perpendicular to the outward direction, so the pieces tip over away from
        // the centre.
        axis = Vector3.Cross(Vector3.up, outward);
        for (int index = 0; index < pieces.Length; index++)
        {
            var part = transform.GetChild(index);
            var scatter = Quaternion.Euler(0f, random.Next(360), 0f) * Vector3.forward;
            pieces[index] = new Piece
            {
                Part = part,
                Position = part.localPosition,
                Scale = part.localScale,
                Rotation = part.localRotation,
                Spin = random.Next(-65, 66),
                Drift = outward * (0.12f + 0.46f * part.localPosition.y)
                        + scatter * Mathf.Lerp(0.08f, 0.69f, (float)random.NextDouble())
            };
        }
    }

    private void Update()
    {
        age += Time.deltaTime;
        if (age >= 0.92f)
        {
            Destroy(gameObject);
            return;
        }

        // Ease-out over the first 0.68 seconds; the shrink runs from 0.57 seconds to 0.92, so
        // pieces reach zero size just as the object is destroyed.
        float expanding = 1f - Mathf.Pow(1f - Mathf.Clamp01(age / 0.68f), 2f);
        float shrinking = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.57f, 0.92f, age));
        foreach (var piece in pieces)
        {
            // A short hop and then a fall, floored at 0.035: a piece starting at 0.5 is at about
            // 0.098 after 0.3 seconds.
            float height = Mathf.Max(0.035f, piece.Position.y + age * 0.22f - age * age * 5.2f);
            var position = piece.Position + piece.Drift * expanding;
            position.y = height;
            piece.Part.SetLocalPositionAndRotation(position,
                Quaternion.AngleAxis(age * (75f + piece.Spin), axis) * piece.Rotation);
            piece.Part.localScale = piece.Scale * shrinking;
        }
    }

    private void OnDestroy()
    {
        active.Remove(this);
    }

    internal static void Clear()
    {
        foreach (var snowman in active)
        {
            if (!snowman) continue;
            // Deactivating hides each object at once, because Destroy only takes effect later in
            // the frame.
            snowman.gameObject.SetActive(false);
            Destroy(snowman.gameObject);
        }
        active.Clear();
    }

    private struct Piece
    {
        internal Transform Part;
        internal Vector3 Position;
        internal Vector3 Scale;
        internal Vector3 Drift;
        internal Quaternion Rotation;
        internal float Spin;
    }
}
