/*
 * Poses a player's rig for the pounce and the grab, driven by effect codes passed to Play. Play
 * sets state flags and timeouts. Each LateUpdate then fades a blend weight toward its goal, tips
 * the visual body forward about a raised pivot during the leap, and aims arm and leg bones at
 * world directions, scaled by that weight. The hold pose reads the target's shoulder point from
 * KvasirGrab, so the held character must first be found by its network id. Once nothing is active
 * and both weight and tilt reach zero, the component disables itself until the next Play.
 */
using HarmonyLib;
using UnityEngine;
namespace LoreAccurateDemigods;

/// <summary>Kvasir's pose for the pounce and the grab: arms reaching on the leap,
/// legs about the target while holding, the free hand stabbing.</summary>
[DefaultExecutionOrder(10002)]
internal class GrabPose : MonoBehaviour
{
	/// <summary>
	/// Returns the player's existing component or adds one, so repeated calls share one pose state.
	/// </summary>
	public static GrabPose Get(Player player)
	{
		GrabPose existing = player.GetComponent<GrabPose>();
		return existing != null ? existing : player.gameObject.AddComponent<GrabPose>();
	}

	private Transform leftArm, leftForeArm, leftHand;
	private Transform rightArm, rightForeArm, rightHand;
	private Transform leftUpLeg, leftLeg, leftFoot;
	private Transform rightUpLeg, rightLeg, rightFoot;

	private ZDOID targetId;
	private Character target;
	private bool holding;
	private bool leaping;
	private float leapTimeout;
	private float leapTime;
	private float tilt;
	private bool tilted;
	private Transform body;
	private Vector3 bodyPosition;
	private Quaternion bodyRotation;
	private float weight;
	private float holdTimeout;

	private void Awake()
	{
		GameObject visual = GetComponent<Player>().GetVisual();
		if (visual != null)
		{
			body = visual.transform;
			bodyPosition = body.localPosition;
			bodyRotation = body.localRotation;
		}
		// Bones are looked up only on a humanoid rig. Otherwise every bone stays null and Aim
		// skips them, leaving only the body tilt.
		Animator animator = visual != null ? visual.GetComponentInChildren<Animator>() : null;
		if (animator != null && animator.isHuman)
		{
			leftArm = animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
			leftForeArm = animator.GetBoneTransform(HumanBodyBones.LeftLowerArm);
			leftHand = animator.GetBoneTransform(HumanBodyBones.LeftHand);
			rightArm = animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
			rightForeArm = animator.GetBoneTransform(HumanBodyBones.RightLowerArm);
			rightHand = animator.GetBoneTransform(HumanBodyBones.RightHand);
			leftUpLeg = animator.GetBoneTransform(HumanBodyBones.LeftUpperLeg);
			leftLeg = animator.GetBoneTransform(HumanBodyBones.LeftLowerLeg);
			leftFoot = animator.GetBoneTransform(HumanBodyBones.LeftFoot);
			rightUpLeg = animator.GetBoneTransform(HumanBodyBones.RightUpperLeg);
			rightLeg = animator.GetBoneTransform(HumanBodyBones.RightLowerLeg);
			rightFoot = animator.GetBoneTransform(HumanBodyBones.RightFoot);
		}
	}

	/// <summary>
	/// Reads Character's private m_collider field, which is switched off for the hold and back on
	/// when the hold ends.
	/// </summary>
	private static readonly AccessTools.FieldRef<Character, CapsuleCollider> capsule = AccessTools.FieldRefAccess<Character, CapsuleCollider>("m_collider");

	private void SetCollider(bool on)
	{
		CapsuleCollider cap = capsule(GetComponent<Character>());
		if (cap != null)
			cap.enabled = on;
	}

