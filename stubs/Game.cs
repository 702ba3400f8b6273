/*
 * Stand-in for the game, which can't be had here. One process holds a server game and a client
 * game; they share one world, one set of routed calls and one HUD, as if the world were in sync.
 * ZNet.instance is the game whose turn it is. A connection is a pair of ZRpc ends: Invoke on one
 * runs at once the other's handler.
 */
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_openServer;
    ZRpc m_serverRpc;

    public bool IsServer() => m_openServer;

    public static bool IsOpenServer() => instance && instance.m_openServer;

    public ZRpc GetServerRPC() => m_serverRpc;

    public static void CreateWorld()
    {
        ZDOMan.instance = new ZDOMan();
        ZRoutedRpc.instance = new ZRoutedRpc();
        ZNetScene.instance = new ZNetScene();
        ZoneSystem.instance = new ZoneSystem();
        new GameObject("Hud").AddComponent<MessageHud>();
    }

    /// <summary>
    /// Each side adds its peer on its turn. A null server stands for one without the add-on.
    /// </summary>
    public static void Connect(ZNet server, ZNet client, ZDO character)
    {
        var serverEnd = new ZRpc();
        client.m_serverRpc = serverEnd.m_other = new ZRpc { m_other = serverEnd };
        if (server)
        {
            instance = server;
            ZRoutedRpc.instance.AddPeer(new ZNetPeer { m_rpc = serverEnd, m_uid = character.GetOwner(), m_characterID = character.m_uid });
        }
        instance = client;
        ZRoutedRpc.instance.AddPeer(new ZNetPeer { m_rpc = client.m_serverRpc });
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;
    public ZDOID m_characterID;
}

public class ZRpc
{
    readonly Dictionary<string, Delegate> m_functions = new();
    internal ZRpc m_other;

    public void Register(string name, Action<ZRpc> function) => m_functions[name] = function;

    public void Register<T1, T2>(string name, Action<ZRpc, T1, T2> function) => m_functions[name] = function;

    public void Register<T1, T2, T3>(string name, Action<ZRpc, T1, T2, T3> function) => m_functions[name] = function;

    public void Invoke(string name, params object[] parameters)
    {
        if (m_other.m_functions.TryGetValue(name, out var function))
            function.DynamicInvoke([m_other, .. parameters]);
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    readonly Dictionary<string, Delegate> m_functions = new();

    /// <summary>
    /// The body is empty here, so no peer is kept. The game's ZRoutedRpc records its peers and
    /// routes calls to them.
    /// </summary>
    public void AddPeer(ZNetPeer peer)
    {
    }

    public void Register<T1, T2>(string name, Action<T1, T2> function) => m_functions[name] = function;

    /// <summary>
    /// The target is ignored here, and the handler runs at once in this process. The game sends the
    /// call to the target peer.
    /// </summary>
    public void InvokeRoutedRPC(long target, string name, params object[] parameters) =>
        m_functions[name].DynamicInvoke(parameters);
}

public record struct ZDOID(long UserID, uint ID)
{
    public bool IsNone() => this == default;
}

public record struct Vector2i(int x, int y);

public record SimulationDistance(int Area, int DistantArea, bool IncludeDistant);

/// <summary>
/// Owned by the peer that created it; its sector is a 64 m square.
/// </summary>
public class ZDO(ZDOID uid, int prefab, Vector3 position)
{
    public ZDOID m_uid = uid;
    readonly Dictionary<int, object> m_values = new();

    public long GetOwner() => m_uid.UserID;

    public int GetPrefab() => prefab;

    public Vector3 GetPosition() => position;

    public Vector2i GetSector() => new((int)MathF.Floor(position.x / 64), (int)MathF.Floor(position.z / 64));

    public void Set(int hash, object value) => m_values[hash] = value;

    public bool GetBool(int hash, bool defaultValue) => (bool)m_values.GetValueOrDefault(hash, defaultValue);

    public string GetString(int hash, string defaultValue) => (string)m_values.GetValueOrDefault(hash, defaultValue);
}

public static class ZDOVars
{
    /// <summary>
    /// Unlike the game's stable hash, string.GetHashCode changes between .NET processes, so these
    /// keys hold only within one run.
    /// </summary>
    public static readonly int s_tamed = "tamed".GetHashCode();
    public static readonly int s_tamedName = "tamedName".GetHashCode();
}

public class ZDOMan
{
    public static ZDOMan instance;
    readonly List<ZDO> m_objects = new();

    public ZDO CreateNewZDO(long owner, int prefab, Vector3 position)
    {
        m_objects.Add(new ZDO(new ZDOID(owner, (uint)m_objects.Count + 1), prefab, position));
        return m_objects[^1];
    }

    public ZDO GetZDO(ZDOID id) => m_objects.Find(zdo => zdo.m_uid == id);

    public void FindSectorObjects(Vector2i sector, SimulationDistance distance, List<ZDO> objects, List<ZDO> distantObjects) =>
        objects.AddRange(m_objects.FindAll(zdo => Math.Abs(zdo.GetSector().x - sector.x) <= distance.Area &&
            Math.Abs(zdo.GetSector().y - sector.y) <= distance.Area));
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public readonly List<GameObject> m_prefabs = new();
    readonly Dictionary<ZDO, ZNetView> m_instances = new();

    public GameObject GetPrefab(int hash) => m_prefabs.Find(prefab => prefab.name.GetHashCode() == hash);

    public ZNetView FindInstance(ZDO zdo) => m_instances.GetValueOrDefault(zdo);

    public GameObject Spawn(string prefabName, Vector3 position, long owner)
    {
        var view = Instantiate(m_prefabs.Find(prefab => prefab.name == prefabName)).GetComponent<ZNetView>();
        view.m_zdo = ZDOMan.instance.CreateNewZDO(owner, prefabName.GetHashCode(), position);
        m_instances[view.m_zdo] = view;
        return view.gameObject;
    }
}

public class ZNetView : MonoBehaviour
{
    internal ZDO m_zdo;

    public ZDO GetZDO() => m_zdo;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
}

public class Character : MonoBehaviour
{
}

public class Humanoid : Character
{
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
}

public class Tameable : MonoBehaviour
{
    public bool m_startsTamed;
    public bool m_commandable;

    /// <summary>
    /// This stub ignores hold and alt, which the game treats as other actions.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (!m_startsTamed && !GetComponent<ZNetView>().GetZDO().GetBool(ZDOVars.s_tamed, false))
            return false;
        MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Utils.GetPrefabName(gameObject) + " enjoys the petting");
        return true;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;

    void Awake()
    {
        instance = this;
        ZRoutedRpc.instance.Register<int, string>("ShowMessage", (type, text) => ShowMessage((MessageType)type, text));
    }

    public void ShowMessage(MessageType type, string text) => Console.WriteLine($"{type}: {text}");
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) =>
        gameObject.name.EndsWith("(Clone)") ? gameObject.name[..^7] : gameObject.name;
}
