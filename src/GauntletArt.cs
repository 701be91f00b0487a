using System.Collections.Generic;
using UnityEngine;

namespace LoreAccurateDemigods;

// ---------------------------------------------------------------------------
// Procedural art for Jarngreipr: the plates GauntletFx hangs on each arm (a
// bracer round the forearm, a plate with a medallion over the back of the hand,
// a small plate on every finger joint), their rune glow, and the steel, edge,
// band and medallion textures. Slots: 0 and 1 steel, 2 gold, 3 edge, 4 glow,
// 5 engraved.
// ---------------------------------------------------------------------------

internal static class GauntletArt
{
    internal class Piece
    {
        public int Bone; // 0 the elbow, 1 the wrist, 2 to 16 the finger joints
        public MjolnirArt.MeshData Mesh, Glow;
        // The plate's local +z is Back, the back of the hand, and +y is Up, along the limb.
        public Vector3 Origin, Back, Up;
    }

    // The bracer's outer stations (height, radius) in forearm lengths from the elbow, and the
    // slot of each band between them: a rolled rim, gold, the rune band, gold, steel, a
    // flared rim. The lining meets the outside at both rims.
    private static readonly float[] Outer = { 0.3f, 0.2f, 0.34f, 0.228f, 0.42f, 0.224f, 0.74f, 0.205f, 0.8f, 0.205f, 0.96f, 0.2f, 1.02f, 0.222f };
    private static readonly int[] Slots = { 3, 2, 5, 2, 0, 3 };
    private static readonly float[] Inner = { 0.3f, 0.2f, 0.4f, 0.205f, 0.96f, 0.192f, 1.02f, 0.222f };

    // tips holds the hand's 15 finger joints, thumb first, three to a finger.
    public static IEnumerable<Piece> Plan(Vector3 elbow, Vector3 wrist, Vector3[] tips)
    {
        float arm = Vector3.Distance(elbow, wrist);
        Vector3 knuckles = (tips[3] + tips[12]) * 0.5f, across = tips[3] - tips[12];
        float width = across.magnitude, hand = Vector3.Distance(wrist, knuckles);
        // The back of the hand faces away from the thumb.
        Vector3 back = Vector3.Cross(across, knuckles - wrist);
        if (Vector3.Dot(tips[1] - wrist, back) > 0f) back = -back;

        var bracer = new MjolnirArt.MeshData();
        var runes = new MjolnirArt.MeshData();
        for (int i = 0; i < 6; i++)
            Band(bracer, Slots[i], arm, Outer[2 * i], Outer[2 * i + 1], Outer[2 * i + 2], Outer[2 * i + 3], 1f);
        for (int i = 0; i < 3; i++)
            Band(bracer, 1, arm, Inner[2 * i], Inner[2 * i + 1], Inner[2 * i + 2], Inner[2 * i + 3], -1f);
        // The glow lies just over the rune band.
        Band(runes, 4, arm, 0.42f, 0.2267f, 0.74f, 0.2075f, 1f);
        yield return Make(0, elbow, wrist - elbow, back, bracer, runes);

        // The hand plate, curved across the knuckles, with a knuckle bar at its end and a
        // gold-rimmed medallion in its middle.
        var plate = new MjolnirArt.MeshData();
        var medal = new MjolnirArt.MeshData();
        float lift = width * 0.26f;
        plate.Bent(0, 3, (u, v) => new Vector3((u - 0.5f) * width * 1.3f, hand * 1.02f * v, lift - width * 0.5f * (u - 0.5f) * (u - 0.5f)), 6, 4, 0.005f, Vector3.forward);
        plate.Bent(3, 3, (u, v) => new Vector3((u - 0.5f) * width * 1.25f, hand * (0.9f + 0.16f * v), lift + 0.004f - width * 0.5f * (u - 0.5f) * (u - 0.5f)), 6, 1, 0.012f, Vector3.forward);
        Vector3 boss = new Vector3(0f, hand * 0.5f, lift + 0.004f);
        plate.Annulus(2, boss, Vector3.forward, width * 0.2f, width * 0.26f, 20, 1f);
        plate.Annulus(5, boss, Vector3.forward, 0f, width * 0.2f, 20, 1f);
        medal.Annulus(4, boss + Vector3.forward * 0.0015f, Vector3.forward, 0f, width * 0.2f, 20, 1f);
        yield return Make(1, wrist, knuckles - wrist, back, plate, medal);

        for (int i = 0; i < 15; i++)
        {
            // A joint's plate runs to the next joint; the last of each finger runs on to a
            // narrowed tip.
            Vector3 to = i % 3 < 2 ? tips[i + 1] : tips[i] + (tips[i] - tips[i - 1]) * 0.8f;
            float len = Vector3.Distance(tips[i], to), w = width * (i < 3 ? 0.3f : 0.24f), taper = i % 3 == 2 ? 0.35f : 0f;
            var m = new MjolnirArt.MeshData();
            m.Bent(0, 3, (u, v) => new Vector3((u - 0.5f) * w * (1f - taper * v), len * (0.05f + 0.9f * v), w * (0.45f - 1.4f * (u - 0.5f) * (u - 0.5f))), 3, 1, 0.003f, Vector3.forward);
            yield return Make(2 + i, tips[i], to - tips[i], back, m, null);
        }
    }

