// Stands in for the game's BaseAI and MonsterAI, with no thinking and no pathing: who is an enemy of
// whom (different factions; tamed creatures side with the players), what can be seen (in range and
// within the view cone) or heard (in range), a straight walk toward a point (every point of the flat
// world can be reached). A MonsterAI keeps the enemy it last saw or heard as its target and walks
// after the object it follows; it does not fight.
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 30f;
    public float m_viewAngle = 90f;
    public float m_hearRange = 20f;

    protected Character m_character;
    protected ZNetView m_nview;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b)
        {
            return false;
        }
        Character.Faction fa = a.IsTamed() ? Character.Faction.Players : a.m_faction;
        Character.Faction fb = b.IsTamed() ? Character.Faction.Players : b.m_faction;
        return fa != fb;
    }

    public static bool CanSeeTarget(Transform me, Vector3 eyePoint, float viewRange, float viewAngle, bool alerted, bool passiveAggresive, Character target)
    {
        if (target == null)
        {
            return false;
        }
        Vector3 to = target.GetCenterPoint() - eyePoint;
        return to.magnitude <= viewRange && (alerted || Vector3.Angle(me.forward, to) <= viewAngle * 0.5f);
    }

    public static bool CanHearTarget(Transform me, float hearRange, Character target)
    {
        return target != null && Vector3.Distance(me.position, target.transform.position) <= hearRange;
    }

    public bool HavePath(Vector3 target) => true;

    // Walks straight at the point; true once within dist of it.
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 to = point - transform.position;
        to.y = 0f;
        if (to.magnitude <= dist)
        {
            m_character.SetMoveDir(Vector3.zero);
            return true;
        }
        m_character.SetMoveDir(to.normalized);
        m_character.SetLookDir(to.normalized, 0f);
        m_character.SetRun(run);
        return false;
    }
}

public class MonsterAI : BaseAI
{
    public bool m_sleeping;

    private Character m_targetCreature;
    private GameObject m_follow;

    public GameObject GetFollowTarget() => m_follow;

    public void SetFollowTarget(GameObject go)
    {
        m_follow = go;
    }

    private void Update()
    {
        if (m_character == null || m_character.IsDead() || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        if (m_targetCreature != null && m_targetCreature.IsDead())
        {
            m_targetCreature = null;
        }
        if (m_targetCreature == null && !m_sleeping)
        {
            m_targetCreature = FindEnemy();
        }
        if (m_follow != null && HavePath(m_follow.transform.position))
        {
            MoveTo(Time.deltaTime, m_follow.transform.position, 3f, Vector3.Distance(m_follow.transform.position, transform.position) > 10f);
        }
    }

    // The nearest living enemy this one sees or hears.
    private Character FindEnemy()
    {
        Character best = null;
        float bestDistance = float.MaxValue;
        foreach (Character other in Character.GetAllCharacters())
        {
            if (other.IsDead() || !IsEnemy(m_character, other) || other is Player player && player.m_aiSkipTarget)
            {
                continue;
            }
            if (!CanSeeTarget(transform, m_character.GetEyePoint(), m_viewRange, m_viewAngle, false, false, other) && !CanHearTarget(transform, m_hearRange, other))
            {
                continue;
            }
            float distance = Vector3.Distance(other.transform.position, transform.position);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = other;
            }
        }
        return best;
    }
}
