/*
 * Keeps one networked ice dome in step across clients. Its state, birth time, crack start and
 * hand-broken flag live in the ZDO, and every client polls them to build or tear down its own
 * visuals. Raise resets the ZDO to a fresh dome, BeginBreaking and the static Hasten start the
 * crack clock, and StopBreaking rewinds a crack started by hand. Only the owner moves the state
 * from cracking to steam and later destroys the object. Update polls the state every half second,
 * letting Show react to changes and growth and crack tiers follow elapsed time, and re-tints the
 * shell every tenth of a second. Meshes, textures and materials are built once and shared by all
 * instances.
 */
using System;
using System.Collections.Generic;
using NorseDemigods;
using UnityEngine;

namespace LoreAccurateDemigods
{
    // An ice sphere ringed by pillars, with its shadow kept as a dome in the water
    // (WaterHoles.AddDome). Once cracking starts it holds for sixty seconds, then collapses
    // into steam that lingers for an hour before the object removes itself.
    internal class FrostSphere : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Synced state values; an unset ZDO reads as StateActive, and Show treats both Active and
        /// Cracking as solid ice.
        /// </summary>
        private const int StateActive = 0, StateCracking = 1, StateSteam = 2;
        private const float CrackTime = 60f;
        private const float GrowTime = 45f;
        const float SteamLife = 3600f;
        /// <summary>
        /// Longitude and latitude steps of the shared sphere mesh, giving 33 by 21 vertices with a
        /// duplicated seam column.
        /// </summary>
        private const int Columns = 32, Rows = 20;
        /// <summary>
        /// ZDO keys; KeyBorn and KeyCrack hold ZNet time in ticks, which readers divide by 1e7 to
        /// get seconds.
        /// </summary>
        private static readonly int KeyState = "opt_frost_state".GetStableHashCode();
        private static readonly int KeyBorn = "opt_frost_born".GetStableHashCode();
        private static readonly int KeyCrack = "opt_frost_crack".GetStableHashCode();
        private static readonly int KeyManual = "opt_frost_manual".GetStableHashCode();

        private ZNetView view;
        private BoxCollider box;
        float radius;
        bool dome;
        private GameObject root;
        private GameObject shell;
        private Mesh shellMesh;
        private Color32[] tints;
        private ParticleSystem steam;
        /// <summary>
        /// -1 matches no state, so the first Poll always runs Show.
        /// </summary>
        private int shown = -1;
        bool steamFaint;
        /// <summary>
        /// Last applied crack tier; SetCracks does nothing while the tier is unchanged.
        /// </summary>
        int crackTier;
        float nextPoll;
        float nextTint;
        /// <summary>
        /// Makes NjordFrost.CheckPending run once, on the first Update that has a valid ZDO.
        /// </summary>
        bool pendingChecked;
        /// <summary>
        /// Set once the pillars reach full height so Poll stops rescaling them; Build and Raise
        /// clear it again.
        /// </summary>
        bool grown;
        /// <summary>
        /// False until the shell has been tinted once, so a new shell gets colours even before it
        /// is reported visible.
        /// </summary>
        bool tinted;
        readonly List<Pillar> pillars = new List<Pillar>();

        /// <summary>
        /// Unit-sphere geometry built once by BuildSphere; every shell mesh uses these arrays, and
        /// UpdateShell reads the vertices as normals.
        /// </summary>
        static Vector3[] sphereVertices;
        static Vector2[] sphereUvs;
        static int[] sphereTriangles;
        static Mesh pillarMesh;
        /// <summary>
        /// One cached material per crack tier, indexed 0 to 3.
        /// </summary>
        static readonly Material[] iceMaterials = new Material[4];
        static Material shellMaterial;
        MeshRenderer shellRenderer;

        /// <summary>
        /// ZDOID.None when the view or its ZDO is missing.
        /// </summary>
        public ZDOID Id => view != null && view.GetZDO() != null ? view.GetZDO().m_uid : ZDOID.None;
        /// <summary>
        /// Current network time in seconds (ticks are 100 ns, hence 1e7), or 0 without a ZNet
        /// instance.
        /// </summary>
        static double Now { get { return ZNet.instance != null ? ZNet.instance.GetTime().Ticks / 1e7 : 0.0; } }

