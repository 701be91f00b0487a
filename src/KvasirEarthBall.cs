/*
 * Lets the local player hold a key to gather, then encloses them in a rolling physics sphere that
 * they steer, boost, ram enemies with and finally release. A Player.Update postfix advances a
 * single static state machine (None, Gather, Ball) and polls other players' synced markers. A
 * SetControls prefix turns movement keys into a camera-relative steering vector and blanks the
 * game's own controls. FixedStep pushes the shell, caps its speed, rams, then carries the body
 * along. Hits on the local player are diverted into shell health, and reaching zero releases the
 * ball. EarthBallBody keeps each step's pre-collision velocity, so Struck sees impact speed rather
 * than the rebound.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using NorseDemigods;
using UnityEngine;

namespace LoreAccurateDemigods
{
    internal static class KvasirEarthBall
    {
        // --- State -------------------------------------------------------------
        private enum State
        {
            /// <summary>
            /// No ability in progress; Busy is false only in this state.
            /// </summary>
            None,
            /// <summary>
            /// The key is held and hand items are hidden while Update counts toward GatherTime.
            /// </summary>
            Gather,
            /// <summary>
            /// The shell exists and carries the player each physics step.
            /// </summary>
            Ball,
        }
        /// <summary>
        /// One static state serves the whole process; every patch filters to Player.m_localPlayer,
        /// so only the local player can own it.
        /// </summary>
        private static State state = State.None;
        /// <summary>
        /// Time.time when the current state began, measured against GatherTime in Gather and
        /// EarthBallDuration in Ball.
        /// </summary>
        private static float stateStart;
        /// <summary>
        /// Time.time when TryBegin accepts again; only a release from Ball sets it, so a cancelled
        /// gather costs no cooldown.
        /// </summary>
        private static float ready;
        /// <summary>
        /// Records what HideHandItems returned, so ShowHands restores items only if this code hid
        /// them.
        /// </summary>
        private static bool handsHidden;

        // The shell. It is never saved, so a crash or a log-out cannot strand it.
        private static Rigidbody ball;
        /// <summary>
        /// Component on the shell that reports collisions back to Struck and holds the velocity
        /// snapshot.
        /// </summary>
        private static EarthBallBody ballBody;
        /// <summary>
        /// Shell hit points; Wear subtracts from this, and at zero or below the ball is released.
        /// </summary>
        private static float health;
        private static float maxHealth;
        /// <summary>
        /// Armor value given to HitData.ApplyArmor for hits absorbed by the shell.
        /// </summary>
        private static float armor;

        // Input is read in the prefix on Player.SetControls, and the game's own
        // controls are zeroed after it.
        private static readonly System.Func<Player, bool> takeInput =
            AccessTools.MethodDelegate<System.Func<Player, bool>>(
                AccessTools.Method(typeof(Player), "TakeInput"));
        /// <summary>
        /// World-space steering direction, written by the SetControls prefix only while in Ball and
        /// read by FixedStep.
        /// </summary>
        private static Vector3 moveInput;
        /// <summary>
        /// Mirrors the run key; boosting happens only while there is steering input and stamina.
        /// </summary>
        private static bool boost;

        /// <summary>
        /// Invoked by ShowHands with the same (false, true) arguments that TryBegin passes to
        /// HideHandItems.
        /// </summary>
        private static readonly MethodInfo showHandItems =
            AccessTools.Method(typeof(Humanoid), "ShowHandItems");

        /// <summary>
        /// Carry and Release move the body through this rigidbody as well as the transform.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Rigidbody> body =
            AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
        /// <summary>
        /// Set to the carried height each step and to 1 m above the drop point on release, so the
        /// peak height recorded for the body follows the ride.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, float> maxAirAltitude =
            AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
        /// <summary>
        /// Zeroed on each carried step.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, float> lastGroundTouch =
            AccessTools.FieldRefAccess<Character, float>("m_lastGroundTouch");

        private static readonly int TerrainLayer = LayerMask.NameToLayer("terrain");

        // --- Pace, in the ball --------------------------------------------------
        private static float pace = BasePace;
        /// <summary>
        /// These four speeds scale with pace, which Form sets from level: with a speed-per-level
        /// setting of 0.1 at level 2, pace is 0.8 × 1.2 = 0.96, so MaxSpeed is 28.8.
        /// </summary>
        private static float RollForce { get { return BaseRollForce * pace; } }
        private static float MaxSpeed { get { return BaseMaxSpeed * pace; } }
        private static float RamSpeed { get { return BaseRamSpeed * pace; } }
        private static float FullSpeed { get { return BaseFullSpeed * pace; } }

        /// <summary>
        /// Throttles Poll to once a second.
        /// </summary>
        private static float nextPoll;

        /// <summary>
        /// Routed RPC name for effects; Key is the ZDO bool that other clients read to know this
        /// player is rolling.
        /// </summary>
        private const string RpcName = "LAD_EarthBall";
        public const string Key = "lad_earthball";

        // The effect kinds, shared with the remote FX dispatch.
        public const int KindGather = 1;
        public const int KindCancel = 2;
        public const int KindForm = 3;
        public const int KindBreak = 4;
        public const int KindRam = 5;

        public const float HoldTime = 0.35f;
        public const float GatherTime = 2.4f;

        // The ball itself.
        public const float Radius = 1.6f;
        /// <summary>
        /// Vertical gap between the shell's centre and the player's position: Form adds it, while
        /// Carry and Release subtract it.
        /// </summary>
        public const float Seat = 1.35f;
        private const float BoostFactor = 2.6f;
        /// <summary>
        /// Stamina per second of boosting, scaled by the fixed step: at 0.02 s a step costs 0.28.
        /// </summary>
        private const float BoostStamina = 14f;
        private const float BaseRollForce = 7f;
        private const float BaseMaxSpeed = 30f;
        private const float BaseRamSpeed = 7f;
        private const float BaseFullSpeed = 18f;
        private const float BasePace = 0.8f;

        public static bool Busy { get { return state != State.None; } }
        public static bool InBall { get { return state == State.Ball; } }
        public static Rigidbody Ball { get { return ball; } }
        public static float Health { get { return health; } }
        public static float MaxHealth { get { return maxHealth; } }
        /// <summary>
        /// Seconds until ready, never negative.
        /// </summary>
        public static float CooldownLeft { get { return Mathf.Max(0f, ready - Time.time); } }

        /// <summary>
        /// Until this runs with a live ZRoutedRpc, Broadcast has no RPC and plays effects only on
        /// this client.
        /// </summary>
        public static void RegisterRpc()
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.Register<ZDOID, int, Vector3>(RpcName, RPC_Fx);
        }

        /// <summary>
        /// With a routed RPC and a valid ZDOID, the effect goes out through RPC_Fx; otherwise it
        /// plays only locally.
        /// </summary>
        private static void Broadcast(Player player, int kind, Vector3 point)
        {
            if (ZRoutedRpc.instance != null && player.GetZDOID() != ZDOID.None)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(
                    0L, RpcName, player.GetZDOID(), kind, point);
                return;
            }

            EarthBallFx.Of(player).Play(kind, point);
        }

        /// <summary>
        /// Looks the player up by ZDOID and does nothing on a headless instance or when that player
        /// is not loaded here.
        /// </summary>
        private static void RPC_Fx(long sender, ZDOID playerId, int kind, Vector3 point)
        {
            if (Plugin.Headless) return;
            GameObject target = ZNetScene.instance != null
                ? ZNetScene.instance.FindInstance(playerId) : null;
            Player player;
            if (target == null || !target.TryGetComponent(out player)) return;

            EarthBallFx.Of(player).Play(kind, point);
        }

        // --- Gather --------------------------------------------------------------

        private static float Level(Player player)
        {
            // Read once in Form for the shell's stats, and again on each ram for damage.
            return Plugin.DemigodLevel(player);
        }

        /// <summary>
        /// Starts a gather only if idle, KvasirBark.Free agrees, and the player is on the ground
        /// and out of water. A cooldown shows whole seconds rounded up, so 2.1 s left reads 3.
        /// </summary>
        public static void TryBegin(Player player)
        {
            if (state != State.None) return;
            if (!KvasirBark.Free(player)) return;
            if (player.IsSwimming() || player.InWater() || !player.IsOnGround()) return;
            if (Time.time < ready)
            {
                player.Message(MessageHud.MessageType.TopLeft,
                    Loc.T("lad_cd_earthball",
                        Mathf.CeilToInt(ready - Time.time)));
                return;
            }

            state = State.Gather;
            stateStart = Time.time;
            // HideHandItems' result is kept so the items come back only if they were hidden here.
            handsHidden = player.HideHandItems(false, true);
            Broadcast(player, KindGather, player.transform.position);
        }

        /// <summary>
        /// Ends a gather without forming anything; no cooldown is set.
        /// </summary>
        private static void Cancel(Player player)
        {
            state = State.None;
            Broadcast(player, KindCancel, player.transform.position);
            ShowHands(player);
        }

        private static void ShowHands(Player player)
        {
            // Guards against a second call, so hands are not re-shown twice.
            if (!handsHidden || player == null) return;

            handsHidden = false;
            showHandItems.Invoke(player, new object[] { false, true });
        }

        // --- Form ----------------------------------------------------------------

        private static void Form(Player player)
        {
            // Reached from Update once the key has been held for GatherTime. Level is read once
            // here, so health, armor and pace stay fixed for this ball's life.
            state = State.Ball;
            stateStart = Time.time;

            float level = Level(player);
            maxHealth = Plugin.EarthBallHealth.Value;
            pace = BasePace * (1f + Plugin.EarthBallSpeedPerLevel.Value * level);
            health = maxHealth;
            armor = Plugin.EarthBallArmor.Value + Plugin.EarthBallArmorPerLevel.Value * level;
            // Clears the per-enemy ram timers and smashed objects left over from an earlier ball.
            rammed.Clear();
            smashed.Clear();

            GameObject shell = new GameObject("kvasir_earth_ball");
            shell.layer = 0;
            shell.transform.position = player.transform.position + Vector3.up * Seat;

            SphereCollider collider = shell.AddComponent<SphereCollider>();
            collider.radius = Radius;
            // Maximum friction combine means the shell's 0.9 grip overrides slicker surfaces, so
            // the ball rolls rather than slides.
            collider.sharedMaterial = new PhysicsMaterial("earth_ball")
            {
                dynamicFriction = 0.9f,
                staticFriction = 0.9f,
                bounciness = 0.12f,
                frictionCombine = PhysicsMaterialCombine.Maximum,
                bounceCombine = PhysicsMaterialCombine.Average,
            };

            ball = shell.AddComponent<Rigidbody>();
            // A heavy mass and continuous dynamic detection let the fast shell push objects and
            // hit thin colliders without passing through them.
            ball.mass = 700f;
            ball.linearDamping = 0.05f;
            ball.angularDamping = 0.35f;
            ball.maxAngularVelocity = 40f;
            ball.interpolation = RigidbodyInterpolation.Interpolate;
            ball.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;

            ballBody = shell.AddComponent<EarthBallBody>();
            ballBody.Owner = player;

            Collider playerCollider = player.GetCollider();
            // The body sits inside the shell, so its collider must not fight the sphere's.
            if (playerCollider != null) Physics.IgnoreCollision(playerCollider, collider, true);

            ZNetView view = KvasirDisguise.nview(player);
            // Other clients' Poll reads this flag to show the ball.
            if (view != null && view.IsValid()) view.GetZDO().Set(Key, true);

            Broadcast(player, KindForm, shell.transform.position);
        }

        /// <summary>
        /// Releasing during a gather only cancels it; releasing from Ball destroys the shell,
        /// starts the cooldown, clears the ZDO flag and drops the player.
        /// </summary>
        public static void Release(Player player)
        {
            if (state == State.Gather)
            {
                Cancel(player);
                return;
            }
            if (state != State.Ball) return;

            state = State.None;
            ready = Time.time + Plugin.EarthBallCooldown.Value;

            // Position and velocity are read before the shell is destroyed; without a shell, the
            // player's own position is used.
            Vector3 point = ball != null
                ? ball.position
                : player.transform.position + Vector3.up * Seat;
            Vector3 lastVelocity = ball != null ? ball.linearVelocity : Vector3.zero;
            if (ball != null) UnityEngine.Object.Destroy(ball.gameObject);
            ball = null;
            ballBody = null;

            ZNetView view = KvasirDisguise.nview(player);
            if (view != null && view.IsValid()) view.GetZDO().Set(Key, false);

            Broadcast(player, KindBreak, point);

            if (player != null)
            {
                // Lowers the shell centre by Seat and lifts the result to the ground height, so
                // the player is not placed under the terrain.
                Vector3 place = point - Vector3.up * Seat;
                if (ZoneSystem.instance != null)
                {
                    place.y = Mathf.Max(place.y, ZoneSystem.instance.GetGroundHeight(place));
                }
                Rigidbody rb =
                    body.Invoke(player);
                if (rb != null)
                {
                    rb.position = place;
                    // What the roll gave it carries it on, so releasing in
                    // motion is a throw and not a stop.
                    rb.linearVelocity = lastVelocity * 0.3f + Vector3.up * 4f;
                }
                player.transform.position = place;
                // Peak height starts just above the landing spot, matching the small upward toss
                // given to the body.
                maxAirAltitude.Invoke(player) = place.y + 1f;
            }
            ShowHands(player);
        }

        // --- The roll ------------------------------------------------------------

        public static void FixedStep(Player player)
        {
            // A missing shell, death or teleport ends the ball before any physics is applied.
            if (state != State.Ball) return;
            if (ball == null || player.IsDead() || player.IsTeleporting())
            {
                Release(player);
                return;
            }

            float step = Time.fixedDeltaTime;

            Vector3 steer = moveInput;
            steer.y = 0f;
            // A squared magnitude of 0.01 means input shorter than 0.1 counts as no steering.
            bool pushed = steer.sqrMagnitude > 0.01f;
            bool sprinting = false;
            if (pushed)
            {
                steer.Normalize();
                if (boost && player.HaveStamina(BoostStamina * step))
                {
                    player.UseStamina(BoostStamina * step);
                    sprinting = true;
                }

                // At pace 0.8 with boost, push is 7 × 0.8 × 2.6 = 14.56, giving torque 32.03 and a
                // direct shove of 8.74.
                float push = RollForce * (sprinting ? BoostFactor : 1f);
                // Torque about the axis the push makes with up rotates velocity
                // toward the push on a sphere, so the ball turns as it
                // accelerates; the extra linear shove is what moves a sphere at
                // all.
                ball.AddTorque(Vector3.Cross(Vector3.up, steer) * push * 2.2f, ForceMode.Acceleration);
                ball.AddForce(steer * push * 0.6f, ForceMode.Acceleration);
            }

            // The top speed is clamped by hand.
            Vector3 rolling = ball.linearVelocity;
            // Only the horizontal speed is capped, so falls keep their vertical speed: flat (30,
            // 40) at a cap of 24 becomes (14.4, 19.2).
            Vector3 flat = new Vector3(rolling.x, 0f, rolling.z);
            float fast = MaxSpeed;
            if (flat.magnitude > fast)
            {
                Vector3 held = flat.normalized * fast;
                ball.linearVelocity = new Vector3(held.x, rolling.y, held.z);
            }

            // The snapshot is taken before this step's solver, and Ram can end the ball through
            // Wear, so Carry runs only if the shell still exists.
            ballBody.Remember();
            Ram(player);
            if (state != State.Ball) return;
            Carry(player);
        }

        // The body rides the ball: position, velocity and the yaw of the roll
        // come from the shell.
        private static void Carry(Player player)
        {
            // Puts the body at the shell's bottom and copies the shell's velocity to it.
            Rigidbody rb =
                body.Invoke(player);
            Vector3 place = ball.position - Vector3.up * Seat;
            if (rb != null)
            {
                rb.position = place;
                rb.linearVelocity = ball.linearVelocity;
            }
            player.transform.position = place;

            Vector3 flat = new Vector3(ball.linearVelocity.x, 0f, ball.linearVelocity.z);
            // Facing follows the roll only above 1 m/s, so the player does not spin while the ball
            // is nearly still.
            if (flat.sqrMagnitude > 1f)
            {
                player.transform.rotation = Quaternion.LookRotation(flat.normalized);
                if (rb != null) rb.rotation = player.transform.rotation;
            }

            maxAirAltitude.Invoke(player) = place.y;
            lastGroundTouch.Invoke(player) = 0f;
        }

        // --- Damage and the shove off things -------------------------------------

        private static readonly Dictionary<Character, float> rammed =
            new Dictionary<Character, float>();
        /// <summary>
        /// Time of the last ram effect, used by RamFx to throttle them.
        /// </summary>
        private static float lastRamFx;

        // At speed the blow throws the target clear. A boss takes no push and
        // slows the ball more.
        private static void Ram(Player player)
        {
            // At pace 0.8, RamSpeed is 5.6 and FullSpeed is 14.4: speed 10 gives amount 0.5, speed
            // 20 gives 1.6 (capped), and speed 6 gives the 0.25 floor.
            Vector3 rolling = ball.linearVelocity;
            float speed = rolling.magnitude;
            if (speed < RamSpeed) return;

            float amount = Mathf.Clamp(
                (speed - RamSpeed) / (FullSpeed - RamSpeed), 0.25f, 1.6f);
            Vector3 forward = rolling / speed;

            // Reaching forward, for what is coming at the ball.
            Vector3 reach = ball.position + forward * (Radius * 0.25f);
            // Damage scales with level, amount and the player's damage modifier.
            float level = Level(player);
            float force = (Plugin.EarthBallRamDamage.Value + Plugin.EarthBallRamDamagePerLevel.Value * level)
                        * amount * Helper.GetDamageModifier(player);

            // Searches a sphere of radius 2.05 around a point slightly ahead of the shell.
            foreach (Character enemy in Combat.FindEnemies(player, reach, Radius + 0.45f))
            {
                float spared;
                if (rammed.TryGetValue(enemy, out spared) && Time.time < spared) continue;
                // Each enemy can be hit again only after 0.7 s.
                rammed[enemy] = Time.time + 0.7f;

                Combat.Hit(player, enemy,
                    new HitData.DamageTypes { m_blunt = force }, 90f * amount,
                    enemy.IsBoss() ? 0f : 0.8f, ball.position);
                RamFx(player, enemy.GetCenterPoint());
                Wear(Plugin.EarthBallRamWear.Value * amount * (enemy.IsBoss() ? 1.5f : 1f),
                    enemy.GetCenterPoint());
                // Wear may have broken the ball, leaving no shell to slow.
                if (state != State.Ball) return;

                // Each hit scales the velocity captured at the start of Ram, so hitting several
                // enemies in one step does not compound the slowdown.
                ball.linearVelocity = rolling * (enemy.IsBoss() ? 0.55f : 0.9f);
            }

            // What it rolled through.
            if (Time.time >= smashReset)
            {
                smashReset = Time.time + 0.4f;
                smashed.Clear();
            }
            if (Time.time >= nextSmash)
            {
                nextSmash = Time.time + 0.1f;
                // Environment damage is applied 10 times a second, at a point ahead that grows
                // with speed (0.5 m at 10 m/s) up to 1.5 m.
                Vector3 plow = ball.position
                             + forward * Mathf.Min(speed * 0.05f, 1.5f);
                Combat.DamageEnvironment(player, plow, 2.2f,
                    Plugin.EarthBallSmashDamage.Value * amount, false,
                    3,
                    smashed, 1.5f, NoLoot.Marker);
            }
        }

        private static void RamFx(Player player, Vector3 point)
        {
            // Ram effects are limited to one every 0.15 s, so several hits in one step do not
            // stack.
            if (Time.time - lastRamFx < 0.15f) return;
            lastRamFx = Time.time;
            Broadcast(player, KindRam, point);
        }

        // Damage that would reach the body lands on the shell instead.
        private static bool Absorb(HitData hit)
        {
            // Returning true makes the damage prefix skip the game's own damage to the player.
            if (state != State.Ball) return false;

            hit.ApplyArmor(armor);
            Wear(hit.GetTotalDamage(), hit.m_point);
            return true;
        }

        private static void Wear(float damage, Vector3 point)
        {
            // Runs only while in Ball and only for positive damage. At zero health, the local
            // player is released, since that player owns the shell.
            if (state != State.Ball || damage <= 0f) return;

            health -= damage;
            if (DamageText.instance != null)
                DamageText.instance.ShowText(DamageText.TextType.Normal, point, damage, false);
            if (health <= 0f)
            {
                health = 0f;
                Release(Player.m_localPlayer);
            }
        }

        private static float nextSmash;
        private static float smashReset;
        private static float nextCrashWear;
        private static readonly HashSet<IDestructible> smashed =
            new HashSet<IDestructible>();

        // Hitting anything hard. A crash into something that is neither terrain
        // nor a character wears the shell; a destructible that was struck takes
        // a hit of its own.
        public static void Struck(Player player, Collision collision, Vector3 before)
        {
            // Uses the velocity from before the solver ran, because by the time of the collision
            // callback the velocity already reflects the bounce.
            float speed = before.magnitude;
            if (state != State.Ball || speed < RamSpeed || collision.collider == null) return;

            // Without contact points, the collider bound's nearest point and the reversed
            // direction of travel stand in.
            Vector3 spot = collision.contactCount > 0
                ? collision.GetContact(0).point
                : collision.collider.bounds.ClosestPoint(ball.position);
            Vector3 normal = collision.contactCount > 0
                ? collision.GetContact(0).normal
                : -before / speed;

            // Head-on speed into the surface; terrain names itself by layer or
            // heightmap.
            float into = Mathf.Abs(Vector3.Dot(before, normal));
            // Only the component along the normal counts: moving at (10, 0, 0) into a wall with
            // normal (-1, 0, 0) gives 10, while a surface with normal straight up gives 0.
            bool terrain = collision.collider.gameObject.layer == TerrainLayer
                        || collision.collider.GetComponentInParent<Heightmap>() != null;
            if (!terrain
                && into >= RamSpeed
                && collision.collider.GetComponentInParent<Character>() == null
                && Time.time >= nextCrashWear)
            {
                // Crash wear is applied at most once every 0.3 s.
                nextCrashWear = Time.time + 0.3f;
                Wear(Plugin.EarthBallCrashWear.Value
                        * Mathf.Clamp((into - RamSpeed) / (FullSpeed - RamSpeed), 0.25f, 1.6f),
                    spot);

                // Wear can break the ball.
                if (state != State.Ball) return;
            }

            IDestructible destructible = collision.collider.GetComponentInParent<IDestructible>();
            // Characters are left to Ram, and WearNTear objects get no extra hit here.
            if ((object)destructible == null
                || destructible is Character
                || destructible is WearNTear) return;

            float amount = Mathf.Clamp(
                (speed - RamSpeed) / (FullSpeed - RamSpeed), 0.25f, 1.6f);

            HitData knock = new HitData();
            // Blunt, chop and pickaxe damage at tool tier 3 let the blow affect trees, rocks and
            // the like.
            float force = Plugin.EarthBallSmashDamage.Value * amount * 2f;
            knock.m_damage.m_blunt = force;
            knock.m_damage.m_chop = force;
            knock.m_damage.m_pickaxe = force;
            knock.m_toolTier = 3;
            knock.m_point = spot;
            knock.m_dir = before / speed;
            knock.m_hitCollider = collision.collider;
            knock.SetAttacker(player);
            knock.m_statusEffectHash = NoLoot.Marker;
            destructible.Damage(knock);
            smashed.Add(destructible);
            RamFx(player, spot);
            // On the next Remember, the shell is set to 80% of its pre-impact velocity, so it
            // keeps going through what it broke.
            ballBody.Restore(before * 0.8f);
        }

        // --- Lifecycle -----------------------------------------------------------

        private static void Update(Player player)
        {
            // Death ends the ball or gather before any key checks.
            if (player.IsDead())
            {
                Release(player);
                return;
            }

            KeyboardShortcut key = Plugin.BarkKey.Value;

            if (state == State.Gather)
            {
                // Letting go of the key, or no longer being the god, ends the
                // gather with nothing to show.
                if (!Plugin.KeyHeld(key) || !Plugin.IsGod(player, "Kvasir")) Cancel(player);
                else if (Time.time - stateStart >= GatherTime) Form(player);
                return;
            }

            if (state == State.Ball)
            {
                // A second press ends it; the timer and a dropped bark end it too.
                if ((takeInput(player) && Plugin.KeyDown(key))
                    || Time.time - stateStart > Plugin.EarthBallDuration.Value
                    || KvasirBark.Equipped(player) == null)
                {
                    Release(player);
                }
            }
        }

        /// <summary>
        /// Drops everything without a cooldown or ZDO change; it is called when the local player is
        /// destroyed.
        /// </summary>
        public static void Reset()
        {
            state = State.None;
            handsHidden = false;
            if (ball != null) UnityEngine.Object.Destroy(ball.gameObject);
            ball = null;
            ballBody = null;
        }

        /// <summary>
        /// The label string is rebuilt only when the rounded health changes, not on every GUI call.
        /// </summary>
        private static int labelHealth = -1;
        private static string label;

        public static void DrawGui()
        {
            if (state != State.Ball || maxHealth <= 0f) return;

            const float width = 260f;
            const float height = 16f;
            // A 260 × 16 bar centred horizontally, at 82% of the screen height.
            Rect box = new Rect((Screen.width - width) * 0.5f, Screen.height * 0.82f, width, height);

            Color held = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.6f);
            GUI.DrawTexture(box, Texture2D.whiteTexture);
            GUI.color = new Color(0.62f, 0.45f, 0.26f, 0.95f);
            // The fill is inset by 2 px: at 150 of 300 health it is 0.5 × 256 = 128 px wide.
            GUI.DrawTexture(new Rect(box.x + 2f, box.y + 2f,
                (width - 4f) * Mathf.Clamp01(health / maxHealth), height - 4f),
                Texture2D.whiteTexture);
            GUI.color = Color.white;
            int shown = Mathf.CeilToInt(health);
            if (shown != labelHealth || label == null)
            {
                labelHealth = shown;
                label = Loc.T("lad_earthball_shell") + "  " + shown + " / "
                      + Mathf.CeilToInt(maxHealth);
            }
            GUI.Label(new Rect(box.x, box.y - 20f, width, 20f), label);
            GUI.color = held;
        }

        // Other players' balls are read from their synced marker once a second.
        private static void Poll()
        {
            // Skipped on headless instances, where nothing is drawn.
            if (Time.time < nextPoll || Plugin.Headless) return;
            nextPoll = Time.time + 1f;

            foreach (Player other in Player.GetAllPlayers())
            {
                if ((object)other == (object)Player.m_localPlayer) continue;

                ZNetView view = KvasirDisguise.nview(other);
                bool rolling = view != null && view.IsValid() && view.GetZDO().GetBool(Key, false);
                EarthBallFx fx = other.GetComponent<EarthBallFx>();
                // An effect component is created only for a player who is rolling; an existing one
                // is given SetBall(false) so it can turn off.
                if (rolling || fx != null)
                {
                    (fx != null ? fx : EarthBallFx.Of(other)).SetBall(rolling);
                }
            }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class Player_Update_Patch
        {
            private static void Postfix(Player __instance)
            {
                // Only the local player drives the state machine and polling.
                if ((object)__instance != (object)Player.m_localPlayer) return;

                if (state != State.None) Update(__instance);
                Poll();
            }
        }

        [HarmonyPatch(typeof(Player), "SetControls")]
        private static class Player_SetControls_Patch
        {
            /// <summary>
            /// While Busy, the game receives no movement or actions; only in Ball are the inputs
            /// first read for steering.
            /// </summary>
            private static void Prefix(Player __instance, ref Vector3 movedir, ref bool attack,
                ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold,
                ref bool block, ref bool blockHold, ref bool jump, ref bool crouch,
                ref bool run, ref bool autoRun, ref bool dodge)
            {
                if (state == State.None || (object)__instance != (object)Player.m_localPlayer) return;

                if (state == State.Ball)
                {
                    Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
                    Vector3 forward = cam != null
                        ? Vector3.ProjectOnPlane(cam.forward, Vector3.up).normalized
                        : __instance.transform.forward;
                    Vector3 right = cam != null
                        ? Vector3.ProjectOnPlane(cam.right, Vector3.up).normalized
                        : __instance.transform.right;

                    // Autorun steers straight ahead along the camera. Otherwise, the input axes
                    // map onto the camera's flattened forward and right.
                    moveInput = autoRun ? forward : forward * movedir.z + right * movedir.x;
                    boost = run;
                    // Jump releases the ball, and the zeroing below still runs this frame.
                    if (jump) Release(__instance);
                }

                // This also runs during a gather, so the player stands still while gathering.
                movedir = Vector3.zero;
                attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold
                    = jump = crouch = run = autoRun = dodge = false;
            }
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class Character_RPC_Damage_Patch
        {
            /// <summary>
            /// Only the local player's hits are diverted, and only while in Ball.
            /// </summary>
            private static bool Prefix(Character __instance, HitData hit)
            {
                if (state != State.Ball
                    || (object)__instance != (object)Player.m_localPlayer
                    || hit == null) return true;

                return !Absorb(hit);
            }
        }

        [HarmonyPatch(typeof(Player), "OnDestroy")]
        private static class Player_OnDestroy_Patch
        {
            private static void Prefix(Player __instance)
            {
                // Clears the static state along with the local player, so it does not outlive
                // them.
                if ((object)__instance == (object)Player.m_localPlayer) Reset();
            }
        }
    }

    /// <summary>
    /// Lives on the shell, keeping the velocity from before each physics step and applying a
    /// deferred velocity override.
    /// </summary>
    internal class EarthBallBody : MonoBehaviour
    {
        public Player Owner;
        private Rigidbody rb;
        /// <summary>
        /// The pre-solver velocity, plus a pending override that Restore sets.
        /// </summary>
        private Vector3 before;
        private Vector3 restore;
        private bool restoring;

        private void Awake()
        {
            rb = GetComponent<Rigidbody>();
        }

        // The speed before this step's solver ran.
        public void Remember()
        {
            // A pending override is applied first, so the snapshot reflects it.
            if (restoring)
            {
                restoring = false;
                rb.linearVelocity = restore;
            }
            before = rb.linearVelocity;
        }

        public void Restore(Vector3 velocity)
        {
            restore = velocity;
            restoring = true;
        }

        private void OnCollisionEnter(Collision collision)
        {
            // Struck gets the snapshot from FixedStep's Remember call.
            if (Owner != null) KvasirEarthBall.Struck(Owner, collision, before);
        }
    }
}
