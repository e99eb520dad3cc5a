// Stand-in for the game's network classes. One process plays server and client: ZNet holds the flags the host
// sets, an RPC runs the handler registered here with this peer's id as sender, and the ZDOs (the world's objects)
// are kept in one list.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNet
{
    public static ZNet instance;
    public bool m_isServer;
    public bool m_isDedicated;

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public readonly long m_id;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    public ZRoutedRpc(long id) { m_id = id; }

    public long GetServerPeerID() => m_id;

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name] = f;

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(m_id, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (m_functions.TryGetValue(methodName, out Delegate function))
            function.DynamicInvoke(parameters.Prepend(m_id).ToArray());
        else
            ZLog.Log("Dropped RPC with no handler: " + methodName);
    }
}

public class ZPackage
{
    private readonly List<byte> m_data = new List<byte>();
    private int m_pos;

    public void Write(int data) => m_data.AddRange(BitConverter.GetBytes(data));

    public void Write(ZDOID id)
    {
        m_data.AddRange(BitConverter.GetBytes(id.UserID));
        m_data.AddRange(BitConverter.GetBytes(id.ID));
    }

    public int Size() => m_data.Count;
    public int GetPos() => m_pos;

    public int ReadInt() => BitConverter.ToInt32(Read(4));
    public ZDOID ReadZDOID() => new ZDOID(BitConverter.ToInt64(Read(8)), BitConverter.ToUInt32(Read(4)));

    private byte[] Read(int count)
    {
        byte[] bytes = m_data.GetRange(m_pos, count).ToArray();
        m_pos += count;
        return bytes;
    }
}

public readonly record struct ZDOID(long UserID, uint ID);

public class ZDO(ZDOID uid, string prefab, Vector3 position, Quaternion rotation)
{
    public readonly ZDOID m_uid = uid;
    public readonly string m_prefab = prefab;

    public Vector3 GetPosition() => position;
    public Quaternion GetRotation() => rotation;
}

public class ZDOMan(long sessionID)
{
    public static ZDOMan instance;
    private readonly List<ZDO> m_objects = new List<ZDO>();
    private uint m_nextUid = 1;
    public readonly List<ZDOID> m_forceSendList = new List<ZDOID>();
    public List<ZDOID> m_destroySendList = new List<ZDOID>();

    public ZDO CreateNewZDO(string prefab, Vector3 position, Quaternion rotation)
    {
        var zdo = new ZDO(new ZDOID(sessionID, m_nextUid++), prefab, position, rotation);
        m_objects.Add(zdo);
        return zdo;
    }

    public void GetAllZDOsWithPrefab(string prefab, List<ZDO> zdos) => zdos.AddRange(m_objects.Where(zdo => zdo.m_prefab == prefab));

    public void ForceSendZDO(ZDOID id) => m_forceSendList.Add(id);

    /// <summary>A batch of ZDO data has arrived; in one process the ZDOs are already here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_ZDOData() { }

    /// <summary>Collects the ZDOs to send to a peer; the stand-in adds none of its own.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateSyncList(List<ZDO> toSync) { }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<string, GameObject> m_namedPrefabs = new Dictionary<string, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
            m_namedPrefabs[prefab.name] = prefab;
    }

    public GameObject GetPrefab(string name) => m_namedPrefabs.GetValueOrDefault(name);
}
