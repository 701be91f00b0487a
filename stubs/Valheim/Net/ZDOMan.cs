// Stands in for the game's ZDOMan: the networked objects of this session by id. There is one
// peer, this process, so nothing is sent: what is made or destroyed here is the whole world.
// It answers the routed "DestroyZDO" call (a count, then that many ids).
using System.Collections.Generic;
using UnityEngine;

public class ZDOMan
{
    private readonly long m_sessionID;
    private uint m_nextUid = 1u;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        ZRoutedRpc.instance?.Register<ZPackage>("DestroyZDO", RPC_DestroyZDO);
    }

    public static ZDOMan instance { get; internal set; }

    public static long GetSessionID() => instance != null ? instance.m_sessionID : 0L;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(m_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo) => m_objectsByID.Remove(zdo.m_uid);

    // Nothing to send to: the only peer already has it.
    public void ForceSendZDO(ZDOID id)
    {
    }

    // Each id's object goes through ZNetScene when it is in the scene, else only its data goes.
    private void RPC_DestroyZDO(long sender, ZPackage package)
    {
        int count = package.ReadInt();
        for (int i = 0; i < count; i++)
        {
            ZDO zdo = GetZDO(package.ReadZDOID());
            if (zdo == null)
            {
                continue;
            }
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
            if (go != null)
            {
                ZNetScene.instance.Destroy(go);
            }
            else
            {
                DestroyZDO(zdo);
            }
        }
    }
}
