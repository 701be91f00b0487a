/*
 * Lets the local player drive a summoned neck or worker creature as a fast swimming body that
 * bites, lunges and drags what it catches. Begin saves the host's speeds, turn rates, swim depth,
 * health and rigidbody interpolation into static fields, applies the form's values and sets flags
 * in the host's ZDO; End reverses this and either returns the host to its former owner or destroys
 * it. Controls turns input into movement and starts timed bites, lunges and dives. Update fires
 * those timers, and Drag pins a caught enemy to the jaws each physics frame. The Harmony postfixes
 * and prefixes block abilities while Active, hide concealed or submerged characters, and keep
 * inhabited necks from being recalled, summoned over or destroyed.
 */
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using NorseDemigods;
using NorseDemigods.Abilities;
using NorseDemigods.StatusEffects;
using UnityEngine;

namespace LoreAccurateDemigods
{
    /// <summary>Kvasir inhabits his worker: it swims at ten metres a second, bites, and lunges to
    /// grab whoever is close and drag him along. While it is inhabited the neck can be neither
    /// recalled nor summoned.</summary>
    internal static class KvasirGator
    {
        /// <summary>
        /// ZDO bool that marks a host as inhabited; IsInhabited reads it and Update writes it back
        /// if it goes missing.
        /// </summary>
        public const string Key = "opt_gator";
        /// <summary>
        /// ZDO entry holding the driving player's ID, written together with Key.
        /// </summary>
        public const string DriverKey = "opt_gator_by";
        /// <summary>
        /// Effect ids sent through KvasirAbilities.Broadcast together with the id of the character
        /// they play on.
        /// </summary>
        public const int FxBite = 28;
        public const int FxHold = 29;
        public const int FxLetGo = 30;
        public const int FxDrag = 31;
        public const int FxDragOff = 32;
        public const int FxLunge = 33;
        /// <summary>
        /// Entry in the player's m_customData that holds the absolute network time at which the
        /// rest ends, stored as an invariant-culture string.
        /// </summary>
        private const string RestKey = "opt_gator_rest";
        public const float RestTime = 300f;
        /// <summary>
        /// Seconds from the bite input to the bite's damage; LungeTime is the same delay from the
        /// lunge input to the grab.
        /// </summary>
        public const float SnapTime = 0.26f;
        public const float LungeTime = 0.42f;
        private const float LungeSpeed = 15f;
        private const float DiveTime = 14f;
        /// <summary>
        /// A dive adds DiveDepth metres to the saved swim depth, and the depth moves toward that
        /// target at DiveRate metres per second; 4 m at 3 m/s takes about 1.3 s.
        /// </summary>
        private const float DiveCooldown = 6f;
        private const float DiveDepth = 4f;
        private const float DiveRate = 3f;
        private const float BiteCooldown = 1.1f;
        private const float BiteRadius = 1.8f;
        /// <summary>
        /// Cooldown set on every lunge; Seize replaces it with the configured grab cooldown only
        /// when something is caught.
        /// </summary>
        private const float GrabMissCooldown = 4f;
        private const float DragTime = 2.4f;
        private const float DragStun = 1.5f;
        private const float WalkSpeed = 3.5f;
        private const float RunSpeed = 6.5f;
        private const float SwimSpeed = 10f;
        private const float SwimAcceleration = 0.4f;
        private const float TurnSpeed = 150f;

