/*
 * Turns a thrown character into a temporary ragdoll and runs every power's fixed-step work for the
 * local player. GoLimp has LimpBody build a stripped, unparented copy of the character's visual
 * with one rigidbody and sphere per chosen bone. It then attaches FlungFx to the real character,
 * which hides its renderers and capsule collider until its timer runs out or it is removed. On
 * removal, FlungFx restores them and destroys the ragdoll copy. FixedTick hooks
 * Humanoid.CustomFixedUpdate and calls each power's step in a fixed order.
 */
using System.Collections.Generic;
using HarmonyLib;
using LoreAccurateDemigods;
using UnityEngine;

namespace LoreAccurateDemigods
{
    /// <summary>
    /// Limp, when a demigod is thrown.
    /// A copy of the character's visual is stripped of its own joints and
    /// components, and each limb gets its own rigidbody, sphere collider and
    /// a character joint to the limb above.
    /// </summary>
    internal class LimpBody : MonoBehaviour
    {
        /// <summary>
        /// Caps how many rigidbodies Walk creates; bones met after the cap get none and follow
        /// their parent transform.
        /// </summary>
        private const int MaxLimbs = 16;
        /// <summary>
        /// Fraction of the figure height below which a non-root bone gets no limb; a height of 1.8
        /// gives 0.18.
        /// </summary>
        private const float MinLimb = 0.1f;
        /// <summary>
        /// Sphere radius as a fraction of limb length; a 0.5 limb gets 0.15.
        /// </summary>
        private const float LimbThickness = 0.3f;
        /// <summary>
        /// Radius floor as a fraction of height; a height of 1.8 gives 0.063.
        /// </summary>
        private const float MinThickness = 0.035f;
        /// <summary>
        /// Upper bound, in radians per second, of the random launch spin, since insideUnitSphere
        /// never exceeds length 1.
        /// </summary>
        private const float MaxSpin = 4f;

        /// <summary>
        /// Index-matched with shells; both are filled only by Limb.
        /// </summary>
        private readonly List<Rigidbody> limbs = new List<Rigidbody>();
        private readonly List<Collider> shells = new List<Collider>();
        /// <summary>
        /// Every transform used as a bone by a SkinnedMeshRenderer on the copy; only these can
        /// become limbs.
        /// </summary>
        private readonly HashSet<Transform> bones = new HashSet<Transform>();
        private float least;
        private float unit;
        private int layer;

        public Vector3 Centre
        {
            get
            {
                // The divisor is never zero for a body Build returns, because JointLimbs rejects
                // fewer than two limbs.
                Vector3 sum = Vector3.zero;
                foreach (Rigidbody bone in limbs) sum += bone.position;
                return sum / limbs.Count;
            }
        }

        public static LimpBody Build(Character character, Vector3 velocity)
        {
            GameObject visual = character.GetVisual();
            if (visual == null) return null;

            GameObject holder = new GameObject("limp_holder");
            holder.SetActive(false);
            GameObject copy = null;
            try
            {
                // The copy is made under an inactive holder, so its scripts get no Awake or
                // OnEnable before Strip removes them; keeping world position preserves the pose.
                copy = Object.Instantiate(visual, holder.transform, true);
                Strip(copy);
                // The copy is detached before the holder is destroyed, so it is not a child of the
                // character and FlungFx never hides it.
                copy.transform.SetParent(null, true);
                copy.SetActive(true);

                LimpBody body = copy.AddComponent<LimpBody>();
                if (body.JointLimbs(character, velocity)) return body;
            }
            catch (System.Exception ex)
            {
                Plugin.Log("Limp body failed: " + ex.Message);
            }
            finally
            {
                Object.Destroy(holder);
            }
            // Reached when JointLimbs fails or an exception is thrown; the half-built copy is
            // discarded and the caller gets null.
            if (copy != null) Object.Destroy(copy);
            return null;
        }

        /// <summary>
        /// Leaves only transforms and renderers on the copy, so it cannot run game logic, collide
        /// or animate on its own.
        /// </summary>
        private static void Strip(GameObject copy)
        {
            Component[] parts = copy.GetComponentsInChildren<Component>(true);

            // Joints and cloth first.
            foreach (Component part in parts)
            {
                if (part == null) continue;
                if (part is Joint || part.GetType().Name == "Cloth")
                    Object.DestroyImmediate(part);
            }

            foreach (Component part in parts)
            {
                // Components destroyed in the first pass are still in the array and compare equal
                // to null.
                if (part == null) continue;

                // Particles: hide the whole object and its children.
                if (part is ParticleSystem)
                {
                    part.gameObject.SetActive(false);
                    continue;
                }

                if (part is MonoBehaviour || part is Animator || part is LODGroup
                    || part is Collider || part is Light || part is Rigidbody
                    || part is AudioSource)
                    Object.DestroyImmediate(part);
            }

            // The copy inherits forceRenderingOff from a source that FlungFx has already hidden.
            // Updating skinned bounds offscreen keeps the mesh from being culled by stale bounds
            // while physics moves the bones.
            foreach (Renderer renderer in copy.GetComponentsInChildren<Renderer>(true))
            {
                renderer.forceRenderingOff = false;
                if (renderer is SkinnedMeshRenderer skin) skin.updateWhenOffscreen = true;
            }
        }

