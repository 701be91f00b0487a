// Stands in for uGUI's Graphic and Image (UnityEngine.UI): nothing is drawn; they keep what is set.
namespace UnityEngine.UI;

public class Graphic : Behaviour
{
    public Color color { get; set; } = Color.white;
    public bool raycastTarget { get; set; } = true;
    public RectTransform rectTransform => transform as RectTransform;
}

public class Image : Graphic
{
    /// <summary>
    /// Unity also has Tiled before Filled, making Filled 3 there, not 2.
    /// </summary>
    public enum Type
    {
        Simple,
        Sliced,
        Filled
    }

    public enum FillMethod
    {
        Radial360
    }

    public enum Origin360
    {
        Bottom,
        Right,
        Top,
        Left
    }

    public Sprite sprite { get; set; }
    public Type type { get; set; }
    public FillMethod fillMethod { get; set; }
    public float fillAmount { get; set; } = 1f;
    public int fillOrigin { get; set; }
    public bool fillClockwise { get; set; } = true;
    public bool preserveAspect { get; set; }
}
