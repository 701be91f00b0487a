// Stands in for the game's EnemyHud: which characters get a name plate. Each frame every
// character is tested; those shown are kept in m_shown (nothing is drawn).
using System.Collections.Generic;
using UnityEngine;

public class EnemyHud : MonoBehaviour
{
    public float m_maxShowDistance = 10f;
    public readonly List<Character> m_shown = new List<Character>();

    public static EnemyHud instance { get; private set; }

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void LateUpdate()
    {
        m_shown.Clear();
        foreach (Character c in Character.GetAllCharacters())
        {
            if (TestShow(c, true))
            {
                m_shown.Add(c);
            }
        }
    }

    // A living character other than the local player, visible and near enough to it.
    private bool TestShow(Character c, bool isVisible)
    {
        Player local = Player.m_localPlayer;
        if (c == null || local == null || c == local || c.IsDead() || !isVisible)
        {
            return false;
        }
        return Vector3.Distance(local.transform.position, c.transform.position) <= m_maxShowDistance;
    }
}
