/*
 * Runs a tree climb for the local player as static state driven by Harmony postfixes. FindTree
 * picks a trunk, and Attach measures it and opens the climb. Controls stores the latest input,
 * which Step reads on each fixed update to move the feet, circle the trunk, drain stamina with a
 * bow out, and decide on letting go or falling. Hold, called from Step and again on every
 * Player.Update, pins rigidbody and transform to the pose Step computed. A slide that ends in a
 * fall sets a flag that waits for landing to spawn a ragdoll, GetUp stands the body up once its
 * time runs out, and Reset drops all of it.
 */
using System.Reflection;
using HarmonyLib;
using NorseDemigods;
using UnityEngine;

namespace LoreAccurateDemigods;

/// <summary>
/// The climb. The body attaches to a tree trunk, goes up, down and around it,
/// and lets go on jump. With a bow in hand he turns away from the trunk to
/// shoot, which drains stamina; with none left he slides down, and sliding
/// too fast or to the ground ends in a fall: a ragdoll he gets up from.
/// </summary>
internal static class KvasirClimb
{
    // The climb states announced to other clients.
    public const int FxClimbOn = 20;
    public const int FxClimbOff = 21;
    public const int FxClimbBow = 22;
    public const int FxClimbHands = 23;
    public const int FxFallen = 24;
    public const int FxRisen = 25;

    /// <summary>
    /// ZDO key under which ShareDraw publishes the bow draw fraction, or 0 when no bow is being
    /// drawn.
    /// </summary>
    public static readonly int DrawKey = "opt_climb_draw".GetStableHashCode();

    /// <summary>
    /// How far out from the trunk's surface the body sits.
    /// </summary>
    public const float BodyOffset = 0.42f;

    // The height above the feet at which the trunk is measured.
    private const float ChestHeight = 1.25f;

    /// <summary>
    /// Sideways speed in metres per second along the circle around the trunk; Step divides it by
    /// the circle's radius to get an angular speed.
    /// </summary>
    private const float OrbitSpeed = 2f;

    // Climbing and turning are this much faster while running.
    private const float RunFactor = 1.6f;

    // The ray is fired from this many metres out from the trunk's own axis.
    private const float RayStart = 6f;
    /// <summary>
    /// Seconds over which the body eases from where it stood to its first place on the trunk.
    /// </summary>
    private const float AttachTime = 0.2f;
    /// <summary>
    /// Seconds bowBlend takes to go from 0 to 1, that is, for the full half-turn away from the
    /// trunk.
    /// </summary>
    private const float TurnTime = 0.35f;
    /// <summary>
    /// Multiplier on attack stamina while the bow is out on the trunk.
    /// </summary>
    private const float ShotStaminaFactor = 1.3f;

    // With the bow out and no stamina left he slides down, starting at this
    // speed and getting faster each second; at the limit he falls.
    private const float SlideStart = 0.6f;
    private const float SlideAcceleration = 3f;
    private const float SlideLimit = 8f;

    /// <summary>
    /// Seconds the fallen body stays down; RagdollReach is the furthest, in metres, the ragdoll may
    /// lie from the player for GetUp to move him there.
    /// </summary>
    private const float RagdollTime = 2.5f;
    private const float RagdollReach = 6f;

