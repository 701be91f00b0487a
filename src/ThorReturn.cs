/*
 * Tracks one thrown weapon of the local player from the throw until it comes back. OnThrow records
 * the weapon's name and flat throw direction and sets an "out" flag on the player's ZDO, and the
 * Update postfix ends the throw once the item is back, lost or timed out; the throw key marks
 * looked-at enemies meanwhile. While marks exist, the FixedUpdate postfix takes the weapon out of
 * the reflected returningWeapon field, flies it through each live mark and hands it back with
 * Release. Other clients read the out flag, so a perfect block sends an RPC that drops the weapon
 * and stuns the thrower.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using NorseDemigods;
using UnityEngine;

namespace LoreAccurateDemigods
{
    // A thrown weapon can be steered at marked targets on its way back. A perfect block
    // against a player whose weapon is out knocks it from the air and stuns him.
    internal static class ThorReturn
    {
        // Whether the local player's weapon is out, synced through his ZDO.
        private const string OutKey = "opt_hammer_out";

        /// <summary>
        /// Reads the flag from the given player's ZDO, so it reports remote players whose own
        /// client set it; false when the view is missing or invalid.
        /// </summary>
        private static bool IsOut(Player thor)
        {
            ZNetView nview = KvasirDisguise.nview(thor);
            return nview != null && nview.IsValid() && nview.GetZDO().GetBool(OutKey, false);
        }

        // --- throw state ---
        private const float FlySpeed = 28f;
        /// <summary>
        /// Distance in units from a mark's center point at which the steered weapon counts as
        /// having reached it.
        /// </summary>
        private const float HitDistance = 0.8f;
        /// <summary>
        /// Seconds after the throw after which Update gives the weapon up as lost.
        /// </summary>
        private const float MaxAway = 30f;

        /// <summary>
        /// Static fields of the type passed to Init, read and written with a null instance; they
        /// stay null until Init runs, and most entry points return early while returningWeapon is
        /// null.
        /// </summary>
        private static FieldInfo returningWeapon;
        private static FieldInfo inReturnableAttack;
        internal static FieldInfo ReturnSpeedField;

        /// <summary>
        /// seenGone is set once the thrown item has been missing from the inventory, so its
        /// reappearance counts as a return; thrownName is the shared item name used to find it.
        /// </summary>
        private static bool away;
        private static bool seenGone;
        private static string thrownName;
        private static float awayStart;
        /// <summary>
        /// The weapon object while it is steered here; returningWeapon is set to null meanwhile, so
        /// the other type's return logic does not move it too.
        /// </summary>
        private static GameObject held;
        private static readonly AccessTools.FieldRef<Humanoid, float> blockTimer =
            AccessTools.FieldRefAccess<Humanoid, float>("m_blockTimer");
        private static readonly Func<Humanoid, ItemDrop.ItemData> currentBlocker =
            AccessTools.MethodDelegate<Func<Humanoid, ItemDrop.ItemData>>(
                AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker"));
        private static readonly Func<Player, bool> takeInput =
            AccessTools.MethodDelegate<Func<Player, bool>>(AccessTools.Method(typeof(Player), "TakeInput"));

        /// <summary>
        /// Marks are struck in the order they were added; targetIndex is the next one to fly at,
        /// and nextMessage throttles HUD messages.
        /// </summary>
        private static readonly List<Character> marks = new List<Character>();
        private static int targetIndex;
        private static float nextMessage;

        /// <summary>
        /// Must run before a throw can take effect, because OnThrow returns early while
        /// returningWeapon is null.
        /// </summary>
        public static void Init(Type maxAxeType)
        {
            returningWeapon = AccessTools.Field(maxAxeType, "returningWeapon");
            inReturnableAttack = AccessTools.Field(maxAxeType, "inReturnableAttack");
            ReturnSpeedField = AccessTools.Field(maxAxeType, "returnSpeed");
        }

        public static void RegisterRpc()
        {
            // Registered on every peer so the thrower's client can receive the parry notice.
            ZRoutedRpc.instance?.Register<Vector3>(ParryRpc, RPC_Parried);
        }

        public static bool Away => away;

        // A thrown Mjolnir also damages the environment.
        private const float MjolnirBlastDamage = 45f;
        private const float MjolnirBlastRadius = 4f;
        private const float MjolnirPathRadius = 2.5f;
        private const float MjolnirTreeFactor = 5f;
        private const short MjolnirToolTier = 4;

        private static bool mjolnir;
        private static bool impactDone;
        private static bool redirected;
        // objects already hit along the redirected path, so each is hit once
        private static readonly HashSet<IDestructible> pathDone = new HashSet<IDestructible>();
        private static float nextPathHit;

        /// <summary>
        /// Horizontal unit direction of the last throw; world forward when none is known.
        /// </summary>
        public static Vector3 ThrowDir = Vector3.forward;

        /// <summary>
        /// True for the object steered here or the one currently held in returningWeapon.
        /// </summary>
        public static bool IsFlying(GameObject go)
        {
            if (go == null) return false;
            if (go == held) return true;
            return returningWeapon != null && returningWeapon.GetValue(null) is GameObject weapon && weapon == go;
        }

        /// <summary>
        /// Writes the flag only when it changes, so repeated resets do not write the ZDO each time.
        /// </summary>
        private static void ShowOut(bool on)
        {
            Player local = Player.m_localPlayer;
            ZNetView nview = local != null ? KvasirDisguise.nview(local) : null;
            if (nview != null && nview.IsValid() && nview.GetZDO().GetBool(OutKey, false) != on)
            {
                nview.GetZDO().Set(OutKey, on);
            }
        }

        public static void OnThrow(ItemDrop.ItemData weapon)
        {
            if (weapon == null || returningWeapon == null) return;
            // Runs first, so a previous throw's held weapon is released and its marks cleared
            // before the new state is written.
            Reset();
            away = true;
            seenGone = false;
            thrownName = weapon.m_shared.m_name;
            awayStart = Time.time;
            mjolnir = GodItems.IsMjolnir(weapon);
            Player thrower = Player.m_localPlayer;
            // The look direction is flattened, e.g. (0.6, -0.8, 0) becomes (1, 0, 0) after
            // normalizing; a near-vertical look, with squared length under 0.001, falls back to
            // world forward.
            Vector3 flat = thrower != null ? thrower.GetLookDir() : Vector3.forward;
            flat.y = 0f;
            ThrowDir = flat.sqrMagnitude > 0.001f ? flat.normalized : Vector3.forward;
            ShowOut(true);
        }

        // A blast where the weapon is on the first frame, then repeated damage along
        // its path once it is redirected to a target.
        private static void MjolnirSmash(Player player)
        {
            // Prefers the steered object, otherwise the one in returningWeapon.
            GameObject weapon = held != null ? held : returningWeapon.GetValue(null) as GameObject;
            if (weapon == null) return;
            Vector3 pos = weapon.transform.position;
            // The blast fires once per throw; Reset clears impactDone for the next one.
            if (!impactDone)
            {
                impactDone = true;
                Combat.DamageEnvironment(player, pos, MjolnirBlastRadius, MjolnirBlastDamage,
                    true, MjolnirToolTier);
                NorseDemigods.Helper.PlaySoundEffect(NorseDemigods.Resources.SfxHeavyImpact, pos);
                CameraShake.Add(pos, 15f, 0.2f);
            }
            // Once redirected, damage repeats every 0.08 s, and pathDone is passed along so each
            // destructible on the path is hit only once per throw.
            if (redirected && Time.time >= nextPathHit)
            {
                nextPathHit = Time.time + 0.08f;
                Combat.DamageEnvironment(player, pos, MjolnirPathRadius, MjolnirBlastDamage,
                    true, MjolnirToolTier, pathDone, MjolnirTreeFactor, 0);
            }
        }

        /// <summary>
        /// Ends a throw: a held weapon is handed back first, marks lose their rings, and the out
        /// flag and Mjolnir state are cleared; ThrowDir and thrownName keep their last values.
        /// </summary>
        public static void Reset()
        {
            if (held != null && returningWeapon != null)
            {
                Release();
            }
            foreach (Character mark in marks) ReturnMark.Remove(mark);
            marks.Clear();
            held = null;
            away = false;
            ShowOut(false);
            impactDone = false;
            redirected = false;
            pathDone.Clear();
        }

        /// <summary>
        /// Matches by shared name, so any item with the same name counts as the returned weapon.
        /// </summary>
        private static bool Returned(Player player)
        {
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (item.m_shared.m_name == thrownName) return true;
            }
            return false;
        }

        private static void Update(Player player)
        {
            if (!away) return;
            bool back = Returned(player);
            // The item can still be in the inventory just after OnThrow; until it has been seen
            // missing, its presence does not count as a return.
            if (!seenGone && !back) seenGone = true;
            // Ends on death, after MaxAway seconds, when the item never left within 3 s, or when
            // it is back after leaving and not held here; only that last case, with the player
            // alive, counts as a return for ThorHug.
            if (player.IsDead() || Time.time - awayStart > MaxAway
                || (!seenGone && Time.time - awayStart > 3f)
                || (seenGone && held == null && back))
            {
                if (seenGone && held == null && back && !player.IsDead())
                    ThorHug.OnWeaponBack(player);
                else
                    ThorHug.OnReturnLost(player);
                Reset();
                return;
            }
            // The throw key doubles as the mark key while the weapon is away.
            if (takeInput(player) && Plugin.KeyDown(Plugin.GetThrowKey()))
            {
                TryMark(player);
            }
        }

        private static void TryMark(Player player)
        {
            // The cap comes from config; with a cap of 3, the fourth press only shows the max
            // message.
            if (marks.Count >= Plugin.ReturnMaxTargets.Value)
            {
                Message(player, Loc.T("lad_mark_max"));
                return;
            }
            Character target = Combat.FindLookedAtEnemy(player, 60f);
            // A press with nothing looked at does nothing, and a character already marked is never
            // added twice.
            if (target == null) return;
            if (marks.Contains(target))
            {
                Message(player, Loc.T("lad_mark_already"));
                return;
            }
            marks.Add(target);
            ReturnMark.Add(target);
            Message(player, Loc.T("lad_mark_done", marks.Count, Plugin.ReturnMaxTargets.Value));
        }

        private static void Message(Player player, string text)
        {
            // Messages within 0.3 s of the last shown one are dropped, not queued.
            if (Time.time < nextMessage) return;
            nextMessage = Time.time + 0.3f;
            player.Message(MessageHud.MessageType.TopLeft, text);
        }

        /// <summary>
        /// Items that occupy a hand; the EquipItem patch refuses these while the weapon is away.
        /// </summary>
        private static bool IsHandItem(ItemDrop.ItemData item)
        {
            if (item == null) return false;
            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
            // Anything in hand: weapons, torch, shield, tool.
            return item.IsWeapon() || type == ItemDrop.ItemData.ItemType.Shield
                || type == ItemDrop.ItemData.ItemType.Torch
                || type == ItemDrop.ItemData.ItemType.Tool;
        }

        // A perfect block against a player whose weapon is out knocks the weapon down
        // and stuns him. Right after a parry, the returning weapon's stun is skipped.
        private static float parriedAt = -10f;
        private const string ParryRpc = "LAD_HammerParried";
        private const float ParryStun = 1.4f;
        /// <summary>
        /// Blocks against an attacker closer than this many units never count as a parry.
        /// </summary>
        private const float MinParryDistance = 3f;
        /// <summary>
        /// The blocker's block timer must be below this, and not -1, for the block to count as
        /// perfect.
        /// </summary>
        private const float PerfectBlockTime = 0.25f;

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class Character_RPC_Damage_Patch
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                // Only the local player's incoming hits change: a hit from another player whose
                // weapon is out is made blockable, so it reaches BlockAttack and the parry check
                // there.
                if (__instance != Player.m_localPlayer) return;
                Player attacker = hit.GetAttacker() as Player;
                if (attacker == null || attacker == __instance) return;
                if (IsOut(attacker)) hit.m_blockable = true;
            }
        }

        [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        private static class Humanoid_BlockAttack_Patch
        {
            /// <summary>
            /// Runs on the blocking player's client.
            /// </summary>
            private static void Prefix(Humanoid __instance, HitData hit, Character attacker)
            {
                Player player = attacker as Player;
                if (player == null || __instance != Player.m_localPlayer)
                    return;
                if (player == __instance || !IsOut(player)) return;
                if (Vector3.Distance(player.transform.position, __instance.transform.position) < MinParryDistance)
                    return;
                Vector3 aim = __instance.transform.forward;
                // A positive dot between the hit direction and the blocker's forward means the hit
                // comes from behind; facing +z with hit direction (0, 0, 1) gives 1, so no parry.
                if (Vector3.Dot(hit.m_dir, aim) > 0f) return;
                ItemDrop.ItemData parryTool = currentBlocker(__instance);
                float parryTime = blockTimer(__instance);
                // Needs a blocker with a timed-block bonus above 1; e.g. a block timer of 0.1 s
                // sends the RPC, while 0.3 s does not.
                if (parryTool != null && parryTool.m_shared.m_timedBlockBonus > 1f
                    && parryTime != -1 && parryTime < PerfectBlockTime)
                {
                    // Sent to the attacker's owner, whose client runs RPC_Parried with the hit
                    // point.
                    ZRoutedRpc.instance?.InvokeRoutedRPC(player.GetOwner(), ParryRpc, hit.m_point);
                    __instance.Message(MessageHud.MessageType.Center, Loc.T("lad_parry_hammer"));
                }
            }
        }

        /// <summary>
        /// Runs on the thrower's client. parriedAt is set even with no weapon away, so a pending
        /// StunUnlessParried skips its stun, and the thrower is stunned in either case.
        /// </summary>
        private static void RPC_Parried(long sender, Vector3 point)
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead()) return;
            parriedAt = Time.time;
            GameObject weapon = held != null
                ? held : returningWeapon?.GetValue(null) as GameObject;
            // Both references are cleared before Fall, so no return logic keeps moving the dropped
            // object, and Reset then finds held null and skips Release.
            if (away && weapon != null)
            {
                held = null;
                returningWeapon.SetValue(null, null);
                inReturnableAttack?.SetValue(null, false);
                Fall(weapon, point);
                ThorHug.OnReturnLost(player);
                Reset();
            }
            PvpHold.Stun(ParryStun);
            Plugin.Instance.StartCoroutine(Combat.Stun(player, player.transform.forward, ParryStun));
            NorseDemigods.Helper.PlaySoundEffect(
                NorseDemigods.Resources.SfxHeavyImpact, point);
            player.Message(MessageHud.MessageType.Center, Loc.T("lad_parry_dropped"));
        }

        // The knocked-down weapon drops where it was struck and stays in the world.
        private static void Fall(GameObject weapon, Vector3 point)
        {
            // Placed 0.6 above the hit point with auto-destroy and auto-pickup off and its ZDO
            // persistent, so it stays in the world.
            weapon.transform.position = point + Vector3.up * 0.6f;
            ItemDrop drop = weapon.GetComponent<ItemDrop>();
            if (drop != null) { drop.m_autoDestroy = false; drop.m_autoPickup = false; }
            ZNetView nview = weapon.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid())
                nview.GetZDO().Persistent = true;
            // A 0.2 by 1 by 0.1 box centered 0.5 up, plus a non-kinematic rigidbody with gravity
            // and a small upward push, lets it fall to the ground.
            BoxCollider box = weapon.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 0.5f, 0f);
            box.size = new Vector3(0.2f, 1f, 0.1f);
            Rigidbody rb = weapon.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.isKinematic = false;
                rb.useGravity = true;
                rb.linearVelocity = Vector3.up * 2f;
            }
        }

        // A player hit by the returning weapon is stunned shortly after, unless a parry
        // just happened.
        private static IEnumerator StunUnlessParried(Character target, Vector3 dir)
        {
            yield return new WaitForSeconds(PvpStunDelay);
            // A parry within 0.7 s before this check cancels the stun; e.g. a parry at 10.0 s and
            // a check at 10.5 s gives 0.5, so no stun.
            if (Time.time - parriedAt > 0.7f && target != null)
                yield return Combat.Stun(target, dir, Plugin.ReturnStunTime.Value);
        }

        private const float PvpStunDelay = 0.35f;

        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        private static class Humanoid_EquipItem_Patch
        {
            /// <summary>
            /// Returning false with __result false skips the original EquipItem, so while away the
            /// local player can equip only non-hand items or an item with the thrown name.
            /// </summary>
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (away && __instance == Player.m_localPlayer
                    && IsHandItem(item) && item.m_shared.m_name != thrownName)
                {
                    Message((Player)__instance, Loc.T("lad_hammer_away"));
                    __result = false;
                    return false;
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class Player_Update_Patch
        {
            private static void Postfix(Player __instance)
            {
                // Only one branch runs per frame, so the quick throw cannot start while a throw is
                // already away.
                if (away && __instance == Player.m_localPlayer) Update(__instance);
                // Brokkr has no hold, spin or flight: his press throws the hammer at once, and it is away.
                else if (__instance == Player.m_localPlayer && Plugin.IsGod(__instance, Plugin.Brokkr)
                    && Plugin.IsHammer(__instance.GetCurrentWeapon()) && takeInput(__instance)
                    && !__instance.InAttack() && Plugin.KeyDown(Plugin.GetThrowKey()))
                {
                    // OnThrow records the weapon while it is still the current weapon, before
                    // Plugin.Throw sends it off.
                    OnThrow(__instance.GetCurrentWeapon());
                    Plugin.Throw(__instance);
                }
            }
        }

        [HarmonyPatch(typeof(Player), "FixedUpdate")]
        private static class Player_FixedUpdate_Patch
        {
            /// <summary>
            /// Runs this postfix before other postfixes on FixedUpdate.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Postfix(Player __instance)
            {
                if (away && __instance == Player.m_localPlayer) FixedUpdate(__instance);
            }
        }

        private static void FixedUpdate(Player player)
        {
            if (!away || returningWeapon == null) return;

            // Mjolnir damages everything along its path whether or not it returns.
            if (mjolnir) MjolnirSmash(player);

            if (held == null)
            {
                // Steering takes over only once the other type has a weapon object and at least
                // one mark exists; otherwise the normal return carries on.
                if (!(returningWeapon.GetValue(null) is GameObject weapon) || marks.Count == 0) return;
                held = weapon;
                returningWeapon.SetValue(null, null);
                targetIndex = 0;
                redirected = true;
            }

            // Dead or destroyed marks are skipped and lose their ring; when none remain, the
            // weapon is handed back to the normal return.
            while (targetIndex < marks.Count && (marks[targetIndex] == null || marks[targetIndex].IsDead()))
            {
                ReturnMark.Remove(marks[targetIndex]);
            targetIndex++;
            }
            if (targetIndex >= marks.Count)
            {
                Release();
                return;
            }

            Character target = marks[targetIndex];
            Vector3 point = target.GetCenterPoint();
            Transform t = held.transform;
            // At 28 units per second and a 0.02 s step the weapon moves at most 0.56 units per
            // step, and it spins three full turns per second.
            t.position = Vector3.MoveTowards(t.position, point, FlySpeed * Time.fixedDeltaTime);
            t.Rotate(Vector3.right, 1080f * Time.fixedDeltaTime, Space.Self);

            // After a strike the next mark is taken on the next step; the weapon does not go back
            // to the player between marks.
            if (Vector3.Distance(t.position, point) <= HitDistance)
            {
                Strike(player, target);
                ReturnMark.Remove(target);
                targetIndex++;
            }
        }

        /// <summary>
        /// Uses the item's own damage scaled by the config factor; e.g. 100 slash with a factor of
        /// 0.5 gives 50.
        /// </summary>
        private static void Strike(Player player, Character target)
        {
            ItemDrop drop = held.GetComponent<ItemDrop>();
            ItemDrop.ItemData item = drop != null ? drop.m_itemData : null;
            if (item == null) return;
            HitData.DamageTypes damage = item.GetDamage();
            damage.Modify(Plugin.ReturnDamageFactor.Value);
            // Players get no immediate stun but a delayed one that a parry can cancel; other
            // characters are stunned at once for the configured time.
            bool pvp = target is Player;
            Combat.Hit(player, target, damage, 30f, pvp ? 0f : Plugin.ReturnStunTime.Value,
                held.transform.position);
            if (pvp && target is Player)
                Plugin.Instance.StartCoroutine(StunUnlessParried(target, player.transform.forward));
            item.m_shared.m_hitEffect.Create(target.GetCenterPoint(), Quaternion.identity);
            NorseDemigods.Helper.PlaySoundEffect(NorseDemigods.Resources.SfxHeavyImpact, target.GetCenterPoint());
        }

        /// <summary>
        /// Puts the weapon back into returningWeapon and sets inReturnableAttack so the normal
        /// return brings it home; marks are dropped because steering is over.
        /// </summary>
        private static void Release()
        {
            returningWeapon.SetValue(null, held);
            inReturnableAttack?.SetValue(null, true);
            held = null;
            foreach (Character mark in marks) ReturnMark.Remove(mark);
            marks.Clear();
        }
    }

    // A glowing icy ring over a targeted enemy, gone once it has been hit.
    internal class ReturnMark : MonoBehaviour
    {
        /// <summary>
        /// Number of vertices in the looped ring.
        /// </summary>
        private const int Points = 24;
        private static readonly Color MarkColor = new Color(0.55f, 0.8f, 1f, 0.9f);
        private Character character;
        private LineRenderer ring;
        private Light glow;
        private float time;

        public static void Add(Character target)
        {
            // A character that already carries a mark gets no second one.
            if (target == null || target.GetComponent<ReturnMark>() != null) return;
            target.gameObject.AddComponent<ReturnMark>();
        }

        public static void Remove(Character target)
        {
            // Does nothing for a null target or one without a mark.
            ReturnMark mark = target != null ? target.GetComponent<ReturnMark>() : null;
            if (mark != null) Destroy(mark);
        }

        /// <summary>
        /// Both the ring and the light hang under the character's transform, so they follow it
        /// until OnDestroy removes them.
        /// </summary>
        private void Start()
        {
            character = GetComponent<Character>();
            ring = Combat.CreateLine(transform, "return_mark", Points);
            if (ring != null)
            {
                ring.loop = true;
                ring.startWidth = ring.endWidth = 0.06f;
                ring.startColor = ring.endColor = MarkColor;
            }
            GameObject lightObj = new GameObject("return_mark_light");
            lightObj.transform.SetParent(transform, false);
            glow = lightObj.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = MarkColor;
            glow.range = 2.5f;
            glow.shadows = LightShadows.None;
        }

        private void LateUpdate()
        {
            if (character == null || ring == null) return;
            time += Time.deltaTime;
            // The center sits 0.5 above the top point; intensity swings between 1 and 2, the
            // radius between 0.30 and 0.40, and the ring turns at 3 radians per second.
            Vector3 center = character.GetTopPoint() + Vector3.up * 0.5f;
            glow.transform.position = center;
            glow.intensity = 1.5f + Mathf.Sin(time * 20f) * 0.5f;
            float radius = 0.35f + Mathf.Sin(time * 6f) * 0.05f;
            for (int i = 0; i < Points; i++)
            {
                float angle = i * Mathf.PI * 2f / Points + time * 3f;
                // Icy flicker.
                float sway = UnityEngine.Random.Range(-0.04f, 0.04f);
                ring.SetPosition(i, center + new Vector3(Mathf.Cos(angle) * (radius + sway),
                    sway, Mathf.Sin(angle) * (radius + sway)));
            }
        }

        /// <summary>
        /// Destroys the ring's and light's own objects, which destroying this component alone would
        /// leave behind.
        /// </summary>
        private void OnDestroy()
        {
            if (ring != null) Destroy(ring.gameObject);
            if (glow != null) Destroy(glow.gameObject);
        }
    }
}
