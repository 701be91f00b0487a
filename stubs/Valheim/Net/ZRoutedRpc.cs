// Stands in for the game's ZRoutedRpc: calls by name to handlers registered by name, routed to a
// peer (or Everybody) and, with a ZDOID, to that object's ZNetView. This process is the only peer:
// a call for Everybody or for this peer's id reaches the handler at once, with this peer's id as
// the sender; a call for another peer reaches no one.
using System;
using System.Collections.Generic;
using System.Globalization;

public class ZRoutedRpc
{
    public static readonly long Everybody = 0L;
    private readonly long m_id;
    private readonly Dictionary<int, Action<long, object[]>> m_functions = new Dictionary<int, Action<long, object[]>>();

    public ZRoutedRpc(long id)
    {
        m_id = id;
    }

    public static ZRoutedRpc instance { get; internal set; }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = (s, a) => f(s);

    public void Register<T>(string name, Action<long, T> f) =>
        m_functions[name.GetStableHashCode()] = (s, a) => f(s, Arg<T>(a, 0));

    public void Register<T, U>(string name, Action<long, T, U> f) =>
        m_functions[name.GetStableHashCode()] = (s, a) => f(s, Arg<T>(a, 0), Arg<U>(a, 1));

    public void Register<T, U, V>(string name, Action<long, T, U, V> f) =>
        m_functions[name.GetStableHashCode()] = (s, a) => f(s, Arg<T>(a, 0), Arg<U>(a, 1), Arg<V>(a, 2));

    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) =>
        m_functions[name.GetStableHashCode()] = (s, a) => f(s, Arg<T>(a, 0), Arg<U>(a, 1), Arg<V>(a, 2), Arg<B>(a, 3));

    public void Register<T, U, V, B, K>(string name, Action<long, T, U, V, B, K> f) =>
        m_functions[name.GetStableHashCode()] = (s, a) => f(s, Arg<T>(a, 0), Arg<U>(a, 1), Arg<V>(a, 2), Arg<B>(a, 3), Arg<K>(a, 4));

    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (Reaches(targetPeerID) && m_functions.TryGetValue(methodName.GetStableHashCode(), out var f))
        {
            f(m_id, parameters);
        }
    }

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        if (!Reaches(targetPeerID) || ZNetScene.instance == null)
        {
            return;
        }
        UnityEngine.GameObject go = ZNetScene.instance.FindInstance(targetZDO);
        ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
        if (view != null)
        {
            view.HandleRoutedRPC(m_id, methodName, parameters);
        }
    }

    private bool Reaches(long targetPeerID) => targetPeerID == Everybody || targetPeerID == m_id;

    // An argument as the handler takes it: a package is read from its start, as one sent would be,
    // and a number of another type is converted, as writing and reading it would.
    internal static T Arg<T>(object[] args, int index)
    {
        object value = args[index];
        if (value is ZPackage package)
        {
            value = new ZPackage(package.GetArray());
        }
        return value is T || value == null ? (T)value : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
    }
}
