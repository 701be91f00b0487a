/*
 * Animates the rune-ring throne over a fixed timeline measured by the base class's age. Begin
 * finds the ring and its two gates, then builds the rune strokes, the hall light, the raven-eye
 * flames and the sound loop. Update then drives the scene: the ring rises, spins faster, lights
 * its runes one by one, lights the eyes, eases to a quarter turn, and opens its gates onto the
 * glowing hall while motes stream in. When the base class reports Ending, Update snapshots the
 * current state and winds it back over EndTime, and Cleanup restores the ring and gates and
 * destroys what Begin made.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LoreAccurateDemigods
{
  internal class AsgardScene : ThroneScene
  {
    /// <summary>
    /// Timeline in seconds: rise 0–5, runes from 1.5, fast spin from 10, eyes at 12.5, alignment
    /// 13.5–15, gates open 15–17.
    /// </summary>
    private const float RiseTime = 5f;
    private const float RiseHeight = 0.7f;
    private const float RunesFrom = 1.5f;
    private const float RuneStep = 0.35f;
    private const float FastAt = 10f;
    private const float EyesAt = 12.5f;
    private const float AlignAt = 13.5f;
    private const float AlignTime = 1.5f;
    private const float OpenAt = 15f;
    private const float OpenTime = 2f;

    private Transform ring;
    private Transform gateL;
    private Transform gateR;
    private Vector3 ringRest;
    private Quaternion ringRestRot;
    private float angle;
    private float speed;
    /// <summary>
    /// Stays negative until alignment starts, then holds the angle at which it began.
    /// </summary>
    private float alignFrom = -1f;
    private float alignTarget;
    private float openAtEnd;
    private float speedAtEnd;
    /// <summary>
    /// Negative until the ending begins, which marks that the end snapshot has not been taken yet.
    /// </summary>
    private float riseAtEnd = -1f;
    private int runesLit;
    private bool eyesLit;
    private readonly List<List<LineRenderer>> runes = new List<List<LineRenderer>>();
    private readonly List<GameObject> eyes = new List<GameObject>();
    private readonly List<Light> eyeLights = new List<Light>();
    private GameObject portal;
    private Material portalMaterial;
    private Light portalLight;
    private ParticleSystem flow;
    private AudioSource rumble;
    private bool chimed;
    private float emitDebt;

    protected override float EndTime { get { return 3f; } }

    private static readonly Color RuneBlue = new Color(0.45f, 0.82f, 1f, 1f);
    /// <summary>
    /// The ring and gates are found by exact child names; the later steps are skipped when the ring
    /// is missing, and Update then does nothing.
    /// </summary>
    protected override void Begin()
    {
      foreach (Transform t in throne.GetComponentsInChildren<Transform>(true))
      {
        if (t.name == "throne_ring") { ring = t; }
        else if (t.name == "ring_gate_left") { gateL = t; }
        else if (t.name == "ring_gate_right") { gateR = t; }
      }
      if (ring != null) { ringRest = ring.localPosition; ringRestRot = ring.localRotation; }

      // Each of the 24 rune slots gets its wide strokes first, then the same strokes narrow, so
      // the first half of a slot's list is the halo and the second half is the core.
      for (int i = 0; ring != null && i < 24; i++)
      {
        GameObject slot = new GameObject("ring_rune");
        slot.transform.SetParent(ring, false);
        List<LineRenderer> runeLines = new List<LineRenderer>();
        foreach (float width in new[] { 0.05f, 0.018f })
        {
          foreach (Vector3[] pieces in ThroneArt.RuneGlowStrokes(i))
          {
            LineRenderer line = Combat.CreateLine(slot.transform, "rune_stroke", pieces.Length);
            if ((object)line == null)
            {
              continue;
            }
            line.useWorldSpace = false;
            line.startWidth = line.endWidth = width;
            line.SetPositions(pieces);
            runeLines.Add(line);
          }
        }
        foreach (LineRenderer line in runeLines)
        {
          SetAlpha(line, RuneBlue, 0f);
        }
        runes.Add(runeLines);
      }

      // Valhalla shines through the forming slot.
      if (ring != null)
      {
        portal = new GameObject("valhalla_light");
        portal.transform.SetParent(ring, false);
        portal.transform.localPosition = Vector3.back * 0.06f;
        portal.AddComponent<MeshFilter>().sharedMesh = GlowArt.Quad();
        // A copy of the line material, so fading this quad doesn't change every line that shares
        // the source material.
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

      foreach (Vector3 at in ThroneArt.RavenEyes())
      {
        GameObject eye = new GameObject("raven_eye_fire");
        eye.transform.SetParent(root.transform, false);
        eye.transform.localPosition = at;
        ParticleSystem flame = Motes(eye.transform, new Color(0.4f, 0.75f, 1f, 0.9f), 0f, 0.05f, 0.15f, 0.5f, 0.03f, 0.07f, 0.01f, new Vector3(0f, RuneStep, 0f));
        flame.transform.localPosition = Vector3.zero;
        eyes.Add(eye);

        // One light per pair of eyes.
        if ((eyes.Count & 1) == 0)
        {
          Light lamp = eye.AddComponent<Light>();
          lamp.type = LightType.Point; lamp.color = new Color(0.4f, 0.75f, 1f); lamp.range = 2f; lamp.intensity = 0f;
          lamp.shadows = LightShadows.None;
          eyeLights.Add(lamp);
        }
      }

      GameObject motes = new GameObject("valhalla_motes");
      motes.transform.SetParent(root.transform, false);
      flow = Motes(motes.transform, new Color(1f, 0.88f, 0.55f, 0.9f), 0f, 0f, 0f, 3f, 0.04f, 0.1f, 0.1f, Vector3.zero);
      ParticleSystem.VelocityOverLifetimeModule flowVelocity = flow.velocityOverLifetime;
      flowVelocity.enabled = false;

      rumble = RuneSound.Loop(NorseDemigods.Resources.SfxRocks, root.transform, 0.3f * 0.8f * 0.3f, 0.45f, 30f);
    }
    protected override void Update(float dt)
    {
      if (ring == null) { return; }

      float grow;
      float slide;
      float gates;
      if (!Ending)
      {
        grow = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / RiseTime));
        // Spin target in degrees per second: it ramps from 0 to 25 during the rise, holds 25, then
        // climbs to 160 between 10 s and 12 s.
        float target = age < FastAt ? 25f * Mathf.Clamp01(age / RiseTime) : Mathf.Lerp(25f, 160f, Mathf.Clamp01((age - FastAt) / 2f));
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
            // Aligns to the next multiple of 90° plus one more quarter turn: from 1234° the target
            // is 1260 + 90 = 1350°.
            alignTarget = Mathf.Ceil(angle / 90f) * 90f + 90f;
          }
          float t = Mathf.Clamp01((age - AlignAt) / AlignTime);
          // Ease-out, so the ring turns fastest at the start of alignment and settles without
          // overshoot.
          angle = Mathf.Lerp(alignFrom, alignTarget, 1f - (1f - t) * (1f - t));
          speed = 0f;
        }
        slide = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - OpenAt) / OpenTime));
        gates = slide;

        // One rune lights every 0.35 s from 1.5 s on; at age 1.5 want is 1, and all 24 are lit by
        // 9.55 s. Each newly lit rune plays a chime pitched slightly higher than the last.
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
          foreach (GameObject eye in eyes)
          {
            SetParticleAlpha(eye.GetComponentInChildren<ParticleSystem>(), 1f, 45f);
          }
        }
        if (!chimed && age >= OpenAt)
        {
          chimed = true;
          RuneSound.Play(NorseDemigods.Resources.SfxHolyConjuration, ring.position, 0.3f, 0.85f, 40f);
        }
        if ((object)rumble != null)
        {
          // The rumble stays at full volume for two seconds, then falls linearly to silence at
          // three seconds.
          rumble.volume = age < 2f ? 0.096f : Mathf.Max(0f, 0.096f * (1f - (age - 2f)));
        }
      }
      else
      {
        // Snapshot once when the ending starts.
        if (riseAtEnd < 0f)
        {
          riseAtEnd = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / RiseTime));
          openAtEnd = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((EndElapsed - EndElapsed + age - OpenAt) / OpenTime));
          speedAtEnd = speed;
          foreach (GameObject eye in eyes)
          {
            SetParticleAlpha(eye.GetComponentInChildren<ParticleSystem>(), 0f, 45f);
          }
          RuneSound.FadeOut(rumble, 0.5f);
          rumble = null;
        }
        // y runs from 0 to 1 over the ending: the gates close in its first half, the ring sinks
        // and slows, and the angle is pulled to the nearest quarter turn, fully by two thirds of
        // the way through.
        float y = Mathf.Clamp01(EndElapsed / EndTime);
        gates = openAtEnd * (1f - Mathf.Clamp01(y * 2f));
        grow = riseAtEnd * (1f - Mathf.SmoothStep(0f, 1f, y));
        speed = speedAtEnd * (1f - y);
        angle += speed * dt;
        float landed = Mathf.Round(angle / 90f) * 90f; angle = Mathf.Lerp(angle, landed, Mathf.Clamp01(y * 1.5f));
        slide = gates;
        // Runes go dark from the end of the ring: halfway through, y = 0.5 leaves at most 12 lit.
        runesLit = Mathf.Min(runesLit, Mathf.RoundToInt(runes.Count * (1f - y)));
      }

      ring.localPosition = ringRest + Vector3.up * RiseHeight * grow;
      ring.localRotation = ringRestRot * Quaternion.Euler(0f, 0f, angle);
      if ((object)gateL != null) { gateL.localRotation = Quaternion.Euler(0f, -105f * slide, 0f); }
      if ((object)gateR != null) { gateR.localRotation = Quaternion.Euler(0f, 105f * slide, 0f); }
      for (int i = 0; i < runes.Count; i++)
      {
        // Every third frame, staggered per rune.
        if ((Time.frameCount + i) % 3 != 0)
        {
          continue;
        }
        float glow = i < runesLit ? 0.75f + 0.25f * Mathf.Sin(age * 3f + i) : 0f;
        List<LineRenderer> strokes = runes[i];
        for (int s = 0; s < strokes.Count; s++)
        {
          // Halo strokes glow at 35 % of the core's alpha; the glow pulses between 0.5 and 1 with
          // a phase that differs per rune.
          SetAlpha(strokes[s], RuneBlue, glow * (s < strokes.Count / 2 ? 0.35f : 1f));
        }
      }

      // Eye lights fade in over 0.4 s after EyesAt, and fade out over the first second of the
      // ending only if they were ever lit.
      float see = Ending ? Mathf.Clamp01(1f - EndElapsed / 1f) * (eyesLit ? 1f : 0f) : eyesLit ? Mathf.Clamp01((age - EyesAt) / 0.4f) : 0f;
      foreach (Light lamp in eyeLights)
      {
        // The instance ID offsets each light's flicker phase so the lights don't pulse together.
        lamp.intensity = see * (1.6f + 0.6f * Mathf.Sin(age * 17f + lamp.GetInstanceID()));
      }
      portalMaterial.color = new Color(1f, 0.9f, 0.65f, 0.95f * gates);
      portalLight.intensity = 3.5f * gates;
      if (gates > 0.3f && !Ending)
      {
        Stream(dt, gates);
      }
    }

    /// <summary>
    /// emitDebt keeps the fractional part between frames: at full strength 26 motes a second, so a
    /// 0.02 s frame adds 0.52 and one mote leaves about every second frame.
    /// </summary>
    private void Stream(float dt, float strength)
    {
      emitDebt += dt * 26f * strength;
      Vector3 pole = ring.position;
      while (emitDebt >= 1f)
      {
        emitDebt -= 1f;
        float around = Random.Range(0f, Mathf.PI * 2f);
        float reach = Random.Range(1.5f, 4f);
        Vector3 from = root.transform.position + new Vector3(Mathf.Cos(around) * reach, Random.Range(0.2f, 1.6f), Mathf.Sin(around) * reach);
        Vector3 velocity = pole - from;
        float life = Random.Range(2.2f, 3.2f);
        ParticleSystem.EmitParams mote = new ParticleSystem.EmitParams
        {
          position = from,
          velocity = velocity / life,
          startLifetime = life,
          startSize = Random.Range(0.04f, 0.11f),
          startColor = new Color(1f, 0.88f, 0.55f, 0.9f)
        };
        flow.Emit(mote, 1);
      }
    }

    protected override void Cleanup()
    {
      if ((object)ring != null) { ring.localPosition = ringRest; ring.localRotation = ringRestRot; }
      if ((object)gateL != null) { gateL.localRotation = Quaternion.identity; }
      if ((object)gateR != null) { gateR.localRotation = Quaternion.identity; }
      foreach (List<LineRenderer> strokes in runes)
      {
        if (strokes.Count > 0 && (object)strokes[0] != null)
        {
          // Each stroke's parent is its rune slot, so destroying it removes all strokes of that
          // rune at once.
          Object.Destroy(strokes[0].transform.parent.gameObject);
        }
      }
      runes.Clear();
      // The hall light is a component of the portal object and goes with it.
      if ((object)portal != null) { Object.Destroy(portal); }
      if ((object)portalMaterial != null) { Object.Destroy(portalMaterial); }
      if ((object)rumble != null) { Object.Destroy(rumble.gameObject); }
    }
  }
}
