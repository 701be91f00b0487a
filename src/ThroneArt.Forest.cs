using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace LoreAccurateDemigods;

/// <summary>
/// Forest throne scene: the root network of the throne grows in through its blend shapes while creaking,
/// then the crown follows. Once the roots are done, the glade comes up: a warm light, motes, floating
/// runes turned toward the camera, a flower meadow, vanilla grass, a few animals walking circles and
/// one sleeping bear. At the end the growth shrinks back and the glade fades out.
/// </summary>
internal class ForestScene : ThroneScene
{
    private Light light;
    private LineRenderer halo;
    private ParticleSystem motes;
    private readonly List<Rune> runes = new List<Rune>();
    private readonly List<Flower> flowers = new List<Flower>();
    private readonly List<Critter> critters = new List<Critter>();
    // Blend weights last written to the growth mesh and the weights held when the ending began.
    private float shownCrown = -1f;
    private float rootsAtEnd = -1f;
    private float shownRoots = -1f;
    // The roots grow over the first ten seconds; the crown follows half a second later.
    private const float GrowTime = 10f;
    private const float CrownAt = GrowTime + 0.5f;
    private const float CrownTime = 5f;
    private SkinnedMeshRenderer growth;
    private float rootsW, crownW, crownAtEnd;
    private readonly List<Bush> bushes = new List<Bush>();
    private float nextCreak;
    private static List<AudioClip> creaks;
    private VanillaGrass grass;
    private bool effects;
    private float efxStart;
    private float efx;
    private bool bushesSettled;
    protected override float EndTime => 3.5f;

    /// <summary>Finds the growth mesh, resumes the clock from its current root weight and sets the bushes.</summary>
    protected override void Begin()
    {
        foreach (SkinnedMeshRenderer smr in throne.GetComponentsInChildren<SkinnedMeshRenderer>())
            if (smr.name == "throne_growth") { growth = smr; break; }
        if (growth != null && growth.sharedMesh != null && growth.sharedMesh.blendShapeCount >= 1)
            age = growth.GetBlendShapeWeight(0) / 100f * GrowTime;
        BuildBushes();
        // Only a fresh growth plays the tree sound.
        if (age < 0.5f)
            RuneSound.Play(NorseDemigods.Resources.SfxTreeEnergy, throne.position + Vector3.up, 0.27f, 0.9f, 30f);
    }

    /// <summary>
    /// Vanilla bushes set at the crown spots in front of the throne, parented to the growth mesh. Each is
    /// scaled to about a metre wide, leaned a little and turned at random.
    /// </summary>
    private void BuildBushes()
    {
        List<string> options = new List<string>();
        foreach (string name in new[] { "Bush01", "Bush02_en", "Bush01_heath", "shrub_2", "shrub_2_heath" })
            if (ZNetScene.instance != null && ZNetScene.instance.GetPrefab(name) != null) options.Add(name);
        if (options.Count == 0 || growth == null) return;
        int cycle = 0;
        foreach (KeyValuePair<Vector3, Vector3> spot in ThroneArt.CrownSpots())
        {
            if (spot.Key.z > -0.2f) continue;       // only the spots in front
            // The cycle advances even when a copy fails, so each spot keeps its place in the
            // prefab rotation.
            GameObject made = PrefabVisuals.Copy(options[cycle % options.Count], null, false);
            cycle++;
            if (made == null) continue;
            foreach (Renderer r in made.GetComponentsInChildren<Renderer>()) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            made.transform.SetParent(growth.transform, false);
            Bounds bounds = PrefabVisuals.RendererBounds(made);
            // The footprint is at least 0.1 so a tiny bounds cannot blow up the scale; a 2 m wide
            // bush with a random 1.0 gets scale 0.5.
            float flat = Mathf.Max(0.1f, Mathf.Max(bounds.size.x, bounds.size.z));
            float scale = Random.Range(0.75f, 1.15f) / flat;
            Quaternion lean = Quaternion.Euler(Random.Range(-12f, 12f), Random.Range(0f, 360f), Random.Range(-12f, 12f));
            made.transform.localRotation = lean;
            // The bounds centre is taken in the bush's own space, so Grow can scale around it.
            Vector3 center = made.transform.InverseTransformPoint(bounds.center);
            // Seated 12 % down the spot's normal, with the bounds centre kept on the anchor.
            made.transform.localPosition = spot.Key - spot.Value * 0.12f - lean * (center * scale);
            bushes.Add(new Bush { Transform = made.transform, Delay = Random.value * 1.5f, Size = scale,
                                  Anchor = spot.Key - spot.Value * 0.12f, Center = center });
        }
    }

