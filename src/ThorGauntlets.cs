/*
 * Replaces the primary attack of the local Thor with a gauntlet punch combo when the gauntlets are
 * equipped and both hands are empty. A Harmony prefix on Humanoid.StartAttack spends stamina and
 * starts the Strike coroutine, which alternates a right cross and a left punch, starts Carry and
 * Steer alongside it, and hits the nearest enemy at the moment of impact. The static moveUntil is
 * shared by every blow: while it lies in the future, the SetControls prefix freezes the player and
 * StartAttack swallows new clicks. Tick runs from the local Player.Update, publishes the worn
 * state on the player's ZDO, and turns GauntletFx on or off for every player. Effects go out as a
 * routed RPC that each non-headless client plays.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace LoreAccurateDemigods
{
    // Jarngreipr: the iron gauntlets. While Thor's hands are empty and the gauntlets are
    // equipped, the primary attack is a punch combo instead of the vanilla swing.
    internal static class ThorGauntlets
    {
        /// <summary>
        /// Name under which RPC_Fx is registered and with which Broadcast invokes it; both sides
        /// must use the same string.
        /// </summary>
        private const string RpcName = "LAD_Gauntlet";

        /// <summary>
        /// Broadcasts the KindStop effect for this player.
        /// </summary>
        public static void SendStop(Player player)
        {
            Broadcast(player, KindStop);
        }

        /// <summary>
        /// Time.time before which Tick does nothing, so its work runs at most every 0.5 s.
        /// </summary>
        private static float nextTick;
        // Which fist swings next; resets after a pause.
        private static int step;
        private static bool vanillaPending;

        // The local player is in the middle of a blow and must stand still until then.
        private static float moveUntil;

        /// <summary>
        /// While set, the StartAttack prefix leaves attacks to the vanilla code.
        /// </summary>
        public static bool Kicking;
        private static float kickUntil;

        /// <summary>
        /// Layer mask for the Carry sphere cast, built on the first Carry; zero means it has not
        /// been built yet.
        /// </summary>
        private static int carryMask;
        private const float SteerRate = 150f;    // deg/sec, toward the look direction
        private const float SteerMax = 55f;      // deg

        /// <summary>
        /// Set only by Tick (and cleared in OnDestroy), so Active can lag an equip change by up to
        /// 0.5 s.
        /// </summary>
        public static bool LocalWorn { get; private set; }

        /// <summary>
        /// True while a blow, clap or kick started in this file is underway, measured against the
        /// shared moveUntil.
        /// </summary>
        public static bool Moving => Time.time < moveUntil;

        /// <summary>
        /// Must run once the routed RPC system exists, or remote effects never arrive; does nothing
        /// if there is no instance yet.
        /// </summary>
        public static void RegisterRpc()
        {
            ZRoutedRpc.instance?.Register<ZDOID, int>(RpcName, RPC_Fx);
        }

        /// <summary>
        /// Routes the effect kind to target 0 together with the player's ZDOID so peers can find
        /// the character. With no RPC instance or no valid ZDOID, the effect is played locally
        /// only.
        /// </summary>
        private static void Broadcast(Player player, int kind)
        {
            if (ZRoutedRpc.instance != null && player.GetZDOID() != ZDOID.None)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, player.GetZDOID(), kind);
            }
            else
            {
                GauntletFx.Of(player).Play(kind);
            }
        }

        /// <summary>
        /// Receives effect kinds from Broadcast; a headless process has nothing to show, and a
        /// player not present in this scene is ignored.
        /// </summary>
        private static void RPC_Fx(long sender, ZDOID playerId, int kind)
        {
            if (Plugin.Headless)
            {
                return;
            }

            GameObject obj = ZNetScene.instance?.FindInstance(playerId);
            if (obj != null && obj.TryGetComponent<Player>(out Player player))
            {
                GauntletFx.Of(player).Play(kind);
            }
        }

        /// <summary>
        /// Returns the first equipped inventory item recognised as the Jarngreipr gauntlets, or
        /// null if none is equipped.
        /// </summary>
        public static ItemDrop.ItemData Equipped(Player player)
        {
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (item.m_equipped && GodItems.IsItem(item, "ThorJarngreipr"))
                {
                    return item;
                }
            }

            return null;
        }

        // Only the local Thor with both hands empty punches with the gauntlets.
        public static bool Active(Player player)
        {
            return LocalWorn && player == Player.m_localPlayer
                && Plugin.IsGod(player, "Thor")
                && player.RightItem == null && player.LeftItem == null;
        }

        /// <summary>
        /// Work is throttled to once per 0.5 s: first the local worn state is published, then every
        /// known player's effects are synchronised from their ZDOs.
        /// </summary>
        private static void Tick(Player local)
        {
            if (Time.time < nextTick)
            {
                return;
            }

            nextTick = Time.time + 0.5f;

            // Published on the player's own ZDO so every client can show the gauntlets.
            ZNetView view = KvasirDisguise.nview(local);
            if (view != null && view.IsValid())
            {
                int worn = Equipped(local) != null ? 1 : 0;
                LocalWorn = worn == 1;
                // Writes only when the value changes, so the ZDO is not touched every tick.
                if (view.GetZDO().GetInt(WornKey) != worn)
                {
                    view.GetZDO().Set(WornKey, worn);
                }
            }

            // A headless process publishes its state but creates no visual components.
            if (Plugin.Headless)
            {
                return;
            }

            foreach (Player any in Player.GetAllPlayers())
            {
                ZNetView anyView = KvasirDisguise.nview(any);
                bool worn = anyView != null && anyView.IsValid()
                    && anyView.GetZDO().GetInt(WornKey) == 1;

                // Created only for those who actually wear them.
                GauntletFx fx = any.GetComponent<GauntletFx>();
                // An existing component is still updated when the flag turns off, so removed
                // gauntlets disappear; players who never wore them get no component.
                if (worn || fx != null)
                {
                    (fx ?? GauntletFx.Of(any)).Worn = worn;
                }
            }
        }

        /// <summary>
        /// Blow timing: the player is frozen until the impact time plus 0.15 s (the right cross is
        /// about 1.02 s + 0.15 = 1.17 s), and Steer runs for the same span. After waiting for the
        /// impact time, the nearest enemy to the chest-level origin, inside the blow's sphere,
        /// takes the hit. The coroutine stops early if the player dies or is destroyed.
        /// </summary>
        private static IEnumerator Strike(Player player, bool right)
        {
            Blow blow = right ? Right : Left;
            moveUntil = Time.time + blow.Hit + 0.15f;
            Broadcast(player, right ? KindPunchRight : KindPunchLeft);
            float start = Time.time;
            Plugin.Instance.StartCoroutine(Carry(player, blow, start));
            Plugin.Instance.StartCoroutine(Steer(player, moveUntil));

            while (Time.time - start < blow.Hit && player != null && !player.IsDead())
            {
                yield return null;
            }

            if (player == null || player.IsDead())
            {
                yield break;
            }

            Vector3 forward = Flat(player.transform.forward);
            Vector3 origin = player.GetCenterPoint() + Vector3.up * 0.3f;
            Character target = null;
            float nearest = float.MaxValue;
            // The search sphere sits Reach metres ahead, and the nearest candidate wins. With
            // Left, that is a 1.3 m sphere 1.55 m in front of the origin.
            foreach (Character enemy in Combat.FindEnemies(player, origin + forward * blow.Reach, blow.Radius))
            {
                float distance = Vector3.Distance(enemy.GetCenterPoint(), origin);
                if (distance < nearest)
                {
                    nearest = distance;
                    target = enemy;
                }
            }

            if (target == null)
            {
                yield break;
            }

            // Both fists deal the full Fist damage; only the right passes extra nonzero values to
            // Combat.Hit.
            HitData.DamageTypes damage = Fist(player, 1f);
            if (right)
            {
                Combat.Hit(player, target, damage, 15f, 0.9f);
            }
            else
            {
                Combat.Hit(player, target, damage, 0f, 0f);
                // The left punch throws living non-boss targets 8 m/s forward and 5 m/s up.
                if (!target.IsBoss() && !target.IsDead())
                {
                    ThorFling.Launch(player, target, forward * 8f + Vector3.up * 5f);
                }
            }
        }

        // Turns the player toward where he looks during a blow, limited in rate and total angle.
        private static IEnumerator Steer(Player player, float until)
        {
            // The facing at the start is the reference against which the 55 degree total limit is
            // measured.
            Vector3 from = Flat(player.transform.forward);
            while (player != null && !player.IsDead() && Time.time < until)
            {
                Vector3 facing = Flat(player.transform.forward);
                float wanted = Vector3.SignedAngle(facing, Flat(player.GetLookDir()), Vector3.up);
                float turned = Vector3.SignedAngle(from, facing, Vector3.up);
                // First the per-frame limit applies, then the total limit. At 60 fps one frame
                // allows 150/60 = 2.5 degrees. If the player has already turned 54 degrees,
                // clamping 54 + 2.5 to 55 leaves a delta of only 1 degree.
                float delta = Mathf.Clamp(wanted, -SteerRate * Time.deltaTime, SteerRate * Time.deltaTime);
                delta = Mathf.Clamp(turned + delta, -SteerMax, SteerMax) - turned;
                if (Mathf.Abs(delta) > 0.01f)
                {
                    Quaternion rotation = Quaternion.AngleAxis(delta, Vector3.up) * player.transform.rotation;
                    // The rigidbody rotation is set too, so the physics body agrees with the
                    // transform.
                    player.transform.rotation = rotation;
                    Rigidbody rb = body(player);
                    if (rb != null)
                    {
                        rb.rotation = rotation;
                    }
                }

                yield return null;
            }
        }

        // Moves the player forward around the moment of impact, unless something is in the way.
        private static IEnumerator Carry(Player player, Blow blow, float start)
        {
            if (carryMask == 0)
            {
                carryMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "character", "character_net");
            }

            while (player != null && !player.IsDead() && Time.time - start < blow.Hit + blow.DashTo)
            {
                yield return new WaitForFixedUpdate();
                if (Time.time - start - blow.Hit <= blow.DashFrom)
                {
                    continue;
                }

                Rigidbody rb = body(player);
                if (rb == null)
                {
                    yield break;
                }

                // Each step moves Dash times the fixed timestep; at 50 Hz the right cross moves
                // 3.6 * 0.02 = 0.072 m.
                float distance = blow.Dash * Time.fixedDeltaTime;
                Vector3 forward = Flat(player.transform.forward);
                Vector3 center = player.GetCenterPoint();
                bool blocked = false;
                // The cast reaches 0.45 m past the step so the player stops short of obstacles.
                // Any collider not belonging to this player, including ones with no Player at all,
                // blocks the step.
                foreach (RaycastHit hit in Physics.SphereCastAll(center, 0.3f, forward, distance + 0.45f, carryMask, QueryTriggerInteraction.Ignore))
                {
                    if (hit.collider.GetComponentInParent<Player>() != player)
                    {
                        blocked = true;
                        break;
                    }
                }

                if (!blocked)
                {
                    rb.position += forward * distance;
                }
            }
        }

        /// <summary>
        /// Freezes the player for 1.2 s and strikes at 0.75 s. One enemy found close in front takes
        /// 1.75 times fist damage. Others within 7 m and 35 degrees of the flat forward direction
        /// take a 0.6 shockwave, and the directly hit enemy is excluded from it.
        /// </summary>
        private static IEnumerator Clap(Player player)
        {
            moveUntil = Time.time + ClapTime;
            Broadcast(player, KindClap);
            yield return new WaitForSeconds(ClapHit);
            if (player == null || player.IsDead())
            {
                yield break;
            }

            Vector3 forward = Flat(player.transform.forward);
            Vector3 origin = player.GetCenterPoint() + Vector3.up * 0.3f;
            HitData.DamageTypes direct = Fist(player, 1.75f);
            Character first = null;
            foreach (Character enemy in Combat.FindEnemies(player, origin + forward * 1.2f, 1.2f))
            {
                first = enemy;
                Combat.Hit(player, enemy, direct, 20f, 0f);
                break;
            }

            // The shockwave: a cone ahead of the player.
            HitData.DamageTypes wave = Fist(player, 0.6f);
            // Goes over a copy of the enemy collection rather than the collection itself.
            foreach (Character enemy in new List<Character>(Combat.FindEnemies(player, origin + forward * 3.5f, 4f)))
            {
                Vector3 offset = enemy.GetCenterPoint() - origin;
                if (enemy != first && offset.magnitude <= 7f && Vector3.Angle(forward, Flat(offset)) <= 35f)
                {
                    Combat.Hit(player, enemy, wave, 35f, 0f);
                }
            }
        }

        /// <summary>
        /// Freezes the player for 0.75 s and fires the unarmed weapon's secondary attack animation.
        /// From 0.08 s to 0.38 s the horizontal velocity is forced to 11 m/s along the starting
        /// facing. One enemy is hit once with 0.35 times fist damage when 0.30 s is reached.
        /// </summary>
        private static IEnumerator Kick(Player player)
        {
            moveUntil = Time.time + KickTime;
            Attack attack = player.m_unarmedWeapon != null ? player.m_unarmedWeapon.m_itemData.m_shared.m_secondaryAttack : null;
            ZSyncAnimation anim = zanim(player);
            if (attack != null && anim != null && !string.IsNullOrEmpty(attack.m_attackAnimation))
            {
                // When the attack has more than one chain level, "0" is appended to the trigger
                // name.
                anim.SetTrigger(attack.m_attackChainLevels > 1 ? attack.m_attackAnimation + "0" : attack.m_attackAnimation);
            }

            Broadcast(player, KindKick);
            Vector3 fwd = Flat(player.transform.forward);
            float start = Time.time;
            bool landed = false;
            while (Time.time - start < 0.45f && player != null && !player.IsDead())
            {
                yield return new WaitForFixedUpdate();
                float elapsed = Time.time - start;
                Rigidbody rb = body(player);
                if (rb != null && elapsed > 0.08f && elapsed < 0.38f)
                {
                    Vector3 velocity = rb.linearVelocity;
                    // Vertical velocity is kept, so gravity and slopes still act during the lunge.
                    rb.linearVelocity = new Vector3(fwd.x * 11f, velocity.y, fwd.z * 11f);
                }

                if (!landed && elapsed >= KickHit)
                {
                    landed = true;
                    foreach (Character enemy in Combat.FindEnemies(player, player.transform.position + Vector3.up * 0.9f + fwd * 1.2f, 1.2f))
                    {
                        Combat.Hit(player, enemy, Fist(player, 0.35f), 25f, 2f);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Blunt damage scaled by level, the damage modifier and a share. With base 20, 5 per
        /// level, level 2, modifier 1 and share 1.75: (20 + 10) * 1 * 1.75 = 52.5.
        /// </summary>
        private static HitData.DamageTypes Fist(Player player, float share)
        {
            float damage = (Plugin.GauntletDamage.Value + Plugin.GauntletDamagePerLevel.Value * Plugin.DemigodLevel(player))
                * NorseDemigods.Helper.GetDamageModifier(player) * share;
            return new HitData.DamageTypes { m_blunt = damage };
        }

        /// <summary>
        /// Drops the vertical part and normalises. A vector that is almost straight up or down
        /// becomes world forward instead of a zero or invalid direction.
        /// </summary>
        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v.sqrMagnitude > 0.0001f ? v.normalized : Vector3.forward;
        }

        internal class Blow
        {
            public string Clip;
            public int From;
            public int To;
            public int HitFrame;
            public float Speed;
            public float Reach;
            public float Radius;
            public float Dash;      // m/s forward
            public float DashFrom;  // s relative to impact
            public float DashTo;
            public bool StepRight;

            /// <summary>
            /// Seconds from clip frame From to the impact frame at 30 fps scaled by Speed. Right:
            /// (36 - 7) / (30 * 0.95) ≈ 1.02 s. Left: (17 - 2) / (30 * 1.25) = 0.4 s.
            /// </summary>
            public float Hit => (HitFrame - From) / (30f * Speed);
            /// <summary>
            /// Clip length in seconds by the same rule. Right: 48 / 28.5 ≈ 1.68 s.
            /// </summary>
            public float Length => (To - From) / (30f * Speed);
            /// <summary>
            /// Metres covered by the dash window. Right: 3.6 * 0.35 = 1.26 m.
            /// </summary>
            public float Travel => Dash * (DashTo - DashFrom);
        }

        public static readonly Blow Right = new Blow
        {
            Clip = "cross", From = 7, To = 55, Speed = 0.95f, HitFrame = 36,
            Reach = 1.15f, Radius = 1.15f,
            Dash = 3.6f, DashFrom = -0.30f, DashTo = 0.05f,
            StepRight = false,
        };
        public static readonly Blow Left = new Blow
        {
            Clip = "punching", From = 2, To = 34, Speed = 1.25f, HitFrame = 17,
            Reach = 1.55f, Radius = 1.3f,
            Dash = 4.8f, DashFrom = -0.25f, DashTo = 0.02f,
            StepRight = true,
        };

        /// <summary>
        /// A stable hash gives every client the same ZDO key for the worn flag.
        /// </summary>
        public static readonly int WornKey = "lad_gauntlets".GetStableHashCode();

        /// <summary>
        /// Effect kinds sent through the RPC and passed to GauntletFx.Play; the values must stay
        /// distinct.
        /// </summary>
        public const int KindClap = 1;
        public const int KindKick = 2;
        public const float ClapHit = 0.75f;

        public const float ClapTime = 1.2f;
        public const float KickHit = 0.30f;
        public const float KickTime = 0.75f;
        private const float ComboReset = 1.6f;

        public const int KindPunchRight = 3;
        public const int KindPunchLeft = 4;
        public const int KindStop = 5;

        private static readonly AccessTools.FieldRef<SEMan, Character> seCharacter = AccessTools.FieldRefAccess<SEMan, Character>("m_character");

        public const float StrikeWind = 0.45f;
        public const float StrikeHit = 0.58f;
        public const float StrikeTime = 1.0f;
        private const float StrikeStamina = 12f;

        private static float lastStep = -10f;

        /// <summary>
        /// Field references for the private Character members used for animation triggers and
        /// physics.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> zanim = AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");

        private static readonly AccessTools.FieldRef<Character, Rigidbody> body = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");

        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static class Humanoid_StartAttack_Patch
        {
            /// <summary>
            /// Falls through to vanilla for non-players, secondary attacks, throwing, kicking, an
            /// inactive gauntlet or a busy ThorTree. During a blow, the click is reported as
            /// started but ignored. During a vanilla attack it is refused. Otherwise 12 stamina is
            /// spent, and the step decides the fist: 0 gives the right cross, then it toggles. More
            /// than 1.6 s since the last blow restarts the combo at the right.
            /// </summary>
            private static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
            {
                vanillaPending = false;

                if (!(__instance is Player player) || secondaryAttack || Plugin.Throwing || Kicking || !Active(player) || ThorTree.Busy)
                {
                    return true;
                }

                if (Moving)
                {
                    // Reporting success while skipping the original swallows the input without
                    // starting a vanilla attack.
                    __result = true;
                    return false;
                }

                if (player.InAttack())
                {
                    __result = false;
                    return false;
                }

                if (Time.time - lastStep > ComboReset)
                {
                    step = 0;
                }

                if (!player.HaveStamina(StrikeStamina))
                {
                    __result = false;
                    return false;
                }

                player.UseStamina(StrikeStamina);
                lastStep = Time.time;
                Plugin.Instance.StartCoroutine(Strike(player, step == 0));
                step = 1 - step;
                __result = true;
                return false;
            }

            private static void Postfix(bool __result)
            {
                if (vanillaPending && __result)
                {
                    step++;
                    lastStep = Time.time;
                }

                vanillaPending = false;
            }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class Player_Update_Patch
        {
            private static void Postfix(Player __instance)
            {
                // Only the local player publishes state and drives the sync loop.
                if (__instance == Player.m_localPlayer)
                {
                    Tick(__instance);
                }
            }
        }

        // Holds the local player still while a blow is underway.
        [HarmonyPatch(typeof(Player), "SetControls")]
        private static class Player_SetControls_Patch
        {
            private static void Prefix(Player __instance, ref Vector3 movedir,
                ref bool attack, ref bool attackHold, ref bool secondaryAttack,
                ref bool secondaryAttackHold, ref bool block, ref bool blockHold,
                ref bool jump, ref bool dodge)
            {
                // Clears movement and every action flag, so the blow cannot be cancelled by
                // moving, jumping, dodging or blocking.
                if (Moving && __instance == Player.m_localPlayer)
                {
                    movedir = Vector3.zero;
                    attack = attackHold = secondaryAttack = secondaryAttackHold
                        = block = blockHold = jump = dodge = false;
                }
            }
        }

        // The gauntlets on the character preview in the main menu, which Tick() never visits.
        [HarmonyPatch(typeof(FejdStartup), "SetupCharacterPreview")]
        private static class FejdStartup_SetupCharacterPreview_Patch
        {
            private static readonly AccessTools.FieldRef<FejdStartup, GameObject> instance = AccessTools.FieldRefAccess<FejdStartup, GameObject>("m_playerInstance");

            /// <summary>
            /// Starts Dress on the menu's preview character when there is one, unless the process
            /// is headless.
            /// </summary>
            private static void Postfix(FejdStartup __instance)
            {
                if (Plugin.Headless)
                {
                    return;
                }

                GameObject player = instance(__instance);
                if (player != null && player.TryGetComponent<Player>(out Player preview))
                {
                    __instance.StartCoroutine(Dress(preview));
                }
            }

            /// <summary>
            /// Shows the gauntlets on the preview two frames later, if it has them equipped.
            /// </summary>
            private static System.Collections.IEnumerator Dress(Player preview)
            {
                yield return null;
                yield return null;
                if (preview != null && Equipped(preview) != null)
                {
                    GauntletFx.Of(preview).Worn = true;
                }
            }
        }

        [HarmonyPatch(typeof(Player), "OnDestroy")]
        private static class Player_OnDestroy_Patch
        {
            /// <summary>
            /// Clears the shared static state when the local player goes away, so a later local
            /// player does not inherit a worn flag, a half-finished combo or a frozen control
            /// window.
            /// </summary>
            private static void Prefix(Player __instance)
            {
                if (__instance == Player.m_localPlayer)
                {
                    LocalWorn = false;
                    step = 0;
                    moveUntil = 0f;
                }
            }
        }
    }
}
