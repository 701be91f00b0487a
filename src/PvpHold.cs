/*
 * Lets one player hold another in PvP. The holder calls Take, then Move repeatedly, then Drop.
 * Move writes the held body's place, relative to the holder, into the holder's own ZDO under a key
 * made from the victim's ID. Take and Drop broadcast an RPC that switches PvpHoldFx on the victim
 * for every peer, and on the victim's client sets the state read by Follow, the control lock and
 * the fall guard.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LoreAccurateDemigods;

/// <summary>One player holding another in PvP: the holder writes where the held body belongs,
/// the held player follows it, and on release is thrown and stunned for a moment.</summary>
internal static class PvpHold
{
    private const string          HoldRpc  = "LAD_PvpHold";
    // The held body's place is written at most ten times a second.
    private const float           SendInterval = 0.1f;

    /// <summary>
    /// Minimum move, in holder-local units, before a new place is written; it is compared squared,
    /// so 0.04 becomes 0.0016.
    /// </summary>
    private const float           SendDistance = 0.04f;
    /// <summary>
    /// Seconds a hold lasts on the victim's side before Follow lets go on its own.
    /// </summary>
    private const float           MaxHold  = 25f;
    /// <summary>
    /// Units per second the held body may travel toward its target.
    /// </summary>
    private const float           FollowSpeed = 80f;

    private static readonly AccessTools.FieldRef<Character, Rigidbody>     body    = AccessTools.FieldRefAccess<Character, Rigidbody>     ("m_body");
    // Reset while airborne so a throw ends without fall damage.
    private static readonly AccessTools.FieldRef<Character, float> maxAirAltitude = AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");

    private static Player  holder;   // whoever is holding the local player
    /// <summary>
    /// ZDO key under which the holder writes this player's place; key + 1 holds the rotation.
    /// </summary>
    private static int     holdKey;
    private static float   holdUntil;
    private static float   stunUntil;
    /// <summary>
    /// Per-victim send state on the holder's side, keyed by Key; Take clears both so the grab is
    /// written at once.
    /// </summary>
    private static readonly Dictionary<int, float>    nextSend = new();
    private static readonly Dictionary<int, Vector3>  lastSent = new();

    public static void RegisterRpc()
    {
        ZRoutedRpc.instance?.Register<ZDOID, ZDOID, bool, Vector3, float>(HoldRpc, RPC_Hold);
    }

    /// <summary>
    /// Multiplication binds tighter than XOR, so the user ID is scaled before the object ID is
    /// mixed in.
    /// </summary>
    private static int Key(ZDOID victim) => (int)victim.UserID * 397 ^ (int)victim.ID;

    /// <summary>The grab: writes the victim's current place and tells every peer that the hold has begun.</summary>
    public static void Take(Player self, Player victim)
    {
        nextSend.Remove(Key(victim.GetZDOID()));
        lastSent.Remove(Key(victim.GetZDOID()));
        Move(self, victim, victim.transform.position, victim.transform.rotation);
        ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, HoldRpc,
            self.GetZDOID(), victim.GetZDOID(), true, Vector3.zero, 0f);
    }

    /// <summary>Writes where the held body belongs, relative to the holder, at most ten times a
    /// second and only once it has moved far enough.</summary>
    public static void Move(Player self, Player victim, Vector3 position, Quaternion rotation)
    {
        int key = Key(victim.GetZDOID());
        // The time gate comes first and is renewed even when the distance check below skips the
        // write, so a near-still body is looked at no more than every 0.1 s.
        if (nextSend.TryGetValue(key, out float until) && Time.time < until) return;
        nextSend[key] = Time.time + SendInterval;
        // Stored relative to the holder so other peers can rebuild it from the holder's current
        // transform in Place.
        var local       = self.transform.InverseTransformPoint(position);
        if (lastSent.TryGetValue(key, out var last)
            && (local - last).sqrMagnitude < SendDistance * SendDistance)
            return;
        lastSent[key] = local;
        var nview = KvasirDisguise.nview(self);
        if (nview == null || !nview.IsValid()) return;
        nview.GetZDO().Set(key,     local);
        nview.GetZDO().Set(key + 1, rotation);
    }

    /// <summary>Locks the local player's controls for the given number of seconds.</summary>
    public static void Stun(float seconds)
    {
        stunUntil = Time.time + seconds;
    }

    public static void Drop(Player self, Player victim, Vector3 velocity, float stun)
    {
        ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, HoldRpc,
            self.GetZDOID(), victim.GetZDOID(), false, velocity, stun);
    }

    private static Player Find(ZDOID zdoid)
    {
        var instance = ZNetScene.instance?.FindInstance(zdoid);
        return instance ? instance.GetComponent<Player>() : null;
    }

    private static void RPC_Hold(long sender, ZDOID holderId, ZDOID victimId, bool on, Vector3 velocity, float stun)
    {
        var victim = Find(victimId);
        // Headless peers skip the hold entirely.
        if (victim == null || Plugin.Headless) return;
        var h = Find(holderId);
        // Every peer, the victim included, marks the body as held or free; a null holder on
        // release turns the effect off.
        PvpHoldFx.Get(victim).Set(on ? h : null, Key(victimId));
        if ((object)victim != Player.m_localPlayer) return;
        if (on)
        {
            holder   = h;
            holdKey  = Key(victimId);
            holdUntil = Time.time + MaxHold;
        }
        else
        {
            holder    = null;
            stunUntil = Time.time + stun;
            var b = body(victim);
            // The throw is the velocity sent with the release, put straight on the victim's
            // rigidbody, with the stun counted from the release.
            if (b != null) b.linearVelocity = velocity;
            Plugin.Instance.StartCoroutine(NoFallDamage(victim));
        }
    }

    private static IEnumerator NoFallDamage(Player player)
    {
        // Each frame the highest air point is pulled down to the current height, so landing
        // measures no drop; it stops on ground, in water, on death or after six seconds.
        float timeout = Time.time + 6f;
        while (player != null && !player.IsDead() && !player.IsOnGround() && !player.IsSwimming() && Time.time < timeout)
        {
            maxAirAltitude(player) = player.transform.position.y;
            yield return null;
        }
        if (player != null) maxAirAltitude(player) = player.transform.position.y;
    }

    /// <summary>Where the held body belongs according to the holder, or false if the holder has no valid net view.</summary>
    internal static bool Place(Player self, int key, out Vector3 position, out Quaternion rotation)
    {
        position = Vector3.zero;
        rotation = Quaternion.identity;
        var nv = self != null ? KvasirDisguise.nview(self) : null;
        if (nv == null || !nv.IsValid()) return false;
        // Falls back to the holder's origin and facing when nothing has been written under the key
        // yet.
        position = self.transform.TransformPoint(nv.GetZDO().GetVec3(key, Vector3.zero));
        rotation = nv.GetZDO().GetQuaternion(key + 1, self.transform.rotation);
        return true;
    }

    private static void Follow(Player self, float dt)
    {
        // Any of these ends the hold locally without waiting for a release RPC: holder or self
        // dead, MaxHold elapsed, or no readable place.
        if (holder == null || holder.IsDead() || self.IsDead() || Time.time >= holdUntil || !Place(holder, holdKey, out var target, out var rot))
        {
            holder = null;
            PvpHoldFx.Get(self).Set(null, 0);
            Plugin.Instance.StartCoroutine(NoFallDamage(self));
            return;
        }
        var b = body(self);
        if (b != null)
        {
            // With a fixed step of 0.02 s this moves at most 1.6 units a step, so a far target is
            // reached over several steps.
            b.position        = Vector3.MoveTowards(b.position, target, FollowSpeed * dt);
            b.rotation        = rot;
            // Zeroing velocity keeps the physics step from carrying the body away from the grip.
            b.linearVelocity  = Vector3.zero;
        }
        maxAirAltitude(self) = self.transform.position.y;
    }

    // Two players with PvP on are enemies unless they share a group.
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), typeof(Character), typeof(Character))]
    private static class BaseAI_IsEnemy_Patch
    {
        private static void Postfix(Character a, Character b, ref bool __result)
        {
            // Characters inside a gator form are swapped for their drivers before the player
            // checks.
            if (GatorForm.AnyInside) { a = GatorForm.Driver(a); b = GatorForm.Driver(b); }
            if (__result) return;
            if (a is not Player pa || b is not Player pb || pa == pb) return;
            if (!pa.IsPVPEnabled() || !pb.IsPVPEnabled()) return;
            var group = pa.GetGroup();
            // A player with no group is an enemy of every other PvP player; otherwise only of
            // players in a different group.
            __result = group.Length == 0 || group != pb.GetGroup();
        }
    }

    /// <summary>The follow runs after the character has taken its own step, so the body is held where the grip put it — not where its inputs last took it.</summary>
    internal static class Character_CustomFixedUpdate_Patch
    {
        internal static void Postfix(Character __instance)
        {
            if (holder != null && __instance is Player p && (object)p == Player.m_localPlayer)
                Follow(p, Time.fixedDeltaTime);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    private static class Player_SetControls_Patch
    {
        private static void Prefix(Player __instance, ref Vector3 movedir,
            ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold,
            ref bool block, ref bool blockHold, ref bool jump, ref bool crouch, ref bool dodge)
        {
            // While held or stunned every input is cleared before the game applies it.
            if ((holder != null || Time.time < stunUntil) && __instance == Player.m_localPlayer)
            {
                movedir = Vector3.zero;
                attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = jump = crouch = dodge = false;
            }
        }
    }

    [HarmonyPatch(typeof(Player), "OnDestroy")]
    private static class Player_OnDestroy_Patch
    {
        private static void Prefix(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
            {
                // Clears hold and stun so they do not carry over to a later local player.
                holder = null;
                stunUntil = 0;
            }
        }
    }
}

/// <summary>Seen by every other peer: the held body placed where the holder's grip lands, late in the frame so it keeps the place, with its collider off while held.</summary>
[DefaultExecutionOrder(9000)]
internal class PvpHoldFx : MonoBehaviour
{
    private static readonly AccessTools.FieldRef<Character, CapsuleCollider> capsule = AccessTools.FieldRefAccess<Character, CapsuleCollider>("m_collider");

    private Player player;
    private Player holder;
    private int    key;

    public static PvpHoldFx Get(Player player)
    {
        var f = player.GetComponent<PvpHoldFx>();
        return f != null ? f : player.gameObject.AddComponent<PvpHoldFx>();
    }

    private void Awake() => player = GetComponent<Player>();

    public void Set(Player self, int holdKey)
    {
        holder = self;
        key    = holdKey;
        // LateUpdate runs only while a holder is set, and the collider is off for exactly that
        // time.
        enabled = self != null;
        var c = capsule(player);
        if (c != null) c.enabled = self == null;
    }

    private void LateUpdate()
    {
        if (holder == null || player.IsDead()) { Set(null, 0); return; }
        // The owner moves its own body through Follow, so only other peers place it here.
        if (player.IsOwner()) return;
        // The high execution order runs this after scripts with a lower order, so the written
        // place is the one drawn.
        if (PvpHold.Place(holder, key, out var pos, out var rot))
            transform.SetPositionAndRotation(pos, rot);
    }

    private void OnDestroy()
    {
        var c = capsule(player);
        if (c != null) c.enabled = true;
    }
}
