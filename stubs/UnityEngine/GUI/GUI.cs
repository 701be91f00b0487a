// Stands in for Unity's immediate-mode GUI (GUI, GUIStyle, GUISkin, Event, FontStyle, TextAnchor) and
// Screen. Nothing is drawn: each drawing call is recorded in GUI.Drawn, which holds the calls of the
// current frame (Time.frameCount).
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine;

public enum FontStyle
{
    Normal,
    Bold,
    Italic,
    BoldAndItalic
}

public enum TextAnchor
{
    UpperLeft,
    UpperCenter,
    UpperRight,
    MiddleLeft,
    MiddleCenter,
    MiddleRight,
    LowerLeft,
    LowerCenter,
    LowerRight
}

public enum EventType
{
    Repaint
}

// OnGUI runs once a frame here, for the repaint only: no input events reach the GUI.
public class Event
{
    public static Event current { get; } = new Event();

    public EventType type => EventType.Repaint;
}

public class GUIStyle
{
    public GUIStyle()
    {
    }

    public GUIStyle(GUIStyle other)
    {
        fontSize = other.fontSize;
        alignment = other.alignment;
        fontStyle = other.fontStyle;
    }

    // 0: the font's own size.
    public int fontSize { get; set; }
    public TextAnchor alignment { get; set; }
    public FontStyle fontStyle { get; set; }
}

public class GUISkin
{
    public GUIStyle label { get; set; } = new GUIStyle();
}

// The screen the host pretends to have; the host and tests may set its size.
public static class Screen
{
    public static int width { get; set; } = 1920;
    public static int height { get; set; } = 1080;
}

public static class GUI
{
    // One drawing call: its kind ("Label", "DrawTexture"), where, the text or the texture's name, the
    // GUI.color it was drawn with, the style of a label, and the frame.
    public sealed class Drawing
    {
        public string Kind;
        public Rect Rect;
        public string Text;
        public Color Color;
        public GUIStyle Style;
        public int Frame;

        public override string ToString() => string.Format(CultureInfo.InvariantCulture,
            "{0} ({1:0.#}, {2:0.#}, {3:0.#}, {4:0.#}) \"{5}\" rgba({6:0.##}, {7:0.##}, {8:0.##}, {9:0.##})",
            Kind, Rect.x, Rect.y, Rect.width, Rect.height, Text, Color.r, Color.g, Color.b, Color.a);
    }

    private static readonly List<Drawing> drawn = new List<Drawing>();

    // The calls of the current frame (Time.frameCount): emptied once a new frame has begun.
    public static List<Drawing> Drawn
    {
        get
        {
            if (drawn.Count > 0 && drawn[0].Frame != Time.frameCount) drawn.Clear();
            return drawn;
        }
    }

    public static Color color { get; set; } = Color.white;
    public static GUISkin skin { get; } = new GUISkin();

    public static void Label(Rect position, string text) => Label(position, text, skin.label);

    public static void Label(Rect position, string text, GUIStyle style) => Record("Label", position, text, style);

    public static void DrawTexture(Rect position, Texture image) => Record("DrawTexture", position, image != null ? image.name : null, null);

    private static void Record(string kind, Rect rect, string text, GUIStyle style)
    {
        Drawn.Add(new Drawing { Kind = kind, Rect = rect, Text = text, Color = color, Style = style, Frame = Time.frameCount });
    }
}