        /// <summary>
        /// Host values captured in Begin and written back in End; they are single static copies, so
        /// they describe one host at a time.
        /// </summary>
        private static float savedMaxHealth;
        private static float savedSpeed;
        private static float savedRun;
        private static float savedWalk;
        private static float savedSwim;
        private static float savedSwimAcceleration;
        private static float savedTurn;
        private static float savedRunTurn;
        private static float savedSwimTurn;
        /// <summary>
        /// ZDO owner of the host before it was inhabited; End hands ownership back to it if that
        /// owner is still among the players.
        /// </summary>
        private static long formerOwner;
        private static RigidbodyInterpolation savedHostMotion;
        private static RigidbodyInterpolation savedOwnMotion;
        /// <summary>
        /// Time.time thresholds: biteReady and grabReady gate new actions, while pendingBite and
        /// pendingGrab are the moments a started action lands, with 0 meaning none is pending.
        /// </summary>
        private static float biteReady;
        private static float grabReady;
        private static float pendingBite;
        private static float pendingGrab;
        /// <summary>
        /// Flat direction fixed when the lunge starts; Controls drives the body along it until the
        /// grab lands.
        /// </summary>
        private static Vector3 lungeWay;
        private static float savedSwimDepth;
        /// <summary>
        /// diveUntil is when the current dive ends and diveReady is when the next may begin; both
        /// are Time.time values.
        /// </summary>
        private static float diveUntil;
        private static float diveReady;
        /// <summary>
        /// Crouch state from the previous Controls call, so a dive starts only on the press and not
        /// on every frame it is held.
        /// </summary>
        private static bool crouchHeld;
        /// <summary>
        /// Health computed in Begin; Update applies it again if the inhabited flag is found
        /// cleared.
        /// </summary>
        private static float formHealth;
        private static float nextDataCheck;
        /// <summary>
        /// The caught enemy, the time its hold ends and the host's facing at the moment of the
        /// catch.
        /// </summary>
        private static Character victim;
        private static float dragUntil;
        private static Vector3 dragForward;
        /// <summary>
        /// True only while DemigodAbility.ProcessAbilityInput runs, which lets the Stop prefix tell
        /// calls made from input apart from other calls.
        /// </summary>
        private static bool fromInput;
        /// <summary>
        /// Cached rest time and the next moment it may be read again; RestShown refreshes them.
        /// </summary>
        private static float restShown;
        private static float nextRestRead;

        /// <summary>
        /// Accessor for the private m_body field, used to set rotation, position, velocity and
        /// interpolation on hosts and victims.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Rigidbody> body =
            AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");

        /// <summary>
        /// Inhabited necks taken out of the ability's list so DestroyNecks cannot remove them;
        /// KeepsNeck treats any living one as a reason to keep the neck.
        /// </summary>
        internal static readonly HashSet<Character> Orphans = new HashSet<Character>();

        /// <summary>Set while Kvasir inhabits the body; his ability keys and guardian power are
        /// blocked meanwhile.</summary>
        public static bool Active { get; private set; }

        [HarmonyPatch(typeof(Character), "Awake")]
        private static class Character_Awake_Patch
        {
            /// <summary>
            /// Gives every neck a GatorForm when it wakes, except on a headless server.
            /// </summary>
            private static void Postfix(Character __instance)
            {
                if (!Plugin.Headless && IsNeck(__instance))
                    __instance.gameObject.AddComponent<GatorForm>();
            }
        }

        internal static class Character_CustomFixedUpdate_Patch
        {
            /// <summary>
            /// Runs after a character's fixed update, but acts only for the local player while a
            /// victim is held, so Drag runs once per physics step.
            /// </summary>
            internal static void Postfix(Character __instance)
            {
                if (victim != null && __instance == Player.m_localPlayer)
                    Drag((Player)__instance, KvasirPossession.Host);
            }
        }

        [HarmonyPatch(typeof(DemigodAbility), "ProcessAbilityInput")]
        private static class DemigodAbility_ProcessAbilityInput_Patch
        {
            /// <summary>
            /// Marks the input pass and skips the original ability handling entirely while
            /// inhabited; the Postfix still runs and clears the mark.
            /// </summary>
            private static bool Prefix()
            {
                fromInput = true;
                return !Active;
            }

            private static void Postfix()
            {
                fromInput = false;
            }
        }

