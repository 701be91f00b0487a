/*
 * Runs the Thor hammer's recall and pin abilities for the local player, driven from a patched
 * Player.Update. While the hammer lies in the world, its network id, position and quality are kept
 * in the player's custom data. Holding the throw key with empty hands reads that record and starts
 * a timed recall, which ends by destroying the dropped object and adding a matching hammer to the
 * inventory, or by re-equipping a pinned one. Attacking while blocking starts a slam coroutine
 * that damages a nearby non-boss enemy, unequips the hammer and marks it pinned, which zeroes its
 * weight and blocks equipping, then damages the target every half second until the pin ends.
 * Effects go out as a routed RPC carrying a kind code, and a pinned player runs its own
 * stamina-draining side that asks the pinner to let go.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace LoreAccurateDemigods;

/// <summary>
/// Bringing Mjolnir back: hold your throw key in empty hands and the hammer, wherever it lies
/// in the world, flies home to you and lands back in the hand.
/// </summary>
internal static class ThorMjolnir
{
    /// <summary>
    /// Effects RPC; every stage of recall and pin is announced through it with one of the Kind
    /// codes below.
    /// </summary>
    private const string RpcName = "LAD_Mjolnir";
    /// <summary>
    /// Sent by a pinned player to ask whoever holds it to drop the pin; RPC_Free checks the victim
    /// id before acting.
    /// </summary>
    private const string FreeRpc = "LAD_MjolnirFree";
    /// <summary>
    /// Seconds from when Clean sees the hold finished until another pin may start.
    /// </summary>
    public const float PinCooldown = 22f;
    /// <summary>
    /// For a pinned player: stamina can only free them after this many seconds held.
    /// </summary>
    private const float PlayerMinPin = 10f;
    /// <summary>
    /// Hard limit in seconds on how long a player stays pinned, whatever their stamina.
    /// </summary>
    private const float PlayerMaxPin = 60f;
    /// <summary>
    /// Stamina drained per second from a pinned player.
    /// </summary>
    private const float PlayerStaminaDrain = 12f;

    // What happened: 1 recall starting, 2 arrived, 3 aborted.
    public const int KindRecall = 1;
    public const int KindCatch = 2;
    public const int KindAbort = 3;
    /// <summary>
    /// Pin stages: 4 slam begins, 5 slam lands and the hold starts, 6 the hold ends. PinnedStage
    /// reacts to these three.
    /// </summary>
    public const int KindPin = 4;
    public const int KindPinHit = 5;
    public const int KindPinEnd = 6;
    /// <summary>
    /// Custom-data key on the hammer item while it is held in a pin; only its presence is checked.
    /// </summary>
    public const string PinnedKey = "lad_pinned";
    /// <summary>
    /// Delegate to the non-public Player.TakeInput; Update skips the recall key while it returns
    /// false.
    /// </summary>
    private static readonly Func<Player, bool> takeInput = AccessTools.MethodDelegate<Func<Player, bool>>(AccessTools.Method(typeof(Player), "TakeInput"));

    /// <summary>
    /// Player custom-data key holding the dropped hammer's ZDOID as "user:id"; TryRecord parses
    /// this format back.
    /// </summary>
    private const string ZdoKey = "lad_mj_zdo";
    /// <summary>
    /// Player custom-data key holding the dropped hammer's position as "x;y;z" with at most two
    /// decimals.
    /// </summary>
    private const string PosKey = "lad_mj_pos";
    private const string QualityKey = "lad_mj_quality";
    /// <summary>
    /// Written to the pinned creature's ZDO: the pinning player's ZDOID, reset to None when the pin
    /// ends.
    /// </summary>
    public const string PinByKey = "lad_pin_by";
    /// <summary>
    /// Written to the pinned creature's ZDO: network time ticks, refreshed every 2 seconds by
    /// UpdatePin.
    /// </summary>
    public const string PinTimeKey = "lad_pin_t";
    /// <summary>
    /// Inventory.Changed found by reflection; called through inventoryChanged after the pinned mark
    /// changes.
    /// </summary>
    private static readonly MethodInfo changedMethod = AccessTools.Method(typeof(Inventory), "Changed");
    /// <summary>
    /// Seconds the throw key must be held before a recall fires.
    /// </summary>
    private const float HoldTime = 0.35f;
    /// <summary>
    /// Seconds between the start of a slam and the moment its damage lands.
    /// </summary>
    public const float SlamTime = 0.85f;
    public const float SlamEnd = 1.55f;
    /// <summary>
    /// Radius of the sphere searched for a pin target in front of the player.
    /// </summary>
    private const float PinReach = 1.9f;
    /// <summary>
    /// Distance in metres beyond which a pin breaks, checked on both the pinner's and the pinned
    /// player's side.
    /// </summary>
    private const float PinLeash = 80f;
    /// <summary>
    /// Seconds between pin damage ticks.
    /// </summary>
    private const float TickTime = 0.5f;

    private static bool recalling;
    /// <summary>
    /// True when the recall lifts the hammer off a pinned target, so completion re-equips pinItem
    /// instead of spawning a new hammer.
    /// </summary>
    private static bool recallFromPin;
    private static float recallStart, recallTime;
    private static ZDOID recallId;
    /// <summary>
    /// Hold timer for the throw key; fired latches so one hold starts at most one recall.
    /// </summary>
    private static float held;
    private static bool fired;
    private static bool slamming;
    private static Character pinned;
    /// <summary>
    /// The inventory item currently used as the pin hammer; may outlive pinned while a lift recall
    /// is flying.
    /// </summary>
    private static ItemDrop.ItemData pinItem;
    private static Vector3 pinSpot;
    /// <summary>
    /// Last hammer position reported by the target's PinnedVictim; Vector3.zero means no report
    /// yet.
    /// </summary>
    private static Vector3 pinHammerAt;
    private static float pinStart;
    private static float nextRefresh;
    private static float nextTick;
    private static float pinReady;
    /// <summary>
    /// Set when a slam lands; Clean turns it into a real cooldown once the hold is over.
    /// </summary>
    private static bool cooldownPending;
    /// <summary>
    /// Victim-side state: who pinned the local player, and whether that pin is still being played
    /// out here.
    /// </summary>
    private static Player pinnedBy;
    private static bool pinnedHere;
    /// <summary>
    /// Before the slam lands, how long the victim's controls stay locked if no hit follows.
    /// </summary>
    private static float pinnedControlsUntil;
    /// <summary>
    /// With lastSeenId, lets SeenInWorld skip repeat calls for the same drop that has moved less
    /// than 0.5 m.
    /// </summary>
    private static Vector3 lastSeenAt;
    private static float nextClean;

    /// <summary>
    /// Passes false for every parameter of Inventory.Changed, so the call is built from whatever
    /// parameter count the reflected method has; does nothing when the method was not found.
    /// </summary>
    private static void inventoryChanged(Inventory inventory)
    {
        if (changedMethod == null || inventory == null) return;
        object[] args = new object[changedMethod.GetParameters().Length];
        for (int i = 0; i < args.Length; i++) args[i] = false;
        changedMethod.Invoke(inventory, args);
    }

    public static bool Busy => recalling || slamming;

    /// <summary>
    /// Remaining pin cooldown in seconds, never negative; with pinReady 30 at time 25 this gives 5.
    /// </summary>
    public static float PinCooldownLeft => Mathf.Max(0f, pinReady - Time.time);

    /// <summary>
    /// Must run once routing exists; the null checks make it a no-op without ZRoutedRpc.
    /// </summary>
    public static void RegisterRpc()
    {
        ZRoutedRpc.instance?.Register<ZDOID, int, ZDOID, Vector3, float>(RpcName, RPC_Fx);
        ZRoutedRpc.instance?.Register<ZDOID>(FreeRpc, RPC_Free);
    }

    /// <summary>
    /// Routes the effect to everyone (target 0) when networking is up and the player has a ZDOID;
    /// otherwise plays it directly on this player's effects component.
    /// </summary>
    private static void Broadcast(Player player, int kind, ZDOID other, Vector3 point, float value)
    {
        if (ZRoutedRpc.instance != null && player.GetZDOID() != ZDOID.None)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, player.GetZDOID(), kind, other, point, value);
            return;
        }
        ThorMjolnirFx.Of(player).Play(kind, other, point, value);
    }

    private static void RPC_Fx(long sender, ZDOID playerId, int kind, ZDOID other, Vector3 point, float value)
    {
        // Headless servers play no effects; a sender whose player object is not loaded here is
        // ignored.
        if (Plugin.Headless) return;
        GameObject go = ZNetScene.instance?.FindInstance(playerId);
        if (go != null && go.TryGetComponent(out Player player))
            ThorMjolnirFx.Of(player).Play(kind, other, point, value);
    }

    private static bool IsWhole(ItemDrop.ItemData item)
    {
        return GodItems.IsItem(item, "ThorMjolnir");
    }

    public static bool IsPinned(ItemDrop.ItemData item)
    {
        // Null-safe: a null item or one without custom data counts as not pinned.
        return item?.m_customData != null && item.m_customData.ContainsKey(PinnedKey);
    }

    private static ItemDrop.ItemData FindWhole(Player player)
    {
        // Returns the first whole hammer in the inventory, or null if none is carried.
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            if (IsWhole(item)) return item;
        return null;
    }

    /// <summary>Record the hammer wherever it is on the ground.</summary>
    public static void SeenInWorld(ItemDrop drop)
    {
        Player player = Player.m_localPlayer;
        ZNetView view = drop.GetComponent<ZNetView>();
        // Skipped during a recall, so the record the recall is flying toward is not overwritten.
        if (player == null || recalling || view == null || !view.IsValid() || player.m_customData == null) return;
        long who = drop.m_itemData.m_crafterID;
        // Only hammers crafted by this player count, or crafterless ones when the player is Thor.
        if (who != player.GetPlayerID() && !(who == 0 && Plugin.IsGod(player, "Thor"))) return;
        // Its quality rides along, so a fetched hammer comes back at the quality it had.
        string quality = drop.m_itemData.m_quality.ToString(CultureInfo.InvariantCulture);
        // Quality is rewritten only when it differs from the stored string.
        if (!player.m_customData.TryGetValue(QualityKey, out var was) || was != quality)
            player.m_customData[QualityKey] = quality;
        ZDOID now = view.GetZDO().m_uid;
        Vector3 here = drop.transform.position;
        // The same object, barely moved, with a record already kept: nothing new to learn.
        if (now == lastSeenId && (here - lastSeenAt).sqrMagnitude < 0.25f && player.m_customData.ContainsKey(ZdoKey))
            return;
        lastSeenId = now;
        lastSeenAt = here;
        // Same "user:id" format TryRecord splits on ':'.
        string id = now.UserID.ToString(CultureInfo.InvariantCulture) + ":" + now.ID.ToString(CultureInfo.InvariantCulture);
        // Second guard against the stored record itself, which covers the first sighting after
        // lastSeenId was cleared: same id within 0.5 m of the saved spot writes nothing.
        if (player.m_customData.TryGetValue(ZdoKey, out string last) && last == id && TryRecord(player, out _, out var recorded))
        {
            if ((here - recorded).sqrMagnitude < 0.25f) return;
        }
        player.m_customData[ZdoKey] = id;
        // Two decimals at most: a drop at (12.3, 30, -4.5678) is stored as "12.3;30;-4.57".
        player.m_customData[PosKey] = string.Join(";",
            here.x.ToString("0.##", CultureInfo.InvariantCulture),
            here.y.ToString("0.##", CultureInfo.InvariantCulture),
            here.z.ToString("0.##", CultureInfo.InvariantCulture));
    }

    private static bool TryRecord(Player player, out ZDOID id, out Vector3 position)
    {
        // Outputs are None and zero whenever false is returned.
        id = ZDOID.None;
        position = Vector3.zero;
        if (player.m_customData == null || !player.m_customData.TryGetValue(ZdoKey, out string saved)
            || !player.m_customData.TryGetValue(PosKey, out string spot)) return false;
        string[] who = saved.Split(':'), where = spot.Split(';');
        // Needs exactly two id parts and three coordinates, each parsing invariantly; any other
        // shape fails the whole read.
        if (who.Length != 2 || where.Length != 3
            || !long.TryParse(who[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long user)
            || !uint.TryParse(who[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out uint serial)
            || !float.TryParse(where[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
            || !float.TryParse(where[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
            || !float.TryParse(where[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var z)) return false;
        id = new ZDOID(user, serial);
        position = new Vector3(x, y, z);
        return true;
    }

    /// <summary>Someone else knows where Thor's hammer is. Write it down too.</summary>
    public static void RemoteDropped(Player player, ZDOID id, Vector3 position, bool calling)
    {
        // Ignored while this player already carries the hammer; otherwise writes the same formats
        // as SeenInWorld but leaves quality unchanged.
        if (player.m_customData == null || FindWhole(player) != null) return;
        player.m_customData[ZdoKey] = id.UserID.ToString(CultureInfo.InvariantCulture) + ":"
            + id.ID.ToString(CultureInfo.InvariantCulture);
        player.m_customData[PosKey] = string.Join(";",
            position.x.ToString("0.##", CultureInfo.InvariantCulture),
            position.y.ToString("0.##", CultureInfo.InvariantCulture),
            position.z.ToString("0.##", CultureInfo.InvariantCulture));
        // When the sender asks for a call, the recall starts at once unless this player is busy or
        // dead.
        if (calling && !recalling && !slamming && !player.IsDead()) TryRecall(player);
    }

    public static void RemoteTaken(Player player)
    {
        // A running recall keeps its record; Arrive clears it when the hammer lands.
        if (!recalling) Forget(player);
    }

    private static void Forget(Player player)
    {
        // Clearing lastSeenId makes the next SeenInWorld call write a fresh record.
        lastSeenId = ZDOID.None;
        if (player.m_customData == null) return;
        player.m_customData.Remove(ZdoKey);
        player.m_customData.Remove(PosKey);
    }

    private static void TryRecall(Player player)
    {
        // A pin in progress takes priority: the hammer is lifted from the target rather than
        // fetched from the ground.
        if (pinned != null && pinItem != null)
        {
            // Hammer sits above the target; radius 0.5 gives 0.5 × 1.2 + 0.3 = 0.9 m up. A target
            // 15 m away gives 0.5 + 15/30 = 1 s, clamped to 0.5–3 s.
            Vector3 hammerAt = pinned.transform.position + Vector3.up * (pinned.GetRadius() * 1.2f + 0.3f);
            float away = Vector3.Distance(hammerAt, player.transform.position);
            // lifted=true keeps pinItem and its mark so UpdateRecall can equip it on arrival.
            EndPin(player, true);
            StartRecall(player, hammerAt, Mathf.Clamp(0.5f + away / 30f, 0.5f, 3f), ZDOID.None, true);
            return;
        }
        if (FindWhole(player) != null) return;
        if (!TryRecord(player, out var id, out var position))
        {
            // With nothing recorded, the call is handed to MjolnirThief.
            MjolnirThief.Call(player);
            return;
        }
        hidden.Clear();
        // If the dropped hammer is loaded here, its live position replaces the saved one and its
        // visible renderers are hidden during the flight; AbortRecall turns them back on.
        GameObject seen = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
        if (seen != null)
        {
            position = seen.transform.position;
            foreach (Renderer r in seen.GetComponentsInChildren<Renderer>())
                if (r.enabled) { r.enabled = false; hidden.Add(r); }
        }
        float dist = Vector3.Distance(position, player.transform.position);
        // Duration grows with distance: 110 m gives 1.2 + 110/55 = 3.2 s, bounded below by 1.2 s
        // and above by the configured maximum.
        float time = Mathf.Clamp(1.2f + dist / 55f, 1.2f, Plugin.MjolnirRecallMaxTime.Value);
        StartRecall(player, position + Vector3.up * 0.5f, time, id, false);
        // Long flights get a message with the seconds rounded up, e.g. 4.3 s shows 5.
        if (time > 4f) player.Message(MessageHud.MessageType.TopLeft,
            Loc.T("lad_mjolnir_coming", Mathf.CeilToInt(time)));
    }

    private static void StartRecall(Player player, Vector3 from, float time, ZDOID id, bool fromPin)
    {
        recalling = true;
        recallFromPin = fromPin;
        recallStart = Time.time;
        recallTime = time;
        recallId = id;
        // Turns the player horizontally toward the source; skipped within 0.1 m, where the
        // direction would be unreliable.
        Vector3 toward = from - player.transform.position;
        toward.y = 0;
        if (toward.sqrMagnitude > 0.01f) player.transform.rotation = Quaternion.LookRotation(toward.normalized);
        Broadcast(player, KindRecall, ZDOID.None, from, time);
    }

    private static void UpdateRecall(Player player)
    {
        // Death mid-flight aborts, restoring hidden renderers and any pin mark.
        if (player.IsDead())
        {
            AbortRecall(player);
            return;
        }
        // Polled every frame from Update; nothing happens until the full duration has passed.
        if (Time.time - recallStart < recallTime) return;

        recalling = false;
        if (recallFromPin)
        {
            // Falls back to any whole hammer in the inventory if pinItem was already cleared.
            ItemDrop.ItemData item = pinItem ?? FindWhole(player);
            pinItem = null;
            if (item != null)
            {
                // The mark must go first: the EquipItem patch refuses pinned items.
                Unmark(player, item);
                player.EquipItem(item);
            }
        }
        else Arrive(player);
        Broadcast(player, KindCatch, ZDOID.None, Vector3.zero, 0f);
    }

    private static void Arrive(Player player)
    {
        // The same item comes back as it left: same crafter, same quality.
        long crafter = player.GetPlayerID();
        string name = player.GetPlayerName();
        GameObject hammer = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(recallId) : null;
        ItemDrop drop = hammer != null ? hammer.GetComponent<ItemDrop>() : null;
        if (drop != null && drop.m_itemData.m_crafterID != 0)
        {
            crafter = drop.m_itemData.m_crafterID;
            name = drop.m_itemData.m_crafterName;
        }
        // Quality order: live drop, then remembered QualityKey, then 1; always clamped to 1–4.
        int quality = drop != null ? drop.m_itemData.m_quality : 1;
        if (drop == null && player.m_customData.TryGetValue(QualityKey, out string q)
            && int.TryParse(q, NumberStyles.Integer, CultureInfo.InvariantCulture, out int remembered))
            quality = remembered;
        quality = Mathf.Clamp(quality, 1, 4);

        hidden.Clear();
        // The old world object is destroyed and the record cleared before the new item is added.
        DestroyAnywhere(recallId);
        Forget(player);

        ItemDrop.ItemData back = player.GetInventory().AddItem("ThorMjolnir", 1, quality, 0, crafter, name);
        // A null result from AddItem is treated as no room in the inventory.
        if (back != null)
        {
            player.EquipItem(back);
            return;
        }

        // Inventory full: the call is answered, the hammer at your feet.
        GameObject prefab = ZNetScene.instance?.GetPrefab("ThorMjolnir");
        ItemDrop prefabDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (prefabDrop != null)
        {
            // A fresh copy of the prefab data with the same quality and crafter and full
            // durability, dropped 1 m ahead and 1 m up.
            ItemDrop.ItemData dropped = prefabDrop.m_itemData.Clone();
            dropped.m_stack = 1;
            dropped.m_quality = quality;
            dropped.m_crafterID = crafter;
            dropped.m_crafterName = name;
            dropped.m_durability = dropped.GetMaxDurability();
            ItemDrop.DropItem(dropped, 1, player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity);
        }
        player.Message(MessageHud.MessageType.Center, Loc.T("lad_mjolnir_full"));
    }

    private static void DestroyAnywhere(ZDOID id)
    {
        // No-op for a None id, as with pin lifts, or when routing is unavailable.
        if (id.IsNone() || ZRoutedRpc.instance == null) return;
        // Package layout for DestroyZDO: a count of 1, then the id.
        ZPackage package = new ZPackage();
        package.Write(1);
        package.Write(id);
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, "DestroyZDO", package);
    }

    private static void AbortRecall(Player player)
    {
        // Does nothing if no recall is running, so extra calls from death handling are harmless.
        if (!recalling) return;
        recalling = false;
        foreach (Renderer r in hidden) if (r != null) r.enabled = true;
        hidden.Clear();
        // A lift recall leaves the hammer in the inventory; removing its mark lets it be equipped
        // again.
        if (recallFromPin && pinItem != null)
        {
            Unmark(player, pinItem);
            pinItem = null;
        }
        Broadcast(player, KindAbort, ZDOID.None, Vector3.zero, 0f);
    }

    private static void TryPin(Player player)
    {
        ItemDrop.ItemData hammer = player.RightItem;
        // Needs the whole hammer in the right hand and no slam, recall, pin, attack, flight spin
        // or storm beam already running.
        if (!IsWhole(hammer) || slamming || recalling || pinned != null || player.InAttack()
            || ThorFlight.Spinning || ThorStorm.Beaming) return;
        if (Time.time < pinReady)
        {
            player.Message(MessageHud.MessageType.Center,
                Loc.T("lad_cd_named", Loc.T("lad_name_pin"), Mathf.CeilToInt(pinReady - Time.time)));
            return;
        }
        // boss is true when a boss was in range, which picks the message explaining why nothing
        // was pinned.
        Character enemy = FindPinTarget(player, out bool boss);
        if (enemy == null)
        {
            player.Message(MessageHud.MessageType.TopLeft, Loc.T(boss ? "lad_pin_boss" : "lad_pin_none"));
            return;
        }
        // Slam is a coroutine, so it runs on the plugin's MonoBehaviour across frames.
        Plugin.Instance.StartCoroutine(Slam(player, enemy, hammer));
    }

    private static Character FindPinTarget(Player player, out bool boss)
    {
        boss = false;
        Vector3 forward = player.transform.forward;
        forward.y = 0;
        forward.Normalize();
        // Search sphere centred 1.425 m ahead of the player and 0.8 m up.
        Vector3 center = player.transform.position + forward * 1.425f + Vector3.up * 0.8f;
        Character best = null;
        float bestDist = float.MaxValue;
        foreach (Character c in Combat.FindEnemies(player, center, PinReach))
        {
            if (c.IsDead()) continue;
            // Bosses are never pinned; they only set the flag.
            if (c.IsBoss()) { boss = true; continue; }
            Vector3 to = c.transform.position - player.transform.position;
            to.y = 0;
            // Requires the target to be within roughly 72.5° of facing, horizontally (dot product
            // at least 0.3).
            if (Vector3.Dot(to.normalized, forward) < 0.3f) continue;
            // Ranks by distance to the target's edge, so a large creature can beat a smaller one
            // whose centre is nearer.
            float dist = to.magnitude - c.GetRadius();
            if (dist < bestDist) { bestDist = dist; best = c; }
        }
        return best;
    }

    private static System.Collections.IEnumerator Slam(Player player, Character target, ItemDrop.ItemData weapon)
    {
        // slamming locks the player's controls through the SetControls patch and blocks recall.
        slamming = true;
        ZNetView view = target.GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) { slamming = false; yield break; }
        bool rival = target is Player;
        // Ownership of a non-player target is claimed so its ZDO can be written; players keep
        // their own.
        if (!rival && !view.IsOwner()) view.ClaimOwnership();

        Vector3 forward = player.transform.forward;
        forward.y = 0;
        forward.Normalize();
        // Pin spot sits 0.9 m plus the target's radius ahead, at ground height but never lower
        // than 0.5 m below the player.
        Vector3 spot = player.transform.position + forward * (0.9f + target.GetRadius());
        if (ZoneSystem.instance != null)
            spot.y = Mathf.Max(ZoneSystem.instance.GetGroundHeight(spot),
                player.transform.position.y - 0.5f);
        pinSpot = spot;

        if (!rival)
        {
            ZDO zdo = view.GetZDO();
            zdo.Set(PinByKey, player.GetZDOID());
            zdo.Set(PinTimeKey, ZNet.instance.GetTime().Ticks);
        }
        Broadcast(player, KindPin, target.GetZDOID(), spot, 0f);

        float start = Time.time;
        // Waits SlamTime; the slam is called off if either side dies, the target vanishes, or the
        // hammer leaves the right hand.
        while (Time.time - start < SlamTime)
        {
            if (player.IsDead() || target == null || target.IsDead() || player.RightItem != weapon)
            {
                slamming = false;
                // The pin key is cleared only where this client still owns the target's ZDO.
                if (target != null && !rival && view.IsValid() && view.IsOwner())
                    view.GetZDO().Set(PinByKey, ZDOID.None);
                Broadcast(player, KindPinEnd, target != null ? target.GetZDOID() : ZDOID.None, Vector3.zero, 0f);
                yield break;
            }
            yield return null;
        }
        slamming = false;

        HitData.DamageTypes types = weapon.GetDamage();
        // Slam deals 0.4 × Balance of the weapon's damage: 100 blunt at Balance 1 becomes 40.
        types.Modify(0.4f * Plugin.Balance);
        // Against a player the spirit part lands as plain damage.
        if (rival)
        {
            types.m_damage += types.m_spirit;
            types.m_spirit = 0f;
        }
        HitData slam = new HitData();
        slam.m_damage = types;
        slam.m_point = target.GetCenterPoint();
        slam.m_dir = Vector3.down;
        slam.m_pushForce = 0f;
        slam.m_staggerMultiplier = 0f;
        slam.SetAttacker(player);
        target.Damage(slam);

        // From here the hammer stays in the inventory unequipped and marked, while pinned and
        // pinItem drive UpdatePin.
        cooldownPending = true;
        player.UnequipItem(weapon, false);
        Mark(player, weapon);
        pinned = target;
        pinItem = weapon;
        pinHammerAt = Vector3.zero;
        pinStart = Time.time;
        nextTick = Time.time + TickTime;
        Broadcast(player, KindPinHit, target.GetZDOID(), spot, 0f);
        CameraShake.Add(spot, 12f, 0.35f);
    }

    private static void Mark(Player player, ItemDrop.ItemData item)
    {
        // Only the key's presence is checked elsewhere; the value is not read.
        item.m_customData[PinnedKey] = "1";
        inventoryChanged(player.GetInventory());
    }

    private static void Unmark(Player player, ItemDrop.ItemData item)
    {
        // The inventory is notified only when a mark was actually removed.
        if (item.m_customData.Remove(PinnedKey))
            inventoryChanged(player.GetInventory());
    }

    private static void UpdatePin(Player player)
    {
        // Runs at most once per TickTime, although Update calls it every frame.
        if (Time.time < nextTick) return;
        nextTick = Time.time + TickTime;

        // If the hammer left the inventory, the pin ends without dropping anything.
        if (pinItem == null || !player.GetInventory().ContainsItem(pinItem))
        {
            EndPin(player, false);
            return;
        }
        bool rival = pinned is Player;
        // A dead, vanished or distant target, or a player held over 75 s, ends the pin and leaves
        // the hammer on the ground where it was.
        if (pinned == null || pinned.IsDead()
            || Vector3.Distance(player.transform.position, pinned.transform.position) > PinLeash
            || (rival && Time.time - pinStart > 75f))
        {
            DropPinned(player);
            return;
        }

        ZNetView view = pinned.GetComponent<ZNetView>();
        if (!rival && view != null && view.IsValid())
        {
            if (!view.IsOwner()) view.ClaimOwnership();
            // PinTimeKey is refreshed every 2 seconds while the pin holds.
            if (Time.time >= nextRefresh)
            {
                nextRefresh = Time.time + 2f;
                view.GetZDO().Set(PinTimeKey, ZNet.instance.GetTime().Ticks);
            }
        }

        // Staggering non-player targets take no damage that tick.
        if (!rival && pinned.IsStaggering()) return;

        // Per-second damage: 1000 max health at 2% gives 20/s; each tick deals 20 × 0.5 × 0.9 = 9.
        // Non-players never drop below the configured minimum.
        float each = rival ? pinned.GetMaxHealth() * Plugin.PinPlayerDamagePercent.Value / 100f
            : Mathf.Max(Plugin.PinMinDamage.Value, pinned.GetMaxHealth() * Plugin.PinDamagePercent.Value / 100f);
        HitData strike = new HitData();
        strike.m_damage.m_damage = each * TickTime * 0.9f;
        strike.m_point = pinned.GetCenterPoint();
        strike.m_dir = Vector3.down;
        strike.m_pushForce = 0f;
        strike.m_staggerMultiplier = 0f;
        // The attacker is named only when this tick could be lethal, within 1.5 ticks of death.
        if (pinned.GetHealth() <= strike.m_damage.m_damage * 1.5f)
            strike.SetAttacker(player);
        var victim = pinned.GetComponent<PinnedVictim>();
        if (victim != null && victim.HasHammer) pinHammerAt = victim.HammerAt;
        pinned.Damage(strike);
    }

    private static void DropPinned(Player player)
    {
        // Drop point: the last reported hammer spot, else the target's position, else the slam
        // spot.
        Vector3 at = pinHammerAt != Vector3.zero ? pinHammerAt
            : (pinned != null ? pinned.transform.position : pinSpot);
        ItemDrop.ItemData item = pinItem;
        // EndPin already unmarks and clears pinItem, so the item was captured first; the Unmark
        // below then finds nothing left to remove.
        EndPin(player, false);
        if (item == null) return;
        Unmark(player, item);
        player.GetInventory().RemoveItem(item);
        ItemDrop drop = ItemDrop.DropItem(item, 1, at + Vector3.up * 0.6f, Quaternion.identity);
        if (drop != null) GodItems.StandUpright(drop);
    }

    private static void RPC_Free(long sender, ZDOID victim)
    {
        Player player = Player.m_localPlayer;
        // Acts only when the freed victim is the target this client is pinning now.
        if (player != null && pinned != null && pinned.GetZDOID() == victim) DropPinned(player);
    }

    private static void EndPin(Player player, bool lifted)
    {
        Character enemy = pinned;
        pinned = null;
        // A lift (lifted=true) keeps pinItem and its mark for the incoming recall; otherwise both
        // are released.
        if (!lifted && pinItem != null)
        {
            Unmark(player, pinItem);
            pinItem = null;
        }
        if (enemy != null)
        {
            ZNetView view = enemy.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && view.IsOwner())
                view.GetZDO().Set(PinByKey, ZDOID.None);
            // The end effect carries 1 for a lift and 0 for a release.
            Broadcast(player, KindPinEnd, enemy.GetZDOID(), Vector3.zero, lifted ? 1f : 0f);
        }
    }

    /// <summary>The pinned player's own side of the display.</summary>
    public static void PinnedStage(Player thor, Character victim, int kind)
    {
        Player me = Player.m_localPlayer;
        // Only the victim's own client acts; other clients ignore the stage.
        if (me == null || (object)victim != me) return;
        if (kind == KindPin)
        {
            pinnedBy = thor;
            pinnedHere = true;
            // pinnedSince below zero means the slam has not landed; controls stay locked for
            // SlamTime plus 1 s.
            pinnedSince = -1f;
            pinnedControlsUntil = Time.time + SlamTime + 1f;
        }
        else if (kind == KindPinHit)
        {
            pinnedBy = thor;
            pinnedHere = true;
            // The hold clock starts when the slam lands; it drives the stamina drain and the time
            // limits.
            pinnedSince = Time.time;
            me.Message(MessageHud.MessageType.Center, Loc.T("lad_pin_you"));
        }
        else if (kind == KindPinEnd) pinnedHere = false;
    }

    private static void UpdatePinnedHere(Player self)
    {
        // The victim frees themselves if dead, or if the pinner is gone, dead or beyond the leash.
        if (self.IsDead() || pinnedBy == null || pinnedBy.IsDead()
            || Vector3.Distance(self.transform.position, pinnedBy.transform.position) > PinLeash)
        {
            FreeHere(self);
            return;
        }
        if (pinnedSince < 0f)                       // still on the ground: not theirs to drain
        {
            if (Time.time > pinnedControlsUntil) pinnedHere = false;
            return;
        }
        self.UseStamina(PlayerStaminaDrain * Time.deltaTime);
        float held = Time.time - pinnedSince;
        // Freed once held 10 s with stamina at 1 or less, or at 60 s regardless.
        if ((held >= PlayerMinPin && self.GetStamina() <= 1f) || held >= PlayerMaxPin) FreeHere(self);
    }

    private static void FreeHere(Player self)
    {
        pinnedHere = false;
        pinnedBy = null;
        // The pinner's RPC_Free drops the hammer when this ZDOID matches its target.
        ZRoutedRpc.instance?.InvokeRoutedRPC(0L, FreeRpc, self.GetZDOID());
    }

    private static void Update(Player player)
    {
        // Order: victim side, then recall, then pin ticks, then the half-second Clean, then the
        // recall key.
        if (pinnedHere) UpdatePinnedHere(player);

        if (recalling) UpdateRecall(player);
        // Also ticks while pinItem remains without a target and no recall is flying, so UpdatePin
        // can release it.
        if (pinned != null || (pinItem != null && !recalling)) UpdatePin(player);

        if (Time.time >= nextClean) { nextClean = Time.time + 0.5f; Clean(player); }

        // Any failed condition resets the hold timer and latch, so one continuous hold of 0.35 s
        // fires one recall.
        if (!Plugin.IsGod(player, "Thor") || recalling || slamming || player.IsDead() || ThorReturn.Away
            || player.RightItem != null || player.LeftItem != null || !takeInput(player) || !Plugin.KeyHeld(Plugin.GetThrowKey()))
        {
            held = 0f;
            fired = false;
            return;
        }
        held += Time.deltaTime;
        if (!fired && held >= HoldTime)
        {
            fired = true;
            TryRecall(player);
        }
    }

    private static void Clean(Player player)
    {
        ItemDrop.ItemData item = FindWhole(player);
        // Runs only while a whole hammer is in the inventory.
        if (item == null) return;

        // The cooldown begins once the hold has actually ended.
        if (cooldownPending && pinItem == null && !recalling && !IsPinned(item))
        {
            cooldownPending = false;
            pinReady = Time.time + PinCooldown;
        }

        // Once the hammer is carried again, the world record is dropped.
        if (player.m_customData != null && player.m_customData.ContainsKey(ZdoKey) && !recalling) Forget(player);
        // A mark left on the item with no pin, slam or recall running is removed so it can be
        // equipped.
        if (IsPinned(item) && pinItem == null && !slamming && !recalling)
        {
            Unmark(player, item);
            pinItem = null;
        }
    }

    private static void Reset()
    {
        // Clears the per-session state when the local player object is destroyed; cooldown and
        // recorded location are kept.
        pinnedHere = false;
        pinnedBy = null;
        recalling = false;
        slamming = false;
        pinned = null;
        pinItem = null;
        hidden.Clear();
        held = 0f;
        fired = false;
    }

    private static float ShatteredWeight()
    {
        // Looked up once from ObjectDB and cached; 2 is used if the shattered prefab is not found.
        if (shatteredWeight < 0)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("ThorShatteredMjolnir") : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            shatteredWeight = drop != null ? drop.m_itemData.m_shared.m_weight : 2f;
        }
        return shatteredWeight;
    }
    private static float pinnedSince = -1f;
    private static ZDOID lastSeenId = ZDOID.None;
    private static float shatteredWeight = -1f;
    private static readonly List<Renderer> hidden = new();

    [HarmonyPatch(typeof(Player), "Update")]
    private static class Player_Update_Patch
    {
        /// <summary>
        /// Runs after every Player.Update but acts only for the local player.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            if (ReferenceEquals(__instance, Player.m_localPlayer)) ThorMjolnir.Update(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), "SetControls")]
    private static class Player_SetControls_Patch
    {
        /// <summary>
        /// Prefix so the inputs can be changed before the game applies them.
        /// </summary>
        private static void Prefix(Player __instance, ref Vector3 movedir, ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold,
            ref bool jump, ref bool dodge)
        {
            if (!ReferenceEquals(__instance, Player.m_localPlayer)) return;
            // During recall, slam or being pinned, every move and action input is cleared.
            if (ThorMjolnir.recalling || ThorMjolnir.slamming || ThorMjolnir.pinnedHere)
            {
                movedir = Vector3.zero;
                attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = jump = dodge = false;
                return;
            }
            // Attack while blocking with the whole hammer, as Thor and without a charged storm,
            // becomes a pin attempt and the attack itself is swallowed.
            if (attack && (block | blockHold) && !ThorStorm.IsCharged && ThorMjolnir.IsWhole(__instance.RightItem)
                && Plugin.IsGod(__instance, "Thor"))
            {
                attack = attackHold = false;
                ThorMjolnir.TryPin(__instance);
            }
        }
    }
    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    private static class Humanoid_EquipItem_Patch
    {
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Refuses to equip a pinned hammer for the local player, returning false and skipping
            // the game's method.
            if (!ThorMjolnir.IsPinned(item) || !ReferenceEquals(__instance, Player.m_localPlayer)) return true;
            ((Player)__instance).Message(MessageHud.MessageType.Center, Loc.T("lad_pin_away"));
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetWeight")]
    private static class ItemData_GetWeight_Patch
    {
        private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            // A pinned item weighs nothing while it sits unequipped in the inventory.
            if (__instance.m_customData != null && __instance.m_customData.Count > 0
                && __instance.m_customData.ContainsKey(ThorMjolnir.PinnedKey)) __result = 0f;
        }
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    private static class Player_OnDeath_Patch
    {
        private static void Prefix(Player __instance)
        {
            // On the local player's death any recall is undone and any pin released, keeping the
            // hammer in the inventory.
            if (!ReferenceEquals(__instance, Player.m_localPlayer)) return;
            ThorMjolnir.AbortRecall(__instance);
            if (ThorMjolnir.pinned != null || ThorMjolnir.pinItem != null)
                ThorMjolnir.EndPin(__instance, false);
        }
    }

    [HarmonyPatch(typeof(Player), "OnDestroy")]
    private static class Player_OnDestroy_Patch
    {
        private static void Prefix(Player __instance)
        {
            if (ReferenceEquals(__instance, Player.m_localPlayer))
            {
                // Releases the pin key on the target's ZDO if still owned, then clears the static
                // state.
                if (ThorMjolnir.pinned != null)
                {
                    ZNetView view = ThorMjolnir.pinned.GetComponent<ZNetView>();
                    if (view != null && view.IsValid() && view.IsOwner()) view.GetZDO().Set(PinByKey, ZDOID.None);
                }
                ThorMjolnir.Reset();
            }
        }
    }

    // The whole hammer is heavier than the shattered one, so slow throws get the difference added,
    // and both the launch speed and the return speed are raised by 30%.
    [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
    private static class Attack_FireProjectileBurst_Patch
    {
        /// <summary>
        /// The first return speed read is kept, so repeated throws set 1.3 × that value instead of
        /// compounding.
        /// </summary>
        private static float baseReturnSpeed = -1f;
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(Attack __instance, Humanoid ___m_character, ItemDrop.ItemData ___m_weapon)
        {
            // Only the local player's whole-hammer throws are changed.
            if (!ReferenceEquals(___m_character, Player.m_localPlayer) || !ThorMjolnir.IsWhole(___m_weapon)) return;
            float vel = __instance.m_projectileVel;
            // Slow throws get the weight difference: velocity 8, hammer weight 12 and shattered
            // weight 2 give 18, then max(18, 15) × 1.3 = 23.4.
            if (vel < 10f) vel += ___m_weapon.m_shared.m_weight - ThorMjolnir.ShatteredWeight();
            __instance.m_projectileVel = Mathf.Max(vel, 15f) * 1.3f;
            if (ThorReturn.ReturnSpeedField != null)
            {
                object speed = ThorReturn.ReturnSpeedField.GetValue(null);
                if (speed is float s)
                {
                    if (baseReturnSpeed < 0f) baseReturnSpeed = s;
                    ThorReturn.ReturnSpeedField.SetValue(null, baseReturnSpeed * 1.3f);
                }
            }
        }
    }
}
