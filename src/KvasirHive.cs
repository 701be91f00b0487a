using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace LoreAccurateDemigods;

/// <summary>
/// Kvasir can become a swarm
/// </summary>
internal static class KvasirHive
{
    /// <summary>
    /// The numeric value of each form is what the ZDO and the RPC carry, so reordering these
    /// changes what other clients read. None must stay 0: Poll treats 0 as "no form".
    /// </summary>
    public enum Form
    {
        None,
        Growing,
        Hive,
        Swarm,
        Reform
    }

    /// <summary>
    /// ZDO keys on the player's object: Key holds the form as an int, LifeKey the swarm's remaining
    /// share from 0 to 1.
    /// </summary>
    public const string Key = "lad_hive_form";
    public const string LifeKey = "lad_hive_life";
    public const string LoreName = "LAD_KvasirHive";
    private const string KnownKey = "lad_hive_known";
    private const string RpcName = "LAD_Hive";

    /// <summary>how long it takes the ball to expand into the hive</summary>
    public const float GrowTime = 3.6f;

    /// <summary>how long it takes the hive to collapse back into the ball</summary>
    public const float ReformTime = 1.6f;

    /// <summary>how long the hive holds before it bursts into a swarm</summary>
    public const float BurstDelay = 1f;

    /// <summary>how high in the air over the body the burst stings</summary>
    public const float SwarmHeight = 1.4f;

    /// <summary>the burst stings everything within this distance of that point</summary>
    public const float SwarmRadius = 4.5f;

    private const float StingLook = 0.15f;
    private const float StingEach = 1f;

    private static Form form;
    private static float formStart;
    private static float nextSting;
    /// <summary>
    /// Time.time before which a new form can't begin. The cooldown message counts down to it.
    /// </summary>
    private static float ready;
    private static float swarmLeft;
    private static Vector3 spot;

    // The swarm's own steering: directions from the keys, one rigidbody velocity assignment a frame.
    private static readonly Func<Player, bool> takeInput = AccessTools.MethodDelegate<Func<Player, bool>>(AccessTools.Method(typeof(Player), "TakeInput"));
    private static readonly AccessTools.FieldRef<Character, Rigidbody> body = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
    private static readonly AccessTools.FieldRef<Character, float> maxAirAltitude = AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
    private static readonly AccessTools.FieldRef<Character, float> lastGroundTouch = AccessTools.FieldRefAccess<Character, float>("m_lastGroundTouch");
    private static readonly AccessTools.FieldRef<Player, bool> crouched = AccessTools.FieldRefAccess<Player, bool>("m_crouchToggled");
    private static Vector3 moveInput;
    private static bool rise, sink, sprint;
    private static readonly MethodInfo showHandItems = AccessTools.Method(typeof(Humanoid), "ShowHandItems");
    private static bool handsHidden;

    // After the swarm lets go, no fall damage until the body is down.
    private static bool softFall;

    // Ground under the swarm and walls across its way: pieces count like rock.
    private static int stepCount;
    private static float groundHere;
    private static float nextPoll;
    private const float SwarmClimb = 5f;
    private const float SwarmMaxHeight = 40f;
    private static int groundMask;
    private static int blockMask;
    /// <summary>
    /// Starts out of range so the first unforced SendLife always writes.
    /// </summary>
    private static float lifeSent = -1f;
    private static readonly List<Character> stale = new List<Character>();
    private static readonly Dictionary<Character, float> stungAt = new Dictionary<Character, float>();
    /// <summary>
    /// The -9999 values are "not measured yet" markers, tested as &lt; -9000.
    /// </summary>
    private static float hoverY = -9999f;
    /// <summary>
    /// One buffer shared by Ground and Blocked. Hits past the twelfth are dropped.
    /// </summary>
    private static readonly RaycastHit[] hits = new RaycastHit[12];

    /// <summary>
    /// True from the first moment of Growing until End, not just while flying.
    /// </summary>
    public static bool Busy => form != Form.None;
    public static Form Current => form;
    public static float TimeLeft => form == Form.Swarm ? swarmLeft : 0f;
    public static float CooldownLeft => Mathf.Max(0f, ready - Time.time);

    public static void RegisterRpc()
    {
        // The argument types and their order must match the InvokeRoutedRPC call in SetForm.
        ZRoutedRpc.instance?.Register<ZDOID, int, Vector3>(RpcName, RPC_Fx);
        HiveFx.Prepare();
    }

