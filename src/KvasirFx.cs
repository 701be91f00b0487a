/*
 * Plays a player's visual effects, chosen by an integer kind: a forward flip, a dash trail, a
 * see-through ghost look, hiding the rig while possessing a host, and hand-offs to the pose,
 * creature and spell helpers. Play sets a state and its deadlines from Time.time, and LateUpdate
 * moves those states on each frame and ends them once their deadlines pass. LateUpdate turns the
 * component off when no timed state is left. Play, GhostLook, SetFallen and KeepHidden turn it
 * back on. OnDestroy puts back the rest pose and the swapped materials, and removes the trail and
 * the possess light.
 */
using HarmonyLib;
using NorseDemigods;
using System.Collections.Generic;
using UnityEngine;

namespace LoreAccurateDemigods;

/// <summary>
/// Components with a lower execution order run their LateUpdate first in each frame, so this
/// component's writes to the visual come after theirs.
/// </summary>
[DefaultExecutionOrder(10001)]
internal class KvasirFx : MonoBehaviour
{
    private const float FlipTime = 0.75f;
    /// <summary>
    /// A value of -1 means no flip is running. Play kind 1 sets it to 0, and UpdateFlip adds the
    /// frame time until it reaches FlipTime.
    /// </summary>
    private float flipTimer = -1f;
    private const float PivotHeight = 0.9f;
    /// <summary>
    /// Seconds that the ghost look and the possession hide last unless something renews them.
    /// </summary>
    private const float GhostTimeout = 20f;

    private static readonly Color GhostColor = new(0.55f, 0.75f, 1f, 0.4f);
    /// <summary>
    /// Static, so it is shared by every instance, with one ghost material per original material.
    /// </summary>
    private static readonly Dictionary<Material, Material> ghostMaterials = [];

    // The visual and its rest pose, restored when the flip ends
    private Transform visual;
    private Vector3 visualPosition;
    private Quaternion visualRotation;

    // Arrow-point glows waiting for their target to show up, dropped after 1s
    private readonly List<KeyValuePair<ZDOID, float>> pendingGlows = [];

    // Phase dash trail and when it ends
    private float phaseEnd;
    private GameObject phaseTrail;

    // Ghost look: the swapped renderers and their original materials
    private bool ghostActive;
    private float ghostEnd;
    private float nextGhostScan;
    /// <summary>
    /// A renderer listed here is already ghosted, so later scans skip it, and EndGhost restores
    /// exactly these renderers.
    /// </summary>
    private readonly Dictionary<Renderer, Material[]> savedMaterials = [];
    /// <summary>
    /// Reused on each scan so that scans don't allocate a new list.
    /// </summary>
    private readonly List<Renderer> rendererBuffer = [];

    // Possession hides the player's own rig; it returns when released or when the keep-alive lapses
    private readonly List<Renderer> hiddenRenderers = [];
    /// <summary>
    /// Harmony field reference to the private m_collider of Character, read and written in
    /// SetHidden.
    /// </summary>
    private static readonly AccessTools.FieldRef<Character, CapsuleCollider> collider = AccessTools.FieldRefAccess<Character, CapsuleCollider>("m_collider");
    private bool hidden;
    private GameObject possessGlow;
    /// <summary>
    /// KeepHidden calls made before this time are ignored. Possess end sets it to 3 seconds after
    /// the release.
    /// </summary>
    private float keepHiddenAfter;

    /// <summary>
    /// Renderers hidden by kind 24, kept so that kind 25 can show them again.
    /// </summary>
    private readonly List<Renderer> fallenRenderers = [];

    /// <summary>
    /// Returns the component already on the player, or adds one.
    /// </summary>
    public static KvasirFx Get(Player player)
    {
        KvasirFx fx = player.GetComponent<KvasirFx>();
        return fx != null ? fx : player.gameObject.AddComponent<KvasirFx>();
    }

    private void Awake()
    {
        // If the player has no visual, visual stays null, and both the flip and the ghost scan do
        // nothing.
        GameObject vis = GetComponent<Player>().GetVisual();
        visual = vis != null ? vis.transform : null;
        if (visual != null)
        {
            visualPosition = visual.localPosition;
            visualRotation = visual.localRotation;
        }
    }