        private void Awake()
        {
            view = GetComponent<ZNetView>();
            box = GetComponent<BoxCollider>();
            // Stays off until the first Show enables it.
            box.enabled = false;
            radius = Plugin.CaneDomeRadius.Value;
        }

        // Resets the synced state to a freshly standing sphere.
        public void Raise()
        {
            ZDO zdo = view != null ? view.GetZDO() : null;
            if (zdo == null)
                return;
            // Claims ownership before writing so this client's values are the ones kept.
            view.ClaimOwnership();
            zdo.Set(KeyState, StateActive);
            // Restarting the birth time makes the pillars grow again from the ground.
            zdo.Set(KeyBorn, ZNet.instance.GetTime().Ticks);
            zdo.Set(KeyCrack, 0L);
            zdo.Set(KeyManual, false);
            // Forces Show on the next Poll and resumes growth, even if the synced state was
            // already Active.
            shown = -1;
            grown = false;
        }

        // Starts the crack clock at once by hand; StopBreaking undoes a hand-started crack.
        public void BeginBreaking()
        {
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            // Only a standing sphere can be broken; cracking or steaming ice is left as it is.
            if (zdo == null || zdo.GetInt(KeyState, StateActive) != StateActive)
                return;
            view.ClaimOwnership();
            // A negative value sets the crack start to now, so the full sixty seconds remain.
            Hasten(zdo, -1f);
            zdo.Set(KeyManual, true);
            // Zero makes the next Update poll at once rather than up to half a second later.
            nextPoll = 0f;
        }

        public void StopBreaking()
        {
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            // Only a crack started by hand is undone; one started through Hasten alone leaves the
            // manual flag false and goes on.
            if (zdo == null || zdo.GetInt(KeyState, StateActive) != StateCracking
                || !zdo.GetBool(KeyManual, false))
                return;
            view.ClaimOwnership();
            zdo.Set(KeyState, StateActive);
            zdo.Set(KeyCrack, 0L);
            zdo.Set(KeyManual, false);
            nextPoll = 0f;
        }

        bool BrokenByHand()
        {
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            return zdo != null && zdo.GetBool(KeyManual, false);
        }

        public static bool IsCracking(ZDO zdo)
        {
            // Static so callers can test a ZDO without a FrostSphere instance.
            return zdo.GetInt(KeyState, StateActive) == StateCracking;
        }

        // Starts or advances the crack clock so that `seconds` are left (the full minute if negative).
        // Only forwards; a sphere already closer to collapse keeps what it had.
        public static void Hasten(ZDO zdo, float seconds)
        {
            int state = zdo.GetInt(KeyState, StateActive);
            if (state == StateSteam)
                return;
            long now = ZNet.instance.GetTime().Ticks;
            // target is the crack start that leaves `seconds` to go: for 20 it is now minus 40 s
            // of ticks, so Poll's elapsed reads 40/60 and collapse comes 20 s later; values above
            // sixty clamp to a start of now.
            long target = seconds < 0f
                ? now
                : now - (long)((CrackTime - Mathf.Clamp(seconds, 0f, CrackTime)) * 1e7);
            // An earlier or equal start is already at least as close to collapse, so it stays.
            if (state == StateCracking && zdo.GetLong(KeyCrack, now) <= target)
                return;
            // Takes ownership through the session id because this static method has no ZNetView to
            // claim through.
            zdo.SetOwner(ZDOMan.GetSessionID());
            zdo.Set(KeyState, StateCracking);
            zdo.Set(KeyCrack, target);
        }