    public static bool Unlocked(Player player)
    {
        if (player == null || !Plugin.IsGod(player, "Kvasir")) return false;
        // Known before, or earned on this world by the queen's defeat.
        bool queen = player.m_customData.ContainsKey(KnownKey) || Progress.BossDown("defeated_queen", "TrophySeekerQueen");
        if (queen && !player.m_customData.ContainsKey("lad_known_" + LoreName)) player.m_customData["lad_known_" + LoreName] = "1";
        return queen;
    }

    public static IEnumerator Learn(Player player, float delay)
    {
        yield return new WaitForSeconds(delay);
        // Checked again after the wait, since the player may be gone or no longer Kvasir by then.
        if (player == null || !Plugin.IsGod(player, "Kvasir")) yield break;
        player.m_customData[KnownKey] = "1";
        player.m_customData["lad_known_" + LoreName] = "1";
        player.Message(MessageHud.MessageType.Center, Loc.T("lad_hive_learned").Replace("{V}", Plugin.HiveKey.Value.MainKey.ToString()));
    }

    /// <summary>
    /// Sets the local state, writes the ZDO for anyone polling later, and announces the change by
    /// RPC. Without a network id, the effect is set directly on this client.
    /// </summary>
    private static void SetForm(Player player, Form next)
    {
        form = next;
        formStart = Time.time;
        ZNetView nview = KvasirDisguise.nview(player);
        if (nview != null && nview.IsValid()) nview.GetZDO().Set(Key, (int)next);

        Vector3 at = player.transform.position;
        if (ZRoutedRpc.instance != null && player.GetZDOID() != ZDOID.None)
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, player.GetZDOID(), (int)next, at);
        else
            HiveFx.Of(player).Set(next, at, true);
    }

    /// <summary>
    /// The hive is whole while the swarm is out and the bar shows what's left.
    /// </summary>
    private static void SendLife(Player player, bool now = false)
    {
        // Fraction of the configured duration left. For example, 6 s left of 12 gives 0.5. A
        // duration under 1 s counts as 1.
        float share = Mathf.Clamp01(swarmLeft / Mathf.Max(1f, Plugin.SwarmDuration.Value));
        // Skips the ZDO write unless the share moved by at least 1%, or the send is forced.
        if (!now && Mathf.Abs(share - lifeSent) < 0.01f) return;
        lifeSent = share;

        ZNetView nview = KvasirDisguise.nview(player);
        if (nview != null && nview.IsValid()) nview.GetZDO().Set(LifeKey, share);
    }

    private static void RPC_Fx(long sender, ZDOID playerId, int kind, Vector3 point)
    {
        // A headless server draws no effects.
        if (Plugin.Headless) return;
        GameObject obj = ZNetScene.instance?.FindInstance(playerId);
        if (obj != null && obj.TryGetComponent(out Player player)) HiveFx.Of(player).Set((Form)kind, point, true);
    }

    /// Keeps every other disguised Kvasir showing the form they're actually in - so a player who
    /// logs in while someone else is already in a form sees it.  Once a second, without
    /// overriding effects of their own (overrideFx = false), and leaving the local player out.
    private static void Poll()
    {
        if (Time.time < nextPoll || Plugin.Headless) return;
        nextPoll = Time.time + 1f;

        foreach (Player remote in Player.GetAllPlayers())
        {
            if (remote == Player.m_localPlayer) continue;
            ZNetView nview = KvasirDisguise.nview(remote);
            int kind = nview != null && nview.IsValid() ? nview.GetZDO().GetInt(Key, 0) : 0;
            HiveFx fx = remote.GetComponent<HiveFx>();
            if (kind == 0 && fx == null) continue;   // no form and nothing shown
            (fx != null ? fx : HiveFx.Of(remote)).Set((Form)kind, remote.transform.position, false);
        }
    }

    private static void TryBegin(Player player)
    {
        // Needs the unlock, a free Kvasir, no earth ball, and solid footing out of water.
        if (!Unlocked(player) || !KvasirBark.Free(player) || KvasirEarthBall.Busy
            || !player.IsOnGround() || player.IsSwimming() || player.InWater()) return;

        if (Time.time < ready)
        {
            // Rounds up, so 0.2 s left reads "1".
            player.Message(MessageHud.MessageType.TopLeft, Loc.T("lad_hive_cooldown").Replace("{S}", Mathf.CeilToInt(ready - Time.time).ToString()));
            return;
        }

        spot = player.transform.position;
        // Remembers whether anything was hidden, so End only brings hands back in that case.
        handsHidden = player.HideHandItems(false, true);
        SetForm(player, Form.Growing);
    }

    private static void End(Player player, bool fromAir)
    {
        Collider collider = player.GetCollider();
        if (collider != null) collider.enabled = true;   // the swarm turned it off; back for the landing
        // Only an end from the air (after Reform) asks for protection from fall damage.
        softFall = fromAir;
        stungAt.Clear();
        crouched(player) = false;
        // The cooldown counts from the end of the form. A negative setting counts as 0.
        ready = Time.time + Mathf.Max(0f, Plugin.HiveCooldown.Value);
        SetForm(player, Form.None);
        if (handsHidden)
        {
            handsHidden = false;
            showHandItems.Invoke(player, new object[] { false, true });
        }
    }

    private static void Update(Player player)
    {
        // Death or teleport cancels any form at once, without fall protection.
        if (player.IsDead() || player.IsTeleporting())
        {
            if (form != Form.None) End(player, false);
            return;
        }

        // The same key starts the form and cancels it at any stage.
        bool pressed = takeInput(player) && Plugin.KeyDown(Plugin.HiveKey.Value);

        if (form == Form.Swarm && takeInput(player) && !InventoryGui.IsVisible())
        {
            rise = ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump");
            sink = ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch");
            sprint = ZInput.GetButton("Run") || ZInput.GetButton("JoyRun");
        }

        switch (form)
        {
            case Form.None:
                if (pressed && Plugin.IsGod(player, "Kvasir")) TryBegin(player);
                break;

            case Form.Growing:
                // Applied every frame while growing, because the stance is released in End and
                // Swarm.
                crouched(player) = true;   // the game's own lower-your-waist stance
                if (pressed) End(player, false);
                else if (Time.time - formStart >= GrowTime) SetForm(player, Form.Hive);
                break;

            case Form.Hive:
                if (pressed) End(player, false);
                else if (Time.time - formStart >= BurstDelay) Swarm(player);
                break;

            case Form.Swarm:
                // Running out of time or pressing the key never drops the swarm at once; it goes
                // through Reform first.
                if (pressed || swarmLeft <= 0f) SetForm(player, Form.Reform);
                break;

            case Form.Reform:
                if (Time.time - formStart >= ReformTime) End(player, true);
                break;
        }

        if (softFall)
        {
            // Moving the fall's starting height to the current height each frame means the landing
            // measures no drop.
            if (player.IsOnGround() || player.IsSwimming()) softFall = false;
            else maxAirAltitude(player) = player.transform.position.y;
        }
    }

    private static void Swarm(Player player)
    {
        // The first sting comes 0.3 s after the burst.
        nextSting = Time.time + 0.3f;
        // Forces a fresh ground probe and hover height on the first swarm step.
        hoverY = -9999f;
        groundHere = -9999f;
        swarmLeft = Mathf.Max(1f, Plugin.SwarmDuration.Value);
        stungAt.Clear();
        SendLife(player, true);
        crouched(player) = false;
        Collider collider = player.GetCollider();
        // No collider while swarming. End turns it back on.
        if (collider != null) collider.enabled = false;
        SetForm(player, Form.Swarm);
    }

    /// <summary>
    /// The swarm moves itself: straight toward where you look, over the level under it, held up
    /// off the ground.  One velocity, like being carried.
    /// </summary>
    public static void FixedStep(Player player)
    {
        if (form == Form.None) return;
        float dt = Time.fixedDeltaTime;
        Rigidbody rb = body(player);
        if (rb == null) return;

        switch (form)
        {
            case Form.Growing:
            case Form.Hive:
                rb.linearVelocity = Vector3.zero;
                // Only x and z are pinned to where the form began; y is left to the rigidbody.
                rb.position = new Vector3(spot.x, rb.position.y, spot.z);
                break;

            case Form.Swarm:
                StepSwarm(player, rb, dt);
                break;

            case Form.Reform:
                rb.linearVelocity = Vector3.zero;
                break;
        }

        // No fall damage for the heights the swarm carries you to.
        maxAirAltitude(player) = player.transform.position.y;
        // Together with the altitude reset, this keeps the swarm's heights from counting as a
        // fall.
        lastGroundTouch(player) = 0f;
    }

    private static void StepSwarm(Player player, Rigidbody rb, float dt)
    {
        Vector3 pos = rb.position;

        Vector3 flat = moveInput;
        flat.y = 0f;
        // For example, speed 8 with sprint 1.5 gives 12. A sprint factor below 1 counts as 1.
        float speed = Plugin.SwarmSpeed.Value * (sprint ? Mathf.Max(1f, Plugin.SwarmSprint.Value) : 1f);
        // Stick noise under 0.1 in length is ignored. Normalizing keeps diagonals from being
        // faster.
        Vector3 want = flat.sqrMagnitude > 0.01f ? flat.normalized * speed : Vector3.zero;

        // A wall stops it; pieces count like rock.
        // The level under where it's heading: every other step, not every one.
        if (want.sqrMagnitude > 0f && Blocked(pos + Vector3.up * 0.8f, want * dt, 0.7f)) want = Vector3.zero;
        // Probes two steps ahead, on every second physics step, or at once when no height is
        // known.
        if ((++stepCount) % 2 == 0 || groundHere < -9000f) groundHere = Ground(pos + want * dt * 2f);
        float ground = groundHere;

        // The first instant continues at the height the burst was reached at; after that
        // it climbs or sinks where you hold a jump or crouch key - both let go hold it there.
        if (hoverY < -9000f) hoverY = pos.y + 0.6f;
        if (rise) hoverY += SwarmClimb * dt;
        else if (sink) hoverY -= SwarmClimb * dt;
        // Held between just over the ground and the most it can climb above it.
        hoverY = Mathf.Clamp(hoverY, ground + 0.6f, ground + SwarmMaxHeight);

        // Vertical speed is three times the gap to the target, plus a 0.2 m bob, capped at 6.5
        // m/s. A 2 m gap gives 6 m/s; a 3 m gap is capped at 6.5.
        float drop = Mathf.Clamp((hoverY + Mathf.Sin(Time.time * 1.3f) * 0.2f - pos.y) * 3f, -6.5f, 6.5f);
        rb.linearVelocity = new Vector3(want.x, drop, want.z);
        // Turns only when moving faster than about 0.32 m/s, so a still swarm keeps its heading.
        if (want.sqrMagnitude > 0.1f) rb.rotation = Quaternion.Slerp(rb.rotation, Quaternion.LookRotation(want.normalized), dt * 4f);

        swarmLeft -= dt;

        if (Time.time >= nextSting)
        {
            nextSting = Time.time + StingLook;

            // Pruned only past 24 entries: removes destroyed targets and those not stung for 2 s.
            if (stungAt.Count > 24)
            {
                stale.Clear();
                foreach (KeyValuePair<Character, float> kv in stungAt)
                    if (kv.Key == null || Time.time - kv.Value > 2f) stale.Add(kv.Key);
                foreach (Character gone in stale) stungAt.Remove(gone);
            }

            HitData.DamageTypes damage = new HitData.DamageTypes { m_pierce = Plugin.SwarmDamage.Value, m_poison = Plugin.SwarmPoison.Value };
            foreach (Character target in Combat.FindEnemies(player, pos + Vector3.up * SwarmHeight, SwarmRadius))
            {
                // Enemies are searched every 0.15 s, but each one is stung at most once a second.
                if (stungAt.TryGetValue(target, out float at) && Time.time - at < StingEach) continue;
                stungAt[target] = Time.time;
                Combat.Hit(player, target, damage, 0f, 0f, target.GetCenterPoint());
                // Each sting also costs the swarm some of its time.
                swarmLeft -= Mathf.Max(0f, Plugin.SwarmHitCost.Value);
            }
        }

        SendLife(player);
    }

    /// <summary>
    /// The level under the point - zone ground, the terrain, and anything solid, pieces included.
    /// Character colliders don't count as ground: this casts from inside a character on top of
    /// them and would be reporting their feet as the floor.
    /// </summary>
    private static float Ground(Vector3 at)
    {
        if (groundMask == 0)
        {
            // 0 means the masks aren't built yet. Both use the same four layers.
            groundMask = LayerMask.GetMask("terrain", "static_solid", "Default", "piece");
            blockMask = LayerMask.GetMask("static_solid", "Default", "piece", "terrain");
        }
        // Without a zone system, the floor is taken to be 2 m below the point.
        float height = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : at.y - 2f;

        // Starts 2 m above the point and reaches 28 m below it. The highest non-character hit
        // wins.
        int n = Physics.RaycastNonAlloc(new Vector3(at.x, at.y + 2f, at.z), Vector3.down, hits, 30f, groundMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
            if (hits[i].collider.GetComponentInParent<Character>() == null) height = Mathf.Max(height, hits[i].point.y);

        float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : float.MinValue;
        // A water surface counts as floor, so the swarm hovers over water instead of sinking in.
        return Mathf.Max(height, water);
    }

    /// <summary>
    /// Is there a wall across the way it's going?  Only faces steeper than a slope stop it;
    /// characters don't.
    /// </summary>
    private static bool Blocked(Vector3 from, Vector3 move, float radius)
    {
        if (blockMask == 0) Ground(from);   // first call builds the masks
        float distance = move.magnitude;
        // The cast reaches 0.3 m past this step's move. The tiny floor avoids dividing by zero
        // when standing still.
        int n = Physics.SphereCastNonAlloc(from, radius, move / Mathf.Max(0.00001f, distance), hits, distance + 0.3f, blockMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
            if (hits[i].distance > 0f && hits[i].normal.y < 0.6f && hits[i].collider.GetComponentInParent<Character>() == null)
                return true;
        return false;
    }

    public static void DrawGui()
    {
        if (form != Form.Swarm) return;

        float duration = Mathf.Max(1f, Plugin.SwarmDuration.Value);
        float left = Mathf.Max(0f, TimeLeft);
        float width = 260f;
        float height = 14f;
        // Centered, 82% of the way down the screen.
        Rect bar = new Rect((Screen.width - width) * 0.5f, Screen.height * 0.82f, width, height);

        // GUI.color is global, so it is restored after drawing.
        Color previous = GUI.color;
        GUI.color = new Color(0f, 0f, 0f, 0.6f);
        GUI.DrawTexture(bar, Texture2D.whiteTexture);
        GUI.color = new Color(0.95f, 0.72f, 0.2f, 0.95f);
        GUI.DrawTexture(new Rect(bar.x + 2f, bar.y + 2f, (width - 4f) * Mathf.Clamp01(left / duration), height - 4f), Texture2D.whiteTexture);
        GUI.color = previous;
    }

    public static void Reset()
    {
        form = Form.None;
        handsHidden = false;
        softFall = false;
        stungAt.Clear();
    }

    [HarmonyPatch(typeof(Player), "Update")]
    private static class Player_Update_Patch
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            Update(__instance);
            Poll();
        }
    }

    [HarmonyPatch(typeof(Player), "SetControls")]
    private static class Player_SetControls_Patch
    {
        private static void Prefix(Player __instance,
            ref Vector3 movedir,
            ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold,
            ref bool block, ref bool blockHold,
            ref bool jump, ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge)
        {
            // Runs in every form: the keys steer the swarm, then everything is zeroed so the body
            // itself neither walks nor fights.
            if (form == Form.None || __instance != Player.m_localPlayer) return;

            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            Vector3 flatForward = cam != null ? Vector3.ProjectOnPlane(cam.forward, Vector3.up).normalized : __instance.transform.forward;
            Vector3 flatRight = cam != null ? Vector3.ProjectOnPlane(cam.right, Vector3.up).normalized : __instance.transform.right;
            // Auto-run flies straight along the camera's flat forward.
            moveInput = autoRun ? flatForward : flatForward * movedir.z + flatRight * movedir.x;
            sprint = run || ZInput.GetButton("Run") || ZInput.GetButton("JoyRun");
            rise = jump || Input.GetKey(KeyCode.Space);
            sink = crouch || ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch");

            // The body being steered has no business swinging or striking
            movedir = Vector3.zero;
            attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = jump = crouch = run = autoRun = dodge = false;
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    private static class Character_RPC_Damage_Patch
    {
        /// While any form is up, the local player takes no damage.
        private static bool Prefix(Character __instance)
        {
            // Returning false skips the game's damage handling, and only for the local player in a
            // form.
            return form == Form.None || __instance != Player.m_localPlayer;
        }
    }

    [HarmonyPatch(typeof(Player), "OnDestroy")]
    private static class Player_OnDestroy_Patch
    {
        private static void Prefix(Player __instance)
        {
            // The form state is static, so it must not outlive the local player.
            if (__instance == Player.m_localPlayer) Reset();
        }
    }
}