    /// <summary>
    /// All climb state is static, so a single climb is tracked at a time, and every patch below
    /// acts only for the local player.
    /// </summary>
    private static bool climbing;
    private static bool handsHidden;
    private static bool bowMode;
    private static float bowBlend;
    private static float slide;
    /// <summary>
    /// Set when a slide ends the climb; the fixed-update patch then waits for landing, updating
    /// fallVelocity while he is in the air.
    /// </summary>
    private static bool fallOnLanding;
    private static Vector3 fallVelocity;
    private static Ragdoll ragdoll;
    /// <summary>
    /// Time at which the fallen body gets up; 0 means not fallen, which is what Fallen reads.
    /// </summary>
    private static float ragdollEnd;
    private static float lastDraw;
    /// <summary>
    /// The weapon held when the climb began, equipped again by Release if both hands are empty by
    /// then.
    /// </summary>
    private static ItemDrop.ItemData knife;
    private static TreeBase tree;
    private static Collider[] trunk;
    private static Vector3 axisBase;
    private static Vector3 axisUp;
    /// <summary>
    /// Current height of the feet, and the highest height they may reach on this trunk.
    /// </summary>
    private static float feet;
    private static float top;
    /// <summary>
    /// Degrees around the axis measured from world +Z toward +X, matching Atan2(x, z) in Attach.
    /// </summary>
    private static float angle;
    /// <summary>
    /// Distance of the trunk's surface from its axis at chest height, eased toward each new
    /// measurement.
    /// </summary>
    private static float distance;
    private static float attachStart;
    private static Vector3 attachFrom;
    private static Vector3 input;
    private static bool running;
    /// <summary>
    /// Latched by Controls and cleared only by Attach, so a jump press between fixed updates is not
    /// lost.
    /// </summary>
    private static bool letGo;
    private static Vector3 placed;
    private static Quaternion placedRotation;
    /// <summary>
    /// Accessors for private game fields, read and written directly by Hold, GetUp, Release and the
    /// patches.
    /// </summary>
    private static readonly AccessTools.FieldRef<Character, Rigidbody> body =
        AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
    private static readonly AccessTools.FieldRef<Character, float> maxAirAltitude =
        AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
    private static readonly AccessTools.FieldRef<Player, float> staminaRegenTimer =
        AccessTools.FieldRefAccess<Player, float>("m_staminaRegenTimer");
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> rightItem =
        AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> leftItem =
        AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");
    private static readonly AccessTools.FieldRef<SEMan, Character> seCharacter =
        AccessTools.FieldRefAccess<SEMan, Character>("m_character");
    private static readonly AccessTools.FieldRef<Attack, Humanoid> attacker =
        AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
    private static readonly MethodInfo showHandItems = AccessTools.Method(typeof(Humanoid), "ShowHandItems");
    private static readonly MethodInfo onRagdollCreated = AccessTools.Method(typeof(Humanoid), "OnRagdollCreated");
    /// <summary>
    /// Shared buffer for FindTree; colliders beyond the first 64 found are not looked at.
    /// </summary>
    private static readonly Collider[] nearby = new Collider[64];
    /// <summary>
    /// Camera blend toward the eyes (0 to 1) and the smoothed eye point it blends to.
    /// </summary>
    private static float eyeWeight;
    private static Vector3 eyeSpot;
    /// <summary>
    /// The player whose bow hand bone is cached in bowHand.
    /// </summary>
    private static Player bonesOf;
    private static Transform bowHand;

    private const float EyeHeight = 1.68f;

    public static bool Active
    {
        get { return climbing; }
    }

    public static bool BowMode
    {
        get { return climbing && bowMode; }
    }

    /// <summary>
    /// True from the moment Fall spawns a ragdoll until GetUp clears ragdollEnd.
    /// </summary>
    public static bool Fallen
    {
        get { return ragdollEnd > 0f; }
    }

    /// <summary>
    /// Returns the tree of the first solid collider, in the order the physics query lists them,
    /// within a 0.9 m sphere 0.6 m ahead of the body's centre. A tree whose root lies clearly
    /// behind is skipped: one 1 m straight back gives a dot of -1, below the -0.2 cut.
    /// </summary>
    public static TreeBase FindTree(Player player, Vector3 forward)
    {
        Vector3 centre = player.GetCenterPoint();
        int found = Physics.OverlapSphereNonAlloc(centre + forward * 0.6f, 0.9f, nearby);
        for (int i = 0; i < found; i++)
        {
            TreeBase tree = nearby[i].GetComponentInParent<TreeBase>();
            if (tree == null || nearby[i].isTrigger)
            {
                continue;
            }
            Vector3 toTree = tree.transform.position - centre;
            if (Vector3.Dot(toTree, forward) <= -0.2f)
            {
                continue;
            }
            return tree;
        }
        return null;
    }

