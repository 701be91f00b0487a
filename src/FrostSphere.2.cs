/*
 * Runs a networked frost dome through three states kept in its ZDO: active, cracking and steam.
 * Raise writes the starting state as owner, Hasten can move any dome into cracking, and each
 * client polls the ZDO twice a second and rebuilds its own visuals in Show whenever the stored
 * state changes. While the dome is not steam it is registered with WaterHoles, and unless headless
 * it gets a ring of growing pillars and a see-through shell. The crack timer swaps the pillar
 * textures by tier, and at its end the ice shatters into a steam column that the owner later
 * destroys.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace LoreAccurateDemigods;

/// <summary>
/// A frost dome raised at a point. Its ice pillars grow to full height, it cracks over a
/// minute once hastened, then shatters and leaves a steam column that is removed after an
/// hour. While it stands it holds back the water within its radius. A Njord player holding
/// the cane may interact with it once it is no longer intact.
/// </summary>
internal class FrostSphere : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>The zdoid of the structure wearing this component.</summary>
    public ZDOID Id
    {
        // Yields ZDOID.None while the view or its ZDO is missing, so callers can use it before the
        // object is networked.
        get
        {
            return view != null && view.GetZDO() != null ? view.GetZDO().m_uid : ZDOID.None;
        }
    }

    private static double Now
    {
        get
        {
            // Network time in seconds: Ticks count 100-nanosecond units, so dividing by 1e7 gives
            // seconds. Returns 0 with no ZNet.
            return ZNet.instance != null ? ZNet.instance.GetTime().Ticks / 1e7 : 0d;
        }
    }

    private void Awake()
    {
        view = GetComponent<ZNetView>();
        box = GetComponent<BoxCollider>();
        // The collider starts off and is enabled by Show only once the dome leaves the active
        // state, so hover and interaction become reachable only then.
        box.enabled = false;
        radius = Plugin.CaneDomeRadius.Value;
    }

    /// <summary>Claims the structure's ZDO and resets its state, birth time and crack time.</summary>
    public void Raise()
    {
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo == null) return;
        // Claiming ownership first makes this client the one that later advances the state to
        // steam and destroys the object, since both steps are guarded by IsOwner.
        view.ClaimOwnership();
        zdo.Set(KeyState, StateActive);
        zdo.Set(KeyBorn, ZNet.instance.GetTime().Ticks);
        zdo.Set(KeyCrack, 0L);
        // Resetting shown to -1 makes the next Poll call Show, even when the stored state equals
        // the one last shown.
        shown = -1;
        grown = false;
    }

    /// <summary>True while the sphere is in its breaking-up phase.</summary>
    public static bool IsCracking(ZDO zdo)
    {
        return zdo.GetInt(KeyState, StateActive) == StateCracking;
    }

    /// <summary>
    /// Hastens the breaking-up phase: the sphere begins to crack as if it had
    /// <paramref name="seconds"/> left; a negative value starts it now, with the full minute left.
    /// Steam columns and spheres already further along are left as they are.
    /// </summary>
    public static void Hasten(ZDO zdo, float seconds)
    {
        int state = zdo.GetInt(KeyState, StateActive);
        if (state == StateSteam) return;
        long now = ZNet.instance.GetTime().Ticks;
        // Backdates the crack start so the minute-long timer already shows the elapsed part. For
        // seconds = 20 the start is 40 s in the past, so progress reads 40/60 and 20 s remain.
        // Values above 60 clamp to a start of now.
        long crack = seconds < 0f ? now : now - (long)((CrackTime - Mathf.Clamp(seconds, 0f, CrackTime)) * 1e7);
        // A dome already cracking whose start is at or before the new one is at least as far
        // along, so it is left alone. A missing key reads as now.
        if (state == StateCracking && zdo.GetLong(KeyCrack, now) <= crack) return;
        // Takes ownership so the ZDO writes below are accepted from this client.
        zdo.SetOwner(ZDOMan.GetSessionID());
        zdo.Set(KeyState, StateCracking);
        zdo.Set(KeyCrack, crack);
    }

    private void Update()
    {
        ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
        if (zdo == null) return;
        if (!pendingChecked)
        {
            pendingChecked = true;
            // Runs once, on the first frame with a valid ZDO, and passes this sphere to
            // NjordFrost.
            NjordFrost.CheckPending(this);
        }
        if (Time.time >= nextPoll)
        {
            // State is polled every 0.5 s and the shell tinted every 0.1 s, both on Time.time,
            // which keeps per-frame work low.
            nextPoll = Time.time + 0.5f;
            Poll(zdo);
        }
        if (shell != null && Time.time >= nextTint)
        {
            nextTint = Time.time + 0.1f;
            UpdateShell(zdo);
        }
    }

    private void Poll(ZDO zdo)
    {
        int state = zdo.GetInt(KeyState, StateActive);
        // Show runs only when the stored state differs from the one last shown, so a state change
        // made by any client reaches every client on its next poll.
        if (state != shown) Show(state);
        double born = zdo.GetLong(KeyBorn, 0L) / 1e7;
        if (state == StateSteam)
        {
            // The crack time marks when cracking began. Steam starts 60 s later, so the object is
            // removed 3660 s after the crack time, an hour after turning to steam. Only the owner
            // destroys it.
            if (view.IsOwner() && Now - zdo.GetLong(KeyCrack, 0L) / 1e7 > SteamLife + 60d)
                ZNetScene.instance.Destroy(gameObject);
            return;
        }
        if (!grown)
        {
            GrowPillars(Now - born);
            // Once the pillars reach full height, growth stops being recomputed on later polls.
            grown = Now - born >= GrowTime;
        }
        if (state == StateCracking)
        {
            // Progress is the seconds since the crack time divided by 60: 0 at the start and 1
            // when the minute is up.
            double progress = (Now - zdo.GetLong(KeyCrack, 0L) / 1e7) / CrackTime;
            SetCracks((float)Mathf.Clamp01((float)progress));
            // Only the owner writes the steam state. Other clients pick it up from the ZDO on
            // their next poll.
            if (progress >= 1d && view.IsOwner()) zdo.Set(KeyState, StateSteam);
        }
    }

    private void Show(int state)
    {
        int old = shown;
        shown = state;
        // True for both active and cracking, the two states in which the ice stands.
        bool wasSphere = state != StateSteam;
        if (wasSphere && !dome)
        {
            dome = true;
            // The dome flag keeps AddDome and RemoveDome paired, so each registration with
            // WaterHoles happens once per change of state.
            WaterHoles.AddDome(this, transform.position, radius);
        }
        else if (!wasSphere && dome)
        {
            dome = false;
            WaterHoles.RemoveDome(this);
        }
        if (box != null) box.enabled = state != StateActive;
        if (state == StateActive)
        {
            // Clearing the cached tier forces SetCracks to apply tier 0 even if that tier was
            // already recorded.
            crackTier = -1;
            SetCracks(0f);
        }
        // Ice is built only when none exists and the game is not headless.
        if (wasSphere && root == null && !Plugin.Headless) Build();
        // A dome moving from steam back to a standing state, as after a fresh Raise, plays a blast
        // sound.
        if (state != StateSteam && old == StateSteam)
            RuneSound.Play(NorseDemigods.Resources.SfxWaveExplosion, transform.position, 0.8f, 1f, 80f);
        // Only a live change from cracking to steam shatters the ice with shards and sound. Any
        // other arrival at steam with ice present removes it silently.
        if (state == StateSteam && old == StateCracking)
        {
            Collapse();
        }
        else if (state == StateSteam && root != null)
        {
            Destroy(root);
            root = null;
            pillars.Clear();
        }
        // Steam shows in both the cracking and steam states.
        SetSteam(state != StateActive && !Plugin.Headless);
    }

    /// <summary>Builds the ice: the shell and the ring of pillars around it.</summary>
    private void Build()
    {
        // The ice root is a separate scene object, not a child of this one, which is why OnDestroy
        // must destroy it explicitly.
        root = new GameObject("frost_sphere_ice");
        root.transform.position = transform.position;
        BuildSphere();
        shell = new GameObject("frost_shell");
        shell.transform.SetParent(root.transform, false);
        // The shell mesh is a unit sphere, so scaling by the radius sets its size.
        shell.transform.localScale = Vector3.one * radius;
        if (shellMesh != null) Destroy(shellMesh);
        grown = false;
        tinted = false;
        shellMesh = new Mesh { name = "frost_shell" };
        // The mesh is marked dynamic because UpdateShell rewrites its vertex colours every tint.
        shellMesh.MarkDynamic();
        shellMesh.vertices = sphereVertices;
        shellMesh.uv = sphereUvs;
        shellMesh.triangles = sphereTriangles;
        shellMesh.RecalculateBounds();
        tints = new Color32[sphereVertices.Length];
        shell.AddComponent<MeshFilter>().sharedMesh = shellMesh;
        shellRenderer = shell.AddComponent<MeshRenderer>();
        shellRenderer.sharedMaterial = ShellMaterial();
        shellRenderer.shadowCastingMode = ShadowCastingMode.Off;
        shellRenderer.receiveShadows = false;
        // Seeded from the position hash, so a given position always yields the same pillar layout.
        System.Random rng = new System.Random(transform.position.GetHashCode());
        // Roughly one pillar per 6 m of circumference, clamped to 12 to 48. A radius of 20 gives
        // 2π·20/6 ≈ 20.9, so 21 pillars. A radius of 5 gives 5, so it is raised to 12.
        int count = Mathf.Clamp(Mathf.RoundToInt(2f * Mathf.PI * radius / 6f), 12, 48);
        float sea = NjordWave.SeaLevel(transform.position);
        for (int i = 0; i < count; ++i)
        {
            // Each pillar sits at its own even step round the circle, shifted forward by up to
            // half a step.
            float angle = (i + (float)rng.NextDouble() * 0.5f) * 2f * Mathf.PI / count;
            Vector3 stand = transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (radius * 0.97f);
            stand.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(stand) : stand.y;
            GameObject body = new GameObject("frost_pillar");
            body.transform.SetParent(root.transform, false);
            // The base is sunk 0.5 below the ground, and that 0.5 is added back into the height
            // below.
            body.transform.position = stand - Vector3.up * 0.5f;
            body.transform.rotation = Quaternion.Euler(
                (float)rng.NextDouble() * 12f - 6f, (float)rng.NextDouble() * 360f, (float)rng.NextDouble() * 12f - 6f);
            float thick = 2f + (float)rng.NextDouble() * 1.8f;
            // The top is the higher of 2 to 6 above sea level and 8 to 12 above the ground, so the
            // pillars stand clear of water as well as of land.
            float top = Mathf.Max(sea + 2f + (float)rng.NextDouble() * 4f, stand.y + 8f + (float)rng.NextDouble() * 4f);
            Pillar pillar = new Pillar {
                Body = body.transform,
                Height = top - stand.y + 0.5f,
                Delay = (float)rng.NextDouble() * 0.45f
            };
            // Starts almost flat. GrowPillars raises the y scale toward Height, and since the mesh
            // is one unit tall that scale is the height in metres.
            body.transform.localScale = new Vector3(thick, 0.01f, thick);
            body.AddComponent<MeshFilter>().sharedMesh = PillarMesh();
            pillar.Renderer = body.AddComponent<MeshRenderer>();
            pillar.Renderer.sharedMaterial = IceMaterial(0);
            pillar.Renderer.shadowCastingMode = ShadowCastingMode.Off;
            pillars.Add(pillar);
        }
    }

    /// <summary>Grows the pillars of a newly raised sphere towards their full height.</summary>
    private void GrowPillars(double age)
    {
        foreach (Pillar pillar in pillars)
        {
            // Each pillar grows over 0.55 of GrowTime after its delay. The largest delay, 0.45,
            // plus 0.55 is exactly 1, so every pillar is full at 45 s.
            float t = Mathf.Clamp01(((float)age / GrowTime - pillar.Delay) / 0.55f);
            Vector3 scale = pillar.Body.localScale;
            // Ease-out curve 1 − (1 − t)². With a delay of 0.2 at 22.5 s, t = (0.5 − 0.2)/0.55 ≈
            // 0.545, so the pillar is at about 79% of its height. The floor of 0.01 keeps the
            // scale non-zero.
            scale.y = Mathf.Max(0.01f, pillar.Height * (1f - (1f - t) * (1f - t)));
            pillar.Body.localScale = scale;
        }
    }

    private void SetCracks(float progress)
    {
        // Progress 0 gives tier 0, up to 1/3 gives tier 1, up to 2/3 gives tier 2, and above that
        // tier 3.
        int tier = Mathf.Clamp(Mathf.CeilToInt(progress * 3f), 0, 3);
        // Materials are swapped and the sound played only when the tier changes.
        if (tier == crackTier) return;
        crackTier = tier;
        foreach (Pillar pillar in pillars) pillar.Renderer.sharedMaterial = IceMaterial(tier);
        if (tier > 0) RuneSound.Play(NorseDemigods.Resources.SfxImpact3, transform.position, 0.8f, 0.6f, 90f);
    }

    /// <summary>
    /// Turns the shell slowly and tints its vertices by how they meet the line of sight:
    /// faint where the surface faces the camera, denser towards the rim, and fading out as
    /// the sphere cracks.
    /// </summary>
    private void UpdateShell(ZDO zdo)
    {
        Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
        // The first tint always runs so the shell gets vertex colours. After that an unseen shell
        // is skipped.
        if (cam == null || (tinted && !shellRenderer.isVisible)) return;
        tinted = true;
        float fade = 1f;
        if (zdo.GetInt(KeyState, StateActive) == StateCracking)
            fade = 1f - Mathf.Clamp01((float)((Now - zdo.GetLong(KeyCrack, 0L) / 1e7) / CrackTime));
        // Turns at 1.5 degrees per second about a tilted axis.
        shell.transform.rotation = Quaternion.AngleAxis(Time.time * 1.5f, new Vector3(0.25f, 1f, 0.1f).normalized);
        Vector3 pos = shell.transform.position;
        Quaternion rot = shell.transform.rotation;
        Vector3 eye = cam.position;
        for (int i = 0; i < sphereVertices.Length; ++i)
        {
            // A unit vertex rotated into world space is also the surface normal at that point.
            Vector3 dir = rot * sphereVertices[i];
            Vector3 toEye = (eye - (pos + dir * radius)).normalized;
            // Zero where the surface faces the eye head-on and 1 at the silhouette.
            float facing = 1f - Mathf.Abs(Vector3.Dot(dir, toEye));
            // Cubing keeps the shell faint except near the rim. A facing of 0.5 gives 0.03 + 0.57
            // × 0.125 ≈ 0.10, an alpha of 25 out of 255.
            float alpha = Mathf.Lerp(0.03f, 0.6f, facing * facing * facing) * fade;
            tints[i] = new Color32(255, 255, 255, (byte)Mathf.Clamp(alpha * 255f, 0f, 255f));
        }
        shellMesh.colors32 = tints;
    }

    /// <summary>The cracked sphere shatters: every third pillar bursts into shards and the ice is removed.</summary>
    private void Collapse()
    {
        if (root == null) return;
        // Pillars at indices 0, 3, 6 and so on burst, so 21 pillars give 7 bursts. The bounds are
        // read before the root is destroyed.
        for (int i = 0; i < pillars.Count; i += 3)
            if (pillars[i].Renderer != null) IceShards.Burst(pillars[i].Renderer.bounds, IceMaterial(3));
        RuneSound.Play(NorseDemigods.Resources.SfxWaveExplosion, transform.position, 1f, 0.8f, 120f);
        RuneSound.Play(NorseDemigods.Resources.SfxHeavyImpact, transform.position, 1f, 0.7f, 120f);
        Destroy(root);
        root = null;
        pillars.Clear();
    }

    /// <summary>The steam column shown while the sphere is no longer intact.</summary>
    private void SetSteam(bool on)
    {
        if (on && steam == null)
        {
            GameObject emitter = new GameObject("frost_steam");
            // Kept inactive while it is set up, so the particle system begins only once these
            // settings are in place.
            emitter.SetActive(false);
            emitter.transform.SetParent(transform, false);
            emitter.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            ParticleSystem system = emitter.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = system.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(2f, 3.5f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.4f, 1.3f);
            main.startSize = new ParticleSystem.MinMaxCurve(1f, 2.4f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.75f, 0.92f, 1f, 0.45f), new Color(1f, 1f, 1f, 0.6f));
            // World simulation space leaves emitted particles where they were released instead of
            // moving with the emitter.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 120;
            ParticleSystem.EmissionModule emission = system.emission;
            emission.rateOverTime = 28f;
            ParticleSystem.ShapeModule shape = system.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 1.6f;
            Renderer render = emitter.GetComponent<ParticleSystemRenderer>();
            render.sharedMaterial = DustCloud.PuffMaterial;
            render.shadowCastingMode = ShadowCastingMode.Off;
            emitter.SetActive(true);
            steam = system;
        }
        else if (!on && steam != null)
        {
            Destroy(steam.gameObject);
            steam = null;
        }
    }

    private void OnDestroy()
    {
        // Called unconditionally so no dome stays registered with WaterHoles after the object is
        // gone. The shell mesh was created at runtime, so it is destroyed here as well.
        WaterHoles.RemoveDome(this);
        if (root != null) Destroy(root);
        if (shellMesh != null) Destroy(shellMesh);
    }

    public string GetHoverName()
    {
        return Loc.T("lad_frost_vapour");
    }

    public float GetHoverOffset()
    {
        return 0f;
    }

    public string GetHoverText()
    {
        // An intact dome shows no hover text.
        if (shown == StateActive) return "";
        Player player = Player.m_localPlayer;
        if (player != null && NjordCane.HasCane(player) && Plugin.IsGod(player, "Njord"))
            return Localization.instance.Localize("$lad_frost_vapour\n[<color=yellow><b>$KEY_Use</b></color>] $lad_frost_take");
        return Loc.T("lad_frost_vapour");
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Rejects held presses, intact domes and any user other than the local player.
        if (hold || shown == StateActive || !(user is Player player) || player != Player.m_localPlayer) return false;
        if (!NjordCane.HasCane(player) || !Plugin.IsGod(player, "Njord"))
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("lad_frost_cane_only"));
            return false;
        }
        NjordFrost.Restore(player, this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    /// <summary>Latitude-longitude sphere triangulation used by the shell.</summary>
    private static void BuildSphere()
    {
        // Built once and shared by every sphere.
        if (sphereVertices != null) return;
        int rings = 20, cols = 32;
        // Each ring repeats its first column at the end, so u runs from 0 to 1 across the seam: 21
        // × 33 = 693 vertices.
        sphereVertices = new Vector3[(cols + 1) * (rings + 1)];
        sphereUvs = new Vector2[sphereVertices.Length];
        int stride = cols + 1;
        for (int r = 0; r <= rings; ++r)
        {
            float phi = r * Mathf.PI / rings;
            for (int c = 0; c <= cols; ++c)
            {
                float theta = c * 2f * Mathf.PI / cols;
                sphereVertices[r * stride + c] = new Vector3(
                    Mathf.Sin(phi) * Mathf.Cos(theta), Mathf.Cos(phi), Mathf.Sin(phi) * Mathf.Sin(theta));
                sphereUvs[r * stride + c] = new Vector2(c / (float)cols, r / (float)rings);
            }
        }
        // Two triangles per quad: 32 × 20 × 6 = 3840 indices.
        sphereTriangles = new int[cols * rings * 6];
        int tri = 0;
        for (int r = 0; r < rings; ++r)
        {
            for (int c = 0; c < cols; ++c)
            {
                int q = r * stride + c;
                sphereTriangles[tri++] = q; sphereTriangles[tri++] = q + 1; sphereTriangles[tri++] = q + stride;
                sphereTriangles[tri++] = q + 1; sphereTriangles[tri++] = q + stride + 1; sphereTriangles[tri++] = q + stride;
            }
        }
    }

    /// <summary>
    /// The pillar mesh: a six-sided column of unit height tapering from a wide base to a
    /// near point, its upper rings slightly uneven.
    /// </summary>
    private static Mesh PillarMesh()
    {
        // Built once and shared by every pillar.
        if (pillarMesh != null) return pillarMesh;
        float[] heights = { 0f, 0.45f, 0.8f, 1f };
        float[] radii = { 0.5f, 0.42f, 0.30f, 0.06f };
        const int sides = 6;
        List<Vector3> vertices = new List<Vector3>();
        List<Vector2> uvs = new List<Vector2>();
        List<Color32> colors = new List<Color32>();
        List<int> triangles = new List<int>();
        for (int r = 0; r < heights.Length; ++r)
        {
            for (int s = 0; s <= sides; ++s)
            {
                float angle = s * 2f * Mathf.PI / sides;
                // Even sides bulge by 12% and odd sides pinch by 8%, with the base ring left
                // round. The s % sides term makes the seam vertex at s = 6 match s = 0.
                float wiggle = 1f + (s % sides % 2 == 0 ? 0.12f : -0.08f) * (r == 0 ? 0f : 1f);
                vertices.Add(new Vector3(
                    Mathf.Cos(angle) * radii[r] * wiggle, heights[r], Mathf.Sin(angle) * radii[r] * wiggle));
                uvs.Add(new Vector2(s / (float)sides, heights[r]));
                colors.Add(new Color32(255, 255, 255, 235));
            }
        }
        // Four rings of 7 vertices, joined into 18 side quads. The column has no end caps.
        int stride = sides + 1;
        for (int r = 0; r < heights.Length - 1; ++r)
        {
            for (int s = 0; s < sides; ++s)
            {
                int q = r * stride + s;
                triangles.AddRange(new[] { q, q + stride, q + 1, q + 1, q + stride, q + stride + 1 });
            }
        }
        pillarMesh = new Mesh { name = "frost_pillar" };
        pillarMesh.SetVertices(vertices);
        pillarMesh.SetUVs(0, uvs);
        pillarMesh.SetColors(colors);
        pillarMesh.SetTriangles(triangles, 0);
        pillarMesh.RecalculateBounds();
        return pillarMesh;
    }

    /// <summary>The shared material of the frost shell.</summary>
    private static Material ShellMaterial()
    {
        if (shellMaterial == null)
            shellMaterial = new Material(Combat.LineMaterial) { mainTexture = ShellTexture() };
        return shellMaterial;
    }

    /// <summary>
    /// The shell texture: swirling veins of pale ice over a deeper blue, with bright
    /// edges along the veins.
    /// </summary>
    private static Texture2D ShellTexture()
    {
        Texture2D texture = new Texture2D(512, 256, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat, name = "frost_shell" };
        Color[] pixels = new Color[512 * 256];
        Color depth = new Color(0.10f, 0.55f, 0.75f);
        Color vein = new Color(0.55f, 0.92f, 0.98f);
        for (int row = 0; row < 256; ++row)
        {
            // Rows span 0 to π and columns 0 to 2π, following the latitude and longitude of the
            // sphere UVs.
            float v = Mathf.PI * row / 256f;
            for (int col = 0; col < 512; ++col)
            {
                float u = 2f * Mathf.PI * col / 512f;
                float waves = Mathf.Sin(2f * u + 7f * v + 1.4f * Mathf.Sin(u + 3f * v));
                float fine = Mathf.Sin(6f * u + 19f * v + 2f * waves);
                float t = Mathf.Clamp01(0.5f + 0.35f * waves + 0.2f * fine);
                // Raising to the eighth power keeps the bright edge only where the sine is near
                // zero, giving thin lines.
                float rim = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Abs(Mathf.Sin(3f * u + 11f * v + waves * 1.6f))), 8f);
                Color c = Color.Lerp(Color.Lerp(depth, vein, t), Color.white, Mathf.Clamp01(t * 0.5f + rim));
                // Alpha ranges from 0.5 to 1, so the deep parts stay half see-through.
                c.a = 0.5f + 0.5f * Mathf.Clamp01(t + rim);
                pixels[row * 512 + col] = c;
            }
        }
        texture.SetPixels(pixels);
        texture.Apply(true);
        return texture;
    }

    /// <summary>
    /// One cached material per crack tier, so tier must be 0 to 3.
    /// </summary>
    private static Material IceMaterial(int tier)
    {
        if (iceMaterials[tier] == null)
            iceMaterials[tier] = new Material(Combat.LineMaterial)
            {
                mainTexture = IceTexture(tier), enableInstancing = true
            };
        return iceMaterials[tier];
    }

    /// <summary>
    /// The pillar ice: pale blue with a gentle drift, crossed by narrow dark cracks that
    /// grow more numerous with each crack tier.
    /// </summary>
    private static Texture2D IceTexture(int tier)
    {
        Texture2D texture = new Texture2D(256, 256, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat, name = "frost_ice" };
        Color[] pixels = new Color[256 * 256];
        Color top = new Color(0.25f, 0.68f, 0.85f);
        Color bottom = new Color(0.82f, 0.97f, 1f);
        for (int row = 0; row < 256; ++row)
            for (int col = 0; col < 256; ++col)
            {
                float u = 2f * Mathf.PI * col / 256f;
                float v = 2f * Mathf.PI * row / 256f;
                float drift = 0.5f + 0.30f * Mathf.Sin(2f * u + 3f * Mathf.Sin(v)) + 0.20f * Mathf.Sin(5f * u + 2f * v);
                pixels[row * 256 + col] = Color.Lerp(top, bottom, Mathf.Clamp01(drift));
            }
        // A fixed seed for every tier makes the random sequence identical, so tier 2's 32 veins
        // begin with tier 1's 16 and the cracks only add up from tier to tier.
        System.Random rng = new System.Random(7);
        int veins = tier * 16;
        for (int i = 0; i < veins; ++i)
        {
            float x = (float)rng.NextDouble() * 256f, y = (float)rng.NextDouble() * 256f;
            float heading = (float)rng.NextDouble() * Mathf.PI * 2f;
            // Each vein walks 40 to 159 one-pixel steps, turning by up to ±0.35 radians per step.
            int steps = 40 + rng.Next(120);
            for (int s = 0; s < steps; ++s)
            {
                heading += ((float)rng.NextDouble() - 0.5f) * 0.7f;
                x += Mathf.Cos(heading);
                y += Mathf.Sin(heading);
                // The double modulo wraps negative coordinates back into 0 to 255, matching the
                // repeat wrap mode.
                int px = ((int)x % 256 + 256) % 256, py = ((int)y % 256 + 256) % 256;
                pixels[py * 256 + px] = new Color(0.05f, 0.18f, 0.3f);
                // The second pixel, wrapped to the right, makes each vein two pixels wide.
                pixels[py * 256 + (px + 1) % 256] = new Color(0.10f, 0.28f, 0.42f);
            }
        }
        texture.SetPixels(pixels);
        texture.Apply(true);
        return texture;
    }

    private class Pillar
    {
        public Transform Body;
        public MeshRenderer Renderer;
        /// <summary>
        /// The final y scale, which is the height in metres because the mesh is one unit tall.
        /// </summary>
        public float Height;
        /// <summary>
        /// A fraction of GrowTime to wait before rising.
        /// </summary>
        public float Delay;
    }

    /// <summary>
    /// ZDO keys hashed with GetStableHashCode, which gives the same key on every client.
    /// </summary>
    private static readonly int KeyState = "opt_frost_state".GetStableHashCode();
    private const int StateActive = 0;
    private const int StateCracking = 1;
    private const int StateSteam = 2;
    private static readonly int KeyBorn = "opt_frost_born".GetStableHashCode();
    private static readonly int KeyCrack = "opt_frost_crack".GetStableHashCode();
    /// <summary>
    /// Seconds from the crack start to the steam state.
    /// </summary>
    private const float CrackTime = 60f;
    /// <summary>How long the pillars take to reach full height after the sphere is raised.</summary>
    private const float GrowTime = 45f;
    /// <summary>
    /// Seconds the steam column stands before the owner removes it.
    /// </summary>
    private const float SteamLife = 3600f;
    private const int Columns = 32;
    private const int Rows = 20;

    private static Vector3[] sphereVertices;
    private static Vector2[] sphereUvs;
    private static int[] sphereTriangles;
    private static Mesh pillarMesh;
    private static Material shellMaterial;
    private static readonly Material[] iceMaterials = new Material[4];

    private ZNetView view;
    private BoxCollider box;
    private float radius;
    private bool dome;
    private GameObject root, shell;
    private Mesh shellMesh;
    private Color32[] tints;
    private ParticleSystem steam;
    /// <summary>
    /// A value of -1 means nothing shown yet, so the first poll and the first SetCracks always
    /// apply.
    /// </summary>
    private int shown = -1, crackTier = -1;
    private float nextPoll, nextTint;
    private readonly List<Pillar> pillars = new List<Pillar>();
    private bool pendingChecked, grown, tinted;
    private MeshRenderer shellRenderer;
}
