/*
 * Drives Thor's thrown hammer and his storm-charged tornadoes. ThorFlyingHammer clones a hammer
 * model and flies it outward above the terrain. It then either lands and reports to its
 * ThorStormFx owner, or flies back to the owner's hand. ThorTornado hooks the restoration and
 * tornado abilities through Harmony: three seconds into an active heal, Thor's bolts feed each
 * tornado within 55 m, and one that has taken 1.5 seconds of bolts is broadcast as charged. A
 * charged tornado registered through OnCharged then moves at half speed and strikes enemies around
 * its base twice a second.
 */
using System.Collections.Generic;
using HarmonyLib;
using NorseDemigods;
using Abilities = NorseDemigods.Abilities;
using UnityEngine;

namespace LoreAccurateDemigods;

/// <summary>
/// The high execution order makes this LateUpdate run after scripts with lower orders, so PlaceEyes
/// works from positions those scripts have already set for the frame.
/// </summary>
[DefaultExecutionOrder(20000)]
internal class ThorEyesLate : MonoBehaviour
{
    /// <summary>
    /// Null until assigned by whoever adds the component; LateUpdate does nothing while it is null.
    /// </summary>
    public ThorStormFx fx;

    private void LateUpdate()
    {
        if (fx != null) fx.PlaceEyes();
    }
}

/// <summary>
/// Lives on its own root object made by Create. Update moves that root and spins the cloned model
/// about its mesh centre. The object destroys itself on landing, on arrival at the hand, when its
/// owner is gone, or after 16 seconds.
/// </summary>
internal class ThorFlyingHammer : MonoBehaviour
{
    /// <summary>
    /// Outward speed in metres per second before speedScale; a whole hammer flies 45 * 1.3 = 58.5
    /// m/s.
    /// </summary>
    public const float Speed = 45f;
    public const float ReturnSpeed = 55f;
    public const float MaxDistance = 115f;

    private ThorStormFx owner;
    private GameObject model;
    private Vector3 centerLocal;
    /// <summary>
    /// Spin angle in degrees, kept within 0..360.
    /// </summary>
    private float angle;
    private float started;
    /// <summary>
    /// 1.3 for a whole Mjolnir, else 1; through Lands it also decides whether Stop lands the hammer
    /// or turns it back.
    /// </summary>
    private float speedScale = 1f;

    public Vector3 Position { get; private set; }
    public Vector3 Direction { get; private set; }
    /// <summary>
    /// Counts outward distance only; it is not advanced while returning.
    /// </summary>
    public float Traveled { get; private set; }
    public bool Returning { get; private set; }

    /// <summary>
    /// Builds the flying object at start with a normalized direction; with a null source only the
    /// trail, light and sparks fly.
    /// </summary>
    public static ThorFlyingHammer Create(ThorStormFx owner, GameObject source, Vector3 start, Vector3 dir)
    {
        var go = new GameObject("thor_flying_hammer");
        var h = go.AddComponent<ThorFlyingHammer>();
        h.owner = owner;
        h.Position = start;
        h.Direction = dir.normalized;
        h.started = Time.time;
        go.transform.position = start;

        if (source != null)
        {
            var m = source.GetComponentInChildren<MjolnirModel>();
            h.speedScale = m != null && m.Whole ? 1.3f : 1f;

            // The clone is stripped of colliders and rigidbodies so it takes no part in physics
            // and its position is set only by Update.
            h.model = Instantiate(source, source.transform.position, source.transform.rotation);
            foreach (var c in h.model.GetComponentsInChildren<Collider>())
                Destroy(c);
            foreach (var rb in h.model.GetComponentsInChildren<Rigidbody>())
                Destroy(rb);
            h.model.transform.SetParent(go.transform, true);

            // Rebased about its centre so the spin is about the middle rather than one end.
            var bounds = new Bounds();
            // any records whether the first renderer has seeded the bounds, because a default
            // Bounds would also enclose the origin.
            var any = false;
            foreach (var r in h.model.GetComponentsInChildren<Renderer>())
            {
                if (!any) { bounds = r.bounds; any = true; } else bounds.Encapsulate(r.bounds);
            }
            // The world-space bounds centre is stored in the model's local space so Update can
            // re-place it after each rotation; with no renderers it falls back to the model pivot.
            h.centerLocal = any ? h.model.transform.InverseTransformPoint(bounds.center) : Vector3.zero;
        }

        h.AddTrail(go);
        h.AddLight(go);
        h.AddSparks(go);
        return h;
    }

