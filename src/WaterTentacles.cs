/*
 * Animates four line-drawn tentacles that grip the water around the owner and step forward as he
 * moves. Spawn plants one grip on each diagonal of his heading. Each LateUpdate smooths his
 * velocity, follows the live water level, re-plants any grip left too far behind and draws each
 * tentacle as a cubic Bezier from a shoulder point to its grip. Time stops while crouched; grips
 * extend over the first 0.15 seconds and retract over the last 0.3, then the object destroys
 * itself.
 */
using UnityEngine;

namespace LoreAccurateDemigods;

// Four tentacles curling out of the water around Njord, walking him across
// the surface for the duration of the walk.
internal class WaterTentacles : MonoBehaviour
{
  private const float ExtendEnd = 0.15f;
  private const float RetractTime = 0.3f;
  private const float StepTime = 0.25f;
  private const float StepReach = 2.4f;
  private const float StepTrigger = 3.2f;
  private const int Points = 20;

  private Transform owner;
  private float surfaceY;
  private float duration;
  private Vector3[] anchors;
  private Vector3[] stepFrom;
  private float[] stepTimer;
  private LineRenderer[] lines;
  private float time;
  private bool crouching = false;
  private float flex;
  private Vector3 lastCenter = Vector3.zero;
  private Vector3 walkVelocity = Vector3.zero;

  public void Crouch(bool on)
  {
    crouching = on;
  }

  public static WaterTentacles Spawn(Transform owner, Vector3 surfaceCenter)
  {
    Material material = TentacleFx.ScaleMaterial;
    if (material == null) return null;
    GameObject go = new("njord_water_tentacles");
    WaterTentacles set = go.AddComponent<WaterTentacles>();
    set.owner = owner;
    set.surfaceY = surfaceCenter.y;
    // Total lifetime is 0.55 seconds plus NjordLeap's walk time plus the retract time.
    set.duration = 0.55f + NjordLeap.WalkTime + RetractTime;
    set.lastCenter = owner.position;
    set.anchors = new Vector3[4];
    set.stepFrom = new Vector3[4];
    set.stepTimer = new float[4];
    set.lines = new LineRenderer[4];
    // Gripping tentacles: thick at the base, drawn to a point at the tips.
    AnimationCurve taper = new(
      new Keyframe(0f, 1f),
      new Keyframe(0.7f, 0.5f),
      new Keyframe(1f, 0.08f));
    // Cross pattern: one tentacle on each diagonal around his heading.
    float heading = owner.eulerAngles.y;
    for (int i = 0; i < 4; i++)
    {
      // Grips sit 45, 135, 225 and 315 degrees off his heading, each StepReach out from the
      // centre.
      float a = (heading + 45f + 90f * i) * Mathf.Deg2Rad;
      set.anchors[i] = surfaceCenter
        + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * StepReach;
      // -1 marks a tentacle that is not mid-step.
      set.stepTimer[i] = -1f;
      LineRenderer line = Combat.CreateLine(go.transform, "tentacle", Points);
      line.sharedMaterial = material;
      line.textureMode = LineTextureMode.Tile;
      line.textureScale = new Vector2(2f, 1f);
      line.widthCurve = taper;
      line.widthMultiplier = 0.45f;
      line.numCornerVertices = 3;
      line.alignment = LineAlignment.View;
      set.lines[i] = line;
    }
    return set;
  }

