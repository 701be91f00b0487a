/*
 * Lets another player ride along on a spinning Thor. The rider's Use press, aimed at a spinning
 * player in range, sends GrabRpc to that player's owner, which keeps the rider as pending; when
 * the flight starts, OnFlightStart checks that he is alive and close and broadcasts RideRpc to
 * everyone. Every client sets the rider's pose, and the rider's own client then pins him behind
 * Thor each physics step with his controls zeroed until the flight ends, either player dies or
 * MaxRide passes. All state is static and cleared when the local player object is destroyed.
 */
using System.Collections;
using HarmonyLib;
using NorseDemigods;
using UnityEngine;

namespace LoreAccurateDemigods
{
    // Another player can grab a spinning Thor and ride along while he flies; the
    // rider's controls are suppressed until the ride ends.
    internal static class ThorRider
    {
        /// <summary>
        /// Thor being ridden by the local player, null when not riding; rideStart is when the
        /// current ride began, checked against MaxRide.
        /// </summary>
        private static Player rideThor;
        private static readonly AccessTools.FieldRef<Character, Rigidbody> body =
            AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
        private static readonly AccessTools.FieldRef<Character, float> maxAirAltitude =
            AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
        private static float rideStart;

        public static bool Riding => rideThor != null;

        private const string GrabRpc = "LAD_ThorGrab";
        private const string RideRpc = "LAD_ThorRide";
        /// <summary>
        /// Aim cone half-angle in degrees; within CloseEnough units any spinning player qualifies
        /// regardless of aim.
        /// </summary>
        private const float AimAngle = 25f;
        private const float CloseEnough = 3f;
        private const float MaxRide = 30f;

        public static void RegisterRpc()
        {
            ZRoutedRpc.instance?.Register<ZDOID, ZDOID>(GrabRpc, RPC_Grab);
            ZRoutedRpc.instance?.Register<ZDOID, ZDOID, bool>(RideRpc, RPC_Ride);
        }

        private static Player FindPlayer(ZDOID id)
        {
            GameObject go = ZNetScene.instance?.FindInstance(id);
            return go != null ? go.GetComponent<Player>() : null;
        }

        private static readonly System.Func<Player, bool> takeInput =
            AccessTools.MethodDelegate<System.Func<Player, bool>>(
                AccessTools.Method(typeof(Player), "TakeInput"));

        [HarmonyPatch(typeof(Player), "Update")]
        private static class Player_Update_Patch
        {
            private static void Postfix(Player __instance)
            {
                // A player already riding cannot grab again.
                if (Riding || __instance != Player.m_localPlayer) return;
                if (!ZInput.GetButtonDown("Use") || !takeInput(__instance)) return;
                Player thor = FindSpinningThor(__instance);
                if (thor == null) return;
                // Addressed to Thor's owner with both ids; the rider's message shows at once,
                // before the owner accepts.
                ZRoutedRpc.instance?.InvokeRoutedRPC(thor.GetOwner(), GrabRpc,
                    thor.GetZDOID(), __instance.GetZDOID());
                __instance.Message(MessageHud.MessageType.Center,
                    Loc.T("lad_ride_rider", thor.GetPlayerName()));
            }
        }

        /// <summary>
        /// Rider waiting on Thor's client for the flight to start; a later grab replaces an earlier
        /// one.
        /// </summary>
        private static ZDOID pendingRider = ZDOID.None;

        // Runs on Thor's owner; the rider is remembered until the flight starts.
        private static void RPC_Grab(long sender, ZDOID thor, ZDOID rider)
        {
            Player me = Player.m_localPlayer;
            // Ignored unless this client's player is the addressed Thor and is spinning.
            if (me == null || me.GetZDOID() != thor || !ThorFlight.Spinning) return;
            pendingRider = rider;
            Player who = FindPlayer(rider);
            me.Message(MessageHud.MessageType.TopLeft,
                Loc.T("lad_ride_holding", who != null ? who.GetPlayerName() : Loc.T("lad_ride_someone")));
        }

