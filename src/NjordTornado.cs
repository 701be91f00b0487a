using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using NorseDemigods;
using NorseDemigods.Abilities;
using NorseDemigods.Controllers;
using UnityEngine;
using static HarmonyLib.AccessTools;

namespace LoreAccurateDemigods;

internal static class NjordTornado
{
    /// <summary>
    /// Extra armour is added only to the local player and only while a ride is active; see the
    /// GetBodyArmor patch.
    /// </summary>
    private const float RideArmor = 30f; // the funnel shields his hull while he rides
    private const float ChargedDamageFactor = 1.45f; // a charged funnel strikes harder
    /// <summary>
    /// The ground under the funnel and his riding height are both measured from this offset below
    /// the funnel's transform.
    /// </summary>
    private const float TornadoOriginHeight = 9f; // FxTornado's funnel opens this high above its own origin (measured)
    private const float RideDamageFactor = 0.7f;
    private const float ReleasedLife = 5f; // the funnel's last breath when you let it go
    private const float RiseTime = 1.2f; // he doesn't pop up — he is lifted over this time
    /// <summary>
    /// The FieldRefs below read and write AbilityTornado's private fields by name. Writing
    /// tornadoFx swaps which funnel the ability drives.
    /// </summary>
    private static readonly FieldRef<AbilityTornado, GameObject> tornadoFx = AccessTools.FieldRefAccess<AbilityTornado, GameObject>("tornadoFx");
    private static readonly FieldRef<AbilityTornado, Vector3> direction = AccessTools.FieldRefAccess<AbilityTornado, Vector3>("direction");
    private static readonly FieldRef<AbilityTornado, float> speed = AccessTools.FieldRefAccess<AbilityTornado, float>("speed");
    private static readonly FieldRef<AbilityTornado, float> lifeTimer = AccessTools.FieldRefAccess<AbilityTornado, float>("lifeTimer");

    private static readonly FieldInfo cooldownEffect = AccessTools.Field(typeof(DemigodAbility), "AbilityCooldownStatusEffect");

    /// <summary>
    /// All ride state is static, so each client holds at most one pending ride and one active ride,
    /// and both belong to the local player.
    /// </summary>
    private static AbilityTornado pending;
    private static float pendingTime;
    private static AbilityTornado ride;
    private static GameObject fx;
    private static float baseSpeed;
    private static float rideStart;
    private static Vector3 riseFrom;
    private static float savedMaxDistance;
    private static float savedDistance;
    private const float RefreshInterval = 2f;
    private const float FadeDelay = 1.5f;
    private static float nextRefresh;
    private static bool waterRide; // riding the sea: a stronger funnel, and a shorter wait
    private static StatusEffect rideCooldown;
    private static float guardUntil;
    private static Vector3 guardPosition;
    public static bool Riding => ride != null;
    public static bool Guarding => guardUntil > Time.time;
    private static readonly System.Func<Player, bool> takeInput = AccessTools.MethodDelegate<System.Func<Player, bool>>(AccessTools.Method(typeof(Player), "TakeInput"));

    private static readonly List<KeyValuePair<GameObject, float>> trailing = new(); // funnels he left behind settle before they go
    private static void SetCooldownRemaining(float seconds)
    {
        if (rideCooldown == null) return;
        // This sets m_ttl so that exactly `seconds` remain, whatever has already elapsed. For
        // example, 3 s spent plus 20 s wanted gives a ttl of 23.
        float spentSince = Traverse.Create(rideCooldown).Field("m_time").GetValue<float>(); // seconds of this cycle already spent
        rideCooldown.m_ttl = spentSince + seconds;
    }

    /// <summary>
    /// Clearing these stops the character from treating a funnel, a mast or the spot he left as
    /// something he is standing on or attached to.
    /// </summary>
    private static void ForgetGround(Player player)
    {
        lastGroundBody(player) = null;
        lastAttachBody(player) = null;
        lastGroundCollider(player) = null;
    }