        [HarmonyPatch(typeof(Player), "StartGuardianPower")]
        private static class Player_StartGuardianPower_Patch
        {
            /// <summary>
            /// While the local player inhabits a body the guardian power reports failure and the
            /// original method does not run.
            /// </summary>
            private static bool Prefix(Player __instance, ref bool __result)
            {
                if (Active && __instance == Player.m_localPlayer)
                {
                    __result = false;
                    return false;
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(EnemyHud), "TestShow")]
        private static class EnemyHud_TestShow_Patch
        {
            /// <summary>
            /// The AnyInside check comes first so the per-character Concealed test runs only while
            /// some form is present; concealed characters get no enemy health bar.
            /// </summary>
            private static void Postfix(Character c, ref bool __result)
            {
                if (__result && GatorForm.AnyInside && GatorForm.Concealed(c))
                    __result = false;
            }
        }

        [HarmonyPatch(typeof(Character), "GetHoverName")]
        private static class Character_GetHoverName_Patch
        {
            private static void Postfix(Character __instance, ref string __result)
            {
                // An empty hover name hides the character from the crosshair while it is
                // concealed.
                if (GatorForm.AnyInside && GatorForm.Concealed(__instance))
                    __result = "";
            }
        }

        [HarmonyPatch(typeof(Character), "GetHoverText")]
        private static class Character_GetHoverText_Patch
        {
            private static void Postfix(Character __instance, ref string __result)
            {
                if (GatorForm.AnyInside && GatorForm.Concealed(__instance))
                    __result = "";
            }
        }

        [HarmonyPatch(typeof(BaseAI), "CanSeeTarget", new[] { typeof(Transform), typeof(Vector3), typeof(float), typeof(float), typeof(bool), typeof(bool), typeof(Character) })]
        private static class BaseAI_CanSeeTarget_Patch
        {
            // AI sight, and hearing below, fail for a target that GatorForm reports as submerged;
            // AnyUnder short-circuits the check when no form is under water.
            private static void Postfix(Character target, ref bool __result)
            {
                if (__result && GatorForm.AnyUnder && GatorForm.Submerged(target))
                    __result = false;
            }
        }

        [HarmonyPatch(typeof(BaseAI), "CanHearTarget", new[] { typeof(Transform), typeof(float), typeof(Character) })]
        private static class BaseAI_CanHearTarget_Patch
        {
            private static void Postfix(Character target, ref bool __result)
            {
                if (__result && GatorForm.AnyUnder && GatorForm.Submerged(target))
                    __result = false;
            }
        }

        [HarmonyPatch(typeof(AbilityNeck), "Stop")]
        private static class AbilityNeck_Stop_Patch
        {
            private static bool Prefix(AbilityNeck __instance)
            {
                // A Stop that does not come from ability input, or with no inhabited or orphaned
                // neck, runs as normal; a Stop from input is refused with a message.
                if (!fromInput || !KeepsNeck(__instance))
                    return true;
                __instance.Owner.Message(MessageHud.MessageType.TopLeft, Loc.T("lad_gator_no_recall"));
                return false;
            }
        }

        [HarmonyPatch(typeof(AbilityNeck), "CanExecute")]
        private static class AbilityNeck_CanExecute_Patch
        {
            private static void Postfix(AbilityNeck __instance, bool showMessage, ref bool __result)
            {
                // Summoning is refused while a neck is kept; the message appears only when the
                // caller asked for one.
                if (__result && KeepsNeck(__instance))
                {
                    __result = false;
                    if (showMessage)
                        __instance.Owner.Message(MessageHud.MessageType.TopLeft, Loc.T("lad_gator_no_summon"));
                }
            }
        }

        [HarmonyPatch(typeof(AbilityNeck), "DestroyNecks")]
        private static class AbilityNeck_DestroyNecks_Patch
        {
            private static void Prefix(AbilityNeck __instance)
            {
                // Inhabited necks leave the list before the original runs and are parked in
                // Orphans, so the destroy pass skips them.
                __instance.NeckCharacters.RemoveAll(neck =>
                {
                    if (!IsInhabited(neck))
                        return false;
                    Orphans.Add(neck);
                    return true;
                });
            }
        }

