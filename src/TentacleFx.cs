/*
 * Draws four textured LineRenderer tentacles on this object's transform and animates them in
 * LateUpdate. In the normal mode they follow a fixed timeline (emerge, rear back, slam ahead, stay
 * planted, retract) and shake the camera and raise dust once on impact. Hold and Release move or
 * freeze that timeline, while Fly and LandSlam switch to a leap mode that starts from the last
 * drawn tip positions. The component destroys itself when its timeline or leap ends, and OnDestroy
 * removes the line objects. All instances share one material, built once with a procedural scale
 * texture.
 */
using System;
using UnityEngine;

namespace LoreAccurateDemigods;

// Tentacles rise from behind the body, rear up and slam into the ground
// ahead, then withdraw. They can also be held down, lifted into flight or
// dropped into a landing slam.
internal class TentacleFx : MonoBehaviour
{
  /// <summary>
  /// Timeline in seconds: emerge to 0.30, rear to 0.50, drive down to SlamEnd 0.64, stay planted to
  /// 0.85, retract to Duration 1.07. MaxHold caps a held strike at 3 s.
  /// </summary>
  public const float Duration = 1.07f;
  public const float SlamEnd = 0.64f;
  public const float Reach = 3.8f;
  private const float EmergeEnd = 0.30f;
  private const float RearEnd = 0.50f;
  private const float RetractStart = 0.85f;
  private const float MaxHold = 3f;

  // Four, each lifting from its own spot off the body.
  private static readonly Vector2[] Layout = new[]
  {
    new Vector2(-1f, 1.45f), new Vector2( 1f, 1.45f),
    new Vector2(-1f, 1.10f), new Vector2( 1f, 1.10f)
  };

  private const int Points = 28;
  private const float Thickness = 0.55f;

  private static Material scaleMaterial;

  internal static Material ScaleMaterial
  {
    get
    {
      // While Combat.LineMaterial is null this returns null and creates nothing, so a later access
      // tries again.
      if (scaleMaterial == null && Combat.LineMaterial != null)
      {
        scaleMaterial = new Material(Combat.LineMaterial)
        {
          mainTexture = BuildScaleTexture()
        };
      }
      return scaleMaterial;
    }
  }

