/*
 * Drives the local player's hammer throw, spin and flight as one static state machine. Holding the
 * throw key with Thor's hammer throws on an early release, spins after HoldTime, and releasing a
 * long enough spin launches a flight paid for in demigod energy. Spinning in rain can roll into a
 * storm that strikes lightning and then starts a faster storm flight, which damages its
 * surroundings and cannot be cancelled by the key. The Player.Update postfix advances the states
 * each frame, and a Character fixed-update postfix steers the rigidbody during flight. SetState
 * publishes every change to the player's ZDO and ThorFx.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using NorseDemigods;
using System.Collections.Generic;
using UnityEngine;

namespace LoreAccurateDemigods
{
    internal static class ThorFlight
    {
        private enum State { Idle, Holding, Spinning, Storm, Flying }

        /// <summary>
        /// Reflection accessors for Character's private rigidbody and peak-altitude fields, and for
        /// Player.TakeInput, which gates the key checks.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Rigidbody> body =
            AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
        private static readonly AccessTools.FieldRef<Character, float> maxAirAltitude =
            AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
        private static readonly System.Func<Player, bool> takeInput =
            AccessTools.MethodDelegate<System.Func<Player, bool>>(AccessTools.Method(typeof(Player), "TakeInput"));

        private static State state = State.Idle;
        /// <summary>
        /// Characters already hit during this flight; each is rammed at most once until StartFlight
        /// clears the set.
        /// </summary>
        private static readonly HashSet<Character> rammed = new HashSet<Character>();
        private const float RamRadius = 1.3f;
        /// <summary>
        /// Seconds after a ram during which a slowed-down body does not end the flight.
        /// </summary>
        private static float ramGrace;
        private static float holdTimer;
        private static float spinTimer;
        /// <summary>
        /// Energy points paid in this flight, take-off included, compared with MaxFlightEnergy.
        /// </summary>
        private static int energySpent;
        private static float flightTimer, drainTimer;
        private static Vector3 flightDir;
        /// <summary>
        /// Set when the held weapon is ThorMjolnir; flight speed is then multiplied by
        /// WholeSpeedFactor.
        /// </summary>
        private static bool wholeFlight;
        private const float WholeSpeedFactor = 1.5f;
        private const float StormRadius = 3f;
        /// <summary>
        /// Accumulates spin time spent in rain between storm rolls; stormTimer and stormStruck
        /// sequence the storm wind-up.
        /// </summary>
        private static float stormRollTimer;
        private static float stormTimer;
        private static bool stormStruck;
        private static bool stormFlight;
        /// <summary>
        /// Countdowns for storm-flight environment damage (every 0.25 s) and bolt hits (every 0.4
        /// s).
        /// </summary>
        private static float environmentTimer, boltTimer;

        /// <summary>
        /// Rain counts when the environment manager reports wet, or when the lower-cased
        /// environment name contains rain or storm but not ash. A name containing both ash and rain
        /// is therefore not rain. A missing manager or environment gives false unless IsWet already
        /// returned true.
        /// </summary>
        public static bool IsRaining()
        {
            if (EnvMan.IsWet())
            {
                return true;
            }
            string environment = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment()?.m_name?.ToLowerInvariant() : null;
            return environment != null && !environment.Contains("ash") &&
                (environment.Contains("rain") || environment.Contains("storm"));
        }

        private static void UpdateStorm(Player player)
        {
            if (player.IsDead())
            {
                SetState(player, State.Idle);
                return;
            }
            // Storm wind-up: at 0.35 s one lightning beam lands from 30 m above the player's head,
            // with its sound, and at 1.4 s the storm flight starts.
            stormTimer += Time.deltaTime;
            if (!stormStruck && stormTimer >= 0.35f)
            {
                stormStruck = true;
                Vector3 top = player.GetTopPoint() + Vector3.up * 0.8f;
                NorseDemigods.Abilities.AbilityLightningStrike.CreateLightningBeamEffects(top + Vector3.up * 30f, top);
                Helper.PlaySoundEffect(NorseDemigods.Resources.SfxLightningStart, player.transform);
            }
            if (stormTimer >= 1.4f)
            {
                StartFlight(player, true);
            }
        }

        public static bool Spinning => state == State.Spinning;
        public static bool Busy => state == State.Storm;

        /// <summary>
        /// True during any non-idle state, while a thrown hammer is away, or whenever the local
        /// player is Thor holding a hammer. The second null test catches a destroyed Unity object.
        /// </summary>
        public static bool HandlesThrowKey => state != State.Idle || ThorReturn.Away || Player.m_localPlayer is { } me && me != null &&
            Plugin.IsGod(me, "Thor") && Plugin.IsHammer(me.GetCurrentWeapon());

        [HarmonyPatch(typeof(Player), "Update")]
        private static class Player_Update_Patch
        {
            private static void Postfix(Player __instance)
            {
                // The static state belongs to the local player only, so other players' updates are
                // ignored.
                if (ReferenceEquals(__instance, Player.m_localPlayer))
                {
                    Update(__instance);
                }
            }
        }

        private static void Update(Player player)
        {
            KeyboardShortcut key = Plugin.GetThrowKey();
            // Rechecked every frame, so switching weapon or god drops any state back to Idle.
            bool hammer = Plugin.IsGod(player, "Thor") && Plugin.IsHammer(player.GetCurrentWeapon());

            switch (state)
            {
                case State.Idle:
                    // A fresh key press starts Holding only when input is allowed and no attack or
                    // ThorStorm action is running. ThorStorm may also take the press for its own
                    // spin throw instead.
                    if (hammer && takeInput(player) && !player.InAttack() && !ThorStorm.Busy && Plugin.KeyDown(key))
                    {
                        if (!ThorStorm.TryStartSpinThrow(player))
                        {
                            state = State.Holding;
                            holdTimer = 0f;
                        }
                    }
                    break;
                case State.Holding:
                    if (!hammer || player.IsDead())
                    {
                        SetState(player, State.Idle);
                        break;
                    }
                    // Releasing before HoldTime is a normal throw. The state is set straight to
                    // Idle, and ThorReturn hears of the throw before Plugin.Throw runs.
                    if (!Plugin.KeyHeld(key))
                    {
                        state = State.Idle;
                        ThorReturn.OnThrow(player.GetCurrentWeapon());
                        Plugin.Throw(player);
                        break;
                    }
                    if ((holdTimer += Time.deltaTime) >= Plugin.HoldTime.Value)
                    {
                        // Timers are reset before entering Spinning, so each spin is measured from
                        // zero.
                        spinTimer = 0f;
                        stormRollTimer = 0f;
                        SetState(player, State.Spinning);
                    }
                    break;
                case State.Spinning:
                    spinTimer += Time.deltaTime;
                    if (!hammer || player.IsDead())
                    {
                        SetState(player, State.Idle);
                        break;
                    }
                    if (!Plugin.KeyHeld(key))
                    {
                        // Releasing ends the spin: a long enough spin launches a normal flight,
                        // and a short one shows a message and aborts.
                        if (spinTimer >= Plugin.MinSpinTime.Value)
                        {
                            StartFlight(player, false);
                        }
                        else
                        {
                            player.Message(MessageHud.MessageType.Center, Loc.T("lad_flight_spin"));
                            SetState(player, State.Idle);
                        }
                        break;
                    }
                    if (IsRaining())
                    {
                        stormRollTimer += Time.deltaTime;
                        if (stormRollTimer >= Plugin.StormRollInterval.Value)
                        {
                            // Subtracting keeps the remainder, so there is one roll per interval
                            // even when a frame overshoots. Each roll succeeds with probability
                            // StormChance, so 0.25 gives one storm in four rolls on average.
                            stormRollTimer -= Plugin.StormRollInterval.Value;
                            if (UnityEngine.Random.value < Plugin.StormChance.Value)
                            {
                                stormTimer = 0f;
                                stormStruck = false;
                                SetState(player, State.Storm);
                            }
                        }
                    }
                    break;
                case State.Storm:
                    UpdateStorm(player);
                    break;
                case State.Flying:
                    // A fresh key press cancels only a normal flight; death or losing the hammer
                    // ends either kind.
                    if (player.IsDead() || !hammer || (!stormFlight && takeInput(player) && Plugin.KeyDown(key)))
                    {
                        EndFlight(player);
                    }
                    break;
            }
        }

        /// <summary>
        /// A storm flight takes all remaining energy, if there is any, and always starts. A normal
        /// flight needs at least one energy point and spends exactly one at take-off, which
        /// energySpent counts. stormFlight is set before SetState, so the broadcast reports storm
        /// flight (4) rather than flight (2).
        /// </summary>
        private static void StartFlight(Player player, bool storm)
        {
            bool hasEnergy = Helper.TryGetDemigodStatusEffect(player, out SE_Demigod demigod);
            if (storm)
            {
                if (hasEnergy)
                {
                    demigod.RemoveEnergy(demigod.Energy);
                }
            }
            else if (!hasEnergy || demigod.Energy <= 0)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("lad_no_energy"));
                SetState(player, State.Idle);
                return;
            }
            else
            {
                demigod.RemoveEnergy(1);
            }
            stormFlight = storm;
            wholeFlight = GodItems.IsItem(player.GetCurrentWeapon(), "ThorMjolnir");
            energySpent = 1;
            rammed.Clear();
            ramGrace = 0f;
            flightTimer = 0f;
            environmentTimer = 0f;
            // The first bolt comes 0.2 s in and then every 0.4 s; the first energy drain waits a
            // full interval.
            boltTimer = 0.2f;
            drainTimer = Plugin.EnergyDrainInterval.Value;
            flightDir = player.GetLookDir();
            SetState(player, State.Flying);
            ThorRider.OnFlightStart(player);
        }

        /// <summary>
        /// Eases from FlightStartSpeed to FlightEndSpeed with a quadratic ease-out over
        /// FlightSlowdownTime, then applies the Mjolnir and storm multipliers. With start 30, end
        /// 10 and a 2 s slowdown, at 1 s progress is 0.5 and the weight 0.75, giving speed 15, or
        /// 22.5 with Mjolnir. A slowdown time of zero or less uses the end speed at once.
        /// </summary>
        private static float CurrentSpeed()
        {
            float progress = Plugin.FlightSlowdownTime.Value > 0f ? Mathf.Clamp01(flightTimer / Plugin.FlightSlowdownTime.Value) : 1f;
            float speed = Mathf.Lerp(Plugin.FlightStartSpeed.Value, Plugin.FlightEndSpeed.Value, 1f - (1f - progress) * (1f - progress));
            if (wholeFlight)
            {
                speed *= WholeSpeedFactor;
            }
            return stormFlight ? speed * Plugin.StormSpeedMultiplier.Value : speed;
        }

        /// <summary>
        /// Leaves 30 % of the current speed as momentum along the flight direction. It also resets
        /// the peak altitude to the present height, so the flight's height is not judged as a fall.
        /// </summary>
        private static void EndFlight(Player player)
        {
            Rigidbody rb = body(player);
            if (rb != null)
            {
                rb.linearVelocity = flightDir * (CurrentSpeed() * 0.3f);
            }
            maxAirAltitude(player) = player.transform.position.y;
            stormFlight = false;
            SetState(player, ThorFlight.State.Idle);
            ThorRider.OnFlightEnd(player);
        }

        private static void StormEffects(Player player, float dt)
        {
            Vector3 origin = player.GetCenterPoint();
            environmentTimer -= dt;
            if (environmentTimer <= 0f)
            {
                environmentTimer = 0.25f;
                // Environment damage hits a StormRadius sphere one metre ahead along the flight
                // direction.
                Combat.DamageEnvironment(player, origin + flightDir, StormRadius, Plugin.StormEnvironmentDamage.Value, true, 4);
            }
            boltTimer -= dt;
            if (boltTimer > 0f)
            {
                return;
            }
            boltTimer = 0.4f;
            // Bolts hit every enemy that FindEnemies returns within StormBoltRadius of the
            // player's centre.
            foreach (Character victim in Combat.FindEnemies(player, origin, Plugin.StormBoltRadius.Value))
            {
                Combat.Hit(player, victim, 0f, Plugin.StormBoltDamage.Value, 10f, 0.6f);
            }
        }

        [HarmonyPatch(typeof(Player), "SetControls")]
        private static class Player_SetControls_Patch
        {
            private static void Prefix(Player __instance, ref Vector3 movedir,
                ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool jump, ref bool dodge)
            {
                // During the storm wind-up all movement and attack inputs are zeroed, so the
                // player stands still until the storm flight starts.
                if (state == State.Storm && ReferenceEquals(__instance, Player.m_localPlayer))
                {
                    movedir = Vector3.zero;
                    attack = attackHold = secondaryAttack = secondaryAttackHold = jump = dodge = false;
                }
            }
        }

        private static void SetState(Player player, State next)
        {
            // Only an aborted spin or storm clears ThorRider's pending state here; a finished
            // flight reports through ThorRider.OnFlightEnd instead.
            if ((state == State.Spinning || state == State.Storm) && next == State.Idle)
            {
                ThorRider.ClearPending();
            }
            state = next;
            ZNetView nview = KvasirDisguise.nview(player);
            if (nview != null && nview.IsValid())
            {
                // The ZDO flag is true only while Spinning. ThorFx gets a mode code: 0 for idle or
                // holding, 1 spinning, 2 flight, 3 storm, 4 storm flight.
                nview.GetZDO().Set(ThorFx.SpinKey, next == State.Spinning);
            }
            ThorFx.Broadcast(player,
                next == State.Flying ? (stormFlight ? 4 : 2) :
                next == State.Storm ? 3 : next == State.Spinning ? 1 : 0);
        }

        internal static class Character_CustomFixedUpdate_Patch
        {
            internal static void Postfix(Character __instance)
            {
                // Only the local player's fixed update steers the flight.
                if (state == State.Flying && ReferenceEquals(__instance, Player.m_localPlayer))
                {
                    FixedUpdate((Player)__instance);
                }
            }
        }

        private static void FixedUpdate(Player player)
        {
            if (state != State.Flying)
            {
                return;
            }
            float dt = Time.fixedDeltaTime;
            flightTimer += dt;

            // Storm flights last StormFlightTime without draining energy. Normal flights pay one
            // point per EnergyDrainInterval and end at MaxFlightEnergy points or when energy runs
            // out. With a 1 s interval and a cap of 5, the payments at take-off and at 1, 2, 3 and
            // 4 s reach 5, and the check at 5 s ends the flight.
            if (stormFlight)
            {
                if (flightTimer >= Plugin.StormFlightTime.Value)
                {
                    EndFlight(player);
                    return;
                }
            }
            else
            {
                drainTimer -= dt;
                if (drainTimer <= 0f)
                {
                    drainTimer += Plugin.EnergyDrainInterval.Value;
                    if (energySpent >= Plugin.MaxFlightEnergy.Value || !Helper.TryGetDemigodStatusEffect<SE_Demigod>(player, out SE_Demigod demigod) || demigod.Energy <= 0)
                    {
                        EndFlight(player);
                        return;
                    }
                    demigod.RemoveEnergy(1);
                    energySpent++;
                }
            }

            Rigidbody rb = body(player);
            // A missing rigidbody ends any flight; entering water ends only a normal one.
            if (rb == null || (!stormFlight && player.IsSwimming()))
            {
                EndFlight(player);
                return;
            }

            // ram: a solid hit stuns the victim and tops the flight up - the flight keeps going
            foreach (Character victim in Combat.FindEnemies(player, player.GetCenterPoint() + flightDir * 0.6f, RamRadius))
            {
                // Each new victim adds RamFlightBonus seconds to the drain countdown, postponing
                // the next energy payment, and opens a 0.4 s grace window.
                if (rammed.Add(victim))
                {
                    Combat.Hit(player, victim, Plugin.RamDamage.Value, Plugin.RamDamage.Value, 40f, Plugin.RamStunTime.Value);
                    drainTimer += Plugin.RamFlightBonus.Value;
                    ramGrace = 0.4f;
                }
            }

            ramGrace -= dt;
            if (stormFlight)
            {
                StormEffects(player, dt);
            }

            // The stop test compares the actual velocity with 30 % of the intended speed. The
            // grace after a ram keeps the impact's slowdown from ending the flight.
            float speed = CurrentSpeed();
            // after the take-off, touching ground or being stopped ends a normal flight
            if (!stormFlight && flightTimer > 0.3f && (player.IsOnGround() || (ramGrace <= 0f && rb.linearVelocity.magnitude < speed * 0.3f)))
            {
                EndFlight(player);
                return;
            }

            // Each step turns 3·dt of the way toward the look direction, about 6 % per step with a
            // 0.02 s fixed step, so turns are gradual. The velocity is then set outright and the
            // peak altitude kept at the current height.
            flightDir = Vector3.Slerp(flightDir, player.GetLookDir(), 3f * dt).normalized;
            rb.linearVelocity = flightDir * speed;
            maxAirAltitude(player) = player.transform.position.y;
        }

        [HarmonyPatch(typeof(Player), "OnDestroy")]
        private static class Player_OnDestroy_Patch
        {
            private static void Prefix(Player __instance)
            {
                // The static state would outlive the player object, so destroying the local player
                // returns it to Idle and resets ThorReturn.
                if (ReferenceEquals(__instance, Player.m_localPlayer))
                {
                    state = State.Idle;
                    stormFlight = false;
                    ThorReturn.Reset();
                }
            }
        }
    }
}
