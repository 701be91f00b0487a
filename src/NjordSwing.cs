using BepInEx.Configuration;
using HarmonyLib;
using NorseDemigods;
using UnityEngine;

namespace LoreAccurateDemigods;

// Njord's rope swing (block and secondary attack while wet and on the
// ground): after a charge he is launched up and forward along the look
// direction; holding attack in the air catches a tall surface nearby with a
// rope to swing from, up to three times. Landing or swimming ends it.
//
// Only the local player is driven here; the effects are broadcast to the
// others.
internal static class NjordSwing
{
    private enum Phase
    {
        None,
        Charge,
        Air,
        Rope,
    }

    public const float ChargeTime = 2.5f;
    public const float Cooldown = 26f;
    public const int MaxSwings = 3;

    // What every bit of it is tuned to.
    private const float Gravity = 18f;
    private const float UpSpeed = 19f;
    private const float ForwardSpeed = 14f;
    private const float SteerAccel = 7f;
    private const float MaxSpeed = 34f;
    private const float RopeSpeed = 26f;
    private const float ReachRange = 30f;
    private const float MinAbove = 3f;
    private const float MinObjectHeight = 3.5f;
    private const float AnchorLift = 5f;
    private const float MinReach = 7f;
    private const float BestReach = 16f;
    private const float MinAimReach = 4f;
    private const float AimRadius = 1.2f;
    private const float AimLift = 4f;
    private const float AimCone = 28f;
    private const float RopeEase = 0.2f;
    private const float RopeClearance = 2f;
    private const float RopeReel = 4f;
    private const float SwingLength = 14f;
    private const float PullReel = 14f;
    private const float PullFade = 6f;
    private const float PullGravity = 0.35f;
    private const float CeilingShare = 0.25f;
    private const float BoostStart = 0.1f;
    private const float BoostEnd = 1.1f;
    private const float BoostSpeed = 13f;
    private const float SpeedEase = 18f;
    private const float CeilingEase = 30f;
    // Looking up lets him rise this much higher on the rope.
    private const float AimedRise = 8f;
    private const float MaxRopeTime = 5f;
    private const float RetryInterval = 0.3f;
    private static Phase phase = Phase.None;
    private static float phaseStart;
    private static float ready;
    private static Vector3 velocity;
    private static Vector3 lastPosition;
    private static Vector3 steer;
    private static Vector3 anchor;
    private static float ropeLength;
    private static float ropeTarget;
    private static int swings;
    private static bool attackHeld;
    private static bool needRelease;
    private static float nextTry;
    private static float nextMessage;

    private static readonly AccessTools.FieldRef<Character, Rigidbody> body =
        AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
    private static readonly AccessTools.FieldRef<Character, float> maxAirAltitude =
        AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
    private static readonly Collider[] nearby = new Collider[256];
    private static int anchorMask;

    public static bool Active => phase != Phase.None;
    /// <summary>
    /// The cooldown only starts at Finish, so while the swing runs the full cooldown is reported.
    /// </summary>
    public static float CooldownLeft => Active ? Cooldown : Mathf.Max(0f, ready - Time.time);
    public static int SwingsLeft => MaxSwings - swings;