    /// <summary>
    /// Measures the trunk and opens the climb; on false, nothing but tree and trunk has been
    /// touched. Every state field the last climb left behind is set afresh here.
    /// </summary>
    public static bool Attach(Player player, TreeBase target)
    {
        tree = target;
        trunk = target.GetComponentsInChildren<Collider>();
        axisBase = target.transform.position;
        // A trunk leaning more than 60 degrees from vertical (up.y at or below 0.5) is climbed
        // along world up instead.
        axisUp = target.transform.up.y > 0.5f ? target.transform.up : Vector3.up;
        Vector3 from = player.transform.position - axisBase;
        from.y = 0f;
        // Angle from the axis to the player: standing due east (+X) gives Atan2(1, 0) = 90.
        // Standing on the axis itself falls back to his facing plus 180.
        angle = from.sqrMagnitude > 0.001f
            ? Mathf.Atan2(from.x, from.z) * Mathf.Rad2Deg
            : player.transform.eulerAngles.y + 180f;
        feet = player.transform.position.y;
        // If no solid collider exists, top stays at float.MinValue; Surface then finds nothing
        // either, so the attach is refused.
        top = float.MinValue;
        foreach (Collider part in trunk)
        {
            if (part != null && !part.isTrigger)
            {
                top = Mathf.Max(top, part.bounds.max.y);
            }
        }
        // Down from the crown.
        top -= 1.75f;
        if (!Surface(feet, angle, out distance))
        {
            tree = null;
            trunk = null;
            return false;
        }

        climbing = true;
        letGo = false;
        input = Vector3.zero;
        attachStart = Time.time;
        attachFrom = player.transform.position;
        placed = attachFrom;
        placedRotation = player.transform.rotation;
        bowMode = false;
        bowBlend = 0f;
        slide = 0f;
        knife = player.GetCurrentWeapon();
        // HideHandItems' result is kept so that Release calls ShowHandItems only when this call
        // returned true.
        handsHidden = player.HideHandItems(false, true);

        KvasirAbilities.Broadcast(player, FxClimbOn, ZDOID.None);
        RuneSound.Play(NorseDemigods.Resources.SfxImpact1, player.transform, 0.30f, 1.3f, 40f);
        return true;
    }

    public static void Controls(Vector3 movedir, bool run, bool jump)
    {
        input = movedir;
        running = run;
        letGo |= jump;
    }

    // The trunk's surface, found by a ray cast inward toward the trunk's axis
    // at chest height. Gives the distance of the surface from the axis, or
    // false when the ray finds no trunk there.
    private static bool Surface(float feetHeight, float around, out float result)
    {
        float chest = feetHeight + ChestHeight;
        // Walks from axisBase along axisUp until the height reaches chest; dividing by axisUp.y
        // scales for a lean. With a straight trunk based at y 10 and chest at 12.25, the point is
        // 2.25 m up the axis.
        Vector3 axisPoint = axisBase + (axisUp * ((chest - axisBase.y) / axisUp.y));
        Vector3 outward = Quaternion.AngleAxis(around, Vector3.up) * Vector3.forward;
        // The ray starts RayStart out and points back at the axis with RayStart as its length, so
        // it cannot pass through the axis.
        Ray ray = new Ray(axisPoint + (outward * RayStart), -outward);
        result = float.MaxValue;
        foreach (Collider part in trunk)
        {
            RaycastHit hit;
            if (part != null && !part.isTrigger && part.Raycast(ray, out hit, RayStart))
            {
                // Turns hit distance into radius from the axis: a hit at 5.6 m gives 0.4 m. Across
                // colliders, the smallest radius is kept.
                result = Mathf.Min(result, RayStart - hit.distance);
            }
        }
        return result != float.MaxValue;
    }