  // Scales in staggered rows, darkening at their edges with a lighter band
  // just inside, shaded darker toward both sides of the strip.
  private static Texture2D BuildScaleTexture()
  {
    const int w = 128;
    const int h = 128;
    const float spacingX = 32f;
    // 128/6 rows and 128/4 columns tile the 128-pixel texture. The radius 32 × 0.78 = 24.96
    // exceeds half the spacing, so neighbouring scales overlap.
    const float spacingY = 21.333334f;
    float radius = Mathf.Max(spacingX, spacingY) * 0.78f;
    Color depth = new Color(0.08f, 0.36f, 0.42f);
    Color rim = new Color(0.22f, 0.16f, 0.42f);
    Color signal = new Color(0.55f, 0.90f, 0.85f);
    Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, true);
    tex.wrapMode = TextureWrapMode.Repeat;
    tex.filterMode = FilterMode.Bilinear;
    tex.name = "tentacle_scales";
    Color[] px = new Color[w * h];
    for (int y = 0; y < h; y++)
    {
      for (int x = 0; x < w; x++)
      {
        float best = float.MinValue;
        float dist = 0f;
        int hash = 0;
        // Rows -1..6 and columns -1..4 include scales just past the edges, so pixels near a border
        // still find theirs.
        for (int row = -1; row <= 6; row++)
        {
          float cy = (row + 0.5f) * spacingY;
          float offset = (row & 1) == 0 ? 0f : spacingX * 0.5f;
          for (int col = -1; col <= 4; col++)
          {
            float cx = col * spacingX + offset;
            // Wrapping dx into [-64, 64) makes scales cross the left and right edges seamlessly,
            // which matches the Repeat wrap mode.
            float dx = Mathf.Repeat(x - cx + w * 0.5f, w) - w * 0.5f;
            float dy = y - cy;
            float d = Mathf.Sqrt(dx * dx + dy * dy);
            // Among scales covering the pixel, the one whose centre lies farthest to its left
            // wins. This produces the layered overlap.
            if (d >= radius || dx <= best)
            {
              continue;
            }
            best = dx;
            dist = d / radius;
            // Column is taken mod 4 (-1 becomes 3), so a scale wrapped across the edge gets the
            // same tint as its copy. If no scale covers the pixel, hash and dist stay 0.
            hash = row * 73856093 ^ ((col % 4 + 4) % 4) * 19349663;
          }
        }
        float hv = Mathf.Abs(hash % 100) / 100f;
        Color c = Color.Lerp(depth, rim, hv * 0.7f);
        // Brightness runs from 0.55 at a scale's centre to 1.25 near its edge. Past 0.88 of the
        // radius it is cut to 30%, forming the outline.
        float dome = Mathf.Lerp(0.55f, 1.25f, Mathf.SmoothStep(0.2f, 0.85f, dist));
        c = Color.Lerp(c * dome, signal,
          Mathf.SmoothStep(0.6f, 0.85f, dist) * 0.35f);
        if (dist > 0.88f)
        {
          c *= 0.30f;
        }
        // The sine is 0 at both edges and 1 mid-height, so the multiplier runs from 0.35 to 1.10
        // across the strip.
        float taper = Mathf.Sin(Mathf.PI * (y + 0.5f) / h);
        c *= 0.35f + 0.75f * taper;
        c.a = 1f;
        px[y * w + x] = c;
      }
    }
    tex.SetPixels(px);
    // The texture was created with mipmaps, so Apply(true) regenerates them from the new pixels.
    tex.Apply(true);
    return tex;
  }

  private LineRenderer[] lines;
  /// <summary>
  /// time is the normal-mode clock. shaken makes the impact fire once. anchors holds each planted
  /// tip, with Vector3.zero meaning not yet recorded.
  /// </summary>
  private float time;
  private bool shaken;
  private bool hold;
  private float holdTime;
  private Vector3[] anchors;
  // Leap modes: the arms lift into flight, then drop and slam the ground.
  public const float LandStrike = 0.10f;
  private const float LandHoldEnd = 0.45f;
  private const float LandEnd = 0.70f;
  private const float FlyBlend = 0.20f;
  private const float MaxFly = 9f;
  private const int ModeNormal = 0;
  private const int ModeFly = 1;
  private const int ModeLand = 2;

  /// <summary>
  /// mode is 0 normal, 1 fly, 2 land. tips keeps the last drawn tip positions. modeFrom is their
  /// snapshot when a leap mode begins.
  /// </summary>
  private int mode;
  private float modeTime;
  private Vector3[] tips;
  private Vector3[] modeFrom;
  private bool landShaken;
  private float landGroundY;

  // Hold the strike where it landed instead of letting it withdraw.
  public void Hold()
  {
    hold = true;
    holdTime = 0f;
    // If called before SlamEnd, the clock keeps running until SlamEnd and then freezes there.
    if (time > SlamEnd)
    {
      time = SlamEnd;
    }
  }

  public void Release()
  {
    hold = false;
    // Release also leaves any leap mode. Jumping to RetractStart skips the planted phase, so the
    // arms withdraw over the last 0.22 s.
    mode = 0;
    if (time < RetractStart)
    {
      time = RetractStart;
    }
  }

  // The arms lift and hover above the body until they land or time runs out.
  public void Fly()
  {
    hold = false;
    BeginMode(1);
  }

  // Drop back down and slam onto the ground below the body.
  public void LandSlam()
  {
    BeginMode(2);
    landShaken = false;
    Vector3 body = transform.position;
    int mask = LayerMask.GetMask("Default", "static_solid", "Default_small",
      "piece", "terrain");
    // Casts down 8 m from 0.5 m above the body. With no hit, the body's own height is used as the
    // ground.
    landGroundY = Physics.Raycast(body + Vector3.up * 0.5f, Vector3.down,
      out RaycastHit hit, 8f, mask) ? hit.point.y : body.y;
  }

  private void BeginMode(int next)
  {
    mode = next;
    modeTime = 0f;
    if (tips != null)
    {
      // Cloning keeps the start points fixed while tips is rewritten. Before the first frame tips
      // is null, and with no snapshot each arm starts from its anchor.
      modeFrom = (Vector3[])tips.Clone();
    }
  }

  private Vector3 LandDirection(int i)
  {
    Transform t = transform;
    float side = Layout[i].x;
    // Arms 0 and 1 point forward and arms 2 and 3 point back, each to its own side. For example,
    // arm 0 gets normalized(forward - right).
    return (((t.right * side) + (i < 2 ? t.forward : -t.forward))).normalized;
  }

  private void UpdateLeap()
  {
    float dt = Time.deltaTime;
    modeTime += dt;
    // Flight ends after 9 s and landing after 0.7 s. Either way the component is destroyed, which
    // also removes the lines.
    if ((mode == 1 && modeTime > MaxFly) || (mode == 2 && modeTime >= LandEnd))
    {
      Destroy(this);
      return;
    }
    Transform t = transform;
    Vector3 up = Vector3.up;
    Vector3 fwd = t.forward;
    Vector3 right = t.right;
    Vector3 body = t.position;
    // After landing the arms hold briefly, then withdraw.
    float withdraw = mode == 2 && modeTime > LandHoldEnd
      ? 1f - Ease((modeTime - LandHoldEnd) / (LandEnd - LandHoldEnd))
      : 1f;
    for (int i = 0; i < lines.Length; i++)
    {
      float side = Layout[i].x;
      // Integer division gives 0 for the first pair and 1 for the second, which pushes the second
      // pair 0.3 m farther out.
      float ring = i / 2;
      Vector3 anchor = body + up * Layout[i].y - fwd * 0.12f + right * side * 0.15f;
      Vector3 from = modeFrom != null ? modeFrom[i] : anchor;
      Vector3 tip;
      Vector3 dir = LandDirection(i);
      if (mode == 1)
      {
        // The hover point circles with radius 0.18 in the plane of up and the arm's direction,
        // with each arm out of phase.
        float phase = modeTime * 9.0f + i * 1.6f;
        Vector3 hover = body + up * (3.6f + ring * EmergeEnd) + dir * 1.4f
          + ((up * Mathf.Sin(phase)) + (dir * Mathf.Cos(phase))) * 0.18f;
        tip = Vector3.Lerp(from, hover,
          Mathf.SmoothStep(0f, 1f, modeTime / FlyBlend));
      }
      else
      {
        Vector3 target = body + dir * (2.1f + ring * EmergeEnd);
        // Pin the tip to the ground found under the body.
        target.y = landGroundY + 0.05f;
        if (modeTime < LandStrike)
        {
          // Squaring u makes the strike speed up into the ground over 0.1 s, along an arc that
          // bulges 1.2 m outward.
          float u = modeTime / LandStrike;
          Vector3 peak = from + dir * 1.2f;
          tip = Quadratic(from, peak, target, u * u);
        }
        else
        {
          tip = target;
        }
      }
      tips[i] = tip;
      float reach = mode == 1 ? 1.2f : 2f;
      // LandEnd, EmergeEnd and Thickness also serve here as plain distances and a blend fraction,
      // so changing them reshapes the arms too.
      Vector3 side0 = anchor - fwd * 0.5f + up * LandEnd + right * side * 0.6f;
      Vector3 side1 = Vector3.Lerp(anchor, tip, Thickness)
        + up * reach + right * side * EmergeEnd;
      Vector3 offDir = (tip - anchor).normalized;
      // This is a horizontal sideways direction for sway. If the arm points straight up, the cross
      // product is zero and the arm does not sway.
      offDir = Vector3.Cross(offDir.normalized, up);
      Vector3 offset = offDir.normalized;
      float drag = mode == 1
        ? FlyBlend
        : (modeTime < LandStrike ? 0.08f : 0.03f);
      for (int p = 0; p < Points; p++)
      {
        // u only reaches withdraw, so a shrinking fraction of the curve is drawn. At modeTime
        // 0.575 that is 1 - 0.5² = 0.75.
        float u = withdraw * p / (Points - 1);
        Vector3 pos = Bezier(anchor, side0, side1, tip, u);
        float sway = Mathf.Sin(u * Mathf.PI * 3f - modeTime * 12f + i * 1.7f)
          * drag * u;
        lines[i].SetPosition(p, pos + offset * sway);
      }
    }
    // Camera shake, dust and shockwave fire once, on the frame the tips reach the ground.
    if (mode == 2 && !landShaken && modeTime >= LandStrike)
    {
      landShaken = true;
      Vector3 g = new Vector3(body.x, landGroundY, body.z);
      CameraShake.Add(g, 25f, 0.45f);
      DustCloud.Spawn(g, Plugin.ShockwaveRadius.Value * 0.6f);
      ShockRing.Spawn(g, Plugin.ShockwaveRadius.Value);
    }
  }

  private void Start()
  {
    Material material = ScaleMaterial;
    if (material == null)
    {
      Destroy(this);
      return;
    }
    AnimationCurve taper = new AnimationCurve(
      new Keyframe(0f, 1f),
      new Keyframe(0.6f, 0.55f),
      new Keyframe(1f, 0.06f));
    Gradient color = new Gradient();
    color.SetKeys(
      new[]
      {
        new GradientColorKey(new Color(0.75f, 0.8f, 0.9f), 0f),
        new GradientColorKey(new Color(1f, 0.85f, 1f), 1f)
      },
      new[]
      {
        new GradientAlphaKey(1f, 0f),
        new GradientAlphaKey(1f, 1f)
      });
    lines = new LineRenderer[Layout.Length];
    for (int i = 0; i < lines.Length; i++)
    {
      LineRenderer line = Combat.CreateLine(transform, "tentacle", Points);
      line.sharedMaterial = material;
      line.textureMode = LineTextureMode.Tile;
      line.textureScale = new Vector2(2f, 1f);
      line.widthCurve = taper;
      line.widthMultiplier = 0.55f;
      line.colorGradient = color;
      line.numCornerVertices = 3;
      line.alignment = LineAlignment.View;
      lines[i] = line;
    }
  }

  private void LateUpdate()
  {
    if (lines == null)
    {
      return;
    }
    // Allocated on the first frame, so calling BeginMode before it leaves no snapshot.
    if (tips == null)
    {
      tips = new Vector3[lines.Length];
    }
    if (mode != 0)
    {
      UpdateLeap();
      return;
    }
    // While held, the clock stays at SlamEnd and holdTime grows. After 3 s, Release forces the
    // retraction.
    if (hold && time >= SlamEnd)
    {
      time = SlamEnd;
      holdTime += Time.deltaTime;
      if (holdTime > MaxHold)
      {
        Release();
      }
    }
    else
    {
      time += Time.deltaTime;
    }
    if (time >= Duration)
    {
      UnityEngine.Object.Destroy(this);
      return;
    }
    // While stay is true, the tip stays at its recorded world point even if the body moves. After
    // RetractStart it follows the current plant instead.
    bool stay = anchors != null && time < RetractStart;
    // Visibility ramps up during the emerge phase and falls as 1 - x² during retraction. At time
    // 0.96, x = 0.5, so 0.75 of each arm shows.
    float visible = time < EmergeEnd
      ? Mathf.SmoothStep(0f, 1f, time / EmergeEnd)
      : time > RetractStart
        ? 1f - Ease((time - RetractStart) / (Duration - RetractStart))
        : 1f;
    float rear = Mathf.SmoothStep(0f, 1f,
      Mathf.Clamp01((time - EmergeEnd) / (RearEnd - EmergeEnd)));
    // drag is 0 before RearEnd and rises as x² to 1 at SlamEnd. At time 0.57 it is 0.25.
    float drag = Ease(Mathf.Clamp01((time - RearEnd) / (SlamEnd - RearEnd)));
    if (!shaken && time >= SlamEnd)
    {
      shaken = true;
      Vector3 ahead = transform.position + transform.forward * Reach;
      GameCamera.instance?.AddShake(ahead, 25f, 2f);
      CameraShake.Add(ahead, 25f, 1f);
      DustCloud.Spawn(ahead, 3f);
    }
    Transform t = transform;
    Vector3 up = t.up;
    Vector3 fwd = t.forward;
    Vector3 right = t.right;
    // Each rears up behind and is driven down to its own spot ahead, where
    // it stays planted until the arms retract.
    for (int i = 0; i < lines.Length; i++)
    {
      float side = Layout[i].x;
      // The second pair's side offsets are scaled by 1.35, which spreads it wider than the first.
      float ring = 1f + 0.35f * (i / 2);
      Vector3 anchor = t.position + up * Layout[i].y - fwd * 0.12f + right * side * 0.15f;
      Vector3 rise = anchor + up * 1.8f - fwd * 0.9f + right * side * 1.3f * ring;
      Vector3 windup = anchor + up * 4.2f - fwd * 1.7f + right * side * 1.1f * ring;
      Vector3 driven = anchor + up * 4.8f + fwd * 1.4f + right * side * 0.8f * ring;
      // Odd-index arms land 0.3 m farther ahead. The first pair lands 0.45 m to each side and the
      // second 0.8 m.
      Vector3 plant = t.position + fwd * (Reach + EmergeEnd * (i % 2))
        + right * side * (0.45f + 0.35f * (i / 2)) + up * 0.05f;
      if (time >= SlamEnd && anchors == null)
      {
        anchors = new Vector3[lines.Length];
      }
      // Each slot is filled once, on the first frame at or past SlamEnd.
      if (anchors != null && time >= SlamEnd && anchors[i] == Vector3.zero)
      {
        anchors[i] = plant;
      }
      Vector3 tip;
      if (time < EmergeEnd)
      {
        tip = Vector3.Lerp(anchor - fwd * EmergeEnd, rise, visible);
      }
      else if (time < RearEnd)
      {
        tip = Vector3.Lerp(rise, windup, rear);
      }
      else if (stay && anchors[i] != Vector3.zero)
      {
        tip = anchors[i];
      }
      else
      {
        tip = Quadratic(windup, driven, plant, drag);
      }
      tips[i] = tip;
      Vector3 side0 = anchor - fwd * 0.9f + up * 0.7f + right * side * 0.7f;
      Vector3 side1 = Vector3.Lerp(anchor, tip, 0.55f)
        + up * Mathf.Lerp(0.8f, 2.4f, Mathf.Max(rear, drag)) + right * side * 0.4f;
      Vector3 offDir = (tip - anchor).normalized;
      offDir = Vector3.Cross(offDir.normalized, up);
      Vector3 offset = offDir.normalized;
      // Held arms quiver with a small, fast sway. Otherwise sway falls from 0.28 to 0.056 as drag
      // reaches 1.
      float holding = hold
        ? 0.06f + 0.04f * Mathf.Sin(time * 40f + holdTime * 30f)
        : 0.28f * (1f - 0.8f * drag);
      for (int p = 0; p < Points; p++)
      {
        float u = visible * p / (Points - 1);
        Vector3 pos = Bezier(anchor, side0, side1, tip, u);
        float sway = Mathf.Sin(u * Mathf.PI * 3f - time * 12f + i * 1.7f)
          * holding * u;
        lines[i].SetPosition(p, pos + offset * sway);
      }
    }
  }

  private static float Ease(float x)
  {
    return x * x;
  }

  private static Vector3 Quadratic(Vector3 a, Vector3 b, Vector3 c, float u)
  {
    float v = 1f - u;
    // Quadratic Bezier: a at u=0, c at u=1, bent toward b.
    return (v * v * a) + (2f * v * u * b) + (u * u * c);
  }

  private static Vector3 Bezier(Vector3 a, Vector3 b, Vector3 c, Vector3 d,
    float u)
  {
    float v = 1f - u;
    // Cubic Bezier from a to d, pulled toward b and c.
    return (v * v * v * a) + (3f * v * v * u * b) + (3f * v * u * u * c)
      + (u * u * u * d);
  }

  private void OnDestroy()
  {
    if (lines == null)
    {
      return;
    }
    foreach (LineRenderer line in lines)
    {
      if (line != null)
      {
        Destroy(line.gameObject);
      }
    }
  }
}
