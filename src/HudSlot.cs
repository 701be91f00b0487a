/*
 * One ability on the bar, as the slot catalogues in HudParts describe it: its picture, its keys,
 * its cooldown, what it waits for and how big a frame it gets. AbilityForms.Build fills a list of
 * these every frame, and AbilityHud reads them back for the slots, their badges and the tooltip.
 */
using UnityEngine;

namespace LoreAccurateDemigods
{
    // The frame a slot gets: a plain one, a smaller utility one, or a crowned ultimate.
    internal enum HudKind
    {
        Main, Utility, Ultimate
    }

    // What a slot waits for. The tooltip lowers the name into its lad_hud_n_* key, so NoShield
    // reads lad_hud_n_noshield.
    internal enum HudNeed
    {
        None, NoShield, Wet, Sea, Sky, Cane, Hammer, Mjolnir, Charged, Bare, Bow, Knife, Bark, Ground
    }

    /// <summary>
    /// Slot() in HudParts sets Id, Icon, Keys and Hold; the chained helpers there set the rest, and
    /// whatever they leave keeps its default: no cooldown, no need, a Main frame, no charges.
    /// </summary>
    internal sealed class HudSlot
    {
        // Id names the ability (lad_hud_a_*); Text, when set, replaces the seconds on the slot.
        public string Id, Keys, Text;
        public HudPaint.G Icon;
        public bool Hold, Active, Tinted, NeedMissing, Locked;
        public float Left, Total;
        public Color Tint;
        public HudNeed Need;
        public HudKind Kind;
        public int Charges, MaxCharges;
    }
}