    private void AddTrail(GameObject root)
    {
        // Without the shared line material no trail is added at all.
        if (Combat.LineMaterial == null) return;
        var trail = root.AddComponent<TrailRenderer>();
        trail.sharedMaterial = Combat.LineMaterial;
        trail.time = 0.35f;
        trail.startWidth = 0.6f;
        trail.endWidth = 0f;
        trail.minVertexDistance = 0.2f;
        trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        var gradient = new Gradient();
        // The trail fades from near-white at the head to blue at the tail, and from 0.9 alpha to
        // transparent.
        gradient.SetKeys(new[]
        {
            new GradientColorKey(new Color(0.85f, 0.95f, 1f), 0f),
            new GradientColorKey(new Color(0.3f, 0.55f, 1f), 1f)
        }, new[]
        {
            new GradientAlphaKey(0.9f, 0f),
            new GradientAlphaKey(0f, 1f)
        });
        trail.colorGradient = gradient;
    }

    private void AddLight(GameObject root)
    {
        var go = new GameObject("light");
        go.transform.SetParent(root.transform, false);
        var light = go.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(0.6f, 0.8f, 1f);
        light.range = 10f;
        light.intensity = 3f;
        light.shadows = LightShadows.None;
    }

    private void AddSparks(GameObject root)
    {
        // Lightning prefabs are built on demand if not cached yet; if that still yields none, the
        // hammer flies without sparks.
        if (Cache.FxLightningWithoutSoundOffline == null)
            NorseDemigods.Controllers.LightningEffect.CreatePrefabs();
        var prefab = Cache.FxLightningWithoutSoundOffline;
        if (prefab != null)
        {
            var sparks = Instantiate(prefab, root.transform);
            sparks.transform.localPosition = Vector3.zero;
            sparks.transform.localScale = Vector3.one * 0.8f;
        }
    }

    /// <summary>
    /// True only for a whole Mjolnir, because speedScale is above 1 only in that case.
    /// </summary>
    public bool Lands { get { return speedScale > 1f; } }

    /// <summary>
    /// A whole hammer reports the landing point and is destroyed at once; any other starts
    /// returning from at on the next Update.
    /// </summary>
    public void Stop(Vector3 at)
    {
        Position = at;
        if (Lands)
        {
            // Whole Mjolnir hits the ground.
            if (owner != null) owner.OnHammerLanded(at);
            Destroy(gameObject);
            return;
        }
        Returning = true;
    }

    /// <summary>
    /// Tells the owner the hammer is back before destroying itself; the timeout path uses it too,
    /// so OnHammerHome runs even when the hand was never reached.
    /// </summary>
    public void Arrive()
    {
        if (owner != null) owner.OnHammerHome();
        Destroy(gameObject);
    }

    private void Update()
    {
        var dt = Time.deltaTime;
        // The 16-second cap counts from Create regardless of phase, so a hammer that cannot reach
        // the hand still ends.
        if (owner == null || Time.time - started > 16f)
        {
            Arrive();
            return;
        }

        if (!Returning)
        {
            var step = Speed * speedScale * dt;
            var next = Position + Direction * step;
            // Stay above the ground.
            if (ZoneSystem.instance != null)
            {
                var ground = ZoneSystem.instance.GetGroundHeight(next);
                // Keeps the path at least 1 m above terrain, so a downward throw skims along the
                // ground instead of going under it.
                if (next.y < ground + 1f) next.y = ground + 1f;
            }
            Traveled += step;
            Position = next;
            // Turns back after 135 m; a whole hammer gets there in about 2.3 s at 58.5 m/s, a
            // plain one in 3 s at 45 m/s.
            if (Traveled > 135f) Returning = true;
        }
        else
        {
            // The hand position is re-read every frame so the return homes on a moving thrower.
            var home = owner.HandPosition();
            Position = Vector3.MoveTowards(Position, home, ReturnSpeed * speedScale * dt);
            // Direction keeps its last value within 0.1 m of the hand, since normalizing a
            // near-zero vector would give a useless facing.
            Direction = (home - Position).sqrMagnitude > 0.01f ? (home - Position).normalized : Direction;
            // The arrival radius is about 0.89 m, the square root of 0.8.
            if ((Position - home).sqrMagnitude < 0.8f)
            {
                Arrive();
                return;
            }
        }

        transform.position = Position;
        if (model != null)
        {
            // 1440 degrees per second is four turns a second, end over end about the right axis of
            // the flight direction.
            angle = (angle + 1440f * dt) % 360f;
            // Spin about the mesh centre.
            var rot = Quaternion.LookRotation(Direction) * Quaternion.AngleAxis(angle, Vector3.right);
            model.transform.rotation = rot;
            // TransformVector applies the new rotation and scale to the stored centre offset, so
            // subtracting it puts the mesh centre exactly at Position.
            model.transform.position = Position - model.transform.TransformVector(centerLocal);
        }
    }
}

