using System.Collections.Generic;
using HarmonyLib;
using NorseDemigods;
using UnityEngine;

namespace LoreAccurateDemigods;

/// <summary>
/// The disguise seen by everyone. While casting, a mist aura surrounds Kvasir. Once he is the
/// rock or the tree, the body is hidden entirely, a scenery copy follows him, and monsters lose
/// him as a target unless one is close enough to bump into him.
/// </summary>
[DefaultExecutionOrder(10003)]
internal class DisguiseFx : MonoBehaviour
{
	private const float BumpRadius = 1.3f;
	/// <summary>
	/// Hiding and target clearing run four times a second, not every frame.
	/// </summary>
	private const float ScanInterval = 0.25f;

	private static readonly AccessTools.FieldRef<MonsterAI, Character> monsterTarget =
		AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");

	private readonly List<Renderer> renderers = new();
	private readonly List<Renderer> hiddenRenderers = new();
	private Player player;
	private GameObject mist;
	private GameObject shape;
	private Quaternion shapeRotation;
	private int current;
	private float nextScan;

	public bool Hidden => shape != null;

	private void Awake()
	{
		player = GetComponent<Player>();
	}

	private void Update()
	{
		ZNetView view = KvasirDisguise.nview(player);
		// An invalid view reads as 0 and removes the effect.
		int v = view != null && view.IsValid() ? view.GetZDO().GetInt(KvasirDisguise.Key) : 0;
		if (v == 0)
		{
			Object.Destroy(this);
			return;
		}
		// current holds the last value acted on, so the mist or shape is made once per change.
		if (v != current)
		{
			current = v;
			if (v == KvasirDisguise.Casting)
			{
				mist = Helper.SpawnGameObject(NorseDemigods.Resources.FxMistAura, transform);
				RuneSound.Play(NorseDemigods.Resources.SfxEnchant, transform, 0.5f, 0.8f, 40f);
			}
			else
			{
				Become(v);
			}
		}
		if (Hidden && Time.time >= nextScan)
		{
			nextScan = Time.time + ScanInterval;
			HideBody();
			Unnoticed();
		}
	}

	private void LateUpdate()
	{
		// Follows him after his own movement for the frame.
		if (shape != null)
		{
			shape.transform.SetPositionAndRotation(transform.position, shapeRotation);
		}
	}

	private void Become(int prefab)
	{
		if (shape != null)
		{
			Object.Destroy(shape);
		}
		GameObject source = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
		shape = source != null ? PrefabVisuals.Copy(source.name, null, false) : null;
		if (mist != null)
		{
			Object.Destroy(mist);
			mist = null;
		}
		// An unknown hash leaves the body visible and Hidden false. The mist is gone either way.
		if (shape == null)
		{
			return;
		}
		// A fixed yaw taken from the prefab hash, the same on every client.
		shapeRotation = Quaternion.Euler(0f, prefab % 360, 0f);
		Poof();
		HideBody();
	}

	private void Poof()
	{
		DustCloud.Spawn(transform.position + Vector3.up * 0.5f, 1.6f);
		RuneSound.Play(NorseDemigods.Resources.SfxWoosh5, transform.position, 0.5f, 1f, 40f);
	}

	private void HideBody()
	{
		// Every renderer, also ones added since the last scan, is switched off with forceRenderingOff.
		GetComponentsInChildren(true, renderers);
		// Only renderers switched off here are recorded, so OnDestroy turns back on none that were
		// already off.
		foreach (Renderer r in renderers)
		{
			if (!r.forceRenderingOff)
			{
				r.forceRenderingOff = true;
				hiddenRenderers.Add(r);
			}
		}
	}

	/// <summary>If no enemy is close enough to walk into him, he is skipped as a target and dropped by the
	/// monsters that were after him; a creature right beside him still notices him.</summary>
	private void Unnoticed()
	{
		bool near = Combat.FindEnemies(player, player.GetCenterPoint(), BumpRadius).Count > 0;
		player.m_aiSkipTarget = !near;
		if (!near)
		{
			Forget(player);
		}
	}

	/// <summary>Clears the player as the target of every monster this client owns.</summary>
	public static void Forget(Player player)
	{
		foreach (Character c in Character.GetAllCharacters())
		{
			// Every client runs this for each disguised player, and each clears only the monsters
			// it owns.
			if (c.IsOwner() && c.GetBaseAI() is MonsterAI ai && monsterTarget(ai) == player)
			{
				monsterTarget(ai) = null;
			}
		}
	}

	private void OnDestroy()
	{
		foreach (Renderer r in hiddenRenderers)
		{
			if (r != null)
			{
				r.forceRenderingOff = false;
			}
		}
		if (mist != null)
		{
			Object.Destroy(mist);
		}
		if (shape != null)
		{
			Object.Destroy(shape);
			// Dust appears only when a shape existed, so an ended cast leaves none.
			Poof();
		}
		if (player != null)
		{
			player.m_aiSkipTarget = false;
		}
	}
}