    /// <summary>
    /// Checks run in order: tree lost or death, then jump, then bow state and stamina, then the
    /// fall and ground checks, and only then is a new pose worked out.
    /// </summary>
    private static void Step(Player player, float dt)
    {
        if (tree == null || player.IsDead())
        {
            Release(player, kick: false);
            return;
        }
        if (letGo)
        {
            Release(player, kick: true);
            return;
        }
        staminaRegenTimer(player) = 1f;
        bool bow = KvasirAbilities.IsBow(player.GetCurrentWeapon());
        // Drawing or putting away the bow resets the slide and tells other clients.
        if (bow != bowMode)
        {
            bowMode = bow;
            slide = 0f;
            KvasirAbilities.Broadcast(player, bow ? FxClimbBow : FxClimbHands, ZDOID.None);
        }
        if (bowMode)
        {
            player.UseStamina(Plugin.ClimbBowStaminaDrain.Value * dt);
        }
        ShareDraw(player);
        // Moves bowBlend at 1/TurnTime per second, so a full turn takes 0.35 s.
        bowBlend = Mathf.MoveTowards(bowBlend, bowMode ? 1f : 0f, dt / TurnTime);

        float speed = Plugin.ClimbSpeed.Value * (running ? RunFactor : 1f);
        // Without a ZoneSystem, ground is float.MinValue and none of the ground checks below can
        // trigger.
        float ground = ZoneSystem.instance != null
            ? ZoneSystem.instance.GetGroundHeight(player.transform.position)
            : float.MinValue;
        // With the bow out and the stamina gone he slides, faster each second.
        slide = bowMode && player.GetStamina() <= 0.5f
            ? Mathf.Max(slide, SlideStart) + (SlideAcceleration * dt)
            : 0f;
        // With the bow out, up/down input is ignored: he stays put, or slides once stamina is at
        // 0.5 or less. The slide starts at 0.6 m/s and gains 3 m/s each second, reaching
        // SlideLimit after about 2.5 s.
        float vertical = bowMode ? -slide : input.z * speed;
        float rising = feet + (vertical * dt);
        // Rising is capped at top, but if the feet already stand above top the cap is the feet, so
        // he cannot climb higher but is not pulled down.
        float level = Mathf.Min(rising, Mathf.Max(top, feet));

        // Sliding too fast, or sliding down to the ground, ends in a fall.
        if (slide >= SlideLimit || (slide > 0f && level <= ground + 0.05f))
        {
            // The fixed-update patch takes over from here; the slide speed is the starting
            // velocity for the ragdoll.
            fallOnLanding = true;
            fallVelocity = Vector3.down * slide;
            player.Message(MessageHud.MessageType.Center, Loc.T("lad_climb_fell"));
            Release(player, kick: false);
            return;
        }
        // Climbing down to the ground by hand just lets go, with no kick and no fall.
        if (!bowMode && input.z < 0f && level <= ground + 0.05f)
        {
            Release(player, kick: false);
            return;
        }
        level = Mathf.Max(level, ground + 0.05f);

        float around = bowMode ? 0f : input.x;
        // Sideways input becomes an angle step: input.x 1, walking, dt 0.02, distance 0.4 gives 2
        // * 0.02 / 0.82 rad, about 2.8 degrees. The radius is floored at 0.3, and positive input
        // lowers the angle.
        float turned = angle - (around * OrbitSpeed * (running ? RunFactor : 1f) * dt / Mathf.Max(0.3f, distance + BodyOffset) * Mathf.Rad2Deg);
        float nextDistance;
        // If the ray misses at the new height and angle (off the trunk's end or in a gap), feet
        // and angle stay as they were. The radius eases toward the new surface at up to 2 m per
        // second.
        if (Surface(level, turned, out nextDistance))
        {
            feet = level;
            angle = turned;
            distance = Mathf.MoveTowards(distance, nextDistance, 2f * dt);
        }

        Vector3 outward = Quaternion.AngleAxis(angle, Vector3.up) * Vector3.forward;
        float chest = feet + ChestHeight;
        Vector3 axis = axisBase + (axisUp * ((chest - axisBase.y) / axisUp.y));
        Vector3 target = axis + (outward * (distance + BodyOffset));
        target.y = feet;
        // SmoothStep clamps its input, so after AttachTime the body sits exactly on the target.
        placed = Vector3.Lerp(attachFrom, target, Mathf.SmoothStep(0f, 1f, (Time.time - attachStart) / AttachTime));
        // Faces the trunk (-outward), then turns up to 180 degrees about world up as bowBlend
        // rises, so with the bow fully out he faces away.
        placedRotation = Quaternion.AngleAxis(180f * Mathf.SmoothStep(0f, 1f, bowBlend), Vector3.up) * Quaternion.LookRotation(-outward);
        Hold(player);
    }