    private static int AnchorMask
    {
        get
        {
            if (anchorMask == 0)
            {
                anchorMask = LayerMask.GetMask("Default", "static_solid", "piece");
            }
            return anchorMask;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    private static class Player_SetControls_Patch
    {
        private static void Prefix(Player __instance, ref Vector3 movedir, ref bool attack,
            ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold,
            ref bool block, ref bool blockHold, ref bool jump, ref bool crouch,
            ref bool autoRun, ref bool dodge)
        {
            if (__instance != Player.m_localPlayer)
            {
                return;
            }
            if (!Active)
            {
                // The start needs a secondary attack press while block is held.
                if (!secondaryAttack || !blockHold)
                {
                    return;
                }
                TryStart(__instance);
                // When TryStart refuses, the inputs pass through untouched.
                if (!Active)
                {
                    return;
                }
            }
            Controls(__instance, movedir);
            // While the swing runs, every input is swallowed after being read into steering, so
            // the game does not act on it.
            movedir = Vector3.zero;
            attack = attackHold = secondaryAttack = secondaryAttackHold = false;
            block = blockHold = jump = crouch = autoRun = dodge = false;
        }
    }

    // Runs the swing every physics step for the local player.
    internal static class Character_CustomFixedUpdate_Patch
    {
        internal static void Postfix(Character __instance)
        {
            if (phase != Phase.None && __instance == Player.m_localPlayer)
            {
                Step((Player)__instance, Time.fixedDeltaTime);
            }
        }
    }

    // The swing ends when the local player goes away.
    [HarmonyPatch(typeof(Player), "OnDestroy")]
    private static class Player_OnDestroy_Patch
    {
        private static void Prefix(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
            {
                // The swing is dropped without starting a cooldown.
                phase = Phase.None;
            }
        }
    }

    private static void TryStart(Player player)
    {
        if (Active || NjordLeap.Busy || NjordTornado.Riding || NjordBubble.Active
            || !player.IsOnGround() || player.IsAttached() || !NjordTentacles.Wet(player)
            || !Plugin.IsGod(player, "Njord"))
        {
            return;
        }
        if (Time.time < ready)
        {
            if (Time.time >= nextMessage)
            {
                nextMessage = Time.time + 1f;
                player.Message(MessageHud.MessageType.TopLeft,
                    Loc.T("lad_cd_swing", Mathf.CeilToInt(ready - Time.time)));
            }
            return;
        }
        phase = Phase.Charge;
        phaseStart = Time.time;
        swings = 0;
        needRelease = false;
        NjordFx.Broadcast(player, NjordFx.SwingCharge);
    }

    // Reads the held attack button and turns the movement input into
    // steering relative to the look direction.
    private static void Controls(Player player, Vector3 movedir)
    {
        attackHeld = ZInput.GetButton("Attack");
        // needRelease clears once attack is let go and stays clear after that.
        needRelease &= attackHeld;
        Vector3 forward = player.GetLookDir();
        forward.y = 0f;
        forward = forward.sqrMagnitude > 0.001f ? forward.normalized : player.transform.forward;
        // Right is Cross(up, forward). The clamp keeps diagonal input from steering harder than
        // straight input.
        steer = Vector3.ClampMagnitude(movedir.z * forward
            + movedir.x * Vector3.Cross(Vector3.up, forward), 1f);
    }

    private static void Launch(Player player, Rigidbody rb, Vector3 position)
    {
        Vector3 forward = player.GetLookDir();
        forward.y = 0f;
        forward = forward.sqrMagnitude > 0.001f ? forward.normalized : player.transform.forward;
        // With gravity 18, the 19 m/s upward launch peaks about 10 m up after about 1.06 s.
        velocity = forward * ForwardSpeed + Vector3.up * UpSpeed;
        rb.linearVelocity = velocity;
        lastPosition = position;
        phase = Phase.Air;
        phaseStart = Time.time;
        NjordFx.Broadcast(player, NjordFx.SwingLaunch);
        Helper.PlaySoundEffect(Resources.SfxHeavyImpact, position);
        Helper.PlaySoundEffect(Resources.SfxWoosh5, player.transform);
    }

    // First a sphere cast along the view onto something tall within reach.
    // Failing that, the tall collider nearby that best fits the look
    // direction and a good reach, checked by a ray to where the rope would
    // actually attach.
    private static bool FindAnchor(Player player, out Vector3 point)
    {
        point = Vector3.zero;
        Vector3 from = player.GetCenterPoint();
        Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
        Vector3 look = cam != null ? cam.forward : player.GetLookDir();
        // The cast starts at the point on the camera ray nearest the player, not behind the
        // camera, so things between camera and player are not caught.
        if (Physics.SphereCast(
                cam != null ? cam.position + look * Mathf.Max(0f, Vector3.Dot(from - cam.position, look)) : from,
                AimRadius, look, out RaycastHit aim, ReachRange, AnchorMask,
                QueryTriggerInteraction.Ignore)
            && Tall(aim.collider.bounds, from) && Across(aim.point, from) >= MinAimReach)
        {
            point = aim.point;
            // The anchor stays between 1.5 m above his centre and the lower of half a metre under
            // the top or 9 m above him.
            point.y = Mathf.Clamp(point.y, from.y + 1.5f,
                Mathf.Min(aim.collider.bounds.max.y - 0.5f, from.y + AnchorLift + AimLift));
            return true;
        }
        Vector3 flat = look;
        flat.y = 0f;
        flat.Normalize();
        float best = float.MaxValue;
        int found = Physics.OverlapSphereNonAlloc(from, ReachRange, nearby, AnchorMask,
            QueryTriggerInteraction.Ignore);
        for (int i = 0; i < found; i++)
        {
            Bounds bounds = nearby[i].bounds;
            if (!Tall(bounds, from))
            {
                continue;
            }
            Vector3 top = bounds.ClosestPoint(new Vector3(
                from.x, Mathf.Min(bounds.max.y - 0.5f, from.y + AnchorLift), from.z));
            Vector3 toward = top - from;
            float across = Across(top, from);
            if (across < MinReach || toward.magnitude > ReachRange)
            {
                continue;
            }
            float off = Vector3.Angle(new Vector3(toward.x, 0f, toward.z), flat);
            // Lower score for facing it and for a reach near the best one.
            float score = off + Mathf.Abs(across - BestReach) * 0.5f;
            if (off <= AimCone && score < best)
            {
                // A ray towards its middle finds the surface the rope hits.
                Vector3 reach = new Vector3(bounds.center.x, top.y, bounds.center.z) - from;
                if (!Physics.Raycast(from, reach.normalized, out RaycastHit hit, ReachRange,
                    AnchorMask, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                top = hit.point;
                if (top.y < from.y + 1.5f || Across(top, from) < MinReach)
                {
                    continue;
                }
                best = score;
                point = top;
            }
        }
        // best stays at MaxValue only when no collider passed every check.
        return best != float.MaxValue;
    }

    private static bool Tall(Bounds bounds, Vector3 from)
        => bounds.size.y >= MinObjectHeight && bounds.max.y >= from.y + MinAbove;

    private static float Across(Vector3 a, Vector3 b)
        => new Vector2(a.x - b.x, a.z - b.z).magnitude;

    private static void Attach(Player player)
    {
        // The search is tried at most every 0.3 s while attack is held, and a swing is counted
        // only when an anchor is found.
        if (Time.time < nextTry)
        {
            return;
        }
        nextTry = Time.time + RetryInterval;
        if (!FindAnchor(player, out anchor))
        {
            if (Time.time >= nextMessage)
            {
                nextMessage = Time.time + 1.5f;
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("lad_swing_nothing"));
            }
            return;
        }
        swings++;
        // A rope is never shorter than 4 m.
        ropeLength = Mathf.Max(4f, Vector3.Distance(player.GetCenterPoint(), anchor));
        // The rope reels in towards a swing length that stays clear of the
        // ground under the anchor, never longer than it started.
        float ground = ZoneSystem.instance != null
            ? ZoneSystem.instance.GetGroundHeight(anchor) : anchor.y - ropeLength;
        // With the anchor 10 m above ground and a 20 m start, the target is min(20, max(4, min(14,
        // 8))) = 8. Without a ZoneSystem the ground is taken as one rope length below.
        ropeTarget = Mathf.Min(ropeLength,
            Mathf.Max(4f, Mathf.Min(SwingLength, anchor.y - ground - RopeClearance)));
        phase = Phase.Rope;
        phaseStart = Time.time;
        NjordFx.Broadcast(player, NjordFx.SwingRope, anchor, ZDOID.None);
        Helper.PlaySoundEffect(Resources.SfxWoosh2, player.transform);
    }

    private static void Detach(Player player)
    {
        // Attack has to be let go before the next rope.
        needRelease = true;
        phase = Phase.Air;
        NjordFx.Broadcast(player, NjordFx.SwingDetach);
    }

    private static void Finish(Player player)
    {
        phase = Phase.None;
        ready = Time.time + Cooldown;
        // Resetting the highest point spares him the fall damage.
        maxAirAltitude(player) = player.transform.position.y;
        NjordFx.Broadcast(player, NjordFx.SwingEnd);
    }

    private static void Step(Player player, float dt)
    {
        Rigidbody rb = body(player);
        if (rb == null || player.IsDead())
        {
            Finish(player);
            return;
        }
        float held = Time.time - phaseStart;
        Vector3 position = player.transform.position;
        if (phase == Phase.Charge)
        {
            // While charging he cannot move sideways or upward, but falling is kept.
            rb.linearVelocity = new Vector3(0f, Mathf.Min(rb.linearVelocity.y, 0f), 0f);
            if (held >= ChargeTime)
            {
                Launch(player, rb, position);
            }
            return;
        }
        // The highest point follows him every step, so fall damage is measured only from where the
        // swing ends.
        maxAirAltitude(player) = position.y;
        // Right after launch he is still on the ground, so for the first 0.3 s before any rope the
        // landing check is skipped. Detach keeps phaseStart, but by then swings is above zero.
        bool justLaunched = phase == Phase.Air && held < 0.3f && swings == 0;
        // Landing only counts on the way down, so touching a ledge while rising does not end it.
        if (player.IsSwimming() || (!justLaunched && velocity.y <= 0f && player.IsOnGround()))
        {
            Finish(player);
            return;
        }

        // Where walls or the ground held him back, keep the speed he actually
        // moved with.
        Vector3 carried = (position - lastPosition) / dt;
        lastPosition = position;
        // Only when he moved under 30% of the intended speed on an axis is that axis replaced. An
        // intended 14 m/s with 3 m/s actually moved becomes 3.
        if (Mathf.Abs(carried.x) < Mathf.Abs(velocity.x) * 0.3f)
        {
            velocity.x = carried.x;
        }
        if (Mathf.Abs(carried.z) < Mathf.Abs(velocity.z) * 0.3f)
        {
            velocity.z = carried.z;
        }

        // Gravity and steering; while a long rope is still pulling him in,
        // most of the gravity drops out.
        float pulled = phase == Phase.Rope ? Mathf.Clamp01((ropeLength - SwingLength) / PullFade) : 0f;
        velocity += (Vector3.down * (Gravity * Mathf.Lerp(1f, PullGravity, pulled)) + steer * SteerAccel) * dt;

        // In the air, holding attack catches a new rope; on the rope, letting
        // go or hanging on too long drops it.
        if (phase == Phase.Air)
        {
            if (attackHeld && !needRelease && swings < MaxSwings)
            {
                Attach(player);
            }
        }
        else if (!attackHeld || held >= MaxRopeTime)
        {
            Detach(player);
        }
        else
        {
            // e ramps from 0 to 1 over the rope's first 0.2 s.
            float e = Mathf.SmoothStep(0f, 1f, held / RopeEase);
            // While the rope eases in it may still lengthen towards where he
            // is heading.
            Vector3 drift = position + velocity * dt - anchor;
            ropeLength = e < 1f
                ? Mathf.Max(ropeLength, Mathf.Min(drift.magnitude, ropeLength + RopeReel * dt))
                : ropeLength;
            // Then it reels in towards its target, never shorter than the
            // target and never longer than the distance to the anchor.
            ropeLength = Mathf.MoveTowards(ropeLength, ropeTarget,
                Mathf.Lerp(RopeReel, PullReel, pulled) * e * dt);
            ropeLength = Mathf.Max(ropeTarget, Mathf.Min(ropeLength, drift.magnitude));
            // Inside the rope's length he moves freely. Only beyond it is he drawn back onto the
            // sphere, gently while e is below 1.
            if (drift.sqrMagnitude > ropeLength * ropeLength)
            {
                velocity = Vector3.Lerp(velocity,
                    (anchor + drift.normalized * ropeLength - position) / dt, e);
            }

            float speed = velocity.magnitude;
            if (speed > RopeSpeed)
            {
                // Speed above 26 is brought down by at most 18 m/s every second.
                velocity *= Mathf.MoveTowards(speed, RopeSpeed, SpeedEase * dt) / speed;
            }
            Vector3 look = player.GetLookDir();
            // Upward speed is limited so he cannot rise far above the anchor;
            // looking up allows a little more.
            float height = anchor.y - Mathf.Max(RopeClearance, ropeLength * CeilingShare) - position.y
                + Mathf.Max(0f, look.y) * AimedRise;
            // This is the upward speed that would just reach the allowed height under gravity: 2 m
            // of room gives about 8.5 m/s.
            float ceiling = Mathf.Sqrt(2f * Gravity * Mathf.Max(0f, height));
            if (velocity.y > ceiling)
            {
                velocity.y = Mathf.MoveTowards(velocity.y, ceiling, CeilingEase * dt);
            }
            if (held >= BoostStart && held < BoostEnd)
            {
                float duration = BoostEnd - BoostStart;
                // This is a sine pulse over 1 s. The factor π/(2·duration) makes it sum to exactly
                // BoostSpeed, so 13 m/s is added along the look direction in all.
                velocity += look.normalized * (BoostSpeed * Mathf.PI / (2f * duration)
                    * Mathf.Sin((held - BoostStart) / duration * Mathf.PI) * dt);
            }
        }
        // No part of the swing goes faster than 34 m/s.
        velocity = Vector3.ClampMagnitude(velocity, MaxSpeed);
        rb.linearVelocity = velocity;
    }
}
