/*
 * Njord's guarded common attack becomes one of three tentacle blows, picked by
 * NjordTentacleShield.HitsTaken: a slam, a sweep, or a kick that arms three frost charges. A
 * Harmony prefix on Humanoid.StartAttack sends the local player's attack to TryStrike, which
 * checks strike lock, shield break and cooldown, starts the blow, broadcasts its kind by RPC for
 * the visuals, and runs a delayed coroutine that deals the damage. Once charged, common attacks go
 * through the normal swing, and the postfix spends one charge per swing that actually starts. Each
 * spend opens a short window in which Character.Damage adds frost to his hits; the last spend
 * starts the frost cooldown. All state is static and belongs to the local player only.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using NorseDemigods;
using UnityEngine;
using Resources = NorseDemigods.Resources;

namespace LoreAccurateDemigods;

// Njord's tentacle blows while he guards: first the heavy down-slam, then a sweep, then a
// forward kick that opens the frost window, in which his next common attacks carry extra frost.
internal static class NjordTentacles
{
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    private static class Humanoid_StartAttack_Patch
    {
        /// <summary>
        /// High priority lets this prefix decide before lower-priority patches on StartAttack.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        private static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
        {
            // Only the local player's attacks are rerouted; other characters run the original
            // method untouched.
            if (__instance != Player.m_localPlayer) return true;
            if (NjordLeap.Busy || NjordTornado.Riding || NjordBubble.Active || NjordSwing.Active)
            { __result = false; return false; } // his own act holds the arm — the swing will not begin
            // Cleared here as well as in Player.Update, so a release seen on this call takes
            // effect at once.
            if (NjordTentacles.awaitRelease && !ZInput.GetButton("Attack"))
                NjordTentacles.awaitRelease = false; // release rearms the swing
            if (Time.time < NjordTentacles.strikeEnd || NjordTentacles.awaitRelease) // anywhere until the release: no matter how the hold ran out
            {
                // Zeroing the private queued-attack timer drops any buffered press, so the game
                // won't replay it once the lock ends.
                queuedAttackTimer((Player)__instance) = 0f;
                __result = false; // no queued swing may burst out once the attack ends
                return false;
            }
            // Secondary attacks, and any common attack HandlesAttack rejects, including every
            // swing while frost charges remain, run the game's own StartAttack.
            if (secondaryAttack || !NjordTentacles.HandlesAttack((Player)__instance)) return true;
            NjordTentacles.TryStrike((Player)__instance);
            queuedAttackTimer((Player)__instance) = 0f;
            __result = false; // the common attack becomes a tentacle stroke; no swing fires behind it
            return false;
        }

        /// <summary>
        /// Harmony runs this postfix even when the prefix skipped the original, but __result is
        /// then false, so only a real swing spends a charge.
        /// </summary>
        private static void Postfix(Humanoid __instance, bool __result)
        {
            if (__result && NjordTentacles.frostCharges > 0 && __instance == Player.m_localPlayer)
                NjordTentacles.SpendFrost((Player)__instance);
        }
    }

    private const string RpcName = "LAD_Tentacles";
    public const int KindSlam = 0, KindSweep = 1, KindKick = 2;
    private const float HeavyRadius = 4.5f, SweepRadius = 3.2f, SweepPush = 55f, FrostWindow = 1.4f;
    private static List<EffectList>? slamEffects;
    /// <summary>
    /// Writable reference to Player's private m_queuedAttackTimer, used to clear a buffered attack.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, float> queuedAttackTimer =
        AccessTools.FieldRefAccess<Player, float>("m_queuedAttackTimer");
    /// <summary>
    /// All Time.time stamps: cooldownUntil ends the cooldown, strikeEnd ends the lock on new blows
    /// and swings, nextCooldownMessage throttles refusal messages.
    /// </summary>
    private static float cooldownUntil, strikeEnd, nextCooldownMessage;
    private static float cooldownTotal = 1f; // the interval the cooldown in course was started under

    /// <summary>
    /// While held, the full total is reported as remaining, since the cooldown has not started yet.
    /// </summary>
    public static float CooldownLeft => held ? CooldownTotal : Mathf.Max(0f, cooldownUntil - Time.time);
    public static float CooldownTotal => held ? Mathf.Max(1f, heldCooldown) : Mathf.Max(1f, cooldownTotal);
    public static bool Held => held;
    public static int FrostCharges => frostCharges;
    /// <summary>
    /// True during a blow, while frost charges remain, or while the cooldown is held.
    /// </summary>
    public static bool Busy => Time.time < strikeEnd || frostCharges > 0 || held;

    // while held, the tentacle cooldown waits; it starts once the hold is let go
    public static void HoldCooldown() => held = true;
    /// <summary>
    /// Does nothing unless a hold is active; otherwise it starts the cooldown owed in heldCooldown.
    /// </summary>
    public static void EndCooldown()
    {
        if (!held) return;
        held = false;
        StartCooldown(heldCooldown);
    }

    /// <summary>
    /// The stored total is clamped to at least 1 for CooldownLeft and CooldownTotal, but the end
    /// time uses the raw seconds: StartCooldown(0.5) reports a total of 1 yet ends 0.5 s later.
    /// </summary>
    private static void StartCooldown(float seconds)
    {
        cooldownTotal = Mathf.Max(1f, seconds);
        cooldownUntil = Time.time + seconds;
    }

    private static float heldCooldown; // the tentacle cooldown a held shield still owes — runs when it lets go
    private static bool held; // the cooldown waits until EndCooldown

    // ---- the frost window ----
    private static int frostCharges; // common attacks that still carry frost
    private static bool awaitRelease; // the held button must come up before any swing may fire
    private static float frostHitUntil; // until this moment, a hit he deals frosts the soul
    private const float KickRadius = 2.2f, KickDamage = 0.5f, KickBack = 7f, KickUp = 4.5f;

    // the third blow: a forward kick that opens the frost window. Each of the next common
    // attacks adds frost to the hits he deals shortly after it; once they are spent, the
    // frost cooldown runs before the cycle begins again
    private static void FreezeArms(Player player)
    {
        // Three charges: the next three common swings that start each spend one through
        // SpendFrost.
        frostCharges = 3;
        // Mathf.Max gives 0.75 s, the time blows and swings stay locked.
        strikeEnd = Time.time + Mathf.Max(0.75f, 0.65f); // the windup: the arm rises before it opens
        awaitRelease = true; // the held button may not queue the swing behind it
        Publish(player);
        Broadcast(player, KindKick);
        Helper.PlaySoundEffect(Resources.SfxWoosh2, player.transform);
        player.Message(MessageHud.MessageType.TopLeft, Loc.T("lad_frost_arms_on"));
        // No cooldown starts here; it starts only when SpendFrost uses up the last charge.
        Plugin.Instance.StartCoroutine(KickImpact(player));
    }
    // a forward kick: the frost-window opener, struck on the present button
    private static System.Collections.IEnumerator KickImpact(Player player)
    {
        // Damage lands 0.22 s after the press; a player who is gone or dead by then deals nothing.
        yield return new WaitForSeconds(0.22f);
        if (player == null || player.IsDead()) yield break;
        Vector3 here = player.transform.position, fwd = player.transform.forward;
        // Flattening keeps the kick point and the push level even when he faces up or down.
        fwd.y = 0f; fwd.Normalize();
        Vector3 spot = here + fwd * 1.25f;
        // Half the tentacle damage: base 40 and 10 per level at level 2 gives (40 + 20) × 0.5 = 30
        // blunt.
        float blunt = (Plugin.TentacleDamage.Value + Plugin.TentacleDamagePerLevel.Value * Plugin.DemigodLevel(player)) * KickDamage; // a lighter stroke than the tentacle
        foreach (Character foe in Combat.FindEnemies(player, spot + Vector3.up * 0.6f, KickRadius))
        {
            Combat.Hit(player, foe, new HitData.DamageTypes { m_blunt = blunt }, 35f, 0f, here);
        }
        // Radius 2.2 × 0.8 = 1.76 around the kick point, with half the area damage.
        Combat.DamageEnvironment(player, spot, KickRadius * 0.8f, Plugin.TentacleAreaDamage.Value * 0.5f);
        SlamEffect(spot, player.transform.rotation); DustCloud.Spawn(spot, 1.8f); CameraShake.Add(spot, 15f, 0.3f);
        // The impulse points against his facing, so he moves backward and up, away from the foes
        // he just hit.
        player.ForceJump(-fwd * KickBack + Vector3.up * KickUp, false); // he springs back and up off the kick
    }

    // ---- the frost charges on the network ------------------------------------------
    // The count of frost charges is published on the player's ZDO whenever it changes,
    // so other clients can read it back and show the arms.
    internal static readonly int FrostArmsKey = "lad_frost_arms".GetStableHashCode();

    private static void Publish(Player player)
    {
        // publishedCharges caches the last written value, so the ZDO is written only on change; -1
        // forces the next write after a reset.
        if (frostCharges == publishedCharges) return;
        ZNetView nview = KvasirDisguise.nview(player);
        // Without a valid view the cache is left alone, so a later call tries the write again.
        if (nview == null || !nview.IsValid()) return;
        publishedCharges = frostCharges;
        nview.GetZDO().Set(FrostArmsKey, frostCharges);
    }

    private static void SpendFrost(Player player)
    {
        frostCharges--;
        // Each spent charge opens a 1.4 s window, measured from the swing's start, in which his
        // hits gain frost.
        frostHitUntil = Time.time + FrostWindow;
        // Clamping at 0 keeps the count from going negative, and the frost cooldown replaces the
        // one started by the blow.
        if (frostCharges <= 0) { frostCharges = 0; StartCooldown(Plugin.TentacleFrostCooldown.Value); } // a few seconds cold before the cycle restarts
        Publish(player);
    }

    private static int publishedCharges = -1;

    // the impact effects of a troll's slam, borrowed for the tentacle blows; a stone hit if none are found
    internal static void SlamEffect(Vector3 position, Quaternion rotation)
    {
        // Looked up once and cached; an empty result is cached too, so from then on every call
        // uses the stone-hit fallback.
        if (slamEffects == null) slamEffects = FindTrollSlamEffects();
        if (slamEffects.Count == 0)
        {
            Helper.DestroyFx(Helper.SpawnGameObject(Resources.FxStoneHit, position, Quaternion.identity), false, false);
            return;
        }
        foreach (EffectList effects in slamEffects)
            effects.Create(position, rotation);
    }

    private static List<EffectList> FindTrollSlamEffects()
    {
        List<EffectList> found = new List<EffectList>();
        // Before ZNetScene exists no prefab is found and the empty list is returned.
        GameObject troll = ZNetScene.instance?.GetPrefab("Troll");
        Humanoid humanoid = troll != null ? troll.GetComponent<Humanoid>() : null;
        if ((object)humanoid == null || humanoid.m_defaultItems == null) return found;
        foreach (GameObject item in humanoid.m_defaultItems)
        {
            // Only default items whose name contains "slam" are examined; the loop ends at the
            // first one with shared data.
            ItemDrop drop = item != null && item.name.ToLowerInvariant().Contains("slam") ? item.GetComponent<ItemDrop>() : null;
            ItemDrop.ItemData.SharedData shared = (object)drop == null ? null : drop.m_itemData?.m_shared;
            if (shared == null) continue;
            // Up to four effect lists: the item's own trigger and terrain effects, and its
            // attack's; empty or repeated lists are skipped.
            foreach (EffectList effects in new EffectList[] { shared.m_triggerEffect, shared.m_hitTerrainEffect, shared.m_attack?.m_triggerEffect, shared.m_attack?.m_hitTerrainEffect })
            {
                if (effects?.m_effectPrefabs != null && effects.m_effectPrefabs.Length != 0 && !found.Contains(effects))
                    found.Add(effects);
            }
            break;
        }
        return found;
    }

    [HarmonyPatch(typeof(Player), "OnDestroy")] // the local player's tentacle state resets with him
    private static class Player_OnDestroy_Patch
    {
        private static void Prefix(Player __instance)
        {
            // Resets the blow lock, frost charges, release latch and hold so a new character
            // starts clean; cooldown times are kept.
            if (__instance == Player.m_localPlayer) { frostCharges = 0; awaitRelease = false; publishedCharges = -1; strikeEnd = 0f; held = false; }
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    private static class Character_Damage_Patch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            // Runs only inside the frost window, and never when the local player is the one being
            // damaged.
            if (Time.time >= frostHitUntil || hit == null || __instance == Player.m_localPlayer) return;
            Player me = Player.m_localPlayer;
            if (me == null || hit.GetAttacker() != me) return;
            float total = hit.m_damage.GetTotalDamage();
            // Frost scales with the hit's total damage: a 50-damage hit with a bonus of 0.5 gains
            // 25 frost. Any hit he lands in the window counts, not only the swing.
            if (total > 0f) hit.m_damage.m_frost += total * Plugin.TentacleFrostBonus.Value;
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    private static class Player_Update_Patch // the held button's release is the latch's only way out
    {
        private static void Postfix(Player __instance)
        {
            // StartAttack may not be called while the button is up, so this per-frame check is
            // what clears the latch.
            if (awaitRelease && __instance == Player.m_localPlayer && !ZInput.GetButton("Attack")) awaitRelease = false;
        }
    }

    // tells every client which blow to show
    private static void Broadcast(Player player, int kind)
    {
        // Routed to every client, including this one; without a routed RPC instance the handler
        // runs locally so the effect still shows.
        if (ZRoutedRpc.instance != null)
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, player.GetZDOID(), kind);
        else RPC_Tentacles(0L, player.GetZDOID(), kind);
    }

    public static void RegisterRpc()
    {
        // Does nothing if ZRoutedRpc.instance is not yet created, so it has to be called after it
        // exists.
        ZRoutedRpc.instance?.Register<ZDOID, int>(RpcName, RPC_Tentacles);
    }

    // kind 1: a sweep — the second tentacle;
    // kind 2: a frost kick — the opener of the frost window
    private static void RPC_Tentacles(long sender, ZDOID playerId, int kind)
    {
        GameObject go = ZNetScene.instance?.FindInstance(playerId);
        // Runs on every client; a player not loaded here, or an object without a Player, is
        // ignored.
        if (go == null || !go.TryGetComponent<Player>(out Player player)) return;
        // The shield effect is fetched before the blow is added; only the slam's TentacleFx takes
        // it over, but every kind calls HandOver on it.
        TentacleShieldFx old = go.GetComponent<TentacleShieldFx>();
        if (kind == KindSweep)
            go.gameObject.AddComponent<TentacleSweepFx>();
        else if (kind == KindKick)
            go.gameObject.AddComponent<LowerKickFx>(); // the opener, the frost window's mark
        else
        {
            // kind 0: a heavy blow — the down-slam
            TentacleFx fx = go.gameObject.AddComponent<TentacleFx>();
            fx.Heavy();
            fx.TakeOver(old);
        }
        // the shield's arm hands over to the blow
        old?.HandOver();
    }

    public static bool Wet(Player player) => player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet);

    // Njord's common attack while he holds his shield — this is where the blow happens, on his
    // present button, the same instant the wind-up broadcast goes out
    private static bool HandlesAttack(Player player)
    {
        // Requires Njord, blocking, no tentacle shield up, and no frost charges left; during the
        // frost window the normal swing happens.
        return Plugin.IsGod(player, "Njord") && player.IsBlocking() && !NjordTentacleShield.HasShield(player) && frostCharges <= 0;
    }

    private static void TryStrike(Player player)
    {
        // While a blow is still running the press is ignored without a message.
        if (Time.time < strikeEnd) return;
        if (NjordTentacleShield.BrokenLeft > 0f)
        {
            // The shield break is checked before the cooldown, so that message takes priority.
            Refuse(player, Loc.T("lad_tshield_broken", Mathf.CeilToInt(NjordTentacleShield.BrokenLeft))); return;
        }
        if (held || Time.time < cooldownUntil || NjordLeap.Busy)
        {
            Refuse(player, Loc.T("lad_cd_tentacles", Mathf.CeilToInt(CooldownLeft))); return;
        }

        // NjordTentacleShield.HitsTaken picks the blow: 0 gives a slam, 1 a sweep, 2 or more the
        // frost kick.
        int blows = 3 - NjordTentacleShield.HitsTaken;
        if (blows >= 3) Slam(player);
        else if (blows == 2) Sweep(player);
        else FreezeArms(player);
    }

    private static void Refuse(Player player, string text)
    {
        // At most one refusal message per second, however often the button is pressed.
        if (Time.time >= nextCooldownMessage)
        {
            nextCooldownMessage = Time.time + 1f;
            player.Message(MessageHud.MessageType.TopLeft, text);
        }
    }

    private static void Slam(Player player)
    {
        // Locks new blows for 1.391 s; the damage lands at 0.832 s, inside that lock.
        strikeEnd = Time.time + 1.391f;
        StartCooldown(Plugin.TentacleCooldown.Value);
        Broadcast(player, KindSlam);
        Helper.PlaySoundEffect(Resources.SfxWoosh5, player.transform);
        Plugin.Instance.StartCoroutine(SlamImpact(player));
    }

    // the heavy blow: every foe in reach in front of him is struck and stunned, and the ground
    // where the tentacle falls takes the same force
    private static System.Collections.IEnumerator SlamImpact(Player player)
    {
        // the wind-up is baked into the authored anim — the blow falls partway through it
        yield return new WaitForSeconds(0.832f);
        if (player == null || player.IsDead()) yield break;

        float ahead = 4.75f;
        // The strike point is 4.75 ahead and 0.8 up; enemies within 4.5 of it are hit and stunned
        // for TentacleStunTime.
        Vector3 hit = player.transform.position + player.transform.forward * ahead + Vector3.up * 0.8f;
        float dmg = Plugin.TentacleDamage.Value + Plugin.TentacleDamagePerLevel.Value * Plugin.DemigodLevel(player);
        foreach (Character target in Combat.FindEnemies(player, hit, HeavyRadius))
            Combat.Hit(player, target, dmg, 0f, 80f, Plugin.TentacleStunTime.Value);
        Vector3 spot = player.transform.position + player.transform.forward * ahead;
        // The ground point sits at foot height under the strike point.
        Combat.DamageEnvironment(player, spot, HeavyRadius, Plugin.TentacleAreaDamage.Value); // the same force on rock as on flesh
        SlamEffect(spot, player.transform.rotation);
        Helper.PlaySoundEffect(Resources.SfxHeavyImpact, spot);

        // while the attack is still held and Njord is wet, the tentacle got a grip — the hold
        // turns into the harpoon leap, and the tentacle cooldown waits until it is over
        if (ZInput.GetButton("Attack") && Wet(player))
        {
            // Stores the cooldown owed for HoldCooldown and EndCooldown to start later; the
            // cooldown started in Slam stays as it is.
            heldCooldown = Plugin.TentacleCooldown.Value;
            NjordLeap.StartCharge(player);
        }
    }

    // the second blow — a sweep
    private static void Sweep(Player player)
    {
        // A shorter 0.75 s lock and its own cooldown; damage lands 0.36 s in.
        strikeEnd = Time.time + 0.75f;
        StartCooldown(Plugin.TentacleSweepCooldown.Value);
        Broadcast(player, KindSweep);
        Helper.PlaySoundEffect(Resources.SfxWoosh2, player.transform);
        Plugin.Instance.StartCoroutine(SweepImpact(player));
    }

    // the sweep strikes the foes around him, all but those behind his back, and pushes them away
    private static System.Collections.IEnumerator SweepImpact(Player player)
    {
        yield return new WaitForSeconds(0.36f);
        if (player == null || player.IsDead()) yield break;

        Vector3 here = player.transform.position;
        Vector3 fwd = player.transform.forward, spot = here + fwd * 1.5f;
        // The tentacle damage scaled by TentacleSweepDamage.
        float dmg = (Plugin.TentacleDamage.Value + Plugin.TentacleDamagePerLevel.Value * Plugin.DemigodLevel(player)) * Plugin.TentacleSweepDamage.Value;
        foreach (Character target in Combat.FindEnemies(player, here + Vector3.up * 0.8f, SweepRadius))
        {
            Vector3 away = target.transform.position - here; away.y = 0f;
            // Foes more than about 101° off his facing (dot below -0.2) are skipped; one closer
            // than 0.1 m has no usable direction and is always hit.
            if (away.sqrMagnitude > 0.01f && Vector3.Dot(away.normalized, fwd) < -0.2f) continue;
            HitData.DamageTypes types = default; types.m_blunt = dmg;
            // Blunt damage with a push of 55, measured from his position, so foes are driven
            // outward.
            Combat.Hit(player, target, types, SweepPush, 0f, here);
        }
        // Centered 1.5 ahead with radius 3.2 × 0.8 = 2.56 and half the area damage.
        Combat.DamageEnvironment(player, spot, SweepRadius * 0.8f, Plugin.TentacleAreaDamage.Value * 0.5f); // debris slides with the wave
        Helper.PlaySoundEffect(Resources.SfxWoosh5, here);
        CameraShake.Add(here, 15f, 0.25f);
    }

}
