/*
 * Decides, per zone, whether a position needs both dungeon layers kept for snow readiness: it does
 * when the zone or any of its eight neighbours is in the DeepNorth biome. The constructor builds
 * compiled delegates over zone and world-generator methods by reflection, and only when the
 * terrain type declares its snow-readiness method; without that method every query answers false.
 * Callers take the world from BeginBatch and pass it to RequiresBothLayers. Answers are cached per
 * zone center and dropped on a new world instance, on Clear, or at 1024 entries. Any failure makes
 * queries answer true until Clear.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SkadiNet;

internal sealed class DungeonSnowAreas
{
    private readonly bool _checksInstances;
    private readonly Func<object> _getWorld;
    private readonly Func<Vector3, Vector3> _getZoneCenter;
    private readonly Func<object, Vector3, bool> _isSnowBiome;
    private readonly Dictionary<Vector3, bool> _areas = new();
    private readonly Vector3 _east;
    private readonly Vector3 _north;
    private readonly WeakReference _cachedWorld = new(null);
    private bool _queryFailed;

    internal DungeonSnowAreas()
    {
        _checksInstances = AccessTools.TypeByName("TerrainComp")
            ?.GetMethod("IsAreaReadyForSnow", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                null, Type.EmptyTypes, null) != null;
        if (!_checksInstances) return;

        try
        {
            var zone = AccessTools.TypeByName("ZoneSystem");
            var zonePos = zone.GetMethod("GetZone", new[] { typeof(Vector3) });
            var zoneType = zonePos.ReturnType;
            var zonePosition = zone.GetMethod("GetZonePos", new[] { zoneType });
            var position = Expression.Parameter(typeof(Vector3), "position");
            _getZoneCenter = Expression.Lambda<Func<Vector3, Vector3>>(Expression.Call(zonePosition,
                Expression.Call(zonePos, position)), position).Compile();
            // Turns zone grid coordinates into a world position; sampling (0,0), (1,0) and (0,1)
            // gives the world offset of one zone step along each axis, used to reach neighbour
            // centers.
            Vector3 sample(int x, int y) => (Vector3)zonePosition.Invoke(null, new[] { Activator.CreateInstance(zoneType, x, y) });
            var center = sample(0, 0);
            _east = sample(1, 0) - center;
            _north = sample(0, 1) - center;
            var worldGenerator = AccessTools.TypeByName("WorldGenerator");
            var instance = worldGenerator.GetProperty("instance").GetGetMethod();
            var getBiome = worldGenerator.GetMethod("GetBiome", new[] { typeof(float), typeof(float), typeof(float), typeof(bool) });
            var deepNorth = Enum.Parse(getBiome.ReturnType, "DeepNorth");
            var world = Expression.Parameter(typeof(object), "world");
            // Compares GetBiome at the position's x and z with DeepNorth, passing the method's own
            // default values for its last two parameters.
            _isSnowBiome = Expression.Lambda<Func<object, Vector3, bool>>(Expression.Equal(
                    Expression.Call(
                        Expression.Convert(world, worldGenerator), getBiome,
                        Expression.Field(position, "x"),
                        Expression.Field(position, "z"),
                        Expression.Constant(getBiome.GetParameters()[2].DefaultValue),
                        Expression.Constant(getBiome.GetParameters()[3].DefaultValue)),
                    Expression.Constant(deepNorth)),
                world, position).Compile();
            _getWorld = (Func<object>)instance.CreateDelegate(typeof(Func<object>));
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning("Dungeon layer filtering will retain both layers for snow readiness: " + ex.Message);
        }
    }

    internal void Clear()
    {
        _cachedWorld.Target = null;
        _queryFailed = false;
        _areas.Clear();
    }

    internal object BeginBatch()
    {
        if (_queryFailed || _getWorld == null)
            return null;

        try
        {
            var world = _getWorld();
            // A different world instance invalidates the cached zone answers; the weak reference
            // does not keep an old world alive.
            if (!ReferenceEquals(world, _cachedWorld.Target))
            {
                _areas.Clear();
                _cachedWorld.Target = world;
            }
            return world;
        }
        catch (Exception ex)
        {
            DeferToGame(ex);
            return null;
        }
    }

    internal bool RequiresBothLayers(object world, Vector3 position)
    {
        if (!_checksInstances)
            return false;
        // A missing world or an earlier failure keeps both layers.
        if (world == null || _queryFailed)
            return true;
        try
        {
            var center = _getZoneCenter(position);
            if (_areas.TryGetValue(center, out bool requiresBoth))
                return requiresBoth;

            // Evaluate the zone and its eight neighbours once and cap the
            // cache size.
            if (_areas.Count >= 1024)
                _areas.Clear();
            // Stops at the first snow zone: if the neighbour at x=-1, y=0 is snow, the remaining
            // seven cells are not evaluated.
            for (int x = -1; x <= 1 && !requiresBoth; x++)
            for (int y = -1; y <= 1 && !requiresBoth; y++)
                requiresBoth = _isSnowBiome(world, center + _east * x + _north * y);
            _areas.Add(center, requiresBoth);
            return requiresBoth;
        }
        catch (Exception ex)
        {
            DeferToGame(ex);
            return true;
        }
    }

    /// <summary>
    /// Sets the flag that makes BeginBatch return null and RequiresBothLayers return true until
    /// Clear resets it.
    /// </summary>
    private void DeferToGame(Exception ex)
    {
        _queryFailed = true;
        Plugin.Log?.LogWarning(
            "Dungeon layer filtering will retain both layers until the next scene: " + ex.Message);
    }
}
