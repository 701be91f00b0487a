/*
 * Runs a tree-uprooting power for the local player as a static phase machine, with LogVisual
 * building and breaking the carried log. A Player.Update postfix advances it: a Use press grips a
 * tree in front, and repeated presses fill a decaying gauge until the tree is destroyed and
 * lifted. Attack or block, read in a SetControls prefix, then slams or throws it. Each step goes
 * through Broadcast as a kind code with a point, prefab hash and value, which TreeFx plays on each
 * client. The state is static, serves one local player, and is cleared when that player is
 * destroyed.
 */
using System.Collections.Generic;
using HarmonyLib;
using NorseDemigods;
using UnityEngine;

namespace LoreAccurateDemigods;

internal static class ThorTree
{
    // ---------------------------------------------------------------- network
    private const string RpcName = "LAD_ThorTree";
    /// <summary>
    /// Kind codes sent over the RPC and matched in TreeFx.Play. KindThrow + 100 (105) is also sent,
    /// for the throw wind-up, while KindThrow itself marks the release.
    /// </summary>
    public const int KindGrip = 1;     // point = tree position, value = trunk offset
    public const int KindRelease = 2;
    public const int KindUproot = 3;   // point = tree position, value = tree scale
    public const int KindSlam = 4;
    public const int KindThrow = 5;    // point = direction, value = tree scale
    public const int KindDrop = 6;

    /// <summary>
    /// Local progression runs None → Grip → Lift → Hold, then Slam or Throw back to None. Release
    /// and Drop also return to None.
    /// </summary>
    private enum Phase { None, Grip, Lift, Hold, Slam, Throw }

    private static Phase phase;
    private static float phaseStart;
    /// <summary>
    /// The gripped tree is cleared once it is uprooted or released, so Lift and later phases work
    /// from treeHash and logScale instead.
    /// </summary>
    private static TreeBase tree;
    private static float progress;
    /// <summary>
    /// Gauge added per Use press, set from the tree's toughness in TryGrip.
    /// </summary>
    private static float gain;
    private static float nextShake;
    /// <summary>
    /// Prefab hash taken from the tree's ZDO, which peers use to look up the tree and log prefabs.
    /// </summary>
    private static int treeHash;
    private static float logScale;
    private static bool struck;    // one-shot flag for timed blows

    /// <summary>
    /// These are seconds measured from phaseStart. Lift becomes Hold after LiftTime, the slam lands
    /// at SlamHit and ends at SlamEnd, and the throw releases at ThrowRelease and ends at ThrowEnd.
    /// TreeFx reads the same values to time its poses.
    /// </summary>
    public const float LiftTime = 1.3f;
    public const float SlamHit = 0.5f;
    public const float SlamEnd = 0.85f;
    public const float ThrowRelease = 0.32f;
    public const float ThrowEnd = 0.6f;

    /// <summary>
    /// Reach caps the horizontal distance for picking a tree, and the grip breaks beyond Reach + 1
    /// (4.2). Decay drains the gauge per second, so the 0.15 starting value empties in 0.5 s
    /// without presses.
    /// </summary>
    private const float Reach = 3.2f;
    private const float Decay = 0.3f;
    private const float SlamDamage = 150f;
    public const float RollDamage = 90f;

    /// <summary>
    /// Bound by reflection to Player's TakeInput, and Use is only acted on when it returns true.
    /// </summary>
    private static readonly System.Func<Player, bool> takeInput =
        AccessTools.MethodDelegate<System.Func<Player, bool>>(
            AccessTools.Method(typeof(Player), "TakeInput"));

    public static bool Busy => phase != Phase.None;
    public static bool Gripping => phase == Phase.Grip;
    public static float Progress => progress;

    public static void RegisterRpc()
    {
        // The type parameters match RPC_Fx after its sender argument. This registration is what
        // lets RPC_Fx receive the routed calls that Broadcast sends.
        ZRoutedRpc.instance?.Register<ZDOID, int, Vector3, int, float>(RpcName, RPC_Fx);
    }

