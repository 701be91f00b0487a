using UnityEngine;

namespace LoreAccurateDemigods
{
    /// <summary>
    /// The body of a thrown enemy spins through the air and lies prone once it lands. After a
    /// set time it swings back upright.
    ///
    /// Only the visual is rotated and moved. The character's collider keeps its standing shape.
    ///
    /// Lying and rising run on fixed timers. The air phase ends when the body touches the ground.
    /// </summary>
    internal class TumbleFx : MonoBehaviour
    {
        private enum State { Air, Lying, Rising }

        private const float SpinSpeed = 520f;
        private float lieTime = LieTime;
        private const float LieTime = 1f;
        private const float RiseTime = 0.5f;
        private const float MaxTime = 12f;

        private Character character;
        private Transform visual;
        private Quaternion rotation0;
        private Vector3 position0;
        private float height, radius;
        private float started, landed, risen;
        private float angle;
        private float lieAngle;
        private float lieFrom;
        private State state;
        private int groundMask;

        /// <summary>
        /// Call right after adding the component. Until it runs, character is null and the first
        /// LateUpdate ends the tumble. lie is the time in seconds spent prone after the 0.18s
        /// settle.
        /// </summary>
        public void Launch(float lie = LieTime)
        {
            lieTime = lie;
            character = GetComponent<Character>();
            var visual = character != null ? character.GetVisual() : null;
            this.visual = visual != null ? visual.transform : null;
            if (this.visual == null)
            {
                Destroy(this);
                return;
            }
            rotation0 = this.visual.localRotation;
            position0 = this.visual.localPosition;
            // Divides by the vertical scale to turn world metres into local units, so a scaled
            // body still pivots at its middle. The 0.01 floor keeps a zero scale from dividing by
            // zero.
            height = ThorHug.Height(character) / Mathf.Max(0.01f, transform.lossyScale.y);
            radius = Mathf.Clamp(character.GetRadius(), 0.2f, 1.5f) / Mathf.Max(0.01f, transform.lossyScale.y);
            started = Time.time;
            groundMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle");
        }

        /// <summary>
        /// The owner's own ground flag, otherwise a short ray down.
        /// The ray starts 0.3m up so a body already resting on the ground still counts as grounded.
        /// </summary>
        private bool Grounded()
        {
            if (character.IsOwner() && character.IsOnGround()) return true;
            return Physics.Raycast(transform.position + Vector3.up * 0.3f, Vector3.down, 0.55f, groundMask, QueryTriggerInteraction.Ignore);
        }

        private void LateUpdate()
        {
            if (character == null || visual == null || character.IsDead()) { Finish(); return; }

            var dt = Time.deltaTime;
            var elapsed = Time.time - started;
            float rise;
            Quaternion falling;

            switch (state)
            {
                case State.Air:
                    // Spin eases from 520 to 312 degrees per second over the first 2s of flight.
                    angle += SpinSpeed * dt * Mathf.Lerp(1f, 0.6f, Mathf.Clamp01(elapsed / 2f));
                    rise = height * 0.5f;
                    // The 0.4s grace stops a body thrown from the ground from counting as landed
                    // at once.
                    if (elapsed > 0.4f && Grounded())
                    {
                        state = State.Lying;
                        landed = Time.time;
                        lieFrom = Mathf.Repeat(angle, 360f);
                        // Falls to whichever prone side the current spin is nearer. For example,
                        // lieFrom 200 lies at 270, a 70 degree swing.
                        lieAngle = lieFrom < 180f ? 90f : 270f;
                        angle = lieFrom;
                        RuneSound.Play(NorseDemigods.Resources.SfxImpact3, transform.position, 0.7f, 0.8f, 30f);
                    }
                    break;

                case State.Lying:
                    // The first 0.18s settles the body flat, and lieTime only counts after that.
                    var t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Time.time - landed) / 0.18f));
                    angle = Mathf.LerpAngle(lieFrom, lieAngle, t);
                    // Lowers the pivot from mid-height to the radius so the flat body rests at
                    // about its thickness above the ground.
                    rise = Mathf.Lerp(height * 0.5f, radius, t);
                    if (Time.time - landed >= lieTime + 0.18f)
                    {
                        state = State.Rising;
                        risen = Time.time;
                    }
                    break;

                default:
                    var t2 = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Time.time - risen) / RiseTime));
                    // LerpAngle takes the shortest way, so 270 rises through 360 instead of
                    // swinging back 270 degrees.
                    angle = Mathf.LerpAngle(lieAngle, 0f, t2);
                    rise = Mathf.Lerp(radius, height * 0.5f, t2);
                    if (t2 >= 1f) { Finish(); return; }
                    break;
            }

            // Safety net only - a character that never lands shouldn't tumble forever,
            // but this is well past any real air time.
            if (elapsed > MaxTime) { Finish(); return; }

            falling = Quaternion.AngleAxis(angle, Vector3.right);
            visual.localRotation = rotation0 * falling;

            // Pivot the rotation at the given height above the visual's origin.
            var pivot = Vector3.up * rise;
            // Shifts the visual so the point at height rise stays put while the body rotates
            // around it. At angle 0 the shift is zero.
            visual.localPosition = position0 + rotation0 * (pivot - falling * pivot);
        }

        /// <summary>
        /// Every exit path runs through here, so the pose is restored before the component goes
        /// away.
        /// </summary>
        private void Finish()
        {
            // Restore the visual's original pose.
            if (visual != null)
            {
                visual.localRotation = rotation0;
                visual.localPosition = position0;
            }
            ThorHug.EndTumble(gameObject);
            Destroy(this);
        }
    }
}