	/// <summary>
	/// Kind values matching none of the cases still re-enable the component but change no state.
	/// </summary>
	public void Play(int kind, ZDOID other)
	{
		enabled = true;
		switch (kind)
		{
			case KvasirGrab.FxLeap:
				leaping = true;
				leapTime = 0f;
				leapTimeout = Time.time + 0.8f;
				break;
			case KvasirGrab.FxGrab:
				leaping = false;
				holding = true;
				targetId = other;
				target = null;
				// Two seconds past the grab duration, so a lost release code cannot leave the
				// collider off for good.
				holdTimeout = Time.time + Plugin.GrabDuration.Value + 2f;
				SetCollider(false);
				break;
			case KvasirGrab.FxGrabOff:
				leaping = false;
				holding = false;
				SetCollider(true);
				break;
			case KvasirGrab.FxStab:
				stabTimer = 0f;
				break;
		}
	}

	private void LateUpdate()
	{
		if (holding && Time.time > holdTimeout)
		{
			// The grab timed out elsewhere: the man walks away and collides again.
			holding = false;
			SetCollider(true);
		}
		if (holding && target == null)
		{
			// The target is looked up by id each frame until it is found, since a code can arrive
			// before the held character's instance exists locally.
			GameObject view = ZNetScene.instance?.FindInstance(targetId);
			target = view != null ? view.GetComponent<Character>() : null;
		}
		if (leaping && Time.time > leapTimeout)
			leaping = false;

		float goal = leaping || (holding && target != null) ? 1f : 0f;
		// At 14 per second the leap pose reaches full weight in about 0.07 s. Otherwise weight
		// moves at 8 per second, about 0.125 s from zero to one.
		weight = Mathf.MoveTowards(weight, goal, Time.deltaTime * (leaping ? 14f : 8f));

		if (leaping)
		{
			leapTime += Time.deltaTime;
			// Tilt reaches 45 degrees once the leap has run 0.18 s, easing in and out on the way.
			tilt = 45f * Mathf.SmoothStep(0f, 1f, leapTime / 0.18f);
		}
		else
			tilt = Mathf.MoveTowards(tilt, 0f, 200f * Time.deltaTime);

		// Tipped about a point one unit up from the root, not about the root itself.
		if (body != null && (tilt > 0f || tilted))
		{
			Quaternion rotation = Quaternion.AngleAxis(tilt, Vector3.right) * bodyRotation;
			Vector3 pivot = Vector3.up;
			body.localRotation = rotation;
			// This keeps the pivot fixed. At 45 degrees, up rotates to (0, 0.707, 0.707), so the
			// body shifts by (0, 0.293, -0.707) in its parent's space.
			body.localPosition = bodyPosition + pivot - rotation * Quaternion.Inverse(bodyRotation) * pivot;
			// This flag lets one more pass run after tilt hits zero, writing the rest rotation and
			// position back, since the offset is then zero.
			tilted = tilt > 0f;
		}

		if (weight <= 0f && !holding && !leaping && tilt <= 0f)
		{
			// Drops any stab in progress so the next hold starts with the arm settled.
			stabTimer = -1f;
			enabled = false;
			return;
		}

		Vector3 forward = transform.forward;
		Vector3 right = transform.right;
		// This pose is also used while the weight fades after a leap that grabbed nothing.
		if (leaping || (!holding && target == null))
		{
			// The leap: arms swing from down and back to reaching forward, legs trail behind.
			float forward01 = Mathf.Clamp01(leapTime / 0.12f);
			Vector3 back = -forward * 0.4f - Vector3.up * 0.6f;
			Vector3 ahead = forward + Vector3.up * 0.15f;
			Vector3 toReach = Vector3.Slerp(back, ahead, forward01);
			float shake = Mathf.Sin(leapTime * 18f) * 0.08f;
			Aim(leftArm, leftForeArm, toReach - right * (0.18f + shake));
			Aim(leftForeArm, leftHand, toReach - right * 0.05f);
			Aim(rightArm, rightForeArm, toReach + right * (0.18f + shake));
			Aim(rightForeArm, rightHand, toReach + right * 0.05f);
			Vector3 legsBack = -forward * 0.9f - Vector3.up * 0.5f;
			Aim(leftUpLeg, leftLeg, Vector3.Slerp(forward * 0.6f - Vector3.up, legsBack - right * 0.1f, forward01));
			Aim(leftLeg, leftFoot, legsBack + Vector3.up * 0.2f);
			Aim(rightUpLeg, rightLeg, Vector3.Slerp(forward * 0.3f - Vector3.up, legsBack * 0.8f - Vector3.up * 0.3f + right * 0.1f, forward01));
			Aim(rightLeg, rightFoot, legsBack - Vector3.up * 0.2f);
			return;
		}
		if (target == null)
			return;
		float shoulderRadius;
		Vector3 shoulder = KvasirGrab.ShoulderPoint(target, out shoulderRadius);
		// The left hand holds at the nape; the knife hand stays free for the stab.
		Aim(leftArm, leftForeArm, shoulder + right * -0.15f - (leftArm != null ? leftArm.position : shoulder));
		Aim(leftForeArm, leftHand, shoulder + right * -0.15f - (leftForeArm != null ? leftForeArm.position : shoulder));
		Aim(leftUpLeg, leftLeg, forward * 0.8f - right * 0.45f - Vector3.up * 0.5f);
		Aim(leftLeg, leftFoot, -forward * 0.25f - right * 0.1f - Vector3.up);
		Aim(rightUpLeg, rightLeg, forward * 0.8f + right * 0.45f - Vector3.up * 0.5f);
		Aim(rightLeg, rightFoot, -forward * 0.25f + right * 0.1f - Vector3.up);
		// The right arm rests up and out to the side between stabs.
		Vector3 settled = Vector3.up * 0.9f + forward * 0.2f + right * 0.3f;
		Vector3 reach = shoulder + right * 0.15f - (rightArm != null ? rightArm.position : shoulder);
		// A stab is a punch downward at the shoulder: up, then down into him.
		Vector3 pose = settled;
		// A stabTimer of -1 means no stab is running, and FxStab sets it to 0.
		if (stabTimer >= 0f)
		{
			stabTimer += Time.deltaTime;
			// The windup runs while stab is below StabTime, about the first 0.12 s. After that a
			// sine arc carries the arm out to reach and back, and at 0.35 s the timer returns to
			// -1.
			float stab = stabTimer / StabTime;
			pose = stab < StabTime
				? Vector3.Slerp(settled, settled + Vector3.up * 0.3f - forward * 0.3f, stab / StabTime)
				: Vector3.Slerp(settled, reach, Mathf.Sin(Mathf.Clamp01((stab - StabTime) / 0.65f) * Mathf.PI));
			if (stabTimer >= StabTime)
				stabTimer = -1f;
		}
		Aim(rightArm, rightForeArm, pose);
		Aim(rightForeArm, rightHand, pose + forward * 0.3f);
	}

	private float stabTimer = -1f;
	private const float StabTime = 0.35f;

	/// <remarks>Turns a whole bone so its child points along the direction, blended by weight.</remarks>
	private void Aim(Transform bone, Transform child, Vector3 dir)
	{
		if (bone == null || child == null || dir.sqrMagnitude < 0.0001f)
			return;
		Vector3 current = child.position - bone.position;
		if (current.sqrMagnitude < 0.0001f)
			return;
		Quaternion rotate = Quaternion.FromToRotation(current, dir);
		// Slerping from identity scales the correction by weight, so at weight 0 the animator's
		// pose is left untouched. The correction is applied on top of the bone's current world
		// rotation.
		bone.rotation = Quaternion.Slerp(Quaternion.identity, rotate, weight) * bone.rotation;
	}

	private void OnDestroy()
	{
		// Restores the collider if the component is destroyed mid-hold.
		if (holding)
			SetCollider(true);
		if (body != null)
		{
			body.localPosition = bodyPosition;
			body.localRotation = bodyRotation;
		}
	}
}
