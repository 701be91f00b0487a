// Stands in for the game's Game: the running session. Start runs on the first frame after the
// component is added (the host adds it when the world is made); the difficulty scales are plain.
using UnityEngine;

public class Game : MonoBehaviour
{
    public static float m_enemyDamageRate = 1f;

    public static Game instance { get; private set; }

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    // The session starts; plug-ins hook in here.
    private void Start()
    {
    }

    // One player, one difficulty: damage to a player is not scaled by how many are near.
    public float GetDifficultyDamageScalePlayer(Vector3 pos) => 1f;
}
