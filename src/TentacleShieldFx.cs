/*
 * Draws four tapering tentacles around the player this component sits on. Each late frame it reads
 * a shield state and a hit count: straight from NjordTentacleShield for the local player, and from
 * the ZDO for anyone else. The state moves a grow value towards 1 or 0, a change into state 2
 * starts a recoil that pulls the tips away before dropping them, and a rise in the hit count
 * starts a flinch. Draw bends each tentacle as a cubic Bezier from a fixed anchor through three
 * sprung control points, and Build and Drop create and destroy the line renderers only when they
 * are needed.
 */
using UnityEngine;

namespace LoreAccurateDemigods
{
    /// <summary>Four guard tentacles on Njord's body: they reach out and hover around him.</summary>
    internal class TentacleShieldFx : MonoBehaviour
    {
        // Back pair and side pair, just above his shoulders.
        private static readonly Vector2[] Layout =
        {
            new Vector2(-1f, 1.45f), new Vector2(1f, 1.45f),
            new Vector2(-1f, 1.10f), new Vector2(1f, 1.10f),
        };
        /// <summary>
        /// Vertices per line. Draw spreads them from u 0 up to u reach along the curve.
        /// </summary>
        private const int Points = 20;
        // 0.15s is one network update, giving it through a peer's interpolation.
        private const float GrowTime = 0.15f;
        private const float RetractTime = 0.25f;
        /// <summary>
        /// The recoil spends its first half pulling the tips across to the side, and its second
        /// half shrinking the reach to nothing.
        /// </summary>
        private const float RecoilTime = 0.45f;
        private const float FlinchTime = 0.25f;

        private Player player;
        private ZNetView view;
        private LineRenderer[] lines;
        private float nextRead;
        /// <summary>
        /// The last state seen. It carries a remote player's value over between ZDO reads and lets
        /// the change into state 2 be caught.
        /// </summary>
        private int state;
        /// <summary>
        /// The last hit count acted on. Only an increase flinches.
        /// </summary>
        private int hitsShown;
        private float grow;
        /// <summary>
        /// -1 means no recoil is running. From 0 up, it is the seconds into the recoil.
        /// </summary>
        private float recoil = -1f;
        private float flinch;

        // Each point is its own spring, so they settle a beat apart. Stiffer
        // near the root, so the tip seems to hang back a little.
        private static readonly float[] Stiffness = { 320f, 170f, 110f };
        private const float Damping = 0.6f;
        private const float MaxLag = 0.7f;
        /// <summary>
        /// Three sprung points per tentacle: start at i*3, curl at i*3+1 and the tip at i*3+2.
        /// </summary>
        private readonly Vector3[] bendPos = new Vector3[Layout.Length * 3];
        private readonly Vector3[] bendVel = new Vector3[Layout.Length * 3];
        /// <summary>
        /// Stays false until the first Draw after a Build, so the springs start on their targets
        /// rather than flying in from wherever they were last.
        /// </summary>
        private bool springsSet;
        private FrostArmsFx arms;

        private void Awake()
        {
            player = GetComponent<Player>();
            view = GetComponent<ZNetView>();
        }