    // right after a ride, a jump of more than 5 m off his spot is never his own feet:
    // put him back where he was standing.
    public static void Guard(Player player)
    {
        Vector3 now = player.transform.position;
        // 25 is 5 m squared. A teleport is let through, and any smaller move becomes the new spot
        // to guard.
        if (!player.IsTeleporting() && (now - guardPosition).sqrMagnitude > 25f)
        {
            Rigidbody body = NjordTornado.body(player);
            if (body != null) body.position = guardPosition;
            player.transform.position = guardPosition;
            ForgetGround(player);
        }
        else guardPosition = now;
    }

    private static float WaterFactor => waterRide ? 1f + Plugin.WaterTornadoBonus.Value : 1f;
    private static readonly MethodInfo stopEmote = AccessTools.Method(typeof(Player), "StopEmote");
    private static readonly FieldRef<Character, Rigidbody> body = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
    private static readonly FieldRef<Character, float> maxAirAltitude = AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
    private static readonly FieldRef<Character, Rigidbody> lastGroundBody = AccessTools.FieldRefAccess<Character, Rigidbody>("m_lastGroundBody");
    private static readonly FieldRef<Character, Rigidbody> lastAttachBody = AccessTools.FieldRefAccess<Character, Rigidbody>("m_lastAttachBody");
    private static readonly FieldRef<Character, Collider> lastGroundCollider = AccessTools.FieldRefAccess<Character, Collider>("m_lastGroundCollider");

    private static readonly FieldRef<GameCamera, float> cameraDistance = AccessTools.FieldRefAccess<GameCamera, float>("m_distance");

    // a mast or a pylon counts as ground, so test against the water surface itself,
    // with a 0.3 m margin over the terrain below it.
    private static bool OverWater(Vector3 groundPoint)
    {
        float level = Floating.GetLiquidLevel(groundPoint, 1f, LiquidType.Water);
        // A level at or below -1000 counts as no water. The water must be more than 0.3 m above
        // the terrain height, so a dry patch under a structure doesn't qualify.
        return level > -1000f && ZoneSystem.instance != null
            && level > ZoneSystem.instance.GetGroundHeight(groundPoint) + 0.3f;
    }

    public static void Reset()
    {
        pending = null;
        ride = null;
        fx = null;
    }

    /// <summary>
    /// Ability C falls back to A's key when C is unbound, and D falls back to B's. Any other type
    /// uses B.
    /// </summary>
    internal static KeyboardShortcut KeyFor(DemigodAbility ability) => ability.AbilityParameters.AbilityType switch
    {
        DemigodAbility.AbilityType.A => Configs.HotkeyAbilityA.Value,
        DemigodAbility.AbilityType.C => Configs.HotkeyAbilityC.Value.MainKey != KeyCode.None
            ? Configs.HotkeyAbilityC.Value : Configs.HotkeyAbilityA.Value,
        DemigodAbility.AbilityType.D => Configs.HotkeyAbilityD.Value.MainKey != KeyCode.None
            ? Configs.HotkeyAbilityD.Value : Configs.HotkeyAbilityB.Value,
        _ => Configs.HotkeyAbilityB.Value
    };

    public static void Update(Player player)
    {
        if (pending != null && !Riding)
        {
            // hold the ability key for the time set in the cfg and he stands up on the funnel
            if (!Plugin.KeyHeld(KeyFor(pending)) || tornadoFx(pending) == null) pending = null;
            else if (Time.time - pendingTime >= Plugin.TornadoHoldTime.Value)
            {
                StartRide(player, pending);
                pending = null;
            }
        }
        if (!Riding) return;

        if (player.IsDead() || fx == null || lifeTimer(ride) <= 0f) { EndRide(player); return; }

        // The 0.4 s grace stops a press landing right at ride start from ending the ride at once.
        // A fresh press of the same key dismounts him.
        if (Time.time - rideStart > 0.4f && takeInput(player) && Plugin.KeyDown(KeyFor(ride))) { EndRide(player, true); return; }

        // replace the funnel every few seconds; the old one trails along and fades
        if (Time.time >= nextRefresh && lifeTimer(ride) > FadeDelay) Refresh();

        UpdateTrailing(player);

        // ease the camera toward the configured riding distance
        GameCamera camera = GameCamera.instance;
        if (camera != null)
            cameraDistance(camera) = Mathf.MoveTowards(cameraDistance(camera), Plugin.TornadoCameraDistance.Value, 12f * Time.deltaTime);
    }

