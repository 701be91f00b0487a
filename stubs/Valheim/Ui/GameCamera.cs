// Stands in for the game's GameCamera: each LateUpdate it sits m_distance behind the local
// player's eyes along the look direction (or stays put without a player), and keeps the strongest
// shake added, which fades over a second. Nothing is rendered.
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public float m_minDistance = 1f;
    public float m_maxDistance = 6f;
    public float m_shake;
    private float m_distance = 4f;

    public static GameCamera instance { get; private set; }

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
        m_distance = Mathf.Clamp(m_distance, m_minDistance, m_maxDistance);
        m_shake = Mathf.Max(0f, m_shake - Time.deltaTime);
        GetCameraPosition(Time.deltaTime, out Vector3 pos, out Quaternion rot);
        transform.SetPositionAndRotation(pos, rot);
    }

    private void GetCameraPosition(float dt, out Vector3 pos, out Quaternion rot)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            pos = transform.position;
            rot = transform.rotation;
            return;
        }
        Vector3 look = player.GetLookDir();
        pos = player.GetEyePoint() - look * m_distance;
        rot = Quaternion.LookRotation(look);
    }

    // A shake at the point, felt within range and weaker with distance.
    public void AddShake(Vector3 point, float range, float strength, bool continous = false)
    {
        float distance = Vector3.Distance(point, transform.position);
        if (distance < range)
        {
            m_shake = Mathf.Max(m_shake, strength * (1f - distance / range));
        }
    }
}
