// Stands in for the game's EnvMan: the weather. The current environment is the forced one when
// one is forced, else the first of m_environments; the day follows the network time (or game
// time) over m_dayLengthSec; the wind keeps the direction and intensity set (an environment
// change sets the intensity to the middle of its range).
using System.Collections.Generic;
using UnityEngine;

public class EnvSetup
{
    public string m_name = "";
    public bool m_isWet;
    public float m_windMin;
    public float m_windMax = 1f;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public List<EnvSetup> m_environments = new List<EnvSetup>
    {
        new EnvSetup { m_name = "Clear", m_windMin = 0.1f, m_windMax = 0.6f },
        new EnvSetup { m_name = "Rain", m_isWet = true, m_windMin = 0.4f, m_windMax = 0.8f },
        new EnvSetup { m_name = "ThunderStorm", m_isWet = true, m_windMin = 0.8f, m_windMax = 1f },
    };
    public long m_dayLengthSec = 1200;
    public Vector3 m_windDir = Vector3.forward;
    public float m_windIntensity = 0.35f;
    private string m_forceEnv = "";
    private EnvSetup m_currentEnv;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void Update()
    {
        EnvSetup env = GetEnv(m_forceEnv) ?? (m_environments.Count > 0 ? m_environments[0] : null);
        if (env != m_currentEnv)
        {
            m_currentEnv = env;
            if (env != null)
            {
                m_windIntensity = (env.m_windMin + env.m_windMax) * 0.5f;
            }
        }
    }

    public EnvSetup GetEnv(string name) => m_environments.Find(e => e.m_name == name);

    // An unknown or empty name stops forcing.
    public void SetForceEnvironment(string env)
    {
        m_forceEnv = env ?? "";
        Update();
    }

    public EnvSetup GetCurrentEnvironment()
    {
        if (m_currentEnv == null)
        {
            Update();
        }
        return m_currentEnv;
    }

    public static bool IsWet() => instance != null && instance.GetCurrentEnvironment() is EnvSetup env && env.m_isWet;

    private double Now() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

    public int GetDay() => (int)(Now() / m_dayLengthSec);

    // 0 at midnight, 0.5 at noon.
    public float GetDayFraction() => (float)(Now() % m_dayLengthSec / m_dayLengthSec);

    public bool IsDay()
    {
        float f = GetDayFraction();
        return f >= 0.25f && f < 0.75f;
    }

    public bool IsNight() => !IsDay();

    public Vector3 GetWindDir() => m_windDir.normalized;

    public float GetWindIntensity() => m_windIntensity;

    public Vector3 GetWindForce() => GetWindDir() * GetWindIntensity();
}
