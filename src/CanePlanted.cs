/*
 * Makes a dropped cane item act as a fixed object. On start it turns off auto pickup and auto
 * destroy and freezes its rigidbody. On the network owner only, it also turns the cane upright and
 * sets it on the ground. Every instance registers a water dome at its position with WaterHoles and
 * removes it again on destroy. Two Harmony postfixes support this: one stops dropped NjordCane
 * items from being auto-picked up, and one adds this component in Awake to any ItemDrop whose
 * synced ZDO has the Key flag set.
 */
using HarmonyLib;
using NorseDemigods;
using UnityEngine;

namespace LoreAccurateDemigods
{
    /// <summary>
    /// A cane item standing in the ground: it cannot be picked up automatically, does not
    /// despawn, stands upright and keeps a water dome around itself.
    /// </summary>
    internal class CanePlanted : MonoBehaviour
    {
        /// <summary>
        /// Hashed with GetStableHashCode so every client reads the same ZDO bool key; the Awake
        /// patch below checks it.
        /// </summary>
        public static readonly int Key = "opt_cane_planted".GetStableHashCode();

        private void Start()
        {
            // No auto pickup, no despawn, no physics.
            var item = GetComponent<ItemDrop>();
            if (item != null)
            {
                item.m_autoPickup = false;
                item.m_autoDestroy = false;
            }
            var rb = GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.isKinematic = true;
            }
            var nv = GetComponent<ZNetView>();
            // Only the owner moves the transform; other clients skip StandUp but still get the
            // dome and sounds below.
            if (nv != null && nv.IsValid() && nv.IsOwner())
            {
                StandUp();
            }
            // The dome is keyed by this component, which is how OnDestroy removes exactly this
            // one.
            WaterHoles.AddDome(this, transform.position, Plugin.CaneDomeRadius.Value);
            Helper.PlaySoundEffect(NorseDemigods.Resources.SfxWaterSplash, transform.position);
            Helper.PlaySoundEffect(NorseDemigods.Resources.SfxWaveExplosion, transform.position);
        }

        /// <summary>
        /// Turns the staff upright and sets it on the ground below, sunk in a little.
        /// </summary>
        private void StandUp()
        {
            var model = GetComponentInChildren<CaneModel>();
            if (model == null)
            {
                return;
            }
            var body = transform;
            // Pre-multiplying applies the correction in world space, turning the whole body so the
            // model's up axis lines up with world up.
            body.rotation = Quaternion.FromToRotation(model.transform.up, Vector3.up) * body.rotation;

            // Cached in a static on first use; 0 means the mask has not been built yet.
            if (groundMask == 0)
            {
                groundMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
            }
            float ground;
            // The ray starts 5 m above the item and reaches 30 m down, so ground up to 25 m below
            // is found; on a miss the ground is taken as 1 m below the item.
            var from = new Vector3(body.position.x, body.position.y + 5f, body.position.z);
            if (Physics.Raycast(from, Vector3.down, out var hit, 30f, groundMask, QueryTriggerInteraction.Ignore))
            {
                ground = hit.point.y;
            }
            else
            {
                ground = body.position.y - 1f;
            }
            float length = model.Length * model.transform.lossyScale.y;
            // The model's origin goes one scaled model length above a point 0.3 below the ground;
            // e.g. ground 10, Length 1.2, scale 1 gives targetY 10.9.
            float targetY = ground - Sink + length;
            var shift = new Vector3(model.transform.position.x, targetY, model.transform.position.z)
                - model.transform.position;
            // The shift is measured on the child model but applied to the root. Only its y part is
            // non-zero, so the object moves straight up or down.
            body.position += shift;
        }

        private const float Sink = 0.3f;
        private static int groundMask;

        private void OnDestroy()
        {
            WaterHoles.RemoveDome(this);
        }

        [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.DropItem))]
        private static class ItemDrop_DropItem_Patch
        {
            private static void Postfix(ItemDrop.ItemData item, ItemDrop __result)
            {
                if (__result != null && GodItems.IsItem(item, "NjordCane"))
                {
                    __result.m_autoPickup = false;
                }
            }
        }

        [HarmonyPatch(typeof(ItemDrop), "Awake")]
        private static class ItemDrop_Awake_Patch
        {
            private static void Postfix(ItemDrop __instance)
            {
                var nv = __instance.GetComponent<ZNetView>();
                var zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                // The GetComponent check keeps a second CanePlanted from being added to the same
                // item.
                if (zdo != null && zdo.GetBool(Key) && __instance.GetComponent<CanePlanted>() == null)
                {
                    __instance.gameObject.AddComponent<CanePlanted>();
                }
            }
        }
    }
}
