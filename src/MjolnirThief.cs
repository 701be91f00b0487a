/*
 * Enforces who may carry the god's hammer on each client. A per-frame hook on the local player
 * reshapes the hammer's one shared template, recounts carried weight, drains a non-god holder's
 * stamina and drops the hammer when they are spent. Four routed RPCs run the recall: the god
 * broadcasts a call, a holder answers, and the god is told where the hammer fell or who took it.
 * Weight and chest rules are separate Harmony patches that read the same static state. Remember
 * must run before the template-dependent steps act, and RegisterRpc must run before any call is
 * broadcast.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace LoreAccurateDemigods
{
    internal static class MjolnirThief
    {
        private const string CallRpc = "LAD_MjolnirCall";
        private const string HeldRpc = "LAD_MjolnirHeld";
        private const string DroppedRpc = "LAD_MjolnirDropped";
        private const string TakenRpc = "LAD_MjolnirTaken";

        public const float OthersWeight = 500f;

        /// <summary>
        /// Stamina drained per second: HoldDrain while the hammer is in the right hand, CallDrain
        /// while a call from its owner is being answered.
        /// </summary>
        private const float HoldDrain = 15f;
        private const float CallDrain = 30f;
        /// <summary>
        /// Starts far in the past so Waiting is false and NoAnswer stays quiet until Call sets a
        /// real time.
        /// </summary>
        private static float callAt = -100f;

        /// <summary>
        /// Template every hammer item is pointed at, plus the god's own item type and attacks, so
        /// Shape can swap the template and later restore it.
        /// </summary>
        private static ItemDrop.ItemData.SharedData shared;
        private static Attack thorAttack;
        private static Attack thorSecondary;
        private static ItemDrop.ItemData.ItemType thorType;

        private static Attack sledgeAttack;
        private static Attack sledgeSecondary;
        /// <summary>
        /// True while the shared template carries the sledge's type and attacks.
        /// </summary>
        private static bool sledgeShape;
        /// <summary>
        /// On a holder's client, the player ID of the god whose call is being answered; 0 means no
        /// active call.
        /// </summary>
        private static long calledBy;
        private static float nextTick;
        /// <summary>
        /// On the god's client, set when any holder replies to the latest call.
        /// </summary>
        private static bool answered;
        /// <summary>
        /// Delegate to Inventory's non-public weight recount, needed because GetWeight's result
        /// changes without the inventory knowing.
        /// </summary>
        private static readonly System.Action<Inventory> updateWeight =
            AccessTools.MethodDelegate<System.Action<Inventory>>(
                AccessTools.Method(typeof(Inventory), "UpdateTotalWeight"));

        /// <summary>
        /// Each client must register these before any routed call arrives, or the call goes
        /// unhandled there.
        /// </summary>
        public static void RegisterRpc()
        {
            ZRoutedRpc.instance?.Register<long>(CallRpc, RPC_Call);
            ZRoutedRpc.instance?.Register<long>(HeldRpc, RPC_Held);
            ZRoutedRpc.instance?.Register<long, ZDOID, Vector3>(DroppedRpc, RPC_Dropped);
            ZRoutedRpc.instance?.Register<long>(TakenRpc, RPC_Taken);
        }

        // Keeps the hammer's own data and a copy of the iron sledge's attacks.
        public static void Remember(ItemDrop.ItemData.SharedData data)
        {
            // The original type and attacks are saved before Shape can overwrite them on this same
            // object.
            shared = data;
            thorType = data.m_itemType;
            thorAttack = data.m_attack;
            thorSecondary = data.m_secondaryAttack;

            var sledge = PrefabManager.Instance.GetPrefab("SledgeIron");
            var sledgeShared = sledge != null ? sledge.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
            // If the sledge prefab is missing, its attacks stay null and Shape never swaps the
            // hammer's move set.
            if (sledgeShared != null)
            {
                sledgeAttack = sledgeShared.m_attack.Clone();
                sledgeSecondary = sledgeShared.m_secondaryAttack.Clone();
            }
        }

        private static bool IsWhole(ItemDrop.ItemData item) => GodItems.IsItem(item, "ThorMjolnir");

        /// Points the item at the hammer's one shared template.
        public static bool Adopt(ItemDrop.ItemData item)
        {
            // Returns true only when the item was pointed elsewhere; it stays false before
            // Remember runs.
            if (shared != null && item != null && item.m_shared != shared)
            {
                item.m_shared = shared;
                return true;
            }

            return false;
        }

        private static bool weighedAsThor;

        private static void Settle(Player player, bool thor)
        {
            var inventory = player.GetInventory();
            // Weight depends on whether the local player is the god, so a change in that alone
            // forces a recount.
            var dirty = thor != weighedAsThor;
            weighedAsThor = thor;

            foreach (var item in inventory.GetAllItems())
            {
                if (IsWhole(item) && item.m_shared != shared)
                {
                    var equipped = player.IsItemEquiped(item);
                    // The item is unequipped before its template is replaced and re-equipped
                    // afterwards, so the equipped state is rebuilt from the new data.
                    if (equipped)
                    {
                        player.UnequipItem(item, false);
                    }

                    Adopt(item);

                    if (equipped)
                    {
                        player.EquipItem(item, false);
                    }

                    dirty = true;
                }
            }

            if (dirty)
            {
                updateWeight?.Invoke(inventory);
            }
        }

        /// <summary>
        /// A crafter of 0 matches any hammer; otherwise it matches that crafter's hammer or one
        /// with no crafter recorded.
        /// </summary>
        private static ItemDrop.ItemData FindWhole(Player player, long crafter)
        {
            foreach (var item in player.GetInventory().GetAllItems())
            {
                if (IsWhole(item) &&
                    (crafter == 0 || item.m_crafterID == crafter || item.m_crafterID == 0))
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Sends the call, then starts a watch that reports silence if nobody answers.
        /// </summary>
        public static void Call(Player thor)
        {
            callAt = Time.time;
            answered = false;
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, CallRpc, thor.GetPlayerID());

            Plugin.Instance.StartCoroutine(NoAnswer(thor));
        }

        private static IEnumerator NoAnswer(Player thor)
        {
            yield return new WaitForSeconds(2f);
            // A drop report clears callAt, so a hammer that fell inside the two seconds suppresses
            // the silence message.
            if (!answered && thor != null && Time.time - callAt < 3f)
            {
                thor.Message(MessageHud.MessageType.Center, Loc.T("lad_mjolnir_silent"));
            }
        }

        /// <summary>
        /// True for 90 seconds after a call that at least one holder answered.
        /// </summary>
        public static bool Waiting => Time.time - callAt < 90f && answered;

        private static void RPC_Held(long sender, long thorId)
        {
            var player = Player.m_localPlayer;
            // Every client receives the broadcast; only the god whose ID matches reacts.
            if (player == null || player.GetPlayerID() != thorId)
            {
                return;
            }

            answered = true;
            player.Message(MessageHud.MessageType.Center, Loc.T("lad_mjolnir_held"));
        }

        private static void RPC_Dropped(long sender, long thorId, ZDOID id, Vector3 position)
        {
            var player = Player.m_localPlayer;
            if (player == null || player.GetPlayerID() != thorId)
            {
                return;
            }

            // Waiting is read before callAt is cleared, since clearing first would always make it
            // false.
            var wasWaiting = Waiting;
            callAt = -100f;
            ThorMjolnir.RemoteDropped(player, id, position, wasWaiting);
        }

        private static void RPC_Taken(long sender, long thorId)
        {
            var player = Player.m_localPlayer;
            if (player != null && player.GetPlayerID() == thorId)
            {
                ThorMjolnir.RemoteTaken(player);
            }
        }

        private static void RPC_Call(long sender, long thorId)
        {
            var player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            // The god's own client ignores its call, as do players holding no hammer of this god.
            if (player.GetPlayerID() == thorId ||
                FindWhole(player, thorId) == null)
            {
                return;
            }

            calledBy = thorId;

            // The reply goes to everyone, but RPC_Held acts only on the calling god's client.
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, HeldRpc, thorId);
            player.Message(MessageHud.MessageType.Center, Loc.T("lad_mjolnir_tears"));
        }

        private static bool LocalIsThor(Player player) => Plugin.IsGod(player, "Thor");

        private static void Update(Player player)
        {
            var thor = LocalIsThor(player);

            // The costlier checks run at most every half second; the stamina drain below runs
            // every frame.
            if (Time.time >= nextTick)
            {
                nextTick = Time.time + 0.5f;

                if (shared != null)
                {
                    Settle(player, thor);
                }

                Shape(player, thor);

                if (!thor)
                {
                    Announce(player);
                }
            }

            // The god, or a dead player, is never drained, and any pending call is dropped.
            if (thor || player.IsDead())
            {
                calledBy = 0;
                return;
            }

            var held = IsWhole(player.RightItem) ? player.RightItem : null;
            // An answered call counts only while the caller's hammer is still in this inventory.
            var heard = calledBy != 0 ? FindWhole(player, calledBy) : null;
            if (calledBy != 0 && heard == null)
            {
                calledBy = 0;
            }

            if (held == null && heard == null)
            {
                return;
            }

            // For example, at 60 frames a second a holder loses 0.25 stamina per frame, and 0.5
            // once answering a call.
            player.UseStamina((heard != null ? CallDrain : HoldDrain) * Time.deltaTime);
            if (player.GetStamina() <= 0.5f)
            {
                // The called hammer is dropped first; without a call, its crafter is told instead.
                var dropping = heard ?? held;
                var caller = calledBy != 0 ? calledBy : dropping.m_crafterID;
                calledBy = 0;
                Drop(player, dropping, caller);
                player.Message(MessageHud.MessageType.Center, Loc.T("lad_mjolnir_slips"));
            }
        }

        public static void Drop(Player player, ItemDrop.ItemData item, long thorId)
        {
            player.UnequipItem(item, false);
            player.GetInventory().RemoveItem(item);
            // Forgetting the item lets a later pickup be announced again.
            announced.Remove(item);
            // Spawns 0.8 ahead of and 0.8 above the player.
            var position = player.transform.position + player.transform.forward * 0.8f + Vector3.up * 0.8f;
            var drop = ItemDrop.DropItem(item, 1, position, Quaternion.identity);
            if (drop == null)
            {
                return;
            }

            GodItems.StandUpright(drop);
            Told(drop, thorId);
        }

        /// <summary>
        /// Nothing is sent without a caller ID or a valid network object to name the dropped item
        /// by.
        /// </summary>
        private static void Told(ItemDrop drop, long thorId)
        {
            var view = drop.GetComponent<ZNetView>();
            if (thorId != 0 && view != null && view.IsValid())
            {
                ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, DroppedRpc, thorId, view.GetZDO().m_uid, drop.transform.position);
            }
        }

        /// <summary>
        /// Hammer items already reported as taken; HashSet.Add returning false keeps each item to
        /// one report.
        /// </summary>
        private static readonly HashSet<ItemDrop.ItemData> announced = new HashSet<ItemDrop.ItemData>();

        private static void Announce(Player player)
        {
            foreach (var item in player.GetInventory().GetAllItems())
            {
                if (IsWhole(item) && item.m_crafterID != 0 && announced.Add(item))
                {
                    ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, TakenRpc, item.m_crafterID);
                }
            }
        }

        /// Anyone but Thor swings the hammer with the sledge's move set.
        private static void Shape(Player player, bool thor)
        {
            // Waits for the template and the sledge's attacks, and while the player has no god
            // name, waits until 30 seconds after the level loads.
            if (shared == null || sledgeAttack == null ||
                (Plugin.GodName(player) == null && Time.timeSinceLevelLoad < 30f))
            {
                return;
            }

            var want = !thor;
            if (want == sledgeShape)
            {
                return;
            }

            // A hammer in hand is unequipped so it is not held under one template and reshaped to
            // another.
            if (IsWhole(player.RightItem))
            {
                player.UnequipItem(player.RightItem, false);
            }

            // The shared template is changed in place, so every hammer item on this client
            // switches at once.
            sledgeShape = want;
            shared.m_itemType = want ? ItemDrop.ItemData.ItemType.TwoHandedWeapon : thorType;
            shared.m_attack = want ? sledgeAttack : thorAttack;
            shared.m_secondaryAttack = want ? sledgeSecondary : thorSecondary;
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class Player_Update_Patch
        {
            private static void Postfix(Player __instance)
            {
                // Only the local player is driven, so the static state holds one player.
                if (__instance == Player.m_localPlayer)
                {
                    MjolnirThief.Update(__instance);
                }
            }
        }

        // Weightless for Thor, heavy for everyone else.
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetWeight))]
        private static class ItemData_GetWeight_Patch
        {
            private static void Postfix(ItemDrop.ItemData __instance, int stackOverride, ref float __result)
            {
                if (shared != null && __instance.m_shared == shared)
                {
                    var player = Player.m_localPlayer;
                    // A non-negative stackOverride replaces the item's own stack; one hammer for
                    // anyone but the god weighs 500.
                    var stack = stackOverride >= 0 ? stackOverride : __instance.m_stack;
                    // The local player decides, whoever holds the item, so chests and others'
                    // hammers read the same way on this client.
                    __result = player != null && LocalIsThor(player) ? 0f : OthersWeight * stack;
                }
            }
        }

        // A chest will not keep it: the owner drops it back out beside the chest.
        [HarmonyPatch(typeof(Container), "OnContainerChanged")]
        private static class Container_OnContainerChanged_Patch
        {
            /// <summary>
            /// Removing an item raises this same event again; busy stops the handler from
            /// re-entering itself.
            /// </summary>
            private static bool busy;

            private static void Postfix(Container __instance)
            {
                if (busy)
                {
                    return;
                }

                var inventory = __instance.GetInventory();
                var view = __instance.GetComponent<ZNetView>();
                // Only the client owning the container's network object acts, so the hammer is
                // ejected once.
                if (inventory == null || view == null || !view.IsValid() || !view.IsOwner())
                {
                    return;
                }

                // Items are gathered first so the inventory is not changed while it is enumerated.
                List<ItemDrop.ItemData> carried = null;
                foreach (var item in inventory.GetAllItems())
                {
                    if (GodItems.IsMjolnir(item))
                    {
                        (carried ?? (carried = new List<ItemDrop.ItemData>())).Add(item);
                    }
                }

                if (carried == null)
                {
                    return;
                }

                var position = __instance.transform.position + __instance.transform.forward * 1f + Vector3.up * 1f;
                var carrier = Player.m_localPlayer;
                // When the local player is within 10 units, the drop lands halfway between chest
                // and player, one unit up.
                if (carrier != null && Vector3.Distance(carrier.transform.position, __instance.transform.position) < 10f)
                {
                    position = Vector3.Lerp(__instance.transform.position, carrier.transform.position, 0.5f) + Vector3.up;
                    carrier.Message(MessageHud.MessageType.Center, Loc.T("lad_mjolnir_chest"));
                }

                foreach (var item in carried)
                {
                    busy = true;
                    bool removed;
                    try
                    {
                        removed = inventory.RemoveItem(item);
                    }
                    finally
                    {
                        busy = false;
                    }

                    if (removed)
                    {
                        var drop = ItemDrop.DropItem(item, 1, position, Quaternion.identity);
                        if (drop != null)
                        {
                            GodItems.StandUpright(drop);
                            // Only whole hammers report to their crafter.
                            if (IsWhole(item))
                            {
                                Told(drop, item.m_crafterID);
                            }
                        }
                    }
                }
            }
        }

        [HarmonyPatch(typeof(Player), "OnDestroy")]
        private static class Player_OnDestroy_Patch
        {
            /// <summary>
            /// Clears the per-session call and announcement state when the local player object is
            /// destroyed.
            /// </summary>
            private static void Prefix(Player __instance)
            {
                if (__instance == Player.m_localPlayer)
                {
                    calledBy = 0;
                    announced.Clear();
                }
            }
        }
    }
}
