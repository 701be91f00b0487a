// Stands in for the game's ZNet: the session, here one process that is its own server (not a
// dedicated one). Awake gives this peer its id and makes the ZRoutedRpc and ZDOMan of the
// session; network time follows Unity's game time.
using System;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    private long m_uid;

    public static ZNet instance { get; private set; }

    private void Awake()
    {
        instance = this;
        m_uid = 1L + (long)(new System.Random().NextDouble() * int.MaxValue);
        ZRoutedRpc.instance = new ZRoutedRpc(m_uid);
        ZDOMan.instance = new ZDOMan(m_uid);
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
            ZRoutedRpc.instance = null;
            ZDOMan.instance = null;
        }
    }

    public bool IsServer() => true;

    public bool IsDedicated() => false;

    public long GetUID() => m_uid;

    public double GetTimeSeconds() => Time.time;

    public DateTime GetTime() => new DateTime((long)(GetTimeSeconds() * TimeSpan.TicksPerSecond));
}