    /// <summary>
    /// Routes the effect to every peer, or plays it locally when there is no network.
    /// </summary>
    private static void Broadcast(Player player, int kind, Vector3 point, int hash, float value)
    {
        if (ZRoutedRpc.instance is not null && player.GetZDOID() != ZDOID.None)
        {
            // Target 0 addresses every peer, the sender included, so the local player's own TreeFx
            // is also driven through RPC_Fx.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, player.GetZDOID(), kind, point, hash, value);
        }
        else
        {
            TreeFx.Of(player).Play(kind, point, hash, value);
        }
    }

    private static void RPC_Fx(long sender, ZDOID playerId, int kind, Vector3 point, int hash, float value)
    {
        if (Plugin.Headless)
        {
            return;
        }
        // The player is found by ZDOID, so a peer that has no instance of that player ignores the
        // effect.
        GameObject go = ZNetScene.instance?.FindInstance(playerId);
        if (go is not null && go.TryGetComponent(out Player player))
        {
            TreeFx.Of(player).Play(kind, point, hash, value);
        }
    }

    private static bool UsePressed() => ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse");

    private static void SetPhase(Phase next)
    {
        phase = next;
        phaseStart = Time.time;
    }

    /// <summary>
    /// Picks the nearest tree in front. Colliders are gathered in a 2 m sphere centred 1.6 m ahead
    /// and 1 m up. A tree root is kept only if its horizontal direction has a dot of at least 0.2
    /// with the flattened facing, and it is closer than Reach and every earlier pick. For example,
    /// a tree 2 m straight ahead beats one 3 m away, and one behind the player is skipped even if
    /// its collider reaches into the sphere.
    /// </summary>
    private static TreeBase FindTree(Player player)
    {
        Vector3 forward = player.transform.forward;
        forward.y = 0f;
        forward.Normalize();
        TreeBase best = null;
        float bestDist = Reach;
        foreach (Collider c in Physics.OverlapSphere(player.transform.position + forward * 1.6f + Vector3.up, 2f))
        {
            // Several colliders of one tree resolve to the same TreeBase, and the repeats fail the
            // distance test because they equal bestDist.
            TreeBase t = c != null ? c.GetComponentInParent<TreeBase>() : null;
            if (t == null)
            {
                continue;
            }
            Vector3 to = t.transform.position - player.transform.position;
            to.y = 0f;
            if (Vector3.Dot(to.normalized, forward) < 0.2f || to.magnitude >= bestDist)
            {
                continue;
            }
            bestDist = to.magnitude;
            best = t;
        }
        return best;
    }

    // ---------------------------------------------------------------- driving

