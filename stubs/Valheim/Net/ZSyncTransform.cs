// Stands in for the game's ZSyncTransform: which of an object's transform and body are shared
// with other peers. With one peer nothing is sent; the settings are kept.
using UnityEngine;

public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
    public bool m_syncScale;
    public bool m_characterParentSync;
}
