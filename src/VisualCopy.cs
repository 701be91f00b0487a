/*
 * Makes a display-only copy of a named prefab from the ZNetScene. The copy is created inactive,
 * stripped of behaviour and physics, set up to animate in place without moving, and only then
 * switched on, so none of its removed scripts ever wakes up.
 */
using UnityEngine;

namespace LoreAccurateDemigods
{
    // Makes a display-only copy of a prefab: scripts, joints, bodies, colliders,
    // sounds, particles and lights are stripped, and the copy animates on its own.
    internal static class VisualCopy
    {
        public static GameObject Make(string prefabName, out Animator animator)
        {
            animator = null;
            // With no ZNetScene or an unknown name this returns null, and the animator stays null.
            GameObject source = ZNetScene.instance?.GetPrefab(prefabName);
            if (source == null)
            {
                return null;
            }
            bool wasActive = source.activeSelf;
            // The clone inherits the inactive state, so its scripts never get Awake or OnEnable
            // before being stripped. The finally block restores the source even if Instantiate
            // throws.
            source.SetActive(false);
            GameObject copy;
            try
            {
                copy = UnityEngine.Object.Instantiate(source);
            }
            finally
            {
                source.SetActive(wasActive);
            }
            copy.name = prefabName + "_look";
            // Repeated passes let a component that another one still requires be removed once that
            // dependent is gone.
            for (int pass = 0; pass < 3; pass++)
            {
                foreach (var mb in copy.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    UnityEngine.Object.DestroyImmediate(mb);
                }
            }
            foreach (var j in copy.GetComponentsInChildren<Joint>(true))
            {
                UnityEngine.Object.DestroyImmediate(j);
            }
            foreach (var rb in copy.GetComponentsInChildren<Rigidbody>(true))
            {
                UnityEngine.Object.DestroyImmediate(rb);
            }
            foreach (var col in copy.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(col);
            }
            foreach (var aud in copy.GetComponentsInChildren<AudioSource>(true))
            {
                UnityEngine.Object.DestroyImmediate(aud);
            }
            foreach (var ps in copy.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Destroying a parent object also destroys child systems still in the array, hence
                // the null check.
                if (ps != null)
                {
                    UnityEngine.Object.DestroyImmediate(ps.gameObject);
                }
            }
            foreach (var light in copy.GetComponentsInChildren<Light>(true))
            {
                UnityEngine.Object.DestroyImmediate(light);
            }
            animator = copy.GetComponentInChildren<Animator>(true);
            if (animator != null)
            {
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                // Root motion goes to RootMotionSink's empty OnAnimatorMove, so clips play without
                // moving the copy.
                animator.applyRootMotion = true;
                animator.gameObject.AddComponent<RootMotionSink>();
            }
            foreach (var renderer in copy.GetComponentsInChildren<Renderer>(true))
            {
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            int effectLayer = LayerMask.NameToLayer("effect");
            foreach (var t in copy.GetComponentsInChildren<Transform>(true))
            {
                // Falls back to layer 0 when no "effect" layer exists.
                t.gameObject.layer = effectLayer >= 0 ? effectLayer : 0;
            }
            copy.SetActive(true);
            return copy;
        }
    }
}