    private static void StartRide(Player player, AbilityTornado ability)
    {
        // a leap in progress ends before the ride begins
        if (NjordLeap.Busy) { NjordFx.Broadcast(player, NjordFx.LeapPoseOff, Vector3.zero, ZDOID.None); NjordLeap.Reset(); }
        ride = ability;
        fx = tornadoFx(ability);
        // The doubling undoes the halving of a charged funnel, so baseSpeed is always the
        // uncharged speed. Controls and EndRide halve it again for a charged one.
        baseSpeed = speed(ability) * (ThorTornado.Slowed(fx) ? 2f : 1f); // the core halved a charged one's speed
        // The ground point is taken TornadoOriginHeight below the funnel. Standing in water also
        // counts as a sea ride.
        waterRide = OverWater(fx.transform.position + Vector3.down * TornadoOriginHeight)
            || player.InWater();
        // Extra time is added before the water bonus is applied. A life of 8 s, 4 s extra and a
        // 0.5 bonus gives (8 + 4) × 1.5 = 18 s.
        lifeTimer(ability) = (lifeTimer(ability) + Plugin.TornadoRideExtraTime.Value) * WaterFactor;

        rideCooldown = cooldownEffect?.GetValue(ability) as StatusEffect;
        // EndRide later cuts the cooldown back to the configured wait counted from that moment.
        SetCooldownRemaining(10000f); // long enough that the slot stays dark until he lets go

        stopEmote?.Invoke(player, null);

        riseFrom = player.transform.position;
        rideStart = Time.time;
        GameCamera camera = GameCamera.instance;
        if (camera != null)
        {
            savedMaxDistance = camera.m_maxDistance;
            savedDistance = cameraDistance(camera);
            // The limit is raised above the riding distance so the eased camera is never clamped.
            // EndRide restores the saved values.
            camera.m_maxDistance = Mathf.Max(savedMaxDistance, Plugin.TornadoCameraDistance.Value + 2f);
        }
        // This drops any funnels left trailing from an earlier ride.
        trailing.Clear();

        // the funnel's own sounds are silenced; the ride's hum follows him instead
        nextRefresh = pendingTime + RefreshInterval;
        // The funnel's sounds are silenced; TornadoOn starts a hum on the player instead.
        foreach (AudioPlayer au in fx.GetComponentsInChildren<AudioPlayer>()) au.Stop();

        NjordFx.Broadcast(player, NjordFx.TornadoOn, Vector3.zero, ZDOID.None);
        player.Message(MessageHud.MessageType.Center, waterRide ? Loc.T("lad_tornado_sea") : Loc.T("lad_tornado_steer"), 0, null);
    }

    private static void Refresh()
    {
        GameObject old = fx;
        GameObject refreshed = Helper.SpawnGameObject(NorseDemigods.Resources.FxTornado, old.transform.position, old.transform.rotation);
        Helper.DestroyFx(refreshed, false);
        // The new funnel is pointed at from the ability, so its movement, lifetime and damage
        // carry over to the replacement.
        tornadoFx(ride) = refreshed;
        fx = refreshed;
        if (ThorTornado.Slowed(old))
        {
            Player ownerNow = Player.m_localPlayer;
            if (ownerNow != null) ThorStormFx.Broadcast(ownerNow, 10, Vector3.zero, Vector3.zero, KvasirAbilities.IdOf(refreshed.transform));
        }
        nextRefresh = Time.time + RefreshInterval;
        // The old funnel keeps following the new one and starts fading after FadeDelay.
        trailing.Add(new(old, Time.time + FadeDelay));
    }
    private static void UpdateTrailing(Player player)
    {
        // The loop runs backwards so RemoveAt doesn't skip the next entry.
        for (int i = trailing.Count - 1; i >= 0; i--)
        {
            GameObject old = trailing[i].Key;
            if (old == null) { trailing.RemoveAt(i); continue; }
            if (fx != null) old.transform.position = fx.transform.position;
            // the old funnel fades once its delay has passed
            if (trailing[i].Value > 0f && Time.time >= trailing[i].Value)
            {
                NjordFx.Broadcast(player, NjordFx.TornadoFade, Vector3.zero, KvasirAbilities.IdOf(old.transform));
                // A time of 0 marks a funnel as already faded. It still follows the ride until it
                // is destroyed.
                trailing[i] = new(old, 0f);
            }
        }
    }