        private bool JointLimbs(Character character, Vector3 velocity)
        {
            foreach (SkinnedMeshRenderer skin in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                foreach (Transform bone in skin.bones)
                    if (bone != null) bones.Add(bone);
            }

            // The root is the bone with the fewest ancestors; on a tie, whichever is met first
            // wins.
            Transform root = null;
            int shallowest = int.MaxValue;
            foreach (Transform bone in bones)
            {
                int depth = 0;
                for (Transform p = bone.parent; p != null; p = p.parent) depth++;
                if (depth < shallowest) { shallowest = depth; root = bone; }
            }
            if (root == null) return false;

            // unit scales every size; for example, 1.8 makes least 0.18.
            unit = ThorHug.Height(character);
            least = unit * MinLimb;
            layer = LayerMask.NameToLayer("item");

            // With no limb above it, the root always gets a limb, even when it has no bone
            // children.
            Walk(root, null);
            if (limbs.Count < 2) return false;

            // Every pair of spheres ignores the others so neighbouring limbs don't push apart; 16
            // limbs need 120 calls.
            for (int i = 0; i < shells.Count; i++)
                for (int j = i + 1; j < shells.Count; j++)
                    Physics.IgnoreCollision(shells[i], shells[j]);

            // Every limb starts with the same throw velocity but its own random spin.
            foreach (Rigidbody bone in limbs)
            {
                bone.linearVelocity = velocity;
                bone.angularVelocity = Random.insideUnitSphere * MaxSpin;
            }
            return true;
        }

        /// <summary>
        /// Gives each bone a limb reaching to its longest child, skipping any
        /// below the first that would be shorter than <see cref="MinLimb"/> of the figure.
        /// </summary>
        private void Walk(Transform bone, Rigidbody above)
        {
            // If no child is a skinned bone, length stays 0 and far is the bone itself. Below the
            // root, such leaves therefore never get a limb, because 0 is less than least.
            Vector3 far = bone.position;
            float length = 0f;
            for (int i = 0; i < bone.childCount; i++)
            {
                Transform child = bone.GetChild(i);
                float distance = Vector3.Distance(bone.position, child.position);
                if (bones.Contains(child) && distance > length) { length = distance; far = child.position; }
            }

            // A bone that gets no limb passes its nearest limbed ancestor down, so its children
            // join that limb. Transforms that are not bones are also walked, so bones beneath them
            // are still reached.
            Rigidbody parentLimb = above;
            if (bones.Contains(bone) && limbs.Count < MaxLimbs
                && (above == null || length >= least))
                parentLimb = Limb(bone, above, far, length);

            for (int i = 0; i < bone.childCount; i++) Walk(bone.GetChild(i), parentLimb);
        }

        /// <summary>A sphere halfway between <paramref name="bone"/> and its longest child.</summary>
        private Rigidbody Limb(Transform bone, Rigidbody above, Vector3 far, float length)
        {
            // Each limbed bone goes on the "item" layer.
            bone.gameObject.layer = layer;

            Rigidbody rigidbody = bone.gameObject.AddComponent<Rigidbody>();
            rigidbody.mass = 2f;
            rigidbody.linearDamping = 0.05f;
            rigidbody.angularDamping = 1.5f;
            // Continuous detection keeps fast thrown limbs from passing through geometry;
            // maxDepenetrationVelocity caps how hard overlaps push them out.
            rigidbody.collisionDetectionMode = CollisionDetectionMode.Continuous;
            rigidbody.maxDepenetrationVelocity = 4f;

            SphereCollider shell = bone.gameObject.AddComponent<SphereCollider>();
            // A SphereCollider radius is in the bone's local units, so the world size is divided
            // by the x scale. The floor avoids division by zero. For example, a radius of 0.15 at
            // scale 0.01 becomes 15.
            float scale = Mathf.Max(0.0001f, Mathf.Abs(bone.lossyScale.x));
            shell.center = bone.InverseTransformPoint((bone.position + far) * 0.5f);
            shell.radius = Mathf.Max(length * LimbThickness, unit * MinThickness) / scale;

            limbs.Add(rigidbody);
            shells.Add(shell);

            // The root limb is unjointed; every other limb hangs from its nearest limbed ancestor
            // with ±30° twist and 55° swing.
            if (above != null)
            {
                CharacterJoint joint = bone.gameObject.AddComponent<CharacterJoint>();
                joint.connectedBody = above;
                joint.enableProjection = true;
                joint.enablePreprocessing = false;
                joint.lowTwistLimit = new SoftJointLimit { limit = -30f };
                joint.highTwistLimit = new SoftJointLimit { limit = 30f };
                joint.swing1Limit = new SoftJointLimit { limit = 55f };
                joint.swing2Limit = new SoftJointLimit { limit = 55f };
            }
            return rigidbody;
        }
    }