    #region effects

    private static readonly Color HaloColor = new Color(0.95f, 1f, 0.85f, 0.35f);

    /// <summary>
    /// Builds the glade once the roots have grown: light, motes, runes, meadow, grass, animals and the sleeper.
    /// </summary>
    private void BuildEffects()
    {
        effects = true;
        efxStart = age;
        light = AddLight(new Vector3(0f, 2f, 0.3f), new Color(1f, 0.97f, 0.82f), 9f);

        motes = Motes(root.transform, new Color(1f, 0.95f, 0.7f, 0.8f), 14f,
            0.05f, 0.25f, 6f, 0.04f, 0.09f, 3f, new Vector3(0f, 0.25f, 0f));

        // The runes in the air over the glade, each drawn as a wide and a thin glyph.
        for (int g = 0; g < 14; g++)
        {
            GameObject rune = new GameObject("throne_rune");
            rune.transform.SetParent(root.transform, false);
            Vector2[][] glyph = RuneBolt.Glyphs[g % RuneBolt.Glyphs.Length];
            List<LineRenderer> lines = KvasirCasts.Glyph(rune.transform, glyph, 0.16f, 0.07f);
            lines.AddRange(KvasirCasts.Glyph(rune.transform, glyph, 0.16f, 0.025f));
            runes.Add(new Rune { Transform = rune.transform, Lines = lines, Color = Color.HSVToRGB(g / 14f, 0.55f, 1f),
                                 Seed = new Vector3(Random.value * 100f, Random.value * 100f, Random.value * 100f) });
        }

        grass = VanillaGrass.Make(root.transform.position);
        Material[] petals = FlowerArt.Petals();

        // The flower meadow around the throne.
        for (int i = 0; i < 30; i++)
        {
            float angle = Random.Range(0f, 2f * Mathf.PI), radius = Random.Range(1.8f, 5f);
            Vector3 at = World(new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius));
            at.y = GroundAt(at);
            GameObject meadow = FlowerArt.Make(petals[i % petals.Length], grass != null ? -1 : i);
            meadow.transform.SetParent(root.transform, true);
            meadow.transform.SetPositionAndRotation(at, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            meadow.transform.localScale = Vector3.zero;
            flowers.Add(new Flower { Transform = meadow.transform, Delay = 0.5f + Random.value * 3f,
                                     Size = Random.Range(0.8f, 1.3f), Sway = Random.value * 10f });
        }

        // Vanilla grass instances where the clutter system has a grass prefab, otherwise tufts of our own.
        if (grass != null)
            for (int i = 0; i < 140; i++)
            {
                // The square root spreads the stems evenly by area instead of bunching them near
                // the inner radius.
                float angle = Random.Range(0f, 2f * Mathf.PI), radius = Mathf.Lerp(1.3f, 5.8f, Mathf.Sqrt(Random.value));
                Vector3 at = World(new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius));
                at.y = GroundAt(at);
                grass.Add(at, Random.Range(0.7f, 1.25f), Random.value * 2.5f);
            }
        // This loop only runs when there is no vanilla grass.
        for (int i = 0; grass == null && i < 40; i++)
        {
            float angle = Random.Range(0f, 2f * Mathf.PI), radius = Random.Range(1.6f, 5.4f);
            Vector3 at = World(new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius));
            at.y = GroundAt(at);
            GameObject tuft = FlowerArt.Grass(i);
            tuft.transform.SetParent(root.transform, true);
            tuft.transform.SetPositionAndRotation(at, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            tuft.transform.localScale = Vector3.zero;
            flowers.Add(new Flower { Transform = tuft.transform, Delay = Random.value * 2.5f,
                                     Size = Random.Range(0.8f, 1.5f), Sway = Random.value * 10f });
        }

