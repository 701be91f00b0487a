/*
 * Widens and thickens a humanoid character's shoulders and arms while it is Thor and the bulk
 * option is on, and puts them back otherwise. A Harmony postfix on Player.Awake attaches one
 * component per player. Each LateUpdate rereads the god and the option once a second. It caches
 * the four arm bones per side through Prepare, with their original local values, and rescales them
 * from those originals every frame. Restore writes the originals back once when the check turns
 * off.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using NorseDemigods;
using UnityEngine;

namespace LoreAccurateDemigods
{
    internal class ThorBulk : MonoBehaviour
    {
        private Player player;
        /// <summary>
        /// Null until the first Prepare. An empty array marks a model without the needed humanoid
        /// bones, and Prepare then returns false at once on every later call.
        /// </summary>
        private Side[] sides;
        /// <summary>
        /// True while the bones hold scaled values, so Restore runs once on turning off rather than
        /// every frame.
        /// </summary>
        private bool applied;
        /// <summary>
        /// Time at which the god and the option are read again; the result is kept in thor between
        /// checks.
        /// </summary>
        private float nextCheck;
        private bool thor;

        /// <summary>
        /// The bones of one arm with their local offsets and scales as first seen, so each frame
        /// scales from these baselines instead of compounding on the previous frame's result.
        /// </summary>
        private class Side
        {
            public Transform Shoulder, Arm, ForeArm, Hand;
            public Vector3 ArmPos, ForeArmPos, HandPos;
            public Vector3 ShoulderScale, ArmScale, ForeArmScale, HandScale;
        }

        private void Awake()
        {
            player = GetComponent<Player>();
        }

        private bool Prepare()
        {
            // The cache is built once; later calls keep using the bones found first.
            if (sides != null)
            {
                return sides.Length > 0;
            }
            GameObject visual = player.GetVisual();
            Animator animator = visual != null ? visual.GetComponentInChildren<Animator>() : null;
            if (animator == null || !animator.isHuman)
            {
                sides = new Side[0];
                return false;
            }
            sides = new Side[2];
            for (int i = 0; i < 2; i++)
            {
                bool left = i == 0;
                Side side = new Side
                {
                    Shoulder = animator.GetBoneTransform(left ? HumanBodyBones.LeftShoulder : HumanBodyBones.RightShoulder),
                    Arm = animator.GetBoneTransform(left ? HumanBodyBones.LeftUpperArm : HumanBodyBones.RightUpperArm),
                    ForeArm = animator.GetBoneTransform(left ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm),
                    Hand = animator.GetBoneTransform(left ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand)
                };
                // A missing bone on either side leaves neither side usable, so both are dropped
                // and scaling never runs.
                if (side.Shoulder == null || side.Arm == null || side.ForeArm == null || side.Hand == null)
                {
                    sides = new Side[0];
                    return false;
                }
                side.ArmPos = side.Arm.localPosition;
                side.ForeArmPos = side.ForeArm.localPosition;
                side.HandPos = side.Hand.localPosition;
                side.ShoulderScale = side.Shoulder.localScale;
                side.ArmScale = side.Arm.localScale;
                side.ForeArmScale = side.ForeArm.localScale;
                side.HandScale = side.Hand.localScale;
                sides[i] = side;
            }
            return true;
        }

        /// <summary>
        /// Runs after the animator has posed the bones, so the scaling is written again every frame
        /// on top of the current pose.
        /// </summary>
        private void LateUpdate()
        {
            if (Time.time >= nextCheck)
            {
                nextCheck = Time.time + 1f;
                thor = Plugin.GodName(player) == "Thor" && Plugin.ThorBulkEnabled.Value;
            }
            if (!thor)
            {
                if (applied)
                {
                    Restore();
                }
                return;
            }
            if (!Prepare())
            {
                return;
            }
            float shoulder = Plugin.ThorShoulderBulk.Value;
            float width = Plugin.ThorShoulderWidth.Value;
            float arm = Plugin.ThorArmThickness.Value;
            float forearm = Plugin.ThorForearmThickness.Value;
            foreach (Side side in sides)
            {
                side.Shoulder.localScale = side.ShoulderScale * shoulder;
                // parented offsets are relative to the scaled parent; the chain out to the fingertip
                // is kept invariant: divide every offset by the scale of the bones it lives in.
                side.Arm.localPosition = side.ArmPos * (width / shoulder);
                // With shoulder 1.2, width 1.1 and arm 1.3, the arm's local offset becomes ArmPos
                // × 0.917, which is × 1.1 once the shoulder's 1.2 applies. Its local scale
                // ArmScale × 1.083 likewise comes out at × 1.3. The forearm's offset, divided by
                // 1.3, keeps its original length.
                side.Arm.localScale = side.ArmScale * (arm / shoulder);
                side.ForeArm.localPosition = side.ForeArmPos / arm;
                side.ForeArm.localScale = side.ForeArmScale * (forearm / arm);
                side.Hand.localPosition = side.HandPos / forearm;
                // The hand's local scale cancels the forearm factor, so the hand ends up at its
                // original size.
                side.Hand.localScale = side.HandScale / forearm;
            }
            applied = true;
        }

        private void Restore()
        {
            // The flag is cleared first, so a model with no usable sides still counts as restored.
            applied = false;
            if (sides == null)
            {
                return;
            }
            foreach (Side side in sides)
            {
                // Unity reports destroyed transforms as null, so a side whose shoulder is gone is
                // skipped.
                if (side.Shoulder == null)
                {
                    continue;
                }
                side.Shoulder.localScale = side.ShoulderScale;
                side.Arm.localPosition = side.ArmPos;
                side.Arm.localScale = side.ArmScale;
                side.ForeArm.localPosition = side.ForeArmPos;
                side.ForeArm.localScale = side.ForeArmScale;
                side.Hand.localPosition = side.HandPos;
                side.Hand.localScale = side.HandScale;
            }
        }

        [HarmonyPatch(typeof(Player), "Awake")]
        private static class Player_Awake_Patch
        {
            private static void Postfix(Player __instance)
            {
                // One component per player, and none at all when Plugin.Headless is set.
                if (!Plugin.Headless && __instance.GetComponent<ThorBulk>() == null)
                {
                    __instance.gameObject.AddComponent<ThorBulk>();
                }
            }
        }
    }
}