    /// <summary>While limped the real body draws nothing and hits nothing.</summary>
    internal class FlungFx : MonoBehaviour
    {
        // Seconds in flight.
        private const float Timeout = 4f;

        /// <summary>
        /// A Harmony field reference to Character's private m_collider, read in Awake.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, CapsuleCollider> capsule =
            AccessTools.FieldRefAccess<Character, CapsuleCollider>("m_collider");

        private readonly List<Renderer> hidden = new List<Renderer>();
        private CapsuleCollider col;
        /// <summary>
        /// A Time.time deadline; each Set(on) pushes it Timeout seconds ahead.
        /// </summary>
        private float until;
        private LimpBody limp;

        public Vector3 Centre => limp.Centre;

        public static FlungFx LimpOf(Character character)
        {
            FlungFx fx = character.GetComponent<FlungFx>();
            // A FlungFx added by Set alone, without a ragdoll, does not count as limp.
            return fx != null && fx.limp != null ? fx : null;
        }

        public static bool GoLimp(Character character, Vector3 velocity)
        {
            // An existing ragdoll is kept, and its timer is not extended.
            if (LimpOf(character) != null) return true;
            LimpBody body = LimpBody.Build(character, velocity);
            if (body == null) return false;
            // Set must run before limp is assigned, because Set creates the component when it is
            // absent.
            Set(character, true);
            character.GetComponent<FlungFx>().limp = body;
            return true;
        }

        public static void Set(Character character, bool on)
        {
            FlungFx fx = character.GetComponent<FlungFx>();
            if (on)
            {
                // AddComponent runs Awake at once on an active object, so hiding starts in the
                // same frame.
                if (fx == null) fx = character.gameObject.AddComponent<FlungFx>();
                fx.until = Time.time + Timeout;
            }
            else if (fx != null) Destroy(fx);
        }

        private void Awake()
        {
            // The same list restores the visuals on the way out.
            GetComponentsInChildren(true, hidden);
            // Only renderers present at this moment are hidden and later restored.
            foreach (Renderer renderer in hidden) renderer.forceRenderingOff = true;

            col = capsule(GetComponent<Character>());
            if (col != null) col.enabled = false;
        }

        private void Update()
        {
            if (Time.time >= until) Destroy(this);
        }

        private void OnDestroy()
        {
            foreach (Renderer renderer in hidden)
            {
                // Renderers destroyed in the meantime are skipped.
                if (renderer != null) renderer.forceRenderingOff = false;
            }
            if (col != null) col.enabled = true;
            // Ending the flight, whether by timeout or Set(off), also removes the ragdoll copy.
            if (limp != null) Destroy(limp.gameObject);
        }
    }

    /// <summary>Runs the fixed-step work of every power for the local player.</summary>
    [HarmonyPatch(typeof(Humanoid), "CustomFixedUpdate")]
    internal static class FixedTick
    {
        private static void Postfix(Humanoid __instance)
        {
            // Only the local player runs these steps, which makes the Player casts below valid.
            if (__instance != Player.m_localPlayer) return;

            ThorHug.Character_CustomFixedUpdate_Patch.Postfix(__instance);
            Character held = ThorHug.Held;
            // ThorHug also steps the character the player is holding, unless that character is the
            // player.
            if (held != null && held != __instance)
                ThorHug.Character_CustomFixedUpdate_Patch.Postfix(held);

            ThorFlight.Character_CustomFixedUpdate_Patch.Postfix(__instance);
            ThorRider.Character_CustomFixedUpdate_Patch.Postfix(__instance);
            ThorStorm.Character_CustomFixedUpdate_Patch.Postfix(__instance);
            KvasirClimb.Character_CustomFixedUpdate_Patch.Postfix(__instance);
            KvasirGrab.Character_CustomFixedUpdate_Patch.Postfix(__instance);
            KvasirPossession.Character_CustomFixedUpdate_Patch.Postfix(__instance);
            KvasirGator.Character_CustomFixedUpdate_Patch.Postfix(__instance);
            NjordBubble.Character_CustomFixedUpdate_Patch.Postfix(__instance);
            NjordPatches.Character_CustomFixedUpdate_Patch.Postfix(__instance);
            NjordSwing.Character_CustomFixedUpdate_Patch.Postfix(__instance);
            NjordWave.Character_CustomFixedUpdate_Patch.Postfix(__instance);
            PvpHold.Character_CustomFixedUpdate_Patch.Postfix(__instance);
            WorldEater.FixedStep((Player)__instance);
            KvasirBark.FixedStep((Player)__instance);
            KvasirEarthBall.FixedStep((Player)__instance);
            KvasirHive.FixedStep((Player)__instance);
            // ThorFling is stepped only while ThorFling.Any is true.
            if (ThorFling.Any) ThorFling.Step((Player)__instance);
        }
    }
}
