// Stands in for the game's ZNetView: ties a GameObject to its ZDO. Awake makes the ZDO (none while
// m_forceDisableInit is set, or without a ZDOMan) and enters it in ZNetScene; RPCs registered by
// name on it are reached through ZRoutedRpc with its ZDOID.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// RPC handlers are kept per view under the stable hash of their name, so registering a name again
/// replaces its handler; a call sent through ZRoutedRpc reaches HandleRoutedRPC on the view found
/// by its ZDOID, and each argument is cast or converted by ZRoutedRpc.Arg.
/// </summary>
public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    public static readonly long Everybody = 0L;
    public bool m_persistent;
    private ZDO m_zdo;
    // Made in Awake: a copy made by Instantiate must not share its source's handlers.
    private Dictionary<int, Action<long, object[]>> m_functions;

    private void Awake()
    {
        m_functions = new Dictionary<int, Action<long, object[]>>();
        m_zdo = null;
        if (m_forceDisableInit || ZDOMan.instance == null)
        {
            return;
        }
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_zdo.SetRotation(transform.rotation);
        m_zdo.Persistent = m_persistent;
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.m_instances[m_zdo] = this;
        }
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null
            && ZNetScene.instance.m_instances.TryGetValue(m_zdo, out ZNetView view) && view == this)
        {
            ZNetScene.instance.m_instances.Remove(m_zdo);
        }
    }

    public ZDO GetZDO() => m_zdo;

    public bool IsValid() => m_zdo != null;

    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (m_zdo != null)
        {
            m_zdo.SetOwner(ZDOMan.GetSessionID());
        }
    }

    internal void ResetZDO() => m_zdo = null;

    public void Destroy() => ZNetScene.instance.Destroy(gameObject);

    private Dictionary<int, Action<long, object[]>> Functions => m_functions ??= new Dictionary<int, Action<long, object[]>>();

    public void Register(string name, Action<long> f) => Functions[name.GetStableHashCode()] = (s, a) => f(s);

    public void Register<T>(string name, Action<long, T> f) =>
        Functions[name.GetStableHashCode()] = (s, a) => f(s, ZRoutedRpc.Arg<T>(a, 0));

    public void Register<T, U>(string name, Action<long, T, U> f) =>
        Functions[name.GetStableHashCode()] = (s, a) => f(s, ZRoutedRpc.Arg<T>(a, 0), ZRoutedRpc.Arg<U>(a, 1));

    public void Register<T, U, V>(string name, Action<long, T, U, V> f) =>
        Functions[name.GetStableHashCode()] = (s, a) => f(s, ZRoutedRpc.Arg<T>(a, 0), ZRoutedRpc.Arg<U>(a, 1), ZRoutedRpc.Arg<V>(a, 2));

    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) =>
        Functions[name.GetStableHashCode()] = (s, a) =>
            f(s, ZRoutedRpc.Arg<T>(a, 0), ZRoutedRpc.Arg<U>(a, 1), ZRoutedRpc.Arg<V>(a, 2), ZRoutedRpc.Arg<B>(a, 3));

    public void Unregister(string name) => Functions.Remove(name.GetStableHashCode());

    // To the ZDO's owner.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_zdo != null)
        {
            InvokeRPC(m_zdo.GetOwner(), method, parameters);
        }
    }

    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        if (m_zdo != null)
        {
            ZRoutedRpc.instance?.InvokeRoutedRPC(target, m_zdo.m_uid, method, parameters);
        }
    }

    internal void HandleRoutedRPC(long sender, string method, object[] parameters)
    {
        if (Functions.TryGetValue(method.GetStableHashCode(), out var f))
        {
            f(sender, parameters);
        }
    }
}