    private static void ShareDraw(Player player)
    {
        // A draw in progress is floored at 0.01, so 0 means only not drawing.
        float draw = bowMode && player.IsDrawingBow()
            ? Mathf.Max(0.01f, player.GetAttackDrawPercentage())
            : 0f;
        // Publishes only on a change of more than 0.1, on dropping to 0, or on first reaching 1.
        // From 0.35 to 0.42 is skipped; from 0.95 to 1.0 is sent.
        if (Mathf.Abs(draw - lastDraw) <= 0.1f && (draw != 0f || lastDraw == 0f) && (draw < 1f || lastDraw >= 1f))
        {
            return;
        }
        lastDraw = draw;
        ZNetView view = KvasirDisguise.nview(player);
        if (view != null && view.IsValid())
        {
            view.GetZDO().Set(DrawKey, draw);
        }
    }

    private static void Fall(Player player)
    {
        GameObject prefab = null;
        // The last death-effect prefab carrying a Ragdoll is the one used.
        foreach (EffectList.EffectData effect in player.m_deathEffects.m_effectPrefabs)
        {
            if (effect.m_prefab != null && effect.m_prefab.GetComponent<Ragdoll>() != null)
            {
                prefab = effect.m_prefab;
            }
        }
        if (prefab == null)
        {
            // Without a ragdoll prefab the body still goes down: a stun it
            // stays down in until it gets up.
            Plugin.Instance.StartCoroutine(Combat.Stun(player, player.transform.forward, RagdollTime));
            return;
        }
        ragdoll = Object.Instantiate(prefab, player.transform.position, player.transform.rotation).GetComponent<Ragdoll>();
        // fallVelocity is the speed last recorded in the air, so the ragdoll carries on with the
        // fall's motion.
        ragdoll.Setup(fallVelocity, 0f, 0f, 0f, null, 1);
        onRagdollCreated.Invoke(player, new object[] { ragdoll });
        ragdollEnd = Time.time + RagdollTime;
        KvasirAbilities.Broadcast(player, FxFallen, ZDOID.None);
    }

    private static void GetUp(Player player)
    {
        // Reads the ragdoll's position before destroying it. A dead player, or a ragdoll more than
        // RagdollReach away, leaves the player where he is.
        Vector3 where = ragdoll != null ? ragdoll.GetAverageBodyPosition() : player.transform.position;
        if (ragdoll != null && ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(ragdoll.gameObject);
        }
        ragdoll = null;
        ragdollEnd = 0f;
        KvasirAbilities.Broadcast(player, FxRisen, ZDOID.None);
        if (player.IsDead() || Vector3.Distance(where, player.transform.position) > RagdollReach)
        {
            return;
        }
        where.y = ZoneSystem.instance != null
            ? ZoneSystem.instance.GetGroundHeight(where)
            : player.transform.position.y;
        Rigidbody rigidbody = body(player);
        if (rigidbody != null)
        {
            rigidbody.position = where;
            rigidbody.linearVelocity = Vector3.zero;
        }
        player.transform.position = where;
        // Air altitude is reset to the new height so the move itself does not count as a drop.
        maxAirAltitude(player) = where.y;
    }

