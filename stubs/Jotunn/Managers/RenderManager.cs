// Stands in for Jotunn's RenderManager: nothing is drawn here, so an icon "render" of a prefab is a
// blank sprite of a fixed size named after it.
using UnityEngine;

namespace Jotunn.Managers;

public class RenderManager
{
    private const int IconSize = 128;
    private static RenderManager instance;

    public static RenderManager Instance => instance ??= new RenderManager();

    public Sprite Render(GameObject target, Quaternion rotation)
    {
        Texture2D texture = new Texture2D(IconSize, IconSize);
        Sprite sprite = Sprite.Create(texture, new Rect(0, 0, IconSize, IconSize), new Vector2(0.5f, 0.5f));
        sprite.name = target.name;
        return sprite;
    }
}