        public static bool IsNeck(Character character)
        {
            // A neck is any non-player whose AI is a WorkerAI or whose object name begins with the
            // friendly-neck prefix.
            return character != null && !(character is Player) &&
                (character.GetBaseAI() is WorkerAI || character.name.StartsWith("Neck_Friendly"));
        }

        public static bool IsInhabited(Character character)
        {
            // False for a null character, a missing or invalid ZNetView, or a ZDO without the
            // flag.
            ZNetView view = character != null ? character.GetComponent<ZNetView>() : null;
            return view != null && view.IsValid() && view.GetZDO().GetBool(Key, false);
        }

        private static bool KeepsNeck(AbilityNeck ability)
        {
            // Dead or destroyed orphans are pruned first, so they stop holding the neck once they
            // are gone.
            Orphans.RemoveWhere(c => c == null || c.IsDead());
            return Orphans.Count > 0 || ability.NeckCharacters.Exists(IsInhabited);
        }

        private static void StartRest(Player player)
        {
            // Stores the end time instead of a countdown so RestLeft can subtract the current
            // network time.
            player.m_customData[RestKey] = (ZNet.instance.GetTimeSeconds() + RestTime).ToString(CultureInfo.InvariantCulture);
            player.Message(MessageHud.MessageType.TopLeft, Loc.T("lad_gator_rest"));
        }

        public static float RestShown(Player player)
        {
            // Reads the stored value at most once a second; calls in between return the cached
            // number.
            if (Time.time >= nextRestRead)
            {
                nextRestRead = Time.time + 1f;
                restShown = (float)RestLeft(player);
            }
            return restShown;
        }

        public static double RestLeft(Player player)
        {
            string stored;
            double until;
            // Yields 0 with no player, no entry or an unparsable value, and a negative number once
            // the rest is over; a stored 1300 at time 1000 gives 300.
            return player != null && player.m_customData.TryGetValue(RestKey, out stored) &&
                   double.TryParse(stored, NumberStyles.Float, CultureInfo.InvariantCulture, out until)
                       ? until - ZNet.instance.GetTimeSeconds() : 0;
        }

        public static void Begin(Player player, Character host, long owner)
        {
            // Active is set first, so ability input and the guardian power are blocked for the
            // rest of the session.
            Active = true;
            formerOwner = owner;
            victim = null;
            // Adds a form if the Awake postfix gave none, as on a headless server or for a host
            // that does not count as a neck.
            if (GatorForm.Of(host) == null)
                host.gameObject.AddComponent<GatorForm>();
            pendingBite = pendingGrab = 0;
            // Every saved value is read before any override below, so End can restore the
            // creature's own stats.
            savedMaxHealth = host.GetMaxHealth();
            savedSpeed = host.m_speed;
            savedRun = host.m_runSpeed;
            savedWalk = host.m_walkSpeed;
            savedSwim = host.m_swimSpeed;
            savedSwimAcceleration = host.m_swimAcceleration;
            savedTurn = host.m_turnSpeed;
            savedRunTurn = host.m_runTurnSpeed;
            savedSwimTurn = host.m_swimTurnSpeed;
            savedSwimDepth = host.m_swimDepth;
            diveUntil = 0;
            host.m_speed = host.m_walkSpeed = WalkSpeed;
            host.m_runSpeed = RunSpeed;
            host.m_swimSpeed = SwimSpeed;
            host.m_swimAcceleration = SwimAcceleration;
            host.m_turnSpeed = host.m_runTurnSpeed = host.m_swimTurnSpeed = TurnSpeed;
            // Health grows with the demigod level: a base of 500 and 50 per level gives 650 at
            // level 3; both health and maximum are set so the form starts full.
            formHealth = Plugin.GatorHealth.Value + Plugin.GatorHealthPerLevel.Value * Plugin.DemigodLevel(player);
            host.SetMaxHealth(formHealth);
            host.SetHealth(formHealth);
            nextDataCheck = Time.time + 0.5f;
            // The host is interpolated while the player's own body stops interpolating; End
            // restores both.
            Rigidbody hostMotion = body(host), ownMotion = body(player);
            if (hostMotion != null)
            {
                savedHostMotion = hostMotion.interpolation;
                hostMotion.interpolation = RigidbodyInterpolation.Interpolate;
            }
            if (ownMotion != null)
            {
                savedOwnMotion = ownMotion.interpolation;
                ownMotion.interpolation = RigidbodyInterpolation.None;
            }
            // DriverKey is written before Key, so a reader that sees the flag also finds the
            // driver.
            ZDO zdo = host.GetComponent<ZNetView>().GetZDO();
            zdo.Set(DriverKey, player.GetPlayerID());
            zdo.Set(Key, true);
        }

