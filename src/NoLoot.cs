using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LoreAccurateDemigods
{
	internal static class NoLoot
	{
		public static readonly int Marker = "LAD_NoLoot".GetStableHashCode();

		/// <summary>
		/// A counter rather than a flag, so a marked hit handled inside another marked hit ends
		/// suppression only when the outermost one finishes.
		/// </summary>
		static int depth;

		public static bool Active { get { return depth > 0; } }

		// Drops are held back only while a hit carrying the marker is being handled; the finalizers let go whatever happens.
		static bool Enter(HitData hit) { if (hit == null || hit.m_statusEffectHash != Marker) return false; depth++; return true; }
		/// <summary>
		/// Never drops below zero, even on an unmatched Leave.
		/// </summary>
		static void Leave(bool entered) { if (entered && depth > 0) depth--; }

		[HarmonyPatch(typeof(TreeBase), "RPC_Damage")]
		static class TreeBase_Patch { static void Prefix(HitData hit, out bool __state) => __state = Enter(hit); static System.Exception Finalizer(System.Exception __exception, bool __state) { Leave(__state); return __exception; } }
		[HarmonyPatch(typeof(MineRock), "RPC_Hit")]
		static class MineRock_Patch { static void Prefix(HitData hit, out bool __state) => __state = Enter(hit); static System.Exception Finalizer(System.Exception __exception, bool __state) { Leave(__state); return __exception; } }
		[HarmonyPatch(typeof(MineRock5), "RPC_Damage")]
		static class MineRock5_Patch { static void Prefix(HitData hit, out bool __state) => __state = Enter(hit); static System.Exception Finalizer(System.Exception __exception, bool __state) { Leave(__state); return __exception; } }
		[HarmonyPatch(typeof(Destructible), "RPC_Damage")]
		static class Destructible_Patch { static void Prefix(HitData hit, out bool __state) => __state = Enter(hit); static System.Exception Finalizer(System.Exception __exception, bool __state) { Leave(__state); return __exception; } }

		// A log splits into sub-logs from its own prefab field rather than a drop table: clear it for the call and put it back afterwards.
		[HarmonyPatch(typeof(TreeLog), "RPC_Damage")]
		static class TreeLog_Patch
		{
			static void Prefix(TreeLog __instance, HitData hit, out LogState __state)
			{
				__state = new LogState { Entered = Enter(hit) };
				if (__state.Entered)
				{
					// The instance's own field, not the prefab's — a log's RPC runs on the in-world object.
					__state.SubLog = __instance.m_subLogPrefab;
					__instance.m_subLogPrefab = null;
				}
			}

			static System.Exception Finalizer(TreeLog __instance, System.Exception __exception, LogState __state)
			{
				// The sub-log is put back before the depth is released, so the log never stays
				// without it.
				if (__state.Entered)
				{
					if (__instance != null)
						__instance.m_subLogPrefab = __state.SubLog;
					Leave(true);
				}
				return __exception;
			}
		}

		[HarmonyPatch(typeof(DropTable), "GetDropList", new System.Type[0])] // the parameterless overload
		static class DropTable_GetDropList_Patch { static void Postfix(ref List<GameObject> __result) { if (Active && __result != null) __result.Clear(); } }
		[HarmonyPatch(typeof(DropTable), "GetDropListItems")]
		static class DropTable_GetDropListItems_Patch { static void Postfix(ref List<ItemDrop.ItemData> __result) { if (Active && __result != null) __result.Clear(); } }

		struct LogState
		{
			public bool Entered;
			public GameObject SubLog;
		}
	}
}
