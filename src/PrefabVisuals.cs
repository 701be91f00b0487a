/*
 * Builds new objects that wear game prefabs as visuals. Copy assembles a fresh object from a
 * prefab's renderers, and optionally its solid colliders, each placed relative to the prefab root
 * so the copy can be parented anywhere. Debris instantiates a prefab with network initialisation
 * suppressed and schedules its destruction. RendererBounds measures the combined world bounds of
 * an object's renderers, such as a copy just made.
 */
using System.Collections;
using NorseDemigods.Abilities;
using BepInEx;
using UnityEngine;

namespace LoreAccurateDemigods
{
    // Utilities for wearing other prefabs as visuals: copies of a vanilla prefab's
    // meshes, and local debris instances for dramatic events.
    internal static class PrefabVisuals
    {
        // A new, colliderless object holding copies of the prefab's own renderer
        // and mesh — high LOD only — at its scale, so the original stays intact.
        public static GameObject Copy(string prefabName, Transform parent, bool colliders = false)
        {
            GameObject prefab = ZNetScene.instance?.GetPrefab(prefabName);
            // Returns null when the scene is not loaded or the name is unknown, so callers supply
            // their own fallback.
            if (prefab == null) { return null; }
            System.Collections.Generic.IEnumerable<Renderer> renderers;
            LODGroup lods = prefab.GetComponentInChildren<LODGroup>(true);
            // With an LOD group, only the most detailed level's renderers are used. Otherwise
            // every MeshRenderer is used, inactive ones included.
            if (lods != null && lods.GetLODs().Length > 0)
            {
                renderers = lods.GetLODs()[0].renderers;
            }
            else
            {
                renderers = prefab.GetComponentsInChildren<MeshRenderer>(true);
            }
            GameObject copy = new GameObject(prefabName + "_visual");
            Transform source = prefab.transform;
            foreach (Renderer renderer in renderers)
            {
                MeshFilter mf = renderer != null ? renderer.GetComponent<MeshFilter>() : null;
                // Renderers without a mesh filter or mesh, such as skinned or particle renderers,
                // are skipped.
                if (mf == null || mf.sharedMesh == null) { continue; }
                GameObject child = new GameObject(renderer.name);
                child.transform.SetParent(copy.transform, false);
                // Express the renderer's placement relative to the prefab's root.
                child.transform.localPosition = source.InverseTransformPoint(renderer.transform.position);
                child.transform.localRotation = Quaternion.Inverse(source.rotation) * renderer.transform.rotation;
                Vector3 wscale = renderer.transform.lossyScale;
                Vector3 rootScale = source.lossyScale;
                child.transform.localScale = new Vector3(wscale.x / rootScale.x, wscale.y / rootScale.y, wscale.z / rootScale.z);
                // Mesh and materials are assigned by reference, so the copy shares them with the
                // prefab.
                child.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                child.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
            }
            // On request, the prefab's solid colliders ride along in their original spots.
            if (colliders)
            {
                // Only non-trigger colliders are copied, each onto its own holder on the
                // static_solid layer.
                int solidLayer = LayerMask.NameToLayer("static_solid");
                foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
                {
                    if (collider.isTrigger) { continue; }
                    GameObject holder = new GameObject("collider");
                    holder.layer = solidLayer;
                    holder.transform.SetParent(copy.transform, false);
                    holder.transform.localPosition = source.InverseTransformPoint(collider.transform.position);
                    holder.transform.localRotation = Quaternion.Inverse(source.rotation) * collider.transform.rotation;
                    Vector3 wscale = collider.transform.lossyScale;
                    Vector3 rootScale = source.lossyScale;
                    holder.transform.localScale = new Vector3(wscale.x / rootScale.x, wscale.y / rootScale.y, wscale.z / rootScale.z);
                    if (collider is MeshCollider mesh)
                    {
                        MeshCollider copied = holder.AddComponent<MeshCollider>();
                        copied.sharedMesh = mesh.sharedMesh;
                        copied.convex = mesh.convex;
                    }
                    else if (collider is BoxCollider box)
                    {
                        BoxCollider copied = holder.AddComponent<BoxCollider>();
                        copied.center = box.center;
                        copied.size = box.size;
                    }
                    else if (collider is SphereCollider sphere)
                    {
                        SphereCollider copied = holder.AddComponent<SphereCollider>();
                        copied.center = sphere.center;
                        copied.radius = sphere.radius;
                    }
                    else if (collider is CapsuleCollider capsule)
                    {
                        CapsuleCollider copied = holder.AddComponent<CapsuleCollider>();
                        copied.center = capsule.center;
                        copied.radius = capsule.radius;
                        copied.height = capsule.height;
                        copied.direction = capsule.direction;
                    }
                    else { Object.Destroy(holder); }
                }
            }
            // With worldPositionStays false, the copy sits at the parent's origin with no rotation
            // and unit scale. Without a parent, it stays at the world origin.
            if (parent != null) { copy.transform.SetParent(parent, false); }
            return copy;
        }

        // A local, unnetworked instance of a prefab, scaled and destroyed after
        // the given lifetime.
        public static GameObject Debris(string prefabName, Vector3 position, Quaternion rotation,
            Vector3 scale, float life)
        {
            GameObject prefab = ZNetScene.instance?.GetPrefab(prefabName);
            if (prefab == null) { return null; }
            // The flag is raised only around Instantiate, and the finally block lowers it even if
            // Instantiate throws, so later instantiations are unaffected.
            ZNetView.m_forceDisableInit = true;
            GameObject debris;
            try
            {
                debris = Object.Instantiate(prefab, position, rotation);
            }
            finally
            {
                ZNetView.m_forceDisableInit = false;
            }
            // scale multiplies the prefab's own local scale per axis, so Vector3.one leaves it
            // unchanged.
            debris.transform.localScale = Vector3.Scale(debris.transform.localScale, scale);
            Object.Destroy(debris, life);
            return debris;
        }

        // The world bounds of everything rendered under an object.
        public static Bounds RendererBounds(GameObject go)
        {
            Renderer[] renderers = go.GetComponentsInChildren<Renderer>();
            // Inactive renderers are not counted. With none, a 1-unit box at the object's position
            // is returned. Starting from the first renderer's bounds keeps the world origin out of
            // the result.
            Bounds b = renderers.Length > 0 ? renderers[0].bounds : new Bounds(go.transform.position, Vector3.one);
            foreach (Renderer r in renderers) { b.Encapsulate(r.bounds); }
            return b;
        }
    }
}