    // The rigidbody holds him where the climb says and the transform
    // follows; the air altitude is pinned to the level he is at now, so the
    // climb is never taken as a fall.
    private static void Hold(Player player)
    {
        Rigidbody rigidbody = body(player);
        if (rigidbody != null)
        {
            rigidbody.position = placed;
            rigidbody.rotation = placedRotation;
            rigidbody.linearVelocity = Vector3.zero;
        }
        player.transform.SetPositionAndRotation(placed, placedRotation);
        maxAirAltitude(player) = placed.y;
    }

    private static void Release(Player player, bool kick)
    {
        // Clearing climbing first stops Step and Hold from running on the next updates.
        climbing = false;
        tree = null;
        trunk = null;
        if (handsHidden)
        {
            handsHidden = false;
            showHandItems.Invoke(player, new object[] { false, true });
        }
        // With both hands empty, the weapon he carried up is drawn again.
        if (rightItem(player) == null && leftItem(player) == null && knife != null && player.GetInventory().ContainsItem(knife))
        {
            player.EquipItem(knife, triggerEquipEffects: true);
        }
        knife = null;
        // bowMode is cleared before ShareDraw so that a draw of 0 is published.
        bowMode = false;
        ShareDraw(player);

        KvasirAbilities.Broadcast(player, FxClimbOff, ZDOID.None);
        // Air altitude starts from the height he let go at, so any fall is measured from there.
        maxAirAltitude(player) = player.transform.position.y;
        Rigidbody rigidbody = body(player);
        if (kick && rigidbody != null)
        {
            // A jump off pushes him 4.5 m/s back from where he faces and 4 m/s up.
            rigidbody.linearVelocity = -player.transform.forward * 4.5f + Vector3.up * 4f;
            Helper.PlaySoundEffect(NorseDemigods.Resources.SfxWoosh5, player.transform);
        }
    }

    /// <summary>
    /// Drops all state without acting on the player: hand items are not shown again and nothing is
    /// broadcast.
    /// </summary>
    public static void Reset()
    {
        climbing = false;
        handsHidden = false;
        fallOnLanding = false;
        knife = null;
        lastDraw = 0f;
        if (ragdoll != null && ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(ragdoll.gameObject);
        }
        ragdoll = null;
        ragdollEnd = 0f;
        tree = null;
        trunk = null;
    }

    [HarmonyPatch(typeof(SEMan), "ModifyAttackStaminaUsage")]
    private static class SEMan_ModifyAttackStaminaUsage_Patch
    {
        /// <summary>
        /// Attack stamina for the local player in bow mode is scaled: a cost of 10 becomes 13.
        /// </summary>
        private static void Postfix(SEMan __instance, ref float staminaUse)
        {
            if (BowMode && seCharacter(__instance) == Player.m_localPlayer)
            {
                staminaUse *= ShotStaminaFactor;
            }
        }
    }

    internal static class Character_CustomFixedUpdate_Patch
    {
        /// <summary>
        /// While climbing this drives Step. After a slide-fall it waits: landing on ground spawns
        /// the fall, landing in water drops it, and in the air it records the body's velocity for
        /// the ragdoll.
        /// </summary>
        internal static void Postfix(Character __instance)
        {
            if (climbing && __instance == Player.m_localPlayer)
            {
                Step((Player)__instance, Time.fixedDeltaTime);
            }
            else if (fallOnLanding && __instance == Player.m_localPlayer)
            {
                if (__instance.IsOnGround() || __instance.IsSwimming())
                {
                    fallOnLanding = false;
                    if (__instance.IsOnGround())
                    {
                        Fall((Player)__instance);
                    }
                }
                else
                {
                    fallVelocity = body(__instance).linearVelocity;
                }
            }
        }
    }

