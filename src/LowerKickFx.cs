/*
 * Draws two tentacles that strike the ground in front of the caster within a fixed 0.65 s timeline
 * and then removes itself. Awake finds the ground points once and builds the lines. Each
 * LateUpdate moves the tips along a curve to those points, holds them, and shrinks the curves
 * before the component destroys itself.
 */
using UnityEngine;

namespace LoreAccurateDemigods
{
    // Two tentacles swing forward and strike the ground ahead of the
    // caster, hold there, then retract.
    internal class LowerKickFx : MonoBehaviour
    {
        public const float Duration = 0.65f;
        /// <summary>
        /// StrikeAt is public and also marks the moment the tips land.
        /// </summary>
        public const float StrikeAt = 0.22f;

        private const float HoldEnd = 0.4f;
        private const int Points = 18;
        private const float MaxStretch = 4f;

        /// <summary>
        /// Strike points are fixed when the component is created and do not follow the caster
        /// afterward.
        /// </summary>
        private readonly Vector3[] ground = new Vector3[2];
        private LineRenderer[] lines;
        private float time;

        private void Awake()
        {
            var t = transform;
            var mask = LayerMask.GetMask("Default", "static_solid",
                "Default_small", "piece", "terrain");
            var width = new AnimationCurve(
                new Keyframe(0f, 1f), new Keyframe(0.6f, 0.75f),
                new Keyframe(1f, 0.3f));
            lines = new LineRenderer[2];
            for (var i = 0; i < 2; i++)
            {
                var side = i == 0 ? -1f : 1f;
                var target = t.position + t.forward * 1.25f + t.right * (side * 0.35f);
                // The ray starts 1.5 above and runs 4 down, finding ground from 1.5 above to 2.5
                // below the target and ignoring triggers. A miss keeps the flat target point.
                ground[i] = Physics.Raycast(target + Vector3.up * 1.5f, Vector3.down,
                        out var hit, 4f, mask,
                        QueryTriggerInteraction.Ignore)
                    ? hit.point : target;
                var line = Combat.CreateLine(transform, "tentacle_kick", Points);
                TentacleFx.Solid(line);
                line.textureMode = LineTextureMode.Tile;
                line.textureScale = new Vector2(2f, 1f);
                line.widthCurve = width;
                line.widthMultiplier = 0.42f;
                line.numCornerVertices = 2;
                line.alignment = LineAlignment.View;
                lines[i] = line;
            }
        }

        private void LateUpdate()
        {
            time += Time.deltaTime;
            if (time >= Duration)
            {
                Destroy(this);
                return;
            }
            var t = transform;
            var up = Vector3.up;
            var fwd = t.forward;
            var right = t.right;
            var center = t.position;
            // The tentacles are fully drawn until 0.4 s, then smoothly shrink to nothing by 0.65
            // s, the full duration.
            var extend = time < HoldEnd
                ? 1f
                : 1f - Mathf.SmoothStep(0f, 1f, (time - HoldEnd) / (Duration - HoldEnd));
            for (var i = 0; i < 2; i++)
            {
                var side = i == 0 ? -1f : 1f;
                var shoulder = center + up * 1.1f - fwd * 0.15f + right * (side * 0.15f);
                var bow = shoulder + up * 0.7f + fwd * 0.5f + right * (side * 0.55f);
                // The squared progress makes the tip accelerate into the ground. For example, at
                // 0.11 s (halfway) u is 0.25.
                var tip = time < StrikeAt
                        ? Quadratic(shoulder - fwd * 0.3f, bow, ground[i],
                            time / StrikeAt * (time / StrikeAt))
                        : ground[i];
                // This keeps the tentacle within 4 units when the caster has moved away from the
                // fixed strike points.
                tip = shoulder + Vector3.ClampMagnitude(tip - shoulder, MaxStretch);
                var p0 = shoulder;
                var p1 = shoulder - fwd * 0.3f + up * 0.2f + right * (side * 0.6f);
                var p2 = Vector3.Lerp(shoulder, tip, 0.55f) + up * 0.5f
                    + right * (side * 0.3f);
                for (var j = 0; j < Points; j++)
                    lines[i].SetPosition(j,
                        Bezier(p0, p1, p2, tip, extend * j / (Points - 1f)));
            }
        }

        private static Vector3 Quadratic(Vector3 a, Vector3 b, Vector3 c, float u)
        {
            var i = 1f - u;
            return i * i * a + 2f * i * u * b + u * u * c;
        }

        private static Vector3 Bezier(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float u)
        {
            var i = 1f - u;
            return i * i * i * a + 3f * i * i * u * b + 3f * i * u * u * c + u * u * u * d;
        }

        /// <summary>
        /// Removes the line objects that Awake created under this transform.
        /// </summary>
        private void OnDestroy()
        {
            if (lines != null)
                foreach (var line in lines)
                    if (line != null) Destroy(line.gameObject);
        }
    }
}
