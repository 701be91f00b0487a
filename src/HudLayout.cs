/*
 * Static geometry for the cast HUD stage: constants give the sizes, scales and offsets of the
 * ring, plate, belt, shelves, column and crown row, all set around the CenterX/CenterY anchor.
 * Four placement helpers turn an item index into x and y through out parameters, and ShapeOf maps
 * an identifier to one of three shape indices. No state is kept, so the helpers can be called in
 * any order and give the same result for the same input.
 */
using System;

namespace LoreAccurateDemigods
{
  // Single source of truth for the cast HUD stage geometry -- the geometry sheet.
  internal static class HudLayout
  {
    // Stage size.
    public const float Width  = 560f;
    public const float Height = 260f;
    // Cast HUD anchor X from the side centre. The shelves spread left of the
    // ring and the columns hang to the right, so the dock sits in from the
    // screen corner rather than riding it. It carries its own Y: the shelves
    // sag below the ring, so the dock is lifted to keep the shelf row on screen.
    public const float CenterX = -146f;
    public const float CenterY =  92f;

    // ---- Geometry sheet: the one centre-out cast HUD, one spoke per tick. ----
    // The ring stays the GREY meter: it holds current health and resource. The
    // breath-idle and possession mood belong in the casting card and boss bar,
    // where the actual possession and fight state are explained.
    public const float FrameSize     = 136f;   // bronze ring sprite
    public const float ResourceRing  = 100f;   // span of the resource band
    public const float Halo          = 210f;   // heraldic breath ring behind it
    public const float Emblem        = 58f;    // icy medallion the tick rows seat in
    public const float SlotOuter     = 74f;    // on-deck slot backing (74x74)
    public const float IconSize      = 38f;    // armed icon inside the frame
    public const float SlotGlow      = 124f;   // armed-spark diameter

    // Battle plate, same as the watch pill: name, lifeform chip, rank, boons.
    public const float ChipY         = -42f;   // forge/gate chip line
    public const float ChipHeight    = 28f;    // same as the watch pill chip
    public const float ChipMax       = 68f;    // widest chip that seats in the plate
    public const float BadgeX        = 23f;    // state badge at the pill edge
    public const float BadgeY        = 19f;
    public const float Badge         = 23f;    // diameter, matching the watch pill
    public const float PipY          = -24f;   // boon pip row above the status
    public const float PipStep       = 9f;     // pip pitch
    public const float Pip           = 9f;     // pip diameter
    public const float NameY         = 11f;
    public const float StatusY       = 56f;
    public const float BackdropWidth = 800f;   // covers the shelf cascade above
    public const float BackdropHeight = 380f;  // covers the sag below the ring

    // Lateral arsenal belt: up to four HUD sockets running left on one row.
    public const float FirstX        = -245f;
    public const float Step          = 72f;
    public const float RowY          = 56f;
    public const int RowMax          = 4;

    // Power shelves: smaller cast shrines running left from near the ring.
    public const float ShelfScale    = 0.56f;
    public const float ShelfStep     = 44f;
    public const float ShelfY        = 120f;
    public const float ShelfX        = -241f;
    public const int   ShelfMax      = 6;

    // Right lane: a column of entries stepping downward.
    public const float ColumnX       = -46f;
    public const float ColumnY       = 40f;
    public const float ColumnStep    = 74f;
    public const float ColumnScale   = 0.76f;
    public const float ColumnCoolScale = 0.56f;
    public const int   ColumnMax     = 3;

    // Crown row: up to three crowns spread around the centre line, never
    // running past the tray's right edge (-110).
    public const float CrownY        = 192f;   // lifted clear of the tray corner
    public const float CrownStep     = 66f;
    public const float CrownRight    = -110f;  // right edge: tray's right edge
    public const float CrownScale    = 0.84f;
    public const float CrownCoolScale = 0.64f;
    public const int   CrownMax      = 3;      // three bound allies
    // Vector guide. It follows the rune, so the field medallions dim or
    // flare with their state instead of floating as a detached diamond.
    public const float RuneRing      = 1.42f;
    // The crowned allies' travelling gold seam sweeps a border-halo rim.
    public const float CrownAura     = 1.9f;
    public const int   MaxSlots      = 16;

    public static void Row(int index, out float x, out float y)
    {
      // Index 0 sits at -245 and each further socket moves 72 left, so index 3 lands at -461;
      // nothing here clamps index to RowMax.
      x = FirstX - index * Step;
      y = RowY;
    }

    // Shelves step left from the first shrine along one row.
    public static void Shelf(int index, out float x, out float y)
    {
      // Same leftward stepping as the belt but tighter: index 5 gives -241 - 5*44 = -461, on the
      // single ShelfY line.
      x = ShelfX - index * ShelfStep;
      y = ShelfY;
    }

    public static void Column(int index, out float x, out float y)
    {
      x = ColumnX;
      // X stays fixed and y grows by ColumnStep per entry: index 2 gives 40 + 2*74 = 188.
      y = ColumnY + index * ColumnStep;
    }

    // Crowns spread evenly around the centre line; a row whose last crown
    // would pass the right edge slides left to stay clear of it. With three
    // crowns the middle one sits slightly lower.
    public static void Crown(int index, int count, out float x, out float y)
    {
      // Centres the crown row on CenterX. For count 3, first = -146 - 2*66*0.5 = -212.
      float first = CenterX - (count - 1) * CrownStep * 0.5f;
      // Slide is zero or negative, so the row only ever moves left. Count 3: the last crown would
      // be at -212 + 132 = -80, past -110, so slide = -30 and the crowns sit at -242, -176 and
      // -110. Count 2: the last crown is at -113, so min(0, 3) leaves the row in place.
      float slide = Math.Min(0f, CrownRight - (first + (count - 1) * CrownStep));
      x = first + slide + index * CrownStep;
      // Only the middle crown of a three-crown row drops by 8; rows of one or two crowns stay flat
      // on CrownY.
      y = CrownY + (count == 3 && index == 1 ? 8f : 0f);
    }

    public static int ShapeOf(string id)
    {
      // Deterministic rune shape keyed on the identifier: the same id keeps
      // a stable shape in every context it appears in.
      int hash = 0;
      // A null id is hashed like an empty one, giving hash 0 and shape 0.
      string safeId = id ?? "";
      for (int i = 0; i < safeId.Length; i++)
        hash = hash * 31 + safeId[i];
      // Clears the sign bit so that the remainder below is always 0, 1 or 2, never negative.
      hash &= 0x7fffffff;
      return hash % 3;
    }
  }
}