        public static void End(Player player, Character host)
        {
            // A held enemy is released before anything else, while the host is still intact.
            if (victim != null)
                LetGo(player, host);
            Active = false;
            pendingBite = pendingGrab = 0;
            StartRest(player);

            // The player's interpolation is restored even when the host is dead or gone, after
            // which the method returns.
            Rigidbody ownMotion = body(player);
            if (ownMotion != null) ownMotion.interpolation = savedOwnMotion;

            if (host == null || host.IsDead()) return;
            Rigidbody hostMotion = body(host);
            if (hostMotion != null) hostMotion.interpolation = savedHostMotion;
            ZNetView view = host.GetComponent<ZNetView>();
            // The health share is read before the maximum is restored, so half of a 650 form
            // becomes half of a saved 200, which is 100.
            float health = host.GetHealthPercentage();
            host.m_speed = savedSpeed;
            host.m_runSpeed = savedRun;
            host.m_walkSpeed = savedWalk;
            host.m_swimSpeed = savedSwim;
            host.m_swimAcceleration = savedSwimAcceleration;
            host.m_turnSpeed = savedTurn;
            host.m_runTurnSpeed = savedRunTurn;
            host.m_swimTurnSpeed = savedSwimTurn;
            host.m_swimDepth = savedSwimDepth;
            host.SetMaxHealth(savedMaxHealth);
            host.SetHealth(savedMaxHealth * health);
            if (view == null || !view.IsValid()) return;
            view.GetZDO().Set(Key, false);
            // Matches every known player's owner id against the saved owner; if none matches the
            // creature is destroyed instead of handed back.
            bool ownerOnline = false;
            foreach (Player online in Player.GetAllPlayers())
                ownerOnline |= online.GetOwner() == formerOwner;
            if (!ownerOnline)
            {
                SE_Minion.DestroyCreature(host, false, false);
                return;
            }
            view.GetZDO().SetOwner(formerOwner);
        }

        /// <summary>
        /// Clears the flags and hold without touching any host, unlike End.
        /// </summary>
        public static void Reset()
        {
            Active = false;
            victim = null;
            Orphans.Clear();
        }

