/*
 * Runs Kvasir's bark ability for the local player as a small state machine kept in static fields.
 * Each Player.Update, Input tells a short tap from a hold: a hold hands off to KvasirEarthBall,
 * and a tap dismounts, mounts a nearby RootBeast, or starts a forge. A forge waits, picks the
 * enemy nearest the look direction and starts the cooldown. FixedStep then drives the dash, and
 * Stab hits the target and starts the Wrap coroutine, which holds the target, sinks it, spawns a
 * RootBeast and destroys it. Visual steps go out through one routed RPC, and Reset clears the
 * state when the local player is destroyed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LoreAccurateDemigods
{
    // Kvasir's honey bark: tap the key to forge a stake, dash to the enemy in view
    // and stab it. A surviving enemy is held, sinks into the ground and is replaced
    // by a creature of roots that fights for him and can be ridden. Holding the key
    // starts the earth ball instead.
    internal static class KvasirBark
    {
        /// <summary>
        /// Every peer registers and sends under this name, so it must match on all of them.
        /// </summary>
        private const string RpcName = "LAD_KvasirBark";

        /// <summary>
        /// Effect codes sent through the RPC and handed to KvasirBarkFx.Play, so peers depend on
        /// these exact values.
        /// </summary>
        public const int KindForge = 1;
        public const int KindCancel = 2;
        public const int KindDash = 3;
        public const int KindStab = 4;
        public const int KindRoots = 5;

        /// <summary>
        /// Seconds. Wrap spawns the beast at SpawnAt (0.9) and sinks the target from 0.9 to 2.9
        /// (0.9 + DragTime). WrapTime is also 2.9, so the sinking ends exactly when the hold ends.
        /// </summary>
        public const float ForgeTime = 1.5f;
        public const float SpawnAt = 0.9f;
        public const float DragTime = 2f;
        public const float WrapTime = 2.9f;

        /// <summary>
        /// Range is in metres and MaxAngle in degrees from the look direction. DashSpeed caps
        /// metres per second, and DashLimit is the longest a dash may last before the stab lands
        /// anyway.
        /// </summary>
        private const float Range = 30f;
        private const float MaxAngle = 35f;
        private const float DashSpeed = 45f;
        private const float DashLimit = 1f;
        private const float StabTime = 0.45f;
        private const float MountReach = 5f;

        private enum Step
        {
            None,
            Forge,
            Dash,
            Stab
        }

        /// <summary>
        /// Reflection handles to non-public game members, resolved once when the type is first
        /// used.
        /// </summary>
        private static readonly Func<Player, bool> takeInput =
            AccessTools.MethodDelegate<Func<Player, bool>>(AccessTools.Method(typeof(Player), "TakeInput"));
        private static readonly MethodInfo showHandItems = AccessTools.Method(typeof(Humanoid), "ShowHandItems");
        private static readonly AccessTools.FieldRef<Character, Rigidbody> body =
            AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
        private static readonly AccessTools.FieldRef<Character, float> maxAirAltitude =
            AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
        private static readonly AccessTools.FieldRef<Character, float> lastGroundTouch =
            AccessTools.FieldRefAccess<Character, float>("m_lastGroundTouch");

        /// <summary>
        /// Characters that Wrap is currently holding. They are skipped as targets and take no
        /// damage through the ApplyDamage prefix.
        /// </summary>
        private static readonly HashSet<Character> wrapping = new HashSet<Character>();

        private static Step step;
        private static float stepStart;
        /// <summary>
        /// Time.time at which the cooldown ends. It is only set once a dash starts, so a forge that
        /// finds no target costs no cooldown.
        /// </summary>
        private static float ready;
        private static bool handsHidden;
        private static Character victim;
        private static float dashStart;
        private static RootBeast mounted;
        /// <summary>
        /// A negative value means no key press is being tracked.
        /// </summary>
        private static float pressStart = -1f;

        public static bool Busy => step != Step.None;

        public static bool Mounted => mounted != null;

        /// <summary>
        /// True only for the local player, because the mount state is kept for that one player
        /// alone.
        /// </summary>
        public static bool RidingOn(Player player, RootBeast beast)
        {
            return ReferenceEquals(player, Player.m_localPlayer) && ReferenceEquals(mounted, beast);
        }

        /// <summary>
        /// For example, with ready at 20 and Time.time at 17.5 this gives 2.5; once past ready it
        /// clamps to 0.
        /// </summary>
        public static float CooldownLeft => Mathf.Max(0f, ready - Time.time);

        public static void RegisterRpc()
        {
            // Registers nothing when there is no routed RPC instance at the time of the call.
            ZRoutedRpc.instance?.Register<ZDOID, int, ZDOID>(RpcName, RPC_Fx);
        }

        /// <summary>
        /// Sends the effect code through the routed RPC when one exists. Without it, the effect
        /// plays only on this client.
        /// </summary>
        private static void Broadcast(Player player, int kind, ZDOID other)
        {
            if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, player.GetZDOID(), kind, other);
                return;
            }
            KvasirBarkFx.Of(player).Play(kind, other);
        }

        /// <summary>
        /// Headless instances draw nothing. A player object that is not loaded here is ignored.
        /// </summary>
        private static void RPC_Fx(long sender, ZDOID playerId, int kind, ZDOID other)
        {
            if (Plugin.Headless)
            {
                return;
            }
            GameObject go = ZNetScene.instance?.FindInstance(playerId);
            if (go != null && go.TryGetComponent(out Player player))
            {
                KvasirBarkFx.Of(player).Play(kind, other);
            }
        }

        /// <summary>
        /// Returns the first equipped item that GodItems accepts as the honey bark, or null if
        /// there is none.
        /// </summary>
        public static ItemDrop.ItemData Equipped(Player player)
        {
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (item.m_equipped && GodItems.IsItem(item, "KvasirHoneyBark"))
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// The same amount is added to the beast's time, health, armor and damage. For example, 5
        /// per level at level 3 adds 15 to each.
        /// </summary>
        private static float LevelBonus(Player player)
        {
            return Plugin.RootBeastPerLevel.Value * Plugin.DemigodLevel(player);
        }

        /// <summary>
        /// A press is timed from its KeyDown. Held for 0.35 s it starts the earth ball; released
        /// sooner it counts as a tap. For example, a press at t=10 still held at 10.35 triggers the
        /// earth ball.
        /// </summary>
        private static void Input(Player player)
        {
            KeyboardShortcut key = Plugin.BarkKey.Value;
            // Dropping the press here means a key still held when an ability ends is not read as a
            // new press.
            if (step != Step.None || KvasirEarthBall.Busy)
            {
                pressStart = -1f;
                return;
            }
            // Checked every frame, so losing the god, the item or input control mid-press discards
            // the press below.
            bool able = takeInput(player) && Plugin.IsGod(player, "Kvasir") && Equipped(player) != null;
            if (able && Plugin.KeyDown(key))
            {
                pressStart = Time.time;
            }
            if (pressStart < 0f)
            {
                return;
            }
            if (!able)
            {
                pressStart = -1f;
                return;
            }
            if (Plugin.KeyHeld(key))
            {
                // While mounted, a long hold does nothing, and only the release (which dismounts)
                // acts.
                if (mounted == null && Time.time - pressStart >= 0.35f)
                {
                    pressStart = -1f;
                    KvasirEarthBall.TryBegin(player);
                }
                return;
            }
            // On release the order is dismount, then mount a beast within MountReach, and only
            // then forge.
            pressStart = -1f;
            if (mounted != null)
            {
                Dismount(player);
                return;
            }
            RootBeast beast = RootBeast.Nearest(player, MountReach);
            if (beast != null)
            {
                Mount(player, beast);
                return;
            }
            TryForge(player);
        }

        /// <summary>
        /// The player must be alive, not attacking, attached or teleporting, and not inside any
        /// other Kvasir action.
        /// </summary>
        internal static bool Free(Player player)
        {
            return !player.IsDead() && !player.InAttack() && !player.IsAttached() && !player.IsTeleporting()
                && !KvasirClimb.Active && !KvasirClimb.Fallen && !KvasirGrab.Active && !KvasirPossession.Active
                && !KvasirGator.Active && !KvasirDisguise.Active && !KvasirSkyArrow.Active && !KvasirCasts.Busy
                && !KvasirHive.Busy;
        }

        private static void TryForge(Player player)
        {
            if (!Free(player))
            {
                return;
            }
            if (Time.time < ready)
            {
                // The seconds shown are rounded up, so 2.3 s left shows as 3.
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("lad_cd_bark", Mathf.CeilToInt(ready - Time.time)));
                return;
            }
            step = Step.Forge;
            stepStart = Time.time;
            victim = null;
            // Remembers whether the hands were actually hidden, so Finish restores only what was
            // hidden.
            handsHidden = player.HideHandItems(false, true);
            Broadcast(player, KindForge, ZDOID.None);
            RuneSound.Play(NorseDemigods.Resources.SfxEnchant, player.transform, 0.7f, 1.2f, 40f);
        }

        /// <summary>
        /// Counts as big if the radius is over 0.9 or the top point is more than 3 m above the
        /// transform.
        /// </summary>
        private static bool Big(Character character)
        {
            return character.GetRadius() > 0.9f || character.GetTopPoint().y - character.transform.position.y > 3f;
        }

        /// <summary>
        /// Chooses the enemy whose centre lies at the smallest angle from the look ray at the eye.
        /// Only angles under MaxAngle count, and on a tie the first one found wins.
        /// </summary>
        private static Character FindVictim(Player player)
        {
            Vector3 eye = player.GetEyePoint();
            Vector3 look = player.GetLookDir();
            Character best = null;
            float bestAngle = MaxAngle;
            // Players, bosses, flyers, big creatures, root beasts and characters already being
            // held are never chosen.
            foreach (Character enemy in Combat.FindEnemies(player, player.transform.position, Range))
            {
                if (enemy is Player || enemy.IsBoss() || enemy.IsFlying() || Big(enemy)
                    || enemy.GetComponent<RootBeast>() != null || wrapping.Contains(enemy))
                {
                    continue;
                }
                float angle = Vector3.Angle(look, enemy.GetCenterPoint() - eye);
                if (angle < bestAngle)
                {
                    bestAngle = angle;
                    best = enemy;
                }
            }
            return best;
        }

        private static void Update(Player player)
        {
            float elapsed = Time.time - stepStart;
            if (player.IsDead())
            {
                Finish(player, true);
                return;
            }
            // The forge only turns the player toward the view until ForgeTime has passed; the dash
            // physics run in FixedStep.
            if (step == Step.Forge)
            {
                player.FaceLookDirection();
                if (elapsed < ForgeTime)
                {
                    return;
                }
                victim = FindVictim(player);
                if (victim == null)
                {
                    player.Message(MessageHud.MessageType.Center, Loc.T("lad_bark_no_target"));
                    Finish(player, true);
                    return;
                }
                ready = Time.time + Plugin.BarkCooldown.Value;
                step = Step.Dash;
                stepStart = Time.time;
                dashStart = Time.time;
                Broadcast(player, KindDash, victim.GetZDOID());
                RuneSound.Play(NorseDemigods.Resources.SfxWoosh5, player.transform, 0.9f, 1.3f, 40f);
                return;
            }
            // The stab pose lasts StabTime, then the state ends without a cancel broadcast.
            if (step == Step.Stab && elapsed >= StabTime)
            {
                Finish(player, false);
            }
        }

        /// <summary>
        /// Runs the physics side: when mounted it pins the rider, otherwise it moves the player
        /// only during a dash.
        /// </summary>
        public static void FixedStep(Player player)
        {
            if (mounted != null)
            {
                Ride(player);
                return;
            }
            if (step != Step.Dash)
            {
                return;
            }
            Rigidbody rb = body(player);
            if (victim == null || victim.IsDead() || rb == null)
            {
                Finish(player, true);
                return;
            }
            // Only horizontal distance counts, so a height difference cannot keep the dash going.
            Vector3 toVictim = victim.transform.position - player.transform.position;
            toVictim.y = 0f;
            float reach = victim.GetRadius() + 0.6f;
            // With a victim of radius 0.5, reach is 1.1 and the stab fires at 1.2 m or less. It
            // also fires after DashLimit even if the victim is still out of reach.
            if (toVictim.magnitude <= reach + 0.1f || Time.time - dashStart > DashLimit)
            {
                rb.linearVelocity = Vector3.zero;
                Stab(player);
                return;
            }
            Vector3 dir = toVictim.normalized;
            player.transform.rotation = Quaternion.LookRotation(dir);
            rb.rotation = player.transform.rotation;
            // Capped so one physics step cannot pass the reach point. For 3 m left at a 0.02 s
            // step this gives 150, capped to 45; for 0.5 m left it gives 25, which lands right at
            // reach.
            float speed = Mathf.Min(DashSpeed, (toVictim.magnitude - reach) / Time.fixedDeltaTime);
            // Keeps only downward vertical speed, so the dash never lifts the player but gravity
            // still acts.
            rb.linearVelocity = dir * speed + Vector3.up * Mathf.Min(0f, rb.linearVelocity.y);
            // Keeps the recorded peak air altitude at the current height, so the dash does not
            // build up fall height.
            maxAirAltitude(player) = player.transform.position.y;
        }

        /// <summary>
        /// Damage goes through Combat.Hit. Only a victim that survives the hit is wrapped.
        /// </summary>
        private static void Stab(Player player)
        {
            step = Step.Stab;
            stepStart = Time.time;
            Broadcast(player, KindStab, victim.GetZDOID());
            Combat.Hit(player, victim, new HitData.DamageTypes { m_pierce = Plugin.BarkStabDamage.Value }, 0f, 0f);
            if (!victim.IsDead())
            {
                Plugin.Instance.StartCoroutine(Wrap(player, victim));
            }
        }

        /// <summary>
        /// The cancel effect is broadcast only if a step was actually running. Hand items come back
        /// through the reflected ShowHandItems.
        /// </summary>
        private static void Finish(Player player, bool cancelled)
        {
            if (cancelled && step != Step.None)
            {
                Broadcast(player, KindCancel, ZDOID.None);
            }
            step = Step.None;
            victim = null;
            if (handsHidden && player != null)
            {
                handsHidden = false;
                showHandItems.Invoke(player, new object[] { false, true });
            }
        }

        /// <summary>
        /// Runs over fixed steps after a stab and is independent of the ability state, so a new
        /// forge may start while it runs.
        /// </summary>
        private static IEnumerator Wrap(Player player, Character target)
        {
            if (target == null || target.IsDead() || player == null)
            {
                yield break;
            }
            ZNetView view = target.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                yield break;
            }
            // Takes ownership of the target's network object before moving it, and again before
            // destroying it.
            if (!view.IsOwner())
            {
                view.ClaimOwnership();
            }
            wrapping.Add(target);
            // Held in wrapping and by AIHold from here until the loop ends.
            AIHold.Acquire(target);
            Broadcast(player, KindRoots, target.GetZDOID());

            Vector3 spot = target.transform.position;
            Rigidbody rb = target.GetComponent<Rigidbody>();
            Collider[] colliders = target.GetComponentsInChildren<Collider>();
            Collider main = target.GetCollider();
            // Sink depth is the collider height plus 0.4; without a main collider, 2 + 0.4 = 2.4.
            float depth = (main != null ? main.bounds.size.y : 2f) + 0.4f;

            // Horizontal direction from the player to the target. Closer than 0.1 m, it falls back
            // to the target's forward.
            Vector3 away = spot - player.transform.position;
            away.y = 0f;
            away = away.sqrMagnitude > 0.01f ? away.normalized : target.transform.forward;
            // The beast rises radius + 2 m beyond the target, snapped to the ground height.
            Vector3 rise = spot + away * (target.GetRadius() + 2f);
            if (ZoneSystem.instance != null)
            {
                rise.y = ZoneSystem.instance.GetGroundHeight(rise);
            }
            // Falls back to the target's own spot if that ground is more than 2 m higher or lower,
            // or if a 1.3 m sphere 2.6 m up hits solid layers.
            if (Mathf.Abs(rise.y - spot.y) > 2f
                || Physics.CheckSphere(rise + Vector3.up * 2.6f, 1.3f, LayerMask.GetMask("Default", "static_solid", "Default_small", "piece")))
            {
                rise = spot;
            }
            // The beast faces back toward the player.
            Quaternion facing = Quaternion.LookRotation(-away);
            // Prefab name and level are read now, because the target is destroyed at the end.
            string prefab = Utils.GetPrefabName(target.gameObject);
            int level = target.GetLevel();

            bool spawned = false;
            bool sunk = false;
            float start = Time.time;
            // Runs one pass per fixed step until WrapTime has passed or the target object is gone.
            while (target != null && Time.time - start < WrapTime)
            {
                float elapsed = Time.time - start;
                if (!spawned && elapsed >= SpawnAt)
                {
                    spawned = true;
                    float bonus = player != null ? LevelBonus(player) : 0f;
                    RootBeast.Spawn(player, rise, facing, prefab, level,
                        Plugin.RootBeastTime.Value + bonus, Plugin.RootBeastHealth.Value + bonus,
                        Plugin.RootBeastArmor.Value + bonus, Plugin.RootBeastDamage.Value + bonus);
                }
                Vector3 pos = spot;
                if (elapsed > SpawnAt)
                {
                    // Colliders and gravity are switched off once, when sinking starts, so the
                    // body can pass into the ground.
                    if (!sunk)
                    {
                        sunk = true;
                        Collide(colliders, rb, false);
                    }
                    // Smoothstep easing. At elapsed 1.9, t = 0.5, the factor is 0.5, and a 2.4 m
                    // depth gives 1.2 m down.
                    float t = Mathf.Clamp01((elapsed - SpawnAt) / DragTime);
                    pos.y -= depth * t * t * (3f - 2f * t);
                    // A jitter of up to 0.05 m that fades to zero as t reaches 1.
                    float shake = 0.05f * (1f - t);
                    pos += new Vector3(Mathf.Sin(elapsed * 37f), 0f, Mathf.Cos(elapsed * 31f)) * shake;
                }
                // The rigidbody and the transform are both set, and velocity is zeroed, so physics
                // cannot move the target away from the path.
                if (rb != null)
                {
                    rb.position = pos;
                    rb.linearVelocity = Vector3.zero;
                }
                target.transform.position = pos;
                yield return new WaitForFixedUpdate();
            }

            if (target == null)
            {
                yield break;
            }
            wrapping.Remove(target);
            AIHold.Release(target);
            // A target that died or lost its network view gets its colliders back and is not
            // destroyed here. Any beast already spawned stays.
            if (target.IsDead() || !view.IsValid())
            {
                if (sunk)
                {
                    Collide(colliders, rb, true);
                }
                yield break;
            }
            // Makes sure a beast exists even if no pass of the loop reached SpawnAt.
            if (!spawned)
            {
                float bonus = player != null ? LevelBonus(player) : 0f;
                RootBeast.Spawn(player, rise, facing, prefab, level,
                    Plugin.RootBeastTime.Value + bonus, Plugin.RootBeastHealth.Value + bonus,
                    Plugin.RootBeastArmor.Value + bonus, Plugin.RootBeastDamage.Value + bonus);
            }
            if (!view.IsOwner())
            {
                view.ClaimOwnership();
            }
            ZNetScene.instance.Destroy(target.gameObject);
        }

        /// <summary>
        /// Turns every non-null collider and the rigidbody's gravity on or off together.
        /// </summary>
        private static void Collide(Collider[] colliders, Rigidbody rb, bool on)
        {
            foreach (Collider collider in colliders)
            {
                if (collider != null)
                {
                    collider.enabled = on;
                }
            }
            if (rb != null)
            {
                rb.useGravity = on;
            }
        }

        /// <summary>
        /// Refused while already mounted or while a bark step is running.
        /// </summary>
        public static void Mount(Player player, RootBeast beast)
        {
            if (mounted != null || step != Step.None)
            {
                return;
            }
            mounted = beast;
            // Collision between rider and beast is turned off so that pinning the rider to the
            // shoulders does not push them apart.
            SetTouching(player, beast, false);
            Plugin.Log("Kvasir climbs onto the creature of roots.");
            RuneSound.Play(NorseDemigods.Resources.SfxWoosh5, player.transform, 0.5f, 1.1f, 40f);
        }

        private static void SetTouching(Player player, RootBeast beast, bool touching)
        {
            Collider mine = player != null ? player.GetCollider() : null;
            // Nothing changes unless both colliders are found.
            Collider theirs = beast != null && beast.TryGetComponent(out Character character) ? character.GetCollider() : null;
            if (mine != null && theirs != null)
            {
                Physics.IgnoreCollision(mine, theirs, !touching);
            }
        }

        /// <summary>
        /// mounted is cleared first, so Dismount is a no-op when nothing is mounted. The player is
        /// set 2.6 m to the beast's right, at ground height but never below the beast's own y.
        /// </summary>
        public static void Dismount(Player player)
        {
            RootBeast beast = mounted;
            mounted = null;
            if (player == null || beast == null)
            {
                return;
            }
            SetTouching(player, beast, true);
            Vector3 side = beast.transform.right * 2.6f;
            Vector3 pos = beast.transform.position + side;
            pos.y = ZoneSystem.instance != null
                ? Mathf.Max(ZoneSystem.instance.GetGroundHeight(pos), beast.transform.position.y)
                : pos.y;
            Rigidbody rb = body(player);
            if (rb != null)
            {
                rb.position = pos;
                rb.linearVelocity = Vector3.zero;
            }
            player.transform.position = pos;
            maxAirAltitude(player) = pos.y;
        }

        /// <summary>
        /// Called from both Update and FixedStep. It pins the rider to the beast's shoulders and
        /// dismounts when the beast is ending or the player is dead.
        /// </summary>
        private static void Ride(Player player)
        {
            if (mounted == null || mounted.Ending || player.IsDead())
            {
                Dismount(player);
                return;
            }
            Vector3 seat = mounted.Shoulders;
            Rigidbody rb = body(player);
            if (rb != null)
            {
                rb.position = seat;
                rb.linearVelocity = Vector3.zero;
            }
            player.transform.position = seat;
            maxAirAltitude(player) = seat.y;
            // Zeroing the last ground touch keeps the rider recorded as off the ground.
            lastGroundTouch(player) = 0f;
        }

        /// <summary>
        /// Leaves the cooldown, pressStart and the wrapping set unchanged.
        /// </summary>
        public static void Reset()
        {
            step = Step.None;
            victim = null;
            handsHidden = false;
            mounted = null;
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class Player_Update_Patch
        {
            /// <summary>
            /// Local player only, in this order: input, heart effect, step update, then riding.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer)
                {
                    return;
                }
                Input(__instance);
                BarkHeartFx.Tick(__instance);
                if (step != Step.None)
                {
                    Update(__instance);
                }
                if (mounted != null)
                {
                    Ride(__instance);
                }
            }
        }

        [HarmonyPatch(typeof(Player), "SetControls")]
        private static class Player_SetControls_Patch
        {
            /// <summary>
            /// During a bark step every movement and action input is cleared. While mounted,
            /// movement is cleared and jump dismounts; jump, crouch and dodge are then dropped.
            /// </summary>
            private static void Prefix(Player __instance, ref Vector3 movedir, ref bool attack, ref bool attackHold,
                ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold,
                ref bool jump, ref bool crouch, ref bool dodge)
            {
                if (__instance != Player.m_localPlayer)
                {
                    return;
                }
                if (step != Step.None)
                {
                    movedir = Vector3.zero;
                    attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = jump = crouch = dodge = false;
                    return;
                }
                if (mounted != null)
                {
                    movedir = Vector3.zero;
                    if (jump)
                    {
                        Dismount(__instance);
                    }
                    jump = crouch = dodge = false;
                }
            }
        }

        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static class Character_ApplyDamage_Patch
        {
            /// <summary>
            /// Returning false skips ApplyDamage, so a held character cannot take damage while it
            /// sinks. The Count check skips the lookup when nothing is held.
            /// </summary>
            private static bool Prefix(Character __instance)
            {
                return wrapping.Count == 0 || !wrapping.Contains(__instance);
            }
        }

        [HarmonyPatch(typeof(Player), "OnDestroy")]
        private static class Player_OnDestroy_Patch
        {
            /// <summary>
            /// Clears the static state when the local player object is destroyed, so a new player
            /// starts idle.
            /// </summary>
            private static void Prefix(Player __instance)
            {
                if (__instance == Player.m_localPlayer)
                {
                    Reset();
                }
            }
        }
    }
}
