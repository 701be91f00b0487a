/*
 * Drives a thrown log frame by frame. Launch adds this component to a new host object and gives
 * the log an initial throw velocity. Update flies the log under gravity until it touches ground,
 * then rolls it along a fixed direction while it slows. Each frame a capsule sweep along the log
 * looks for solid geometry; a hit damages the environment and breaks the log at once. While the
 * log moves, Hurt damages enemies near three points along it, each character only once per launch.
 * Otherwise the log breaks when rolling speed drops to 1 or after 7 seconds.
 */
using System.Collections.Generic;
using NorseDemigods;
using UnityEngine;

namespace LoreAccurateDemigods
{
    internal class RollingLog : MonoBehaviour
    {
        /// <summary>
        /// Characters already struck by this log; Hurt uses the result of Add so each one takes
        /// damage at most once.
        /// </summary>
        private readonly HashSet<Character> hit = new HashSet<Character>();
        /// <summary>
        /// The same set is passed to every Combat.DamageEnvironment call for this log, both on
        /// impact and while rolling.
        /// </summary>
        private readonly HashSet<IDestructible> wrecked = new HashSet<IDestructible>();
        /// <summary>
        /// Shared by all instances and filled on the first Launch; zero means the lookup has not
        /// run yet.
        /// </summary>
        private static int obstacleMask;
        private static int solidMask;

        private GameObject log;
        private Vector3 dir;
        private Vector3 velocity;
        private float length;
        private float radius;
        private float speed;
        /// <summary>
        /// Accumulated spin in degrees about the log's local x axis, applied after it is turned to
        /// face dir.
        /// </summary>
        private float angle;
        private float time;
        /// <summary>
        /// Time.time before which Hurt skips environment damage.
        /// </summary>
        private float nextWreck;
        private bool rolling;
        private string half;
        private int hash;
        private Player owner;

        public static void Launch(GameObject log, Vector3 dir, float length, float radius, string half, int hash, Player owner)
        {
            GameObject go = new GameObject("thor_rolling_log");
            RollingLog rl = go.AddComponent<RollingLog>();
            rl.log = log;
            // A direction shorter than 0.1 falls back to world forward, so movement and
            // LookRotation stay defined.
            rl.dir = dir.sqrMagnitude > 0.01f ? dir : Vector3.forward;
            rl.length = length;
            // The 0.15 floor keeps the roll-angle division and the capsule size away from zero.
            rl.radius = Mathf.Max(0.15f, radius);
            rl.half = half;
            rl.hash = hash;
            rl.owner = owner;
            // Throw velocity is 16 along dir plus 3 upward; for example, dir (1,0,0) gives
            // (16,3,0).
            rl.velocity = rl.dir * 16f + Vector3.up * 3f;
            if (obstacleMask == 0)
            {
                obstacleMask = LayerMask.GetMask("static_solid", "piece", "terrain");
                solidMask = LayerMask.GetMask("Default", "static_solid", "piece", "vehicle");
            }
        }