/// <summary>
/// All state here is static and tracks only the local player, keyed by network id or by the local
/// player's tornado ability.
/// </summary>
internal static class ThorTornado
{
    private const float Range = 55f;
    private const float Delay = 3f;
    private const float ChargeAfter = 1.5f;
    private const float BoltInterval = 0.35f;
    private const float ChargedRadius = 12f;
    private const float BaseRadius = 4f;

    /// <summary>
    /// Private fields reached through Harmony field refs read and write the live fields, so
    /// speed(t) *= 0.5f changes the ability itself.
    /// </summary>
    private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> instances =
        AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");

    private static readonly AccessTools.FieldRef<Abilities.AbilityTornado, GameObject> tornadoFx =
        AccessTools.FieldRefAccess<Abilities.AbilityTornado, GameObject>("tornadoFx");

    private static readonly AccessTools.FieldRef<Abilities.AbilityTornado, float> speed =
        AccessTools.FieldRefAccess<Abilities.AbilityTornado, float>("speed");

    private static readonly AccessTools.FieldRef<Abilities.AbilityTornado, float> lifeTimer =
        AccessTools.FieldRefAccess<Abilities.AbilityTornado, float>("lifeTimer");

    /// <summary>
    /// Earliest time of the next channel pulse, shared by all tornadoes.
    /// </summary>
    private static float nextBolt;

    private static int tornadoHash;
    /// <summary>
    /// Lazily caches the tornado prefab's stable hash; it stays 0, and FindTornadoes returns
    /// nothing, until the tornado effect resource exists.
    /// </summary>
    private static int TornadoHash
    {
        get
        {
            if (tornadoHash == 0 && NorseDemigods.Resources.FxTornado != null)
                tornadoHash = NorseDemigods.Resources.FxTornado.name.GetStableHashCode();
            return tornadoHash;
        }
    }

    /// <summary>
    /// -1 means no heal is running; the Execute postfix sets it to the start time.
    /// </summary>
    private static float healStart = -1f;
    /// <summary>
    /// Seconds of bolts each tornado has taken since the last heal started, keyed by network id.
    /// </summary>
    private static readonly Dictionary<ZDOID, float> bolted = new Dictionary<ZDOID, float>();

    /// <summary>
    /// Charged tornado abilities mapped to seconds left until their next strike.
    /// </summary>
    private static readonly Dictionary<Abilities.AbilityTornado, float> strikeTimers =
        new Dictionary<Abilities.AbilityTornado, float>();

    /// <summary>
    /// The result list is reused on each call, so callers must finish with it before calling again.
    /// </summary>
    private static readonly List<ZNetView> found = new List<ZNetView>();
    private static List<ZNetView> FindTornadoes(Vector3 center, float range)
    {
        found.Clear();
        if (ZNetScene.instance == null || TornadoHash == 0) return found;
        var r2 = range * range;
        foreach (var kv in instances(ZNetScene.instance))
        {
            var nview = kv.Value;
            // Entries whose prefab hash is not the tornado's are skipped.
            if (nview == null || kv.Key == null || kv.Key.GetPrefab() != TornadoHash) continue;
            // Measured from the tornado's base, 9m below its effect.
            if (((nview.transform.position + Vector3.down * 9f) - center).sqrMagnitude <= r2) found.Add(nview);
        }
        return found;
    }

    private static void Channel(Player thor)
    {
        // Rate limit: at most one pulse per BoltInterval, covering all tornadoes at once.
        if (Time.time < nextBolt) return;
        nextBolt = Time.time + BoltInterval;

        var from = thor.GetCenterPoint() + Vector3.up * 0.4f;
        foreach (var nview in FindTornadoes(thor.transform.position, Range))
        {
            var zdo = nview.GetZDO();
            var id = zdo.m_uid;
            // The beam lands 2 to 7 m below the effect plus up to 1 m of jitter, on the lower part
            // of the column.
            var hit = nview.transform.position + Vector3.down * Random.Range(2f, 7f) + Random.insideUnitSphere;
            Abilities.AbilityLightningStrike.CreateLightningBeamEffects(from, hit);

            float t;
            // A missing entry reads as 0, so the first bolt brings it to 0.35.
            bolted.TryGetValue(id, out t);
            t += BoltInterval;
            bolted[id] = t;

            // True only on the bolt that crosses 1.5 s: four bolts give 1.4, the fifth 1.75. The
            // charge is broadcast once per tornado per heal, and not at all if it already carries
            // a charge component.
            if (t >= ChargeAfter && t - BoltInterval < ChargeAfter &&
                nview.GetComponent<ThorTornadoCharge>() == null)
            {
                ThorStormFx.Broadcast(thor, ThorStormFx.KindTornado, Vector3.zero, Vector3.zero, id);
                Helper.PlaySoundEffect(NorseDemigods.Resources.SfxThunderImpact, nview.transform.position);
            }
        }
    }

