using HarmonyLib;
using NorseDemigods;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace LoreAccurateDemigods;

/// <summary>Kvasir catches an enemy's neck and stabs their spine.
/// The reach: a pounce, timed to land holding the foe.</summary>
internal static class KvasirGrab
{
	/// <summary>
	/// Private fields of the game classes, read and written through Harmony field refs.
	/// </summary>
	private static readonly AccessTools.FieldRef<Character, Rigidbody> body = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");

	public static bool Active => busy;

	public static bool Holding => holding;

	public static float CooldownLeft => Mathf.Max(0f, readyAt - Time.time);

	private static readonly AccessTools.FieldRef<Character, UnityEngine.CapsuleCollider> capsule = AccessTools.FieldRefAccess<Character, UnityEngine.CapsuleCollider>("m_collider");
	private static readonly AccessTools.FieldRef<Character, float> maxAirAltitude = AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");

	private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> leftItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");

	/// <summary>Knife and nothing else.</summary>
	private static bool HasOnlyKnife(Player player)
	{
		ItemDrop.ItemData weapon = player.GetCurrentWeapon();
		return weapon != null && weapon.m_shared.m_skillType == Skills.SkillType.Knives
			&& leftItem(player) == null;
	}

	public const int FxGrab = 8;
	public const int FxGrabOff = 9;
	public const int FxStab = 10;
	public const int FxLeap = 11;

	public static bool TryStart(Player player)
	{
		// False means the press was not taken; once Kvasir is eligible, the press is always taken,
		// even on cooldown.
		if (busy || !HasOnlyKnife(player) || player.InAttack() || !Plugin.IsGod(player, "Kvasir"))
			return false;
		if (Time.time < readyAt)
		{
			// Rounded up, so 0.3 s left still reads 1.
			KvasirAbilities.Message(player, Loc.T("lad_cd_pounce", Mathf.CeilToInt(readyAt - Time.time)));
			return true;
		}
		Plugin.Instance.StartCoroutine(Run(player));
		return true;
	}

	private const float LeapTime = 0.5f;
	private const float LeapSpeed = 11f;
	private const float LeapUp = 4.5f;
	private const float LeapGravity = 18f;
	private static bool leaping;
	private static Vector3 leapVelocity;
	private static float leapVertical;

	/// <summary>Mid-grab actions: jump lets go, hit drives the knife into the spine again.</summary>
	public static void Controls(Player player, bool attack, bool jump)
	{
		if (!holding)
			return;
		if (jump)
		{
			letGo = true;
			return;
		}
		// A stab needs the interval passed, the climb finished and fewer than five stabs spent.
		if (attack && Time.time >= nextStab && Climbed && stabsDone < MaxStabs)
			Stab(player);
	}

	/// <summary>No stabbing at a neck that is still a full height away.</summary>
	private static float ClimbProgress => climbTime <= 0f ? 1f : Mathf.Clamp01((Time.time - climbStart) / climbTime);
	/// <summary>
	/// With no climb, climbTime is 0 and progress is 1 at once.
	/// </summary>
	private static bool Climbed => ClimbProgress >= 1f;

	/// <summary>While he holds on, AI skips the grabber as a target.</summary>
	private static void SetUntargetable(Player player, bool value)
	{
		if (player != null) player.m_aiSkipTarget = value;
	}

	/// <summary>On death, respawn or zone change nothing may stay frozen.</summary>
	public static void Reset()
	{
		leaping = false;
		busy = false;
		// Only a hold set the flag, so only a hold clears it.
		if (holding)
			SetUntargetable(Player.m_localPlayer, false);
		holding = false;
		grabbed = null;
	}

	private const float StabInterval = 0.45f;
	private const int MaxStabs = 5;