    /// <summary>
    /// KvasirCasts gets the first chance at the kind, and when it returns true, nothing else runs.
    /// Kinds of 100000 and up pack two numbers. For example, 105120 gives p = 5120, so
    /// RuneBolt.Spawn gets 5120 / 1000 = 5 and 5120 % 1000 - 90 = 30.
    /// </summary>
    public void Play(int kind, ZDOID other)
    {
        enabled = true;
        if (KvasirCasts.Play(GetComponent<Player>(), kind))
        {
            return;
        }
        if (kind >= 100000)
        {
            int p = kind - 100000;
            RuneBolt.Spawn(GetComponent<Player>(), p / 1000, p % 1000 - 90);
            return;
        }
        switch (kind)
        {
            case 1: // flip
                // Stop any jump trick, then spin
                GetComponent<JumpTrickPose>()?.Stop();
                // Starting at 0 makes UpdateFlip run the spin from the beginning, even if a flip
                // is already under way.
                flipTimer = 0f;
                break;
            case 2: // Phase
                // A trail that already exists is kept, and only its end time moves. nextGhostScan
                // at 0 makes the next LateUpdate ghost the renderers at once.
                phaseEnd = Time.time + Plugin.PhaseDuration.Value;
                if (phaseTrail == null)
                {
                    phaseTrail = NorseDemigods.Helper.SpawnGameObject(NorseDemigods.Resources.FxDashTrailBlueSmallOffline, transform);
                }
                ghostActive = true;
                ghostEnd = Time.time + GhostTimeout;
                nextGhostScan = 0f;
                break;
            case 3: // Phase End
                EndGhost();
                break;
            case 4: // Possess start
                // A phaseEnd of 0 makes LateUpdate remove the trail on the next frame. ghostEnd
                // also serves as the deadline for the hide.
                phaseEnd = 0f;
                ghostEnd = Time.time + GhostTimeout;
                SetHidden(true, other);
                break;
            case 5: // Possess end
                SetHidden(false, ZDOID.None);
                // Keep-alives that arrive within 3 seconds of the release can't hide the rig
                // again.
                keepHiddenAfter = Time.time + 3f;
                break;
            case 28: // gator bite
            case 29: // grab on
            case 30: // grab off
            case 33: // gator lunge
            {
                // If the instance or its Character isn't found, gator is null, and nothing happens
                // for any of these kinds.
                GatorForm gator = GatorForm.Of(ZNetScene.instance?.FindInstance(other)?.GetComponent<Character>());
                if (gator != null && kind == 28)
                {
                    gator.Bite();
                }
                else if (gator != null && kind == 33)
                {
                    gator.Lunge();
                }
                else if (gator != null)
                {
                    gator.Hold(kind == 29);
                }
                break;
            }
            case 31: // carry pose on
            case 32: // carry pose off
            {
                Character host = ZNetScene.instance?.FindInstance(other)?.GetComponent<Character>();
                if (host != null)
                {
                    DragPose.Get(host).Set(kind == 31);
                }
                break;
            }
            case 6: // glow the arrow-points
                // The glow waits up to 1 second for the target to appear, and UpdateGlows handles
                // it.
                pendingGlows.Add(new KeyValuePair<ZDOID, float>(other, Time.time + 1f));
                break;
            case 20: // Ascend start
            case 21: // Land
                // Kind 20 turns the climb pose on and kind 21 turns it off.
                ClimbPose.Get(GetComponent<Player>()).Set(kind == 20);
                break;
            case 22: // bow pose on
                ClimbPose.Get(GetComponent<Player>()).SetBow(true);
                break;
            case 23: // bow pose off
                ClimbPose.Get(GetComponent<Player>()).SetBow(false);
                break;
            case 26: // jump tricks
            case 27:
                // Kind 26 plays trick 0 and kind 27 plays trick 1.
                JumpTrickPose.Get(GetComponent<Player>()).Play(kind - 26);
                break;
            case 24: // hide the rig
                SetFallen(true);
                break;
            case 25:
                SetFallen(false);
                break;
            case 8: // grab pose
            case 9:
            case 10:
            case 11:
                // The raw kind, 8 to 11, is passed on, so GrabPose tells the four apart.
                GrabPose.Get(GetComponent<Player>()).Play(kind, other);
                break;
            case 14: // read start
            case 15: // read end
                BookPose.Get(GetComponent<Player>()).Set(kind == 14);
                break;
            case 16: // spell fire
                RuneBolt.Spawn(GetComponent<Player>(), 0, 0);
                break;
            case 7: // burst sphere on the target
                GameObject go = ZNetScene.instance?.FindInstance(other);
                Character victim = go != null ? go.GetComponent<Character>() : null;
                // When the target can't be found, the sphere centres 1 unit above the player's
                // position.
                GhostSphere.Spawn(victim != null ? victim.GetCenterPoint() : transform.position + Vector3.up, Plugin.SphereRadius.Value);
                break;
            default:
                break;
        }
    }