    [HarmonyPatch(typeof(Abilities.AbilityRestoration), "Execute")]
    private static class AbilityRestoration_Execute_Patch
    {
        private static void Postfix(Abilities.AbilityRestoration __instance)
        {
            // Only the local player's heal resets the channel, so remote casters do not restart
            // it.
            if (__instance.Owner == Player.m_localPlayer)
            {
                healStart = Time.time;
                bolted.Clear();
            }
        }
    }

    [HarmonyPatch(typeof(Abilities.AbilityRestoration), "Update")]
    private static class AbilityRestoration_Update_Patch
    {
        private static void Postfix(Abilities.AbilityRestoration __instance)
        {
            var owner = __instance.Owner;
            if (owner != Player.m_localPlayer) return;
            // An ended heal disarms channelling until Execute sets healStart again.
            if (!__instance.IsActive) { healStart = -1f; return; }
            // Channelling starts 3 s after the heal began and runs every frame the heal stays
            // active, for Thor only.
            if (healStart >= 0f && Time.time - healStart >= Delay && Plugin.IsGod(owner, "Thor"))
                Channel(owner);
        }
    }

    // A charged tornado hits enemies outside its base radius every half second.
    [HarmonyPatch(typeof(Abilities.AbilityTornado), "Update")]
    private static class AbilityTornado_Update_Patch
    {
        private static void Postfix(Abilities.AbilityTornado __instance, float dt)
        {
            float t;
            // Only tornadoes registered by OnCharged are handled; the Count check skips the lookup
            // when none are charged.
            if (strikeTimers.Count == 0 || !strikeTimers.TryGetValue(__instance, out t)) return;

            var fx = tornadoFx(__instance);
            // The entry is dropped once the effect is gone, the lifetime has run out or the owner
            // is no longer the local player; this stops strikes and frees the key.
            if (fx == null || lifeTimer(__instance) <= 0f ||
                __instance.Owner != Player.m_localPlayer)
            {
                strikeTimers.Remove(__instance);
                return;
            }

            t -= dt;
            if (t <= 0f)
            {
                // At most one strike per frame: t rises by 0.5 only once, so after a long frame it
                // can still be at or below 0 and strike again next frame.
                t += 0.5f;
                var center = fx.transform.position + Vector3.down * 9f;
                var damage = __instance.GetDamagePerTick();
                foreach (var hit in Combat.FindEnemies(__instance.Owner, center, ChargedRadius))
                {
                    var span = hit.transform.position - center;
                    span.y = 0f;
                    // Uses horizontal distance only; enemies within 4 m of the base are skipped,
                    // so strikes cover the ring from 4 to 12 m.
                    if (span.sqrMagnitude <= BaseRadius * BaseRadius) continue;
                    Combat.Hit(__instance.Owner, hit, 0f, damage, 5f, 0f);
                }
            }
            strikeTimers[__instance] = t;
        }
    }

    /// <summary>
    /// Registers the local player's tornado only when fx is that ability's current effect and it is
    /// not registered yet.
    /// </summary>
    public static void OnCharged(GameObject fx)
    {
        var owner = Player.m_localPlayer;
        if (owner == null || !Helper.TryGetDemigod<Demigod>(owner, out var me) ||
            me.Abilities == null ||
            !me.Abilities.TryGetValue(typeof(Abilities.AbilityTornado), out var ability))
            return;
        var t = (Abilities.AbilityTornado)ability;
        if (tornadoFx(t) == fx && !strikeTimers.ContainsKey(t))
        {
            // Halved once per registration; the ContainsKey guard stops repeated charges from
            // halving it again while the entry lives.
            speed(t) *= 0.5f;
            // The first strike comes half a second after charging.
            strikeTimers[t] = 0.5f;
        }
    }

    public static bool Slowed(GameObject fx)
    {
        // True once a charge component sits on the effect.
        return fx != null && fx.GetComponent<ThorTornadoCharge>() != null;
    }
}