	private static IEnumerator Run(Player player)
	{
		busy = true;
		stabsDone = 0;
		Vector3 forward = player.GetLookDir();
		forward.y = 0f;
		// Looking straight up or down leaves no flat direction, so he leaps the way he faces.
		forward = forward.sqrMagnitude > 0.001f ? forward.normalized : player.transform.forward;
		Rigidbody rb = body(player);
		leapVelocity = forward * LeapSpeed;
		leapVertical = LeapUp;
		leaping = true;
		KvasirAbilities.Broadcast(player, FxLeap, ZDOID.None);
		Helper.PlaySoundEffect(NorseDemigods.Resources.SfxWoosh5, player.transform);

		Character target = null;
		TreeBase tree = null;
		float leapEnd = Time.time + LeapTime;
		// Scans each frame for at most 0.5 s and stops at the first non-boss enemy or tree.
		while (target == null && tree == null && Time.time < leapEnd && player != null && !player.IsDead())
		{
			// Probe sphere of radius 1.3 centred 0.7 ahead of his middle.
			foreach (Character enemy in Combat.FindEnemies(player, player.GetCenterPoint() + forward * 0.7f, 1.3f))
			{
				if (enemy.IsBoss())
					continue;
				target = enemy;
				break;
			}
			// A tree ahead instead: the bark is the grip, and Kvasir runs up it.
			if (target == null)
				tree = KvasirClimb.FindTree(player, forward);
			yield return null;
		}
		leaping = false;
		if (tree != null && player != null && !player.IsDead())
		{
			// Busy drops for the tree and comes back if the tree will not take him, so the branch
			// below still ends the pounce.
			KvasirAbilities.Broadcast(player, FxGrabOff, ZDOID.None);
			busy = false;
			if (KvasirClimb.Attach(player, tree))
			{
				// A tree costs a 1 s wait, a miss 2 s, a grab the configured cooldown.
				readyAt = Time.time + 1f;
				yield break;
			}
			busy = true;
		}
		if (target == null || player == null || player.IsDead())
		{
			if (player != null)
				KvasirAbilities.Broadcast(player, FxGrabOff, ZDOID.None);
			readyAt = Time.time + 2f;
			busy = false;
			yield break;
		}
		ZNetView znv = target.GetComponent<ZNetView>();
		// Only non-player targets are claimed; a player's view stays with its own client.
		if (target is not Player)
			znv?.ClaimOwnership();
		SetUntargetable(player, true);

		grabbed = target;
		holding = true;
		letGo = false;
		// A head above the shoulders is up on tiptoe; the grip runs up it, and
		// the knife goes in once he is there rather than at a neck a metre below.
		float height = Height(target);
		// Height 3.2 climbs for 0.8 s, 6.0 for 1.4 s (clamped), 2.0 not at all.
		climbTime = height > TallHeight ? Mathf.Clamp(height / 4f, 0.5f, 1.4f) : 0f;
		climbStart = Time.time;
		// The first stab may come 0.25 s after the climb ends.
		nextStab = Time.time + climbTime + 0.25f;
		KvasirAbilities.Broadcast(player, FxGrab, KvasirAbilities.IdOf(target));
		if (climbTime > 0f)
			player.Message(MessageHud.MessageType.TopLeft, Loc.T("lad_grab_neck"));
		float holdEnd = Time.time + climbTime + Plugin.GrabDuration.Value;
		// After the fifth stab the hold runs on until nextStab, so the last stab plays out.
		while (player != null && !player.IsDead() && grabbed != null && !grabbed.IsDead()
			&& Time.time < holdEnd && !letGo && (stabsDone < MaxStabs || Time.time < nextStab))
		{
			// Run each frame, since the AI may pick him again at any time.
			ForgetKvasir(player);
			yield return null;
		}
		SetUntargetable(player, false);
		// He is loose, and so is his broken neck. Kvasir steps clear while the
		// man is still settling, so he is not thrown into his own victim.
		Vector3 push = grabbed != null ? -grabbed.transform.forward : -player.transform.forward;
		push.y = 0f;
		push.Normalize();
		holding = false;
		grabbed = null;
		readyAt = Time.time + Plugin.GrabCooldown.Value;
		if (player == null)
		{
			busy = false;
			yield break;
		}
		KvasirAbilities.Broadcast(player, FxGrabOff, ZDOID.None);
		if (rb != null)
			rb.linearVelocity = push * 6f + Vector3.up * 7.5f;
		// The peak altitude follows him down, so the height of the vault is not counted as a fall.
		maxAirAltitude(player) = player.transform.position.y;
		KvasirAbilities.Broadcast(player, 1, ZDOID.None);
		Helper.PlaySoundEffect(NorseDemigods.Resources.SfxWoosh5, player.transform);
		// Gives him time off the ground before IsOnGround can end the loop.
		yield return new WaitForSeconds(0.2f);
		// The loop ends after 4 s even if he never lands.
		float timeout = Time.time + 4f;
		while (player != null && !player.IsDead() && !player.IsOnGround() && Time.time < timeout)
		{
			maxAirAltitude(player) = player.transform.position.y;
			yield return null;
		}
		if (player != null)
			maxAirAltitude(player) = player.transform.position.y;
		busy = false;
	}

	/// <summary>The spot behind the target's neck, near the top of its collider;
	/// radius is a share of the collider's width.</summary>
	public static Vector3 ShoulderPoint(Character target, out float radius)
	{
		CapsuleCollider cap = capsule(target);
		// With no collider, a 1 m box round the centre point.
		Bounds bounds = cap != null ? cap.bounds : new Bounds(target.GetCenterPoint(), Vector3.one);
		// Extents 0.5 across give a radius of 0.35.
		radius = Mathf.Max(bounds.extents.x, bounds.extents.z) * 0.7f;
		bool tall = bounds.size.y > TallHeight;
		// Behind the head, not out at the arm: Kvasir's hand lands on the target's
		// nape and he sits on their shoulders.
		Vector3 point = target.transform.position - target.transform.forward * radius * (tall ? 0.6f : 1f);
		// Root at 0 and top at 2 puts the point at 1.64.
		point.y = target.transform.position.y + (bounds.max.y - target.transform.position.y) * (tall ? 0.88f : 0.82f);
		return point;
	}