        public static void Controls(Player player, Character host, Vector3 movedir,
            bool attack, bool block, bool run, bool crouch)
        {
            GatorForm form = GatorForm.Of(host);
            // Until the form is ready the host is held still and input is ignored.
            if (form == null || !form.Ready)
            {
                host.SetMoveDir(Vector3.zero);
                return;
            }
            bool dive = crouch && !crouchHeld;
            crouchHeld = crouch;
            if (dive)
                Dive(player, host);

            if (victim != null)
            {
                // While holding, the body backs away from the direction it faced at the catch,
                // keeps facing it and does not run.
                host.SetMoveDir(-dragForward);
                host.SetRun(false);
                host.SetLookDir(dragForward, 0);
                return;
            }
            // During a lunge the body moves on its own along it; input steers nothing until it lands.
            if (pendingGrab > 0)
            {
                host.SetMoveDir(lungeWay);
                host.SetRun(true);
                host.SetLookDir(lungeWay, 0);
                return;
            }
            // The look direction is flattened; if it points almost straight up or down, the host's
            // own facing is used.
            Vector3 aim = player.GetLookDir();
            aim.y = 0;
            aim = aim.sqrMagnitude > 0.001f ? aim.normalized : host.transform.forward;
            // Forward input follows the aim and sideways input its right side; an aim of (0,0,1)
            // makes Cross(up, aim) equal (1,0,0).
            Vector3 move = movedir.z * aim + movedir.x * Vector3.Cross(Vector3.up, aim);
            host.SetMoveDir(move);
            host.SetRun(run);
            // While a bite is pending the body faces the aim instead of its movement and no new
            // action starts.
            bool busy = pendingBite > 0 || pendingGrab > 0;
            host.SetLookDir(move.sqrMagnitude > 0.01f && !busy ? move : aim, 0);
            if (busy)
                return;
            // A bite takes priority when attack and block are pressed together.
            if (attack && Time.time >= biteReady)
            {
                biteReady = Time.time + BiteCooldown;
                pendingBite = Time.time + SnapTime;
                Snap(player, host, aim, FxBite);
            }
            else if (block)
            {
                if (Time.time < grabReady)
                {
                    // The seconds left are rounded up, so 2.3 s shows as 3.
                    KvasirAbilities.Message(player, Loc.T("lad_cd_lunge", Mathf.CeilToInt(grabReady - Time.time)));
                    return;
                }
                // The miss cooldown is set now; a catch in Seize replaces it with the longer
                // configured value.
                grabReady = Time.time + GrabMissCooldown;
                pendingGrab = Time.time + LungeTime;
                lungeWay = aim;
                // Lunge speed lasts until Update restores the run and swim speeds just before
                // Seize.
                host.m_runSpeed = host.m_swimSpeed = LungeSpeed;
                // A lunge cancels a running dive, returns the swim depth at once and starts the
                // dive cooldown.
                if (Time.time < diveUntil)
                {
                    diveUntil = 0;
                    diveReady = Time.time + DiveCooldown;
                    host.m_swimDepth = savedSwimDepth;
                }
                Snap(player, host, aim, FxLunge);
            }
        }

        /// <summary>A second press during a dive ends it early; every exit keeps the shared cooldown.</summary>
        private static void Dive(Player player, Character host)
        {
            // Ending a dive early does not depend on swimming, but starting one does.
            if (Time.time < diveUntil)
            {
                diveUntil = 0;
                diveReady = Time.time + DiveCooldown;
                return;
            }
            if (!host.IsSwimming()) return;
            if (Time.time < diveReady)
            {
                KvasirAbilities.Message(player, Loc.T("lad_cd_dive", Mathf.CeilToInt(diveReady - Time.time)));
                return;
            }
            // The cooldown counts from the dive's end: a dive at 100 s runs to 114 s and the next
            // may start at 120 s.
            diveUntil = Time.time + DiveTime;
            diveReady = diveUntil + DiveCooldown;
        }

        private static void Snap(Player player, Character host, Vector3 flat, int kind)
        {
            // The rigidbody and transform are both turned at once, so the snap shows without
            // waiting for the turn rate.
            Quaternion face = Quaternion.LookRotation(flat);
            Rigidbody motion = body(host);
            if (motion != null) motion.rotation = face;
            host.transform.rotation = face;
            KvasirAbilities.Broadcast(player, kind, KvasirAbilities.IdOf(host));
        }