        private void LateUpdate()
        {
            if (Plugin.Headless || player == null) return;

            // The local player's state is read directly, everyone else's from the ZDO.
            bool local = player == Player.m_localPlayer;
            // Between reads, a remote player keeps the last values seen, so nothing changes on
            // those frames.
            int ownState = state;
            int ownHits = hitsShown;

            if (local)
            {
                ownState = NjordTentacleShield.State;
                ownHits = NjordTentacleShield.HitsTaken;
            }
            else if (Time.time >= nextRead)
            {
                // Remote values are polled once per GrowTime, not every frame.
                nextRead = Time.time + GrowTime;
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                ownState = zdo != null ? zdo.GetInt(NjordTentacleShield.StateKey) : 0;
                ownHits = zdo != null ? zdo.GetInt(NjordTentacleShield.HitsKey) : 0;
            }

            // The recoil starts only on the edge into state 2, and only if the tentacles were
            // visibly out. Otherwise they just retract.
            if (ownState == 2 && state != 2 && grow > 0.05f) recoil = 0f;

            // The comparison comes before hitsShown is overwritten. A count going from 3 to 4
            // flinches once, while a drop back to 0 only resyncs.
            if (ownHits > hitsShown) flinch = FlinchTime;
            hitsShown = ownHits;
            state = ownState;

            // Out of the way while another arm effect has him.
            if (state == 1 && TakenOver())
            {
                if (lines != null) HandOver();
                return;
            }
            // Nothing is showing and nothing is animating, so the frame's work is skipped.
            if (state == 0 && lines == null && grow <= 0f && recoil < 0f) return;

            float dt = Time.deltaTime;
            // While recoiling, grow is frozen and the state is ignored. When it ends, grow goes to
            // 0 so the check below drops the lines.
            if (recoil >= 0f)
            {
                recoil += dt;
                if (recoil >= RecoilTime) { recoil = -1f; grow = 0f; }
            }
            else
            {
                // At dt/GrowTime a full grow takes 0.15s, and at dt/RetractTime a full retract
                // takes 0.25s.
                grow = state == 1
                    ? Mathf.MoveTowards(grow, 1f, dt / GrowTime)
                    : Mathf.MoveTowards(grow, 0f, dt / RetractTime);
            }
            flinch = Mathf.Max(0f, flinch - dt);

            if (grow <= 0f && recoil < 0f) { Drop(); return; }
            // Build fails while the shared material is not yet loaded, and it is tried again next
            // frame.
            if (lines == null && !Build()) return;
            Draw();
        }

        private bool Build()
        {
            if (TentacleFx.ScaleMaterial == null) return false;

            // Thick near the body, tapering to a point.
            AnimationCurve taper = new AnimationCurve(
                new Keyframe(0f, 1f), new Keyframe(0.6f, 0.75f),
                new Keyframe(0.92f, 0.5f), new Keyframe(1f, 0.25f));
            lines = new LineRenderer[Layout.Length];
            for (int i = 0; i < lines.Length; i++)
            {
                var runner = Combat.CreateLine(transform, "tentacle_guard", Points);
                TentacleFx.Solid(runner);
                runner.textureMode = LineTextureMode.Tile;
                runner.textureScale = new Vector2(2f, 1f);
                runner.widthCurve = taper;
                runner.widthMultiplier = 0.42f;
                runner.numCornerVertices = 2;
                runner.alignment = LineAlignment.View;
                lines[i] = runner;
            }
            return true;
        }

        private void Drop()
        {
            if (lines == null) return;
            foreach (var runner in lines)
                if (runner != null) Destroy(runner.gameObject);
            lines = null;
            // Reset so that after the next Build the springs start on their targets.
            springsSet = false;
        }

        /// <summary>Where the tips are now, for the cast to lunge from.</summary>
        public bool Tips(out Vector3[] tips)
        {
            tips = null;
            // Tips are offered only when the tentacles are at least half out, sprung and not
            // recoiling. Otherwise tips stays null.
            if (lines == null || !springsSet || grow < 0.5f || recoil >= 0f) return false;
            tips = new Vector3[Layout.Length];
            for (int i = 0; i < tips.Length; i++) tips[i] = bendPos[i * 3 + 2];
            return true;
        }

        /// <summary>Does another arm effect have his body just now?</summary>
        private bool TakenOver()
        {
            // FrostArmsFx is cached once found. The other effects are looked up on every call.
            if (arms == null) arms = GetComponent<FrostArmsFx>();
            if (arms != null && arms.Showing) return true;
            if (GetComponent<TentacleFx>() != null) return true;
            if (GetComponent<TentacleSweepFx>() != null) return true;
            if (GetComponent<LowerKickFx>() != null) return true;

            return false;
        }

        // Drops the lines at once, without the recoil.
        public void HandOver()
        {
            // Grow at 0 and no recoil, so LateUpdate will not rebuild until the state asks for it
            // again.
            grow = 0f;
            recoil = -1f;
            Drop();
        }

        /// <summary>One point's position, overshooting and settling on the last move.</summary>
        private Vector3 Spring(int index, Vector3 target, float dt)
        {
            if (!springsSet) { bendPos[index] = target; bendVel[index] = Vector3.zero; return target; }
            float omega = Stiffness[index % 3];
            // Damping is 0.6 of critical. For the root, stiffness 320 gives damp 2*sqrt(320)*0.6,
            // about 21.5, so it overshoots a little and settles.
            float damp = 2f * Mathf.Sqrt(omega) * Damping;
            // Velocity is updated first, then position from the new velocity.
            bendVel[index] += ((target - bendPos[index]) * omega - bendVel[index] * damp) * dt;
            bendPos[index] += bendVel[index] * dt;

            // And no further behind than it can catch up from.
            Vector3 lag = bendPos[index] - target;
            // A point 1.0 behind its target is pulled in to 0.7 from it. Its velocity is left as
            // it is.
            if (lag.sqrMagnitude > MaxLag * MaxLag)
                bendPos[index] = target + lag.normalized * MaxLag;
            return bendPos[index];
        }

