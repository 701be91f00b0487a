/*
 * Runs a charged orb in three stages for each player. RuneOrbFx.On sets the ritual pose and
 * creates an orb object above the player carrying an OrbVisual and a looping hum. Grow feeds verse
 * counts to the visual and raises the sound; Release hands the same object to a RuneOrbFlight and
 * forgets it, while Cancel destroys it. OrbVisual eases its radius toward a size set by the verse
 * count and spins two glyphs per verse around it. RuneOrbFlight moves the orb, sphere-casting
 * ahead each frame, and bursts at the first hit other than the caster or at its range.
 */
using UnityEngine;

namespace LoreAccurateDemigods;

/// <summary>
/// The gathering orb and the thing it becomes: while it is being made, a glowing
/// orb above the player that gains runes with each verse; on release, it is flown
/// forward along the player's aim.
/// </summary>
internal class RuneOrbFx : MonoBehaviour
{
    private Player player;
    private GameObject orb;
    private OrbVisual visual;
    private AudioSource hum;

    public static RuneOrbFx Get(Player player)
    {
        // As with the beam, player is set only when the component is created.
        var fx = player.GetComponent<RuneOrbFx>();
        if (fx == null)
        {
            fx = player.gameObject.AddComponent<RuneOrbFx>();
            fx.player = player;
        }
        return fx;
    }

    public void On()
    {
        BookPose.Get(player).SetRitual(true);
        // Starting again replaces any orb still held; the hum is parented to the orb, so it moves
        // and is destroyed with it.
        if (orb != null) Destroy(orb);
        orb = new GameObject("rune_orb");
        orb.transform.position = player.transform.position + Vector3.up * 3.2f;
        visual = orb.AddComponent<OrbVisual>();
        enabled = true;
        RuneSound.Play(NorseDemigods.Resources.SfxHolyConjuration, player.transform, 0.8f);
        RuneSound.Play(NorseDemigods.Resources.SfxPullUpwards, player.transform, 0.5f, 1.1f);
        hum = RuneSound.Loop(NorseDemigods.Resources.SfxTelekinesisLoop, orb.transform, 0.45f);
    }

    /// <summary>One more verse read back - the orb grows and the note goes up.</summary>
    public void Grow(int verses)
    {
        // Calling Grow without On starts the orb first. Each verse raises the harp pitch by 0.06,
        // alternating two strikes by parity, and the charge and hum by 0.04, e.g. verse 5 gives
        // harp pitch 1.1, hum volume 0.65 and hum pitch 1.1.
        if (visual == null) On();
        visual.SetVerses(verses);
        RuneSound.Play(verses % 2 == 0 ? NorseDemigods.Resources.SfxHarpStrike2 : NorseDemigods.Resources.SfxHarpStrike1,
            orb.transform, 0.6f, 0.8f + 0.06f * verses);
        RuneSound.Play(NorseDemigods.Resources.SfxPlasmaCharge, orb.transform, 0.25f + 0.03f * verses, 0.9f + 0.04f * verses);
        // The orb's own hum follows the circle all the way up - unbroken while
        // the book is read, swelling with every rune.
        if (hum != null)
        {
            hum.volume = 0.45f + 0.04f * verses;
            hum.pitch = 0.9f + 0.04f * verses;
        }
    }

    public void Release(int verses, float pitch)
    {
        // Also starts the orb if none exists, so a release without a charge still flies.
        if (visual == null) On();
        BookPose.Get(player).SetRitual(false);
        visual.SetVerses(verses);
        // Direction is the flat facing turned about the sideways axis; positive pitch tilts it
        // upward, e.g. 30 gives 30 degrees above horizontal. If the player faces nearly straight
        // up or down, world forward is used instead.
        var forward = player.transform.forward;
        forward.y = 0f;
        forward = forward.sqrMagnitude > 0.001f ? forward.normalized : Vector3.forward;
        var axis = Vector3.Cross(Vector3.up, forward);
        var dir = Quaternion.AngleAxis(-pitch, axis) * forward;
        // The hum fades out detached. The wind loop is parented to the orb and not kept, so it
        // lasts as long as the flying orb.
        RuneSound.FadeOut(hum, 0.2f);
        hum = null;
        orb.AddComponent<RuneOrbFlight>().Init(player, verses, dir, visual);
        // Whoosh plays at the release point, lowered by 0.02 pitch per verse.
        RuneSound.Play(NorseDemigods.Resources.SfxFireballWoosh2, orb.transform.position, 0.9f, 1.05f - 0.02f * verses);
        RuneSound.Loop(NorseDemigods.Resources.SfxWindMagic, orb.transform, 0.5f, 1.2f);
        // Dropping the references hands the orb to RuneOrbFlight: LateUpdate stops following it
        // and OnDestroy no longer destroys it.
        orb = null;
        visual = null;
    }