    private void LateUpdate()
    {
        UpdateGlows();
        UpdateFlip();
        // EndGhost and possess start both set phaseEnd to 0, so the trail ends on the next frame.
        if (phaseTrail != null && Time.time >= phaseEnd)
        {
            Destroy(phaseTrail);
            phaseTrail = null;
        }

        if (ghostActive)
        {
            if (Time.time >= ghostEnd)
            {
                EndGhost();
            }
            else if (Time.time >= nextGhostScan)
            {
                nextGhostScan = Time.time + 0.5f;
                ApplyGhost();
            }
        }

        // The hide shares ghostEnd, so it lifts after GhostTimeout unless KeepHidden keeps pushing
        // ghostEnd forward.
        if (hidden && Time.time >= ghostEnd)
        {
            SetHidden(false, ZDOID.None);
        }

        // The fallen hide needs no per-frame work, so it does not keep the component running.
        if (flipTimer < 0 && phaseTrail == null && pendingGlows.Count == 0 && !ghostActive && !hidden)
        {
            enabled = false;
        }
    }

    // Ghost look: the line material tinted transparent blue, cached per original so repeat
    // uses share one Material
    internal static Material GhostMaterial(Material original)
    {
        // A null slot stays null in the ghosted array.
        if (original == null)
        {
            return null;
        }
        // The mat == null test also rebuilds a cached material that Unity has destroyed.
        if (!ghostMaterials.TryGetValue(original, out Material mat) || mat == null)
        {
            mat = new Material(Combat.LineMaterial);
            // Keep the original texture under the tint
            if (original.HasProperty("_MainTex"))
            {
                mat.mainTexture = original.mainTexture;
            }
            mat.color = GhostColor;
            // 3000 is the start of Unity's transparent render queue, so the tinted material draws
            // after opaque geometry.
            mat.renderQueue = 3000;
            ghostMaterials[original] = mat;
        }
        return mat;
    }

