using UnityEngine;
using UnityEngine.Rendering;

namespace LoreAccurateDemigods;

// The whirlpool the eye opens under the caster: a funnel of sea twisting down to its throat, drawn
// with the nearest ocean's own material and turning, with spray round the rim. It grows while the
// serpent is called and closes quickly once it is gone.
internal class Vortex : MonoBehaviour
{
    private const int Rings = 12;
    private const int Sides = 48;
    private const float Radius = 14f; // the rim at full size, well wider than the serpent's body
    private const float Depth = 6f; // the throat's depth under the sea at full size
    private const float Twist = 2.5f; // radians the spiral arms turn from the rim to the throat
    private const float SpinSpeed = 120f;
    private const float CloseTime = 0.5f;

    private static Mesh funnel;

    private ParticleSystem spray;
    private float size;
    private float closing = -1f;

    public static Vortex Spawn(Vector3 point)
    {
        var obj = new GameObject("world_eater_vortex");
        // On the sea surface, whatever height the caster stands at.
        obj.transform.position = new Vector3(point.x, NjordWave.SeaLevel(point), point.z);
        obj.transform.localScale = Vector3.zero;
        obj.AddComponent<MeshFilter>().sharedMesh = Funnel;
        var view = obj.AddComponent<MeshRenderer>();
        view.sharedMaterial = WaveFx.OceanMaterialNear(point);
        view.shadowCastingMode = ShadowCastingMode.Off;
        var vortex = obj.AddComponent<Vortex>();
        vortex.spray = WaveFx.CreateSpray(obj.transform);
        return vortex;
    }

    // Eased, so it opens slowly, widens fast, then settles.
    public void Grow(float t) => size = t * t * (3f - 2f * t);

    // The spray stops at once; the funnel fills in over CloseTime and then goes.
    public void Close()
    {
        closing = 0f;
        spray.Stop();
    }

    private void Update()
    {
        float shown = size;
        if (closing >= 0f)
        {
            closing += Time.deltaTime;
            float t = Mathf.Clamp01(closing / CloseTime);
            // Shrinks by the square of progress, slow at first like a collapsing swell.
            shown = size * (1f - t * t);
            if (t >= 1f)
            {
                Destroy(gameObject);
                return;
            }
        }
        transform.Rotate(Vector3.up, -SpinSpeed * Time.deltaTime);
        transform.localScale = new Vector3(Radius * shown, Depth * shown, Radius * shown);
        ParticleSystem.ShapeModule shape = spray.shape;
        shape.radius = Radius * shown * 0.9f;
    }

    // The unit funnel: rim at radius 1 on the surface, a narrow throat 1 down, each ring turned a
    // little further round so the bands wind in as a spiral.
    private static Mesh Funnel
    {
        get
        {
            if (funnel != null) return funnel;
            var vertices = new Vector3[(Rings + 1) * (Sides + 1)];
            var uv = new Vector2[vertices.Length];
            var colors = new Color[vertices.Length];
            var triangles = new int[Rings * Sides * 6];
            for (int k = 0; k <= Rings; k++)
            {
                // f is 0 at the throat and 1 at the rim; the sides steepen towards the throat.
                float f = k / (float)Rings;
                float r = 0.08f + 0.92f * f;
                float y = -(1f - f) * (1f - f);
                // Darker down the throat; the rim fades into the sea around it.
                float light = Mathf.Lerp(0.35f, 1f, f);
                for (int s = 0; s <= Sides; s++)
                {
                    float angle = s * Mathf.PI * 2f / Sides + Twist * (1f - f);
                    int i = k * (Sides + 1) + s;
                    vertices[i] = new Vector3(Mathf.Cos(angle) * r, y, Mathf.Sin(angle) * r);
                    uv[i] = new Vector2(s / (float)Sides * 6f, f * 3f);
                    colors[i] = new Color(light, light, light, 1f - f * f * f * f);
                }
            }
            int t = 0;
            for (int k = 0; k < Rings; k++)
                for (int s = 0; s < Sides; s++)
                {
                    // a is on the inner ring, b beside it on the outer; wound to face up.
                    int a = k * (Sides + 1) + s, b = a + Sides + 1;
                    triangles[t++] = a; triangles[t++] = a + 1; triangles[t++] = b;
                    triangles[t++] = a + 1; triangles[t++] = b + 1; triangles[t++] = b;
                }
            funnel = new Mesh { name = "world_eater_vortex", vertices = vertices, uv = uv, colors = colors, triangles = triangles };
            funnel.RecalculateNormals();
            funnel.RecalculateBounds();
            return funnel;
        }
    }
}
