/*
 * While the local player, as the god Njord, holds LeftShift at a ship's helm and TakeInput allows
 * it, the ship is taken over. It is claimed, kicked forward, and then on each physics step lifted
 * towards a height above sea level, pushed forward, turned so its horizontal speed follows its
 * heading, and yawed by the rudder. Once a second, or twice a second after WaveDoubleCostAfter,
 * one energy is spent, skill is granted, and a ZDO time is refreshed that the UpdateWaterForce
 * prefix reads to spare the hull impact damage. The Player Update postfix starts and stops it, the
 * Character postfix runs the physics, and the static fields are the state they share.
 */
using HarmonyLib;
using UnityEngine;
using NorseDemigods;

namespace LoreAccurateDemigods
{
    /// <summary>Hold leftshift on a ship to press on with it. Energy, heading, kick.</summary>
    internal static class NjordWave
    {
        /// <summary>
        /// A delegate to Player's TakeInput, built once.
        /// </summary>
        private static readonly System.Func<Player, bool> takeInput =
            AccessTools.MethodDelegate<System.Func<Player, bool>>(
                AccessTools.Method(typeof(Player), "TakeInput"));

        private static Ship ship;
        private static Rigidbody shipBody;
        private static float heldTime;
        private static float drainTimer;
        private const float RiseTime = 1.1f;
        /// <summary>
        /// StartKick is the starting speed added along the bow.
        /// </summary>
        private const float StartKick = 2.5f;
        private const float EarlyPush = 0.7f;           // up to 70% more forward push at first
        private const float EarlyTime = 3f;
        private const float SplashInterval = 0.6f;
        private const float TurnRate = 0.45f;           // rad/s yaw
        /// <summary>
        /// Lerp factor per second. At a 0.02s step, the speed goes 0.03 of the way round each step.
        /// </summary>
        private const float TurnFollow = 1.5f;          // per second how fast the heading goes round
        private const float SafeAfter = 12f;

        public static bool Active => ship != null;

        /// <summary>The sea level at the point, falling back to the build
        /// height where the water reads nothing.</summary>
        public static float SeaLevel(Vector3 point)
        {
            float build = ZoneSystem.instance != null
                ? ZoneSystem.instance.m_waterLevel : 30f;
            float level = Floating.GetLiquidLevel(new Vector3(point.x, build, point.z), 1f);

            // A reading at or below -1000 is taken as no water, and the build height is used
            // instead.
            return level > -1000f ? level : build;
        }

        private static void Update(Player player)
        {
            Ship steering = player.GetControlledShip();
            bool held = steering != null && Input.GetKey(KeyCode.LeftShift)
                && takeInput(player) && Plugin.IsGod(player, "Njord");

            // Comes off if the wheel goes from under him, and goes on again
            // when he takes it back.
            if (Active && (!held || steering != ship)) Stop(player);
            if (held && !Active) Start(player, steering);
            if (!Active) return;

            heldTime += Time.deltaTime;
            drainTimer -= Time.deltaTime;
            // drainTimer starts at 0, so the first energy is spent on the first active frame.
            if (drainTimer <= 0f)
            {
                if (!Helper.TryGetDemigodStatusEffect<SE_Demigod>(player, out var god)
                    || god.Energy <= 0)
                {
                    player.Message(MessageHud.MessageType.Center, Loc.T("lad_no_energy"));
                    Stop(player);

                    return;
                }
                god.RemoveEnergy(1);
                // Each point of energy spent on the wave pays out into the skill.
                if (Plugin.WaveXpPerEnergy.Value > 0f)
                    god.RaiseSkill(NorseDemigods.NorseDemigods.Instance.SkillDemigod,
                        Plugin.WaveXpPerEnergy.Value);
                // The interval is added rather than assigned, which keeps the cadence even: a
                // timer at -0.02 becomes 0.98.
                drainTimer += heldTime >= Plugin.WaveDoubleCostAfter.Value ? 0.5f : 1f;

                // Refreshed as it goes, so the shelter lasts past the last drain.
                Shelter(ship, SafeAfter);
            }
        }

        private static void Start(Player player, Ship target)
        {
            // Without energy nothing starts, and with the key held it is tried again each frame.
            if (!Helper.TryGetDemigodStatusEffect<SE_Demigod>(player, out var god) || god.Energy <= 0)
                return;

            var nview = target.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;
            // The hull is another player's: the owner writes the height and
            // the heading back, so the rising and the turning come off badly
            // if he has not got it.
            if (!nview.IsOwner()) nview.ClaimOwnership();

            ship = target;
            shipBody = target.GetComponent<Rigidbody>();
            Shelter(target, SafeAfter);
            if (shipBody != null)
            {
                Vector3 fwd = target.transform.forward;
                // Flattened, so the kick is horizontal whatever the hull's pitch.
                fwd.y = 0f;
                // Just to start it off.
                shipBody.linearVelocity += fwd.normalized * StartKick;
            }
            heldTime = 0f;
            drainTimer = 0f;
            // Zero, so the first physics step throws a splash.
            splashTimer = 0f;

            NjordFx.Broadcast(player, NjordFx.WaveOn, Vector3.zero, KvasirAbilities.IdOf(target));
            Helper.PlaySoundEffect(NorseDemigods.Resources.SfxWaterSplash, target.transform.position);
        }

        private static void Stop(Player player)
        {
            if (ship != null)
            {
                NjordFx.Broadcast(player, NjordFx.WaveOff, Vector3.zero, KvasirAbilities.IdOf(ship));

                // Kept on for the fall as well.
                Shelter(ship, SafeAfter);
            }
            ship = null;
            shipBody = null;
        }