    [HarmonyPatch(typeof(Player), "Update")]
    private static class Player_Update_Patch
    {
        /// <summary>
        /// Only the local player's update drives the machine, since its state is static and serves
        /// a single player.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
            {
                Update(__instance);
            }
        }
    }

    private static void Update(Player player)
    {
        // age is measured from the last SetPhase. usable turns false if the gauntlets come off or
        // the player dies, which cancels a grip or drops a carried log.
        float age = Time.time - phaseStart;
        bool usable = ThorGauntlets.Active(player) && !player.IsDead();

        switch (phase)
        {
            case Phase.None:
                // A new grip needs input to be taken, a fresh Use press, no attack in progress and
                // ThorGauntlets.Moving false.
                if (usable && takeInput(player) && UsePressed() && !player.InAttack() && !ThorGauntlets.Moving)
                {
                    TryGrip(player);
                }
                break;

            case Phase.Grip:
                if (!usable || tree == null || Vector3.Distance(tree.transform.position, player.transform.position) > Reach + 1f)
                {
                    Release(player);
                    break;
                }
                // Only fresh presses count, not held time. Each press adds gain, and the tree is
                // shaken over the network at most every 0.25 s.
                if (UsePressed())
                {
                    progress += gain;
                    if (Time.time >= nextShake)
                    {
                        nextShake = Time.time + 0.25f;
                        ZNetView zn = tree.GetComponent<ZNetView>();
                        if (zn != null && zn.IsValid())
                        {
                            zn.InvokeRPC(ZNetView.Everybody, "RPC_Shake");
                        }
                    }
                }
                // Decay is applied every frame before the threshold checks. Reaching 0 lets go,
                // and reaching 1 uproots.
                progress -= Decay * Time.deltaTime;
                if (progress <= 0f)
                {
                    Release(player);
                }
                else if (progress >= 1f)
                {
                    Uproot(player);
                }
                break;

            case Phase.Lift:
                if (!usable) { Drop(player); break; }
                // Hold has no timer. It lasts until SetControls sees attack or block, or until
                // usability is lost.
                if (age >= LiftTime) { SetPhase(Phase.Hold); }
                break;

            case Phase.Hold:
                if (!usable) { Drop(player); }
                break;

            case Phase.Slam:
                // struck limits the blow to one frame although the phase spans many. It is reset
                // when SetControls starts the phase.
                if (!struck && age >= SlamHit) { struck = true; Slam(player); }
                if (age >= SlamEnd) { SetPhase(Phase.None); }
                break;

            case Phase.Throw:
                if (!struck && age >= ThrowRelease)
                {
                    struck = true;
                    // The direction is read at release time, after FaceLookDirection turned the
                    // player at the start of the throw.
                    Broadcast(player, KindThrow, player.transform.forward, treeHash, logScale);
                    // Every client spawns its own log at the released pose, and the cast reads as one motion.
                }
                if (age >= ThrowEnd) { SetPhase(Phase.None); }
                break;
        }
    }

    private static void TryGrip(Player player)
    {
        TreeBase t = FindTree(player);
        ZNetView zn = t != null ? t.GetComponent<ZNetView>() : null;
        // Trees without a valid network view or a log prefab can't be gripped, since Uproot and
        // LogVisual.Make depend on them.
        if (t == null || zn == null || !zn.IsValid() || t.m_logPrefab == null)
        {
            return;
        }
        tree = t;
        treeHash = zn.GetZDO().GetPrefab();
        logScale = t.transform.localScale.x;

        // Bigger trees are tougher pulls: held-button presses per gauge, not seconds.
        float toughness = Mathf.Clamp(t.m_health / 120f, 0.7f, 3f) * Mathf.Clamp(t.transform.localScale.x, 0.8f, 1.5f);
        // Toughness is health/120 clamped to 0.7–3, times scale clamped to 0.8–1.5. A tree with
        // 240 health at scale 1.2 gives 2 × 1.2 = 2.4 and a gain of about 0.046, so about 19 quick
        // presses fill the gauge from 0.15. The softest case, 0.7 × 0.8 = 0.56, gives a gain of
        // about 0.196, about 5 presses.
        gain = 0.11f / toughness;
        progress = 0.15f;
        nextShake = 0f;
        SetPhase(Phase.Grip);
        // The value sent is a trunk offset of 0.3 per unit of scale, which TreeFx uses to set the
        // hands back from the tree's centre.
        Broadcast(player, KindGrip, t.transform.position, treeHash, 0.3f * logScale);
        player.Message(MessageHud.MessageType.TopLeft, Loc.T("lad_tree_pull"));
    }

    private static void Release(Player player)
    {
        tree = null;
        SetPhase(Phase.None);
        Broadcast(player, KindRelease, Vector3.zero, 0, 0f);
    }

    private static void Uproot(Player player)
    {
        // The position is taken before the tree object is destroyed, and the network view is
        // claimed first if another peer owns it.
        Vector3 at = tree.transform.position;
        ZNetView zn = tree.GetComponent<ZNetView>();
        if (zn != null && zn.IsValid())
        {
            if (!zn.IsOwner()) { zn.ClaimOwnership(); }
            ZNetScene.instance.Destroy(tree.gameObject);
        }
        tree = null;
        progress = 0f;
        // Lift starts even if the tree had no valid view to destroy. The carried log is built by
        // TreeFx from treeHash and logScale, not from the tree object.
        SetPhase(Phase.Lift);
        Broadcast(player, KindUproot, at, treeHash, logScale);
        CameraShake.Add(at, 10f, 0.3f);
    }

    private static void Drop(Player player)
    {
        SetPhase(Phase.None);
        // Drop keeps treeHash so each client can find the log prefab's destroy effect when it
        // breaks the held log.
        Broadcast(player, KindDrop, player.transform.position, treeHash, logScale);
    }

    /// <summary>
    /// Damages enemies and the environment in front of the player where the log comes down.
    /// </summary>
    private static void Slam(Player player)
    {
        // The blow is centred 2.6 m ahead along the flattened facing, the same spot where TreeFx
        // plants the log. Base damage 150 is multiplied by the player's modifier, so a modifier of
        // 1.5 gives 225.
        Vector3 forward = player.transform.forward;
        forward.y = 0f;
        forward.Normalize();
        Vector3 center = player.transform.position + forward * 2.6f;
        float damage = SlamDamage * Helper.GetDamageModifier(player);

        // Enemies are searched in a 3.2 m sphere half a metre above the centre, and the loop hits
        // each one while iterating a copy of the returned list.
        foreach (Character enemy in new List<Character>(Combat.FindEnemies(player, center + Vector3.up * 0.5f, 3.2f)))
        {
            Combat.Hit(player, enemy, damage, 0f, 45f, 1.2f);
        }
        Combat.DamageEnvironment(player, center, 3f, 120f, false, 3);
        CameraShake.Add(center, 18f, 0.45f);
    }

    /// <summary>
    /// Pull gauge while the bole is gripped.
    /// </summary>
    public static void DrawGui()
    {
        // Drawn only in Grip, from an IMGUI pass. The fill is 316 px times the clamped progress
        // inside a 2 px dark border, centred at 68% of screen height, and GUI.color is restored
        // afterwards.
        if (phase != Phase.Grip)
        {
            return;
        }
        float w = 320f, h = 18f;
        Rect box = new((Screen.width - w) * 0.5f, Screen.height * 0.68f, w, h);
        Color was = GUI.color;
        GUI.color = new Color(0f, 0f, 0f, 0.6f);
        GUI.DrawTexture(box, Texture2D.whiteTexture);
        GUI.color = new Color(1f, 0.72f, 0.3f, 0.95f);
        GUI.DrawTexture(new Rect(box.x + 2f, box.y + 2f, (w - 4f) * Mathf.Clamp01(progress), h - 4f), Texture2D.whiteTexture);
        GUI.color = was;
    }
    // ------------------------------------------------------------- animation

    [HarmonyPatch(typeof(Player), "SetControls")]
    private static class Player_SetControls_Patch
    {
        /// <summary>
        /// Rewrites the local player's controls while busy. In Hold, attack starts a slam and block
        /// starts a throw (attack wins if both are set), then combat, dodge and run are cleared
        /// while walking and jump stay. Every other busy phase also zeroes movement and jump, which
        /// roots the player in place.
        /// </summary>
        private static void Prefix(Player __instance, ref Vector3 movedir, ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold,
            ref bool jump, ref bool dodge, ref bool run)
        {
            if (phase == Phase.None || __instance != Player.m_localPlayer)
            {
                return;
            }
            if (phase == Phase.Hold)
            {
                // Attack slams the held log, block throws it.
                if (attack)
                {
                    struck = false;
                    SetPhase(Phase.Slam);
                    Broadcast(__instance, KindSlam, Vector3.zero, treeHash, logScale);
                }
                else if (block)
                {
                    struck = false;
                    SetPhase(Phase.Throw);
                    // Turns the player to the camera so the direction read at release follows the
                    // aim.
                    __instance.FaceLookDirection();
                    // 105 only starts the throw pose on each client, and the log leaves at
                    // ThrowRelease with KindThrow.
                    Broadcast(__instance, KindThrow + 100, Vector3.zero, treeHash, logScale);
                }
                attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = false;
                dodge = run = false;
                return;
            }
            movedir = Vector3.zero;
            attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = jump = false;
            dodge = run = false;
        }
    }

    [HarmonyPatch(typeof(Player), "OnDestroy")]
    private static class Player_OnDestroy_Patch
    {
        private static void Prefix(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
            {
                // Without this reset, the static state would carry over to the next local player
                // and leave a phase running with no tree.
                phase = Phase.None;
                tree = null;
            }
        }
    }
}

