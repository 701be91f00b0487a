using UnityEngine;
using UnityEngine.Rendering;

// A mound of sea raised round a ship while the wave power is on: a bowl-shaped mesh drawn with the nearest ocean's own material, swelling with the ship's height above the sea, and a ring of spray round the hull.
namespace LoreAccurateDemigods
{
	internal class WaveFx : MonoBehaviour
	{
		const int Rings = 30;
		const int Segments = 56;
		// Radius of the outermost ring relative to the crest's rim; beyond the rim the skirt sinks to -0.2 of the height.
		const float Skirt = 1.35f;

		// The fallback surface texture's resolution, square.
		const int TextureSize = 128;

		static Material material;
		static Mesh moundMesh;

		GameObject mound;
		MeshRenderer moundRenderer;
		ParticleSystem spray;

		Mesh sizedMesh;
		Vector3[] unitVertices;
		Vector3[] sizedVertices;
		Vector3 sizedScale;
		float nextMaterialCheck;

		Vector2 size;
		bool on;
		float height;

		/// <summary>
		/// Turning the wave off on a ship that has no WaveFx adds nothing. Any other call sets the
		/// flag and re-enables the component, because LateUpdate disables it once everything has
		/// settled.
		/// </summary>
		public static void Set(GameObject shipObject, bool active)
		{
			if (shipObject == null)
				return;
			var wave = shipObject.GetComponent<WaveFx>();
			if (wave == null)
			{
				if (!active)
					return;
				wave = shipObject.AddComponent<WaveFx>();
			}
			wave.on = active;
			wave.enabled = true;
		}

		// The ocean's own material, borrowed from the nearest water volume; failing that, the plain fallback Material.
		Material OceanMaterial() { return OceanMaterialNear(transform.position); }

		/// <summary>
		/// Picks the water volume whose transform is nearest, by squared distance, and skips
		/// volumes with no surface material. The fallback Material can itself be null, and then
		/// Start draws nothing.
		/// </summary>
		internal static Material OceanMaterialNear(Vector3 position)
		{
			Material best = null;
			var bestDistance = float.MaxValue;
			foreach (var volume in WaterVolume.Instances)
			{
				if (volume == null || volume.m_waterSurface == null || volume.m_waterSurface.sharedMaterial == null)
					continue;
				var distance = (volume.transform.position - position).sqrMagnitude;
				if (distance < bestDistance)
				{
					bestDistance = distance;
					best = volume.m_waterSurface.sharedMaterial;
				}
			}
			return best != null ? best : Material;
		}

		void Start()
		{
			// The hull's footprint from its own solid colliders' bounds, clamped to sizes a hull can actually be.
			var footprint = new Bounds(transform.position, Vector3.one * 2f);
			foreach (var shape in GetComponentsInChildren<Collider>())
				if (!shape.isTrigger)
					footprint.Encapsulate(shape.bounds);
			// World-axis bounds brought into the hull's axes. Abs undoes sign flips from rotation,
			// then width is clamped to 2–12 and length to 3–30.
			var local = transform.InverseTransformVector(footprint.size);
			size = new Vector2(Mathf.Clamp(Mathf.Abs(local.x), 2f, 12f), Mathf.Clamp(Mathf.Abs(local.z), 3f, 30f));

			var ocean = OceanMaterial();
			if (ocean == null) // nothing to draw the mound with
				return;
			mound = new GameObject("njord_wave");
			// The unit shape is kept so every resize scales from it rather than from an already
			// scaled copy.
			unitVertices = MoundMesh.vertices;
			sizedVertices = new Vector3[unitVertices.Length];
			// A per-ship copy, because the cached MoundMesh is shared and must stay at unit size.
			sizedMesh = Object.Instantiate(MoundMesh);
			sizedMesh.MarkDynamic();
			mound.AddComponent<MeshFilter>().sharedMesh = sizedMesh;
			moundRenderer = mound.AddComponent<MeshRenderer>();
			moundRenderer.sharedMaterial = ocean;
			nextMaterialCheck = Time.time + 1f;
			moundRenderer.shadowCastingMode = ShadowCastingMode.Off;
			moundRenderer.receiveShadows = false;

			spray = CreateSpray(transform);
		}

