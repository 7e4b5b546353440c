// Stand-in for the game's own assembly: a plain stand-in with only the members that the mod, the
// example and the tests call, enough for the mod's code to run. Methods that the mod's Harmony
// patches bind to are kept from being inlined.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>
    /// A hash that stays the same across runs (FNV-1a).
    /// </summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // These values differ from the game's own stable hash, so hashes made here match no
            // prefab hash of the real game.
            uint hash = 2166136261;
            foreach (var c in str)
            {
                hash = (hash ^ c) * 16777619;
            }
            return (int)hash;
        }
    }
}

public static class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, 0f, a.z - b.z).magnitude;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// <summary>
    /// Raised when the world is saved.
    /// </summary>
    public static event Action WorldSaveStarted;

    public string m_worldName;
    public long m_worldUid;
    public bool m_isServer = true;
    private double m_netTime;

    private void Awake()
    {
        instance = this;
        ZDOMan.instance = new ZDOMan();
    }

    private void Update() => m_netTime += Time.deltaTime;

    public string GetWorldName() => m_worldName;
    public long GetWorldUID() => m_worldUid;
    public bool IsServer() => m_isServer;
    public DateTime GetTime() => new DateTime(2020, 1, 1).AddTicks((long)(m_netTime * TimeSpan.TicksPerSecond));

    public void SaveWorld() => WorldSaveStarted?.Invoke();
}

public struct ZDOID
{
    public long UserID;
    public uint ID;
}

public struct Vector2i
{
    public int x, y;
}

public struct SimulationDistance
{
    public int m_area;

    public SimulationDistance(int area, int distantArea, bool includeDistant)
    {
        m_area = area;
    }
}

public class ZDO
{
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    internal ZDOID m_uid;
    internal int m_prefab;
    internal Vector3 m_position;
    private long m_owner;

    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public long GetOwner() => m_owner;
    public void SetOwner(long owner) => m_owner = owner;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out var value) ? value : defaultValue;
    public void Set(int hash, long value) => m_longs[hash] = value;
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();
    private readonly long m_sessionID = new System.Random().Next(1, int.MaxValue);
    private uint m_nextId;

    public static long GetSessionID() => instance.m_sessionID;

    /// <summary>
    /// A new ZDO, owned by this session.
    /// </summary>
    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO { m_uid = new ZDOID { UserID = m_sessionID, ID = ++m_nextId }, m_prefab = prefab, m_position = position };
        zdo.SetOwner(m_sessionID);
        m_objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objects.TryGetValue(id, out var zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo) => HandleDestroyedZDO(zdo.m_uid);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleDestroyedZDO(ZDOID uid) => m_objects.Remove(uid);

    /// <summary>
    /// Lists the ZDOs of the zones within the area around the zone.
    /// </summary>
    public void FindSectorObjects(Vector2i sector, SimulationDistance area, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        // distantSectorObjects is never filled here, and the area alone picks the zones, while the
        // game also lists the objects of the distant zones.
        foreach (var zdo in m_objects.Values)
        {
            var zone = ZoneSystem.GetZone(zdo.m_position);
            if (Math.Abs(zone.x - sector.x) <= area.m_area && Math.Abs(zone.y - sector.y) <= area.m_area)
            {
                sectorObjects.Add(zdo);
            }
        }
    }
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        var prefabName = gameObject.name.Replace("(Clone)", "");
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, prefabName.GetStableHashCode());
    }

    public ZDO GetZDO() => m_zdo;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (var prefab in m_prefabs)
        {
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var prefab) ? prefab : null;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    /// <summary>
    /// Here a point is ready as soon as a Heightmap covers it, while the game also waits for the
    /// zone around it to be loaded.
    /// </summary>
    public bool IsAreaReady(Vector3 point) => Heightmap.FindHeightmap(point);

    /// <summary>
    /// Destroys the object and its ZDO, the way the game removes a cut object.
    /// </summary>
    public void Destroy(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        if (view && view.GetZDO() != null)
        {
            ZDOMan.instance.DestroyZDO(view.GetZDO());
        }
        UnityEngine.Object.Destroy(go);
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;

    private void Awake() => instance = this;

    public static Vector2i GetZone(Vector3 point) =>
        new Vector2i { x = (int)Math.Floor((point.x + 32f) / 64f), y = (int)Math.Floor((point.z + 32f) / 64f) };

    /// <summary>
    /// The height of the terrain below the point.
    /// </summary>
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        var found = Physics.Raycast(new Vector3(p.x, p.y + 1000f, p.z), Vector3.down, out var hit, 2000f, LayerMask.GetMask("terrain"));
        height = hit.point.y;
        return found;
    }
}

/// <summary>
/// The terrain: its ground is the collider on the same object, of one biome.
/// </summary>
public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Mistlands = 2,
    }

    public Biome m_biome = Biome.Mistlands;

    public static Heightmap FindHeightmap(Vector3 point) =>
        UnityEngine.Object.FindObjectsOfType<Heightmap>().FirstOrDefault(h => h.Covers(point));

    private bool Covers(Vector3 p)
    {
        var ground = GetComponent<Collider>();
        return p.x >= ground.Min.x && p.x <= ground.Max.x && p.z >= ground.Min.z && p.z <= ground.Max.z;
    }

    /// <summary>
    /// The point and ocean arguments are ignored: every point gives m_biome, while the game works
    /// the biome out from the world position.
    /// </summary>
    public Biome GetBiome(Vector3 point, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) => m_biome;
}

public class Plant : MonoBehaviour
{
    public enum Status
    {
        Healthy,
        NoSpace,
    }

    public string m_name = "Plant";
    public float m_growRadius = 1f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public Heightmap.Biome m_biome;
    private Status m_status;

    /// <summary>
    /// Only the status is refreshed each frame, and this plant never grows into one of
    /// m_grownPrefabs. The game's Plant also checks its biome and replaces itself with a grown
    /// prefab once its grow time has passed.
    /// </summary>
    private void Update() => m_status = HaveGrowSpace() ? Status.Healthy : Status.NoSpace;

    /// <summary>
    /// Any collider within the grow radius that is not the plant's own blocks it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool HaveGrowSpace()
    {
        var colliders = new Collider[30];
        int count = Physics.OverlapSphereNonAlloc(transform.position, m_growRadius, colliders,
            LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid"));
        return colliders.Take(count).All(c => c.transform.IsChildOf(transform));
    }

    public Status GetStatus() => m_status;

    public string GetHoverText() => $"{m_name} ( {m_status} )";
}

public class HoverText : MonoBehaviour
{
    public string m_text = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_text;
}

public class TreeBase : MonoBehaviour
{
}

public class TreeLog : MonoBehaviour
{
}

public class LocationProxy : MonoBehaviour
{
}