        // The animals of the glade: two hares, a deer and a boar walking their circles.
        for (int i = 0; i < 2; i++)
        {
            GameObject made = VisualCopy.Make("Hare", out Animator a);
            if (made == null) break;
            made.transform.SetParent(root.transform, false);
            critters.Add(new Critter { Transform = made.transform, Animator = a, Size = 0.5f, Angle = Random.Range(0f, 360f), Radius = Random.Range(2.4f, 4.5f), Speed = Random.Range(0.8f, 1.4f) * (Random.value < 0.5f ? 1f : -1f), Pause = Random.Range(1f, 3f) });
        }
        GameObject deerMade = VisualCopy.Make("Deer", out Animator deerAnimator);
        if (deerMade != null)
        {
            deerMade.transform.SetParent(root.transform, false);
            critters.Add(new Critter { Transform = deerMade.transform, Animator = deerAnimator, Angle = Random.Range(0f, 360f), Radius = Random.Range(5.5f, 6.5f), MinR = 5.2f, MaxR = 7f, Speed = 0.55f * (Random.value < 0.5f ? 1f : -1f), Legs = 1.6f, PauseMin = 3f, PauseMax = 7f, Pause = Random.Range(0.5f, 2f), NextTurn = Random.Range(4f, 8f) });
        }
        GameObject boarMade = VisualCopy.Make("Boar", out Animator boarAnimator);
        if (boarMade != null)
        {
            boarMade.transform.SetParent(root.transform, false);
            critters.Add(new Critter { Transform = boarMade.transform, Animator = boarAnimator, Size = 1.5f, Angle = Random.Range(0f, 360f), Radius = Random.Range(4f, 4.8f), MinR = 3.8f, MaxR = 5f, Speed = 0.45f * (Random.value < 0.5f ? 1f : -1f), Legs = 1.5f, PauseMin = 2f, PauseMax = 5f, Pause = Random.Range(0.5f, 2f), NextTurn = Random.Range(3f, 6f) });
        }
        // One sleeping bear: the first of these prefabs that exists, put to sleep where its animator allows.
        foreach (string looks in new[] { "Bjorn", "Bear" })
        {
            GameObject made = VisualCopy.Make(looks, out Animator a);
            if (made == null) continue;
            made.transform.SetParent(root.transform, false);
            bool has = false;
            if (a != null) foreach (AnimatorControllerParameter p in a.parameters)
                has |= p.name == "sleeping" && p.type == AnimatorControllerParameterType.Bool;
            // The bool is set only when the animator exists and has a boolean "sleeping".
            if (has) a.SetBool("sleeping", true);
            Plugin.Log("Forest throne: " + looks + (has ? " sleeps." : " has no sleeping pose."));
            critters.Add(new Critter { Transform = made.transform, Animator = a, Asleep = true,
                                       Angle = 215f, Radius = 5.6f });
            break;   // just one sleeper
        }
        RuneSound.Play(NorseDemigods.Resources.SfxHealing, throne.position + Vector3.up, 0.3f, 1f, 25f);
    }

    protected override void Update(float dt)
    {
        if (!Ending)
        {
            rootsW = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / GrowTime));
            crownW = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - CrownAt) / CrownTime));
        }
        else
        {
            // The weights held when the ending began are captured once, on its first frame; the -1
            // start value marks them as not captured yet.
            if (rootsAtEnd < 0f) { rootsAtEnd = rootsW; crownAtEnd = crownW; }
            float k = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(EndElapsed / EndTime));
            rootsW = rootsAtEnd * (1f - k);
            // The crown reaches zero when k is 0.625, well before the roots do.
            crownW = crownAtEnd * (1f - Mathf.Clamp01(k * 1.6f));   // the crown shrinks first
        }
        Grow(rootsW, crownW);
        Creak();
        if (!effects)
        {
            // The glade is built only after the roots have fully grown, and never once the ending
            // has begun; returning here keeps the light and motes below from being touched before
            // they exist.
            if (Ending || age < GrowTime) return;
            BuildEffects();
        }
        // The glade fades in over 2 s from its build and fades out over 2 s of the ending, inside
        // the 3.5 s EndTime.
        efx = Ending ? Mathf.Clamp01(1f - EndElapsed / 2f) : Mathf.Clamp01((age - efxStart) / 2f);
        float fade = efx;
        // At full fade the light flickers between 1.45 and 1.75.
        light.intensity = 1.6f * fade + 0.15f * Mathf.Sin(age * 1.7f) * fade;
        SetParticleAlpha(motes, fade, 14f);

        Transform target = GameCamera.instance != null ? GameCamera.instance.transform : null;
        foreach (Rune r in runes)
        {
            float t = age * 0.18f;
            // The fractional part of Seed.y sets each rune's turn rate between 0.35 and 0.85
            // radians per unit of t.
            float theta = r.Seed.x + t * (0.35f + r.Seed.y % 1f * 0.5f);
            // Perlin noise in 0 to 1 keeps each rune about 2.3 to 5.5 m out and 0.4 to 3.8 m up.
            float radius = 2.3f + 3.2f * Mathf.PerlinNoise(r.Seed.z, t);
            float height = 0.4f + 3.4f * Mathf.PerlinNoise(r.Seed.y, t * 0.7f);
            r.Transform.position = World(new Vector3(Mathf.Cos(theta) * radius, height,
                                                     Mathf.Sin(theta) * radius));
            if (target != null)
                r.Transform.rotation = Quaternion.LookRotation(r.Transform.position - target.position);
            // The breathing alpha is written every third frame; the wide strokes stay fainter.
            if ((Time.frameCount + r.Lines.Count) % 3 == 0)
            {
                float breath = 0.2f + 0.08f * Mathf.Sin(age * 2f + r.Seed.x);
                for (int i = 0; i < r.Lines.Count; i++)
                {
                    // The first half of the lines are the wide strokes, added first in
                    // BuildEffects; they get a quarter of the alpha.
                    float a = (i < r.Lines.Count / 2 ? 0.25f : 1f) * breath * fade;
                    SetAlpha(r.Lines[i], r.Color, a);
                }
            }
        }

        // Six seconds in, the flowers have bloomed: from then on each is updated only every fourth frame.
        bool still = !Ending && age - efxStart > 6f;
        int slot = Time.frameCount & 3;
        int taken = 0;
        foreach (Flower f in flowers)
        {
            if (f.Transform == null) continue;
            // Only live entries are counted, and each is written when its count modulo 4 matches
            // the frame slot, so every flower is written once in four frames.
            if (still && (taken++ & 3) != slot) continue;
            float bloom = Ending ? fade : Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - efxStart - f.Delay) / 1.5f));
            f.Transform.localScale = Vector3.one * f.Size * bloom;
            // A gentle sway in the wind.
            f.Transform.rotation = Quaternion.Euler(Mathf.Sin(age * 1.3f + f.Sway) * 4f,
                f.Transform.eulerAngles.y, Mathf.Cos(age * 1.1f + f.Sway) * 4f);
        }
        foreach (Critter c in critters) Hop(c, dt);
        // A negative clock tells the grass to fade out with fade instead of blooming.
        grass?.Update(Ending ? -1f : age - efxStart, fade);
    }

    /// <summary>
    /// Writes the root and crown blend weights when they changed and scales the bushes with the crown;
    /// once everything has settled the bushes are no longer touched.
    /// </summary>
    private void Grow(float roots, float crown)
    {
        // Weights are written only on a change above 0.002; the -1 start value forces the first
        // write.
        if (growth != null && growth.sharedMesh != null && growth.sharedMesh.blendShapeCount >= 1 && Mathf.Abs(roots - shownRoots) > 0.002f)
        {
            shownRoots = roots;
            growth.SetBlendShapeWeight(0, roots * 100f);
        }
        if (growth != null && growth.sharedMesh != null && growth.sharedMesh.blendShapeCount >= 2 && Mathf.Abs(crown - shownCrown) > 0.002f)
        {
            shownCrown = crown;
            growth.SetBlendShapeWeight(1, crown * 100f);
        }
        // By 17.5 s every bush has grown: CrownAt 10.5 plus the largest delay of 1.5 plus 5 s of
        // growth is 17. The first settled frame still runs one pass at full scale; after that the
        // bushes are skipped.
        bool settled = !Ending && age > 17.5f;
        if (settled && bushesSettled) return;
        bushesSettled = settled;
        foreach (Bush b in bushes)
        {
            if (b.Transform == null) continue;
            // Each bush grows from its own delay after the crown starts, over five seconds.
            float k = Ending ? crown : Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - CrownAt - b.Delay) / 5f));
            b.Transform.localScale = Vector3.one * b.Size * k;
            // Scaling about the bounds centre keeps the bush on its anchor.
            b.Transform.localPosition = b.Anchor - b.Transform.localRotation * (b.Center * b.Size * k);
            bool visible = k > 0.001f;
            // A bush scaled to nothing is deactivated, and turned back on as soon as it grows
            // again.
            if (b.Transform.gameObject.activeSelf != visible) b.Transform.gameObject.SetActive(visible);
        }
    }

    /// <summary>
    /// The roots groan a few seconds apart while they grow, using the clips of the vanilla tree-fall sound.
    /// </summary>
    private void Creak()
    {
        if (Ending || age >= GrowTime || Time.time < nextCreak) return;
        nextCreak = Time.time + Random.Range(1.2f, 2.4f);
        // The clips are looked up once and kept in a static list. An empty list means no clips
        // were found, and the lookup is not repeated.
        if (creaks == null)
        {
            creaks = new List<AudioClip>();
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("sfx_tree_fall") : null;
            ZSFX zsfx = prefab != null ? prefab.GetComponentInChildren<ZSFX>(true) : null;
            if (zsfx != null && zsfx.m_audioClips != null) creaks.AddRange(zsfx.m_audioClips);
            Plugin.Log("Forest throne creaks: " + creaks.Count + " sounds.");
        }
        if (creaks.Count == 0 || root == null) return;
        Plugin.Instance.StartCoroutine(Groan(creaks[Random.Range(0, creaks.Count)],
            World(new Vector3(Random.Range(-1f, 1f), Random.Range(0.2f, 2f), Random.Range(-1f, 0.6f)))));
    }

    private static IEnumerator Groan(AudioClip clip, Vector3 at)
    {
        GameObject go = new GameObject("throne_groan");
        go.transform.position = at;
        AudioSource source = RuneSound.Loop(clip, go.transform, 0.132f, Random.Range(0.55f, 0.75f), 30f);
        // Without a source the holder object is removed at once.
        if (source == null) { Object.Destroy(go); yield break; }
        // The clip plays once. It fades over 0.7 s after 0.8 to 1.3 s, and the object is destroyed
        // 1 s after the fade starts.
        source.loop = false;
        yield return new WaitForSeconds(Random.Range(0.8f, 1.3f));
        RuneSound.FadeOut(source, 0.7f);
        Object.Destroy(go, 1f);
    }

    protected override void Cleanup()
    {
        // Resetting the last shown weights makes Grow write zero to both blend shapes even if they
        // already read zero.
        shownRoots = -1f;
        shownCrown = -1f;
        Grow(0f, 0f);
        foreach (Bush b in bushes)
            if (b.Transform != null) Object.Destroy(b.Transform.gameObject);
        bushes.Clear();
        grass?.Destroy();
        grass = null;
    }

    /// <summary>
    /// Moves one animal of the glade along its circle: walks, pauses and now and then turns around or
    /// changes its radius. The ground height is cast a few times a second and eased onto.
    /// A sleeper only lies at its spot and breathes.
    /// </summary>
    private void Hop(Critter c, float dt)
    {
        if (c.Transform == null) return;
        if (c.Asleep)
        {
            float angle = c.Angle * Mathf.Deg2Rad;
            Vector3 rest = World(new Vector3(Mathf.Cos(angle) * c.Radius, 0f, Mathf.Sin(angle) * c.Radius));
            if (Time.time >= c.NextGround)
            {
                c.NextGround = Time.time + 1f;
                c.Ground = GroundAt(rest);
            }
            // The scale never reaches zero, even while the glade is faded out.
            float fade = c.Size * Mathf.Max(0.01f, efx);
            rest.y = c.Ground - c.Lie * 0.12f * fade;
            c.Transform.position = rest;
            c.Transform.rotation = root.transform.rotation * Quaternion.Euler(0f, -c.Angle + 90f, c.Lie * 82f);
            float breath = 1f + 0.035f * Mathf.Sin(age * 1.6f);
            // When Lie is above zero, the vertical breathing is left out.
            c.Transform.localScale = new Vector3(fade * breath, fade * (c.Lie > 0f ? 1f : breath), fade);
            if (c.Animator != null) c.Animator.SetFloat("forward_speed", 0f);
            return;
        }
        bool walking = c.Pause <= 0f;
        if (walking)
        {
            // Dividing by the radius keeps the speed along the path about the same on any circle:
            // 40° times Speed over Radius is about 0.70 × Speed metres per second, so 10°/s at
            // radius 4 when Speed is 1.
            c.Angle += c.Speed * 40f / c.Radius * dt;
            c.NextTurn -= dt;
            // A critter created with NextTurn 0 re-rolls on its first walking frame.
            if (c.NextTurn <= 0f)
            {
                c.NextTurn = Random.Range(2f, 5f);
                c.Pause = Random.Range(c.PauseMin, c.PauseMax);
                if (Random.value < 0.3f) c.Speed = -c.Speed;
                // The radius is kept within the critter's own band; hares use the default 2.2 to
                // 5.
                c.Radius = Mathf.Clamp(c.Radius + Random.Range(-0.8f, 0.8f), c.MinR, c.MaxR);
            }
        }
        else c.Pause -= dt;

        float theta = c.Angle * Mathf.Deg2Rad;
        Vector3 local = new Vector3(Mathf.Cos(theta) * c.Radius, 0f, Mathf.Sin(theta) * c.Radius);
        Vector3 at = World(local);
        if (Time.time >= c.NextGround)
        {
            c.NextGround = Time.time + 0.25f;
            c.Ground = GroundAt(at);
        }
        // The first ground cast is taken as it is; later ones are eased onto.
        c.ShownY = float.IsNaN(c.ShownY) ? c.Ground : Mathf.MoveTowards(c.ShownY, c.Ground, dt * 1.5f);
        at.y = c.ShownY;
        // (-sin, cos) is the tangent of the circle, and the sign of Speed picks the direction the
        // angle is moving.
        Vector3 ahead = World(local + new Vector3(-Mathf.Sin(theta), 0f, Mathf.Cos(theta))
            * Mathf.Sign(c.Speed)) - at;
        // The height difference is dropped so slopes do not tilt the animal.
        ahead.y = 0f;
        c.Transform.position = at;
        // LookRotation is given no zero-length direction.
        if (ahead.sqrMagnitude > 0.0001f) c.Transform.rotation = Quaternion.LookRotation(ahead.normalized);
        c.Transform.localScale = Vector3.one * c.Size * Mathf.Max(0.01f, efx);
        if (c.Animator != null)
            c.Animator.SetFloat("forward_speed", walking ? Mathf.Abs(c.Speed) * c.Legs : 0f);
    }

    /// <summary>One rune floating over the glade.</summary>
    private class Rune { public Transform Transform; public List<LineRenderer> Lines; public Color Color; public Vector3 Seed; }

    /// <summary>One flower or grass tuft of the meadow.</summary>
    private class Flower
    {
        public Transform Transform;
        public float Delay, Size, Sway;
    }

    /// <summary>One animal of the glade, walking its circle or asleep.</summary>
    private class Critter
    {
        public Transform Transform;
        public Animator Animator;
        public float Angle, Radius, Speed, Pause, NextTurn, Ground, NextGround, Lie;
        public bool Asleep;
        public float ShownY = float.NaN;
        public float Size = 1f;
        public float MinR = 2.2f, MaxR = 5f;
        public float Legs = 2.5f;        // the walk rate multiplier
        public float PauseMin = 0.8f, PauseMax = 2.5f;
    }

    /// <summary>One vanilla bush growing with the crown (see BuildBushes).</summary>
    private class Bush
    {
        public Transform Transform;
        public float Delay, Size;
        public Vector3 Anchor;      // the spot the bush is seated on
        public Vector3 Center;      // the bounds centre in its own space
    }
    #endregion
}

