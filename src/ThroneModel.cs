/*
 * Turns ThroneArt mesh data into Unity objects and builds the materials they are drawn with. Build
 * makes one mesh whose submeshes are only the slots that have triangles, and picks each submesh's
 * material from the per-kind array that Materials builds once and caches. For the forest kind it
 * adds a tree child whose grown and leafed shapes are blend shapes; for the Asgard kind it adds a
 * ring whose two gate leaves pivot at their hinges. The forest bark is cut at runtime out of a
 * game log's texture, and the goat and chariot kinds borrow shaders or materials from game
 * prefabs, which are looked up once and cached.
 */
using System.Collections.Generic;
using UnityEngine;
using Jotunn.Managers;
using ArtLib = LoreAccurateDemigods.ThroneArt.MeshData;
namespace LoreAccurateDemigods {
/// <summary>Builds the throne models and the materials they are drawn with.</summary>
internal static class ThroneModel {
  public const string ModelName = "throne_model";
  public const string RingName = "throne_ring";
  /// <summary>
  /// Names of the created objects; the two gate leaves are children of the ring object.
  /// </summary>
  public const string DoorLeftName = "ring_gate_left";
  public const string DoorRightName = "ring_gate_right";
  public const string GrowthName = "throne_growth";
  /// <summary>
  /// First creature material found; it stays null until a lookup succeeds, so CreatureMaterial
  /// keeps retrying until then.
  /// </summary>
  private static Material creature;
  /// <summary>
  /// seat, bodySize and bodyCenter come unchanged from ThroneArt.Build; the returned object owns a
  /// new mesh but shares the cached materials of its kind.
  /// </summary>
  public static GameObject Build(int kind, out Vector3 seat, out Vector3 bodySize, out Vector3 bodyCenter) {
    ThroneArt.MeshData data = ThroneArt.Build(kind, out seat, out bodySize, out bodyCenter);
    // Sanitize returns how many vertices it had to fix, so a non-zero count is only logged and the
    // mesh is still built.
    int broken = ThroneArt.Sanitize(data);
    if (broken > 0) Plugin.Log("Throne " + kind + ": " + broken + " broken vertices fixed.");
    Mesh mesh = new Mesh { name = "lad_throne_" + kind };
    // 16-bit indices reach only 65535 vertices, so larger meshes switch to 32-bit indices before
    // any triangles are set.
    if (data.Vertices.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
    mesh.SetVertices(data.Vertices);
    mesh.SetUVs(0, data.Uvs);
    List<int> subMaps = new List<int>();
    // Empty slots get no submesh, so submesh numbers are packed: if only slots 0, 2 and 5 have
    // triangles, subMaps is [0, 2, 5] and slot 5 becomes submesh 2.
    for (int m = 0; m < ThroneArt.Slots; m++) if (data.Triangles[m].Count > 0) subMaps.Add(m);
    mesh.subMeshCount = subMaps.Count;
    for (int n = 0; n < subMaps.Count; n++) mesh.SetTriangles(data.Triangles[subMaps[n]], n);
    // Normals must exist before tangents are computed, and both need the triangles already set.
    mesh.RecalculateNormals();
    mesh.RecalculateTangents();
    mesh.RecalculateBounds();
    Material[] all = Materials(kind);
    Material[] mats = new Material[subMaps.Count];
    // Maps each packed submesh back to its slot's material, so in the example above all[5] is
    // drawn on submesh 2.
    for (int m = 0; m < subMaps.Count; m++) mats[m] = all[subMaps[m]];
    GameObject go = new GameObject(ModelName);
    go.AddComponent<MeshFilter>().sharedMesh = mesh;
    MeshRenderer mr = go.AddComponent<MeshRenderer>();
    mr.sharedMaterials = mats;
    mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
    if (kind == ThroneArt.Forest) Growth(go.transform, all);
    if (kind == ThroneArt.Asgard) Ring(go.transform, all);
    return go;
  }
  /// <summary>
  /// Places the ring at ThroneArt.RingCenter under the throne and hangs a leaf object for each gate
  /// half under the ring.
  /// </summary>
  private static void Ring(Transform parent, Material[] all) {
    ThroneArt.AsgardRingParts(out ThroneArt.MeshData ring, out ThroneArt.MeshData left, out ThroneArt.MeshData right);
    GameObject circle = Renderer(ring, all, RingName, false);
    circle.transform.SetParent(parent, false);
    circle.transform.localPosition = ThroneArt.RingCenter;
    foreach (bool isLeft in new[] { true, false }) {
      ThroneArt.MeshData door = isLeft ? left : right;
      // Each leaf's vertices are shifted so its origin lies on the hinge, and the object is then
      // moved back by the same offset, so it looks unchanged but turns about the hinge. A
      // left-door vertex at x = -0.5 becomes 0.14 locally and lands at -0.5 again. The door data
      // is changed in place.
      Vector3 hinge = new Vector3(isLeft ? -0.64f : 0.64f, 0f, 0f);
      for (int v = 0; v < door.Vertices.Count; v++) door.Vertices[v] -= hinge;
      GameObject leaf = Renderer(door, all, isLeft ? DoorLeftName : DoorRightName, false);
      leaf.transform.SetParent(circle.transform, false);
      leaf.transform.localPosition = hinge;
    }
  }
  /// <summary>
  /// Builds a standalone mesh object the same way Build does, without logging the Sanitize count.
  /// With turnOut the winding is flipped on a copy of each triangle list, so the caller's data
  /// keeps its original order.
  /// </summary>
  internal static GameObject Renderer(ThroneArt.MeshData data, Material[] all, string name, bool turnOut = false) {
    ThroneArt.Sanitize(data);
    Mesh mesh = new Mesh { name = "lad_" + name };
    if (data.Vertices.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
    mesh.SetVertices(data.Vertices);
    mesh.SetUVs(0, data.Uvs);
    List<int> subMaps = new List<int>();
    for (int m = 0; m < ThroneArt.Slots; m++) if (data.Triangles[m].Count > 0) subMaps.Add(m);
    mesh.subMeshCount = subMaps.Count;
    for (int n = 0; n < subMaps.Count; n++) {
      List<int> tris = data.Triangles[subMaps[n]];
      if (turnOut) { // its windings the other way round
        tris = new List<int>(tris);
        // Swapping the second and third index of each triangle reverses it, so the face and its
        // recalculated normal point the other way; any indices left over after the last full
        // triangle are kept as they are.
        for (int t = 0; t + 2 < tris.Count; t += 3) {
          int swap = tris[t + 1];
          tris[t + 1] = tris[t + 2];
          tris[t + 2] = swap;
        }
      }
      mesh.SetTriangles(tris, n);
    }
    mesh.RecalculateNormals();
    mesh.RecalculateTangents();
    mesh.RecalculateBounds();
    Material[] mats = new Material[subMaps.Count];
    for (int m = 0; m < subMaps.Count; m++) mats[m] = all[subMaps[m]];
    GameObject go = new GameObject(name);
    go.AddComponent<MeshFilter>().sharedMesh = mesh;
    MeshRenderer mr = go.AddComponent<MeshRenderer>();
    mr.sharedMaterials = mats;
    mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
    return go;
  }
  /// <summary>The forest throne's tree: the bare shape as its mesh, the grown and the
  /// leafed shapes as blend shapes on top of it.</summary>
  private static void Growth(Transform parent, Material[] all) {
    // Three versions of the same tree: (0, 0) is the bare base mesh, (1, 0) the grown stage and
    // (1, 1) the leafed stage.
    ThroneArt.MeshData bark = ThroneArt.ForestGrowth(0f, 0f);
    ThroneArt.MeshData crown = ThroneArt.ForestGrowth(1f, 0f);
    ThroneArt.MeshData lit = ThroneArt.ForestGrowth(1f, 1f);
    ThroneArt.Sanitize(bark);
    ThroneArt.Sanitize(crown);
    ThroneArt.Sanitize(lit);
    int verts = bark.Vertices.Count;
    // Blend shapes need one vertex per base vertex, so if the counts differ no growth object is
    // added and the throne stays without a tree.
    if (lit.Vertices.Count != verts || crown.Vertices.Count != verts) {
      Plugin.Log("Forest throne growth shapes do not match; the tree will not grow.");
      return;
    }
    List<int> subMaps = new List<int>();
    // Submeshes, triangles and UVs all come from the leafed version and are used for the base and
    // for every stage, which relies on all three versions sharing one vertex order.
    for (int m = 0; m < ThroneArt.Slots; m++) if (lit.Triangles[m].Count > 0) subMaps.Add(m);
    Mesh mesh = new Mesh { name = "lad_throne_growth" };
    if (verts > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
    mesh.SetVertices(bark.Vertices);
    mesh.SetUVs(0, lit.Uvs);
    mesh.subMeshCount = subMaps.Count;
    for (int m = 0; m < subMaps.Count; m++) mesh.SetTriangles(lit.Triangles[subMaps[m]], m);
    mesh.RecalculateNormals();
    // Each frame's deltas are taken from the previous stage, not from the base, so full leaves
    // needs both shapes at weight 100. A vertex at y 0 bare, 2 grown and 2.5 leafed gets deltas of
    // 2 for grown and 0.5 for leaves.
    Vector3[] prevNormals = mesh.normals;
    List<Vector3> prevVertices = bark.Vertices;
    string[] frames = { "grown", "leaves" };
    ThroneArt.MeshData[] stages = { crown, lit };
    for (int s = 0; s < stages.Length; s++) {
      ThroneArt.MeshData stage = stages[s];
      Vector3[] deltaVertices = new Vector3[verts];
      Vector3[] deltaNormals = new Vector3[verts];
      // Temporary mesh that exists only to compute this stage's normals with the shared triangles;
      // it is destroyed once they are read.
      Mesh shape = new Mesh();
      if (verts > 65000) shape.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
      shape.SetVertices(stage.Vertices);
      shape.subMeshCount = subMaps.Count;
      for (int m = 0; m < subMaps.Count; m++) shape.SetTriangles(lit.Triangles[subMaps[m]], m);
      shape.RecalculateNormals();
      Vector3[] stageNormals = shape.normals;
      for (int v = 0; v < verts; v++) {
        deltaVertices[v] = stage.Vertices[v] - prevVertices[v];
        deltaNormals[v] = stageNormals[v] - prevNormals[v];
      }
      // A single frame at weight 100, with no tangent deltas.
      mesh.AddBlendShapeFrame(frames[s], 100f, deltaVertices, deltaNormals, null);
      Object.Destroy(shape);
      prevVertices = stage.Vertices;
      prevNormals = stageNormals;
    }
    // The bounds come from the bare vertices and are widened by the leafed ones, because with
    // updateWhenOffscreen off the renderer keeps these bounds and would otherwise be culled while
    // the grown tree is still on screen.
    mesh.RecalculateBounds();
    Bounds bounds = mesh.bounds;
    foreach (Vector3 p in lit.Vertices) bounds.Encapsulate(p);
    Material[] mats = new Material[subMaps.Count];
    for (int m = 0; m < subMaps.Count; m++) mats[m] = all[subMaps[m]];
    GameObject growth = new GameObject(GrowthName);
    growth.transform.SetParent(parent, false);
    // A SkinnedMeshRenderer is used because blend shape weights only take effect through one; the
    // mesh has no bones.
    SkinnedMeshRenderer forest = growth.AddComponent<SkinnedMeshRenderer>();
    forest.sharedMesh = mesh;
    forest.sharedMaterials = mats;
    forest.localBounds = bounds;
    forest.updateWhenOffscreen = false;
    forest.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
  }
  /// <summary>The tree's bark, cropped out of the texture of one of the game's logs.</summary>
  private static Material PineBark() {
    // Tries the logs in this order and takes the first whose renderer, texture and mesh are
    // present and whose crop succeeds; each prefab is looked up in ZNetScene first, then through
    // PrefabManager.
    foreach (string trunk in new[] { "PineTree_log", "PineTree_log_half", "FirTree_log", "FirTree_log_half", "Oak_log", "Beech_log" }) {
      GameObject model = ZNetScene.instance?.GetPrefab(trunk) ?? PrefabManager.Instance.GetPrefab(trunk);
      Renderer renderer = model != null ? model.GetComponentInChildren<MeshRenderer>(true) : null;
      Material stump = renderer != null ? renderer.sharedMaterial : null;
      MeshFilter meshFilter = renderer != null ? renderer.GetComponent<MeshFilter>() : null;
      if (stump == null || stump.mainTexture == null || meshFilter == null || meshFilter.sharedMesh == null) continue;
      Texture2D cropped = CropBark(stump.mainTexture, meshFilter.sharedMesh, out string how);
      // This is logged whether or not the crop worked; on failure how holds the reason.
      Plugin.Log("Forest throne bark from " + trunk + " / " + stump.mainTexture.name + ": " + how);
      if (cropped == null) continue;
      Material bark = KvasirBarkArt.Lit(Color.white, cropped);
      // Bark is kept almost matte.
      if (bark.HasProperty("_Glossiness")) bark.SetFloat("_Glossiness", 0.05f);
      return bark;
    }
    foreach (string chest in new string[0]) {
      GameObject prefab = ZNetScene.instance?.GetPrefab(chest) ?? PrefabManager.Instance.GetPrefab(chest);
      if (prefab == null) continue;
      foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true)) foreach (Material mat in renderer.sharedMaterials) {
        if (mat == null || mat.mainTexture == null) continue;
        string name = mat.name.ToLowerInvariant();
        if (name.Contains("bark") || name.Contains("trunk") || name.Contains("stem")) {
          Plugin.Log("Forest throne bark from " + chest + " / " + mat.name + ".");
          return Copy(mat);
        }
      }
      List<string> found = new List<string>();
      foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true)) foreach (Material mat in renderer.sharedMaterials) {
        if (mat != null) found.Add(mat.name);
      }
      Plugin.Log("No bark material on " + chest + ": " + string.Join(", ", found));
    }
    // Null lets Materials fall back to the drawn texture for the forest slot.
    return null;
  }
  /// <summary>The part of a log's texture that its sides use, cut out and turned so the
  /// bark runs along it; null if the mesh cannot be read or has no usable sides.</summary>
  private static Texture2D CropBark(Texture texture, Mesh mesh, out string how) {
    // The vertex, UV and triangle arrays can only be read from a readable mesh.
    if (!mesh.isReadable) {
      how = "its mesh cannot be read";
      return null;
    }
    Vector3[] verts = mesh.vertices;
    Vector2[] uvs = mesh.uv;
    int[] tris = mesh.triangles;
    if (uvs == null || uvs.Length != verts.Length || tris.Length == 0) {
      how = "no texture coordinates";
      return null;
    }
    Bounds bounds = mesh.bounds;
    Vector3 size = bounds.size;
    // The log's length axis is taken as the longest side of its bounds: a size of (0.4, 0.4, 4)
    // gives 2, meaning z.
    int lengthAxis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
    HashSet<int> sides = new HashSet<int>();
    for (int t = 0; t < tris.Length; t += 3) {
      // Face normal from the cross product; triangles with almost no area are skipped because they
      // have no direction.
      Vector3 n = Vector3.Cross(verts[tris[t + 1]] - verts[tris[t]], verts[tris[t + 2]] - verts[tris[t]]);
      if (n.sqrMagnitude < 1e-12f) continue;
      // A normalized normal with more than 0.35 along the length axis marks an end cap, so only
      // faces whose normal lies roughly across the log count as sides.
      if (Mathf.Abs(n.normalized[lengthAxis]) > 0.35f) continue;
      sides.Add(tris[t]);
      sides.Add(tris[t + 1]);
      sides.Add(tris[t + 2]);
    }
    // Fewer than six side vertices, about two triangles, is too little to measure.
    if (sides.Count < 6) {
      how = "no sides found";
      return null;
    }
    float minU = float.MaxValue;
    float maxU = float.MinValue;
    float minV = float.MaxValue;
    float maxV = float.MinValue;
    float depth = 0, meanU = 0, meanV = 0;
    foreach (int v in sides) {
      Vector2 uv = uvs[v];
      minU = Mathf.Min(minU, uv.x);
      maxU = Mathf.Max(maxU, uv.x);
      minV = Mathf.Min(minV, uv.y);
      maxV = Mathf.Max(maxV, uv.y);
      // depth becomes the mean position of the side vertices along the length axis.
      depth += verts[v][lengthAxis];
      meanU += uv.x;
      meanV += uv.y;
    }
    depth /= sides.Count;
    meanU /= sides.Count;
    meanV /= sides.Count;
    float widthU = 0, widthV = 0;
    // Sums how much U and V move together with position along the log; the larger sum names the
    // texture direction the bark runs along. A vertex 1 unit past the middle whose u is 0.2 above
    // the mean adds 0.2 to widthU.
    foreach (int p in sides) {
      float mean = verts[p][lengthAxis] - depth;
      widthU += Mathf.Abs(mean * (uvs[p].x - meanU));
      widthV += Mathf.Abs(mean * (uvs[p].y - meanV));
    }
    // Trims 2% of the range from each edge to keep clear of seams: a U range of 0.1 to 0.6 pads by
    // 0.01 and becomes 0.11 to 0.59.
    float padU = (maxU - minU) * 0.02f;
    float padV = (maxV - minV) * 0.02f;
    minU += padU;
    maxU -= padU;
    minV += padV;
    maxV -= padV;
    // A range under 0.02 after trimming is treated as having no usable bark.
    if (maxU - minU < 0.02f || maxV - minV < 0.02f) {
      how = "its bark area is too small";
      return null;
    }
    bool turned = widthU > widthV; // the bark runs along U
    // Blit with scale and offset samples only the chosen UV rectangle and stretches it over the
    // 256 by 256 target.
    RenderTexture source = RenderTexture.GetTemporary(256, 256, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
    // The active render target is saved here and restored after ReadPixels, which reads from
    // whatever target is active.
    RenderTexture previous = RenderTexture.active;
    Graphics.Blit(texture, source, new Vector2(maxU - minU, maxV - minV), new Vector2(minU, minV));
    RenderTexture.active = source;
    Texture2D crop = new Texture2D(256, 256, TextureFormat.RGBA32, false, false);
    crop.ReadPixels(new Rect(0, 0, 256, 256), 0, 0);
    crop.Apply();
    RenderTexture.active = previous;
    RenderTexture.ReleaseTemporary(source);
    Color[] pixels = crop.GetPixels();
    Object.Destroy(crop);
    if (turned) {
      Color[] turn = new Color[pixels.Length];
      // Transposes the pixels so bark that ran along U runs along V; the output pixel at (x 3, y
      // 10) comes from source pixel (x 10, y 3).
      for (int y = 0; y < 256; y++) for (int x = 0; x < 256; x++) turn[y * 256 + x] = pixels[x * 256 + y];
      pixels = turn;
    }
    // The final texture has mipmaps, is sRGB and repeats, so it can tile along the trunk.
    Texture2D bark = new Texture2D(256, 256, TextureFormat.RGBA32, true, false);
    bark.SetPixels(pixels);
    bark.wrapMode = TextureWrapMode.Repeat;
    bark.Apply();
    // Invariant culture keeps the decimal point fixed in the log line.
    how = string.Format(System.Globalization.CultureInfo.InvariantCulture, "bark at u {0:0.00}-{1:0.00}, v {2:0.00}-{3:0.00}{4}", minU, maxU, minV, maxV, turned ? ", turned" : "");
    return bark;
  }
  /// <summary>A lit material with another material's texture and normal map.</summary>
  private static Material Copy(Material source) {
    // The first of _BumpMap or _NormalMap that holds a texture on the source becomes the copy's
    // _BumpMap.
    Material to = KvasirBarkArt.Lit(Color.white, null);
    to.mainTexture = source.mainTexture;
    to.mainTextureScale = Vector2.one;
    foreach (string property in new[] { "_BumpMap", "_NormalMap" }) {
      if (source.HasProperty(property) && source.GetTexture(property) != null && to.HasProperty("_BumpMap")) {
        to.SetTexture("_BumpMap", source.GetTexture(property));
        to.EnableKeyword("_NORMALMAP");
        break;
      }
    }
    if (to.HasProperty("_Glossiness")) to.SetFloat("_Glossiness", 0.05f);
    return to;
  }
  /// <summary>Adds the back faces of every triangle.</summary>
  private static void TwoSided(ArtLib d) {
    // Every vertex is duplicated, and the back faces use the duplicates with reversed winding, so
    // after normals are recalculated the back faces get their own normals rather than averaging
    // with the front. The back indices are computed from the original count before the copies are
    // appended: with n = 100, triangle (0, 1, 2) gains (100, 102, 101). Uvs must have one entry
    // per vertex.
    int n = d.Vertices.Count;
    List<int>[] back = new List<int>[ThroneArt.Slots];
    for (int m = 0; m < ThroneArt.Slots; m++) {
      back[m] = new List<int>();
      List<int> tris = d.Triangles[m];
      for (int t = 0; t + 2 < tris.Count; t += 3) {
        back[m].Add(tris[t] + n);
        back[m].Add(tris[t + 2] + n); // same triangles, the other direction round
        back[m].Add(tris[t + 1] + n);
      }
    }
    for (int v = 0; v < n; v++) {
      d.Vertices.Add(d.Vertices[v]);
      d.Uvs.Add(d.Uvs[v]);
    }
    for (int m = 0; m < ThroneArt.Slots; m++) d.Triangles[m].AddRange(back[m]);
  }
  /// <summary>
  /// Only properties the shader has are touched: metal values go to zero, both smoothness names get
  /// gloss, and emission is cleared.
  /// </summary>
  internal static void Matte(Material m, float gloss) {
    if (m.HasProperty("_MetallicGlossMap")) m.SetTexture("_MetallicGlossMap", Texture2D.blackTexture);
    foreach (string name in new[] { "_Metallic", "_MetalicValue", "_Metal", "_UseGlossmap" }) {
      if (m.HasProperty(name)) m.SetFloat(name, 0f);
    }
    foreach (string name in new[] { "_Glossiness", "_Smoothness" }) {
      if (m.HasProperty(name)) m.SetFloat(name, gloss);
    }
    if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", Texture2D.blackTexture);
    if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
  }
  /// <summary>
  /// The result is cached per prefab name even when it is null, so a failed lookup is not retried.
  /// It tries the named prefab, then piece_chair, then woodwall, and takes the first mesh or
  /// skinned renderer whose shader name does not contain Snow.
  /// </summary>
  internal static Material PieceMaterial(string prefabName) {
    if (!pieceMaterials.TryGetValue(prefabName, out Material shared)) {
      foreach (string referenceName in new[] { prefabName, "piece_chair", "woodwall" }) {
        GameObject prefab = PrefabManager.Instance.GetPrefab(referenceName);
        if (prefab == null) continue;
        foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true)) {
          if ((r is MeshRenderer || r is SkinnedMeshRenderer) && r.sharedMaterial != null && r.sharedMaterial.shader != null && !r.sharedMaterial.shader.name.Contains("Snow")) {
            shared = r.sharedMaterial;
            break;
          }
        }
        if (shared != null) {
          Plugin.Log("Pieces drawn after " + referenceName + "'s material " + shared.name + " (" + shared.shader.name + ").");
          break;
        }
      }
      pieceMaterials[prefabName] = shared;
    }
    return shared;
  }
  internal static Material CreatureMaterial() {
    // Each call retries the lookup until a material is found; the first of Troll, Boar and Neck
    // with a skinned renderer material wins.
    if (creature == null) foreach (string referenceName in new[] { "Troll", "Boar", "Neck" }) {
        GameObject prefab = PrefabManager.Instance.GetPrefab(referenceName);
        SkinnedMeshRenderer renderer = prefab != null ? prefab.GetComponentInChildren<SkinnedMeshRenderer>(true) : null;
        if (renderer != null && renderer.sharedMaterial != null) {
          creature = renderer.sharedMaterial;
          Plugin.Log("Golem goats drawn with the " + referenceName + "'s shader: " + creature.shader.name);
          break;
        }
      }
    return creature;
  }
  /// <summary>
  /// Returns one material per slot, indexed by slot label and cached per kind, so every throne of a
  /// kind shares the same material objects.
  /// </summary>
  internal static Material[] Materials(int kind) {
    if (materials.TryGetValue(kind, out Material[] buildMaterials)) return buildMaterials;
    Material[] items = new Material[ThroneArt.Slots];
    for (int label = 0; label < ThroneArt.Slots; label++) {
      // The forest's slot 0 uses the cropped bark when one was found; otherwise it falls through
      // to the drawn texture like every other slot.
      if (kind == ThroneArt.Forest && label == 0) {
        Material weather = PineBark();
        if (weather != null) {
          items[label] = weather;
          continue;
        }
      }
      int size = ThroneArt.SizeFor(kind);
      // The base texture is size by size pixels, drawn from ThroneArt's colours for this kind and
      // slot.
      Texture2D draw = MjolnirModel.Make(ThroneArt.Pixels(kind, label), size, size, TextureWrapMode.Repeat);
      bool creatureLike = kind == ThroneArt.GoatDark || kind == ThroneArt.GoatWhite;
      // Goats use the cleaned creature shader, the chariot uses the Cart piece material, and every
      // other kind uses a plain lit material.
      Material large = creatureLike
        ? MjolnirModel.Lit(CreatureMaterial() != null ? KvasirBarkArt.Clean(CreatureMaterial().shader) : null, draw)
        : kind == ThroneArt.Chariot ? MjolnirModel.Lit(PieceMaterial("Cart"), draw)
        : KvasirBarkArt.Lit(Color.white, draw);
      // This matte base gloss may be overwritten by the per-slot branches below.
      if (creatureLike || kind == ThroneArt.Chariot) Matte(large, 0.12f);
      if (label == 1) {
        Plugin.Log("Materials of kind " + kind + " drawn with " + large.shader.name + ".");
      }
      // Only the first matching branch of this chain applies. Shine may return a different
      // material, so its result is always assigned back.
      bool shiny = kind == ThroneArt.Asgard && (label == 0 || label == 1 || label == 6);
      bool setting = kind == ThroneArt.Asgard && label == 4;
      if (shiny) large = MjolnirModel.Shine(large, 0.9f, 0.78f);
      else if (kind == ThroneArt.Sea && (label == 6 || label == 7 || label == 8)) {
        large = MjolnirModel.Shine(large, 0.1f, label == 8 ? 0.55f : 0.93f);
        if (large.HasProperty("_EmissionColor")) {
          large.EnableKeyword("_EMISSION");
          // Sea slot 7 gets one tint and slots 6 and 8 another; a glow map further down replaces
          // this colour.
          large.SetColor("_EmissionColor", label == 7 ? new Color(0.03f, 0.1f, 0.18f) : new Color(0.07f, 0.13f, 0.17f));
        }
      } else if (kind == ThroneArt.Chariot && label == 2) {
        large = MjolnirModel.Shine(large, 0.5f, 0.4f);
      } else if (creatureLike) {
        Matte(large, label == 3 ? 0.4f : 0.22f);
      } else if (kind == ThroneArt.Chariot) {
        Matte(large, label == 4 ? 0.05f : 0.2f);
      } else if (kind == ThroneArt.Sea && label == 9) {
        large = MjolnirModel.Shine(large, 0.15f, 0.88f);
      } else if (kind == ThroneArt.Sea && label == 5) {
        large = MjolnirModel.Shine(large, 0.8f, 0.6f);
      } else if (kind == ThroneArt.Asgard && label == 8) {
        large = MjolnirModel.Shine(large, 0.15f, 0.8f);
      } else if (kind == ThroneArt.Asgard && label == 5) {
        large = MjolnirModel.Shine(large, 0.5f, 0.55f);
      } else if (kind == ThroneArt.Asgard && (label == 2 || label == 7) && large.HasProperty("_Glossiness")) {
        large.SetFloat("_Glossiness", label == 2 ? 0.6f : 0.4f);
      } else if (setting) {
        large = MjolnirModel.Shine(large, 0.2f, 0.92f);
      } else if (large.HasProperty("_Glossiness")) {
        large.SetFloat("_Glossiness", kind == ThroneArt.Sea && label != 4 ? 0.3f : 0.08f);
      }
      // When ThroneArt supplies a glow map, it overrides any emission colour set above; a white
      // colour times 2.2 lets the map decide the hue.
      Color[] glow = ThroneArt.Emission(kind, label);
      if (glow != null && large.HasProperty("_EmissionColor")) {
        large.EnableKeyword("_EMISSION");
        if (large.HasProperty("_EmissionMap")) large.SetTexture("_EmissionMap", MjolnirModel.Make(glow, size, size, TextureWrapMode.Repeat));
        large.SetColor("_EmissionColor", Color.white * 2.2f);
        large.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
      }
      // The normal strength passed to ThroneArt is 5 for goats, 3.5 for the chariot and 6 for all
      // other kinds.
      Color[] normals = ThroneArt.Normals(kind, label, creatureLike ? 5f : kind == ThroneArt.Chariot ? 3.5f : 6f);
      if (normals != null && large.HasProperty("_BumpMap")) {
        // The last constructor argument makes the normal map linear rather than sRGB, which normal
        // maps need.
        Texture2D bump = new Texture2D(size, size, TextureFormat.RGBA32, true, true);
        bump.SetPixels(normals);
        bump.wrapMode = TextureWrapMode.Repeat;
        bump.Apply();
        large.SetTexture("_BumpMap", bump);
        large.EnableKeyword("_NORMALMAP");
        if (large.HasProperty("_BumpScale")) large.SetFloat("_BumpScale", 1f);
      } else if (normals == null) {
        if (creatureLike || kind == ThroneArt.Chariot) {
          large.DisableKeyword("_NORMALMAP");
        }
      }
      items[label] = large;
    }
    // The array is stored only after every slot is built, so a partly built set is never returned
    // from the cache.
    materials[kind] = items;
    return items;
  }
  /// <summary>
  /// Caches keyed by throne kind and by prefab name; both live for the whole session.
  /// </summary>
  private static readonly Dictionary<int, Material[]> materials = new Dictionary<int, Material[]>();
  private static readonly Dictionary<string, Material> pieceMaterials = new Dictionary<string, Material>();
}}
