/*
 * Animates 150 snowflakes on a UI graphic by regenerating its mesh every frame from unscaled time.
 * Each flake keeps a spawn point in a small 3D volume and moves toward the viewer while falling.
 * OnPopulateMesh projects each flake by dividing by its depth, sizes it with a sine over its
 * lifetime, culls it against the rect and emits one rotated textured quad. Flakes older than the
 * lifetime are re-seeded in place.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PeakWinterEvent;

// Falling snow drawn as spinning quads in perspective, rebuilt every frame.
internal sealed class WinterTitleSnow : RawImage
{
    private const int Count = 150;
    private const float Lifetime = 10f;
    private const float Bottom = 14.63f;
    private const float Spread = 10f;
    private const float Depth = 27.5f;
    private const float Approach = 0.851f;
    private const float NearPlane = 0.25f;
    private const float Stamp = 0.25f;
    private const float AmplitudePerSecond = 0.314159f;
    private const float Dust = 0.45f;
    private const float Speed = 4.927f;
    private const float Sway = 0.4f;
    private static readonly Color StartTint = new Color(0.796f, 0.923f, 0.953f);
    private static readonly Color EndTint = new Color(0.981f, 0.981f, 0.981f);

    private struct Flake
    {
        internal float x, y, z, born, spin, phase;
        internal Color32 color;
    }

    private readonly Flake[] flakes = new Flake[Count];
    /// <summary>
    /// A constant seed makes the flake pattern repeat identically on every run.
    /// </summary>
    private readonly System.Random random = new System.Random(Count);

    protected override void Awake()
    {
        base.Awake();
        for (int index = 0; index < flakes.Length; index++)
        {
            // Birth times are spread over the last lifetime, so the screen starts already
            // populated.
            Seed(index, Time.unscaledTime - Lifetime * Next());
        }
    }

    private float Next() => (float)random.NextDouble();

    private void Seed(int index, float born)
    {
        // x spans plus or minus 27.5, y is Bottom plus or minus Spread / 2, z lies in [0, Depth),
        // spin lies in [-1.4, 0.78) radians per second, and the tint falls between the two
        // colours.
        flakes[index] = new Flake
        {
            x = (Next() - 0.5f) * 55f,
            y = Bottom + (Next() - 0.5f) * Spread,
            z = Next() * Depth,
            born = born,
            phase = Next() * 6.2832f,
            spin = Next() * 2.18f - 1.4f,
            color = Color.Lerp(StartTint, EndTint, Next()),
        };
    }

    /// <summary>
    /// Marks the mesh dirty each frame so OnPopulateMesh rebuilds it with the new time.
    /// </summary>
    private void Update() => SetVerticesDirty();

    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        Rect view = rectTransform.rect;
        Vector2 origin = view.center;
        float scale = view.height * 0.714074f;
        float now = Time.unscaledTime;
        for (int index = 0; index < flakes.Length; index++)
        {
            float age = now - flakes[index].born;
            if (age >= Lifetime)
            {
                // The excess age is kept: a flake born 12 s ago is re-seeded as born 2 s ago.
                age = Mathf.Repeat(age, Lifetime);
                Seed(index, now - age);
            }
            Flake flake = flakes[index];
            // Flakes approach at Approach units per second and are dropped once nearer than
            // NearPlane, which also keeps the division below away from zero.
            float depth = flake.z - age * Approach;
            if (depth < NearPlane)
            {
                continue;
            }
            float stamp = scale / depth;
            // age * 0.314159 runs from 0 to about 3.14 over the 10 s life, so the sine rises to 1
            // at age 5 and falls back toward 0; size is capped at 15% of the rect height.
            float size = Mathf.Min(view.height * 0.15f,
                stamp * Stamp * Mathf.Sin(age * AmplitudePerSecond));
            if (size < Dust)
            {
                continue;
            }
            float sceneY = origin.y + (flake.y - age * Speed) * stamp;
            if (sceneY + size < view.yMin || sceneY - size > view.yMax)
            {
                continue;
            }
            // Sideways sway has a period of about 6.28 s, offset per flake by its phase.
            float sceneX = origin.x + (flake.x + Mathf.Sin(age + flake.phase) * Sway) * stamp;
            if (sceneX + size < view.xMin || sceneX - size > view.xMax)
            {
                continue;
            }

            var center = new Vector2(sceneX, sceneY);
            float angle = flake.phase + flake.spin * age;
            // axis and cross are perpendicular half-extents, so the corners form a square of side
            // 2 * size turned by angle, with UVs covering the whole texture.
            var axis = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * size;
            var cross = new Vector2(-axis.y, axis.x);
            int first = mesh.currentVertCount;
            mesh.AddVert(center - axis - cross, flake.color, Vector2.zero);
            mesh.AddVert(center - axis + cross, flake.color, Vector2.up);
            mesh.AddVert(center + axis + cross, flake.color, Vector2.one);
            mesh.AddVert(center + axis - cross, flake.color, Vector2.right);
            mesh.AddTriangle(first, first + 1, first + 2);
            mesh.AddTriangle(first + 2, first + 3, first);
        }
    }
}