        private void Update()
        {
            if (log == null)
            {
                Destroy(gameObject);
                return;
            }
            float dt = Time.deltaTime;
            time += dt;
            Vector3 pos = log.transform.position;
            // Without ZoneSystem the ground is taken to be the log's underside, so the landing
            // check passes on the first frame.
            float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(pos) : pos.y - radius;
            Vector3 axis = log.transform.right;
            // Estimates this frame's displacement for the sweep. Rolling uses speed along dir;
            // flying applies the same 18 units/s² gravity as the step below. At speed 20 and dt
            // 0.02 the sweep is 0.4 long.
            Vector3 sweep = rolling ? dir * Mathf.Max(0f, speed) * dt : (velocity + Vector3.down * 18f * dt) * dt;
            float step = sweep.magnitude;
            // The capsule covers 84% of the log's length along its right axis at 85% of its
            // radius, and looks 0.05 beyond the step.
            if (step > 0.0001f && Physics.CapsuleCast(pos - axis * length * 0.42f, pos + axis * length * 0.42f, radius * 0.85f, sweep / step, out RaycastHit blocker, step + 0.05f, solidMask, QueryTriggerInteraction.Ignore))
            {
                // Places the log 0.05 short of the blocking surface.
                pos += (sweep / step) * Mathf.Max(0f, blocker.distance - 0.05f);
                log.transform.position = pos;
                if (owner != null)
                {
                    Combat.DamageEnvironment(owner, blocker.point, radius + 1f, 120f, false, 4, wrecked, 1f, 0);
                    Hurt(pos);
                }
                // The pieces get a push of length 2 opposite the direction of travel.
                LogVisual.Break(log, half, length, radius, -(sweep / step) * 2f, hash);
                // Clearing log before Destroy keeps OnDestroy from deleting the object just passed
                // to LogVisual.Break.
                log = null;
                Destroy(gameObject);
                return;
            }

            if (!rolling)
            {
                velocity += Vector3.down * 18f * dt;
                pos += velocity * dt;
                // Landing happens when the underside reaches the ground; the log snaps onto it and
                // starts rolling at 20.
                if (pos.y - radius <= ground)
                {
                    rolling = true;
                    speed = 20f;
                    pos.y = ground + radius;
                    RuneSound.Play(NorseDemigods.Resources.SfxHeavyImpact, pos, 0.8f, 0.8f, 40f);
                    DustCloud.Spawn(pos, 2f);
                }
            }
            else
            {
                // Deceleration of 4.5/s² brings speed from 20 down to 1 in about 4.2 seconds.
                speed -= 4.5f * dt;
                float move = speed * dt;
                // An obstacle within reach sets speed to 0, which triggers the end check below in
                // this same frame; the move computed above is still applied.
                if (Physics.Raycast(pos, dir, radius + move + 0.1f, obstacleMask, QueryTriggerInteraction.Ignore))
                {
                    speed = 0f;
                }
                pos += dir * move;
                float groundHere = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(pos) : pos.y - radius;
                pos.y = groundHere + radius;
                // Arc length over radius gives radians. For example, move 0.4 with radius 0.5 is
                // 0.8 rad, about 45.8°.
                angle += move / radius * Mathf.Rad2Deg;
            }

            log.transform.SetPositionAndRotation(pos, Quaternion.LookRotation(dir) * Quaternion.Euler(angle, 0f, 0f));
            if (owner != null)
            {
                Hurt(pos);
            }
            // Ends the log once rolling has nearly stopped, or after 7 seconds in any state.
            if ((rolling && speed <= 1f) || time > 7f)
            {
                // The pieces carry 30% of the remaining speed forward.
                LogVisual.Break(log, half, length, radius, dir * Mathf.Max(0f, speed) * 0.3f, hash);
                log = null;
                Destroy(gameObject);
            }
        }

        private void Hurt(Vector3 pos)
        {
            Vector3 axis = log.transform.right;
            // Environment damage is limited to once per 0.15 seconds; character hits are limited
            // only by the hit set.
            bool wreck = Time.time >= nextWreck;
            if (wreck)
            {
                nextWreck = Time.time + 0.15f;
            }
            float damage = 90f * Helper.GetDamageModifier(owner);
            // Samples the log's centre and points at 40% of its length to each side of it.
            foreach (float off in new[] { -0.4f, 0f, 0.4f })
            {
                Vector3 p = pos + axis * length * off;
                foreach (Character ch in Combat.FindEnemies(owner, p, radius + 0.6f))
                {
                    if (hit.Add(ch))
                    {
                        Combat.Hit(owner, ch, damage, 0f, 60f, 1.5f);
                    }
                }
                // Environment damage runs only while rolling, once per sample point.
                if (wreck && rolling)
                {
                    Combat.DamageEnvironment(owner, p, radius + 0.8f, 70f, false, 4, wrecked, 1f, 0);
                }
            }
        }

        /// <summary>
        /// Removes the log if it was never handed to LogVisual.Break.
        /// </summary>
        private void OnDestroy()
        {
            if (log != null)
            {
                Destroy(log);
            }
        }
    }
}