    private static void FadeAllTrailing(Player player)
    {
        // Only funnels not yet faded are sent a fade. Clearing the list stops them from following
        // the ride.
        foreach (var e in trailing)
            if (e.Key != null && e.Value > 0f)
                NjordFx.Broadcast(player, NjordFx.TornadoFade, Vector3.zero, KvasirAbilities.IdOf(e.Key.transform));
        trailing.Clear();
    }

    private static void EndRide(Player player, bool early = false)
    {
        GameCamera camera = GameCamera.instance;
        if (camera != null)
        {
            camera.m_maxDistance = savedMaxDistance;
            // Min keeps the restored distance within the restored limit.
            cameraDistance(camera) = Mathf.Min(savedDistance, savedMaxDistance);
        }
        if (early && fx != null)
        {
            // let go early: the funnel goes on alone at its own speed for a short while
            speed(ride) = baseSpeed * (ThorTornado.Slowed(fx) ? 0.5f : 1f);
            // A long remaining life is cut to ReleasedLife; a shorter one is left as it is.
            lifeTimer(ride) = Mathf.Min(lifeTimer(ride), ReleasedLife);
            NjordFx.Broadcast(player, NjordFx.TornadoOff, Vector3.zero, ZDOID.None);
            NjordFx.Broadcast(player, NjordFx.TornadoLeft, Vector3.zero, KvasirAbilities.IdOf(fx.transform)); // the funnel keeps humming as it leaves
        }
        else NjordFx.Broadcast(player, NjordFx.TornadoOff, Vector3.zero, fx != null ? KvasirAbilities.IdOf(fx.transform) : ZDOID.None);
        FadeAllTrailing(player);
        // This must run before rideCooldown is cleared and before waterRide is reset below.
        SetCooldownRemaining(waterRide ? Plugin.WaterTornadoCooldown.Value : Plugin.TornadoRideCooldown.Value);
        rideCooldown = null;

        ride = null;
        fx = null;
        waterRide = false;
        ForgetGround(player);
        // For the next 2 s Guarding is true, with the guarded spot starting where he dismounted.
        guardUntil = Time.time + 2f;
        guardPosition = player.transform.position;
        if (!player.IsDead()) player.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet, true);
        Plugin.Instance.StartCoroutine(NoFallDamage(player));
    }

    public static void Controls(Player player, Vector3 movedir)
    {
        Vector3 look = player.GetLookDir();
        look.y = 0f;
        look = look.sqrMagnitude > 0.001f ? look.normalized : player.transform.forward;
        // movedir.z steers along the flattened look direction and movedir.x sideways. Cross(up,
        // look) points to his right.
        Vector3 dir = movedir.z * look + movedir.x * Vector3.Cross(Vector3.up, look);
        if (dir.sqrMagnitude > 0.01f)
        {
            direction(ride) = dir.normalized;
            // With base 10, a 0.5 speed bonus, a 0.5 water bonus and a charged funnel, the speed
            // is 10 × 1.5 × 1.5 × 0.5 = 11.25.
            speed(ride) = baseSpeed * (1f + Plugin.TornadoRideSpeedBonus.Value) * WaterFactor * (ThorTornado.Slowed(fx) ? 0.5f : 1f);
        }
        else speed(ride) = 0f;
    }

    public static void FixedUpdate(Player player)
    {
        if (fx == null) return;
        // The funnel's origin sits TornadoOriginHeight below its transform, so the ride height is
        // measured from that origin.
        Vector3 target = fx.transform.position + Vector3.up * (Plugin.TornadoRideHeight.Value - TornadoOriginHeight);

        // he is lifted smoothly from where he stood up to the riding height
        float risen = Mathf.Clamp01((Time.time - rideStart) / RiseTime);
        // Smoothstep eases both ends of the rise. At a quarter of RiseTime he has covered 0.15625
        // of the way, and at half he has covered exactly half.
        Vector3 carried = Vector3.Lerp(riseFrom, target, risen * risen * (3f - 2f * risen));

        // the funnel carries him: body and transform are pinned to it every physics step
        Rigidbody rb = body(player);
        if (rb != null)
        {
            rb.position = carried;
            // Zeroing the velocity keeps gravity and leftover momentum from pulling him off
            // between steps.
            rb.linearVelocity = Vector3.zero;
        }

        player.transform.position = carried;
        maxAirAltitude(player) = carried.y; // so the landing doesn't hurt him
        ForgetGround(player); // the funnel is not ground
    }

    // keep the fall harmless until he is on the ground or swimming again
    public static void BackToGround(Player player)
    {
        ForgetGround(player);
        Plugin.Instance.StartCoroutine(NoFallDamage(player));
    }

    private static IEnumerator NoFallDamage(Player player)
    {
        // The protection runs for at most 6 s even if he never lands.
        float timeout = Time.time + 6f;
        while (player != null && !player.IsDead() && !player.IsOnGround()
               && !player.IsSwimming() && Time.time < timeout)
        {
            // Fall damage is measured from the highest air altitude, so resetting it every frame
            // keeps any fall at zero height.
            maxAirAltitude(player) = player.transform.position.y;
            yield return null;
        }
        // This reset also covers the frame he lands on.
        if (player != null) maxAirAltitude(player) = player.transform.position.y;
    }

    [HarmonyPatch(typeof(AbilityTornado), nameof(AbilityTornado.Execute))]
    private static class AbilityTornado_Execute_Patch
    {
        private static void Postfix(AbilityTornado __instance)
        {
            // Only the local player's own tornado that actually spawned a funnel can become a
            // ride.
            if (__instance.Owner != Player.m_localPlayer || tornadoFx(__instance) == null) return;
            pending = __instance;
            pendingTime = Time.time;
        }
    }

    [HarmonyPatch(typeof(AbilityTornado), nameof(AbilityTornado.GetDamagePerTick), [typeof(float)])]
    private static class AbilityTornado_GetDamagePerTick_Patch
    {
        private static void Postfix(AbilityTornado __instance, ref float __result)
        {
            // Over water with a 0.5 bonus on a charged funnel, the factor is 0.7 × 1.5 × 1.45 ≈
            // 1.52.
            if (__instance == ride)
                __result *= RideDamageFactor * WaterFactor;
            // a charged funnel strikes harder
            if (ThorTornado.Slowed(tornadoFx(__instance)))
                __result *= ChargedDamageFactor;
        }
    }

    // riding the funnel earns the local player no energy
    [HarmonyPatch(typeof(SE_Demigod), nameof(SE_Demigod.AddEnergy))]
    private static class SE_Demigod_AddEnergy_Patch
    {
        /// <summary>
        /// Returning false skips AddEnergy for the local player while he rides; other owners are
        /// unaffected.
        /// </summary>
        private static bool Prefix(SE_Demigod __instance) => ride == null || __instance.Owner != Player.m_localPlayer;
    }

    // the funnel shields him while he rides
    [HarmonyPatch(typeof(Player), nameof(Player.GetBodyArmor))]
    private static class Player_GetBodyArmor_Patch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            if (ride != null && __instance == Player.m_localPlayer) __result += RideArmor;
        }
    }
}
