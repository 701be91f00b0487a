/*
 * Turns the NjordCane weapon into Njord's abilities for the local player. Harmony prefixes
 * intercept StartAttack, where primary calls PartWater and secondary calls Ice, and SetControls,
 * where block calls Storm. While the cane is held, block, run, dodge and similar inputs are
 * cleared, and movement is frozen while busy; a postfix scales jog speed. Each ability checks its
 * cooldown timestamp, sets busyUntil and sends its effects over one routed RPC whose kind code
 * RPC_Cane dispatches to WaterHoles, StormControl, IceField or CanePose. Tick drives WaterHoles,
 * StormControl and the throw-key hold.
 */
using HarmonyLib;
using NorseDemigods;
using UnityEngine;

namespace LoreAccurateDemigods
{
    /// <summary>
    /// Njord's cane: attack parts the water ahead of him, secondary attack sends an ice wave,
    /// block raises a storm, and the throw key casts frost (tap) or breaks all of it (hold).
    /// Every strike is shown to everyone as a pound of the cane.
    /// </summary>
    internal static class NjordCane
    {
        private const string RpcName = "LAD_NjordCane";
        private const int KindPartOpen = 1;
        private const int KindStorm = 3;
        private const int KindIce = 4;
        private const int KindPound = 5;
        private const int KindIceBreak = 6;
        /// <summary>
        /// Timestamps in Time.time, kept in statics on this client only.
        /// </summary>
        private static float partReadyAt;
        private static float stormReadyAt;
        private static float iceReadyAt;
        private static float busyUntil;
        private const float PlantHoldTime = 0.6f;
        private static float plantHold;

        public static float StormCooldownLeft
        {
            get { return Mathf.Max(0f, stormReadyAt - Time.time); }
        }

        public static float IceCooldownLeft
        {
            get { return Mathf.Max(0f, iceReadyAt - Time.time); }
        }

        public static void RegisterRpc()
        {
            // The generic parameters must match the InvokeRoutedRPC argument order: ZDOID, kind,
            // center, dir, value.
            ZRoutedRpc.instance?.Register<ZDOID, int, Vector3, Vector3, int>(RpcName, RPC_Cane);
        }

        // ---------------------------------------------------------------- owner (Njord)

        public static bool HasCane(Player player)
        {
            var weapon = player == null ? null : player.GetCurrentWeapon();
            return player != null && GodItems.IsItem(weapon, "NjordCane");
        }

        private static void Broadcast(Player player, int kind, Vector3 center, Vector3 dir, int value)
        {
            // Apart from sounds and messages, the caster applies nothing directly; every visible
            // effect goes through this RPC.
            ZRoutedRpc.instance?.InvokeRoutedRPC(0L, RpcName,
                player.GetZDOID(), kind, center, dir, value);
        }

        private static void RPC_Cane(long sender, ZDOID njordId, int kind,
            Vector3 center, Vector3 dir, int value)
        {
            var go = ZNetScene.instance?.FindInstance(njordId);
            // njord is null when the caster's instance isn't found on this peer; Pound then does
            // nothing, and IceField.Create receives null.
            var njord = go != null ? go.GetComponent<Player>() : null;
            switch (kind)
            {
                case KindPartOpen:  WaterHoles.Open(value, center, dir); break;
                case KindStorm:     StormControl.Begin(center, 0f); break;
                case KindIce:       IceField.Create(center, dir, value, njord); break;
                case KindPound:     if (njord != null) CanePose.Get(njord).Pound(value); break;
                case KindIceBreak:  IceField.BreakAt(center, dir); break;
            }
        }

        // ---------------------------------------------------------------- bang the floor

        private static Vector3 Flat(Vector3 v) { v.y = 0f; return v.sqrMagnitude > 0.001f ? v.normalized : Vector3.forward; }

