// Stand-in for the game's ZNetView class: a networked object's data and the RPCs registered on it.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;
    // Handlers by the stable hash of their name, each taking the sender and the arguments.
    public Dictionary<int, Action<long, object[]>> m_functions = new Dictionary<int, Action<long, object[]>>();

    public ZDO GetZDO() => m_zdo;

    // A name may be registered only once.
    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions.Add(name.GetStableHashCode(), (sender, args) => f(sender, (T)args[0]));
    }

    // The request goes to the object's owner, this peer in a one-peer world, as sent by this
    // peer; a name nothing registered finds no handler and is dropped.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_functions.TryGetValue(method.GetStableHashCode(), out Action<long, object[]> handler))
            handler(ZDOMan.GetSessionID(), parameters);
    }
}
