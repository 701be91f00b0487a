using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace LoreAccurateDemigods
{
    // Njord's leap, dive and water walk. The Rigidbody and the fall bookkeeping are private to
    // Character, so they are reached through field refs and driven directly while an ability runs.
    internal static class NjordLeap
    {
        private enum State { Idle, Charging, Flying, Recover, Diving, WaterWalk }

        private const float Gravity = 18f;       // m/s² applied while Njord is airborne

        // Walking on the water: emerging up to the surface, gliding along, then dropping back into
        // normal movement. WalkExtraTime is added to the configured walking time.
        private const float WalkExtraTime = 4f;
        private const float WalkSpeedFactor = 1.5f;     // combined with the base speed stat
        private const float WalkSpeedPerLevel = 0.05f;
        private const float WalkSlowdown = 0.75f;
        private const float CrouchMin = 0.25f;          // seconds before a rest launches into a bounce
        private const float CrouchFull = 1.1f;          // seconds to reach the squat and the big bounce
        private const float BounceSlow = 16f;
        private const float BounceFast = 34f;
        private const float DiveDown = 0.45f;           // seconds to reach the bottom
        private const float DivePause = 0.1f;           // hang at the bottom before rising
        private const float DiveUp = 0.45f;             // seconds to the walking surface
        private const float SwimRiseHold = 0.35f;       // seconds of Jump held underwater to rise
        private const float SwimRiseDepth = 2.5f;       // the surface must be at least this far above the ground
        public const float WalkRetract = 0.3f;

        private const int FxChargeStart = 1;
        private const int FxChargeStop = 2;
        private const int FxLeapReleased = 3;
        private const int FxCancel = 4;
        private const int FxSmashed = 5;
        private const int FxEmerged = 6;
        private const int FxCrouchStart = 20;
        private const int FxCrouchStop = 21;

        private static readonly AccessTools.FieldRef<Character, Rigidbody> body =
            AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
        private static readonly AccessTools.FieldRef<Character, float> maxAirAltitude =
            AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
        private static readonly AccessTools.FieldRef<Player, float> queuedAttackTimer =
            AccessTools.FieldRefAccess<Player, float>("m_queuedAttackTimer");

        private static State state = State.Idle;
        private static float stateTime;
        private static Vector3 horizontal;      // flight only
        private static float verticalSpeed;     // flight only
        private static Vector3 diveStart;
        private static Vector3 diveDir;
        private static float diveBottom;
        private static float surface;
        private static bool emerged;
        private static Vector3 walkPos;
        private static Vector3 walkInput;
        private static bool jumpHeld;
        private static float crouch;
        private static float swimHold;

        // True while a running ability must drive the body itself; the vanilla movement code
        // (gravity, swimming) runs first and is then overridden in FixedUpdate below.
        public static bool Busy => state != State.Idle;
        public static bool NeedsPhysics => state != State.Idle;

        public static bool Charging => state == State.Charging;
        public static bool WaterWalking => state == State.WaterWalk;

        /// <summary>
        /// At least 0.5 s of configured time. Example: 3 gives 7 s, and 0.2 gives 4.5 s.
        /// </summary>
        public static float WalkTime => Mathf.Max(0.5f, Plugin.WaterWalkTime.Value) + WalkExtraTime;

        // Remembers the player's input so FixedUpdate can steer without re-reading it.
        public static void WalkInput(Player player, Vector3 movedir, bool jump)
        {
            jumpHeld = jump;

            Vector3 forward = player.GetLookDir();
            forward.y = 0f;
            // A look straight up or down has no heading, so the body's facing is used instead.
            forward = forward.sqrMagnitude > 0.001f ? forward.normalized : player.transform.forward;

            Vector3 right = Vector3.Cross(Vector3.up, forward);
            // Clamped so diagonal input is no faster than straight input.
            walkInput = Vector3.ClampMagnitude(movedir.z * forward + movedir.x * right, 1f);
        }

        public static void Reset()
        {
            SetIdle();
        }

        private static void SetIdle()
        {
            state = State.Idle;
            NjordTentacles.EndCooldown();
        }

        public static void StartCharge(Player player)
        {
            state = State.Charging;
            Plugin.Instance.StartCoroutine(Charge(player));
        }

        private static System.Collections.IEnumerator Charge(Player player)
        {
            NjordFx.Broadcast(player, FxChargeStart, Vector3.zero, ZDOID.None);
            // Releasing Attack, leaving the water or dying before this time ends the charge with
            // no leap.
            float end = Time.time + Plugin.LeapChargeTime.Value;
            while (Time.time < end)
            {
                if (player == null || player.IsDead() || !ZInput.GetButton("Attack") || !NjordTentacles.Wet(player))
                {
                    if (player != null) NjordFx.Broadcast(player, FxChargeStop, Vector3.zero, ZDOID.None);
                    SetIdle();
                    yield break;
                }
                yield return null;
            }

            Vector3 forward = player.transform.forward;
            forward.y = 0f;
            // Unity's Normalize gives zero for a vertical facing, so such a leap goes straight up.
            forward.Normalize();
            horizontal = forward * Plugin.LeapForwardSpeed.Value;
            verticalSpeed = Plugin.LeapUpSpeed.Value;
            stateTime = 0f;
            state = State.Flying;
            // The whirl is part of the leap, so keep the tentacles on cooldown for the whole of it.
            NjordTentacles.HoldCooldown();
            NjordFx.Broadcast(player, FxLeapReleased, Vector3.zero, ZDOID.None);
            NorseDemigods.Helper.PlaySoundEffect(NorseDemigods.Resources.SfxWoosh5, player.transform);
        }

        // Runs after vanilla FixedUpdate. The recovering, flying and placed states clear the
        // accumulated fall distance: the vanilla code turns a fall into damage on landing.
        public static void FixedUpdate(Player player)
        {
            float dt = Time.fixedDeltaTime;
            stateTime += dt;

            Rigidbody rb = body(player);
            // Every state ends the same way if the body is gone or the player is dead.
            if (rb == null || player.IsDead()) { SetIdle(); return; }

            switch (state)
            {
                case State.Charging:
                    // Holds the body in place but lets it keep falling. Any upward speed is cut to
                    // zero.
                    rb.linearVelocity = new Vector3(0f, Mathf.Min(rb.linearVelocity.y, 0f), 0f);
                    break;

                case State.Flying:
                    UpdateFlight(player, rb, dt);
                    break;

                case State.Recover:
                    rb.linearVelocity = new Vector3(0f, rb.linearVelocity.y, 0f);
                    // Every recovering step resets the fall height, so landing after the leap
                    // deals no fall damage.
                    maxAirAltitude(player) = player.transform.position.y;
                    // Drops an attack queued while the Attack button was held through the leap.
                    queuedAttackTimer(player) = 0f;
                    // Recovery lasts 0.45 s before normal control returns.
                    if (stateTime > 0.45f) SetIdle();
                    break;

                case State.Diving:
                    UpdateDive(player, rb);
                    break;

                case State.WaterWalk:
                    UpdateWaterWalk(player, rb, dt);
                    break;
            }
        }

        private static void UpdateFlight(Player player, Rigidbody rb, float dt)
        {
            verticalSpeed -= Gravity * dt;
            rb.linearVelocity = horizontal + Vector3.up * verticalSpeed;

            Vector3 pos = player.transform.position;
            maxAirAltitude(player) = pos.y;   // flat fall from the tree top must not damage on landing

            // Give the ascent a moment to clear the hit check before falling back into it.
            if (stateTime < 0.12f) return;

            float water = Floating.GetLiquidLevel(pos, 1f, LiquidType.Water);
            // The body must already be 0.2 m under the surface, with at least SwimRiseDepth of
            // water below it.
            if (water > pos.y + 0.2f && ZoneSystem.instance != null
                && water - ZoneSystem.instance.GetGroundHeight(pos) > SwimRiseDepth)
            {
                // Over water deep enough to dive into, the leap becomes a dive.
                StartDive(player, water);
                return;
            }

            // Smash on reaching an enemy or on landing.
            Vector3 dir = horizontal.sqrMagnitude > 0.01f ? horizontal.normalized : player.transform.forward;
            // Probes 0.6 m ahead of the centre with a radius of 1.5 m.
            var near = Combat.FindEnemies(player, player.GetCenterPoint() + dir * 0.6f, 1.5f);
            // Ground contact counts only after the apex, so the take-off itself does not trigger a
            // smash.
            bool landed = verticalSpeed < 0f && player.IsOnGround();
            if (near.Count > 0 || landed)
            {
                Smash(player, rb);
            }
            else if (stateTime > 8f)
            {
                SetIdle();   // safety: never fly forever
                NjordFx.Broadcast(player, FxCancel, Vector3.zero, ZDOID.None);
            }
        }

        // Impact damage plus an expanding wave.
        private static void Smash(Player player, Rigidbody rb)
        {
            rb.linearVelocity = Vector3.zero;
            maxAirAltitude(player) = player.transform.position.y;
            queuedAttackTimer(player) = 0f;
            stateTime = 0f;
            state = State.Recover;
            NjordFx.Broadcast(player, FxSmashed, player.transform.position, ZDOID.None);
            Plugin.Instance.StartCoroutine(SmashImpact(player));
        }

        // The damage waits a beat for the smash itself.
        private static System.Collections.IEnumerator SmashImpact(Player player)
        {
            // The hit lands 0.1 s after the smash. The player is checked again because
            // they may have died in between.
            yield return new WaitForSeconds(0.1f);
            if (player == null || player.IsDead()) yield break;

            Vector3 pos = player.transform.position;
            // Example: a base of 40 with 5 per level at level 3 deals 55.
            float damage = Plugin.LandSlamDamage.Value + Plugin.TentacleDamagePerLevel.Value * Plugin.DemigodLevel(player);

            foreach (var enemyChar in Combat.FindEnemies(player, pos + Vector3.up * 0.8f, Plugin.LandSlamRadius.Value))
                Combat.Hit(player, enemyChar, damage, 0f, 60f, 0f);

            // An enemy inside both radii is hit by both passes.
            foreach (var enemyChar in Combat.FindEnemies(player, pos, Plugin.ShockwaveRadius.Value))
                Combat.Hit(player, enemyChar, 0f, 0f, 15f, Plugin.ShockwaveStunTime.Value);

            Combat.DamageEnvironment(player, pos, Plugin.LandSlamRadius.Value, Plugin.TentacleAreaDamage.Value);
            NjordTentacles.SlamEffect(pos, player.transform.rotation);
            NorseDemigods.Helper.PlaySoundEffect(NorseDemigods.Resources.SfxHeavyImpact, pos);
        }

        private static void StartDive(Player player, float water)
        {
            surface = water;
            diveStart = player.transform.position;
            diveDir = horizontal.sqrMagnitude > 0.01f ? horizontal.normalized : player.transform.forward;
            float ground = ZoneSystem.instance.GetGroundHeight(diveStart);
            // Never closer than 1 m to the ground, even where DiveDepth would reach lower.
            diveBottom = Mathf.Max(surface - Plugin.DiveDepth.Value, ground + 1f);
            emerged = false;
            stateTime = 0f;
            state = State.Diving;
            NjordFx.Broadcast(player, FxCancel, Vector3.zero, ZDOID.None);
            Splash(new Vector3(diveStart.x, surface, diveStart.z));
        }

        // Holding Jump under water for a beat rises onto the surface, reusing the dive and
        // water walk states.
        public static void SwimJump(Player player, bool held)
        {
            if (!held || !Plugin.IsGod(player, "Njord"))
            {
                swimHold = 0f;
                return;
            }

            // Counted per frame. Letting go or not being Njord resets the count, and each rise
            // needs a fresh hold of SwimRiseHold.
            swimHold += Time.deltaTime;
            if (swimHold < SwimRiseHold) return;
            swimHold = 0f;

            Vector3 pos = player.transform.position;
            float water = Floating.GetLiquidLevel(pos, 1f, LiquidType.Water);
            if (water < -1000f) return;

            // Water too shallow above the ground is no surface to rise onto, so the rise is refused.
            if (ZoneSystem.instance == null || water - ZoneSystem.instance.GetGroundHeight(pos) < SwimRiseDepth) return;

            Vector3 forward = player.transform.forward;
            forward.y = 0f;
            diveDir = forward.sqrMagnitude > 0.001f ? forward.normalized : Vector3.forward;

            // Start one stride back along the heading so the emergence point is where the player
            // is standing rather than a step ahead of it.
            diveStart = pos - diveDir * 1.5f;
            surface = water;
            // Already deeper than half a metre under the surface, the rise starts from where the
            // player is. Otherwise it starts 0.5 m below the surface.
            diveBottom = Mathf.Min(pos.y, water - 0.5f);
            horizontal = Vector3.zero;
            emerged = false;
            // FixedUpdate adds a step before UpdateDive reads the time, so the first dive step
            // already lands in the pause at diveBottom.
            stateTime = DiveDown;   // skip the plunge; the rise starts immediately
            state = State.Diving;
            NjordTentacles.HoldCooldown();   // the rise is the same gesture as the leap, so the tentacles wait it out
            Splash(new Vector3(pos.x, water, pos.z));
        }

        private static void Splash(Vector3 point)
        {
            NorseDemigods.Helper.DestroyFx(NorseDemigods.Helper.SpawnGameObject(NorseDemigods.Resources.FxWaterImpact, point, Quaternion.identity), false, false);
            NorseDemigods.Helper.PlaySoundEffect(NorseDemigods.Resources.SfxWaterSplash, point);
        }

        private static void UpdateDive(Player player, Rigidbody rb)
        {
            float t = stateTime;
            // Over the plunge the body travels exactly 1.5 m along the heading
            // and then holds there. SwimJump's backward offset relies on this distance.
            Vector3 horizontalPos = diveStart + diveDir * (1.5f * Mathf.Clamp01(t / DiveDown));

            float y;
            if (t < DiveDown)
            {
                float p = t / DiveDown;
                // Ease-out curve: at p = 0.5 the body has covered 0.75 of the way.
                y = Mathf.Lerp(surface, diveBottom, 1f - (1f - p) * (1f - p));   // a diver slows as they reach bottom
            }
            else if (t < DiveDown + DivePause)
            {
                y = diveBottom;
                if (!emerged)
                {
                    emerged = true;
                    NjordFx.Broadcast(player, FxEmerged, new Vector3(horizontalPos.x, surface, horizontalPos.z), ZDOID.None);
                }
            }
            else if (t < DiveDown + DivePause + DiveUp)
            {
                float p = (t - DiveDown - DivePause) / DiveUp;
                y = Mathf.Lerp(diveBottom, surface + Plugin.WaterWalkHeight.Value, 1f - (1f - p) * (1f - p));
            }
            else
            {
                // The rise is done. This step hands over to the water walk without placing the
                // body.
                Splash(new Vector3(horizontalPos.x, surface, horizontalPos.z));
                walkPos = new Vector3(horizontalPos.x, surface + Plugin.WaterWalkHeight.Value, horizontalPos.z);
                walkInput = Vector3.zero;
                jumpHeld = false;
                crouch = 0f;
                stateTime = 0f;
                state = State.WaterWalk;
                return;
            }

            Place(player, rb, new Vector3(horizontalPos.x, y, horizontalPos.z), Vector3.zero);
        }

        // Glides with the player's input. Holding Jump crouches - the longer it is held the
        // deeper the squat, until releasing launches back up with a bounce.
        private static void UpdateWaterWalk(Player player, Rigidbody rb, float dt)
        {
            if (UpdateCrouch(player, dt, out float squat)) return;

            // Fraction of the walk used, 0 to 1.
            float end = Mathf.Clamp01(stateTime / WalkTime);
            // Gliding is slower than a run and scales with the demigod level.
            float speed = Plugin.WaterWalkSpeed.Value * WalkSlowdown
                          * (WalkSpeedFactor + WalkSpeedPerLevel * Plugin.DemigodLevel(player));

            // No gliding while crouched. The body only sinks and rises in place.
            Vector3 vel = crouch > 0f ? Vector3.zero : walkInput * speed;

            Vector3 next = walkPos + vel * dt;
            float water = Floating.GetLiquidLevel(next, 1f, LiquidType.Water);
            // Without a ZoneSystem the ground is put 10 m below, so it never lifts the walker.
            float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(next) : next.y - 10f;
            // A level below -1000 is treated as no water here, so the last surface is kept.
            if (water < -1000f) water = surface;

            // The walking height sinks toward the water as time runs out. At end 0.5 it is 0.75 of
            // WaterWalkHeight, then it is scaled by the squat.
            float offset = Plugin.WaterWalkHeight.Value * (1f - end * end) * squat;
            next.y = Mathf.Max(water + offset, ground);
            walkPos = next;

            // Time is up, or the ground has risen to the surface: return to normal land movement.
            if (end >= 1f || ground >= water + offset - 0.05f)
            {
                rb.linearVelocity = vel;
                maxAirAltitude(player) = player.transform.position.y;
                SetIdle();
                return;
            }

            Place(player, rb, walkPos, vel);
        }

        // Jump held on the surface accumulates a rest; releasing after the minimum hold bounces.
        private static bool UpdateCrouch(Player player, float dt, out float squat)
        {
            squat = 1f;

            // The first held step only starts the crouch and keeps the squat at 1, so the dip
            // begins on the next step.
            if (jumpHeld && crouch <= 0f)
            {
                crouch = dt;
                NjordFx.Broadcast(player, FxCrouchStart, Vector3.zero, ZDOID.None);
                return false;
            }

            if (crouch <= 0f) return false;

            // Hands back the step FixedUpdate already added, so time spent crouching does not use
            // up the walking time.
            stateTime -= dt;

            // Reaching CrouchFull while still holding falls into the else branch, so a full squat
            // launches on its own without waiting for release.
            if (jumpHeld && crouch < CrouchFull)
            {
                crouch += dt;
            }
            else
            {
                // Released before CrouchMin, the crouch is dropped with no bounce. Example: crouch
                // 0.55 s gives power 0.5 and a bounce speed of 25.
                if (crouch >= CrouchMin)
                {
                    Bounce(player, Mathf.Clamp01(crouch / CrouchFull));
                    return true;
                }
                crouch = 0f;
                NjordFx.Broadcast(player, FxCrouchStop, Vector3.zero, ZDOID.None);
                return false;
            }

            // The height factor eases from 1 down to 0.2. Halfway to CrouchFull, SmoothStep gives
            // 0.5 and the squat is 0.6.
            squat = Mathf.Lerp(1f, 0.2f, Mathf.SmoothStep(0f, 1f, crouch / CrouchFull));
            return false;
        }

        private static void Bounce(Player player, float power)
        {
            Vector3 look = player.GetLookDir();
            // Every bounce rises. A look straight down becomes a jump straight up.
            look.y = Mathf.Max(look.y, 0.2f);
            look.Normalize();
            // Power 0 gives 16 and power 1 gives 34.
            float speed = Mathf.Lerp(BounceSlow, BounceFast, power);

            horizontal = new Vector3(look.x, 0f, look.z) * speed;
            verticalSpeed = look.y * speed;
            crouch = 0f;
            stateTime = 0f;
            state = State.Flying;
            NjordFx.Broadcast(player, FxCrouchStop, Vector3.zero, ZDOID.None);
            NjordFx.Broadcast(player, FxLeapReleased, Vector3.zero, ZDOID.None);

            Splash(new Vector3(walkPos.x, surface, walkPos.z));
            NorseDemigods.Helper.PlaySoundEffect(NorseDemigods.Resources.SfxWoosh5, player.transform);
        }

        /// <summary>
        /// Sets the body and the transform together so they agree this step. It also resets the
        /// fall height.
        /// </summary>
        private static void Place(Player player, Rigidbody rb, Vector3 pos, Vector3 velocity)
        {
            rb.position = pos;
            rb.linearVelocity = velocity;
            player.transform.position = pos;
            maxAirAltitude(player) = pos.y;
        }
    }
}