  private void LateUpdate()
  {
    float dt = Time.deltaTime;
    // Crouching bends the tentacles in.
    flex = Mathf.MoveTowards(flex, crouching ? 1f : 0f, dt * 2.5f);
    // Crouch holds the whole set in the grip pose, as long as it takes.
    time += crouching ? 0f : dt;
    // Velocity is frame displacement over dt, eased in at 8 dt per frame; skipped at zero dt to
    // avoid dividing by zero.
    if (dt > 0f)
      walkVelocity = Vector3.Lerp(walkVelocity,
        ((owner != null) ? owner.position - lastCenter : Vector3.zero) / dt, 8f * dt);
    lastCenter = owner != null ? owner.position : lastCenter;
    if (owner == null || time >= duration)
    {
      Destroy(gameObject);
      return;
    }
    // Follow the actual water level under him.
    float heave = Floating.GetLiquidLevel(owner.position, 1f, LiquidType.Water);
    // A level below -1000 means no water was found, so the last surface height is kept.
    if (heave > -1000f) surfaceY = heave;
    float retractAt = duration - RetractTime;
    // Rising more than the walk height plus 1.5 above the water jumps time straight to retraction,
    // so the tentacles let go once he leaves the surface.
    if (time < retractAt && time > ExtendEnd
      && owner.position.y > surfaceY + Plugin.WaterWalkHeight.Value + 1.5f)
      time = retractAt;
    float extend = time < ExtendEnd ? Mathf.SmoothStep(0f, 1f, time / ExtendEnd)
      : time > retractAt ? 1f - Mathf.SmoothStep(0f, 1f, (time - retractAt) / RetractTime)
      : 1f;
    Vector3 center = owner.position;
    for (int i = 0; i < lines.Length; i++)
    {
      // Tentacles reach for the actual water under them, lake level included.
      anchors[i].y = surfaceY;
      stepFrom[i].y = surfaceY;
      // Each reaches for its own spot: when one draws back and takes a new
      // grip further along, the others hold him up.
      Vector3 off = anchors[i] - center;
      off.y = 0f;
      // Fast walking: short grips re-planted ahead along the heading, so he
      // strides instead of sliding.
      float walkSpeed = new Vector2(walkVelocity.x, walkVelocity.z).magnitude;
      // Faster walking shortens steps: 10 m/s gives 0.2 seconds, kept between 0.09 and 0.25.
      float stepTime = Mathf.Clamp(StepTime - walkSpeed * 0.005f, 0.09f, StepTime);
      // A grip re-plants only when idle, extended and not crouching, and when farther than 3.2
      // plus 0.06 per m/s of speed; at 10 m/s that threshold is 3.8.
      if (!crouching && time > ExtendEnd && stepTimer[i] < 0f
        && off.magnitude > StepTrigger + walkSpeed * 0.06f)
      {
        float heading = (owner.eulerAngles.y + 45f + 90f * i) * Mathf.Deg2Rad;
        // The new grip leads by the distance he covers over the step time plus 0.14 seconds.
        Vector3 ahead = new Vector3(walkVelocity.x, 0f, walkVelocity.z)
          * (stepTime + 0.14f);
        stepFrom[i] = anchors[i];
        anchors[i] = new Vector3(center.x, surfaceY, center.z) + ahead
          + new Vector3(Mathf.Sin(heading), 0f, Mathf.Cos(heading)) * StepReach;
        stepTimer[i] = 0f;
      }
      Vector3 tip = anchors[i];
      if (stepTimer[i] >= 0f)
      {
        stepTimer[i] += dt;
        float t = Mathf.Clamp01(stepTimer[i] / stepTime);
        // Mid-step the tip arcs from the old grip to the new one, peaking 0.8 higher halfway.
        tip = Vector3.Lerp(stepFrom[i], anchors[i], t)
          + Vector3.up * (Mathf.Sin(t * Mathf.PI) * 0.8f);
        if (t >= 1f)
          stepTimer[i] = -1f;
      }
      // Head into the stride, otherwise aimed away from him to his side.
      Vector3 toTip = tip - center;
      toTip.y = 0f;
      toTip = toTip.sqrMagnitude > 0.001f ? toTip.normalized : owner.right;
      Vector3 shoulder = center + Vector3.up * 1.3f - owner.forward * 0.12f + toTip * 0.15f;
      // extend scales the reach, so at zero the tentacle collapses onto the shoulder.
      Vector3 grip = Vector3.Lerp(shoulder, tip, extend);
      Vector3 cp1 = shoulder + Vector3.up * 0.6f - owner.forward * 0.4f + toTip * 0.4f;
      Vector3 cp2 = Vector3.Lerp(shoulder, grip, 0.6f) + Vector3.up * 0.7f;
      if (flex > 0f)
      {
        // Flexed: the curve bulges outward and up, with a slight quiver.
        float wave = Mathf.Sin(Time.time * 55f + i * 2f) * 0.07f;
        cp1 += toTip * (0.5f * flex);
        cp2 += (toTip * (1.5f + wave) + Vector3.up * 0.9f) * flex;
      }
      for (int j = 0; j < Points; j++)
      {
        float u = j / (float)(Points - 1);
        float v = 1f - u;
        // Cubic Bezier sampled at 20 points, running from the shoulder at u = 0 to the grip at u =
        // 1.
        Vector3 p = v * v * v * shoulder + 3f * v * v * u * cp1
          + 3f * v * u * u * cp2 + u * u * u * grip;
        lines[i].SetPosition(j, p);
      }
    }
  }
}