        private static float Damage(Player player, float amount, float perLevel)
        {
            // (amount + perLevel × level) × modifier: 40 base, 5 per level, level 2 and a modifier
            // of 1.5 give 75.
            return (amount + perLevel * Plugin.DemigodLevel(player)) * Helper.GetDamageModifier(player);
        }

        private static void Wound(Player player, Character enemy, float amount, float push)
        {
            // Damage is split 60% pierce and 40% slash, so 75 becomes 45 and 30.
            HitData.DamageTypes types = default;
            types.m_pierce = amount * 0.6f;
            types.m_slash = amount * 0.4f;
            Combat.Hit(player, enemy, types, push, 0);
        }

        /// <summary>Timed steps of the form: the bite and the grab land a short while after their
        /// input, and the inhabited flag is written again if it was cleared.</summary>
        public static void Update(Player player, Character host)
        {
            float now = Time.time;
            GatorForm form = GatorForm.Of(host);
            if (form == null)
                return;
            // Every half second, and only on the ZDO's owner, a cleared flag is written again and
            // the form's health is restored to full.
            if (now >= nextDataCheck && host.IsOwner())
            {
                nextDataCheck = now + 0.5f;
                ZDO zdo = host.GetComponent<ZNetView>().GetZDO();
                if (!zdo.GetBool(Key, false))
                {
                    zdo.Set(DriverKey, player.GetPlayerID());
                    zdo.Set(Key, true);
                    host.SetMaxHealth(formHealth);
                    host.SetHealth(formHealth);
                }
            }
            if (pendingBite > 0 && now >= pendingBite)
            {
                pendingBite = 0;
                float amount = Damage(player, Plugin.GatorBiteDamage.Value, Plugin.GatorBiteDamagePerLevel.Value);
                bool hit = false;
                // The bite strikes every enemy within BiteRadius of the jaws with a push of 35,
                // and one sound plays if any was hit.
                foreach (Character enemy in Combat.FindEnemies(player, form.JawPoint, BiteRadius))
                {
                    Wound(player, enemy, amount, 35);
                    hit = true;
                }
                if (hit)
                    Helper.PlaySoundEffect(NorseDemigods.Resources.SfxHeavyImpact, form.JawPoint);
            }
            if (pendingGrab > 0 && now >= pendingGrab)
            {
                pendingGrab = 0;
                // Lunge speeds are restored before the grab is tried, whether or not it catches.
                host.m_runSpeed = RunSpeed;
                host.m_swimSpeed = SwimSpeed;
                Seize(player, host, form);
            }
            // The swim depth eases toward the dive depth or back to the saved depth by at most
            // DiveRate × frame time per frame.
            host.m_swimDepth = Mathf.MoveTowards(host.m_swimDepth,
                now < diveUntil ? savedSwimDepth + DiveDepth : savedSwimDepth,
                DiveRate * Time.deltaTime);
            // The hold lasts while the drag does; an enemy that dies or outlives the timer is let go.
            if ((victim != null || dragUntil > 0) && (victim == null || victim.IsDead() || now >= dragUntil))
                LetGo(player, host);
        }

