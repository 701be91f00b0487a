// Stands in for the game's Beehive, BossStone, Incinerator and Vagon: the parts of them that are
// read (the bee effect, the altar's item stand, the lightning effect), kept as set. A Vagon (a
// cart) does nothing here.
using UnityEngine;

public class Beehive : MonoBehaviour
{
    public GameObject m_beeEffect;
}

public class BossStone : MonoBehaviour
{
    public ItemStand m_itemStand;
}

public class Incinerator : MonoBehaviour
{
    public GameObject m_lightingAOEs;
}

public class Vagon : MonoBehaviour
{
}