    public void Cancel()
    {
        RuneSound.FadeOut(hum, 0.2f);
        hum = null;
        BookPose.Get(player).SetRitual(false);
        if (orb != null) Destroy(orb);
        orb = null;
        visual = null;
    }

    private void LateUpdate()
    {
        if (orb == null || player == null)
        {
            enabled = false;
            return;
        }
        // Holds the orb above the player, raised by 0.6 of its radius as it grows.
        orb.transform.position = player.transform.position + Vector3.up * (3.1f + visual.Radius * 0.6f);
    }

    private void OnDestroy()
    {
        if (orb != null) Destroy(orb);
    }
}

/// <summary>The gathering orb's own look: a bright heart with orbiting runes,
/// two more spun round for each verse read back to it.</summary>
internal class OrbVisual : MonoBehaviour
{
    /// <summary>
    /// One orbiting glyph with a random shape, rotation axis, start angle and signed speed of 90 to
    /// 200 degrees per second.
    /// </summary>
    private class Orbit
    {
        public Transform Glyph;
        public System.Collections.Generic.List<LineRenderer> Lines;
        public Vector3 Axis;
        public float Phase;
        public float Speed;
    }

    private readonly System.Collections.Generic.List<Orbit> orbits = new System.Collections.Generic.List<Orbit>();
    private ParticleSystem core;
    private Light glow;
    private int verses;
    /// <summary>
    /// Starts at 0.15 and eases toward Target, 0.35 plus 0.11 per verse, e.g. three verses target
    /// 0.68, reached about 0.9 s later at 0.6 units per second.
    /// </summary>
    private float radius = 0.15f;

    public float Radius => radius;
    public int Verses => verses;
    private float Target => 0.35f + 0.11f * verses;

    private void Awake()
    {
        glow = gameObject.AddComponent<Light>();
        glow.type = LightType.Point;
        glow.shadows = LightShadows.None;
        glow.range = 6f;
        core = CreateCore();
    }

    public void SetVerses(int count)
    {
        // The verse count never goes down and two orbits exist per verse, so repeated calls with
        // the same count add nothing.
        verses = Mathf.Max(verses, count);
        while (orbits.Count < verses * 2)
        {
            var holder = new GameObject("orb_glyph");
            holder.transform.SetParent(transform, false);
            orbits.Add(new Orbit
            {
                Glyph = holder.transform,
                Lines = KvasirCasts.Glyph(holder.transform,
                    RuneBolt.Glyphs[Random.Range(0, RuneBolt.Glyphs.Length)], 0.1f, 0.028f),
                Axis = Random.onUnitSphere,
                Phase = Random.Range(0f, 360f),
                Speed = Random.Range(90f, 200f) * (Random.value < 0.5f ? -1f : 1f)
            });
        }
    }

