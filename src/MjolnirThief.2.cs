/*
 * Makes one hammer item behave differently for anyone who is not Thor. Harmony postfixes on the
 * local player's update, on item weight and on container changes drive all of it. On each update,
 * the local player's client swaps the item's shared attacks between Thor's shape and the sledge's
 * twice a second and reports carried hammers to their crafters. It then drains stamina while a
 * non-Thor player holds the hammer or has answered a call, and drops it once stamina runs out.
 * Calls, answers, drops and takings travel between clients as routed RPCs. Remember must run
 * first: Shape and the weight patch do nothing while shared is null.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace LoreAccurateDemigods;

/// <summary>Mjölnir in hands other than Thor's: it weighs on its bearer, drains their
/// stamina and falls when they are spent. Thor can call it and is told where it fell.</summary>
internal static class MjolnirThief
{
    /// <summary>
    /// Holds items already reported to their crafter through TakenRpc. Drop removes an item from
    /// it, and the local player's destruction clears it, so an item is reported again only after
    /// leaving the set.
    /// </summary>
    private static readonly HashSet<ItemDrop.ItemData> announced = new HashSet<ItemDrop.ItemData>();
    /// <summary>
    /// -100 keeps Waiting false and NoAnswer's three-second window closed until Call stamps a real
    /// time.
    /// </summary>
    private static float callAt = -100f;

    private const string CallRpc = "LAD_MjolnirCall";
    private const string HeldRpc = "LAD_MjolnirHeld";
    private const string DroppedRpc = "LAD_MjolnirDropped";
    private const string TakenRpc = "LAD_MjolnirTaken";
    /// <summary>
    /// Weight per stack unit for anyone but Thor, so a stack of 2 weighs 1000.
    /// </summary>
    public const float OthersWeight = 500f;
    /// <summary>
    /// Drains are per second and scaled by deltaTime: at 60 fps, holding costs 0.25 stamina a frame
    /// and an answered call costs 0.5.
    /// </summary>
    private const float HoldDrain = 15f;
    private const float CallDrain = 30f;

    // Thor wields the hammer with its own attacks; in anyone else's hands it takes
    // the shape of the iron sledge.
    private static ItemDrop.ItemData.SharedData shared;
    private static Attack thorAttack;
    private static Attack thorSecondary;
    private static ItemDrop.ItemData.ItemType thorType;
    private static Attack sledgeAttack;
    private static Attack sledgeSecondary;
    private static bool sledgeShape;
    /// <summary>
    /// Thor's player ID, set when this client answered a call. While it is nonzero, Update drains
    /// at CallDrain even if the hammer is only in the bag.
    /// </summary>
    private static long calledBy;
    /// <summary>
    /// Throttles Shape and Announce to once every 0.5 seconds.
    /// </summary>
    private static float nextTick;
    private static bool answered;

    public static void RegisterRpc()
    {
        // The names must match those used by InvokeRoutedRPC below. With no routed RPC instance,
        // registration is skipped.
        ZRoutedRpc.instance?.Register<long>(CallRpc, RPC_Call);
        ZRoutedRpc.instance?.Register<long>(HeldRpc, RPC_Held);
        ZRoutedRpc.instance?.Register<long, ZDOID, Vector3>(DroppedRpc, RPC_Dropped);
        ZRoutedRpc.instance?.Register<long>(TakenRpc, RPC_Taken);
    }

    /// <summary>Remembers Thor's shape of the hammer and the sledge's.</summary>
    public static void Remember(ItemDrop.ItemData.SharedData data)
    {
        shared = data;
        thorType = data.m_itemType;
        thorAttack = data.m_attack;
        thorSecondary = data.m_secondaryAttack;
        var sledge = PrefabManager.Instance.GetPrefab("SledgeIron");
        // If the sledge prefab or its item data is missing, the sledge attacks stay null and Shape
        // never changes anything.
        var sledgeShared = sledge != null
            ? sledge.GetComponent<ItemDrop>()?.m_itemData?.m_shared
            : null;
        if (sledgeShared != null)
        {
            sledgeAttack = sledgeShared.m_attack.Clone();
            sledgeSecondary = sledgeShared.m_secondaryAttack.Clone();
        }
    }

    private static bool IsWhole(ItemDrop.ItemData item) =>
        GodItems.IsItem(item, "ThorMjolnir");

    private static ItemDrop.ItemData FindWhole(Player player, long crafter)
    {
        foreach (var item in player.GetInventory().GetAllItems())
        {
            // A crafter of 0 matches any hammer. Otherwise it matches hammers made by that player
            // or ones with no crafter recorded.
            if (IsWhole(item) && (crafter == 0L || item.m_crafterID == crafter || item.m_crafterID == 0L))
                return item;
        }
        return null;
    }

    // ---- call & tear ----

    public static void Call(Player thor)
    {
        callAt = Time.time;
        answered = false;
        // Target 0 sends the call to every peer, and each peer's RPC_Call decides whether it
        // answers.
        ZRoutedRpc.instance?.InvokeRoutedRPC(0L, CallRpc, thor.GetPlayerID());
        Plugin.Instance.StartCoroutine(NoAnswer(thor));
    }

    private static System.Collections.IEnumerator NoAnswer(Player thor)
    {
        yield return new WaitForSeconds(2f);
        // Within the 3-second window, RPC_Dropped resetting callAt silences this message even when
        // no Held answer came.
        if (!answered && thor != null && Time.time - callAt < 3f)
            thor.Message(MessageHud.MessageType.Center, Loc.T("lad_mjolnir_silent"));
    }

    /// <summary>True while an answered call is still recent.</summary>
    public static bool Waiting => Time.time - callAt < 90f && answered;

    private static void RPC_Held(long sender, long thorId)
    {
        var me = Player.m_localPlayer;
        if (me != null && me.GetPlayerID() == thorId)
        {
            answered = true;
            me.Message(MessageHud.MessageType.Center, Loc.T("lad_mjolnir_held"));
        }
    }

    private static void RPC_Dropped(long sender, long thorId, ZDOID id, Vector3 position)
    {
        var me = Player.m_localPlayer;
        if (me == null || me.GetPlayerID() != thorId) return;
        // Read before callAt is reset, because the reset makes Waiting false.
        bool was = Waiting;
        callAt = -100f;
        ThorMjolnir.RemoteDropped(me, id, position, was);
    }

    private static void RPC_Taken(long sender, long thorId)
    {
        var me = Player.m_localPlayer;
        if (me != null && me.GetPlayerID() == thorId)
            ThorMjolnir.RemoteTaken(me);
    }

    private static void RPC_Call(long sender, long thorId)
    {
        var me = Player.m_localPlayer;
        // Thor's own client stays silent, as does any client without a matching hammer. An answer
        // sets calledBy, which starts the heavier drain in Update.
        if (me == null || me.GetPlayerID() == thorId || FindWhole(me, thorId) == null) return;
        calledBy = thorId;
        ZRoutedRpc.instance?.InvokeRoutedRPC(0L, HeldRpc, thorId);
        me.Message(MessageHud.MessageType.Center, Loc.T("lad_mjolnir_tears"));
    }

    // ---- the hand that catches it ----
    private static bool LocalIsThor(Player player) => Plugin.IsGod(player, "Thor");

    private static void Update(Player player)
    {
        bool thor = LocalIsThor(player);
        if (Time.time >= nextTick)
        {
            nextTick = Time.time + 0.5f;
            Shape(player, thor);
            // Only non-Thor carriers announce, so Thor holding his own hammer sends no TakenRpc.
            if (!thor) Announce(player);
        }

        // Thor, or a dead player, is never drained, and any pending call is dropped.
        if (thor || player.IsDead())
        {
            calledBy = 0L;
            return;
        }

        var held = IsWhole(player.RightItem) ? player.RightItem : null;
        var called = calledBy != 0L ? FindWhole(player, calledBy) : null;
        // The call ends when the called hammer has left the inventory.
        if (calledBy != 0L && called == null) calledBy = 0L;
        if (held == null && called == null) return;

        player.UseStamina((called != null ? CallDrain : HoldDrain) * Time.deltaTime);
        if (player.GetStamina() <= 0.5f)
        {
            var item = called ?? held;
            // Without a call, the item's crafter is told. A crafter of 0 makes Told send nothing.
            long thorId = calledBy != 0L ? calledBy : item.m_crafterID;
            calledBy = 0L;
            Drop(player, item, thorId);
            player.Message(MessageHud.MessageType.Center, Loc.T("lad_mjolnir_slips"));
        }
    }

    // ---- the drop ----
    public static void Drop(Player player, ItemDrop.ItemData item, long thorId)
    {
        // The hammer is unequipped before it is removed from the inventory, then spawned 0.8
        // forward and 0.8 up from the player.
        player.UnequipItem(item, false);
        player.GetInventory().RemoveItem(item);
        announced.Remove(item);
        var pos = player.transform.position + player.transform.forward * 0.8f + Vector3.up * 0.8f;
        var drop = ItemDrop.DropItem(item, 1, pos, Quaternion.identity);
        if (drop == null) return;

        GodItems.StandUpright(drop);
        Told(drop, thorId);
    }

    /// <summary>Tells the hammer's owner that it is on the ground, and where.</summary>
    private static void Told(ItemDrop drop, long thorId)
    {
        var view = drop.GetComponent<ZNetView>();
        // Without a valid network view there is no ZDO id to send, so Thor gets no position.
        if (thorId == 0L || view == null || !view.IsValid()) return;
        ZRoutedRpc.instance?.InvokeRoutedRPC(
            0L, DroppedRpc, thorId, view.GetZDO().m_uid, drop.transform.position);
    }

    /// <summary>Tells each owner, once per item, that this player now carries their hammer.</summary>
    private static void Announce(Player player)
    {
        foreach (var item in player.GetInventory().GetAllItems())
        {
            // HashSet.Add returns false for an item already announced, which skips it.
            if (!IsWhole(item) || item.m_crafterID == 0L || !announced.Add(item)) continue;
            ZRoutedRpc.instance?.InvokeRoutedRPC(0L, TakenRpc, item.m_crafterID);
        }
    }

    private static void Shape(Player playerRef, bool thor)
    {
        // Nothing changes before Remember has run or when the sledge data is missing. For the
        // first 30 seconds after a level load, a player with no god name also leaves the shape
        // alone.
        if (shared == null || sledgeAttack == null ||
            (Plugin.GodName(playerRef) == null && Time.timeSinceLevelLoad < 30f)) return;
        bool sledge = !thor;
        // The swap runs only when the wanted shape differs from the current one. sledgeShape
        // starts false, meaning Thor's shape.
        if (sledge == sledgeShape) return;
        // The hammer is taken out of the right hand before its type and attacks change under it.
        if (IsWhole(playerRef.RightItem))
            playerRef.UnequipItem(playerRef.RightItem, false);
        sledgeShape = sledge;
        shared.m_itemType = sledge
            ? ItemDrop.ItemData.ItemType.TwoHandedWeapon
            : thorType;
        shared.m_attack = sledge ? sledgeAttack : thorAttack;
        shared.m_secondaryAttack = sledge ? sledgeSecondary : thorSecondary;
    }

    [HarmonyPatch(typeof(Player), "Update")]
    private static class Player_Update_Patch
    {
        private static void Postfix(Player __instance)
        {
            // Only the local player's own instance runs the logic, so remote player objects never
            // drain or drop.
            if (__instance != Player.m_localPlayer) return;
            MjolnirThief.Update(__instance);
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetWeight")]
    private static class ItemData_GetWeight_Patch
    {
        private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            // Items are matched by their shared data reference, so every instance of the hammer is
            // weighed here. Thor sees 0 and everyone else sees 500 per unit.
            if (shared != null && __instance.m_shared == shared)
            {
                var player = Player.m_localPlayer;
                __result = player != null && MjolnirThief.LocalIsThor(player)
                    ? 0f
                    : OthersWeight * __instance.m_stack;
            }
        }
    }

    /// <summary>A chest holds no Mjölnir: a stored one is set on the ground beside it,
    /// or between the chest and a nearby player.</summary>
    [HarmonyPatch(typeof(Container), "OnContainerChanged")]
    private static class Container_OnContainerChanged_Patch
    {
        /// <summary>
        /// RemoveItem raises OnContainerChanged again. This flag stops that nested call from
        /// rescanning the container mid-loop.
        /// </summary>
        private static bool busy;

        private static void Postfix(Container __instance)
        {
            if (busy) return;
            var inv = __instance.GetInventory();
            var view = __instance.GetComponent<ZNetView>();
            // Only the container's owner drops the hammers, so a single client spawns them.
            if (inv == null || view == null || !view.IsValid() || !view.IsOwner()) return;

            List<ItemDrop.ItemData> found = null;
            foreach (var item in inv.GetAllItems())
            {
                // IsMjolnir selects what is ejected, while the check further down limits owner
                // messages to whole hammers.
                if (GodItems.IsMjolnir(item)) (found ??= new List<ItemDrop.ItemData>()).Add(item);
            }
            if (found == null) return;

            Vector3 at = __instance.transform.position + __instance.transform.forward * 1f
                         + Vector3.up;
            var playerRef = Player.m_localPlayer;
            if (playerRef != null && Vector3.Distance(playerRef.transform.position,
                    __instance.transform.position) < 10f)
            {
                // A player within 10 m gets the hammer at the midpoint, raised 1 m. A player 6 m
                // away gets it 3 m from the chest.
                at = Vector3.Lerp(__instance.transform.position, playerRef.transform.position, 0.5f) + Vector3.up;
                playerRef.Message(MessageHud.MessageType.Center, Loc.T("lad_mjolnir_chest"));
            }

            foreach (var item in found)
            {
                busy = true;
                bool removed;
                try { removed = inv.RemoveItem(item); }
                finally { busy = false; }
                // An item that could not be removed is not dropped, so it is never duplicated on
                // the ground.
                if (!removed) continue;
                var drop = ItemDrop.DropItem(item, 1, at, Quaternion.identity);
                if (drop == null) continue;
                GodItems.StandUpright(drop);
                if (IsWhole(item)) Told(drop, item.m_crafterID);
            }
        }
    }

    /// <summary>Clears the pending call and the announced items when the local player goes.</summary>
    [HarmonyPatch(typeof(Player), "OnDestroy")]
    private static class Player_OnDestroy_Patch
    {
        private static void Prefix(Player __instance)
        {
            // Only the local player's destruction resets the call and the announced set.
            if (__instance == Player.m_localPlayer) { MjolnirThief.calledBy = 0L; MjolnirThief.announced.Clear(); }
        }
    }
}
