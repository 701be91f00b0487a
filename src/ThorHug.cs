/*
 * Runs the local player's grab-and-throw move as a static state machine. While the thrown weapon
 * is away, a block-key tap starts a windup and lunge, and a caught character is held; once the
 * weapon is back the holder swings, flies, lifts the catch overhead and finishes with an uppercut
 * that launches it. The postfix in Character_CustomFixedUpdate_Patch drives both the holder's
 * phase logic and the pinning of the held body on each physics step, and the SetControls prefix
 * shuts off other input while any phase runs. Each phase change is broadcast over a routed RPC so
 * every client can play the matching pose. Collision, ownership and the held character's AI are
 * taken on catch and given back in Release, or for a launched enemy later through WakeLater or
 * EndTumble.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using NorseDemigods;

namespace LoreAccurateDemigods
{
    internal static class ThorHug
    {
        private const string RpcName = "LAD_ThorHug";

        /// <summary>
        /// Kind values travel as the int argument of the RPC and are handed unchanged to
        /// ThorHugPose.Play on each receiving client.
        /// </summary>
        public const int KindOff = 0, KindHold = 1, KindFly = 2, KindUppercut = 3;
        public const int KindWindup = 4, KindMiss = 5, KindToss = 6;

        public const float WindupTime = 0.4f, LungeTime = 0.55f, MissTime = 0.8f;
        public const float SwingTime = 0.65f, TossTime = 0.65f, TossHalf = 0.45f;
        private const float LungeSpeed = 17f;
        private const float DashCooldown = 2f;
        private const float CatchReach = 1.4f;
        private const float MaxHold = 30f;
        public const float StrikeDelay = 0.5f;
        private const float StageAngle = 35f;

        /// <summary>
        /// Declaration order matters: FixedUpdate, Pin and the postfix test phase &gt;= Hold to
        /// mean Hold, Swing, Fly, Toss or Strike, and Release tests &gt;= Swing to mean the
        /// airborne phases.
        /// </summary>
        private enum Phase { None, Windup, Lunge, Miss, Hold, Swing, Fly, Toss, Strike }

        private static Phase phase = Phase.None;
        /// <summary>
        /// Time.time at the last SetPhase; PhaseTime measures each phase from here.
        /// </summary>
        private static float phaseStart;
        /// <summary>
        /// Earliest Time.time for the next dash, set 2 s after each dash starts.
        /// </summary>
        private static float nextDash;
        private static bool blockWasDown;   // For reading the block key as an edge.

        private static Vector3 dashDir, flightDir;
        private static Quaternion swingFrom, swingTo;
        private static Quaternion stageFrom, stageTo;

        private static Character target;
        private static ZNetView targetView;
        /// <summary>
        /// Measured once at catch and used by the offset functions for every pose frame until
        /// release.
        /// </summary>
        private static float targetRadius, targetHeight;

        // The asleep one while the pose lasts. Only one is held at a time, so
        // the next catch frees it.
        private static Character mindless;

        /// <summary>
        /// Harmony field references that read and write the Character fields m_body, m_collider and
        /// m_maxAirAltitude directly.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Rigidbody> body =
            AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
        internal static readonly AccessTools.FieldRef<Character, CapsuleCollider> Capsule =
            AccessTools.FieldRefAccess<Character, CapsuleCollider>("m_collider");
        private static readonly AccessTools.FieldRef<Character, float> maxAirAltitude =
            AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");

        /// <summary>
        /// Lets the too-heavy warning show once per dash; TryDash resets it.
        /// </summary>
        private static bool warned;

        #region Internal

        public static bool Busy => phase != Phase.None;

        #region RPC

        public static void RegisterRpc()
        {
            ZRoutedRpc.instance?.Register<ZDOID, int, ZDOID>(RpcName, RPC_Hug);
        }


        private static void Broadcast(Player thor, int kind, ZDOID other)
        {
            // Routed to 0L, the all-peers target; other is ZDOID.None when no character is
            // involved.
            ZRoutedRpc.instance?.InvokeRoutedRPC(0L, RpcName, thor.GetZDOID(), kind, other);
        }


        private static void RPC_Hug(long sender, ZDOID thorId, int kind, ZDOID other)
        {
            // Headless instances skip the pose. An id that does not resolve to a Player ends the
            // call, while a missing other still plays the pose with a null character.
            if (Plugin.Headless) return;
            GameObject go = ZNetScene.instance?.FindInstance(thorId);
            if (go == null || !go.TryGetComponent(out Player player)) return;
            GameObject enemyGo = other != ZDOID.None ? ZNetScene.instance.FindInstance(other) : null;
            ThorHugPose.Get(player).Play(kind, enemyGo != null ? enemyGo.GetComponent<Character>() : null);
        }
        #endregion

        #region Targeting

        // How tall a character stands, in its own scale.
        public static float Height(Character character)
        {
            // Takes the larger of capsule height and diameter, scaled: height 1, radius 0.8 and
            // scale 1.2 give max(1, 1.6) × 1.2 = 1.92; with no collider it assumes 1.8.
            CapsuleCollider col = Capsule(character);
            if (col == null) return 1.8f;
            return Mathf.Max(col.height, col.radius * 2f) * character.transform.lossyScale.y;
        }


        /// <summary>
        /// Checks run in order and the first failure sets a localized reason. Bosses are never
        /// lifted, players always are, and level 100 or more lifts anything else. Below that,
        /// health is checked before size.
        /// </summary>
        private static bool CanLift(Player thor, Character enemy, out string reason)
        {
            reason = null;
            if (enemy.IsBoss())
            {
                reason = Loc.T("lad_hug_boss");
                return false;
            }

            // Players are always lifted. They are pinned in place rather than
            // flung around, so size and health aren't what makes them heavy.
            if (enemy is Player) return true;

            float level = Plugin.DemigodLevel(thor);
            if (level >= 100f) return true;

            // Both limits grow linearly with level; for example a base of 100 and 10 per level
            // give a level-5 health cap of 150.
            if (enemy.GetMaxHealth() > Plugin.HugMaxHealth.Value + Plugin.HugMaxHealthPerLevel.Value * level)
            {
                reason = Loc.T("lad_hug_strong");
                return false;
            }

            if (Height(enemy) > Plugin.HugMaxSize.Value + Plugin.HugMaxSizePerLevel.Value * level)
            {
                reason = Loc.T("lad_hug_big");
                return false;
            }

            return true;
        }
        #endregion

        #region Phases

        private static void TryDash(Player thor)
        {
            // A dash only starts from the ground, when not staggering and after the cooldown.
            if (Time.time < nextDash || thor.IsStaggering() || !thor.IsOnGround()) return;
            Vector3 fwd = thor.GetLookDir();
            fwd.y = 0f;
            // Look direction flattened; looking straight up or down falls back to the body's
            // forward.
            dashDir = fwd.sqrMagnitude > 0.001f ? fwd.normalized : thor.transform.forward;
            thor.transform.rotation = Quaternion.LookRotation(dashDir);
            SetPhase(Phase.Windup);
            nextDash = Time.time + DashCooldown;
            warned = false;
            Broadcast(thor, KindWindup, ZDOID.None);
        }


        private static void SetPhase(Phase next)
        {
            phase = next;
            phaseStart = Time.time;
        }


        private static float PhaseTime => Time.time - phaseStart;


        private static void UpdateLunge(Player thor, Rigidbody rb)
        {
            float u = PhaseTime / LungeTime;

            // Builds up speed quickly, then drops off toward the end.
            float speed = LungeSpeed * Mathf.Clamp01(u * 4f) * (1f - 0.5f * u * u);
            // At u = 0.1 the speed is about 6.8; by u = 0.25 it is about 16.5; at u = 1 the
            // drop-off term halves it to 8.5. Vertical velocity is kept, so gravity still applies.
            rb.linearVelocity = new Vector3(dashDir.x * speed, rb.linearVelocity.y, dashDir.z * speed);

            // Checked forward of the chest, so much the same whether the thing
            // is low to the ground or wide enough to hide behind the body.
            Vector3 reach = thor.GetCenterPoint() + dashDir * 0.9f;
            // Enemies within 1.4 of the reach point are tried in returned order; the first living,
            // liftable one is caught and ends this step.
            foreach (Character c in Combat.FindEnemies(thor, reach, CatchReach))
            {
                if (c.IsDead()) continue;
                if (!CanLift(thor, c, out string why))
                {
                    if (!warned) { warned = true; thor.Message(MessageHud.MessageType.Center, why); }
                    continue;
                }
                Catch(thor, c);
                return;
            }

            // A lunge that ends by time or by stagger without a catch goes to Miss, whose
            // horizontal velocity loses 15% each fixed step for 0.8 s.
            if (u >= 1f || thor.IsStaggering())
            {
                SetPhase(Phase.Miss);
                Broadcast(thor, KindMiss, ZDOID.None);
            }
        }

        #endregion


        #region Catching

        private static void Catch(Player thor, Character enemy)
        {
            target = enemy;
            // The clamp bounds the pose offsets, e.g. HoldOffset's forward distance stays between
            // 0.15 and 0.735.
            targetRadius = Mathf.Clamp(enemy.GetRadius(), 0.2f, 1.5f);
            targetHeight = Height(enemy);
            HoldMind(enemy);

            ZNetView view = enemy.GetComponent<ZNetView>();
            targetView = view;
            if (enemy is Player victim)
                // Players are held by their own body following the position
                // the holder sends.
                PvpHold.Take(thor, victim);
            else if (view != null && view.IsValid() && !view.IsOwner())
                // Everything else is moved from here, so it has to be ours for
                // the duration.
                view.ClaimOwnership();

            // The holder's capsule stops colliding with every non-trigger collider of the caught
            // character, so the carried body can overlap the holder. Each collider is recorded so
            // Release can turn collision back on. With no capsule nothing is ignored.
            ignored.Clear();
            CapsuleCollider own = Capsule(thor);
            foreach (Collider c in enemy.GetComponentsInChildren<Collider>())
            {
                if (own == null || c.isTrigger) continue;
                Physics.IgnoreCollision(own, c, true);
                ignored.Add(c);
            }

            SetPhase(Phase.Hold);
            Broadcast(thor, KindHold, enemy.GetZDOID());
            // The weapon is already back, so the swing starts right away.
            if (!ThorReturn.Away) OnWeaponBack(thor);
        }


        // Starts the swing once the thrown weapon is back.
        public static void OnWeaponBack(Player thor)
        {
            // Only acts in Hold with a target, so a weapon return at any other time does nothing.
            if (phase != Phase.Hold || target == null) return;
            Vector3 dir = ThorReturn.ThrowDir;
            dir.y = 0f;
            dir = dir.sqrMagnitude > 0.001f ? dir.normalized : thor.transform.forward;

            swingFrom = thor.transform.rotation;
            swingTo = Quaternion.LookRotation(dir);
            // A flat unit direction plus 0.45 up climbs about 24° above horizontal.
            flightDir = (dir + Vector3.up * 0.45f).normalized;
            SetPhase(Phase.Swing);
            Broadcast(thor, KindFly, target.GetZDOID());
        }

        #endregion

        #region Falling limp

        public static void EndTumble(GameObject enemy)
        {
            // Only the character currently kept asleep is woken; any other object is ignored.
            if (mindless != null && enemy == mindless.gameObject) FreeMind();
        }


        // The brain stays asleep while the enemy is held and thrown.
        private static void HoldMind(Character enemy)
        {
            // Catching the same character again does not acquire it twice, and a new one releases
            // the previous first, so this class holds at most one.
            if (enemy == mindless) return;
            if (mindless != null) FreeMind();
            AIHold.Acquire(enemy);
            mindless = enemy;
        }


        private static void FreeMind()
        {
            if (mindless != null) AIHold.Release(mindless);
            mindless = null;
        }


        // Safety net for the asleep ones: wakes them later if nothing else did.
        private static IEnumerator WakeLater(Character enemy, float seconds)
        {
            yield return new WaitForSeconds(seconds);
            // Frees it only if it is still the asleep one and no hug is running, so a newer catch
            // of the same enemy is not woken early. Uppercut waits max(HugStunTime, 4) + 6 s, so
            // at least 10 s.
            if (enemy != null && enemy == mindless && phase == Phase.None) FreeMind();
        }
        #endregion

        #region Per-tick

        // The weapon never came back for the carry.
        public static void OnReturnLost(Player thor)
        {
            // Only a hold still waiting for the weapon is dropped; from Swing on, the weapon is no
            // longer waited for.
            if (phase == Phase.Hold) Release(thor, false);
        }


        private static void FixedUpdate(Player thor)
        {
            // Without a rigidbody nothing happens; a dead holder drops everything.
            Rigidbody rb = body(thor);
            if (rb == null) return;

            if (thor.IsDead()) { Release(thor, false); return; }

            // While a non-player is held, ownership is taken back on any step another peer has it,
            // since its position is written from this client.
            if (phase >= Phase.Hold && target != null && !(target is Player)
                && targetView != null && targetView.IsValid() && !targetView.IsOwner())
                targetView.ClaimOwnership();

            float elapsed = PhaseTime;
            switch (phase)
            {
                case Phase.Windup:
                    // Horizontal motion is stopped for the 0.4 s windup; vertical motion is kept.
                    rb.linearVelocity = new Vector3(0f, rb.linearVelocity.y, 0f);
                    if (elapsed >= WindupTime) SetPhase(Phase.Lunge);
                    break;

                case Phase.Lunge:
                    UpdateLunge(thor, rb);
                    break;

                case Phase.Miss:
                    rb.linearVelocity = new Vector3(rb.linearVelocity.x * 0.85f, rb.linearVelocity.y, rb.linearVelocity.z * 0.85f);
                    if (elapsed >= MissTime) phase = Phase.None;
                    break;

                case Phase.Hold:
                    // Hold waits for OnWeaponBack and is dropped if the target is gone or dead,
                    // the holder staggers, or 30 s pass.
                    if (target == null || target.IsDead() || thor.IsStaggering() || elapsed > MaxHold)
                    { Release(thor, false); return; }
                    rb.linearVelocity = new Vector3(0f, rb.linearVelocity.y, 0f);
                    break;

                case Phase.Swing:
                    if (target == null || target.IsDead()) { Release(thor, false); return; }
                    // Turned toward the throw direction while lifting off.
                    float rise = Mathf.SmoothStep(0f, 1f, elapsed / SwingTime);
                    thor.transform.rotation = Quaternion.Slerp(swingFrom, swingTo, rise);
                    rb.rotation = thor.transform.rotation;
                    // Upward speed eases up to 4 while forward speed grows with rise²: halfway
                    // (rise 0.5) gives 2 up and 1.25 times flightDir's horizontal part.
                    rb.linearVelocity = Vector3.up * (4f * rise) + new Vector3(flightDir.x, 0f, flightDir.z) * (5f * rise * rise);
                    // Resetting the recorded altitude to the current height on every airborne step
                    // keeps the fall measured from here rather than from the flight's peak.
                    maxAirAltitude(thor) = thor.transform.position.y;
                    if (elapsed >= SwingTime) SetPhase(Phase.Fly);
                    break;

                case Phase.Fly:
                    if (target == null || target.IsDead()) { Release(thor, false); return; }
                    // Each fixed step turns flightDir 1.2 × fixedDeltaTime of the way toward the
                    // look direction, 2.4% at a 0.02 s step, so steering is gradual.
                    flightDir = Vector3.Slerp(flightDir, thor.GetLookDir(), 1.2f * Time.fixedDeltaTime).normalized;
                    rb.linearVelocity = flightDir * Plugin.HugFlightSpeed.Value;
                    maxAirAltitude(thor) = thor.transform.position.y;
                    Face(thor, rb, flightDir);
                    if (elapsed >= Plugin.HugFlightTime.Value)
                    {
                        // Cocked back a little from the camera direction before
                        // coming over.
                        Vector3 fwd = GameCamera.instance != null ? GameCamera.instance.transform.forward : thor.transform.forward;
                        fwd.y = 0f;
                        if (fwd.sqrMagnitude < 0.001f) fwd = thor.transform.forward;
                        stageFrom = thor.transform.rotation;
                        // stageTo is the flattened camera forward turned 35° about the up axis; it
                        // stays fixed through Toss and Strike.
                        stageTo = Quaternion.LookRotation(Quaternion.AngleAxis(-StageAngle, Vector3.up) * fwd.normalized);
                        SetPhase(Phase.Toss);
                        Broadcast(thor, KindToss, target.GetZDOID());
                    }
                    break;

                case Phase.Toss:
                    if (target == null || target.IsDead()) { Release(thor, false); return; }
                    // Slowing while the body comes back up over, not still going
                    // full speed the whole time.
                    rb.linearVelocity = flightDir * Mathf.Lerp(Plugin.HugFlightSpeed.Value, 4f, elapsed / TossTime);
                    maxAirAltitude(thor) = thor.transform.position.y;
                    thor.transform.rotation = Quaternion.Slerp(
                        stageFrom, stageTo,
                        Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / (TossTime * TossHalf))));
                    rb.rotation = thor.transform.rotation;
                    if (elapsed >= TossTime)
                    {
                        // Told the other users now, before the hold is dropped.
                        Broadcast(thor, KindUppercut, target.GetZDOID());
                        SetPhase(Phase.Strike);
                    }
                    break;

                case Phase.Strike:
                    if (target == null || target.IsDead()) { Release(thor, false); return; }
                    // Drifts at 3 along flightDir for StrikeDelay (0.5 s) with the facing fixed,
                    // then strikes.
                    rb.linearVelocity = flightDir * 3f;
                    maxAirAltitude(thor) = thor.transform.position.y;
                    thor.transform.rotation = stageTo;
                    rb.rotation = stageTo;
                    if (elapsed >= StrikeDelay) Uppercut(thor);
                    break;
            }
        }


        private static void Face(Player thor, Rigidbody rb, Vector3 dir)
        {
            Vector3 flat = new Vector3(dir.x, 0f, dir.z);
            if (flat.sqrMagnitude > 0.01f)
            {
                thor.transform.rotation = Quaternion.LookRotation(flat);
                rb.rotation = thor.transform.rotation;
            }
        }


        // Thor's own weapon swing, damage type kept, with the fall to finish it.
        private static void Uppercut(Player thor)
        {
            // Kept locally because Release clears target.
            Character enemy = target;

            ItemDrop.ItemData weapon = thor.GetCurrentWeapon();
            HitData.DamageTypes damage = weapon != null
                ? weapon.GetDamage()
                : new HitData.DamageTypes { m_blunt = 20f };
            // Without a weapon the base is 20 blunt; either way HugUppercutFactor scales it.
            damage.Modify(Plugin.HugUppercutFactor.Value);

            // Release comes before the hit and launch. Phase None stops Pin from zeroing the
            // enemy's velocity on the next step, and launched = true keeps its AI asleep and skips
            // the Off broadcast.
            Release(thor, true);
            Combat.Hit(thor, enemy, damage, 0f, 0f);

            // What becomes of them while they're on the ground runs on its own,
            // so it clears by time rather than by getting back up.
            Plugin.Instance.StartCoroutine(WakeLater(enemy, Mathf.Max(Plugin.HugStunTime.Value, 4f) + 6f));

            Vector3 launchDir = thor.transform.forward;
            launchDir.y = 0f;
            // Launch is straight up at HugLaunchSpeed plus 5 along the holder's flattened facing.
            Vector3 launch = Vector3.up * Plugin.HugLaunchSpeed.Value + launchDir.normalized * 5f;
            Rigidbody erb = body(enemy)
            ;
            if (enemy is Player victim)
                PvpHold.Drop(thor, victim, launch, Plugin.HugStunTime.Value);
            else if (erb != null)
                erb.linearVelocity = launch;

            // The hit effect only plays when a weapon was used.
            if (weapon != null)
                weapon.m_shared.m_hitEffect.Create(enemy.GetCenterPoint(), Quaternion.identity);
        }


        private static void Release(Player thor, bool launched)
        {
            // The phase before release decides below whether the holder was airborne.
            Phase wasHeld = phase;
            phase = Phase.None;

            CapsuleCollider own = Capsule(thor);
            foreach (Collider c in ignored)
                if (c != null && own != null) Physics.IgnoreCollision(own, c, false);
            ignored.Clear();

            // A plain drop tells clients the pose is off, wakes the AI, and lets a held player go
            // with no velocity and no stun.
            if (!launched)
            {
                Broadcast(thor, KindOff, ZDOID.None);
                FreeMind();
                // Let go of a player without flinging them.
                if (target is Player p) PvpHold.Drop(thor, p, Vector3.zero, 0f);
            }
            target = null;

            // Swing or later means the holder is in the air: it keeps drifting at 3 along
            // flightDir and is spared the fall.
            if (wasHeld >= Phase.Swing)
            {
                // Carried on forward from the flight, and spared the fall.
                Rigidbody rb = body(thor);
                if (rb != null) rb.linearVelocity = flightDir * 3f;
                Plugin.Instance.StartCoroutine(NoFallDamage(thor));
            }
        }


        private static IEnumerator NoFallDamage(Player player)
        {
            // Resets the recorded altitude every frame until landing, swimming, death or 6 s, then
            // once more, so the landing measures no drop.
            float timeout = Time.time + 6f;
            while (player != null && !player.IsDead() && !player.IsOnGround() && !player.IsSwimming() && Time.time < timeout)
            {
                maxAirAltitude(player) = player.transform.position.y;
                yield return null;
            }
            if (player != null) maxAirAltitude(player) = player.transform.position.y;
        }
        #endregion

        #region Pose

        // How far in front of the chest, given how wide and how tall they are.
        // Sized rather than flat so a boar doesn't read as carried at shoulder
        // height against a man.
        public static Vector3 HoldOffset(float radius, float height)
        {
            // Height 1.8 with radius 0.5 gives lift 0.26 and forward 0.285; height 0.8 gives 0.81,
            // clamped to 0.7; 2.27 or taller gives 0.
            float lift = Mathf.Clamp(1.25f - height * 0.55f, 0f, 0.7f);
            return new Vector3(0f, lift, 0.06f + radius * 0.45f);
        }


        public static Vector3 CarryOffset(float radius, float height)
        {
            // Carried off to the holder's left and lowered by height: 1.8 tall with radius 0.5
            // gives (−0.55, −0.316, 0.25).
            return new Vector3(-0.35f - radius * 0.4f, 0.8f - height * 0.62f, 0.25f);
        }


        // Overhead, before the uppercut.
        public static Vector3 TossOffset(float radius, float height)
        {
            // For height 1.8 and radius 0.5 this is (0, 0.56, 1.4): above and ahead of the holder.
            return new Vector3(0f, 1.1f - height * 0.3f, 0.9f + radius);
        }


        private static void Pin(Character enemy)
        {
            // Offsets are taken relative to the local player, the only holder this class drives.
            Player thor = Player.m_localPlayer;
            if (thor == null) return;

            float elapsed = PhaseTime;
            Vector3 off;
            Quaternion rot;
            switch (phase)
            {
                case Phase.Swing:
                    // Swung around the side on the way to the carry position.
                    float sw = Mathf.SmoothStep(0f, 1f, elapsed / SwingTime);
                    off = Vector3.Lerp(HoldOffset(targetRadius, targetHeight), CarryOffset(targetRadius, targetHeight), sw);
                    // The sine bulge pushes the body out sideways by up to 0.6 + radius at
                    // mid-swing, while its facing turns from toward the holder to the holder's own
                    // forward.
                    off.x -= Mathf.Sin(sw * (float)Math.PI) * (0.6f + targetRadius);
                    rot = Quaternion.Slerp(Quaternion.LookRotation(-thor.transform.forward), Quaternion.LookRotation(thor.transform.forward), sw);
                    break;
                case Phase.Fly:
                    off = CarryOffset(targetRadius, targetHeight);
                    rot = Quaternion.LookRotation(thor.transform.forward);
                    break;
                case Phase.Toss:
                    // Brought up over the head while turned around.
                    float ts = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / (TossTime * TossHalf)));
                    off = Vector3.Lerp(CarryOffset(targetRadius, targetHeight), TossOffset(targetRadius, targetHeight), ts);
                    // Rises an extra 0.4 at the midpoint of the lift and turns a half circle about
                    // the up axis.
                    off.y += Mathf.Sin(ts * (float)Math.PI) * 0.4f;
                    rot = Quaternion.LookRotation(thor.transform.forward) * Quaternion.AngleAxis(180f * ts, Vector3.up);
                    break;
                case Phase.Strike:
                    // Sinks 0.5 per second while waiting to be struck, 0.25 by the 0.5 s mark.
                    off = TossOffset(targetRadius, targetHeight) - Vector3.up * (0.5f * elapsed);
                    rot = Quaternion.LookRotation(-thor.transform.forward);
                    break;
                default:
                    off = HoldOffset(targetRadius, targetHeight);
                    rot = Quaternion.LookRotation(-thor.transform.forward);
                    break;
            }
            // TransformPoint makes the offsets follow the holder's position, rotation and scale.
            Vector3 pos = thor.transform.TransformPoint(off);
            if (enemy is Player player)
            {
                // A held player is moved through PvpHold rather than by setting its body here.
                PvpHold.Move(thor, player, pos, rot);
                return;
            }
            Rigidbody rb = body(enemy);
            if (rb != null)
            {
                // Both the rigidbody and the transform are set and velocity zeroed, so physics
                // does not carry the body away from the pose between steps.
                rb.position = pos;
                rb.rotation = rot;
                rb.linearVelocity = Vector3.zero;
            }
            enemy.transform.SetPositionAndRotation(pos, rot);
        }
        #endregion
        #endregion

        #region Public

        /// <summary>
        /// Null whenever no phase runs, even if target was not cleared.
        /// </summary>
        public static Character Held => phase == Phase.None ? null : target;


        // Both halves - who's holding and who's being held - are driven from
        // the physics step.
        internal static class Character_CustomFixedUpdate_Patch
        {
            internal static void Postfix(Character __instance)
            {
                if (phase == Phase.None) return;
                // The holder's phase logic runs in the local player's own step, with a held player
                // pinned right after; a held non-player is pinned in its own step.
                if (__instance == Player.m_localPlayer)
                {
                    FixedUpdate((Player)__instance);
                    if (target is Player && phase >= Phase.Hold) Pin(target);
                }
                else if (__instance == target && phase >= Phase.Hold && !(__instance is Player))
                    Pin(__instance);
            }
        }


        [HarmonyPatch(typeof(Player), "SetControls")]
        private static class Player_SetControls_Patch
        {
            // The dash is pinned in a direction, so it can't also be steered.
            private static void Prefix(Player __instance,
                ref Vector3 movedir, ref bool attack, ref bool attackHold, ref bool secondaryAttack,
                ref bool secondaryAttackHold, ref bool block, ref bool blockHold, ref bool jump, ref bool dodge)
            {
                // Only the local player's input is changed.
                if (__instance != Player.m_localPlayer) return;

                // Taken up front, so the key going down is spent on either
                // throwing or dashing rather than coming back as a dash the
                // instant the weapon returns.
                bool held = block || blockHold;
                // The edge is taken before any early return, so blockWasDown stays current during
                // a hug and a key still held when it ends is not a new tap.
                bool tap = held && !blockWasDown;
                blockWasDown = held;

                if (phase != Phase.None)
                {
                    // During any phase all movement and action input is zeroed.
                    movedir = Vector3.zero;
                    attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = jump = dodge = false;
                    return;
                }

                // Block works normally unless the weapon is away and the player has Thor.
                if (!ThorReturn.Away || !Plugin.IsGod(__instance, "Thor")) return;

                // While the weapon is away the block key dashes instead.
                block = blockHold = false;
                if (tap) TryDash(__instance);
            }
        }


        [HarmonyPatch(typeof(Player), "OnDestroy")]
        private static class Player_OnDestroy_Patch
        {
            private static void Prefix(Player __instance)
            {
                // Clears the static state when the local player is destroyed, so the next one does
                // not start mid-phase with a stale target or asleep enemy.
                if (__instance == Player.m_localPlayer)
                {
                    phase = Phase.None;
                    target = null;
                    FreeMind();
                    ignored.Clear();
                }
            }
        }
        #endregion

        #region Private
        /// <summary>
        /// Colliders whose collision with the holder is currently ignored; filled in Catch and
        /// emptied in Release and on the local player's destruction.
        /// </summary>
        private static readonly List<Collider> ignored = new List<Collider>();
        #endregion
    }

}
