// Stands in for TextMeshPro's text (TMP_Text, TextMeshProUGUI), font asset and option enums: nothing
// is drawn; the text keeps what is set, and its preferred size is worked out from the characters,
// the font size and the spacing.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro;

[Flags]
public enum FontStyles
{
    Normal = 0,
    Bold = 1,
    Italic = 2,
    SmallCaps = 4
}

public enum TextAlignmentOptions
{
    TopLeft,
    Center
}

public enum TextOverflowModes
{
    Overflow
}

public enum TextWrappingModes
{
    Normal,
    NoWrap
}

public class TMP_FontAsset : UnityEngine.Object
{
    public Material material;
}

public class TMP_Text : Graphic
{
    public string text { get; set; } = "";
    public TMP_FontAsset font { get; set; }
    public Material fontSharedMaterial { get; set; }
    public float fontSize { get; set; } = 36f;
    public FontStyles fontStyle { get; set; }
    public TextAlignmentOptions alignment { get; set; }

    // Extra space between characters, in hundredths of the font size.
    public float characterSpacing { get; set; }
    public TextOverflowModes overflowMode { get; set; }
    public TextWrappingModes textWrappingMode { get; set; }
    public bool richText { get; set; } = true;

    // Each character is taken as half the font size wide (a little more when bold), each line as 1.2
    // of it high; lines are not wrapped.
    public Vector2 GetPreferredValues(string text)
    {
        string[] lines = text.Split('\n');
        int longest = 0;
        foreach (string line in lines) longest = Math.Max(longest, line.Length);
        float advance = fontSize * ((fontStyle & FontStyles.Bold) != 0 ? 0.55f : 0.5f) + fontSize * characterSpacing * 0.01f;
        return new Vector2(longest * advance, lines.Length * fontSize * 1.2f);
    }
}

public class TextMeshProUGUI : TMP_Text
{
}