    private static Piece Make(int bone, Vector3 origin, Vector3 up, Vector3 back, MjolnirArt.MeshData mesh, MjolnirArt.MeshData glow)
    {
        up.Normalize();
        return new Piece { Bone = bone, Origin = origin, Up = up, Back = Vector3.ProjectOnPlane(back, up).normalized, Mesh = mesh, Glow = glow };
    }

    // One ring band of the bracer from (y0, r0) to (y1, r1) in forearm lengths, a little wider
    // across than deep. u runs once round from the palm side, v along the band; facing -1
    // turns it inward.
    private static void Band(MjolnirArt.MeshData m, int slot, float arm, float y0, float r0, float y1, float r1, float facing)
    {
        int start = m.Vertices.Count;
        for (int i = 0; i <= 24; i++)
        {
            float a = i * Mathf.PI / 12f;
            Vector3 round = new Vector3(Mathf.Sin(a) * 1.1f, 0f, -Mathf.Cos(a) * 0.9f) * arm;
            m.Vertices.Add(round * r0 + Vector3.up * (y0 * arm));
            m.Vertices.Add(round * r1 + Vector3.up * (y1 * arm));
            m.Uvs.Add(new Vector2(i / 24f, 0f));
            m.Uvs.Add(new Vector2(i / 24f, 1f));
            if (i > 0)
            {
                int p = start + i * 2 - 2;
                m.TriFacingPublic(slot, p, p + 1, p + 3, round * facing);
                m.TriFacingPublic(slot, p, p + 3, p + 2, round * facing);
            }
        }
    }

    // ---------- textures ----------

    public static Color[] SteelPixels() => MjolnirArt.Sheet(128, 128, (x, y) => Steel(x, y, 0.26f));

    public static Color[] EdgePixels() => MjolnirArt.Sheet(128, 128, (x, y) => Steel(x, y, 0.55f));

    public static Color[] BandEngraved() => MjolnirArt.Sheet(512, 128, (x, y) => Steel(x, y, 0.3f, Groove(BandMarks(x, y))));

    public static Color[] BandGlow() => MjolnirArt.Sheet(512, 128, (x, y) => Glow(BandMarks(x, y)));

    public static Color[] MedalEngraved() => MjolnirArt.Sheet(128, 128, (x, y) => Steel(x, y, 0.4f, Groove(MedalMarks(x, y))));

    public static Color[] MedalGlow() => MjolnirArt.Sheet(128, 128, (x, y) => Glow(MedalMarks(x, y)));

    // Blued steel: a faint hammered mottle over fine streaks drawn along u.
    private static Color Steel(int x, int y, float bright, float shade = 1f)
    {
        float lum = (bright + 0.1f * ThroneArt.Noise.Fbm(x / 30f, y / 30f) + 0.06f * ThroneArt.Noise.Value(x * 0.05f, y * 0.9f, 7f)) * shade;
        return new Color(lum, lum * 1.03f, lum * 1.1f, 1f);
    }

    // Engraving cut dark into the steel, and its pale-blue glow, by texel distance to a stroke.
    private static float Groove(float d) => Mathf.Lerp(0.3f, 1f, Mathf.Clamp01((d - 1.5f) / 3f));

    private static Color Glow(float d) => new Color(0.55f, 0.82f, 1f, Mathf.Clamp01((4f - d) / 2.5f));

    // The band: a line along each edge and twelve runes round it between them.
    private static float BandMarks(int x, int y)
    {
        int cell = x * 12 / 512;
        return Mathf.Min(Mathf.Min(Mathf.Abs(y - 16f), Mathf.Abs(y - 111f)),
            MjolnirArt.Glyph(cell, new Vector2(x, y), new Vector2(cell * 512f / 12f + 10f, 30f), new Vector2(22f, 68f)));
    }

    // The medallion: a ring inside the rim and an arrow rune at the centre, drawn upside down
    // because the medallion's texture lies upside down on the plate.
    private static float MedalMarks(int x, int y)
    {
        Vector2 p = new Vector2(x, 127 - y);
        return Mathf.Min(Mathf.Abs((p - new Vector2(63.5f, 63.5f)).magnitude - 54f),
            MjolnirArt.Glyph(3, p, new Vector2(40f, 28f), new Vector2(48f, 72f)));
    }
}