        // Marks the ship safe from water impact damage for a while, in its
        // ZDO, so whoever owns the ship sees it.
        private static void Shelter(Ship target, float seconds)
        {
            var nview = target != null ? target.GetComponent<ZNetView>() : null;
            if (nview == null || !nview.IsValid() || ZNet.instance == null) return;

            // Stored as an absolute network time, so any peer compares it against the current ZNet
            // time.
            nview.GetZDO().Set(SafeKey,
                (float)(ZNet.instance.GetTimeSeconds() + seconds));
        }

        private static readonly int SafeKey =
            StringExtensionMethods.GetStableHashCode("lad_wave_safe");

        private static readonly AccessTools.FieldRef<Ship, float> lastWaterImpact =
            AccessTools.FieldRefAccess<Ship, float>("m_lastWaterImpactTime");

        private static readonly AccessTools.FieldRef<Ship, ZNetView> shipView =
            AccessTools.FieldRefAccess<Ship, ZNetView>("m_nview");

        /// <summary>While sheltered, the ship takes no water impact damage.</summary>
        [HarmonyPatch(typeof(Ship), "UpdateWaterForce")]
        private static class Ship_UpdateWaterForce_Patch
        {
            private static void Prefix(Ship __instance, float time)
            {
                // Read from the ZDO, so it holds whoever owns the ship.
                ZNetView nview = shipView(__instance);
                ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
                if (zdo == null || ZNet.instance == null) return;

                // A zero or past time means no shelter. Inside the window, the last water impact
                // time is set to the current time on every call.
                float until = zdo.GetFloat(SafeKey, 0f);
                if (until > 0f && ZNet.instance.GetTimeSeconds() < until)
                    lastWaterImpact(__instance) = time;
            }
        }

        private static void FixedUpdate()
        {
            if (shipBody == null) return;
            float dt = Time.fixedDeltaTime;

            Vector3 pos = shipBody.position;
            float sea = SeaLevel(pos);
            // SmoothStep over RiseTime: at heldTime 0.55, raise is 0.5.
            float raise = Mathf.SmoothStep(0f, 1f, heldTime / RiseTime);
            float target = sea + Plugin.WaveHeight.Value * raise;

            Vector3 v = shipBody.linearVelocity;
            // Proportional on the way up so it lands and rides rather than
            // stopping dead on the button.
            float rise = Mathf.Clamp((target - pos.y) * 2.5f, -3f, 9f);
            v.y = Mathf.Lerp(v.y, rise, 0.25f);

            // Boost forward, easing off to nothing. The config values are
            // read live.
            Vector3 fwd = ship.transform.forward;
            fwd.y = 0f;
            // The push factor starts at 1.7 and falls to 1.0 by 3s. At heldTime 1.5 it is 1.35.
            v += fwd.normalized * (Plugin.WavePush.Value
                * (1f + EarlyPush * Mathf.Clamp01(1f - heldTime / EarlyTime)) * dt);

            // Turn the speed towards where it points. Carrying the speed
            // along rather than the velocity outright, which would have
            // dragged the rise and the fall along as well.
            Vector3 flat = new Vector3(v.x, 0f, v.z);
            // Only the horizontal speed is turned, and its size is kept. v.y is put back
            // untouched.
            Vector3 towards = Vector3.Lerp(flat, fwd.normalized * flat.magnitude,
                TurnFollow * dt);
            v = new Vector3(towards.x, v.y, towards.z);

            Vector3 a = shipBody.angularVelocity;
            // The yaw rate heads for rudder times 0.45 rad/s, a 4*dt share of the way each step.
            a.y = Mathf.Lerp(a.y, ship.GetRudderValue() * TurnRate, 4f * dt);
            shipBody.angularVelocity = a;

            shipBody.linearVelocity = v;

            splashTimer -= dt;
            if (splashTimer <= 0f)
            {
                splashTimer = SplashInterval;
                // A wake splash lands 4 to 9 units from the hull, in a random direction, at sea
                // level.
                Vector2 r = Random.insideUnitCircle.normalized * Random.Range(4f, 9f);
                Vector3 wake = new Vector3(pos.x + r.x, sea, pos.z + r.y);
                Helper.DestroyFx(Helper.SpawnGameObject(NorseDemigods.Resources.FxWaterImpact, wake, Quaternion.identity), false, false);
            }
        }

        // TakeInput on the client that is actually steering is the thing
        // that knows about the menus and a cast being wound up.
        [HarmonyPatch(typeof(Player), "Update")]
        private static class Player_Update_Patch
        {
            private static void Postfix(Player __instance)
            {
                // The cheap checks come first. Only the local player's Update drives the wave.
                if (Active || Input.GetKey(KeyCode.LeftShift))
                    if (ReferenceEquals(__instance, Player.m_localPlayer)) Update(__instance);
            }
        }

        internal static class Character_CustomFixedUpdate_Patch
        {
            internal static void Postfix(Character __instance)
            {
                // The physics runs only on the local player's fixed step and only while a ship is
                // held.
                if (shipBody != null && ReferenceEquals(__instance, Player.m_localPlayer)) FixedUpdate();
            }
        }

        // Forget the ship when he goes.
        [HarmonyPatch(typeof(Player), "OnDestroy")]
        private static class Player_OnDestroy_Patch
        {
            private static void Prefix(Player __instance)
            {
                // Clears the ship so nothing keeps pushing it after he is gone. The timers are
                // reset by the next Start.
                if (ReferenceEquals(__instance, Player.m_localPlayer)) { ship = null; shipBody = null; }
            }
        }

        /// <summary>
        /// Shared between Start, which zeroes it, and FixedUpdate, which counts it down.
        /// </summary>
        private static float splashTimer;
    }
}