        private void Update()
        {
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null)
                return;
            if (!pendingChecked)
            {
                pendingChecked = true;
                NjordFrost.CheckPending(this);
            }
            if (Time.time >= nextPoll)
            {
                // State checks run twice a second; shell tinting below runs ten times a second and
                // only while a shell exists.
                nextPoll = Time.time + 0.5f;
                Poll(zdo);
            }
            if (shell != null && Time.time >= nextTint)
            {
                nextTint = Time.time + 0.1f;
                UpdateShell(zdo);
            }
        }

        // Everyone follows the synced state: the dome and the collider, growth, the
        // cracking, the steam after, and the owner's removal once the steam is spent.
        private void Poll(ZDO zdo)
        {
            int state = zdo.GetInt(KeyState, StateActive);
            if (state != shown)
                Show(state);
            // Birth time in seconds; an unset value of 0 makes the age huge, so pillars jump
            // straight to full height.
            double born = zdo.GetLong(KeyBorn, 0L) / 1e7;
            if (state == StateSteam)
            {
                // Steam begins once the sixty-second crack clock runs out, so the owner removes
                // the object 3660 s after the crack start, about an hour after the collapse.
                if (view.IsOwner() && Now - zdo.GetLong(KeyCrack, 0L) / 1e7 > SteamLife + CrackTime)
                    ZNetScene.instance.Destroy(gameObject);
                return;
            }
            if (!grown)
            {
                // Build creates pillars at near-zero height, so this also brings a freshly built
                // dome up to its real age.
                GrowPillars(Now - born);
                grown = Now - born >= GrowTime;
            }
            if (state == StateCracking)
            {
                // Fraction of the crack clock gone: 30 s after the crack start gives 0.5 and tier
                // 2; it can pass 1 before the owner's poll writes the steam state.
                double elapsed = (Now - zdo.GetLong(KeyCrack, 0L) / 1e7) / CrackTime;
                SetCracks(Mathf.Clamp01((float)elapsed));
                // Only the owner writes the state; other clients keep showing the top crack tier
                // until the change reaches them.
                if (elapsed >= 1.0 && view.IsOwner())
                    zdo.Set(KeyState, StateSteam);
            }
        }

        private void Show(int state)
        {
            // previous lets the steps below tell a restore from steam and a collapse from cracking
            // apart from a first appearance.
            int previous = shown;
            shown = state;
            bool solid = state != StateSteam;
            // The water dome is registered while the ice is solid and removed once it turns to
            // steam; the dome flag keeps either call from repeating.
            if (solid && !dome)
            {
                dome = true;
                WaterHoles.AddDome(this, transform.position, radius);
            }
            else if (!solid && dome)
            {
                dome = false;
                WaterHoles.RemoveDome(this);
            }
            // The collider is enabled in every state, steam included, so the object can be hovered
            // and used throughout.
            if (box != null)
                box.enabled = true;
            if (state == StateActive)
            {
                // -1 forces SetCracks to reapply tier-0 ice, undoing the cracked look after
                // StopBreaking or Raise.
                crackTier = -1;
                SetCracks(0f);
            }
            // Headless instances never build visuals, and a rebuild happens only when no ice
            // exists, such as after steam is restored.
            if (solid && root == null && !Plugin.Headless)
                Build();
            // Plays when the state leaves steam, that is, when steam is restored to ice.
            if (state != StateSteam && previous == StateSteam)
                RuneSound.Play(NorseDemigods.Resources.SfxWaveExplosion, transform.position, 0.8f, 1f, 80f);
            // Only ice seen cracking gets the shard burst; a sphere first seen as steam just has
            // any ice removed quietly.
            if (state == StateSteam && previous == StateCracking)
                Collapse();
            else if (state == StateSteam && root != null)
            {
                Destroy(root);
                root = null;
                pillars.Clear();
            }
            // Steam runs in every state on non-headless clients; it is faint only while the sphere
            // stands active.
            SetSteam(!Plugin.Headless, state == StateActive);
        }

        void Build()
        {
            root = new GameObject("frost_sphere_ice");
            root.transform.position = transform.position;
            // One shared unit sphere mesh scaled to the radius, its vertex colours re-tinted
            // every 0.1s from the camera's position (UpdateShell).
            BuildSphere();
            shell = new GameObject("frost_shell");
            shell.transform.SetParent(root.transform, false);
            shell.transform.localScale = Vector3.one * radius;
            // A shell mesh from an earlier build is freed before the new one replaces it.
            if (shellMesh != null)
                Destroy(shellMesh);
            grown = false;
            tinted = false;
            shellMesh = new Mesh { name = "frost_shell" };
            // Marked dynamic because UpdateShell rewrites its vertex colours several times a
            // second.
            shellMesh.MarkDynamic();
            shellMesh.vertices = sphereVertices;
            shellMesh.uv = sphereUvs;
            shellMesh.triangles = sphereTriangles;
            shellMesh.RecalculateBounds();
            // One colour per vertex, reused by every UpdateShell call.
            tints = new Color32[sphereVertices.Length];
            shell.AddComponent<MeshFilter>().sharedMesh = shellMesh;
            shellRenderer = shell.AddComponent<MeshRenderer>();
            shellRenderer.sharedMaterial = ShellMaterial();
            shellRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            shellRenderer.receiveShadows = false;

            // Pillars ring the edge of the dome, each tilted a little at random.
            System.Random rng = new System.Random(transform.position.GetHashCode());
            // Roughly one pillar per six metres of rim: radius 20 gives 2π·20/6 ≈ 20.9, so 21
            // pillars, held between 12 and 48; the position-seeded generator makes the same
            // position yield the same layout.
            int count = Mathf.Clamp(Mathf.RoundToInt(2f * Mathf.PI * radius / 6f), 12, 48);
            float sea = NjordWave.SeaLevel(transform.position);
            for (int i = 0; i < count; i++)
            {
                // Each pillar sits in its own slot of 360/count degrees, pushed forward by up to
                // half a slot so the ring is uneven.
                float angle = (i + (float)rng.NextDouble() * 0.5f) * Mathf.PI * 2f / count;
                Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                // 0.97 of the radius keeps the pillars just inside the dome's edge.
                Vector3 at = transform.position + outward * (radius * 0.97f);
                at.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : at.y;
                GameObject go = new GameObject("frost_pillar");
                go.transform.SetParent(root.transform, false);
                // The base is sunk half a metre, which Height adds back below.
                go.transform.position = at - Vector3.up * 0.5f;
                go.transform.rotation = Quaternion.Euler((float)rng.NextDouble() * 12f - 6f,
                    (float)rng.NextDouble() * 360f, (float)rng.NextDouble() * 12f - 6f);
                // Diameter between 2 and 3.8 m, since the pillar mesh is one unit across at its
                // base.
                float d = 2f + (float)rng.NextDouble() * 1.8f;
                // Half a metre below ground, rising at least two metres above the sea and eight above the ground.
                float top = Mathf.Max(sea + 2f + (float)rng.NextDouble() * 4f,
                    at.y + 8f + (float)rng.NextDouble() * 4f);
                // The pillar mesh runs from y 0 to 1, so Height is the full y scale from the sunk
                // base to the top; Delay is a fraction of GrowTime, at most 0.45.
                Pillar pillar = new Pillar { Body = go.transform, Height = top - at.y + 0.5f,
                    Delay = (float)rng.NextDouble() * 0.45f };
                // Starts almost flat; GrowPillars raises the y scale over time.
                go.transform.localScale = new Vector3(d, 0.01f, d);
                go.AddComponent<MeshFilter>().sharedMesh = PillarMesh();
                pillar.Renderer = go.AddComponent<MeshRenderer>();
                pillar.Renderer.sharedMaterial = IceMaterial(0);
                pillar.Renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                pillars.Add(pillar);
            }
        }

        // The ice grows out of the ground with an ease-out over its first forty-five seconds.
        void GrowPillars(double age)
        {
            foreach (Pillar pillar in pillars)
            {
                // Each pillar grows over 0.55 of GrowTime after its own delay, so even a delay of
                // 0.45 ends at 45 s; at t = 0.5 the ease-out gives 1 − 0.25, or 75% of the height.
                float t = Mathf.Clamp01(((float)age / GrowTime - pillar.Delay) / 0.55f);
                Vector3 scale = pillar.Body.localScale;
                // The 0.01 floor keeps the scale from reaching zero.
                scale.y = Mathf.Max(0.01f, pillar.Height * (1f - (1f - t) * (1f - t)));
                pillar.Body.localScale = scale;
            }
        }

        // Four tiers over the crack clock; each new tier swaps the pillars' ice for a more
        // fractured one and plays a crack sound.
        void SetCracks(float progress)
        {
            // Progress 0 gives tier 0, anything up to a third gives tier 1, 0.5 gives ceil(1.5) =
            // 2, and tier 3 starts past two thirds.
            int tier = Mathf.Clamp(Mathf.CeilToInt(progress * 3f), 0, 3);
            if (tier == crackTier)
                return;
            crackTier = tier;
            foreach (Pillar pillar in pillars)
                pillar.Renderer.sharedMaterial = IceMaterial(tier);
            // Returning to tier 0 swaps the material back silently.
            if (tier > 0)
                RuneSound.Play(NorseDemigods.Resources.SfxImpact3, transform.position, 0.8f, 0.6f, 90f);
        }

        // The shell turns slowly; each vertex is more opaque the more edge-on it faces the
        // camera, and all of it fades while cracking. Skipped while not visible, after the
        // first tint.
        void UpdateShell(ZDO zdo)
        {
            Transform camera = GameCamera.instance != null ? GameCamera.instance.transform : null;
            // Without a camera nothing is tinted.
            if (camera == null || (tinted && !shellRenderer.isVisible))
                return;
            tinted = true;
            float fade = 1f;
            if (zdo.GetInt(KeyState, StateActive) == StateCracking)
                fade = 1f - Mathf.Clamp01((float)((Now - zdo.GetLong(KeyCrack, 0L) / 1e7) / CrackTime));
            // Spins 1.5 degrees per second of game time about a slightly tilted axis.
            shell.transform.rotation = Quaternion.AngleAxis(Time.time * 1.5f,
                new Vector3(0.25f, 1f, 0.1f).normalized);
            Vector3 center = shell.transform.position;
            Quaternion rot = shell.transform.rotation;
            Vector3 eye = camera.position;
            for (int i = 0; i < sphereVertices.Length; i++)
            {
                // On a unit sphere a vertex is its own normal; rotating it matches the shell's
                // orientation, and scaling by radius below gives its world position.
                Vector3 normal = rot * sphereVertices[i];
                Vector3 toEye = (eye - (center + normal * radius)).normalized;
                // facing is 0 where the surface looks straight at the eye and 1 where it is
                // edge-on; cubing it keeps most of the surface near the floor, so a face-on vertex
                // gets alpha 7 and an edge-on one 153.
                float facing = 1f - Mathf.Abs(Vector3.Dot(normal, toEye));
                float alpha = Mathf.Lerp(0.03f, 0.6f, facing * facing * facing) * fade;
                // Only alpha varies; the colour comes from the texture.
                tints[i] = new Color32(255, 255, 255, (byte)Mathf.Clamp(alpha * 255f, 0f, 255f));
            }
            // Reassigning the array is what uploads the new colours to the mesh.
            shellMesh.colors32 = tints;
        }

        // Every third pillar bursts into shards, the collapse sounds play and the ice is removed.
        void Collapse()
        {
            if (root == null)
                return;
            // Pillars 0, 3, 6 and so on burst, using the most cracked ice material.
            for (int i = 0; i < pillars.Count; i += 3)
                if (pillars[i].Renderer != null)
                    IceShards.Burst(pillars[i].Renderer.bounds, IceMaterial(3));
            RuneSound.Play(NorseDemigods.Resources.SfxWaveExplosion, transform.position, 1f, 0.8f, 120f);
            RuneSound.Play(NorseDemigods.Resources.SfxHeavyImpact, transform.position, 1f, 0.7f, 120f);
            Destroy(root);
            root = null;
            pillars.Clear();
        }

        // Rising steam at the centre; a fainter variant while the sphere stands untouched.
        void SetSteam(bool on, bool faint)
        {
            // Particle settings are fixed when the system is created, so a switch between faint
            // and full rebuilds it.
            if (on && steam != null && steamFaint != faint)
            {
                Destroy(steam.gameObject);
                steam = null;
            }
            steamFaint = faint;
            if (on && steam == null)
            {
                GameObject go = new GameObject("frost_steam");
                // Kept inactive while its modules are set, then activated at the end with the
                // final settings.
                go.SetActive(false);
                go.transform.SetParent(transform, false);
                // Turns the emitter upward so the hemisphere shell emits toward the sky.
                go.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                ParticleSystem ps = go.AddComponent<ParticleSystem>();
                ParticleSystem.MainModule main = ps.main;
                main.loop = true;
                main.startLifetime = new ParticleSystem.MinMaxCurve(2f, 3.5f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.4f, faint ? 0.7f : 1.3f);
                main.startSize = faint
                    ? new ParticleSystem.MinMaxCurve(0.6f, 1.4f)
                    : new ParticleSystem.MinMaxCurve(1f, 2.4f);
                main.startColor = faint
                    ? new ParticleSystem.MinMaxGradient(new Color(0.75f, 0.92f, 1f, 0.25f), new Color(1f, 1f, 1f, 0.35f))
                    : new ParticleSystem.MinMaxGradient(new Color(0.75f, 0.92f, 1f, 0.45f), new Color(1f, 1f, 1f, 0.6f));
                // World space leaves risen puffs in place rather than moving with the object.
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.maxParticles = faint ? 30 : 120;
                ParticleSystem.EmissionModule em = ps.emission;
                em.rateOverTime = faint ? 7f : 28f;
                ParticleSystem.ShapeModule shape = ps.shape;
                shape.shapeType = ParticleSystemShapeType.HemisphereShell;
                shape.radius = faint ? 0.9f : 1.6f;
                Renderer renderer = go.GetComponent<ParticleSystemRenderer>();
                renderer.sharedMaterial = DustCloud.PuffMaterial;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                go.SetActive(true);
                steam = ps;
            }
            else if (!on && steam != null)
            {
                Destroy(steam.gameObject);
                steam = null;
            }
        }

        private void OnDestroy()
        {
            // Removes the water dome whether or not one was added; the shell mesh belongs to this
            // instance and is freed here, while shared meshes and materials stay.
            WaterHoles.RemoveDome(this);
            if (root != null)
                Destroy(root);
            if (shellMesh != null)
                Destroy(shellMesh);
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
            Player player = Player.m_localPlayer;
            if (player == null || !NjordCane.HasCane(player) || !Plugin.IsGod(player, "Njord"))
                return shown == StateActive ? "" : Loc.T("lad_frost_vapour");
            // Standing ice offers break, a hand-started crack offers keep, and any other crack or
            // steam offers take.
            string verb = shown == StateActive ? "$lad_frost_break"
                : shown == StateCracking && BrokenByHand() ? "$lad_frost_keep" : "$lad_frost_take";
            // Localize expands the $ tokens, including the bound use key.
            return Localization.instance.Localize("$lad_frost_vapour\n[<color=yellow><b>$KEY_Use</b></color>] " + verb);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the key does nothing, and only the local player's own press is handled.
            if (hold || !(user is Player player) || player != Player.m_localPlayer)
                return false;
            if (!NjordCane.HasCane(player) || !Plugin.IsGod(player, "Njord"))
            {
                // The refusal shows only for cracking ice or steam, matching the hover text.
                if (shown != StateActive)
                    player.Message(MessageHud.MessageType.Center, Loc.T("lad_frost_cane_only"));
                return false;
            }
            // Branches mirror the hover verb and use shown, the last state this client displayed.
            if (shown == StateActive)
                NjordFrost.BreakByHand(player, this);
            else if (shown == StateCracking && BrokenByHand())
                NjordFrost.KeepByHand(player, this);
            else
                NjordFrost.Restore(player, this);
            // True only when an action was handed to NjordFrost.
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        static void BuildSphere()
        {
            if (sphereVertices != null)
                return;
            // One extra column repeats the seam at theta 2π so its u can be 1 while the first
            // column's is 0.
            int perRow = Columns + 1;
            sphereVertices = new Vector3[perRow * (Rows + 1)];
            sphereUvs = new Vector2[sphereVertices.Length];
            for (int row = 0; row <= Rows; row++)
            {
                // phi runs from 0 at the top (y = 1) to π at the bottom; the first and last rows
                // each collapse to one point.
                float phi = row * Mathf.PI / Rows;
                for (int column = 0; column <= Columns; column++)
                {
                    float theta = column * Mathf.PI * 2f / Columns;
                    sphereVertices[row * perRow + column] = new Vector3(Mathf.Sin(phi) * Mathf.Cos(theta),
                        Mathf.Cos(phi), Mathf.Sin(phi) * Mathf.Sin(theta));
                    sphereUvs[row * perRow + column] = new Vector2((float)column / Columns, (float)row / Rows);
                }
            }
            // Two triangles per quad: 32 × 20 × 6 = 3840 indices.
            sphereTriangles = new int[Columns * Rows * 6];
            int t = 0;
            for (int row = 0; row < Rows; row++)
            {
                for (int column = 0; column < Columns; column++)
                {
                    int v0 = row * perRow + column;
                    sphereTriangles[t++] = v0;
                    sphereTriangles[t++] = v0 + 1;
                    sphereTriangles[t++] = v0 + perRow;
                    sphereTriangles[t++] = v0 + 1;
                    sphereTriangles[t++] = v0 + perRow + 1;
                    sphereTriangles[t++] = v0 + perRow;
                }
            }
        }

        // A six-sided stave tapering from base to a blunt tip, its sides above the base
        // alternately bulged and pinched.
        static Mesh PillarMesh()
        {
            if (pillarMesh != null)
                return pillarMesh;
            // Four rings from base to tip; the tip ring's radius of 0.06 leaves a blunt point, and
            // there are no caps.
            float[] y = { 0f, 0.45f, 0.8f, 1f };
            float[] radius = { 0.5f, 0.42f, 0.3f, 0.06f };
            List<Vector3> verts = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<Color32> colors = new List<Color32>();
            List<int> tris = new List<int>();
            int sides = 6;
            for (int ring = 0; ring < y.Length; ring++)
            {
                for (int side = 0; side <= sides; side++)
                {
                    float angle = side * Mathf.PI * 2f / sides;
                    // Even sides bulge by 12% and odd ones pinch by 8%, except on the base ring;
                    // side 6 maps back to 0 so the seam matches.
                    float wobble = 1f + (side % sides % 2 == 0 ? 0.12f : -0.08f) * (ring > 0 ? 1f : 0f);
                    verts.Add(new Vector3(Mathf.Cos(angle) * radius[ring] * wobble, y[ring],
                        Mathf.Sin(angle) * radius[ring] * wobble));
                    uvs.Add(new Vector2((float)side / sides, y[ring]));
                    // Nearly opaque alpha on every vertex.
                    colors.Add(new Color32(255, 255, 255, 235));
                }
            }
            // Seven vertices per ring, 28 in all, giving 3 bands × 6 sides × 2 = 36 triangles.
            int perRing = sides + 1;
            for (int ring = 0; ring < y.Length - 1; ring++)
            {
                for (int side = 0; side < sides; side++)
                {
                    int v0 = ring * perRing + side;
                    tris.AddRange(new[] { v0, v0 + perRing, v0 + 1, v0 + 1, v0 + perRing, v0 + perRing + 1 });
                }
            }
            pillarMesh = new Mesh { name = "frost_pillar" };
            pillarMesh.SetVertices(verts);
            pillarMesh.SetUVs(0, uvs);
            pillarMesh.SetColors(colors);
            pillarMesh.SetTriangles(tris, 0);
            pillarMesh.RecalculateBounds();
            return pillarMesh;
        }

        static Material ShellMaterial()
        {
            if (shellMaterial == null)
                shellMaterial = new Material(Combat.LineMaterial) { mainTexture = ShellTexture() };
            return shellMaterial;
        }

        // Equirectangular pattern of swirling blues with bright, sharp line bands.
        static Texture2D ShellTexture()
        {
            // 512 by 256 matches the sphere's UVs: px spans theta 0 to 2π and py spans phi 0 to π.
            Texture2D tex = new Texture2D(512, 256, TextureFormat.RGBA32, true);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.name = "frost_shell";
            Color dark = new Color(0.1f, 0.55f, 0.75f);
            Color bright = new Color(0.55f, 0.92f, 0.98f);
            Color[] pixels = new Color[512 * 256];
            for (int py = 0; py < 256; py++)
            {
                float phi = Mathf.PI * py / 256f;
                for (int px = 0; px < 512; px++)
                {
                    float theta = 2f * Mathf.PI * px / 512f;
                    float wave = Mathf.Sin(2f * theta + 7f * phi + 1.4f * Mathf.Sin(theta + 3f * phi));
                    float fine = Mathf.Sin(6f * theta + 19f * phi + 2f * wave);
                    float tone = Mathf.Clamp01(0.5f + 0.35f * wave + 0.2f * fine);
                    // line peaks at 1 where the sine crosses zero and, raised to the eighth power,
                    // falls off fast, giving thin bright bands.
                    float line = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Abs(
                        Mathf.Sin(3f * theta + 11f * phi + wave * 1.6f))), 8f);
                    Color color = Color.Lerp(Color.Lerp(dark, bright, tone), Color.white,
                        Mathf.Clamp01(tone * 0.5f + line));
                    // Alpha ranges from 0.5 to 1, highest on bright tone and lines.
                    color.a = 0.5f + 0.5f * Mathf.Clamp01(tone + line);
                    pixels[py * 512 + px] = color;
                }
            }
            tex.SetPixels(pixels);
            // Builds mipmaps from the level just written.
            tex.Apply(true);
            return tex;
        }

        // The same ice, with dark fracture runs raking through it for the worse crack
        // tiers.
        static Material IceMaterial(int tier)
        {
            // tier must be 0 to 3; each material and its texture is made once on first use.
            if (iceMaterials[tier] == null)
                iceMaterials[tier] = new Material(Combat.LineMaterial)
                    { mainTexture = IceTexture(tier), enableInstancing = true };
            return iceMaterials[tier];
        }

        static Texture2D IceTexture(int tier)
        {
            Texture2D tex = new Texture2D(256, 256, TextureFormat.RGBA32, true);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.name = "frost_ice";
            Color dark = new Color(0.25f, 0.68f, 0.85f);
            Color bright = new Color(0.82f, 0.97f, 1f);
            Color[] pixels = new Color[256 * 256];
            for (int y = 0; y < 256; y++)
            {
                for (int x = 0; x < 256; x++)
                {
                    float u = 2f * Mathf.PI * x / 256f;
                    float v = 2f * Mathf.PI * y / 256f;
                    // u and v each run a whole period across the texture, so the pattern tiles
                    // under Repeat wrap.
                    float value = 0.5f + 0.3f * Mathf.Sin(2f * u + 3f * Mathf.Sin(v)) + 0.2f * Mathf.Sin(5f * u + 2f * v);
                    pixels[y * 256 + x] = Color.Lerp(dark, bright, Mathf.Clamp01(value));
                }
            }
            // The fixed seed gives every tier the same first runs, so a higher tier keeps the
            // lower tiers' fractures and adds 16 more; tier 0 has none.
            System.Random rng = new System.Random(7);
            int runs = tier * 16;
            for (int r = 0; r < runs; r++)
            {
                float x = (float)rng.NextDouble() * 256f, y = (float)rng.NextDouble() * 256f;
                float angle = (float)rng.NextDouble() * Mathf.PI * 2f;
                // Each run wanders 40 to 159 one-pixel steps, turning up to ±0.35 rad per step.
                int steps = 40 + rng.Next(120);
                for (int i = 0; i < steps; i++)
                {
                    angle += ((float)rng.NextDouble() - 0.5f) * 0.7f;
                    x += Mathf.Cos(angle);
                    y += Mathf.Sin(angle);
                    // Adding 256 before the second modulo wraps negative coordinates into 0 to
                    // 255.
                    int bx = (((int)x) % 256 + 256) % 256, by = (((int)y) % 256 + 256) % 256;
                    pixels[by * 256 + bx] = new Color(0.05f, 0.18f, 0.3f);
                    // A lighter neighbour to the right makes each run two pixels wide.
                    pixels[by * 256 + (bx + 1) % 256] = new Color(0.1f, 0.28f, 0.42f);
                }
            }
            tex.SetPixels(pixels);
            tex.Apply(true);
            return tex;
        }

        /// <summary>
        /// GrowPillars animates Body's y scale toward Height, starting at Delay as a fraction of
        /// GrowTime; Renderer's material follows the crack tier.
        /// </summary>
        class Pillar
        {
            public Transform Body;
            public MeshRenderer Renderer;
            public float Height;
            public float Delay;
        }
    }
}
