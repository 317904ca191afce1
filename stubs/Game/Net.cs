// Stand-in for the game's networked objects: ZDOs (values by hash, owner, position), the views that tie an object
// to its ZDO, the scene's prefabs and the objects made from them (and made anew from their ZDOs when a zone loads
// again), the network clock, and the platform user. One machine, no network.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>The same number for the same text on every machine and run (FNV-1a).</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            var hash = (int)2166136261;
            foreach (var c in text) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}

public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_inUse = "inUse".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
    public static readonly int s_pickedTime = "picked_time".GetStableHashCode();
    public static readonly int s_plantTime = "plantTime".GetStableHashCode();
    public static readonly int s_scaleScalar = "scaleScalar".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_product = "product".GetStableHashCode();
    public static readonly int s_lastTime = "lastTime".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
}

public class ZDO
{
    static long _ids;
    readonly Dictionary<int, object> _values = [];
    public readonly long m_uid = ++_ids;
    public int m_prefab;
    public long m_owner = ZNet.LocalSession;
    Vector3 _position;
    Quaternion _rotation;

    public ZDO(int prefab, Vector3 position, Quaternion rotation)
    {
        m_prefab = prefab;
        _position = position;
        _rotation = rotation;
    }

    public Vector3 GetPosition() => _position;
    public void SetPosition(Vector3 position) => _position = position;
    public Quaternion GetRotation() => _rotation;
    public bool IsOwner() => m_owner == ZNet.LocalSession;
    public void SetOwner(long owner) => m_owner = owner;

    T Get<T>(int hash, T defaultValue) => _values.TryGetValue(hash, out var v) && v is T t ? t : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0) => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public void Set(int hash, int value) => _values[hash] = value;
    public void Set(int hash, long value) => _values[hash] = value;
    public void Set(int hash, float value) => _values[hash] = value;
    public void Set(int hash, bool value) => _values[hash] = value;
}

public class ZNet
{
    public static ZNet instance;
    /// <summary>This machine's session; a ZDO owned by another is another peer's.</summary>
    public static readonly long LocalSession = 1;
    static readonly DateTime Start = new(2026, 1, 1);

    /// <summary>The network clock: game time, which the frames move on.</summary>
    public DateTime GetTime() => Start.AddSeconds(Time.time);
}

public class ZNetView : MonoBehaviour
{
    /// <summary>Set while a ghost is made: its view gets no ZDO.</summary>
    public static bool m_forceDisableInit;
    static ZDO _initZDO;
    ZDO _zdo;

    void Awake()
    {
        if (m_forceDisableInit || ZNetScene.instance == null) return;
        _zdo = _initZDO ?? new ZDO(Utils.GetPrefabName(gameObject).GetStableHashCode(), transform.position, transform.rotation);
        _initZDO = null;
        var scale = _zdo.GetFloat(ZDOVars.s_scaleScalar, 0f);
        if (scale > 0f) transform.localScale = Vector3.one * scale;
        ZNetScene.instance.m_instances[_zdo] = this;
    }

    void OnDestroy()
    {
        if (_zdo != null && ZNetScene.instance != null && ZNetScene.instance.m_instances.TryGetValue(_zdo, out var view) && view == this)
            ZNetScene.instance.m_instances.Remove(_zdo);
    }

    public bool IsValid() => _zdo != null;
    public ZDO GetZDO() => _zdo;
    public bool IsOwner() => _zdo != null && _zdo.IsOwner();
    public void ClaimOwnership() => _zdo?.SetOwner(ZNet.LocalSession);

    /// <summary>Runs the named RPC of this object's components here, sent by this machine.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        foreach (var c in gameObject.GetComponents<MonoBehaviour>())
            c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(c, [ZNet.LocalSession, .. parameters]);
    }

    /// <summary>Makes an object anew from its ZDO, as when its zone loads.</summary>
    internal static GameObject Create(GameObject prefab, ZDO zdo)
    {
        _initZDO = zdo;
        return Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = [];
    public Dictionary<int, GameObject> m_namedPrefabs = [];
    internal readonly Dictionary<ZDO, ZNetView> m_instances = [];

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
        foreach (var prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var prefab) ? prefab : null;

    /// <summary>The networked objects there are now.</summary>
    public IEnumerable<ZNetView> Objects => m_instances.Values.Where(v => v != null).ToList();

    /// <summary>Removes the object and its ZDO.</summary>
    public void Destroy(GameObject go)
    {
        var zdo = go.GetComponent<ZNetView>()?.GetZDO();
        if (zdo != null) m_instances.Remove(zdo);
        UnityEngine.Object.Destroy(go);
    }

    /// <summary>Every networked object is made anew from its ZDO, as when the zone loads again.</summary>
    public void Reload()
    {
        var zdos = m_instances.Keys.ToList();
        foreach (var view in m_instances.Values.ToList()) UnityEngine.Object.Destroy(view.gameObject);
        foreach (var zdo in zdos)
            if (GetPrefab(zdo.m_prefab) is { } prefab) ZNetView.Create(prefab, zdo);
    }
}

public static class Utils
{
    /// <summary>The object's name without what Instantiate adds.</summary>
    public static string GetPrefabName(GameObject go)
    {
        var name = go.name;
        var cut = name.IndexOf('(');
        return (cut >= 0 ? name[..cut] : name).Trim();
    }

    public static Vector3 DirectionXZ(Vector3 v) => new Vector3(v.x, 0f, v.z).normalized;
    public static float DistanceXZ(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, 0f, a.z - b.z).magnitude;
}

namespace Splatform
{
    public readonly record struct PlatformUserID(string m_userID);

    public sealed class PlatformUser
    {
        public PlatformUserID PlatformUserID { get; init; }
    }

    public sealed class DistributionPlatform
    {
        public PlatformUser LocalUser { get; } = new() { PlatformUserID = new("Local_1") };
    }

    public static class PlatformManager
    {
        public static DistributionPlatform DistributionPlatform { get; } = new();
    }
}
