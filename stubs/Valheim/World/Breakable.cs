// Stands in for what the game's breakable things share: health kept in the ZDO (in the thing's own
// field when it is not networked), lowered by hits, and breaking: the destroyed effect, the drops,
// then removal through ZNetScene.
using UnityEngine;

internal static class Breakable
{
    private static readonly int HealthKey = "health".GetStableHashCode();

    // Lowers the health (full less the damage taken) by the damage; true when this hit brought it
    // to 0.
    internal static bool Hurt(Component thing, float full, ref float taken, float damage)
    {
        ZNetView nview = thing.GetComponent<ZNetView>();
        bool networked = nview != null && nview.IsValid();
        float health = networked ? nview.GetZDO().GetFloat(HealthKey, full - taken) : full - taken;
        if (health <= 0f || damage <= 0f)
        {
            return false;
        }
        health -= damage;
        taken = full - health;
        if (networked)
        {
            nview.GetZDO().Set(HealthKey, health);
        }
        return health <= 0f;
    }

    internal static void Break(Component thing, EffectList effect, DropTable drops)
    {
        GameObject go = thing.gameObject;
        Vector3 at = go.transform.position;
        effect?.Create(at, go.transform.rotation);
        if (drops != null)
        {
            foreach (GameObject item in drops.GetDropList())
            {
                Object.Instantiate(item, at + Vector3.up * 0.5f, Quaternion.identity);
            }
        }
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(go);
        }
        else
        {
            Object.Destroy(go);
        }
    }
}