		void LateUpdate()
		{
			if (mound == null)
				return;

			var sea = NjordWave.SeaLevel(transform.position);
			// Aims a little above the ship's clearance over the sea. A ship 3 m up wants 4.2 m. It
			// rises at 12 m/s and falls at 5 m/s.
			var wanted = on ? Mathf.Max(0f, transform.position.y - sea + 1.2f) : 0f;
			height = on ? Mathf.MoveTowards(height, wanted, Time.deltaTime * 12f) : Mathf.MoveTowards(height, 0f, Time.deltaTime * 5f);
			var active = height > 0.05f;
			moundRenderer.enabled = active;
			var emission = spray.emission;
			// Spray stops emitting as soon as the power is off, but live particles play out, for
			// up to 1.3 s.
			emission.enabled = active && on;
			if (!active)
			{
				// Once the wave is down and the last spray has settled, stop updating.
				if (!on && spray.particleCount == 0)
					enabled = false;
				return;
			}

			// The mound follows the hull on the sea's surface and grows a little wider as it rises.
			var grow = 1f + height * 0.12f;
			// Set 0.15 m under the sea so the rim sits just beneath the surface.
			mound.transform.position = new Vector3(transform.position.x, sea - 0.15f, transform.position.z);
			mound.transform.rotation = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
			// Width 4, length 10 and height 2 give grow 1.24 and a scale of (16.616, 2, 23.56).
			// That is the rim radius on each axis; the skirt reaches 1.35 times further.
			Resize(new Vector3((size.x * 1.6f + 7f) * grow, height, (size.y * 1.1f + 8f) * grow));

			// Once a second, so a ship sailing on picks up the nearer ocean's material.
			if (Time.time >= nextMaterialCheck)
			{
				nextMaterialCheck = Time.time + 1f;
				var ocean = OceanMaterial();
				if (ocean != null && moundRenderer.sharedMaterial != ocean)
					moundRenderer.sharedMaterial = ocean;
			}
			var spume = moundRenderer.sharedMaterial;
			// Only the fallback is tinted. The ocean's material is shared with the sea itself, and
			// writing to it would change the whole water surface.
			if (spume == material)
			{
				// The plain fallback only: tinted grey by the ambient light, with its texture drifting slowly.
				var lit = Mathf.Clamp(RenderSettings.ambientLight.grayscale * 1.2f, 0.12f, 0.7f);
				spume.color = new Color(lit, lit, lit, 1f);
				spume.mainTextureOffset = new Vector2(Time.time * 0.03f, Time.time * 0.05f);
			}

			var cone = spray.shape;
			cone.radius = (size.x * 0.5f + 2f) * grow;
			spray.transform.position = new Vector3(transform.position.x, sea + height * 0.8f, transform.position.z);
			// The spray is parented to the ship but held level in world space, so the hull's roll
			// does not tilt the ring.
			spray.transform.rotation = Quaternion.identity;
		}

		void Resize(Vector3 scale)
		{
			// Skips the costly rebuild of normals and bounds. sizedScale starts at zero, so the
			// first real size always applies.
			if ((scale - sizedScale).sqrMagnitude < 0.0025f) // under 5 cm of change
				return;
			sizedScale = scale;
			for (var i = 0; i < unitVertices.Length; i++)
			{
				var v = unitVertices[i];
				sizedVertices[i] = new Vector3(v.x * scale.x, v.y * scale.y, v.z * scale.z);
			}
			sizedMesh.vertices = sizedVertices;
			// Non-uniform scaling changes the slopes, so normals must follow; bounds keep culling
			// right.
			sizedMesh.RecalculateNormals();
			sizedMesh.RecalculateBounds();
		}

		/// <summary>
		/// The mound is not parented to the ship, and the sized mesh belongs to this component, so
		/// both are destroyed here.
		/// </summary>
		void OnDestroy()
		{
			if (mound != null) Object.Destroy(mound);
			if (sizedMesh != null) Object.Destroy(sizedMesh);
			if (spray != null) Object.Destroy(spray.gameObject);
		}

		internal static ParticleSystem CreateSpray(Transform parent)
		{
			var host = new GameObject("njord_wave_spray");
			host.SetActive(false); // set up fully before it wakes and starts playing
			host.transform.SetParent(parent, false);
			var system = host.AddComponent<ParticleSystem>();

			var main = system.main;
			main.loop = true;
			main.playOnAwake = true;
			main.startLifetime = new ParticleSystem.MinMaxCurve(0.7f, 1.3f);
			main.startSpeed = new ParticleSystem.MinMaxCurve(2f, 5f);
			main.startSize = new ParticleSystem.MinMaxCurve(0.8f, 2f);
			main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.85f, 0.93f, 0.97f, 0.65f), new Color(1f, 1f, 1f, 0.8f));
			main.gravityModifier = new ParticleSystem.MinMaxCurve(0.6f);
			// In world space, emitted spray stays behind as the ship moves.
			main.simulationSpace = ParticleSystemSimulationSpace.World;
			// 120 a second living up to 1.3 s is about 156 at once, within this cap.
			main.maxParticles = 300;

			var emission = system.emission;
			emission.rateOverTime = new ParticleSystem.MinMaxCurve(120f);

			// A flat ring round the hull, lying on the water.
			var shape = system.shape;
			shape.shapeType = ParticleSystemShapeType.Circle;
			shape.rotation = new Vector3(90f, 0f, 0f);
			// Emits from the outer fifth of the radius.
			shape.radiusThickness = 0.2f;

