/*
 * Plays a timed 0.75 s sweep: each LateUpdate advances the clock, spins the visual body about the
 * vertical axis, and redraws four cubic-curve tentacles in a frame that turns with it. The
 * component destroys itself when the time runs out, and OnDestroy restores the body's rotation and
 * removes the lines.
 */
using UnityEngine;

namespace LoreAccurateDemigods
{
    // Four tentacles sweep a full circle around the caster's body —
    // rising, arcing, retracting — while the body turns with them and
    // settles back to its own rotation once the cast ends.
    [DefaultExecutionOrder(10006)]
    internal class TentacleSweepFx : MonoBehaviour
    {
        public const float Duration = 0.75f;
        /// <summary>
        /// StrikeAt is public and is not read within this class.
        /// </summary>
        public const float StrikeAt = 0.36f;

        private const float Emerge = 0.12f;
        private const float Retract = 0.18f;
        private const int Points = 22;

        private static readonly Vector2[] Layout =
        {
            new Vector2(-1f, 1.45f), new Vector2(1f, 1.45f),
            new Vector2(-1f, 1.10f), new Vector2(1f, 1.10f)
        };

        private Transform visual;
        private Quaternion visualRotation;
        private LineRenderer[] lines;
        private float time;

        private void Awake()
        {
            var body = GetComponent<Player>()?.GetVisual();
            visual = body ? body.transform : null;
            if (visual) visualRotation = visual.localRotation;

            var width = new AnimationCurve(
                new Keyframe(0f, 1f), new Keyframe(0.6f, 0.7f),
                new Keyframe(1f, 0.2f));
            lines = new LineRenderer[Layout.Length];
            for (var i = 0; i < lines.Length; i++)
            {
                var line = Combat.CreateLine(transform, "tentacle_sweep", Points);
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
            // The component destroys itself once the clock reaches the end. OnDestroy then
            // restores the pose.
            time += Time.deltaTime;
            if (time >= Duration)
            {
                Destroy(this);
                return;
            }
            var u = time / Duration;
            // One full turn, ease-in-out so the body and the limbs
            // accelerate together.
            var eased = 0.5f - 0.5f * Mathf.Cos(Mathf.PI * u);
            var angle = 360f * eased;
            // The sideways bow peaks at mid-sweep and is zero at both ends.
            var bulge = Mathf.Sin(Mathf.PI * u);

            if (visual != null)
                visual.localRotation = Quaternion.Euler(0f, angle, 0f)
                    * visualRotation;

            // The layout frame turns with the body, while up stays world up so the tentacles do
            // not tilt.
            var pose = transform.rotation * Quaternion.Euler(0f, angle, 0f);
            var up = Vector3.up;
            var fwd = pose * Vector3.forward;
            var right = pose * Vector3.right;
            var center = transform.position;
            // Tentacles grow over 0.12 s and start retracting at 0.57 s. Retracting for 0.18 s
            // brings them to zero at exactly 0.75 s, the full duration.
            var extend = time < Emerge
                ? Mathf.SmoothStep(0f, 1f, time / Emerge)
                : time > 0.57f
                    ? 1f - Mathf.SmoothStep(0f, 1f,
                        (time - 0.57f) / Retract)
                    : 1f;
            for (var i = 0; i < lines.Length; i++)
            {
                var side = Layout[i].x;
                // The upper pair (indices 0 and 1) ends higher at the tip and the middle control
                // point.
                var apex = i < 2;
                var shoulders = center + up * Layout[i].y - fwd * 0.15f
                    + right * (side * 0.15f);
                var bow = 0.9f * bulge;
                // Tips sit 2.7 behind the turning frame, so they trail behind the body as it
                // spins.
                var tip = center + up * (apex ? 1.0f : 0.6f) - fwd * 2.7f
                    + right * (side * 1.0f + bow);
                var p0 = shoulders;
                var p1 = shoulders - fwd * 0.5f + up * 0.3f
                    + right * (side * 0.6f);
                var p2 = center - fwd * 1.6f + right * (side * 0.95f + bow * 0.6f)
                    + up * (apex ? 1.3f : 0.9f);
                for (var j = 0; j < Points; j++)
                    lines[i].SetPosition(j,
                        Bezier(p0, p1, p2, tip, extend * j / (Points - 1f)));
            }
        }

        private static Vector3 Bezier(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float u)
        {
            var i = 1f - u;
            return i * i * i * a + 3f * i * i * u * b + 3f * i * u * u * c + u * u * u * d;
        }

        private void OnDestroy()
        {
            // The lines check guards against a partly built component.
            if (visual != null) visual.localRotation = visualRotation;
            if (lines != null)
                foreach (var line in lines)
                    if (line != null) Destroy(line.gameObject);
        }
    }
}
