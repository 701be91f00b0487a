/*
 * Plays a timed Unity scene in which a ring on the throne rises, lights its runes one by one,
 * aligns to a quarter turn, and opens two gates onto a glowing portal that draws light particles
 * towards it. Begin finds the ring and gate transforms by name and builds the runes, portal quad
 * and light, eye fires and particle emitter. Update drives everything from the scene's age; once
 * Ending is set it captures the current pose once and eases it back down over EndTime. Cleanup
 * restores the ring and gates and destroys the objects Begin created.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using Vector3 = UnityEngine.Vector3;
using Color = UnityEngine.Color;
using Random = UnityEngine.Random;
using Mathf = UnityEngine.Mathf;
using Quaternion = UnityEngine.Quaternion;
using Time = UnityEngine.Time;
using NorseDemigods;

namespace LoreAccurateDemigods;

// Ring of Asgard: Heimdall lifts the ring, the runes ignite in order, his eyes
// burn blue, the ring swings to align, the gates roll open and light streams
// in. Reverse: the gates shut and the ring folds back down.

internal class AsgardScene : ThroneScene
{
    private static readonly Color RuneBlue = new Color(0.45f, 0.82f, 1f);

    /// <summary>
    /// One inner list per rune, holding that rune's line strokes; the wide glow strokes are added
    /// before the thin core strokes.
    /// </summary>
    private readonly List<List<LineRenderer>> runes = new List<List<LineRenderer>>();
    private readonly List<GameObject> eyes = new List<GameObject>();
    /// <summary>
    /// Lights belong to only every second eye, so this list holds half as many entries as eyes.
    /// </summary>
    private readonly List<Light> eyeLights = new List<Light>();

    // The ring turns slowly while it rises, then spins up from FastAt.
    private const float RiseTime = 5f, RiseHeight = 0.7f;

    /// <summary>
    /// Rune n (counting from 1) lights at 1.5 + (n - 1) * 0.35 seconds, so the 24th lights at
    /// 9.55s.
    /// </summary>
    private const float RunesFrom = 1.5f, RuneStep = 0.35f;   // ~8.5s for all 24

    private const float FastAt = 10f;      // up to speed only from here
    private const float EyesAt = 12.5f;
    private const float AlignAt = 13.5f, AlignTime = 1.5f;

    // The gates open from 15s to 17s.
    private const float OpenAt = 15f, OpenTime = 2f;

    private Transform ring, gateL, gateR;
    private Vector3 ringRest;
    private Quaternion ringRestRot;
    /// <summary>
    /// angle is the ring's accumulated spin in degrees; the *AtEnd fields hold the pose captured on
    /// the first Ending frame.
    /// </summary>
    private float angle, speed, alignTarget, openAtEnd, speedAtEnd;
    private int runesLit;
    private bool eyesLit;
    private GameObject portal;
    private Material portalMaterial;
    private Light portalLight;
    private ParticleSystem flow;
    private AudioSource rumble;
    private bool chimed;
    private float emitDebt;
    /// <summary>
    /// A value of -1 means not yet captured; alignFrom is set on the first frame at or after
    /// AlignAt, and riseAtEnd on the first Ending frame.
    /// </summary>
    private float alignFrom = -1f;
    private float riseAtEnd = -1f;

    /// <summary>
    /// The reverse animation lasts 3 seconds of EndElapsed.
    /// </summary>
    protected override float EndTime => 3f;

    protected override void Begin()
    {
        // Passing true includes inactive children; if several transforms share a name, the last
        // one found wins.
        foreach (var t in throne.GetComponentsInChildren<Transform>(true))
        {
            if (t.name == "throne_ring") ring = t;
            else if (t.name == "ring_gate_left") gateL = t;
            else if (t.name == "ring_gate_right") gateR = t;
        }
        // Runes and portal are built only when a ring exists, and Update does nothing without one.
        if (ring != null)
        {
            ringRest = ring.localPosition;
            ringRestRot = ring.localRotation;
            for (int i = 0; i < 24; i++)
            {
                var holder = new GameObject("ring_rune");
                holder.transform.SetParent(ring, false);
                var strokes = new List<LineRenderer>();
                // Every stroke is drawn twice, first at 0.05 wide as a soft glow and then at 0.018
                // as a core; Update relies on this order to dim the first half.
                foreach (var width in new[] { 0.05f, 0.018f })
                    foreach (var pts in ThroneArt.RuneGlowStrokes(i))
                    {
                        var l = Combat.CreateLine(holder.transform, "rune_stroke", pts.Length);
                        if (l == null) continue;
                        l.useWorldSpace = false;
                        l.startWidth = l.endWidth = width;
                        l.SetPositions(pts);
                        strokes.Add(l);
                    }
                // All runes start invisible and are revealed by Update as runesLit grows.
                foreach (var l in strokes) SetAlpha(l, RuneBlue, 0f);
                runes.Add(strokes);
            }

            portal = new GameObject("valhalla_light");
            portal.transform.SetParent(ring, false);
            // Sitting slightly behind the ring on its local Z, the quad's alpha and the light's
            // intensity both stay at zero until the gates open.
            portal.transform.localPosition = Vector3.back * 0.06f;
            portal.AddComponent<MeshFilter>().sharedMesh = GlowArt.Quad();
            portalMaterial = new Material(Combat.LineMaterial);
            portalMaterial.color = new Color(1f, 0.9f, 0.65f, 0f);
            portal.AddComponent<MeshRenderer>().sharedMaterial = portalMaterial;
            portal.transform.localScale = new Vector3(1.6f, 1.6f, 1f);
            portalLight = portal.AddComponent<Light>();
            portalLight.type = LightType.Point;
            portalLight.color = new Color(1f, 0.88f, 0.6f);
            portalLight.range = 9f;
            portalLight.intensity = 0f;
            portalLight.shadows = LightShadows.None;
        }

        foreach (var e in ThroneArt.RavenEyes())
        {
            var g = new GameObject("raven_eye_fire");
            g.transform.SetParent(root.transform, false);
            g.transform.localPosition = e;
            var fire = Motes(g.transform, new Color(0.4f, 0.75f, 1f, 0.9f),
                0f, 0.05f, 0.15f, 0.5f, 0.03f, 0.07f, 0.01f, new Vector3(0, 0.35f, 0));
            fire.transform.localPosition = Vector3.zero;
            eyes.Add(g);
            // Checked after the Add, so the second, fourth, and further even-numbered eyes get a
            // light, which halves the number of point lights.
            if (eyes.Count % 2 == 0)
            {
                var l = g.AddComponent<Light>();
                l.type = LightType.Point;
                l.color = new Color(0.4f, 0.75f, 1f);
                l.range = 2f;
                l.intensity = 0f;
                l.shadows = LightShadows.None;
                eyeLights.Add(l);
            }
        }

        var motes = new GameObject("valhalla_motes");
        motes.transform.SetParent(root.transform, false);
        flow = Motes(motes.transform, new Color(1f, 0.88f, 0.55f, 0.9f),
            0f, 0f, 0f, 3f, 0.04f, 0.1f, 0.1f, Vector3.zero);
        var vel = flow.velocityOverLifetime;
        // Particles get their velocity per emission in Stream, so the module that would change it
        // over their lifetime is turned off.
        vel.enabled = false;
        rumble = RuneSound.Loop(NorseDemigods.Resources.SfxRocks, root.transform, 0.072f, 0.45f, 30f);
    }

    protected override void Update(float dt)
    {
        if (ring == null) return;

        float lift, open, st;
        if (!Ending)
        {
            lift = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / RiseTime));
            // Spin speed in degrees per second climbs to 25 over the five-second rise and holds
            // there until FastAt, then ramps from 25 to 160 over the next 2 seconds.
            float target = age < FastAt ? 25f * Mathf.Clamp01(age / RiseTime)
                : Mathf.Lerp(25f, 160f, Mathf.Clamp01((age - FastAt) / 2f));
            if (age < AlignAt)
            {
                speed = target;
                angle += speed * dt;
            }
            else
            {
                if (alignFrom < 0f)
                {
                    alignFrom = angle;
                    // The target is the next multiple of 90 plus one extra quarter turn, so the
                    // ring always moves forward; for example, angle 437 gives ceil(4.86) = 5, so
                    // 450 + 90 = 540.
                    alignTarget = (Mathf.Ceil(angle / 90f) * 90f) + 90f;
                }
                float k = Mathf.Clamp01((age - AlignAt) / AlignTime);
                // Quadratic ease-out from the captured angle: fast at first, stopping at the
                // target when k reaches 1 at 15 seconds.
                angle = Mathf.Lerp(alignFrom, alignTarget, 1f - (1f - k) * (1f - k));
                speed = 0f;
            }
            open = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - OpenAt) / OpenTime));

            // Counts the runes that should be lit by now, clamped to 0..24; the loop catches up
            // one at a time so each rune gets its own strike, raising the pitch by 0.02 per rune.
            int want = Mathf.Clamp(Mathf.FloorToInt((age - RunesFrom) / RuneStep) + 1, 0, runes.Count);
            while (runesLit < want)
            {
                runesLit++;
                RuneSound.Play(NorseDemigods.Resources.SfxHarpStrike1, ring.position, 0.072f, 0.8f + runesLit * 0.02f, 25f);
            }
            if (!eyesLit && age >= EyesAt)
            {
                eyesLit = true;
                RuneSound.Play(NorseDemigods.Resources.SfxFireBurst, root.transform.position + Vector3.up * 1.8f, 0.21f, 1.4f, 30f);
                foreach (var g in eyes) SetParticleAlpha(g.GetComponentInChildren<ParticleSystem>(), 1f, 45f);
            }
            if (!chimed && age >= OpenAt)
            {
                chimed = true;
                RuneSound.Play(NorseDemigods.Resources.SfxHolyConjuration, ring.position, 0.3f, 0.85f, 40f);
            }
            // The rumble stays at 0.096 for the first 2 seconds, then fades linearly to silence at
            // 3 seconds.
            if (rumble != null) rumble.volume = age < 2f ? 0.096f : Mathf.Max(0f, 0.096f * (1f - (age - 2f)));
        }
        else
        {
            // The first Ending frame freezes the lift, gate opening and speed reached so far, so
            // the reverse starts from wherever the scene was cut off.
            if (riseAtEnd < 0f)
            {
                riseAtEnd = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / RiseTime));
                openAtEnd = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((EndElapsed - EndElapsed + age - OpenAt) / OpenTime));
                speedAtEnd = speed;
                foreach (var g in eyes) SetParticleAlpha(g.GetComponentInChildren<ParticleSystem>(), 0f, 45f);
                RuneSound.FadeOut(rumble, 0.5f);
                rumble = null;
            }
            // st runs from 0 to 1 over the 3-second ending: gates close in the first half, lift
            // eases down over the whole span, and spin speed decays linearly.
            st = Mathf.Clamp01(EndElapsed / EndTime);
            open = openAtEnd * (1f - Mathf.Clamp01(st * 2f));
            lift = riseAtEnd * (1f - Mathf.SmoothStep(0f, 1f, st));
            speed = speedAtEnd * (1f - st);
            angle += speed * dt;
            float snap = Mathf.Round(angle / 90f) * 90f;
            // Pulls the angle towards the nearest quarter turn with a weight that reaches 1 at st
            // = 2/3, so the ring settles square before it lands.
            angle = Mathf.Lerp(angle, snap, Mathf.Clamp01(st * 1.5f));
            // Runes go dark from the last one back as st grows; at st = 0.5 at most 12 remain lit.
            runesLit = Mathf.Min(runesLit, Mathf.RoundToInt(runes.Count * (1f - st)));
        }

        ring.localPosition = ringRest + Vector3.up * RiseHeight * lift;
        ring.localRotation = ringRestRot * Quaternion.Euler(0f, 0f, angle);
        if (gateL != null) gateL.localRotation = Quaternion.Euler(0f, -105f * open, 0f);
        if (gateR != null) gateR.localRotation = Quaternion.Euler(0f, 105f * open, 0f);

        for (int i = 0; i < runes.Count; i++)
        {
            // Each rune updates on only every third frame, offset by its index, so the work
            // spreads across frames.
            if ((Time.frameCount + i) % 3 != 0) continue;
            // Lit runes pulse between 0.5 and 1.0 alpha, with each rune's phase shifted by its
            // index.
            float a = i < runesLit ? 0.75f + 0.25f * Mathf.Sin(age * 3f + i) : 0f;
            var strokes = runes[i];
            for (int s = 0; s < strokes.Count; s++)
                SetAlpha(strokes[s], RuneBlue, a * (s < strokes.Count / 2 ? 0.35f : 1f));
        }

        // The eye lights ramp up over 0.4s after EyesAt and fade over the first second of the
        // ending; they stay dark if the eyes never lit.
        float eyeK = Ending ? Mathf.Clamp01(1f - EndElapsed / 1f) * (eyesLit ? 1f : 0f)
            : (eyesLit ? Mathf.Clamp01((age - EyesAt) / 0.4f) : 0f);
        // The instance ID gives each light its own flicker phase.
        foreach (var l in eyeLights) l.intensity = eyeK * (1.6f + 0.6f * Mathf.Sin(age * 17f + l.GetInstanceID()));

        portalMaterial.color = new Color(1f, 0.9f, 0.65f, 0.95f * open);
        portalLight.intensity = 3.5f * open;

        // Light streams in once the gates are open past 0.3.
        if (open > 0.3f && !Ending) Stream(dt, open);
    }

    private void Stream(float dt, float strength)
    {
        // Fractional particles carry over between frames; at full opening the rate is 26 per
        // second, so a 60 fps frame adds about 0.43 particles.
        emitDebt += dt * 26f * strength;
        Vector3 mouth = ring.position;
        while (emitDebt >= 1f)
        {
            emitDebt -= 1f;
            float a = Random.Range(0f, Mathf.PI * 2f);
            float r = Random.Range(1.5f, 4f);
            // Spawns on a ring 1.5 to 4 units out around the scene root, at a random height from
            // 0.2 to 1.6.
            var from = root.transform.position + new Vector3(Mathf.Cos(a) * r, Random.Range(0.2f, 1.6f), Mathf.Sin(a) * r);
            var v = mouth - from;
            float life = Random.Range(2.2f, 3.2f);
            var p = new ParticleSystem.EmitParams
            {
                position = from,
                velocity = v / life,
                startLifetime = life,
                startSize = Random.Range(0.04f, 0.11f),
                startColor = new Color(1f, 0.88f, 0.55f, 0.9f)
            };
            flow.Emit(p, 1);
        }
    }

    protected override void Cleanup()
    {
        if (ring != null)
        {
            ring.localPosition = ringRest;
            ring.localRotation = ringRestRot;
        }
        if (gateL != null) gateL.localRotation = Quaternion.identity;
        if (gateR != null) gateR.localRotation = Quaternion.identity;
        foreach (var strokes in runes)
            if (strokes.Count > 0 && strokes[0] != null)
                UnityEngine.Object.Destroy(strokes[0].transform.parent.gameObject);
        runes.Clear();
        if (portal != null) UnityEngine.Object.Destroy(portal);
        if (portalMaterial != null) UnityEngine.Object.Destroy(portalMaterial);
        if (rumble != null) UnityEngine.Object.Destroy(rumble.gameObject);
    }
}
