/*
 * Attaches to every player and, after other scripts' LateUpdates, moves a hammer carried on the
 * right back slot to the left thigh. It reads VisEquipment's private back-item hash and instance
 * through field references. When the instance changes, it hides every renderer outside the hammer
 * models and caches those models. Then, each frame, it places them from the hip and knee bone
 * positions.
 */
using HarmonyLib;
using UnityEngine;

namespace LoreAccurateDemigods;

// Moves the hammer slung on the back to the left thigh instead; the whole hammer sits a
// little further out than the shattered one. The item's other renderers are hidden.
[DefaultExecutionOrder(10005)]
internal class MjolnirHolster : MonoBehaviour
{
    private static readonly AccessTools.FieldRef<VisEquipment, int> rightBackHash =
        AccessTools.FieldRefAccess<VisEquipment, int>("m_currentRightBackItemHash");

    private static readonly AccessTools.FieldRef<VisEquipment, GameObject> rightBackInstance =
        AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightBackItemInstance");

    [HarmonyPatch(typeof(Player), "Awake")]
    private static class Player_Awake_Patch
    {
        private static void Postfix(Player __instance)
        {
            if (__instance.GetComponent<MjolnirHolster>() == null)
            {
                __instance.gameObject.AddComponent<MjolnirHolster>();
            }
        }
    }

    private VisEquipment vis;
    private Transform leftThigh;
    private Transform leftKnee;
    private GameObject instance;
    private bool holstered;
    private MjolnirModel[] models = new MjolnirModel[0];

    private void Awake()
    {
        vis = GetComponent<VisEquipment>();
        GameObject visual = GetComponent<Player>().GetVisual();
        Animator animator = visual != null ? visual.GetComponentInChildren<Animator>() : null;
        // Bones are only found on a humanoid rig. Without them, LateUpdate returns early every
        // frame.
        if (animator != null && animator.isHuman)
        {
            leftThigh = animator.GetBoneTransform(HumanBodyBones.LeftUpperLeg);
            leftKnee = animator.GetBoneTransform(HumanBodyBones.LeftLowerLeg);
        }
    }

    private void LateUpdate()
    {
        int carried = vis != null ? rightBackHash(vis) : 0;
        holstered = carried == GodItems.MjolnirHash || carried == GodItems.WholeMjolnirHash;
        if (!holstered || leftThigh == null || leftKnee == null)
        {
            return;
        }

        GameObject item = rightBackInstance(vis);
        // Models are looked up and renderers hidden only when the back-item object changes, not
        // every frame.
        if (item != instance)
        {
            instance = item;
            models = item != null ? item.GetComponentsInChildren<MjolnirModel>(true) : System.Array.Empty<MjolnirModel>();
            if (item != null)
            {
                // Everything but the hammer model itself is hidden rather than destroyed.
                foreach (Renderer r in item.GetComponentsInChildren<Renderer>(true))
                {
                    // GetComponentInParent includes the renderer's own object, so renderers on a
                    // model object stay visible too.
                    if (r.GetComponentInParent<MjolnirModel>() == null)
                    {
                        r.enabled = false;
                    }
                }
            }
        }

        if (models.Length == 0)
        {
            return;
        }

        Vector3 thigh = (leftKnee.position - leftThigh.position).normalized;
        Vector3 forward = transform.forward;
        Vector3 outward = -transform.right;
        // Only the first model decides whether the whole-hammer offsets are used.
        bool whole = models[0] != null && models[0].Whole;
        // The axis runs from hip to knee, tilted backwards by half of forward and slightly
        // outward. The whole hammer leans out a little more (0.08 against 0.06).
        Vector3 normal = (thigh - forward * 0.5f + outward * (whole ? 0.08f : 0.06f)).normalized;
        // The model's up axis is set along that tilted thigh axis, and its forward faces outward
        // projected onto the plane at right angles to it.
        Quaternion rot = Quaternion.LookRotation(Vector3.ProjectOnPlane(outward, normal), normal);
        // The hammer is placed 6 cm above the hip bone, 10 cm forward and 17 cm out to the left,
        // or 21 cm for the whole hammer.
        Vector3 pos = leftThigh.position + Vector3.up * 0.06f + outward * (whole ? 0.21f : 0.17f) + forward * 0.1f;
        foreach (MjolnirModel model in models)
        {
            if (model != null)
            {
                model.transform.SetPositionAndRotation(pos, rot);
            }
        }
    }
}
