/*
 * Shows an ambient ThroneScene while a player sits on this throne. Every 0.3 seconds it looks for
 * a nearby seated player of the matching kind and measures the camera distance. From these it
 * starts, fades out or removes the scene. Every frame it ticks the current scene and disposes of
 * it once it reports Finished.
 */
using UnityEngine;

namespace LoreAccurateDemigods
{
    internal class ThroneFx : MonoBehaviour
    {
        /// <summary>
        /// Passed to ThroneScene.Make; FindSitter compares it against Kind + 1.
        /// </summary>
        public int Kind;
        private ZNetView view;
        private Chair chair;
        private Transform seat;
        private float nextCheck;
        private Player sitter;
        private ThroneScene scene;

        private void Awake()
        {
            view = GetComponent<ZNetView>();
            chair = GetComponentInChildren<Chair>();
            // Falls back to the throne's own transform when there is no Chair child.
            seat = chair != null ? chair.m_attachPoint : transform;
        }

        private void Update()
        {
            if (Plugin.Headless || view == null || !view.IsValid())
            {
                return;
            }
            if (Time.time >= nextCheck)
            {
                nextCheck = Time.time + 0.3f;
                sitter = FindSitter();
                float camDist = CameraDistance();
                // Using 70 to create and 90 to remove leaves a gap, so a scene does not flicker
                // when the camera hovers near one threshold.
                if (scene != null && camDist > 90f)
                {
                    scene.Stop(true);
                    scene = null;
                }
                if (sitter != null && camDist <= 70f)
                {
                    // A scene that is fading out cannot be resumed, so it is replaced with a fresh
                    // one.
                    if (scene == null || scene.Ending)
                    {
                        if (scene != null)
                        {
                            scene.Stop(true);
                        }
                        scene = ThroneScene.Make(Kind, transform, seat);
                    }
                }
                else if (sitter == null && scene != null && !scene.Ending)
                {
                    // Only a missing sitter starts the fade. A sitter with the camera between 70
                    // and 90 leaves the scene running.
                    scene.End();
                }
            }
            if (scene != null)
            {
                scene.Tick(Time.deltaTime);
                if (scene.Finished)
                {
                    scene.Stop(true);
                    scene = null;
                }
            }
        }

        private float CameraDistance()
        {
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            // With no camera the distance counts as 0, which is treated as close.
            return cam != null ? Vector3.Distance(cam.position, transform.position) : 0f;
        }

        private Player FindSitter()
        {
            if (seat == null)
            {
                return null;
            }
            foreach (Player pl in Player.GetAllPlayers())
            {
                // Compares squared distances against a 2.5 radius; the first matching player wins.
                if ((pl.transform.position - seat.position).sqrMagnitude < 2.5f * 2.5f && Thrones.SittingKind(pl) == Kind + 1)
                {
                    return pl;
                }
            }
            return null;
        }

        private void OnDestroy()
        {
            // The scene's objects are not children of the throne, so they are removed explicitly.
            scene?.Stop(true);
            scene = null;
        }
    }
}