    // Swaps the visual's mesh renderers to ghost materials, skipping particles, lines and trails
    private void ApplyGhost()
    {
        if (visual == null || Combat.LineMaterial == null)
        {
            // ghostActive stays set, so the scan is tried again every 0.5 seconds until the
            // timeout.
            return;
        }
        // true includes inactive children, so hidden parts are ghosted as well.
        visual.GetComponentsInChildren(true, rendererBuffer);
        foreach (Renderer r in rendererBuffer)
        {
            if (r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer || savedMaterials.ContainsKey(r))
            {
                continue;
            }
            Material[] original = r.sharedMaterials;
            Material[] ghosted = new Material[original.Length];
            for (int i = 0; i < original.Length; i++)
            {
                ghosted[i] = GhostMaterial(original[i]);
            }
            // The original array is saved before the swap so that EndGhost can put it back.
            savedMaterials[r] = original;
            r.sharedMaterials = ghosted;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
        rendererBuffer.Clear();
    }

    // Starts the ghost look, or drops it
    public void GhostLook(bool on)
    {
        // The same ghost start as Play kind 2, but without the dash trail.
        enabled = true;
        if (on)
        {
            ghostActive = true;
            ghostEnd = Time.time + GhostTimeout;
            nextGhostScan = 0f;
        }
        else
        {
            EndGhost();
        }
    }

    private void EndGhost()
    {
        ghostActive = false;
        // Also ends any phase trail on the next LateUpdate.
        phaseEnd = 0f;
        foreach (KeyValuePair<Renderer, Material[]> saved in savedMaterials)
        {
            // Renderers destroyed in the meantime compare equal to null under Unity and are
            // skipped.
            if (saved.Key != null)
            {
                saved.Key.sharedMaterials = saved.Value;
                saved.Key.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            }
        }
        savedMaterials.Clear();
    }

    // Hides the whole rig, equipped items included
    private void SetFallen(bool on)
    {
        enabled = true;
        if (on)
        {
            GetComponentsInChildren(true, fallenRenderers);
            foreach (Renderer r in fallenRenderers)
            {
                r.forceRenderingOff = true;
            }
        }
        else
        {
            foreach (Renderer r in fallenRenderers)
            {
                if (r != null)
                {
                    r.forceRenderingOff = false;
                }
            }
            fallenRenderers.Clear();
        }
    }

    // Keep-alive while possessing; ignored shortly after a release
    public void KeepHidden(ZDOID host)
    {
        // This stops late keep-alives from hiding the rig again right after a release.
        if (Time.time < keepHiddenAfter)
        {
            return;
        }
        enabled = true;
        // Renewing the deadline is all a repeat call does once the rig is hidden.
        ghostEnd = Time.time + GhostTimeout;
        if (!hidden)
        {
            SetHidden(true, host);
        }
    }

    private void SetHidden(bool hide, ZDOID host)
    {
        Character self = GetComponent<Character>();
        // Renderers are collected or restored only when the state changes, so repeated calls don't
        // gather the list again.
        if (hide && !hidden)
        {
            GetComponentsInChildren(true, hiddenRenderers);
            foreach (Renderer r in hiddenRenderers)
            {
                r.forceRenderingOff = true;
            }
        }
        else if (!hide && hidden)
        {
            foreach (Renderer r in hiddenRenderers)
            {
                if (r != null)
                {
                    r.forceRenderingOff = false;
                }
            }
            hiddenRenderers.Clear();
        }
        hidden = hide;

        // The capsule goes off and on with the rig
        if (self != null && collider(self) != null)
        {
            collider(self).enabled = !hide;
        }
        // Any earlier light is removed on each call. A new one is added only when hiding and the
        // host is found and is not a neck.
        if (possessGlow != null)
        {
            Destroy(possessGlow);
            possessGlow = null;
        }
        GameObject hostGo = hide ? ZNetScene.instance?.FindInstance(host) : null;
        Character hostChar = hostGo != null ? hostGo.GetComponent<Character>() : null;
        if (hostChar != null && !KvasirGator.IsNeck(hostChar))
        {
            // A light marks the possessed host
            possessGlow = new GameObject("possess_glow");
            // Parented with worldPositionStays false, then placed at the host's centre, so the
            // light follows the host.
            possessGlow.transform.SetParent(hostChar.transform, false);
            possessGlow.transform.position = hostChar.GetCenterPoint();
            Light light = possessGlow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = GhostColor;
            light.range = 4f;
            light.intensity = 2f;
            light.shadows = LightShadows.None;
        }
    }

    // Networked objects may arrive a frame or two late; attach the glow when the entity
    // shows up within a second, drop the entry otherwise
    private void UpdateGlows()
    {
        // Going backwards lets RemoveAt work without skipping entries.
        for (int i = pendingGlows.Count - 1; i >= 0; i--)
        {
            GameObject go = ZNetScene.instance?.FindInstance(pendingGlows[i].Key);
            if (go != null && go.GetComponent<ArrowGlow>() == null)
            {
                go.AddComponent<ArrowGlow>();
            }
            // An entry goes once its object is found and has the glow, or once its 1-second
            // deadline passes.
            if (go != null || Time.time > pendingGlows[i].Value)
            {
                pendingGlows.RemoveAt(i);
            }
        }
    }

    // Smooth X turn around a pivot above the visual's origin, so the spin keeps the
    // player in place instead of orbiting the model pivot
    private void UpdateFlip()
    {
        if (visual == null || flipTimer < 0)
        {
            return;
        }
        flipTimer += Time.deltaTime;
        // The exact rest pose is restored at the end, so no rounding is left over.
        if (flipTimer >= FlipTime)
        {
            flipTimer = -1;
            visual.localPosition = visualPosition;
            visual.localRotation = visualRotation;
            return;
        }
        float t = flipTimer / FlipTime;
        // Smoothstep eases the spin in and out. t = 0.25 gives 0.15625, and t = 0.5 gives 0.5,
        // which is -180 degrees.
        float eased = t * t * (3f - 2f * t);
        Quaternion local = Quaternion.AngleAxis(-360f * eased, Vector3.right) * visualRotation;
        Vector3 pivot = Vector3.up * PivotHeight;
        visual.localRotation = local;
        // The origin moves so that the point PivotHeight above it stays fixed. At half-turn, the
        // pivot offset (0, 0.9, 0) rotates to (0, -0.9, 0), so the position becomes the rest
        // position plus (0, 1.8, 0).
        visual.localPosition = visualPosition + pivot - local * Quaternion.Inverse(visualRotation) * pivot;
    }

    private void OnDestroy()
    {
        // Puts back the rest pose in case the component goes away in the middle of a flip.
        if (visual != null)
        {
            visual.localPosition = visualPosition;
            visual.localRotation = visualRotation;
        }
        if (phaseTrail != null)
        {
            Destroy(phaseTrail);
        }
        EndGhost();
        if (possessGlow != null)
        {
            Destroy(possessGlow);
        }
    }
}