/// <summary>Vanilla grass drawn through an instance renderer of the clutter system's grass prefab; null when there is none.</summary>
internal class VanillaGrass
{
    private static GameObject source;
    private static bool searched;
    private GameObject go;
    private InstanceRenderer renderer;
    private readonly List<Vector3> spots = new List<Vector3>();
    private readonly List<Quaternion> turns = new List<Quaternion>();
    private readonly List<float> sizes = new List<float>(), delays = new List<float>();
    private float shown = -1f, nextWrite;

    /// <summary>The grass: a copy of the clutter system's grass prefab, or null when there is none.</summary>
    public static VanillaGrass Make(Vector3 near)
    {
        // The search runs once per session; if it finds no grass, Make keeps returning null.
        if (!searched)
        {
            searched = true;
            // Plain grass is preferred over the grass of other biomes.
            ClutterSystem clutter = ClutterSystem.instance;
            List<string> seen = new List<string>();
            if (clutter != null && clutter.m_clutter != null)
            {
                int quality = -1;
                foreach (ClutterSystem.Clutter k in clutter.m_clutter)
                {
                    if (k == null || k.m_prefab == null || k.m_prefab.GetComponent<InstanceRenderer>() == null) continue;
                    seen.Add(k.m_name + " (" + k.m_prefab.name + ")");
                    string id = (k.m_name + " " + k.m_prefab.name).ToLowerInvariant();
                    if (!id.Contains("grass")) continue;
                    int q = id.Contains("heath") || id.Contains("swamp") || id.Contains("plains") || id.Contains("mist")
                        || id.Contains("ash") || id.Contains("ocean") || id.Contains("cultivated") ? 1 : 2;
                    // The strict comparison keeps the first clutter found at the best quality.
                    if (q > quality) { quality = q; source = k.m_prefab; }
                }
            }
            Plugin.Log("Forest throne grass: " + (source != null ? source.name : "none") + " of " + string.Join(", ", seen));
        }
        if (source == null) return null;
        VanillaGrass field = new VanillaGrass();
        field.go = UnityEngine.Object.Instantiate(source, Vector3.zero, Quaternion.identity);
        field.go.name = "throne_grass_batch";
        field.renderer = field.go.GetComponent<InstanceRenderer>();
        field.renderer.m_useLod = false;                  // every stem drawn, near and far
        // The copied renderer is cleared so that only the stems added here are drawn.
        field.renderer.Clear();
        return field;
    }

