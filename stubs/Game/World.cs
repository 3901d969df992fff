// Stand-in for the game's world: zones, the zone system, the world generator's biomes, the scene of
// networked objects on a client, and the prefab components the plugin looks for.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2s : IEquatable<Vector2s>
{
    public int x;
    public int y;

    public Vector2s(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2s other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2s other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(x, y);
}

// How far, in zones, objects are near (simulated) and distant (shown only).
public struct SimulationDistance
{
    public int m_near;
    public int m_far;

    public SimulationDistance(int near, int far)
    {
        m_near = near;
        m_far = far;
    }
}

public class ZoneSystem : MonoBehaviour
{
    public const float c_ZoneSize = 64f;
    public static SimulationDistance s_simulationDistance = new SimulationDistance(1, 2);
    private static ZoneSystem m_instance;

    public static ZoneSystem instance => m_instance;

    public void Awake() => m_instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        WorldGenerator.Initialize();
    }

    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s((int)Math.Floor((point.x + c_ZoneSize / 2f) / c_ZoneSize), (int)Math.Floor((point.z + c_ZoneSize / 2f) / c_ZoneSize));

    public static Vector3 GetZonePos(Vector2s id) => new Vector3(id.x * c_ZoneSize, 0f, id.y * c_ZoneSize);

    // A floor is a created object right under the point, at most ten units down.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool FindFloor(Vector3 p, out float height)
    {
        height = float.MinValue;
        // The game's version casts a ray down against solid layers. Here only created scene
        // objects count, and only those within two units of the point on x and z.
        if (ZNetScene.s_instance != null)
            foreach (ZDO zdo in ZNetScene.s_instance.m_instances.Keys)
            {
                Vector3 position = zdo.GetPosition();
                if (Math.Abs(position.x - p.x) <= 2f && Math.Abs(position.z - p.z) <= 2f && position.y <= p.y + 1f && position.y >= p.y - 10f)
                    height = Math.Max(height, position.y);
            }
        return height > float.MinValue;
    }
}

public class Heightmap
{
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        DeepNorth = 64,
    }
}

public class WorldGenerator
{
    public const float c_DeepNorthStart = 7000f;
    private static WorldGenerator m_instance;

    public static WorldGenerator instance => m_instance;

    public static void Initialize() => m_instance = new WorldGenerator();

    /// <summary>
    /// Ignores wx, oceanLevel and waterAlwaysOcean: everything below 7000 on wy is Meadows, unlike
    /// the game's noise-based biome map.
    /// </summary>
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) =>
        wy >= c_DeepNorthStart ? Heightmap.Biome.DeepNorth : Heightmap.Biome.Meadows;
}

public class TerrainComp : MonoBehaviour
{
    public bool IsAreaReadyForSnow() => WorldGenerator.instance != null;
}

public class Teleport : MonoBehaviour
{
}

public class DungeonGenerator : MonoBehaviour
{
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;

    public ZDO GetZDO() => m_zdo;
}

// The client's scene: an object is created for each ZDO around the reference position.
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene s_instance;
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public List<ZDO> m_tempCurrentObjects = new List<ZDO>();
    public List<ZDO> m_tempCurrentDistantObjects = new List<ZDO>();
    public readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    public void Awake() => s_instance = this;

    public void AddPrefab(GameObject prefab) => m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateDestroyObjects()
    {
        Vector2s zone = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
        m_tempCurrentObjects.Clear();
        m_tempCurrentDistantObjects.Clear();
        ZDOMan.instance.FindSectorObjects(zone, ZoneSystem.s_simulationDistance, m_tempCurrentObjects, m_tempCurrentDistantObjects);
        CreateObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
        RemoveObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
    }

    private void CreateObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        foreach (ZDO zdo in currentNearObjects)
            CreateObject(zdo);
        foreach (ZDO zdo in currentDistantObjects)
            CreateObject(zdo);
    }

    private void CreateObject(ZDO zdo)
    {
        if (m_instances.ContainsKey(zdo))
            return;
        m_namedPrefabs.TryGetValue(zdo.GetPrefab(), out GameObject prefab);
        // Makes an empty object holding only a ZNetView rather than instantiating the prefab. A
        // ZDO whose prefab was never added still gets one, named unknown, where the game's scene
        // creates nothing.
        var instance = new GameObject(prefab?.name ?? "unknown");
        instance.transform.position = zdo.GetPosition();
        ZNetView view = instance.AddComponent<ZNetView>();
        view.m_zdo = zdo;
        m_instances.Add(zdo, view);
    }

    private void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        var keep = new HashSet<ZDO>(currentNearObjects);
        keep.UnionWith(currentDistantObjects);
        // Only forgets the view; the GameObject itself is not destroyed, as it would be in the
        // game.
        foreach (ZDO zdo in new List<ZDO>(m_instances.Keys))
            if (!keep.Contains(zdo))
                m_instances.Remove(zdo);
    }

    // Ready once every object around the point has been created.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsAreaReady(Vector3 point)
    {
        Vector2s zone = ZoneSystem.GetZone(point);
        m_tempCurrentObjects.Clear();
        m_tempCurrentDistantObjects.Clear();
        ZDOMan.instance.FindSectorObjects(zone, ZoneSystem.s_simulationDistance, m_tempCurrentObjects, m_tempCurrentDistantObjects);
        foreach (ZDO zdo in m_tempCurrentObjects)
        {
            if (!m_instances.ContainsKey(zdo))
                return false;
        }
        return true;
    }

    public static bool InActiveArea(Vector2s zone, Vector2s refCenterZone) =>
        Math.Max(Math.Abs(zone.x - refCenterZone.x), Math.Abs(zone.y - refCenterZone.y)) <= ZoneSystem.s_simulationDistance.m_near;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool InLoadingScreen() => Player.m_localPlayer != null && Player.m_localPlayer.IsTeleporting();
}