    /// <summary>
    /// Soft glowing heart: continuous emission in local space so particles travel with the orb,
    /// each fading in to half alpha at 30 percent of its life and out again. LateUpdate resets
    /// color and size every frame.
    /// </summary>
    private ParticleSystem CreateCore()
    {
        var particles = gameObject.AddComponent<ParticleSystem>();
        particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = particles.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.7f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0f, 0.2f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.3f, 0.6f);
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        main.maxParticles = 120;
        var emission = particles.emission;
        emission.rateOverTime = 70f;
        var shape = particles.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.1f;
        var life = particles.colorOverLifetime;
        life.enabled = true;
        var gradient = new Gradient();
        gradient.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.5f, 0.3f), new GradientAlphaKey(0f, 1f) });
        life.color = new ParticleSystem.MinMaxGradient(gradient);
        var renderer = GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = BookPose.SoftMaterial();
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        particles.Play();
        return particles;
    }

    private void LateUpdate()
    {
        var dt = Time.deltaTime;
        radius = Mathf.MoveTowards(radius, Target, dt * 0.6f);
        var t = Time.time * 0.3f;

        var main = core.main;
        main.startColor = new ParticleSystem.MinMaxGradient(KvasirCasts.Hue(t, 1f, 0.35f), KvasirCasts.Hue(t + 0.3f, 1f, 0.5f));
        main.startSize = new ParticleSystem.MinMaxCurve(radius * 1.2f, radius * 2.2f);
        var shape = core.shape;
        shape.radius = radius * 0.5f;
        glow.color = KvasirCasts.Hue(t, 1f, 0.45f);
        // Glow brightens by 0.35 per verse and reaches further as the radius grows.
        glow.intensity = 1.5f + verses * 0.35f;
        glow.range = 4f + radius * 6f;

        for (var i = 0; i < orbits.Count; i++)
        {
            var o = orbits[i];
            o.Phase += o.Speed * dt;
            // A vector perpendicular to the orbit axis marks the start of the circle. A nearly
            // vertical axis makes the cross product tiny, so right is used instead. Glyphs circle
            // just outside the radius, facing outward.
            var plane = Vector3.Cross(o.Axis, Vector3.up);
            if (plane.sqrMagnitude < 0.01f) plane = Vector3.right;
            var dir = Quaternion.AngleAxis(o.Phase, o.Axis) * plane.normalized * radius * 1.05f;
            o.Glyph.localPosition = dir;
            o.Glyph.localRotation = Quaternion.LookRotation(dir.sqrMagnitude > 0.0001f ? dir : Vector3.forward);
            o.Glyph.localScale = Vector3.one * (0.8f + radius);
            KvasirCasts.SetColor(o.Lines, KvasirCasts.Hue(t + i * 0.07f, 0.95f, 0.5f));
        }
    }
}

/// <summary>The orb in flight: it travels forward until it hits something other
/// than the caster or reaches its range, then bursts there.</summary>
internal class RuneOrbFlight : MonoBehaviour
{
    /// <summary>
    /// At 22 units per second, the 40-unit range is covered in about 1.8 seconds.
    /// </summary>
    private const float Speed = 22f;
    private const float Range = 40f;

    private Player caster;
    private bool owner;
    private int verses;
    private Vector3 direction;
    private OrbVisual visual;
    private float distance;
    private int mask;

    public void Init(Player player, int count, Vector3 dir, OrbVisual orb)
    {
        caster = player;
        // Only the local player's copy applies the blast; every copy shows the burst. At least one
        // verse is always passed on.
        owner = player == Player.m_localPlayer;
        verses = Mathf.Max(1, count);
        direction = dir;
        visual = orb;
        mask = KvasirCasts.SolidMask;
    }

    private void Update()
    {
        var step = Speed * Time.deltaTime;
        var radius = visual != null ? visual.Radius : 0.4f;
        // Sweeps a sphere of 0.6 times the orb radius (0.24 if the visual is gone) over this
        // frame's travel, ignoring triggers. Hits on the caster's own colliders are skipped, and
        // the first other hit in the results bursts the orb there.
        var hits = Physics.SphereCastNonAlloc(transform.position, radius * 0.6f,
            direction, KvasirCasts.CastHits, step, mask, QueryTriggerInteraction.Ignore);
        for (var i = 0; i < hits; i++)
        {
            var hit = KvasirCasts.CastHits[i];
            var who = hit.collider.GetComponentInParent<Character>();
            if (who != null && who == caster) continue;
            Burst(hit.point);
            return;
        }
        transform.position += direction * step;
        distance += step;
        // The range check comes after moving, so the burst may land up to one step past 40.
        if (distance >= Range) Burst(transform.position);
    }

    private void Burst(Vector3 point)
    {
        OrbBurst.Spawn(point, verses);
        if (owner && caster != null) KvasirCasts.OrbBlast(caster, point, verses);
        // Destroying the orb removes its visual, glyphs and attached sounds.
        Destroy(gameObject);
    }
}
