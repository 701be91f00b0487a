using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace LoreAccurateDemigods;

// The World Eater as every client sees it: the body rising out of the sea along the path its head
// has swum, rebuilt every frame, with the head and its gaping jaw at the front. Retracting, the
// body is drawn back down the same path behind the head.
internal class SerpentView
{
    private const float Deep = 18f; // the tail lies this far under the caster, where the caster's own path starts
    private const float PointGap = 2f; // a path point every 2 m, as the caster keeps it
    private const float TurnRate = 6f;

    private readonly List<Vector3> path = new();
    private readonly List<Vector3> sparse = new();
    private readonly List<Vector3> vertices = new();
    private readonly List<Vector2> uv = new();
    private readonly List<int> skin = new(), fins = new(), spikes = new();
    private readonly Mesh mesh;
    private readonly GameObject body;
    private readonly GameObject head;
    private readonly Transform jaw;
    private Vector3 heading = Vector3.up; // it surfaces nose first
    private float age;
    private float gape;

    public bool Retracting;

    public SerpentView(Vector3 point)
    {
        path.Add(point + Vector3.down * Deep);

        // World-space vertices on an object left at the origin.
        mesh = new Mesh { name = "world_eater_body", indexFormat = IndexFormat.UInt32 };
        mesh.MarkDynamic();
        body = new GameObject("world_eater_body");
        body.AddComponent<MeshFilter>().sharedMesh = mesh;
        body.AddComponent<MeshRenderer>().sharedMaterials = WorldEaterArt.BodyMaterials();

        // The head is modelled in its own units; HeadScale brings its neck to the body's girth.
        head = new GameObject("world_eater_head");
        head.transform.localScale = Vector3.one * SerpentMesh.HeadScale;
        head.AddComponent<MeshFilter>().sharedMesh = WorldEaterArt.HeadMesh;
        var materials = WorldEaterArt.SerpentMaterials();
        head.AddComponent<MeshRenderer>().sharedMaterials = materials;
        // The jaw turns about its hinge: a pivot there, with the model set back by the same amount.
        jaw = new GameObject("world_eater_jaw").transform;
        jaw.SetParent(head.transform, false);
        jaw.localPosition = SerpentMesh.Hinge;
        var model = new GameObject("jaw");
        model.transform.SetParent(jaw, false);
        model.transform.localPosition = -SerpentMesh.Hinge;
        model.AddComponent<MeshFilter>().sharedMesh = WorldEaterArt.JawMesh;
        model.AddComponent<MeshRenderer>().sharedMaterials = materials;
        head.SetActive(false);
    }

    public void Update(Vector3 target, float dt)
    {
        // Zero is no serpent: a remote caster's head has not been synced yet.
        if (target == Vector3.zero) return;
        age += dt;

        if (Retracting)
        {
            // Points the head has drawn back past are dropped, so the body shortens behind it.
            while (path.Count > 1 && Vector3.Distance(target, path[path.Count - 2]) < Vector3.Distance(path[path.Count - 1], path[path.Count - 2]))
                path.RemoveAt(path.Count - 1);
        }
        else if (Vector3.Distance(path[path.Count - 1], target) >= PointGap)
        {
            path.Add(target);
        }

        // The head faces along the path, from the point behind it.
        var behind = path[path.Count - 1];
        if (behind == target && path.Count > 1) behind = path[path.Count - 2];
        var way = target - behind;
        if (way.sqrMagnitude > 0.01f) heading = Vector3.Slerp(heading, way.normalized, TurnRate * dt);

        sparse.Clear();
        sparse.AddRange(path);
        sparse.Add(target);
        bool built = SerpentMesh.Body(sparse, vertices, uv, skin, fins, spikes);
        body.SetActive(built);
        if (built)
        {
            // Submeshes in the order of BodyMaterials: skin, fin, teeth.
            mesh.Clear();
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uv);
            mesh.subMeshCount = 3;
            mesh.SetTriangles(skin, 0);
            mesh.SetTriangles(fins, 1);
            mesh.SetTriangles(spikes, 2);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
        }

        head.SetActive(true);
        head.transform.SetPositionAndRotation(target, Quaternion.LookRotation(heading, Vector3.up));
        // The jaw works open and shut while it hunts and closes as it sinks back.
        gape = Mathf.MoveTowards(gape, Retracting ? 4f : 24f + 8f * Mathf.Sin(age * 3f), 60f * dt);
        jaw.localRotation = Quaternion.AngleAxis(gape, Vector3.right);
    }

    public void Destroy()
    {
        Object.Destroy(body);
        Object.Destroy(head);
        Object.Destroy(mesh);
    }
}