    // While he clings with the bow out, the camera eases in to his eyes.
    [HarmonyPatch(typeof(GameCamera), "GetCameraPosition")]
    private static class GameCamera_GetCameraPosition_Patch
    {
        private static void Postfix(ref Vector3 pos, ref Quaternion rot)
        {
            Player player = Player.m_localPlayer;
            bool clinging = BowMode && player != null && !player.IsDead();
            // The blend goes 0 to 1 in 0.3 s of unscaled time, so it keeps running while the game
            // is slowed or paused.
            eyeWeight = Mathf.MoveTowards(eyeWeight, clinging ? 1f : 0f, Time.unscaledDeltaTime / 0.3f);
            if (eyeWeight <= 0f || player == null)
            {
                return;
            }
            Vector3 look = player.GetLookDir();
            Vector3 target = player.transform.position + (Vector3.up * EyeHeight) + (look * 0.3f);
            // Framerate-independent smoothing: at 60 fps, follow is 1 - e^-0.42, about 0.34 of the
            // gap each frame.
            float follow = 1f - Mathf.Exp(-25f * Time.unscaledDeltaTime);
            // Snaps straight to the eyes when the blend has only just begun or the target is more
            // than 2 m away.
            eyeSpot = eyeWeight < 0.05f || (eyeSpot - target).sqrMagnitude > 4f
                ? target
                : Vector3.Lerp(eyeSpot, target, follow);
            pos = Vector3.Lerp(pos, eyeSpot, Mathf.SmoothStep(0f, 1f, eyeWeight));
        }
    }

    // A shot off the trunk leaves from the bow hand and still flies along
    // where he is aiming.
    [HarmonyPatch(typeof(Attack), "GetProjectileSpawnPoint")]
    private static class Attack_GetProjectileSpawnPoint_Patch
    {
        /// <summary>
        /// __0 and __1 are the spawn point and direction the game computed; both are replaced for
        /// the local player in bow mode.
        /// </summary>
        private static void Postfix(Attack __instance, ref Vector3 __0, ref Vector3 __1)
        {
            if (!BowMode || !(attacker(__instance) is Player player) || player != Player.m_localPlayer)
            {
                return;
            }
            FindBones(player);
            Vector3 aim = player.GetLookDir();
            // Falls back to 1.5 m above the feet when no hand bone is found.
            Vector3 spawn = bowHand != null ? bowHand.position : player.transform.position + Vector3.up * 1.5f;
            // A little ahead of the hand along the aim, so the arrow is never
            // behind the arm.
            spawn += aim * 0.35f;
            __0 = spawn;
            // The aim direction is recomputed from the moved spawn point.
            __1 = player.GetAimDir(spawn);
        }
    }

    /// <summary>
    /// Reads the bow hand off the body's own rig, once per player.
    /// </summary>
    private static void FindBones(Player player)
    {
        // The cache is kept while the same player is passed and the bone still exists; otherwise
        // the bone is looked up again.
        if (ReferenceEquals(bonesOf, player) && bowHand != null)
        {
            return;
        }
        bonesOf = player;
        GameObject model = player.GetVisual();
        Animator animator = model != null ? model.GetComponentInChildren<Animator>() : null;
        // Only a humanoid Animator rig yields a bone; otherwise bowHand is null.
        bowHand = animator != null && animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.LeftHand) : null;
    }

    // Every frame the climbing body is held in place again, and a fallen one
    // gets up once its time is over.
    [HarmonyPatch(typeof(Player), "Update")]
    private static class Player_Update_Patch
    {
        private static void Postfix(Player __instance)
        {
            if (climbing && __instance == Player.m_localPlayer)
            {
                // Holding again in Update as well as in the fixed step keeps the drawn pose from
                // drifting between fixed updates.
                Hold(__instance);
            }
            else if (Fallen && __instance == Player.m_localPlayer)
            {
                if (Time.time >= ragdollEnd || __instance.IsDead())
                {
                    GetUp(__instance);
                }
            }
        }
    }
}