        public static void ClearPending() => pendingRider = ZDOID.None;

        public static void OnFlightStart(Player thor)
        {
            // The pending rider is consumed whether or not the ride starts.
            Player who = pendingRider != ZDOID.None ? FindPlayer(pendingRider) : null;
            pendingRider = ZDOID.None;
            // No ride when the rider is gone, dead or farther than the configured range.
            if (who == null || who.IsDead()
                || Vector3.Distance(who.transform.position, thor.transform.position) > Plugin.RiderRange.Value)
                return;
            currentRider = who.GetZDOID();
            Broadcast(thor.GetZDOID(), currentRider, true);
        }

        public static void OnFlightEnd(Player thor)
        {
            // Only the client that started a ride ends it, with one broadcast.
            if (currentRider == ZDOID.None) return;
            Broadcast(thor.GetZDOID(), currentRider, false);
            currentRider = ZDOID.None;
        }

        private static Player FindSpinningThor(Player self)
        {
            // Keeps the spinning player with the smallest aim angle under 25 degrees within range;
            // one closer than 3 units gets angle 0, so it beats one 10 units away aimed at 5
            // degrees, and ties keep the first found.
            Player best = null;
            float bestAngle = AimAngle;
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            Vector3 aimFrom = cam != null ? cam.position : self.GetEyePoint();
            Vector3 lookDir = cam != null ? cam.forward : self.GetLookDir();
            foreach (Player other in Player.GetAllPlayers())
            {
                if (other == self || !ThorFx.IsSpinning(other)) continue;
                float dist = Vector3.Distance(other.transform.position, self.transform.position);
                if (dist > Plugin.RiderRange.Value) continue;
                float angle = dist < CloseEnough ? 0f
                    : Vector3.Angle(lookDir, other.GetCenterPoint() - aimFrom);
                if (angle < bestAngle) { bestAngle = angle; best = other; }
            }
            return best;
        }

        private static void Broadcast(ZDOID thor, ZDOID rider, bool on)
        {
            // Sent to everybody so every client updates the rider's pose.
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, RideRpc, thor, rider, on);
        }

        private static void RPC_Ride(long sender, ZDOID thorId, ZDOID riderId, bool on)
        {
            Player rider = FindPlayer(riderId);
            if (rider == null) return;
            Player thor = FindPlayer(thorId);
            // Everyone needs the pose on a remote rider or it keeps standing there.
            RiderPose.Get(rider).Set(on ? thor : null);
            // Only the rider's own client moves him and suppresses his controls.
            if (rider != Player.m_localPlayer) return;
            // A start message whose Thor cannot be found on this client is handled as a dismount.
            if (on && thor != null)
            {
                rideThor = thor;
                rideStart = Time.time;
                rider.Message(MessageHud.MessageType.Center, Loc.T("lad_ride_tight"));
            }
            else
            {
                Dismount(rider);
            }
        }

        private static void Dismount(Player rider)
        {
            // Sets the rider 1.3 units to Thor's right and 0.3 up, or leaves him where he is if
            // Thor is gone, with velocity zeroed.
            Player thor = rideThor;
            rideThor = null;
            RiderPose.Get(rider).Set(null);
            Vector3 side = thor != null
                ? thor.transform.position + thor.transform.right * 1.3f + Vector3.up * 0.3f
                : rider.transform.position;
            Rigidbody rb = body(rider);
            if (rb != null) { rb.position = side; rb.linearVelocity = Vector3.zero; }
            rider.transform.position = side;
            // A fall started while riding would be counted from the air he left
            // and kill him on landing.
            maxAirAltitude(rider) = side.y;
            Plugin.Instance.StartCoroutine(NoFallDamage(rider));
        }