	private static void Place(Player player)
	{
		Vector3 behind = ShoulderPoint(grabbed, out float radius);
		Vector3 forward = grabbed.transform.forward;
		forward.y = 0f;
		forward = forward.sqrMagnitude > 0.001f ? forward.normalized : player.transform.forward;
		Vector3 anchor = behind - forward * 0.35f;
		// Kvasir on the shoulders: the pelvis at the shoulder plane.
		float floor = Mathf.Max(grabbed.transform.position.y, behind.y - 1.35f);
		float progress = ClimbProgress;
		float start = grabbed.transform.position.y + 0.2f;
		float wriggle = progress < 1f ? Mathf.Sin(progress * Mathf.PI * 6f) * 0.06f : 0f;
		// Rises from just above the feet to the shoulders over the climb; the wriggle is 0.06 high
		// and runs three cycles.
		anchor.y = Mathf.Lerp(Mathf.Min(start, floor), floor, Mathf.SmoothStep(0f, 1f, progress)) + wriggle;
		Quaternion rotation = Quaternion.LookRotation(forward);
		Rigidbody rb = body(player);
		if (rb != null)
		{
			// Body and transform both set, with no velocity, so physics cannot drift him off
			// between frames.
			rb.position = anchor;
			rb.rotation = rotation;
			rb.linearVelocity = Vector3.zero;
		}
		player.transform.SetPositionAndRotation(anchor, rotation);
		maxAirAltitude(player) = anchor.y;
	}

	private const float TallHeight = 2.6f; // above this he has to climb
	private static float climbStart;
	private static float climbTime;
	private static bool letGo;

	private static float Height(Character target)
	{
		CapsuleCollider cap = capsule(target);
		return cap != null ? cap.bounds.size.y : 1.8f;
	}

	private static bool busy;
	private static bool holding;
	private static Character grabbed;
	private static int stabsDone;

	private static float nextStab;
	private static float readyAt;
	private static void Stab(Player player)
	{
		ItemDrop.ItemData weapon = player.GetCurrentWeapon();
		if (weapon == null)
			return;
		stabsDone++;
		nextStab = Time.time + StabInterval;
		KvasirAbilities.Broadcast(player, FxStab, ZDOID.None);
		HitData hit = new HitData();
		hit.m_damage = weapon.GetDamage();
		// 0.6 of weapon damage scaled by balance and skill, halved on a staggering target.
		hit.m_damage.Modify(0.6f * Plugin.Balance * player.GetRandomSkillFactor(Skills.SkillType.Knives) * (grabbed.IsStaggering() ? 0.5f : 1f));
		// Only the spot the knife goes in: the collar seam, not the whole capsule.
		hit.m_point = ShoulderPoint(grabbed, out _);
		hit.m_dir = grabbed.transform.forward;
		// No push or stagger, so the target is not knocked out from under him.
		hit.m_pushForce = 0f;
		hit.m_staggerMultiplier = 0f;
		hit.m_backstabBonus = 1f;
		hit.m_toolTier = (short)weapon.m_shared.m_toolTier;
		hit.m_blockable = false;
		hit.m_dodgeable = false;
		hit.m_skill = Skills.SkillType.Knives;
		hit.m_skillLevel = player.GetSkillLevel(Skills.SkillType.Knives);
		hit.m_itemLevel = (short)weapon.m_quality;
		hit.m_hitType = HitData.HitType.PlayerHit;
		hit.SetAttacker(player);
		player.GetSEMan().ModifyAttack(Skills.SkillType.Knives, ref hit);
		grabbed.Damage(hit);
		weapon.m_shared.m_hitEffect.Create(hit.m_point, Quaternion.identity, null, 1f, -1, default);
		player.RaiseSkill(Skills.SkillType.Knives);
	}

	private static void ForgetKvasir(Player player)
	{
		// A missing field leaves monsterTarget null and the step does nothing.
		if (grabbed.GetBaseAI() is MonsterAI ai && monsterTarget != null && monsterTarget.GetValue(ai) == player)
			monsterTarget.SetValue(ai, null);
	}

	private static readonly FieldInfo monsterTarget = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");

	internal static class Character_CustomFixedUpdate_Patch
	{
		internal static void Postfix(Character __instance)
		{
			// Only the local player is moved; others see him through the broadcast pose.
			if (holding && grabbed != null && __instance == Player.m_localPlayer)
			{
				Place((Player)__instance);
				return;
			}
			if (!leaping || __instance != Player.m_localPlayer)
				return;
			Rigidbody rb = body(__instance);
			// The leap runs as a velocity: constant along X/Z, gravity taking the climb back off.
			if (rb != null)
			{
				// Up at 4.5 m/s and pulled back at 18, the leap peaks after 0.25 s about 0.56 m up
				// and falls at 4.5 m/s by its end.
				leapVertical -= LeapGravity * Time.fixedDeltaTime;
				rb.linearVelocity = leapVelocity + Vector3.up * leapVertical;
			}
			maxAirAltitude(__instance) = __instance.transform.position.y;
		}
	}

	[HarmonyPatch(typeof(Player), "Update")]
	private static class Player_Update_Patch
	{
		private static void Postfix(Player __instance)
		{
			// Placed again here as well as in the fixed step, so the rendered frame does not lag
			// the target.
			if (holding && grabbed != null && __instance == Player.m_localPlayer)
				Place(__instance);
		}
	}
}
