using UnityEngine;

namespace LoreAccurateDemigods;

/// <summary>The dragged body falls limp and goes head first, tipped over and
/// rolling as it is pulled along.</summary>
[DefaultExecutionOrder(10005)]
internal class DragPose : MonoBehaviour
{
	/// <summary>How far over the body tips while dragged.</summary>
	private const float Tilt = 84f;

	public static DragPose Get(Character character)
	{
		DragPose existing = character.GetComponent<DragPose>();
		// One per character; a second call reuses it.
		return existing != null ? existing : character.gameObject.AddComponent<DragPose>();
	}

	private Transform visual;
	private Quaternion visualRotation;
	private Vector3 visualPosition;
	private bool on;
	private float weight;
	private float until;
	private float start;
	private const float Timeout = 6f;

	private void Awake()
	{
		GameObject visual = GetComponent<Character>().GetVisual();
		this.visual = visual != null ? visual.transform : null;
		if (this.visual != null)
		{
			visualRotation = this.visual.localRotation;
			visualPosition = this.visual.localPosition;
		}
	}

	public void Set(bool value)
	{
		on = value;
		// Each call buys 6 s more; a drag must keep calling Set(true) or the body eases back.
		until = Time.time + Timeout;
		if (value)
			start = Time.time;
	}

	private void LateUpdate()
	{
		bool active = on && Time.time < until;
		// Fades in or out at 7 per second, about 0.14 s.
		weight = Mathf.MoveTowards(weight, active ? 1f : 0f, Time.deltaTime * 7f);
		if (visual != null)
		{
			float nod = Mathf.Sin(Time.time * 15f) * 4f;
			visual.localRotation = visualRotation * Quaternion.AngleAxis((-Tilt + nod) * weight, Vector3.right)
				* Quaternion.AngleAxis(GatorForm.RollAngle(Time.time - start) * weight, Vector3.up);
			// Off the scale, the head would bury itself in the ground.
			visual.localPosition = visualPosition + Vector3.up * (0.2f * weight);
		}
		// Removes itself once faded; OnDestroy puts the visual back.
		if (!active && weight <= 0f)
			Destroy(this);
	}

	private void OnDestroy()
	{
		if (visual != null)
		{
			visual.localRotation = visualRotation;
			visual.localPosition = visualPosition;
		}
	}
}
