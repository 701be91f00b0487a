/*
 * Flickers small lightning sparks on a visible renderer. The first comes 0.5 to 2 s after Start,
 * then one every 0.8 to 2.6 s. The shared lightning prefab is created on first need.
 */
using NorseDemigods.Controllers;
using UnityEngine;

namespace LoreAccurateDemigods;

// Small lightning flickers at random points on the hammer, now and then, while it is visible.
internal class MjolnirSparks : MonoBehaviour
{
    private float next;
    private Renderer body;

    private void Start()
    {
        body = GetComponent<Renderer>();
        next = Time.time + Random.Range(0.5f, 2f);
    }

    private void Update()
    {
        if (Time.time < next || body == null || !body.isVisible)
        {
            return;
        }

        // The timer moves on before the prefab check, so a missing prefab is retried at the next
        // interval rather than every frame.
        next = Time.time + Random.Range(0.8f, 2.6f);
        if (NorseDemigods.Cache.FxLightningWithoutSoundOffline == null)
        {
            LightningEffect.CreatePrefabs();
        }

        GameObject prefab = NorseDemigods.Cache.FxLightningWithoutSoundOffline;
        if (prefab == null)
        {
            return;
        }

        Bounds b = body.bounds;
        // The point falls inside the ellipsoid that fits the bounding box, so it can land outside
        // the mesh itself.
        Vector3 point = b.center + Vector3.Scale(Random.insideUnitSphere, b.extents);
        GameObject spark = Instantiate(prefab, point, Random.rotation);
        spark.transform.localScale = Vector3.one * Random.Range(0.06f, 0.12f);
        Destroy(spark, 0.25f);
    }
}