        private static void PartWater(Player player)
        {
            // One second between partings; presses during the cooldown are ignored without a
            // message.
            if (Time.time < partReadyAt)
            {
                return;
            }
            partReadyAt = Time.time + 1.0f;
            var fwd = Flat(player.transform.forward);
            var length = Plugin.PartLength.Value;
            var at = player.transform.position + fwd * (length * 0.5f);
            bool water = false;
            // Checks 7 evenly spaced points out to the full length, e.g. every 2 m for length 12,
            // and stops at the first where sea level is more than 0.5 above the ground.
            for (int i = 0; i <= 6 && !water; i++)
            {
                var p = player.transform.position + fwd * (length * i / 6f);
                water = ZoneSystem.instance != null
                    && NjordWave.SeaLevel(p) - ZoneSystem.instance.GetGroundHeight(p) > 0.5f;
            }
            if (!water)
            {
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("lad_cane_no_water"));
                return;
            }
            Broadcast(player, KindPound, Vector3.zero, Vector3.zero, 1);
            // The random value is sent, not rolled per peer, so every receiver opens the water
            // with the same number.
            Broadcast(player, KindPartOpen, at, fwd, UnityEngine.Random.Range(1, int.MaxValue));
            Helper.PlaySoundEffect(NorseDemigods.Resources.SfxWaterSplash, at);
            // Blocks other cane attacks and freezes movement for one strike's length.
            busyUntil = Time.time + PlantHoldTime;
        }