/// <summary>
/// Builds, sizes and breaks the log visuals that each client's TreeFx carries.
/// </summary>
internal static class LogVisual
{
    /// <summary>
    /// The held log for a tree prefab, sized from the tree's own scale, along with the name of
    /// the half-log prefab it breaks into.
    /// </summary>
    public static GameObject Make(int treeHash, float treeScale, out float length, out float radius, out string half)
    {
        // The defaults stand when the tree or its log prefab can't be found. In that case null is
        // returned and no log is carried.
        length = 4f;
        radius = 0.3f;
        half = null;
        GameObject prefab = ZNetScene.instance?.GetPrefab(treeHash);
        TreeBase tree = prefab != null ? prefab.GetComponent<TreeBase>() : null;
        GameObject log = tree != null ? tree.m_logPrefab : null;
        if (log == null)
        {
            return null;
        }
        TreeLog realLog = log.GetComponent<TreeLog>();
        half = realLog != null && realLog.m_subLogPrefab != null ? realLog.m_subLogPrefab.name : null;

        // The log is scaled to 1.6 times the tree's scale and held between 4 and 14 m. A prefab 5
        // m long on a tree of scale 1.2 gives 5 × 1.92 = 9.6 m, while a tree of scale 2 would give
        // 16 m and is cut to 14.
        return Normalized(log.name, treeScale * 1.6f, 4f, 14f, out length, out radius);
    }

