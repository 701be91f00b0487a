/*
 * Runs the local player's Kvasir abilities while a bow is held: an arrow volley fired from the air
 * right after a double jump, and a ghost phase started with middle mouse. Harmony patches on
 * Player, Humanoid and Character feed input and frame updates into static state. That static state
 * therefore describes only the local player and is cleared when that player is destroyed. The
 * SetControls prefix decides each frame which running ability gets the input and zeroes what
 * vanilla would otherwise act on. Visual effects go out as an integer kind over a routed RPC, and
 * each client plays them through KvasirFx. ArrowGlow gives a projectile a pulsing light and a
 * fading trail.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Jotunn.Managers;
using HarmonyLib;
using NorseDemigods;

namespace LoreAccurateDemigods
{
    /// <summary>
    /// Every field is static, so the class tracks one player at a time; the patches check
    /// Player.m_localPlayer before touching it.
    /// </summary>
    internal static class KvasirAbilities
    {
        /// <summary>
        /// Reads and writes Character's private rigidbody, so the volley can set the player's
        /// velocity directly.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Rigidbody> body =
            AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
        /// <summary>
        /// Private peak-altitude field of Character; Volley keeps writing the current height into
        /// it while airborne.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, float> maxAirAltitude =
            AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
        /// <summary>
        /// TakeInput is private. It keeps middle mouse from counting while the game is not taking
        /// player input.
        /// </summary>
        private static readonly Func<Player, bool> takeInput =
            AccessTools.MethodDelegate<Func<Player, bool>>(AccessTools.Method(typeof(Player), "TakeInput"));

        /// <summary>
        /// The same name must be used when registering and when invoking, or peers never receive
        /// the effect.
        /// </summary>
        private const string FxRpc = "LAD_KvasirFx";
        /// <summary>
        /// Effect kinds travel as plain ints; these values must match what KvasirFx.Play expects on
        /// every client.
        /// </summary>
        public const int FxFlip = 1;
        public const int FxPhase = 2;
        public const int FxPhaseOff = 3;
        public const int FxPossess = 4;
        public const int FxPossessOff = 5;
        public const int FxGlowArrow = 6;
        public const int FxSphere = 7;
        public const int FxReadOn = 14;
        public const int FxReadOff = 15;
        public const int FxRune = 16;
        /// <summary>
        /// Only used to delay the first volley arrow: 0.75 × 0.16 = 0.12 s after the spring.
        /// </summary>
        private const float FlipTime = 0.75f;

        /// <summary>
        /// True from the start of a volley until the player lands or 4 s pass; it blocks a new
        /// volley and keeps suppressAttack from clearing.
        /// </summary>
        private static bool busy;
        /// <summary>
        /// Set when a volley or grab takes the attack press, so holding the button does not turn
        /// into a normal bow shot on later frames.
        /// </summary>
        private static bool suppressAttack;
        /// <summary>
        /// This and the other timers are absolute Time.time values in seconds, not remaining
        /// durations.
        /// </summary>
        private static float volleyReadyAt;
        private static float phaseReadyAt;
        private static float phaseUntil;
        private static float nextMessage;
        /// <summary>
        /// Differs from Phased: ghost stays true after the phase time runs out for as long as a
        /// possession is still active.
        /// </summary>
        private static bool ghost;
        /// <summary>
        /// Length of the most recent phase cooldown, for the total shown beside the remaining time;
        /// it stays 0 until the first phase ends.
        /// </summary>
        private static float phaseTotal;
        /// <summary>
        /// One-shot minimum for the next phase cooldown; UpdateGhost clears it once the cooldown
        /// begins.
        /// </summary>
        private static float phaseLonger;

        private static bool Phased => Time.time < phaseUntil;

        public static float VolleyCooldownLeft => Mathf.Max(0f, volleyReadyAt - Time.time);
        public static float PhaseCooldownLeft => Mathf.Max(0f, phaseReadyAt - Time.time);
        /// <summary>
        /// Falls back to the configured value before any phase has ended; e.g. config 30 and
        /// LengthenPhaseCooldown(45) give 45 after the next phase.
        /// </summary>
        public static float PhaseCooldownTotal => phaseTotal > 0f ? phaseTotal : Plugin.PhaseCooldown.Value;

        // the next phase cooldown runs at least this long, never shorter than the configured one
        internal static void LengthenPhaseCooldown(float seconds)
        {
            // Overwrites rather than adds, so only the last call before the phase ends counts.
            phaseLonger = seconds;
        }
        public static bool GhostActive => ghost;

        public static void RegisterRpc()
        {
            // Does nothing if the routed RPC system does not exist yet, so it has to be called
            // once that system is up.
            ZRoutedRpc.instance?.Register<ZDOID, int, ZDOID>(FxRpc, RPC_Fx);
        }

        internal static void Broadcast(Player player, int kind, ZDOID other)
        {
            // 0L addresses every peer; without a routed RPC instance the effect is played only on
            // this client.
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, FxRpc, player.GetZDOID(), kind, other);
            else
                KvasirFx.Get(player).Play(kind, other);
        }

        private static void RPC_Fx(long sender, ZDOID playerId, int kind, ZDOID other)
        {
            // Headless instances skip all visuals.
            if (Plugin.Headless) return;
            // If the caster's object is not loaded on this client, the lookup fails and the effect
            // is skipped without error.
            GameObject go = ZNetScene.instance?.FindInstance(playerId);
            if (go != null && go.TryGetComponent(out Player player))
                KvasirFx.Get(player).Play(kind, other);
        }

        /// <summary>
        /// A weapon counts as a bow only if its attack has a bow draw and it trains the Bows skill;
        /// a null item gives false.
        /// </summary>
        internal static bool IsBow(ItemDrop.ItemData item) =>
            item?.m_shared?.m_attack != null &&
            item.m_shared.m_attack.m_bowDraw &&
            item.m_shared.m_skillType == Skills.SkillType.Bows;

        /// <summary>
        /// One shared throttle for all messages: at most one per second, and any extra message in
        /// that second is dropped, not queued.
        /// </summary>
        internal static void Message(Player player, string text)
        {
            if (Time.time >= nextMessage)
            {
                nextMessage = Time.time + 1f;
                player.Message(MessageHud.MessageType.TopLeft, text);
            }
        }

        /// <summary>
        /// Prefers the equipped ammo if it is still in the inventory and has the bow's ammo type,
        /// otherwise any matching stack; null if the bow names no ammo type or none is carried.
        /// </summary>
        private static ItemDrop.ItemData FindAmmo(Player player, ItemDrop.ItemData weapon)
        {
            string ammoType = weapon.m_shared.m_ammoType;
            if (string.IsNullOrEmpty(ammoType)) return null;
            ItemDrop.ItemData ammo = player.GetAmmoItem();
            if (ammo == null || !player.GetInventory().ContainsItem(ammo) || ammo.m_shared.m_ammoType != ammoType)
                ammo = player.GetInventory().GetAmmoItem(ammoType);
            return ammo;
        }

        /// <summary>
        /// Consumable-type ammo goes through ConsumeItem, whose false result ends the volley; other
        /// ammo loses one unit and always counts as consumed.
        /// </summary>
        private static bool ConsumeAmmo(Player player, ItemDrop.ItemData ammo)
        {
            if (ammo.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
                return player.ConsumeItem(player.GetInventory(), ammo);
            player.GetInventory().RemoveItem(ammo, 1);
            return true;
        }

        /// <summary>
        /// Copies the bow's normal hit stats (tier, push, stagger, skill and so on), then replaces
        /// pierce damage with the configured volley value before status effects modify the hit.
        /// </summary>
        private static HitData BowHit(Player player, ItemDrop.ItemData weapon, ItemDrop.ItemData ammo)
        {
            Attack attack = weapon.m_shared.m_attack;
            HitData hit = new HitData();
            hit.m_toolTier = (short)weapon.m_shared.m_toolTier;
            hit.m_pushForce = weapon.m_shared.m_attackForce * attack.m_forceMultiplier;
            hit.m_backstabBonus = weapon.m_shared.m_backstabBonus;
            hit.m_staggerMultiplier = attack.m_staggerMultiplier;
            hit.m_skillLevel = player.GetSkillLevel(weapon.m_shared.m_skillType);
            hit.m_itemLevel = (short)weapon.m_quality;
            hit.m_itemWorldLevel = (byte)weapon.m_worldLevel;
            hit.m_blockable = weapon.m_shared.m_blockable;
            hit.m_dodgeable = weapon.m_shared.m_dodgeable;
            hit.m_skill = weapon.m_shared.m_skillType;
            hit.m_skillRaiseAmount = attack.m_raiseSkillAmount;
            hit.SetAttacker(player);
            hit.m_hitType = HitData.HitType.PlayerHit;
            if (ammo != null)
            {
                hit.m_pushForce += ammo.m_shared.m_attackForce;
                if (ammo.m_shared.m_attackStatusEffect != null)
                    hit.m_statusEffectHash = ammo.m_shared.m_attackStatusEffect.NameHash();
            }
            // Overwrites rather than adds, so bow and arrow damage do not count; e.g. base 20, 5
            // per level, level 3, balance 1 gives (20 + 15) × 1 = 35 pierce.
            hit.m_damage.m_pierce = (Plugin.VolleyArrowDamage.Value + Plugin.VolleyArrowDamagePerLevel.Value * Plugin.DemigodLevel(player)) * Plugin.Balance;
            player.GetSEMan().ModifyAttack(weapon.m_shared.m_skillType, ref hit);
            return hit;
        }

        /// <summary>
        /// Takes the ammo's projectile prefab if it has one, otherwise the bow's; returns null when
        /// neither exists.
        /// </summary>
        private static Projectile Fire(Player player, ItemDrop.ItemData weapon, ItemDrop.ItemData ammo, Vector3 dir, HitData hit)
        {
            GameObject prefab = ammo != null && ammo.m_shared.m_attack.m_attackProjectile != null
                ? ammo.m_shared.m_attack.m_attackProjectile
                : weapon.m_shared.m_attack.m_attackProjectile;
            if (prefab == null) return null;
            // Speed is the bow's velocity plus the ammo's, or the bow's alone without ammo.
            float speed = weapon.m_shared.m_attack.m_projectileVel + (ammo?.m_shared.m_attack.m_projectileVel ?? 0f);
            // Spawns 0.3 m above the center point and 0.7 m along the shot direction.
            Vector3 position = player.GetCenterPoint() + Vector3.up * 0.3f + dir * 0.7f;
            GameObject go = UnityEngine.Object.Instantiate(prefab, position, Quaternion.LookRotation(dir));
            Projectile projectile = go.GetComponent<Projectile>();
            // If the prefab has no Projectile, the object stays in the world but null is returned,
            // so no glow is broadcast for it.
            projectile?.Setup(player, dir * speed, weapon.m_shared.m_attack.m_attackHitNoise, hit, weapon, ammo);
            return projectile;
        }

        /// <summary>
        /// Network id sent with effects; ZDOID.None when the component is null or has no synced
        /// object.
        /// </summary>
        internal static ZDOID IdOf(Component component)
        {
            ZNetView z = component != null ? component.GetComponent<ZNetView>() : null;
            return z != null && z.GetZDO() != null ? z.GetZDO().m_uid : ZDOID.None;
        }

        /// <summary>Springs back up and looses arrows down from the air right after a double
        /// jump. False while busy, on cooldown or without ammo.</summary>
        private static bool TryStartVolley(Player player)
        {
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            // The volley only exists in the air, with a bow, while no attack or earlier volley is
            // running.
            if (busy || !IsBow(weapon) || player.IsOnGround() || player.InAttack()) return false;
            // Requires the HareLegs attribute to report a double jump that has just happened, so a
            // plain jump or fall does not trigger it.
            if (!Plugin.IsGod(player, "Kvasir") || !Helper.TryGetDemigodAttribute<NorseDemigods.Attributes.AttributeHareLegs>(player, out var hare) || !hare.HasJustDoubleJumped) return false;
            if (Time.time < volleyReadyAt)
            {
                // Remaining time is rounded up, so 2.1 s left shows as 3.
                Message(player, Loc.T("lad_cd_volley", Mathf.CeilToInt(volleyReadyAt - Time.time)));
                return false;
            }
            if (FindAmmo(player, weapon) == null)
            {
                Message(player, "$msg_outof " + weapon.m_shared.m_ammoType);
                return false;
            }
            // Cooldown starts at launch, however many arrows the volley later fires.
            volleyReadyAt = Time.time + Plugin.VolleyCooldown.Value;
            Plugin.Instance.StartCoroutine(Volley(player, weapon));
            return true;
        }

        private static IEnumerator Volley(Player player, ItemDrop.ItemData weapon)
        {
            // Set inside the coroutine; TryStartVolley has already returned true, and the
            // SetControls prefix sets suppressAttack on the same frame.
            busy = true;

            // spring backwards and upwards
            Rigidbody rb = body(player);
            if (rb != null)
            {
                Vector3 v = rb.linearVelocity;
                // Keeps 60% of horizontal speed and replaces vertical speed with 6 upward.
                rb.linearVelocity = new Vector3(v.x * 0.6f, 6f, v.z * 0.6f);
            }
            Broadcast(player, FxFlip, ZDOID.None);

            // nearest first
            List<Character> targets = Combat.FindEnemies(player, player.transform.position + Vector3.down * 3f, 15f)
                .OrderBy(c => Vector3.Distance(c.transform.position, player.transform.position))
                .ToList();

            // At least one arrow even if the config is 0 or negative; the arrows are spread over
            // 0.55 s, e.g. 5 arrows fire 0.11 s apart.
            int shots = Mathf.Max(1, Plugin.VolleyArrows.Value);
            WaitForSeconds interval = new WaitForSeconds(0.55f / shots);
            yield return new WaitForSeconds(FlipTime * 0.16f);

            // Stops early if the player is destroyed or dies between shots.
            for (int i = 0; i < shots && player != null && !player.IsDead(); i++)
            {
                ItemDrop.ItemData ammo = FindAmmo(player, weapon);
                // Ammo is taken before firing; the volley ends on no ammo, a swapped weapon or a
                // failed consume.
                if (ammo == null || player.GetCurrentWeapon() != weapon || !ConsumeAmmo(player, ammo)) break;

                // at a target while one is in range, otherwise down at the ground ahead
                Vector3 dir;
                // Targets are cycled in round-robin order, e.g. 2 targets and 5 arrows go A, B, A,
                // B, A; a destroyed target compares as null and falls back to the ground shot.
                Character target = targets.Count > 0 ? targets[i % targets.Count] : null;
                if (target != null)
                {
                    dir = (target.GetCenterPoint() - player.GetCenterPoint()).normalized;
                }
                else
                {
                    Vector3 flatLook = player.GetLookDir();
                    flatLook.y = 0f;
                    // Down 0.85 plus forward 0.5 aims roughly 60° below the horizon in the look
                    // direction.
                    dir = (Vector3.down * 0.85f + flatLook.normalized * 0.5f).normalized;
                }
                // Adds up to ±3° of random pitch and yaw to each arrow.
                dir = Quaternion.Euler(UnityEngine.Random.Range(-3f, 3f), UnityEngine.Random.Range(-3f, 3f), 0f) * dir;

                Projectile shot = Fire(player, weapon, ammo, dir, BowHit(player, weapon, ammo));
                if (shot != null) Broadcast(player, FxGlowArrow, IdOf(shot));

                yield return interval;
            }

            // no fall damage from the drop: the recorded height follows the player until landing
            float timeout = Time.time + 4f;
            // The 4 s timeout ends the loop even if the player never lands.
            while (player != null && !player.IsDead() && !player.IsOnGround() && Time.time < timeout)
            {
                maxAirAltitude(player) = player.transform.position.y;
                yield return null;
            }
            // Written once more on the landing frame, so the peak altitude equals the landing
            // height.
            if (player != null) maxAirAltitude(player) = player.transform.position.y;
            // Cleared only after landing or timeout, so an attack held since the launch stays
            // suppressed until then.
            busy = false;
        }

        /// <summary>Starts the ghost phase.</summary>
        private static void TryStartPhase(Player player)
        {
            // No phase while already a ghost, during the sky arrow or climb, without a bow, or for
            // another god.
            if (ghost || KvasirSkyArrow.Active || KvasirClimb.Active || !IsBow(player.GetCurrentWeapon()) || !Plugin.IsGod(player, "Kvasir")) return;
            if (Time.time < phaseReadyAt)
            {
                Message(player, Loc.T("lad_cd_ghost", Mathf.CeilToInt(phaseReadyAt - Time.time)));
                return;
            }
            ghost = true;
            // Only the phase end is set here; the cooldown starts in UpdateGhost once the phase is
            // over.
            phaseUntil = Time.time + Plugin.PhaseDuration.Value;
            Helper.PlaySoundEffect(NorseDemigods.Resources.SfxWoosh5, player.transform);
            Broadcast(player, FxPhase, ZDOID.None);
        }

        /// <summary>Ends the phase early; the cooldown follows as usual.</summary>
        internal static void ConsumePhase()
        {
            // Makes Phased false at once; UpdateGhost then ends the ghost and starts the cooldown,
            // unless a possession is still active.
            phaseUntil = 0f;
        }

        /// <summary>
        /// Runs every frame from the Update postfix; e.g. config 30 and no lengthening gives a
        /// cooldown of 30 s starting the frame the ghost ends.
        /// </summary>
        private static void UpdateGhost(Player player)
        {
            if (ghost && !Phased && !KvasirPossession.Active)
            {
                ghost = false;
                phaseTotal = Mathf.Max(Plugin.PhaseCooldown.Value, phaseLonger);
                phaseLonger = 0f;
                phaseReadyAt = Time.time + phaseTotal;
                Broadcast(player, FxPhaseOff, ZDOID.None);
            }
        }

        /// <summary>Routes the local player's input to whichever ability is running.</summary>
        [HarmonyPatch(typeof(Player), "SetControls")]
        private static class Player_SetControls_Patch
        {
            /// <summary>
            /// Branches are checked in priority order: fallen climb, sky arrow, climb, ghost, grab,
            /// grab start, disguise, suppression and volley. Each one returns, so later abilities
            /// never see that frame's input, and zeroed ref parameters reach vanilla as no input.
            /// </summary>
            private static void Prefix(Player __instance,
                ref Vector3 movedir,
                ref bool attack, ref bool attackHold,
                ref bool secondaryAttack, ref bool secondaryAttackHold,
                ref bool block, ref bool blockHold,
                ref bool jump, ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge)
            {
                if (__instance != Player.m_localPlayer) return;
                // Recorded before any branch, so it stays current even while fallen.
                KvasirSkyArrow.BlockHeld = block || blockHold;
                // While fallen, every input is discarded.
                if (KvasirClimb.Fallen)
                {
                    movedir = Vector3.zero;
                    attack = attackHold = secondaryAttack = secondaryAttackHold = false;
                    block = blockHold = jump = crouch = run = autoRun = dodge = false;
                    return;
                }
                if (KvasirSkyArrow.Active)
                {
                    // attack drops the rain
                    if (attack) KvasirSkyArrow.DropRain();
                    movedir = Vector3.zero;
                    attack = attackHold = secondaryAttack = secondaryAttackHold = false;
                    block = blockHold = jump = crouch = run = autoRun = dodge = false;
                    return;
                }
                if (KvasirClimb.Active)
                {
                    // the climb takes the steering; attack only in bow mode
                    KvasirClimb.Controls(movedir, run, jump);
                    movedir = Vector3.zero;
                    if (!KvasirClimb.BowMode) attack = attackHold = false;
                    secondaryAttack = secondaryAttackHold = false;
                    block = blockHold = jump = crouch = run = autoRun = dodge = false;
                    return;
                }
                if (ghost)
                {
                    // Attack is not cleared before this call, so the possession still sees the
                    // press.
                    if (KvasirPossession.Active)
                    {
                        // input goes to the possessed body
                        KvasirPossession.Controls(__instance, movedir, attack, block, jump, run, crouch);
                        movedir = Vector3.zero;
                        block = blockHold = jump = crouch = run = autoRun = dodge = false;
                    }
                    else if (attack)
                    {
                        // A ghost that is not possessing turns an attack press into a possession
                        // attempt.
                        KvasirPossession.TryStart(__instance);
                    }
                    attack = attackHold = secondaryAttack = secondaryAttackHold = false;
                    return;
                }
                if (KvasirGrab.Active)
                {
                    KvasirGrab.Controls(__instance, attack, jump);
                    // no own movement while holding
                    if (KvasirGrab.Holding) movedir = Vector3.zero;
                    attack = attackHold = secondaryAttack = secondaryAttackHold = false;
                    // Run is left as it is, so sprinting still reaches vanilla while grabbing
                    // without holding.
                    block = blockHold = jump = crouch = autoRun = dodge = false;
                    return;
                }
                // block + attack: try a grab
                if (attack && blockHold && KvasirGrab.TryStart(__instance))
                {
                    // Keeps the held attack from becoming a bow shot once the grab is running.
                    suppressAttack = true;
                    attack = attackHold = false;
                    return;
                }
                // The disguise can rewrite the inputs through refs before suppression and the
                // volley check see them.
                if (KvasirDisguise.Active || (Plugin.IsGod(__instance, "Kvasir") && IsBow(__instance.GetCurrentWeapon())))
                    KvasirDisguise.Controls(__instance, IsBow(__instance.GetCurrentWeapon()), ref movedir,
                        ref attack, ref attackHold, ref block, ref blockHold, ref jump, ref crouch, ref run, ref autoRun, ref dodge);
                if (suppressAttack)
                {
                    bool hold = attack || attackHold;
                    attack = false;
                    attackHold = false;
                    // Suppression ends only once the button is released and no volley is running;
                    // holding attack through the landing keeps it on until release.
                    if (!hold && !busy) suppressAttack = false;
                    return;
                }
                // A volley is tried only on an attack press that no earlier branch took.
                if (attack && TryStartVolley(__instance))
                {
                    suppressAttack = true;
                    attack = false;
                    attackHold = false;
                }
            }
        }

        /// <summary>Middle mouse starts the ghost phase, or is passed on while possessing.</summary>
        [HarmonyPatch(typeof(Player), "Update")]
        private static class Player_Update_Patch
        {
            /// <summary>
            /// During possession, KvasirPossession.Update runs every frame and gets the middle
            /// mouse press as a flag. Otherwise the press starts a phase. TakeInput gates both
            /// cases, and UpdateGhost runs afterwards every frame.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                if (KvasirPossession.Active)
                {
                    // While possessing, the press is handed to the possession instead of starting
                    // a new phase.
                    KvasirPossession.Update(__instance, Input.GetKeyDown(KeyCode.Mouse2) && takeInput(__instance));
                }
                else if (Input.GetKeyDown(KeyCode.Mouse2) && takeInput(__instance))
                {
                    TryStartPhase(__instance);
                }
                UpdateGhost(__instance);
            }
        }

        /// <summary>The ghost cannot attack.</summary>
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static class Humanoid_StartAttack_Patch
        {
            private static bool Prefix(Humanoid __instance, ref bool __result)
            {
                // Skips the original and reports the attack as not started for the local ghost
                // only.
                if (ghost && __instance == Player.m_localPlayer)
                {
                    __result = false;
                    return false;
                }
                return true;
            }
        }

        /// <summary>No damage to the local player while a ghost or buried.</summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class Character_RPC_Damage_Patch
        {
            private static bool Prefix(Character __instance)
            {
                // Returning false skips the original, so hits on the local player are dropped
                // entirely, not reduced.
                return !((ghost || KvasirSkyArrow.Buried) && __instance == Player.m_localPlayer);
            }
        }

        /// <summary>
        /// Ends the ghost and resets each ability when the local player object is destroyed; the
        /// cooldown timers and busy are not touched here.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnDestroy")]
        private static class Player_OnDestroy_Patch
        {
            private static void Prefix(Player __instance)
            {
                if (__instance == Player.m_localPlayer)
                {
                    ghost = false;
                    phaseUntil = 0f;
                    KvasirPossession.Reset();
                    KvasirGator.Reset();
                    KvasirGrab.Reset();
                    KvasirClimb.Reset();
                    KvasirDisguise.Reset();
                    KvasirSkyArrow.Reset();
                }
            }
        }

        /// <summary>
        /// The bonus applies only while Phased, not to the extra ghost time during a possession;
        /// e.g. a bonus of 0.5 multiplies the factor by 1.5.
        /// </summary>
        [HarmonyPatch(typeof(Player), "GetJogSpeedFactor")]
        private static class Player_GetJogSpeedFactor_Patch
        {
            private static void Postfix(Player __instance, ref float __result)
            {
                if (Phased && __instance == Player.m_localPlayer)
                    __result *= 1f + Plugin.PhaseSpeedBonus.Value;
            }
        }

        /// <summary>
        /// Same multiplier as the jog speed, applied to running.
        /// </summary>
        [HarmonyPatch(typeof(Player), "GetRunSpeedFactor")]
        private static class Player_GetRunSpeedFactor_Patch
        {
            private static void Postfix(Player __instance, ref float __result)
            {
                if (Phased && __instance == Player.m_localPlayer)
                    __result *= 1f + Plugin.PhaseSpeedBonus.Value;
            }
        }
    }

    /// <summary>Rides on the arrow: a pulsing light and a fading trail.</summary>
    internal class ArrowGlow : MonoBehaviour
    {
        /// <summary>
        /// Pale blue, shared by the light and the trail's tail color.
        /// </summary>
        private static readonly Color GlowColor = new Color(0.65f, 0.85f, 1f);

        private Light glow;
        private float time;

        /// <summary>
        /// Adds a child point light without shadows, and a trail only if the shared line material
        /// exists.
        /// </summary>
        private void Start()
        {
            GameObject lightGo = new GameObject("arrow_glow");
            lightGo.transform.SetParent(transform, false);
            glow = lightGo.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = GlowColor;
            glow.range = 2.5f;
            glow.intensity = 1.6f;
            glow.shadows = LightShadows.None;

            if (Combat.LineMaterial != null)
            {
                TrailRenderer trail = gameObject.AddComponent<TrailRenderer>();
                trail.sharedMaterial = Combat.LineMaterial;
                // A 0.25 s trail tapering from 0.07 m to nothing, fading from white at 0.9 alpha
                // to transparent pale blue.
                trail.time = 0.25f;
                trail.startWidth = 0.07f;
                trail.endWidth = 0f;
                trail.minVertexDistance = 0.1f;
                trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                trail.receiveShadows = false;
                Gradient gradient = new Gradient();
                gradient.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(GlowColor, 1f) },
                    new[] { new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0f, 1f) });
                trail.colorGradient = gradient;
            }
        }

        /// <summary>
        /// Intensity pulses between 1.0 and 1.8; at 25 rad/s one cycle lasts about 0.25 s.
        /// </summary>
        private void Update()
        {
            if (glow != null)
            {
                time += Time.deltaTime;
                glow.intensity = 1.4f + 0.4f * Mathf.Sin(time * 25f);
            }
        }
    }
}