        // Letting go mid-air starts a fall; no fall damage until he is on the ground.
        private static IEnumerator NoFallDamage(Player player)
        {
            // The loop ends on ground, in water, on death or after 5 s; the final assignment
            // leaves fall tracking at his height then, so a fall after the timeout is measured
            // from there.
            float timeout = Time.time + 5f;
            while (player != null && !player.IsDead() && !player.IsOnGround()
                && !player.IsSwimming() && Time.time < timeout)
            {
                maxAirAltitude(player) = player.transform.position.y;
                yield return null;
            }
            if (player != null) maxAirAltitude(player) = player.transform.position.y;
        }

        private static void Follow(Player rider)
        {
            // Any of these ends the ride from the rider's side, with no broadcast.
            if (rideThor == null || rideThor.IsDead() || rider.IsDead()
                || Time.time - rideStart > MaxRide)
            {
                Dismount(rider);
                return;
            }
            Vector3 fwd = RiderPose.Get(rider).FlightDirection;
            // Places the rider 0.4 above and 0.3 behind Thor along the pose's flight direction;
            // facing changes only when that direction's horizontal part has squared length over
            // 0.01.
            Vector3 pos = rideThor.transform.position + Vector3.up * 0.4f - fwd * 0.3f;
            Rigidbody rb = body(rider);
            if (rb != null) { rb.position = pos; rb.linearVelocity = Vector3.zero; }
            rider.transform.position = pos;
            Vector3 flat = new Vector3(fwd.x, 0f, fwd.z);
            if (flat.sqrMagnitude > 0.01f)
                rider.transform.rotation = Quaternion.LookRotation(flat);
            // Keeps the ride from counting as a fall.
            maxAirAltitude(rider) = pos.y;
        }

        // Keeps the local rider on Thor each physics step.
        internal static class Character_CustomFixedUpdate_Patch
        {
            internal static void Postfix(Character __instance)
            {
                // Only the local rider is moved, and only while a ride is active.
                if (rideThor != null && __instance == Player.m_localPlayer)
                    Follow((Player)__instance);
            }
        }

        // Zero the wish while riding so the base movement loop has no effect.
        [HarmonyPatch(typeof(Player), "SetControls")]
        private static class Player_SetControls_Patch
        {
            private static void Prefix(Player __instance,
                ref Vector3 movedir, ref bool attack, ref bool attackHold,
                ref bool secondaryAttack, ref bool secondaryAttackHold,
                ref bool block, ref bool blockHold, ref bool jump, ref bool dodge)
            {
                // Clears every control input before the original SetControls runs, only for the
                // local rider.
                if (rideThor != null && __instance == Player.m_localPlayer)
                {
                    movedir = Vector3.zero;
                    attack = attackHold = secondaryAttack = secondaryAttackHold =
                        block = blockHold = jump = dodge = false;
                }
            }
        }

        [HarmonyPatch(typeof(Player), "GetHoverText")]
        private static class Player_GetHoverText_Patch
        {
            private static void Postfix(Player __instance, ref string __result)
            {
                // Shown only on other players who are spinning.
                if (__instance != Player.m_localPlayer && ThorFx.IsSpinning(__instance))
                    __result += "\n[<color=yellow><b>$KEY_Use</b></color>] $lad_ride_hover";
            }
        }

        [HarmonyPatch(typeof(Player), "OnDestroy")]
        private static class Player_OnDestroy_Patch
        {
            private static void Prefix(Player __instance)
            {
                // Clears the static ride state so the next local player object does not inherit
                // it; the pose is not reset here.
                if (__instance != Player.m_localPlayer) return;
                rideThor = null;
                pendingRider = ZDOID.None;
                currentRider = ZDOID.None;
            }
        }

        /// <summary>
        /// Rider accepted by this client as Thor; set in OnFlightStart and cleared in OnFlightEnd.
        /// </summary>
        private static ZDOID currentRider = ZDOID.None;
    }
}