    /// <summary>
    /// A copy of a prefab's visuals laid with its longest axis along local X, centred on the
    /// pivot and scaled to fit between the given lengths.
    /// </summary>
    public static GameObject Normalized(string prefabName, float scale, float minLength, float maxLength,
        out float length, out float radius)
    {
        length = 4f;
        radius = 0.3f;
        GameObject log = PrefabVisuals.Copy(prefabName, null);
        if (log == null)
        {
            return null;
        }
        // Bounds are measured with the copy at the origin and unrotated, so they describe the
        // prefab in its own frame.
        log.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
        Bounds bounds = PrefabVisuals.RendererBounds(log);
        Vector3 size = bounds.size;

        // The longest axis favours x, then y, then z on ties. natural is floored at 0.1 so the fit
        // divisions stay finite on a flat mesh.
        int axis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
        Vector3 dir = Vector3.zero;
        dir[axis] = 1f;
        float natural = Mathf.Max(0.1f, size[axis]);
        float fit = scale;
        // The maximum is applied first and the minimum second, with growth capped at 4×, so the
        // minimum wins if the two conflict. A 0.5 m prefab asked for at least 4 m ends at 2 m.
        if (natural * fit > maxLength)
        {
            fit = maxLength / natural;
        }
        if (natural * fit < minLength)
        {
            fit = Mathf.Min(minLength / natural, 4f);
        }

        GameObject pivot = new(prefabName + "_held");
        // The copy is rotated so the long axis lies on the pivot's X, then offset by the rotated
        // bounds centre so the mesh centre sits on the pivot. Scaling the pivot afterwards keeps
        // it centred.
        Quaternion align = Quaternion.FromToRotation(dir, Vector3.right);
        log.transform.SetParent(pivot.transform, false);
        log.transform.localRotation = align;
        log.transform.localPosition = -(align * bounds.center);
        pivot.transform.localScale = Vector3.one * fit;
        length = natural * fit;
        // Radius from the widest of the two cross axes.
        float crossArea = 0f;
        for (int i = 0; i < 3; i++)
        {
            if (i != axis)
            {
                crossArea = Mathf.Max(crossArea, size[i]);
            }
        }
        // For example, a 0.8 × 0.6 cross-section at fit 2 gives a radius of 0.8.
        radius = crossArea * 0.5f * fit;

        foreach (Renderer r in pivot.GetComponentsInChildren<Renderer>())
        {
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        }
        return pivot;
    }

