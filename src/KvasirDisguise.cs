using System.Collections.Generic;
using HarmonyLib;
using NorseDemigods;
using UnityEngine;

namespace LoreAccurateDemigods;

/// <summary>
/// Kvasir's disguise. Crouch, hold Block and tap Attack to start casting; letting go of Attack
/// or Block stops the cast. Once the cast time has passed you take the shape of a rock, tree,
/// bush or other scenery of the biome you stand in, and nearby creatures lose track of you.
/// Jump, dodge or attack, and Kvasir is back. A damaging hit while casting breaks the cast.
///
/// The shape is one ZDO integer, so every client shows the same disguise.
/// </summary>
internal static class KvasirDisguise
{
	/// <summary>
	/// ZDO value: 0 means no disguise, Casting means the cast is under way, and any other value is
	/// the hash of the scenery prefab being worn.
	/// </summary>
	public static readonly int Key = "opt_disguise".GetStableHashCode();

	public const int Casting = 1;
	private const float MinSize = 0.5f;
	private const float MaxSize = 4f;

	private enum State
	{
		None,
		Casting,
		Hidden
	}

	private static State state;
	private static float castStart;
	private static float readyAt;
	private static bool waitRelease;
	private static readonly Dictionary<Heightmap.Biome, List<int>> cache = new();
	private static readonly AccessTools.FieldRef<Player, bool> crouchToggled = AccessTools.FieldRefAccess<Player, bool>("m_crouchToggled");
	internal static readonly AccessTools.FieldRef<Character, ZNetView> nview = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");

	public static bool Active => state != State.None;
	public static bool Hidden => state == State.Hidden;

	public static float CooldownLeft => Mathf.Max(0f, readyAt - Time.time);

	private static void SetZdo(Player player, int value)
	{
		ZNetView view = nview(player);
		if (view != null && view.IsValid())
		{
			view.GetZDO().Set(Key, value);
		}
	}

	public static void Controls(Player player, bool bow, ref Vector3 movedir,
		ref bool attack, ref bool attackHold, ref bool block, ref bool blockHold,
		ref bool jump, ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge)
	{
		bool attackPressed = attack || attackHold;
		bool blockHeld = block || blockHold;

		// Attack stays swallowed until it is let go, so the press that finished or broke a cast
		// neither swings nor starts a new cast.
		if (waitRelease)
		{
			waitRelease = attackPressed;
			attack = attackHold = false;
		}

		switch (state)
		{
			case State.Casting:
				if (!attackPressed || !blockHeld || !bow)
				{
					Stop(player);
					waitRelease = attackPressed;
					return;
				}
				movedir = Vector3.zero;
				attack = attackHold = block = blockHold = run = autoRun = false;
				if (Time.time - castStart >= Plugin.DisguiseCastTime.Value)
				{
					Become(player);
				}
				break;

			case State.Hidden:
				if (jump || dodge)
				{
					End(player);
					return;
				}
				block = blockHold = run = autoRun = false;
				crouch = !crouchToggled(player);
				break;

			default:
				// With this combination neither block nor attack reaches the game, and only a
				// fresh attack press starts the cast.
				if (bow && crouchToggled(player) && blockHeld)
				{
					block = blockHold = false;
					if (attack && !waitRelease)
					{
						TryStart(player);
					}
					attack = attackHold = false;
				}
				break;
		}
	}

	private static void TryStart(Player player)
	{
		if (KvasirBook.Reading)
		{
			return;
		}
		// Seconds are rounded up, so 2.1 s left shows as 3.
		if (Time.time < readyAt)
		{
			KvasirAbilities.Message(player, Loc.T("lad_cd_disguise", Mathf.CeilToInt(readyAt - Time.time)));
			return;
		}
		state = State.Casting;
		castStart = Time.time;
		SetZdo(player, Casting);
	}

	private static void Stop(Player player)
	{
		state = State.None;
		SetZdo(player, 0);
	}

	private static void Become(Player player)
	{
		int prefab = Pick(player.transform.position);
		if (prefab == 0)
		{
			// Standing in a clearing with nothing to hide among is no disguise at all.
			Stop(player);
			player.Message(MessageHud.MessageType.Center, Loc.T("lad_disguise_nothing"));
			return;
		}
		state = State.Hidden;
		// Attack is still held when the cast completes. If it were passed through, it would start
		// an attack and end the disguise at once.
		waitRelease = true;
		SetZdo(player, prefab);
	}

	public static void End(Player player)
	{
		// Only a reached disguise costs a cooldown. A cast let go early costs nothing.
		if (state == State.Hidden)
		{
			readyAt = Time.time + Plugin.DisguiseCooldown.Value;
		}
		Stop(player);
	}

