using HarmonyLib;
using UnityEngine;

namespace LoreAccurateDemigods
{
    // Drives Njord's leap, dive and water walk and his tornado ride for the local player: the
    // input each one takes, its work every frame and its physics step.
    internal static class NjordPatches
    {
        private static readonly System.Func<Player, bool> takeInput = AccessTools.MethodDelegate<System.Func<Player, bool>>(AccessTools.Method(typeof(Player), "TakeInput"));

        [HarmonyPatch(typeof(Player), "Update")]
        private static class Player_Update_Patch
        {
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer)
                {
                    return;
                }
                NjordTornado.Update(__instance);
                // Jump held while swimming counts towards the rise; anything else resets it.
                NjordLeap.SwimJump(__instance, !NjordLeap.Busy && __instance.IsSwimming()
                    && takeInput(__instance) && ZInput.GetButton("Jump"));
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        private static class Player_SetControls_Patch
        {
            private static void Prefix(Player __instance, ref Vector3 movedir, ref bool attack,
                ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold,
                ref bool block, ref bool blockHold, ref bool jump, ref bool crouch,
                ref bool autoRun, ref bool dodge)
            {
                if (__instance != Player.m_localPlayer)
                {
                    return;
                }
                if (NjordLeap.WaterWalking)
                {
                    // The game passes a press; the crouch needs Jump as it is held.
                    NjordLeap.WalkInput(__instance, movedir, takeInput(__instance) && ZInput.GetButton("Jump"));
                }
                else if (NjordTornado.Riding)
                {
                    NjordTornado.Controls(__instance, movedir);
                }
                else if (NjordBubble.Active)
                {
                    NjordBubble.Controls(__instance, movedir);
                }
                else
                {
                    return;
                }
                // The ability steers with the input, so the game does not act on it.
                movedir = Vector3.zero;
                attack = attackHold = secondaryAttack = secondaryAttackHold = false;
                block = blockHold = jump = crouch = autoRun = dodge = false;
            }
        }

        // The leap, water walk and ride end when the local player goes away. Low priority lets
        // NjordTentacles' reset let go of the cooldown the leap holds first, so this starts none.
        [HarmonyPatch(typeof(Player), "OnDestroy")]
        private static class Player_OnDestroy_Patch
        {
            [HarmonyPriority(Priority.Low)]
            private static void Prefix(Player __instance)
            {
                if (__instance == Player.m_localPlayer)
                {
                    NjordLeap.Reset();
                    NjordTornado.Reset();
                }
            }
        }

        // Runs from Shell.FixedTick, after the vanilla movement of the local player's step.
        internal static class Character_CustomFixedUpdate_Patch
        {
            internal static void Postfix(Character __instance)
            {
                if (__instance != Player.m_localPlayer)
                {
                    return;
                }
                Player player = (Player)__instance;
                if (NjordLeap.NeedsPhysics)
                {
                    NjordLeap.FixedUpdate(player);
                }
                if (NjordTornado.Riding)
                {
                    NjordTornado.FixedUpdate(player);
                }
                else if (NjordTornado.Guarding)
                {
                    NjordTornado.Guard(player);
                }
            }
        }
    }
}
