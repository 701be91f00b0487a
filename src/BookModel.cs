/*
 * Builds the poetry book as a prop out of collider-less cube primitives that all share four cached
 * materials. Build makes the closed book and, on its first call, creates those materials.
 * BuildOpen calls Build only for that first-use setup, throws its result away, and then lays out
 * two angled leaves and a warm point light. Each material is a copy of BaseMaterial or the line
 * material, with a plain colour texture and no bump, gloss or emission maps.
 */
using UnityEngine;

namespace LoreAccurateDemigods;

// The poetry book, closed and open, built from primitive boxes: leather cover, pages,
// straps and brass buckles; the open one with a warm glow above it.
internal static class BookModel
{
    /// <summary>
    /// Created once, on the first Build call, and then shared by every book; setting BaseMaterial
    /// after that has no effect on them.
    /// </summary>
    private static Material leather;
    private static Material strap;
    private static Material brass;
    private static Material pages;

    /// <summary>The material the book's materials are copied from when set; otherwise the
    /// line material is used.</summary>
    public static Material BaseMaterial;

    private static Material Make(Color color)
    {
        // Copying gives each colour its own instance, so changing its texture leaves the source
        // material as it was.
        Material material = BaseMaterial != null ? new Material(BaseMaterial) : new Material(Combat.LineMaterial);
        material.mainTexture = TextureTools.Solid(color);
        if (material.HasProperty("_Color"))
        {
            // A white tint lets the solid texture's colour show unchanged instead of being
            // multiplied by the base material's colour.
            material.color = Color.white;
        }

        // The base material's own maps are cleared.
        foreach (string slot in new[] { "_BumpMap", "_MetallicGlossMap", "_EmissionMap" })
        {
            if (material.HasProperty(slot))
            {
                material.SetTexture(slot, null);
            }
        }

        return material;
    }

    public static GameObject Build(Transform parent)
    {
        if (leather == null)
        {
            // Brass is given a dark colour here, as in the inventory icon.
            leather = Make(new Color(0.36f, 0.16f, 0.08f));
            strap = Make(new Color(0.22f, 0.1f, 0.05f));
            brass = Make(new Color(0.2f, 0.18f, 0.16f));
            pages = Make(new Color(0.92f, 0.88f, 0.78f));
        }

        GameObject book = new GameObject("poetry_book");
        book.transform.SetParent(parent, false);
        // Cover block 0.20 wide, 0.055 high and 0.28 deep. The pages below are smaller in every
        // dimension but shifted 0.012 along x, so they stick out about 0.0045 past the cover on
        // the +x side only. That strip is the visible page edge.
        Box(book.transform, leather, new Vector3(0f, 0f, 0f), new Vector3(0.20f, 0.055f, 0.28f));
        Box(book.transform, pages, new Vector3(0.012f, 0f, 0f), new Vector3(0.185f, 0.042f, 0.265f));
        // The straps are slightly larger than the cover (0.21 × 0.062), so they wrap around it at
        // z ±0.07.
        Box(book.transform, strap, new Vector3(0f, 0f, 0.07f), new Vector3(0.21f, 0.062f, 0.03f));
        Box(book.transform, strap, new Vector3(0f, 0f, -0.07f), new Vector3(0.21f, 0.062f, 0.03f));
        // Each buckle is centred at y 0.032 with a height of 0.012, spanning 0.026 to 0.038, so it
        // sits on the top of the strap (0.031).
        Box(book.transform, brass, new Vector3(0.03f, 0.032f, 0.07f), new Vector3(0.035f, 0.012f, 0.04f));
        Box(book.transform, brass, new Vector3(0.03f, 0.032f, -0.07f), new Vector3(0.035f, 0.012f, 0.04f));
        return book;
    }

    public static GameObject BuildOpen(Transform parent)
    {
        // Object.Destroy takes effect at the end of the frame, so the closed book exists briefly
        // alongside the open one.
        Object.Destroy(Build(parent).gameObject);
        GameObject open = new GameObject("poetry_book_open");
        open.transform.SetParent(parent, false);
        foreach (float side in new[] { -1f, 1f })
        {
            GameObject leaf = new GameObject("leaf");
            leaf.transform.SetParent(open.transform, false);
            // The two leaves are mirrored: each is tilted 10° the opposite way about the spine
            // (the z axis through the origin).
            leaf.transform.localRotation = Quaternion.Euler(0f, 0f, side * -10f);
            // An offset of ±0.10, half the leaf width, puts each leaf's inner edge on the spine.
            // The pages sit on it: the cover top is at 0.005 and the pages span 0.005 to 0.019.
            Box(leaf.transform, leather, new Vector3(side * 0.10f, 0f, 0f), new Vector3(0.20f, 0.010f, 0.28f));
            Box(leaf.transform, pages, new Vector3(side * 0.095f, 0.012f, 0f), new Vector3(0.185f, 0.014f, 0.265f));
        }

        GameObject glowGo = new GameObject("book_glow");
        glowGo.transform.SetParent(open.transform, false);
        glowGo.transform.localPosition = Vector3.up * 0.2f;
        Light glow = glowGo.AddComponent<Light>();
        glow.color = new Color(1.0f, 0.82f, 0.45f);
        glow.range = 2.5f;
        glow.intensity = 1.6f;
        glow.shadows = LightShadows.None;
        return open;
    }

    private static void Box(Transform parent, Material material, Vector3 position, Vector3 size)
    {
        GameObject g = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // DestroyImmediate removes the cube's collider at once, so the prop never collides within
        // the frame it is built.
        Object.DestroyImmediate(g.GetComponent<Collider>());
        g.transform.SetParent(parent, false);
        g.transform.localPosition = position;
        g.transform.localScale = size;
        g.GetComponent<MeshRenderer>().sharedMaterial = material;
    }
}