			// Fade out over each particle's life.
			var color = system.colorOverLifetime;
			color.enabled = true;
			var gradient = new Gradient();
			gradient.SetKeys(
				new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
				new[] { new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0.5f, 0.5f), new GradientAlphaKey(0f, 1f) });
			color.color = new ParticleSystem.MinMaxGradient(gradient);

			var rendering = host.GetComponent<ParticleSystemRenderer>();
			rendering.sharedMaterial = DustCloud.PuffMaterial;
			rendering.shadowCastingMode = ShadowCastingMode.Off;
			host.SetActive(true);
			return system;
		}

		// The unit mound: a crest at the centre falling away in a cosine to the rim, then a skirt sinking just under the sea.
		internal static Mesh MoundMesh
		{
			get
			{
				// Built once and shared by all waves.
				if (moundMesh != null)
					return moundMesh;
				var mesh = new Mesh { name = "njord_wave_mound" };
				// 1 + 30 × 56 = 1681 vertices: the crest plus 30 rings.
				var positions = new Vector3[1 + Rings * Segments];
				var coords = new Vector2[positions.Length];
				var colors = new Color[positions.Length];
				positions[0] = Vector3.up;
				coords[0] = new Vector2(0f, 0f);
				colors[0] = Color.white;
				for (var r = 1; r <= Rings; r++)
				{
					// Rings 1–22 lie on the crest (fraction ≤ 0.99) and rings 23–30 on the skirt.
					// Ring 15, at fraction 0.675, stands at about 0.24.
					var fraction = Skirt * r / Rings;
					var height = fraction <= 1f ? (Mathf.Cos(Mathf.PI * fraction) + 1f) / 2f : -0.2f * (fraction - 1f) / (Skirt - 1f);
					for (var s = 0; s < Segments; s++)
					{
						var angle = s * Mathf.PI * 2f / Segments;
						var index = 1 + (r - 1) * Segments + s;
						positions[index] = new Vector3(Mathf.Cos(angle) * fraction, height, Mathf.Sin(angle) * fraction);
						coords[index] = new Vector2(Mathf.Cos(angle) * fraction * 3f, Mathf.Sin(angle) * fraction * 3f);
						// Brighter towards the crest.
						var lifted = Mathf.SmoothStep(0.8f, 1f, height); // the band near the top of the crest
						var drift = Mathf.Lerp(0.72f, 1f, Mathf.Clamp01(height));
						colors[index] = Color.Lerp(new Color(drift, drift, drift, 0.92f), new Color(1.6f, 1.6f, 1.6f, 0.97f), lifted);
					}
				}
				var triangles = new System.Collections.Generic.List<int>();
				for (var s = 0; s < Segments; s++)
					triangles.AddRange(new[] { 0, 1 + (s + 1) % Segments, 1 + s }); // the crest's fan to the first ring
				// Stops one short of Rings, since the outer ring has no ring beyond it.
				for (var r = 1; r < Rings; r++)
					for (var s = 0; s < Segments; s++)
					{
						var index = 1 + (r - 1) * Segments + s;
						var next = 1 + (r - 1) * Segments + (s + 1) % Segments;
						var outer = 1 + r * Segments + s;
						var outerNext = 1 + r * Segments + (s + 1) % Segments;
						triangles.AddRange(new[] { index, next, outer, next, outerNext, outer });
					}
				mesh.vertices = positions;
				mesh.uv = coords;
				mesh.SetTriangles(triangles, 0);
				mesh.RecalculateNormals();
				mesh.RecalculateBounds();
				return moundMesh = mesh;
			}
		}

		// The plain fallback for when no water volume is near: a tiling sea-green texture with pale crests, on a copy of Combat's line material.
		internal static Material Material
		{
			get
			{
				// Returns null until Combat's line material exists, and builds on the next call
				// after that.
				if (material != null || Combat.LineMaterial == null)
					return material;
				var texture = new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear, name = "njord_wave_sea" };
				var low = new Color(0.04f, 0.2f, 0.26f, 0.93f);
				var mid = new Color(0.16f, 0.42f, 0.47f, 0.93f);
				var crest = new Color(0.85f, 0.94f, 0.96f, 0.97f);
				for (var y = 0; y < TextureSize; y++)
				{
					for (var x = 0; x < TextureSize; x++)
					{
						// The four weights sum to 1, so field lies in 0–1. Every wave period
						// divides 128, so the texture repeats without a seam.
						var field = (Mathf.Sin((x * 2 + y) * Mathf.PI / 32f) * 0.35f + Mathf.Sin((x - y * 3) * Mathf.PI / 64f) * 0.3f + Mathf.Sin((x * 5 + y * 2) * Mathf.PI / 64f) * 0.2f + Mathf.Sin((y * 4 - x) * Mathf.PI / 32f) * 0.15f) * 0.5f + 0.5f;
						var at = Color.Lerp(low, mid, Mathf.SmoothStep(0.25f, 0.85f, field));
						at = Color.Lerp(at, crest, Mathf.SmoothStep(0.86f, 0.98f, field) * 0.8f);
						texture.SetPixel(x, y, at);
					}
				}
				texture.Apply(true);
				// Transparent is 3000, so 2990 draws just before other transparent objects.
				return material = new Material(Combat.LineMaterial) { mainTexture = texture, renderQueue = (int) RenderQueue.Transparent - 10 };
			}
		}
	}
}
