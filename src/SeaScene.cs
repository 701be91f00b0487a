/*
 * Plays a water-to-ice throne scene driven entirely by the scene's age. A spinning waterspout and
 * a whirlpool lift the throne model and seat, then the spout freezes from the bottom up into an
 * ice pedestal, an ice throne grows out of anchor points, and four ice steps rise one after
 * another with walkable colliders. Begin must run first, since it creates every object Update
 * drives. On ending, Update takes one snapshot of each progress value and winds them back over
 * EndTime. Mesh data and textures are static and built once; per-scene meshes, materials and
 * sounds are destroyed in Cleanup.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using NorseDemigods;
using UnityEngine;
using static NorseDemigods.Combat;
using Logger = Jotunn.Logger;

namespace LoreAccurateDemigods;

internal class SeaScene : ThroneScene
{
  /// <summary>
  /// Start times and durations in seconds of age: the lift runs from 1.2 to 5.0, the freeze from
  /// 5.6 to 9.0 and the crown from 8.6 to 13.1. Step i starts at 12.3 + i and takes 1.1 s, so the
  /// fourth step finishes at 16.4.
  /// </summary>
  private const float LiftFrom = 1.2f, LiftTime = 3.8f, FreezeFrom = 5.6f, FreezeTime = 3.4f;
  private const float CrownFrom = 8.6f, CrownTime = 4.5f, StepsFrom = 12.3f, StepGap = 1f, StepTime = 1.1f;
  /// <summary>
  /// Rows and Sides set the spout grid, and Sides is reused for the foam and the cap disc; Shells
  /// is the number of nested spout layers.
  /// </summary>
  private const int Rows = 16, Sides = 32, Shells = 3;

  /// <summary>
  /// Shared by every scene instance and filled only on the first BuildGeometry call.
  /// </summary>
  private static ThroneArt.MeshData pedestalData, crownData;
  private static ThroneArt.MeshData[] stepData;
  private static float[] stepTopsData, stepZData;
  private static List<Vector3> crownAnchors;
  private static List<float> crownDelays;

  private float[] stepK;
  private Transform model, attach;
  private Vector3 modelRest, attachRest;
  private GameObject lift, cap, spout, pool;
  private Grower pedestal, crown;
  private BoxCollider pedestalCollider;
  private Mesh spoutMesh, poolMesh;
  private Color[] spoutColors;
  private Material spoutMaterial, poolMaterial;
  private ParticleSystem spray, mist, glitter, drops, snow;
  private ParticleSystem froth;
  private GameObject foam;
  private Mesh foamMesh;
  private Material foamMaterial;
  private static Texture2D foamTexture;
  /// <summary>
  /// Last values written by PaintSpout; -1 forces the first call to paint.
  /// </summary>
  private float paintedHeight = -1f, paintedFront = -1f, paintedAlpha = -1f;
  /// <summary>
  /// splashDebt carries the fractional droplet count between frames; nextBurst is the age of the
  /// next burst at the base.
  /// </summary>
  private float splashDebt, nextBurst;
  private readonly List<Grower> steps = new();
  private readonly List<float> stepTops = new(), stepZ = new();
  private readonly List<BoxCollider> stepColliders = new();
  private readonly List<ParticleSystem> vapour = new();
  private static Texture2D waterTexture;
  private Light glow;
  private AudioSource water, wind;
  private float spin;
  private bool froze, crowned, crownedLate;
  private int stepsStarted;
  /// <summary>
  /// liftAtEnd of -1 means the end-of-scene snapshot has not been taken yet.
  /// </summary>
  private float liftAtEnd = -1f, frontAtEnd, crownAtEnd;
  private float[] stepAtEnd;

  private static readonly Color Water = new(0.42f, 0.72f, 0.92f);

  /// <summary>
  /// The null check on pedestalData makes this run once per process. IceThrone fills crownAnchors
  /// and crownDelays, which each crown Grower then copies.
  /// </summary>
  private static void BuildGeometry()
  {
    if (pedestalData != null) return;
    pedestalData = ThroneArt.IcePedestal();
    ThroneArt.Sanitize(pedestalData);
    crownAnchors = [];
    crownDelays = [];
    crownData = ThroneArt.IceThrone(crownAnchors, crownDelays);
    ThroneArt.Sanitize(crownData);
    stepData = new ThroneArt.MeshData[4];
    stepTopsData = new float[4];
    stepZData = new float[4];
    for (int i = 0; i < 4; i++)
    {
      stepData[i] = ThroneArt.IceStep(i, out stepTopsData[i], out stepZData[i]);
      ThroneArt.Sanitize(stepData[i]);
    }
  }

  /// <summary>
  /// Keeps a mesh's original vertices in final and writes a reshaped copy from work into the mesh
  /// each call, in one of three ways: cut from above, clamp to a band, or grow out from anchors.
  /// </summary>
  private class Grower
  {
    public GameObject Go;
    private Mesh mesh;
    private Vector3[] final, work, anchors;
    private float[] delays;
    private float last = -1f;
    private float lastLow = -1f, lastHigh = -1f;

    /// <summary>
    /// Edits the renderer's shared mesh in place and starts hidden. Grow indexes anchors and delays
    /// by vertex, so both lists need an entry for every vertex.
    /// </summary>
    public static Grower Make(ThroneArt.MeshData data, Transform parent, string name,
      List<Vector3> anchors = null, List<float> delays = null)
    {
      GameObject go = ThroneModel.Renderer(data, ThroneModel.Materials(2), name, false);
      go.transform.SetParent(parent, false);
      Grower grower = new() { Go = go, mesh = go.GetComponent<MeshFilter>().sharedMesh };
      grower.mesh.MarkDynamic();
      grower.final = grower.mesh.vertices;
      grower.work = new Vector3[grower.final.Length];
      if (anchors != null)
      {
        grower.anchors = [.. anchors];
        grower.delays = [.. delays];
      }
      go.SetActive(false);
      return grower;
    }

    /// <summary>
    /// Activation is always applied, so an amount at or below 0.001 hides the object. Vertex work
    /// is allowed only when the amount changed by at least 0.0005 since the last accepted call.
    /// </summary>
    private bool Show(float amount)
    {
      bool on = amount > 0.001f;
      if (Go.activeSelf != on) Go.SetActive(on);
      if (!on || Mathf.Abs(amount - last) < 0.0005f) return false;
      last = amount;
      return true;
    }

    /// <summary>
    /// Vertices above height are pressed down to it, so the piece seems to rise out of the ground.
    /// For example, height 0.5 on a step whose top is 1 flattens its upper half onto y = 0.5.
    /// </summary>
    public void Cut(float height)
    {
      if (!Show(height)) return;
      for (int i = 0; i < final.Length; i++)
      {
        Vector3 p = final[i];
        if (p.y > height) p.y = height;
        work[i] = p;
      }
      mesh.vertices = work;
    }

    /// <summary>
    /// The first check only stops early when Show refused and the band is empty. A narrow band that
    /// barely changed width still falls through to the separate low/high cache below.
    /// </summary>
    public void Band(float low, float high)
    {
      if (!Show(Mathf.Max(0f, high - low)) && high - low <= 0.001f) return;
      if (Mathf.Abs(low - lastLow) < 0.0005f && Mathf.Abs(high - lastHigh) < 0.0005f) return;
      lastLow = low;
      lastHigh = high;
      for (int i = 0; i < final.Length; i++)
      {
        Vector3 p = final[i];
        p.y = Mathf.Clamp(p.y, low, high);
        work[i] = p;
      }
      mesh.vertices = work;
    }

    /// <summary>
    /// Each vertex waits until g passes 0.7 times its delay, then eases over 0.3 of g from its
    /// anchor to its final place. A delay of 0.5 starts at g = 0.35 and lands at 0.65, and a delay
    /// of 1 lands at exactly g = 1. Needs a Grower made with anchors; here that is only the crown.
    /// </summary>
    public void Grow(float g)
    {
      if (!Show(g)) return;
      for (int i = 0; i < final.Length; i++)
      {
        float local = Mathf.Clamp01((g - delays[i] * 0.7f) / 0.3f);
        local = local * local * (3f - 2f * local);
        work[i] = anchors[i] + (final[i] - anchors[i]) * local;
      }
      mesh.vertices = work;
    }

    public void Destroy() { if (mesh != null) UnityEngine.Object.Destroy(mesh); }
  }

  /// <summary>
  /// Builds a dome of 7 latitude rings from the rim (y 0) down to the pole (y -1). Each rim radius
  /// wobbles by 8% with a seven-lobed sine, and each ring has Sides + 1 vertices so the seam can
  /// carry its own UV. The foam is scaled and shown only by Update.
  /// </summary>
  private void BuildFoam()
  {
    List<Vector3> v = [];
    List<Vector2> uv = [];
    List<int> tris = [];
    for (int k = 0; k <= 6; k++)
    {
      float p = k / 6f * Mathf.PI * 0.5f;
      for (int i = 0; i <= Sides; i++)
      {
        float ring = i * Mathf.PI * 2f / Sides;
        float r = Mathf.Cos(p) * (1f + 0.08f * Mathf.Sin(ring * 7f + k));
        v.Add(new Vector3(Mathf.Cos(ring) * r, -Mathf.Sin(p), Mathf.Sin(ring) * r));
        uv.Add(new Vector2(i / (float)Sides * 4f, k / 6f));
      }
    }
    // a is a vertex on ring k and b is the same column on ring k + 1, so each pair of triangles
    // fills one quad.
    for (int k = 0; k < 6; k++)
      for (int i = 0; i < Sides; i++)
      {
        int a = k * (Sides + 1) + i;
        int b = a + Sides + 1;
        tris.Add(a); tris.Add(b); tris.Add(a + 1);
        tris.Add(a + 1); tris.Add(b); tris.Add(b + 1);
      }
    foamMesh = new Mesh { name = "lad_foam" };
    foamMesh.SetVertices(v);
    foamMesh.SetUVs(0, uv);
    foamMesh.SetTriangles(tris, 0);
    foamMesh.RecalculateBounds();
    foam = new GameObject("seat_foam");
    foam.transform.SetParent(root.transform, false);
    foam.AddComponent<MeshFilter>().sharedMesh = foamMesh;
    // The texture is static and shared, but the material is per scene, because Update changes its
    // color and offset.
    if (foamTexture == null)
      foamTexture = MjolnirModel.Make(ThroneArt.FoamPixels(128), 128, 128, TextureWrapMode.Repeat);
    foamMaterial = new Material(Combat.LineMaterial) { mainTexture = foamTexture };
    foam.AddComponent<MeshRenderer>().sharedMaterial = foamMaterial;
    foam.SetActive(false);
  }

  private static Texture2D WaterTexture()
  {
    if (waterTexture == null)
      waterTexture = MjolnirModel.Make(ThroneArt.WaterPixels(256), 256, 256, TextureWrapMode.Repeat);
    return waterTexture;
  }

  /// <summary>
  /// Emission rate is zero, so particles appear only through Emit. World simulation keeps emitted
  /// drops from following later transform changes. Alpha fades from 0.9 to 0.7 at 70% of a drop's
  /// life, then to 0.
  /// </summary>
  private ParticleSystem Drops()
  {
    GameObject go = new("spout_drops");
    go.transform.SetParent(root.transform, false);
    ParticleSystem ps = go.AddComponent<ParticleSystem>();
    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    ParticleSystem.MainModule main = ps.main;
    main.startLifetime = 1.4f;
    main.startSpeed = 0f;
    main.gravityModifier = 1.1f;
    main.simulationSpace = ParticleSystemSimulationSpace.World;
    main.maxParticles = 600;
    main.playOnAwake = false;
    ParticleSystem.EmissionModule emission = ps.emission;
    emission.rateOverTime = 0f;
    ParticleSystem.ColorOverLifetimeModule color = ps.colorOverLifetime;
    color.enabled = true;
    Gradient gradient = new();
    gradient.SetKeys(
    [
      new(Color.white, 0f), new(Color.white, 1f)
    ],
    [
      new(0.9f, 0f), new(0.7f, 0.7f), new(0f, 1f)
    ]);
    color.color = gradient;
    go.GetComponent<ParticleSystemRenderer>().sharedMaterial = BookPose.SoftMaterial();
    ps.Play();
    return ps;
  }

  /// <summary>
  /// Adds 45 drops per second at full strength. For example, dt 0.02 and strength 0.5 add 0.45 per
  /// frame, so one drop every two or three frames. Drops start on the spout surface at a random
  /// height fraction and leave outward, sideways and upward, which matches the spin. The 0.35
  /// height floor matches the spout's minimum scale in Update.
  /// </summary>
  private void Splash(float dt, float strength, float height)
  {
    if (strength < 0.05f || Ending) return;
    Vector3 at = root.transform.position;
    splashDebt += dt * 45f * strength;
    while (splashDebt >= 1f)
    {
      splashDebt -= 1f;
      float height0 = UnityEngine.Random.Range(0.05f, 1f);
      float ring = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
      float y = height0 * Mathf.Max(0.35f, height);
      float r = ThroneArt.SpoutRadius(height0);
      Vector3 outward = new(Mathf.Cos(ring), 0f, Mathf.Sin(ring));
      Vector3 tangent = new(-Mathf.Sin(ring), 0f, Mathf.Cos(ring));
      Emit(at + outward * r + Vector3.up * y,
        outward * UnityEngine.Random.Range(0.8f, 2f)
        + tangent * UnityEngine.Random.Range(1.5f, 3f)
        + Vector3.up * UnityEngine.Random.Range(0.5f, 2f));
    }
    // nextBurst starts at 0, so the first call that gets past the strength check fires a burst of
    // 22 drops low around the base.
    if (age >= nextBurst)
    {
      nextBurst = age + UnityEngine.Random.Range(0.5f, 1.1f);
      float ring = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
      float r = ThroneArt.SpoutRadius(0f) * UnityEngine.Random.Range(0.8f, 1.3f);
      Vector3 p = at + new Vector3(Mathf.Cos(ring) * r, 0.05f, Mathf.Sin(ring) * r);
      for (int i = 0; i < 22; i++)
      {
        Vector3 d = UnityEngine.Random.insideUnitSphere;
        d.y = Mathf.Abs(d.y) * 0.4f;
        Emit(p, d * UnityEngine.Random.Range(0.8f, 2.2f) + Vector3.up * UnityEngine.Random.Range(2.5f, 5f));
      }
    }
  }

  /// <summary>
  /// The lifetime and size here override the particle system's main settings for each drop.
  /// </summary>
  private void Emit(Vector3 at, Vector3 velocity)
  {
    ParticleSystem.EmitParams emit = new()
    {
      position = at,
      velocity = velocity,
      startLifetime = UnityEngine.Random.Range(0.8f, 1.5f),
      startSize = UnityEngine.Random.Range(0.06f, 0.16f),
      startColor = new Color(0.62f, 0.82f, 0.95f, 0.85f)
    };
    drops.Emit(emit, 1);
  }

  protected override float EndTime => 3.5f;

  /// <summary>
  /// Lifts the throne model and the seat by their own local positions, which are kept so Cleanup
  /// can restore them. The pedestal and steps hang from root and stay on the ground, while the
  /// crown and vapour hang from lift and rise with the throne.
  /// </summary>
  protected override void Begin()
  {
    model = throne.Find("throne_model");
    attach = seat;
    if (model != null)
      modelRest = model.localPosition;
    // model is found under throne, so moving the throne itself would also move model. If the seat
    // is the throne or missing, attach is cleared and only model is moved.
    if (attach != null && attach != throne)
      attachRest = attach.localPosition;
    else
      attach = null;
    int pieceLayer = LayerMask.NameToLayer("piece");
    lift = new GameObject("sea_lift");
    lift.transform.SetParent(root.transform, false);
    BuildGeometry();
    pedestal = Grower.Make(pedestalData, root.transform, "ice_pedestal");
    crown = Grower.Make(crownData, lift.transform, "ice_throne", crownAnchors, crownDelays);
    stepK = new float[4];
    for (int i = 0; i < 4; i++)
    {
      float steptop = stepTopsData[i];
      float stepat = stepZData[i];
      steps.Add(Grower.Make(stepData[i], root.transform, "ice_step"));
      stepTops.Add(steptop);
      stepZ.Add(stepat);
      GameObject colliderGo = new("ice_step_collider") { layer = pieceLayer };
      colliderGo.transform.SetParent(root.transform, false);
      BoxCollider collider = colliderGo.AddComponent<BoxCollider>();
      // Each step collider is 0.8 by 0.8, as tall as the step top, centered halfway up at the
      // step's z. It stays off until Update finds the step almost fully grown.
      collider.center = new Vector3(0f, steptop * 0.5f, stepat);
      collider.size = new Vector3(0.8f, steptop, 0.8f);
      collider.enabled = false;
      stepColliders.Add(collider);
    }
    GameObject colGo = new("ice_pedestal_collider") { layer = pieceLayer };
    colGo.transform.SetParent(root.transform, false);
    pedestalCollider = colGo.AddComponent<BoxCollider>();
    pedestalCollider.enabled = false;
    // A flat disc that marks the freeze front. Update moves it to the top of the ice and scales it
    // to the spout radius there.
    ThroneArt.MeshData cupData = new();
    cupData.Annulus(6, Vector3.zero, Vector3.up, 0f, 1f, Sides, 1.5f);
    cap = ThroneModel.Renderer(cupData, ThroneModel.Materials(2), "ice_front", false);
    cap.transform.SetParent(root.transform, false);
    cap.SetActive(false);
    BuildSpout();
    BuildFoam();
    froth = Motes(root.transform, new Color(0.95f, 0.98f, 1f, 0.8f), 0f, 0.3f, 0.9f, 0.9f, 0.06f, 0.16f,
      ThroneArt.SpoutRadius(1f), new Vector3(0f, 0.4f, 0f));
    BuildPool();
    spray = Motes(root.transform, new Color(0.7f, 0.85f, 0.95f, 0.6f), 0f, 0.3f, 1f, 1.4f, 0.15f, 0.35f, 1.6f,
      new Vector3(0f, 1.6f, 0f));
    drops = Drops();
    // Four wisps: two per side at x ±0.5, at z 0.05 and 0.45.
    for (int side = -1; side <= 1; side += 2)
      for (int c = 0; c < 2; c++)
      {
        ParticleSystem wisp = Motes(lift.transform, new Color(0.82f, 0.92f, 1f, 0.35f), 0f, 0.02f, 0.08f, 2.6f,
          0.12f, 0.3f, 0.08f, new Vector3(side * 0.06f, -0.38f, 0.02f));
        wisp.transform.localPosition = new Vector3(side * 0.5f, 0.93f, 0.05f + c * 0.4f);
        vapour.Add(wisp);
      }
    snow = Motes(lift.transform, new Color(0.95f, 0.98f, 1f, 0.95f), 0f, 0.05f, 0.2f, 2.8f, 0.02f, 0.05f, 0.45f,
      new Vector3(0f, 0.55f, -0.05f));
    snow.transform.localPosition = new Vector3(0f, 1.9f, -0.55f);
    mist = Motes(root.transform, new Color(0.9f, 0.96f, 1f, 0.5f), 0f, 0.1f, 0.4f, 1.6f, 0.3f, 0.7f, 1.3f,
      new Vector3(0f, 0.25f, 0f));
    glitter = Motes(root.transform, new Color(0.85f, 0.95f, 1f, 0.9f), 0f, 0.02f, 0.1f, 2f, 0.02f, 0.05f, 1.3f,
      new Vector3(0f, 0.12f, 0f));
    glitter.transform.localPosition = Vector3.up * 2.6f;
    glow = AddLight(new Vector3(0f, 2.8f, 0.8f), new Color(0.55f, 0.85f, 1f), 8f);
    // Both loops get their volume every frame from Update.
    water = RuneSound.Loop(NorseDemigods.Resources.SfxWater, spout.transform, 0f, 1f, 35f);
    wind = RuneSound.Loop(NorseDemigods.Resources.SfxWind, root.transform, 0f, 0.85f, 30f);
    RuneSound.Play(NorseDemigods.Resources.SfxWaterSplash, root.transform.position, 0.21f, 0.8f, 30f);
  }

  /// <summary>
  /// Three nested shells, each a (Rows + 1) by (Sides + 1) grid of unit height. Radius is
  /// SpoutRadius times 1.04, 0.90 and 0.76, and Update stretches the height through the transform.
  /// U repeats 2, 3 and 4 times per shell, with a skew of 0.6 per unit height that twists the
  /// texture. Vertex colors start at zero alpha until PaintSpout runs.
  /// </summary>
  private void BuildSpout()
  {
    List<Vector3> vertices = [];
    List<Vector2> uvs = [];
    List<int> tris = [];
    for (int s = 0; s < Shells; s++)
    {
      float drift = 1.04f - s * 0.14f;
      int baseIndex = vertices.Count;
      for (int row = 0; row <= Rows; row++)
      {
        float h0 = row / (float)Rows;
        float r = ThroneArt.SpoutRadius(h0) * drift;
        for (int i = 0; i <= Sides; i++)
        {
          float ring = i * Mathf.PI * 2f / Sides;
          vertices.Add(new Vector3(Mathf.Cos(ring) * r, h0, Mathf.Sin(ring) * r));
          uvs.Add(new Vector2(i / (float)Sides * (2f + s) + h0 * 0.6f, h0 * (1.5f + s * 0.5f)));
        }
      }
      for (int row = 0; row < Rows; row++)
        for (int i = 0; i < Sides; i++)
        {
          int a = baseIndex + row * (Sides + 1) + i;
          int b = a + Sides + 1;
          tris.Add(a); tris.Add(b); tris.Add(a + 1);
          tris.Add(a + 1); tris.Add(b); tris.Add(b + 1);
        }
    }
    spoutMesh = new Mesh { name = "lad_spout" };
    spoutMesh.SetVertices(vertices);
    spoutMesh.SetUVs(0, uvs);
    spoutColors = new Color[vertices.Count];
    spoutMesh.colors = spoutColors;
    spoutMesh.SetTriangles(tris, 0);
    // The bounds are set by hand instead of being recalculated from the vertices.
    spoutMesh.bounds = new Bounds(new Vector3(0f, 0.5f, 0f), new Vector3(4.5f, 1.2f, 4.5f));
    spoutMesh.MarkDynamic();
    spout = new GameObject("waterspout");
    spout.transform.SetParent(root.transform, false);
    spout.AddComponent<MeshFilter>().sharedMesh = spoutMesh;
    spoutMaterial = new Material(Combat.LineMaterial) { mainTexture = WaterTexture() };
    spout.AddComponent<MeshRenderer>().sharedMaterial = spoutMaterial;
  }

  /// <summary>
  /// A flat ring at y 0.04 spanning radius 0.4 to 3.0, made of 9 rings of 49 vertices. Vertex alpha
  /// follows a squared three-armed spiral, sin(3·angle + 2.5·r), and fades linearly to zero at the
  /// outer ring. Material alpha starts at 0 until Update sets it.
  /// </summary>
  private void BuildPool()
  {
    List<Vector3> vertices = [];
    List<Color> colors = [];
    List<Vector2> uv = [];
    List<int> tris = [];
    int rings = 8, sides = 48;
    for (int k = 0; k <= rings; k++)
    {
      float r = 0.4f + k / (float)rings * 2.6f;
      for (int i = 0; i <= sides; i++)
      {
        float ring = i * Mathf.PI * 2f / sides;
        vertices.Add(new Vector3(Mathf.Cos(ring) * r, 0.04f, Mathf.Sin(ring) * r));
        uv.Add(new Vector2(i / (float)sides * 4f + r * 0.3f, r * 0.5f));
        float band = Mathf.Pow(Mathf.Sin(ring * 3f + r * 2.5f) * 0.5f + 0.5f, 2f);
        float fadeOut = 1f - k / (float)rings;
        colors.Add(new Color(1f, 1f, 1f, (0.55f + 0.45f * band) * fadeOut));
      }
    }
    for (int k = 0; k < rings; k++)
      for (int i = 0; i < sides; i++)
      {
        int a = k * (sides + 1) + i;
        int b = a + sides + 1;
        tris.Add(a); tris.Add(b); tris.Add(a + 1);
        tris.Add(a + 1); tris.Add(b); tris.Add(b + 1);
      }
    poolMesh = new Mesh { name = "lad_whirlpool" };
    poolMesh.SetVertices(vertices);
    poolMesh.SetColors(colors);
    poolMesh.SetTriangles(tris, 0);
    poolMesh.RecalculateBounds();
    pool = new GameObject("whirlpool");
    pool.transform.SetParent(root.transform, false);
    pool.AddComponent<MeshFilter>().sharedMesh = poolMesh;
    poolMesh.SetUVs(0, uv);
    poolMaterial = new Material(Combat.LineMaterial) { mainTexture = WaterTexture() };
    poolMaterial.color = new Color(1f, 1f, 1f, 0f);
    pool.AddComponent<MeshRenderer>().sharedMaterial = poolMaterial;
  }

  /// <summary>
  /// Writes one alpha per row in the same shell, row, side order that BuildSpout used, so the two
  /// loops must stay in step. Repaints are skipped when nothing moved past its tolerance.
  /// </summary>
  private void PaintSpout(float height, float front, float alpha)
  {
    if (Mathf.Abs(height - paintedHeight) < 0.003f && Mathf.Abs(front - paintedFront) < 0.003f
      && Mathf.Abs(alpha - paintedAlpha) < 0.005f) return;
    paintedHeight = height;
    paintedFront = front;
    paintedAlpha = alpha;
    int at = 0;
    for (int s = 0; s < Shells; s++)
    {
      float bright = s == 0 ? 1f : s == 1 ? 0.55f : 0.35f;
      for (int row = 0; row <= Rows; row++)
      {
        float h0 = row / (float)Rows;
        float y = h0 * height;
        // Fades in over the bottom sixth and drops to 0.3 at the top. For example, h0 0.5 gives 1,
        // h0 1 gives 0.3 and h0 0 gives 0.
        float fade = Mathf.Clamp01(h0 * 6f) * Mathf.Clamp01((1f - h0) * 8f + 0.3f);
        // Hides the rows below the freeze front with a 0.15 feather. With height 2 and front 0.9,
        // row h0 0.5 sits at y 1.0 and gets (1.0 - 0.9) / 0.15 ≈ 0.67.
        float onCrest = Mathf.Clamp01((y - front) / 0.15f);
        float ring = alpha * fade * onCrest * bright;
        Color c = new(1f, 1f, 1f, Mathf.Clamp01(ring));
        for (int i = 0; i <= Sides; i++) spoutColors[at++] = c;
      }
    }
    spoutMesh.colors = spoutColors;
  }

  private static float Ease(float t) => Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t));

  /// <summary>
  /// Both branches produce rise, grow, crestTop and stepK; everything after them applies those
  /// values the same way. h = 1.8 is both the lift height and the full pedestal height.
  /// </summary>
  protected override void Update(float dt)
  {
    float h = 1.8f;
    float rise, grow, crestTop;
    if (!Ending)
    {
      // For example, age 3.1 gives (3.1 - 1.2) / 3.8 = 0.5, which eases to 0.5, so the throne sits
      // at y 0.9.
      rise = Ease((age - LiftFrom) / LiftTime);
      grow = Ease((age - FreezeFrom) / FreezeTime) * h;
      crestTop = Mathf.Clamp01((age - CrownFrom) / CrownTime);
      for (int i = 0; i < stepK.Length; i++)
        stepK[i] = Ease((age - StepsFrom - i * StepGap) / StepTime);
      if (!froze && age >= FreezeFrom)
      {
        froze = true;
        RuneSound.Play(NorseDemigods.Resources.SfxFrostNovaCharge, root.transform.position + Vector3.up, 0.3f, 1f, 35f);
      }
      if (!crowned && age >= CrownFrom)
      {
        crowned = true;
        Vector3 c = World(new Vector3(0f, h + 1f, 0f));
        RuneSound.Play(NorseDemigods.Resources.SfxFrostNovaCharge, c, 0.3f, 1.35f, 30f);
        RuneSound.Play(NorseDemigods.Resources.SfxGlass, c, 0.15f, 0.6f, 30f);
      }
      // 10.625 is 45% of the way through the crown growth: 8.6 + 0.45 × 4.5.
      if (!crownedLate && age >= 10.625f)
      {
        crownedLate = true;
        RuneSound.Play(NorseDemigods.Resources.SfxGlass, World(new Vector3(0f, h + 1.8f, -0.4f)), 0.12f, 0.75f, 30f);
      }
      // A while loop, so a long frame that passes several start times still plays each step's
      // sound once.
      while (stepsStarted < steps.Count && age >= StepsFrom + stepsStarted * StepGap)
      {
        Vector3 sound = World(new Vector3(0f, 0.3f, stepZ[stepsStarted]));
        RuneSound.Play(NorseDemigods.Resources.SfxRocks, sound, 0.132f, 1.1f, 25f);
        stepsStarted++;
      }
    }
    else
    {
      // age - EndElapsed is the age when the ending began, so the snapshot freezes every progress
      // value at that moment. The step colliders are turned off here once, and the main loop skips
      // them while ending. The sound fields are nulled after fading out so that later volume
      // writes and Cleanup leave them alone.
      if (liftAtEnd < 0f)
      {
        liftAtEnd = Ease((age - EndElapsed - LiftFrom) / LiftTime);
        frontAtEnd = Ease((age - EndElapsed - FreezeFrom) / FreezeTime) * h;
        crownAtEnd = Mathf.Clamp01((age - EndElapsed - CrownFrom) / CrownTime);
        stepAtEnd = new float[steps.Count];
        for (int i = 0; i < stepAtEnd.Length; i++)
          stepAtEnd[i] = Ease((age - EndElapsed - StepsFrom - i * StepGap) / StepTime);
        foreach (BoxCollider stepCollider in stepColliders) stepCollider.enabled = false;
        RuneSound.Play(NorseDemigods.Resources.SfxWaterSplash, root.transform.position + Vector3.up, 0.27f, 1f, 30f);
        if (frontAtEnd > 0.1f)
          RuneSound.Play(NorseDemigods.Resources.SfxGlass, root.transform.position + Vector3.up * frontAtEnd, 0.18f, 0.7f, 30f);
        RuneSound.FadeOut(water, 1.5f);
        RuneSound.FadeOut(wind, 0.8f);
        water = wind = null;
      }
      // Sinking waits for the first 25% of EndTime and then eases to full. grow is capped at
      // rise·h, so the ice never rises above the lowering throne. The crown is gone at p ≈ 0.45,
      // and step i reaches zero at p = (1 + 0.15i) / 2.5: 0.40, 0.46, 0.52 and 0.58.
      float p = Mathf.Clamp01(EndElapsed / EndTime);
      float sink = Ease((p - 0.25f) / 0.75f);
      rise = liftAtEnd * (1f - sink);
      grow = Mathf.Min(frontAtEnd, rise * h);
      crestTop = crownAtEnd * (1f - Mathf.Clamp01(p * 2.2f));
      for (int i = 0; i < stepK.Length; i++)
        stepK[i] = stepAtEnd[i] * (1f - Mathf.Clamp01(p * 2.5f - i * 0.15f));
    }
    float y = rise * h;
    if (model != null)
      model.localPosition = modelRest + model.parent.InverseTransformVector(Vector3.up * y);
    if (attach != null)
      attach.localPosition = attachRest + attach.parent.InverseTransformVector(Vector3.up * y);
    lift.transform.localPosition = Vector3.up * y;
    float low = 0f, top = grow;
    pedestal.Band(low, top);
    // The cap shows only while the freeze is partway. For example, grow 0.9 places it at y 0.9
    // with radius SpoutRadius(0.5) × 1.06.
    bool show = !Ending && grow > 0.02f && grow < h - 0.01f;
    if (cap.activeSelf != show) cap.SetActive(show);
    if (show)
    {
      float rr = ThroneArt.SpoutRadius(top / h) * 1.06f;
      cap.transform.localPosition = Vector3.up * top;
      cap.transform.localScale = new Vector3(rr, 1f, rr);
    }
    // The pedestal becomes solid once the ice is over 0.3 tall. Its width is 1.3 times the spout
    // radius at the current top.
    pedestalCollider.enabled = (top - low) > 0.3f;
    if (pedestalCollider.enabled)
    {
      pedestalCollider.center = new Vector3(0f, (low + top) * 0.5f, 0f);
      float size = ThroneArt.SpoutRadius(Mathf.Clamp01(top / h)) * 1.3f;
      pedestalCollider.size = new Vector3(size, top - low, size);
    }
    crown.Grow(crestTop);
    for (int i = 0; i < steps.Count; i++)
    {
      steps[i].Cut(stepTops[i] * stepK[i]);
      // A step is walkable only above 97% grown.
      if (!Ending) stepColliders[i].enabled = stepK[i] > 0.97f;
    }
    float front = Mathf.Clamp01((top - low) / h);
    // Fades in over the first second and vanishes as the freeze passes 85% of full height. Spin
    // speed drops from 280 degrees per second to 0 as the ice takes over.
    float alpha = fade * Mathf.Clamp01(age / 1f) * (1f - Mathf.SmoothStep(0.85f, 1f, front));
    float vigor = 280f * (1f - front);
    spin += vigor * dt;
    spout.transform.localRotation = Quaternion.Euler(0f, spin, 0f);
    // The 0.35 floor keeps a short spout visible before and early in the lift; the 0.08 lets it
    // reach a little above the lifted throne.
    spout.transform.localScale = new Vector3(1f, Mathf.Max(0.35f, y + 0.08f), 1f);
    spout.SetActive(alpha > 0.01f);
    if (spout.activeSelf)
      PaintSpout(Mathf.Max(0.35f, y + 0.08f), top, alpha);
    pool.transform.localRotation = Quaternion.Euler(0f, spin * 0.6f, 0f);
    spoutMaterial.mainTextureOffset = new Vector2(age * 0.35f * (1f - front), -age * 0.7f * (1f - front));
    poolMaterial.mainTextureOffset = new Vector2(age * 0.1f, -age * 0.25f);
    Splash(dt, alpha, y);
    // The foam thins as the freeze rises, is gone once the ice passes two-thirds of full height,
    // and ramps in over the first second after LiftFrom.
    float reach = alpha * (1f - Mathf.Clamp01(front * 1.5f)) * Mathf.Clamp01((age - LiftFrom) / 1f);
    foam.SetActive(reach > 0.01f);
    if (foam.activeSelf)
    {
      float span = ThroneArt.SpoutRadius(1f) * 1.08f;
      foam.transform.localPosition = Vector3.up * (y + 0.06f);
      foam.transform.localScale = new Vector3(span, 0.32f, span);
      foam.transform.localRotation = Quaternion.Euler(0f, -spin * 0.8f, 0f);
      foamMaterial.color = new Color(1f, 1f, 1f, reach);
      foamMaterial.mainTextureOffset = new Vector2(age * 0.2f, age * 0.5f);
    }
    froth.transform.localPosition = Vector3.up * (y + 0.02f);
    SetParticleAlpha(froth, reach, 45f);
    poolMaterial.color = new Color(1f, 1f, 1f, alpha * 0.85f);
    SetParticleAlpha(spray, alpha, 50f);
    // Keeps mist at the top of the ice while it shrinks during the ending, if any ice had formed.
    bool mistLift = Ending && frontAtEnd > 0.05f && grow - low > 0.02f;
    mist.transform.localPosition = Vector3.up * top;
    // Frost effects ramp in over the second half of the crown growth and stop at once on ending.
    float frost = Ending ? 0f : Mathf.Clamp01((crestTop - 0.5f) * 2f);
    foreach (ParticleSystem wisp in vapour)
      SetParticleAlpha(wisp, frost, 14f);
    SetParticleAlpha(snow, frost, 18f);
    SetParticleAlpha(mist, show || mistLift ? 1f : 0f, 90f);
    SetParticleAlpha(glitter, !Ending && crestTop >= 1f ? 1f : 0f, 8f);
    glow.intensity = 0.3f * alpha + 1.3f * front * fade;
    // Volume ramps up until LiftFrom, then falls to zero over the two seconds after FreezeFrom,
    // reaching silence at 7.6 s.
    float vol = Ending ? 0f : Mathf.Clamp01(age / LiftFrom) * (1f - Mathf.Clamp01((age - FreezeFrom) / 2f));
    if (water != null) water.volume = 0.33f * vol;
    if (wind != null) wind.volume = 0.072f * vol;
  }

  /// <summary>
  /// Puts the lifted transforms back, then destroys the meshes the Growers edited, the per-scene
  /// meshes and materials, the cap mesh, and any sound still playing. Static textures and mesh data
  /// are kept for the next scene.
  /// </summary>
  protected override void Cleanup()
  {
    if (model != null) model.localPosition = modelRest;
    if (attach != null) attach.localPosition = attachRest;
    pedestal?.Destroy();
    crown?.Destroy();
    foreach (Grower grower in steps) grower.Destroy();
    steps.Clear();
    foreach (UnityEngine.Object o in new UnityEngine.Object[]
    {
      foamMesh, foamMaterial, spoutMesh, poolMesh, spoutMaterial, poolMaterial,
      cap != null ? cap.GetComponent<MeshFilter>().sharedMesh : null
    })
      if (o != null) UnityEngine.Object.Destroy(o);
    if (water != null) UnityEngine.Object.Destroy(water.gameObject);
    if (wind != null) UnityEngine.Object.Destroy(wind.gameObject);
  }
}