        private void Draw()
        {
            Transform bodyTransform = transform;
            Vector3 up = Vector3.up;
            Vector3 fwd = bodyTransform.forward;
            Vector3 side = bodyTransform.right;
            Vector3 root = bodyTransform.position;
            float t = Time.time;
            // Ease-out: rushing out, settling into the hover.
            float reach = 1f - (1f - grow) * (1f - grow) * (1f - grow);
            float pull = 0f;
            if (recoil >= 0f)
            {
                // At recoil 0.3s, pull has reached 1, and reach is 1-(0.075/0.225), about 0.67.
                pull = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(recoil / (RecoilTime * 0.5f)));
                reach = 1f - Mathf.Clamp01((recoil - RecoilTime * 0.5f) / (RecoilTime * 0.5f));
            }
            // Struck: droop, then spring back as it fades.
            float flinchT = flinch > 0f ? Mathf.Sin(flinch / FlinchTime * Mathf.PI) : 0f;

            // Real dt, but capped: at a low framerate a big step is what
            // would let a spring run away.
            float dt = Mathf.Min(Time.deltaTime, 0.033f);
            for (int i = 0; i < lines.Length; i++)
            {
                float sideSign = Layout[i].x;
                // The first two Layout entries are the back pair.
                bool back = i < 2;
                Vector3 anchor = root + up * Layout[i].y - fwd * 0.15f + side * sideSign * 0.15f;
                // Rises from behind; the back pair higher.
                float ahead = back ? 1.6f : 1.5f;
                Vector3 start = anchor - fwd * 0.1f + up * (back ? 0.55f : 0.05f) + side * sideSign * 1.35f;
                Vector3 curl = root + fwd * (ahead - 0.3f) + side * sideSign * 0.45f
                    + up * (back ? 2.15f : 0.45f);
                // Hovering ahead of him, waving a little.
                Vector3 hover = root + fwd * ahead - side * sideSign * 0.3f
                    + up * (back ? 0.5f : 2.1f)
                    + (up * Mathf.Sin(t * 2.3f + i * 1.7f) + side * Mathf.Cos(t * 1.9f + i)) * 0.04f
                    - fwd * (0.35f * flinchT);
                curl -= fwd * (0.25f * flinchT);
                // Left behind by the cast: trailing, then drawing in at him.
                Vector3 left = anchor - fwd * 1.2f + up * 2.2f + side * sideSign * 1.2f;
                Vector3 tipAt = Vector3.Lerp(hover, left, pull);
                curl = Vector3.Lerp(curl, left + up * 0.5f, pull);
                // Each point lags and catches up on its own, so they settle a
                // beat apart.
                start = Spring(i * 3, start, dt);
                curl = Spring(i * 3 + 1, curl, dt);
                tipAt = Spring(i * 3 + 2, tipAt, dt);
                for (int p = 0; p < Points; p++)
                {
                    // The points cover only u 0 to reach, so a short reach squeezes the whole line
                    // onto the first part of the curve. At reach 0.5, the last point sits at u
                    // 0.5.
                    float u = reach * p / (Points - 1);
                    lines[i].SetPosition(p, Bezier(anchor, start, curl, tipAt, u));
                }
            }
            // From here on, the springs integrate instead of snapping.
            springsSet = true;
        }

        /// <summary>
        /// Cubic Bezier in Bernstein form. It passes through a at u 0 and d at u 1, and b and c
        /// pull on the curve without lying on it.
        /// </summary>
        private static Vector3 Bezier(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float u)
        {
            float r = 1f - u;
            return r * r * r * a + 3f * r * r * u * b + 3f * r * u * u * c + u * u * u * d;
        }

        /// <summary>
        /// The line objects go when the component does.
        /// </summary>
        private void OnDestroy() => Drop();
    }
}