    public void Add(Vector3 at, float size, float delay)
    {
        spots.Add(at);
        turns.Add(Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        sizes.Add(size);
        delays.Add(delay);
    }

    /// <summary>t is the glade's clock; below zero the grass fades out with fade. Rewritten at most every 0.08 s and only when the clock moved on.</summary>
    public void Update(float t, float fade)
    {
        if (renderer == null || Time.time < nextWrite) return;
        // This value marks a change of state. The growing clock is capped at 5 because the largest
        // delay of 2.5 plus 1.5 s of bloom ends at 4. Fading uses -fade, so it never matches a
        // growing value.
        float stateKey = t < 0f ? -fade : Mathf.Min(t, 5f);
        if (Mathf.Abs(stateKey - shown) < 0.01f) return;
        shown = stateKey;
        // The 0.08 s wait starts only after an actual rewrite.
        nextWrite = Time.time + 0.08f;
        renderer.Clear();
        for (int i = 0; i < spots.Count; i++)
        {
            float bloom = t < 0f
                ? fade
                : Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - delays[i]) / 1.5f));
            // Stems below 1 % size are left out.
            if (bloom > 0.01f) renderer.AddInstance(spots[i], turns[i], sizes[i] * bloom);
        }
    }

    public void Destroy()
    {
        if (go != null) UnityEngine.Object.Destroy(go);
    }
}
