using HarmonyLib;
using UnityEngine;

namespace LoreAccurateDemigods;

// The dropped hammer, lying on the ground: it is never picked up or despawned on its own,
// is stood upright once it has settled, and shows the aura when the camera is near.
internal class MjolnirGround : MonoBehaviour
{
    private ItemDrop drop;
    private ZNetView view;
    private MjolnirModel model;
    private float spawned;
    private float next;
    private bool stood;
    private MjolnirAura aura;
    private bool whole;

    private void Start()
    {
        drop = GetComponent<ItemDrop>();
        view = GetComponent<ZNetView>();
        model = GetComponentInChildren<MjolnirModel>();
        spawned = Time.time;
        if (drop != null)
        {
            drop.m_autoPickup = false;
            drop.m_autoDestroy = false;
        }

        whole = model != null && model.Whole;
    }

    /// <summary>
    /// Counts as upright when the model's up axis points within about 32° of straight down (cos 32°
    /// ≈ 0.85), so an upright hammer has its model inverted.
    /// </summary>
    public bool Upright => model != null && Vector3.Dot(model.transform.up, Vector3.down) > 0.85f;

    private void Update()
    {
        if (Time.time < next || drop == null)
        {
            return;
        }

        // These checks run at most every 0.4 s, not every frame.
        next = Time.time + 0.4f;
        bool flying = ThorReturn.IsFlying(gameObject);
        // If any client sees the hammer upright, it is marked as stood and is never set upright
        // again.
        if (!stood && Upright)
        {
            stood = true;
        }

        // Only the network owner stands it up, and only 0.6 s after spawn and never while it is
        // flying.
        if (!stood && !flying && Time.time - spawned > 0.6f && view != null && view.IsValid() && view.IsOwner())
        {
            Rigidbody body = GetComponent<Rigidbody>();
            // The hammer must not be simulated, or must be moving at under 1 m/s (squared speed
            // under 1).
            if (body == null || body.isKinematic || body.linearVelocity.sqrMagnitude < 1f)
            {
                GodItems.StandUpright(drop);
                stood = true;
            }
        }

        // The whole hammer lying in the world counts as seen.
        if (whole && !flying)
        {
            ThorMjolnir.SeenInWorld(drop);
        }

        bool showAura = Upright && !flying && Near();
        if (showAura && aura == null && model != null)
        {
            aura = model.gameObject.AddComponent<MjolnirAura>();
        }
        else if (!showAura && aura != null)
        {
            Destroy(aura);
            aura = null;
        }
    }

    // Within 45 m of the camera, or always when there is no camera.
    private bool Near()
    {
        Camera cam = Camera.main;
        // 2025 is 45 squared.
        return cam == null || (cam.transform.position - transform.position).sqrMagnitude < 2025f;
    }

    private void OnDestroy()
    {
        if (aura != null)
        {
            Destroy(aura);
        }
    }

    // The name check too: without a ZDO yet there is no prefab hash to go by.
    [HarmonyPatch(typeof(ItemDrop), "Awake")]
    private static class ItemDrop_Awake_Patch
    {
        private static void Postfix(ItemDrop __instance)
        {
            ZNetView view = __instance.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            int prefab = zdo?.GetPrefab() ?? 0;
            // With a ZDO the prefab hash decides. Without one, the name prefix decides, and
            // "ThorMjolnir" also matches names that only start with it.
            bool mjolnir = zdo != null
                ? prefab == GodItems.MjolnirHash || prefab == GodItems.WholeMjolnirHash
                : __instance.name.StartsWith("ThorShatteredMjolnir") || __instance.name.StartsWith("ThorMjolnir");
            if (mjolnir && __instance.GetComponent<MjolnirGround>() == null)
            {
                __instance.gameObject.AddComponent<MjolnirGround>();
            }
        }
    }
}
