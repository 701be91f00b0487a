using System;
using HarmonyLib;
using UnityEngine;

namespace LoreAccurateDemigods;

// Fitting the sitter to the seat by the sitter's own body: the first time someone
// sits, where their hips actually land relative to the seat's point is measured and
// kept. Before the fit is known, the point stays where it was.
internal static class SeatFit
{
    /// <summary>
    /// Once set, Known is never cleared here, so the first accepted reading serves every seat and
    /// every later sitter.
    /// </summary>
    internal static bool Known;
    // bumped whenever a new fit arrives
    internal static int Version;
    // where the hips land in the point's frame
    private static Vector3 hips;

    private static Player measuring;
    private static Transform measuredAt;
    private static float when;

    internal static void Begin(Player player, Transform point)
    {
        // Only one reading is pending at a time; a second Begin before the read replaces the first
        // sitter and restarts the wait.
        if (Known || player == null || point == null) return;
        measuring = player; measuredAt = point;
        // The read waits 1.2 seconds so the sitting animation has time to settle.
        when = Time.time + 1.2f;
    }

    // the read, once the sitter has had time to settle
    internal static void Tick()
    {
        if (Known || measuring == null || Time.time < when) return;
        // The pending sitter is cleared before any check, so a failed read is not retried until
        // someone sits again.
        Player player = measuring; Transform held = measuredAt; measuring = null;
        // The sitter must still be attached to the same point, or the hips would be measured
        // against the wrong frame.
        if (player == null || held == null || !player.IsAttached()
            || ChariotSeat.attachPoint(player) != held) return;

        // Hips, not the character root.
        Transform hipsBone = Bone(player, HumanBodyBones.Hips, "Hips");
        if (hipsBone == null) { Plugin.Log("Chariot seats: no hip bone found to fit them by."); return; }
        Vector3 at = held.InverseTransformPoint(hipsBone.position);
        // A reading outside this box is dropped and leaves Known false, so the next sitting
        // measures again.
        if (at.y < -0.4f || at.y > 1.2f || Mathf.Abs(at.x) > 0.3f || Mathf.Abs(at.z) > 0.6f)
        { Plugin.Log($"Chariot seats: hips seen at {at}, not used."); return; }

        hips = at; Known = true; Version++;
        Plugin.Log($"Chariot seats fitted: the sitting pose carries the hips {at} from the point.");
    }

    // where to hold the point so the hips land on a target
    internal static Vector3 PointFor(Vector3 hipsAt) => hipsAt - hips;
    // with the turn the throne carries the sitter at - the difference is rotated into
    // the throne's frame
    internal static Vector3 PointFor(Vector3 hipsAt, Quaternion turn) => hipsAt - turn * hips;

    // a bone of the sitter - by Unity's humanoid mapping where there is one, by name
    // otherwise
    internal static Transform Bone(Player p, HumanBodyBones which, string name)
    {
        Animator animator = p.GetComponentInChildren<Animator>();
        if (animator != null && animator.isHuman)
        {
            Transform bone = animator.GetBoneTransform(which);
            if (bone != null) return bone;
        }
        // Fallback by name takes the first matching transform in hierarchy order.
        foreach (Transform t in p.GetComponentsInChildren<Transform>())
            if (t.name == name) return t;
        return null;
    }
}

// A single-person seat on the chariot; the point the sitter is attached to is the
// seat's own child.
internal class ChariotSeat : MonoBehaviour, Interactable, Hoverable
{
    internal static readonly AccessTools.FieldRef<Player, Transform> attachPoint =
        AccessTools.FieldRefAccess<Player, Transform>("m_attachPoint");

    private Player sitter;
    private Chariot chariot;
    private Transform spot;

    internal Transform Spot
    {
        get
        {
            if (spot == null)
            {
                // by name, so an existing point is reused rather than built again
                spot = transform.Find("sit");
                if (spot == null)
                {
                    spot = new GameObject("sit").transform;
                    spot.SetParent(transform, false);
                }
                Fit();
            }
            return spot;
        }
    }

    // The point by rotating the fitted hips point into the seat's frame - including
    // the seat's own rotation. Without a fit the point stays at the seat's origin.
    internal void Fit()
    {
        Vector3 at = transform.localPosition;
        Quaternion turn = transform.localRotation;
        // The seat's position and rotation are relative to its parent, so the target is taken off
        // the seat's position and un-rotated into the seat's own frame.
        Spot.localPosition = SeatFit.Known
            ? Quaternion.Inverse(turn) * (SeatFit.PointFor(ThroneArt.PassengerHips(Index), turn) - at)
          : Vector3.zero;
    }

    /// <summary>
    /// A name ending in "1" is seat 1; any other name is seat 0.
    /// </summary>
    private int Index => name.EndsWith("1") ? 1 : 0;

    public bool Airborne
    {
        get
        {
            if (chariot == null) chariot = GetComponentInParent<Chariot>();
            return chariot != null && chariot.Airborne;
        }
    }

    public string GetHoverName() => Localization.instance.Localize("$lad_chariot_thor");

    public float GetHoverOffset() => 0.4f;

    public string GetHoverText()
    {
        if (Taken()) return GetHoverName();
        return Localization.instance.Localize(GetHoverName()
            + "\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T("lad_chariot_sit"));
    }

    // taken when any attached player is at the point
    private bool Taken()
    {
        // A point counts as taken when any attached player's root is within 0.2 m of it (0.04 is
        // 0.2 squared), whatever they are attached to.
        foreach (Player p in Player.GetAllPlayers())
            if (p.IsAttached() && (p.transform.position - Spot.position).sqrMagnitude < 0.04f)
                return true;
        return false;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Only the local player may sit this way, and a held use is refused.
        if (hold || user is not Player player || player != Player.m_localPlayer) return false;
        if (player.IsAttached()) return false;
        if (Taken()) { player.Message(MessageHud.MessageType.Center, "$msg_inuse"); return false; }

        Vector3 offset = Index == 0 ? new Vector3(1.1f, 0f, 0f) : new Vector3(0f, 0f, 0.9f);
        player.AttachStart(Spot, null, false, false, false, "attach_chair", offset);
        // where a sitter settles is read off their own body the first time one sits
        SeatFit.Begin(player, Spot);
        // sitter is set before Ignore, which reads it to find the collider.
        sitter = player;
        Ignore(true);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    // attachment ends wherever it ends, including where the game ends it for us,
    // so the watcher checks every frame rather than stopping at our own detach
    private void Update()
    {
        if (sitter != null && (!sitter.IsAttached() || attachPoint(sitter) != Spot))
        {
            // Collisions are restored before sitter is cleared; in the other order Ignore would
            // find no collider and the exception would stay.
            Ignore(false);
            sitter = null;
        }
    }

    // Only the sitter's collider is excepted from the chariot's colliders, and only
    // for as long as they sit.
    private void Ignore(bool ignore)
    {
        Collider body = sitter != null ? sitter.GetComponent<Collider>() : null;
        if (body == null || transform.parent == null) return;
        foreach (Collider c in transform.parent.GetComponentsInChildren<Collider>())
            Physics.IgnoreCollision(body, c, ignore);
    }

    /// <summary>
    /// If the seat goes while occupied, the sitter's collisions are restored.
    /// </summary>
    private void OnDestroy() { if (sitter != null) Ignore(false); }
}