	/// <summary>A random scenery prefab hash from the vegetation of the biome at the position,
	/// cached per biome.</summary>
	private static int Pick(Vector3 position)
	{
		if (WorldGenerator.instance == null || ZoneSystem.instance == null || ZNetScene.instance == null)
		{
			return 0;
		}
		Heightmap.Biome biome = WorldGenerator.instance.GetBiome(position);
		// Empty pools are cached too, so a bare biome is not searched again. Reset leaves the
		// cache as it is.
		if (!cache.TryGetValue(biome, out List<int> pool))
		{
			pool = new List<int>();
			foreach (ZoneSystem.ZoneVegetation v in ZoneSystem.instance.m_vegetation)
			{
				GameObject prefab = v.m_prefab;
				// m_biome is a flag mask. Only prefabs ZNetScene knows are taken, since other
				// clients look the shape up by hash. Duplicates are skipped so each prefab is
				// equally likely.
				if (v.m_enable && prefab != null && (v.m_biome & biome) != 0 && Fits(prefab)
					&& ZNetScene.instance.GetPrefab(prefab.name) != null && !pool.Contains(prefab.name.GetStableHashCode()))
				{
					pool.Add(prefab.name.GetStableHashCode());
				}
			}
			cache[biome] = pool;
		}
		return pool.Count <= 0 ? 0 : pool[Random.Range(0, pool.Count)];
	}

	private static bool Fits(GameObject prefab)
	{
		// No creatures.
		if (prefab.GetComponent<Character>() != null)
		{
			return false;
		}
		// Sized by the meshes of the first LOD, or of all mesh renderers when there is no LOD group.
		LODGroup lod = prefab.GetComponentInChildren<LODGroup>(true);
		// Size is the largest axis of any mesh's bounds times its world scale. A 1 x 3 x 1 mesh at
		// scale 1.5 gives 4.5 and is too big.
		Renderer[] best = lod != null && lod.GetLODs().Length > 0 ? lod.GetLODs()[0].renderers : prefab.GetComponentsInChildren<MeshRenderer>(true);
		float size = 0f;
		foreach (Renderer r in best)
		{
			if (r == null)
			{
				continue;
			}
			MeshFilter f = r.GetComponent<MeshFilter>();
			if (f != null && f.sharedMesh != null)
			{
				Vector3 extents = Vector3.Scale(f.sharedMesh.bounds.size, r.transform.lossyScale);
				size = Mathf.Max(size, Mathf.Abs(extents.x), Mathf.Abs(extents.y), Mathf.Abs(extents.z));
			}
		}
		// A prefab with no mesh keeps size 0 and never fits.
		return size >= MinSize && size <= MaxSize;
	}

	public static void Reset()
	{
		state = State.None;
		waitRelease = false;
	}

	private static void Tick(Player player)
	{
		// Death, swimming, reading or another power ends it.
		if (state != State.None
			&& (player.IsDead() || player.IsSwimming() || KvasirBook.Reading || KvasirAbilities.GhostActive || KvasirGrab.Active))
		{
			End(player);
		}
	}

	[HarmonyPatch(typeof(Player), "Update")]
	private static class Player_Update_Patch
	{
		/// <summary>
		/// The static state is the local player's, so only he is ticked. The effect is attached for
		/// any player whose ZDO is set.
		/// </summary>
		private static void Postfix(Player __instance)
		{
			// Every client shows the disguise of every player.
			if (__instance == Player.m_localPlayer)
			{
				Tick(__instance);
			}
			ZNetView view = nview(__instance);
			if (view != null && view.IsValid() && view.GetZDO().GetInt(Key) != 0
				&& __instance.GetComponent<DisguiseFx>() == null)
			{
				__instance.gameObject.AddComponent<DisguiseFx>();
			}
		}
	}

	/// <summary>Attacking gives it away. Local only, the action is too.</summary>
	[HarmonyPatch(typeof(Humanoid), "StartAttack")]
	private static class Humanoid_StartAttack_Patch
	{
		private static void Postfix(Humanoid __instance, bool __result)
		{
			if (__result && state == State.Hidden && __instance == Player.m_localPlayer)
			{
				End((Player)__instance);
			}
		}
	}

	/// <summary>A damaging hit breaks the cast and starts the cooldown.</summary>
	[HarmonyPatch(typeof(Character), "ApplyDamage")]
	private static class Character_ApplyDamage_Patch
	{
		private static void Postfix(Character __instance, HitData hit)
		{
			if (state == State.Casting && __instance == Player.m_localPlayer && hit.GetTotalDamage() > 0f)
			{
				Player player = (Player)__instance;
				Stop(player);
				waitRelease = true;
				readyAt = Time.time + Plugin.DisguiseCooldown.Value;
				player.Message(MessageHud.MessageType.Center, Loc.T("lad_disguise_broken"));
			}
		}
	}

	/// <summary>A hidden Kvasir has no name plate for anyone else either.</summary>
	[HarmonyPatch(typeof(EnemyHud), "TestShow")]
	private static class EnemyHud_TestShow_Patch
	{
		private static void Postfix(Character c, ref bool __result)
		{
			// DisguiseFx is on remote players too, so their plates are hidden as well. Hidden is
			// false during the cast, so the plate still shows then.
			if (__result && c is Player)
			{
				DisguiseFx fx = c.GetComponent<DisguiseFx>();
				if (fx != null && fx.Hidden)
				{
					__result = false;
				}
			}
		}
	}
}