        /// <summary>An underwater grab measures from the jaws up to the water's surface.</summary>
        private static void Seize(Player player, Character host, GatorForm form)
        {
            // The catch radius grows by 0.9 m in water and 0.4 m on land, giving 2.7 m and 2.2 m,
            // and the enemy closest to the grip point is chosen.
            Vector3 grip = form.JawPoint;
            bool inWater = host.IsSwimming();
            if (inWater)
                grip.y = Mathf.Max(grip.y, Floating.GetLiquidLevel(grip, 1, LiquidType.Water));
            Character caught = null;
            float nearest = float.MaxValue;
            foreach (Character enemy in Combat.FindEnemies(player, grip, BiteRadius + (inWater ? 0.9f : 0.4f)))
            {
                float d = (enemy.transform.position - grip).sqrMagnitude;
                if (d < nearest) { nearest = d; caught = enemy; }
            }
            // A miss keeps the short cooldown set when the lunge began.
            if (caught == null)
                return;
            // The grab wounds without any push and sets the configured cooldown even if the enemy
            // cannot be held.
            grabReady = Time.time + Plugin.GatorGrabCooldown.Value;
            Wound(player, caught, Damage(player, Plugin.GatorGrabDamage.Value, Plugin.GatorGrabDamagePerLevel.Value), 0);
            Helper.PlaySoundEffect(NorseDemigods.Resources.SfxHeavyImpact, grip);
            // Bosses stay free.
            if (caught.IsBoss() || caught.IsDead()) return;
            victim = caught;
            dragUntil = Time.time + DragTime;
            dragForward = host.transform.forward;
            // An underwater catch keeps the body diving for the whole hold, and the dive cooldown
            // starts when the hold ends.
            if (inWater)
            {
                diveUntil = dragUntil;
                diveReady = dragUntil + DiveCooldown;
            }
            // The enemy's AI is held; player victims go through PvpHold while other victims are
            // moved by this client.
            AIHold.Acquire(victim);
            var foe = victim as Player;
            if (foe != null)
                PvpHold.Take(player, foe);
            else
            {
                ZNetView view = victim.GetComponent<ZNetView>();
                // Physics only run on the owner, so the pull needs ownership of the quarry.
                if (view != null && view.IsValid() && !view.IsOwner())
                    view.ClaimOwnership();
            }
            // One effect plays on the host and one on the victim.
            KvasirAbilities.Broadcast(player, FxHold, KvasirAbilities.IdOf(host));
            KvasirAbilities.Broadcast(player, FxDrag, KvasirAbilities.IdOf(victim));
        }

        /// <summary>Letting go throws the quarry forward and up along the drag and stuns it briefly.</summary>
        private static void LetGo(Player player, Character host)
        {
            // State is cleared before any effect, so a second call finds no victim; the let-go
            // effect plays even when nothing was held.
            Character quarry = victim;
            victim = null;
            dragUntil = 0;
            KvasirAbilities.Broadcast(player, FxLetGo, KvasirAbilities.IdOf(host));
            if (quarry == null) return;
            KvasirAbilities.Broadcast(player, FxDragOff, KvasirAbilities.IdOf(quarry));
            AIHold.Release(quarry);
            if (quarry.IsDead()) return;
            // Throw velocity is twice the stored facing plus 2 upward: a facing of (1,0,0) gives
            // (2,2,0).
            Vector3 carry = dragForward * 2 + Vector3.up * 2;
            var foe = quarry as Player;
            if (foe != null)
                PvpHold.Drop(player, foe, carry, DragStun);
            else
            {
                Rigidbody motion = body(quarry);
                if (motion != null) motion.linearVelocity = carry;
                AIHold.AcquireFor(quarry, DragStun);
            }
        }

        /// <summary>Every physics frame of the hold puts the quarry back at the jaws, moving with the body.</summary>
        private static void Drag(Player player, Character host)
        {
            // Victims that are not players are moved by their rigidbody; player victims are passed
            // to PvpHold instead.
            GatorForm form = GatorForm.Of(host);
            if (form == null || victim == null)
                return;
            Vector3 at = form.JawPoint;
            // The jaws fix the horizontal spot while the host's own height is used, and the victim
            // faces back toward the host.
            at.y = host.transform.position.y;
            Quaternion facing = Quaternion.LookRotation(-dragForward);
            var foe = victim as Player;
            if (foe != null)
            {
                PvpHold.Move(player, foe, at, facing);
                return;
            }
            Rigidbody prey = body(victim), motion = body(host);
            if (prey != null)
            {
                prey.position = at;
                prey.rotation = facing;
                // Copying the host's velocity makes the victim move with it between placements.
                prey.linearVelocity = motion != null ? motion.linearVelocity : Vector3.zero;
            }
        }
    }
}