        /// <summary>
        /// Block: he pounds the cane three times, and the storm rises after the last strike.
        /// </summary>
        private static void Storm(Player player)
        {
            if (Time.time < stormReadyAt)
            {
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("lad_cd_storm",
                    new object[] { Mathf.CeilToInt(stormReadyAt - Time.time) }));
                return;
            }
            stormReadyAt = Time.time + Plugin.StormCooldown.Value;
            // 1.8 s is three strikes of 0.6 s; the storm itself fires at 1.7 s.
            busyUntil = Time.time + 1.8f;
            Broadcast(player, KindPound, Vector3.zero, Vector3.zero, 3);
            Plugin.Instance.StartCoroutine(StormAfterPounding(player));
        }

        private static System.Collections.IEnumerator StormAfterPounding(Player player)
        {
            // The coroutine runs on the plugin instance; the null check catches a player destroyed
            // during the wait.
            yield return new WaitForSeconds(1.7f);
            if (player != null)
            {
                Broadcast(player, KindStorm, player.transform.position, Vector3.zero, 0);
                player.Message(MessageHud.MessageType.Center, Loc.T("lad_cane_ocean_angry"));
            }
        }

        /// <summary>Secondary attack: one pound, then an ice wave rolls out in front of him.</summary>
        private static void Ice(Player player)
        {
            if (Time.time < iceReadyAt)
            {
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("lad_cd_ice_wave",
                    new object[] { Mathf.CeilToInt(iceReadyAt - Time.time) }));
                return;
            }
            iceReadyAt = Time.time + Plugin.IceCooldown.Value;
            busyUntil = Time.time + 0.7f;
            Broadcast(player, KindPound, Vector3.zero, Vector3.zero, 1);
            Plugin.Instance.StartCoroutine(IceAfterPound(player));
        }

        private static System.Collections.IEnumerator IceAfterPound(Player player)
        {
            // A strike's tip is back down by 0.4 s, so the wave starts just after the pound lands.
            yield return new WaitForSeconds(0.45f);
            if (player != null)
            {
                Broadcast(player, KindIce, player.transform.position, Flat(player.transform.forward),
                    UnityEngine.Random.Range(1, int.MaxValue));
            }
        }

        public static void BroadcastIceBreak(Vector3 position, Vector3 size)
        {
            // No caster is needed, so ZDOID.None is sent, and the size goes in the direction slot.
            ZRoutedRpc.instance?.InvokeRoutedRPC(0L, RpcName, ZDOID.None, KindIceBreak, position, size, 0);
        }

        public static void Tick()
        {
            WaterHoles.Tick();
            StormControl.Tick();
            UpdatePlant(Player.m_localPlayer);
        }

        // ---------------------------------------------------------------- holding fire on Cold

        public static bool HandlesThrowKey
        {
            get
            {
                var player = Player.m_localPlayer;
                return player != null && HasCane(player) && Plugin.IsGod(player, "Njord");
            }
        }

        private static void UpdatePlant(Player player)
        {
            bool held = player != null && HasCane(player)
                && Plugin.IsGod(player, "Njord") && takeInput(player);
            if (held && Plugin.KeyHeld(Plugin.GetThrowKey()))
            {
                // -1 marks that BreakAll already fired during this hold; it stays until the key is
                // released and reset to 0.
                if (plantHold >= 0f)
                {
                    plantHold += Time.deltaTime;
                    if (plantHold >= PlantHoldTime)
                    {
                        plantHold = -1f;
                        NjordFrost.BreakAll(player);
                    }
                }
                return;
            }
            // A short press casts when the key comes up; holding it long enough breaks instead.
            if (held && plantHold > 0f)
            {
                NjordFrost.Cast(player);
            }
            plantHold = 0f;
        }

        /// <summary>A single pound of the cane, shown to everyone.</summary>
        public static void Pound(Player player)
        {
            Broadcast(player, KindPound, Vector3.zero, Vector3.zero, 1);
        }

        /// <summary>
        /// Bound once, when the type initializes, to Player's non-public TakeInput.
        /// </summary>
        private static readonly System.Func<Player, bool> takeInput =
            AccessTools.MethodDelegate<System.Func<Player, bool>>(AccessTools.Method(typeof(Player), "TakeInput"));

        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static class Humanoid_StartAttack_Patch
        {
            /// <summary>
            /// A higher priority runs earlier, so this goes before prefixes at Priority.First.
            /// </summary>
            [HarmonyPriority(Priority.First + 1)]
            private static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
            {
                if (__instance != Player.m_localPlayer || !HasCane((Player)__instance))
                {
                    return true;
                }
                // Returning false skips the original StartAttack, and the false result reports
                // that no attack started.
                __result = false;  // the vanilla weapon has nothing to do with the attack key
                var player = (Player)__instance;
                // Holders who are not Njord still have their attacks suppressed, but trigger
                // nothing.
                if (!Plugin.IsGod(player, "Njord") || Time.time < busyUntil)
                {
                    return false;
                }
                if (secondaryAttack)
                {
                    NjordCane.Ice(player);
                }
                else
                {
                    NjordCane.PartWater(player);
                }
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), "SetControls")]
        private static class Player_SetControls_Patch
        {
            private static void Prefix(Player __instance, ref Vector3 movedir,
                ref bool block, ref bool blockHold, ref bool run, ref bool autoRun, ref bool dodge, ref bool jump)
            {
                if (__instance != Player.m_localPlayer || !HasCane(__instance))
                {
                    return;
                }
                // Holding block re-enters Storm only once busyUntil has passed, and the cooldown
                // gates it after that.
                if (block && Plugin.IsGod(__instance, "Njord") && Time.time >= busyUntil)
                {
                    NjordCane.Storm(__instance);
                }
                // Cleared for any local cane holder, Njord or not.
                block = blockHold = run = autoRun = dodge = false;
                if (Time.time < busyUntil)
                {
                    movedir = Vector3.zero;
                    jump = false;
                }
            }
        }

        [HarmonyPatch(typeof(Player), "GetJogSpeedFactor")]
        private static class Player_GetJogSpeedFactor_Patch
        {
            private static void Postfix(Player __instance, ref float __result)
            {
                if (__instance == Player.m_localPlayer && HasCane(__instance))
                {
                    __result *= Plugin.CaneWalkSpeed.Value;
                }
            }
        }

        [HarmonyPatch(typeof(Player), "Awake")]
        private static class Player_Awake_Patch
        {
            private static void Postfix(Player __instance)
            {
                // Gives every Player, remote ones too, a CanePose, so pound RPCs can animate them.
                CanePose.Get(__instance);
            }
        }
    }
}