    /// <summary>
    /// Breaks a held log into two physical halves that fly apart and despawn after a while.
    /// </summary>
    public static void Break(GameObject pivot, string half, float length, float radius, Vector3 push, int treeHash)
    {
        if (pivot == null)
        {
            return;
        }
        // Position, long axis (pivot X) and scale are read from the pivot before it is destroyed
        // at the end.
        Vector3 at = pivot.transform.position;
        Vector3 axis = pivot.transform.right;
        RuneSound.Play(NorseDemigods.Resources.SfxHeavyImpact, at, 1f, 0.7f, 50f);
        DustCloud.Spawn(at, 2.5f);

        GameObject prefab = ZNetScene.instance?.GetPrefab(treeHash);
        GameObject logPrefab = prefab != null ? prefab.GetComponent<TreeBase>()?.m_logPrefab : null;
        TreeLog destroyed = logPrefab != null ? logPrefab.GetComponent<TreeLog>() : null;
        // The destroy effect belongs to the log prefab of the tree identified by treeHash, and it
        // is skipped if either can't be found.
        destroyed?.m_destroyedEffect.Create(at, pivot.transform.rotation);

        float scale = pivot.transform.localScale.x;
        foreach (float side in new[] { -1f, 1f })
        {
            GameObject fall;
            // With a half-log prefab, each piece is normalized to between 0.5 m and 60% of the
            // log's length. Otherwise the held log is cloned and squashed to half along X.
            if (half != null)
            {
                fall = Normalized(half, scale, 0.5f, length * 0.6f, out _, out _);
            }
            else
            {
                fall = Object.Instantiate(pivot);
                fall.transform.localScale = new Vector3(scale * 0.5f, scale, scale);
            }
            if (fall == null)
            {
                continue;
            }

            // The halves start a quarter length to either side of the centre, which is the middle
            // of each half.
            fall.transform.SetPositionAndRotation(at + axis * side * length * 0.25f, pivot.transform.rotation);
            CapsuleCollider col = fall.AddComponent<CapsuleCollider>();
            col.direction = 0;
            float uniform = Mathf.Max(0.01f, fall.transform.localScale.x);
            // Collider sizes are local, so they are divided by the X scale to give half the log's
            // length in world units. A 10 m log on a piece scaled 2 gets a local height of 2.5.
            col.height = length * 0.5f / uniform;
            col.radius = Mathf.Max(0.05f, radius / uniform);
            fall.layer = LayerMask.NameToLayer("item");

            Rigidbody body = fall.AddComponent<Rigidbody>();
            body.mass = 60f;
            // Each half flies outward along the axis at 3 m/s, plus 3.5 m/s upward and the
            // caller's push, with random spin, and is removed after 9 s.
            body.linearVelocity = axis * side * 3f + Vector3.up * 3.5f + push;
            body.angularVelocity = Random.insideUnitSphere * 3f;
            Object.Destroy(fall, 9f);
        }
        Object.Destroy(pivot);
    }
}
