/*
 * Keeps a queue of spots where a stump or small shoot was destroyed, and later spawns a fresh
 * small shoot near each one. OnZDODestroyed adds entries. Update, called regularly, picks the mode
 * from the session and swaps the queue when the mode or world changes. Every few seconds it also
 * spawns due entries whose area is loaded. A host writes the whole queue when the world saves,
 * while client mode writes it after a processing pass that changed it; saving and loading only
 * happen while RegrowthSurvivesRestart is on, with one file per world and mode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace YggShootGrowth
{
    /// <summary>
    /// Remembers destroyed shoots and stumps (host, optionally persisted) and re-creates
    /// small shoots after the configured delay.
    /// </summary>
    internal class RegrowthTracker
    {
        /// <summary>
        /// Inactive keeps no queue and processes nothing; Host queues every destroyed shoot or
        /// stump, Client only those owned by this session.
        /// </summary>
        private enum TrackerMode
        {
            Inactive,
            Host,
            Client,
        }

        private enum RegrowthKind
        {
            Stump,
            SmallShoot,
        }

        private struct PendingRegrowth
        {
            public Vector3 Position;
            /// <summary>
            /// World time in DateTime ticks from ZNet, not Unity frame time.
            /// </summary>
            public long DestroyedTicks;
            public RegrowthKind Kind;
        }

        private const float ProcessInterval = 5f;
        /// <summary>
        /// Horizontal distance in metres under which two spots count as the same, both for
        /// duplicates in the queue and for an already occupied spot.
        /// </summary>
        private const float OccupiedDistance = 1f;
        /// <summary>
        /// Random tries per spawn before falling back to the exact destroyed spot.
        /// </summary>
        private const int SpawnAttempts = 8;

        private static readonly int SmallShootHash = "YggaShoot_small1".GetStableHashCode();
        private static readonly int StumpHash = "ShootStump".GetStableHashCode();

        private readonly YggShootGrowthPlugin _plugin;
        private readonly ManualLogSource _logger;
        private readonly List<PendingRegrowth> _pending = new List<PendingRegrowth>();
        private readonly List<ZDO> _zdoBuffer = new List<ZDO>();
        /// <summary>
        /// Shared buffer for overlap checks; with 30 slots, hits beyond the thirtieth are not seen.
        /// </summary>
        private readonly Collider[] _colliders = new Collider[30];
        private int _spaceMask;

        private TrackerMode _mode = TrackerMode.Inactive;
        /// <summary>
        /// Zero while inactive, and Save refuses to write then.
        /// </summary>
        private long _worldUid;
        private string _worldName;
        /// <summary>
        /// Starts at zero, so the first active Update processes at once.
        /// </summary>
        private float _nextProcessTime;
        private bool _clientQueueDirty;

        public RegrowthTracker(YggShootGrowthPlugin plugin, ManualLogSource logger)
        {
            _plugin = plugin;
            _logger = logger;
            ZNet.WorldSaveStarted += OnWorldSaveStarted;
        }

        private static TrackerMode CurrentMode()
        {
            if (!ZNet.instance || ZNet.instance.GetWorldName() == null)
            {
                return TrackerMode.Inactive;
            }
            if (ZNet.instance.IsServer())
            {
                return TrackerMode.Host;
            }
            // A client tracks regrowth only when the server lacks this mod; when the server
            // reports the mod, this client stays inactive.
            return Jotunn.Utils.ModCompatibility.IsModuleOnServer(YggShootGrowthPlugin.ModGuid)
                ? TrackerMode.Inactive
                : TrackerMode.Client;
        }

        /// <summary>
        /// Switch between host and client mode as the session changes, and process the queue.
        /// </summary>
        public void Update()
        {
            var mode = CurrentMode();
            var worldUid = mode == TrackerMode.Inactive ? 0L : ZNet.instance.GetWorldUID();
            // A new mode or world saves a changed client queue, drops the queue and loads the one
            // saved for that world. Entries from one world never spawn in another.
            if (mode != _mode || worldUid != _worldUid)
            {
                // This save still uses the previous mode, world UID and world name, because those
                // fields are replaced only below; reversing the order would write the old queue
                // under the new world's file.
                if (_clientQueueDirty)
                {
                    Save();
                }
                _pending.Clear();
                _clientQueueDirty = false;
                _mode = mode;
                _worldUid = worldUid;
                _worldName = mode == TrackerMode.Inactive ? null : ZNet.instance.GetWorldName();
                if (mode != TrackerMode.Inactive)
                {
                    _logger.LogInfo(mode == TrackerMode.Host
                        ? "Tracking regrowth for all destroyed shoots and stumps (host)."
                        : "Server does not have this mod; tracking regrowth for shoots and stumps this game controls.");
                    Load();
                }
            }
            // Processing is throttled to once every ProcessInterval seconds of Unity time,
            // although the mode check above runs on each call.
            if (mode == TrackerMode.Inactive || Time.time < _nextProcessTime)
            {
                return;
            }
            _nextProcessTime = Time.time + ProcessInterval;
            ProcessPending();
            if (_clientQueueDirty)
            {
                _clientQueueDirty = false;
                Save();
            }
        }

        /// <summary>
        /// Queue a destroyed stump or small shoot for regrowth, once per spot.
        /// </summary>
        public void OnZDODestroyed(ZDO zdo)
        {
            if (_mode == TrackerMode.Inactive)
            {
                return;
            }
            // In client mode, only ZDOs whose owner is this session are queued.
            if (_mode == TrackerMode.Client && zdo.GetOwner() != ZDOMan.GetSessionID())
            {
                return;
            }
            var prefab = zdo.GetPrefab();
            RegrowthKind kind;
            // Each kind is queued only while its own regrowth option is on; other prefabs are
            // ignored.
            if (prefab == StumpHash && _plugin.StumpRegrowth.Value)
            {
                kind = RegrowthKind.Stump;
            }
            else if (prefab == SmallShootHash && _plugin.SmallShootRegrowth.Value)
            {
                kind = RegrowthKind.SmallShoot;
            }
            else
            {
                return;
            }
            var position = zdo.GetPosition();
            // One entry per spot: with a stump queued at x=10, z=10, a shoot destroyed at x=10.5,
            // z=10.3 is about 0.58 m away and is dropped.
            foreach (var pending in _pending)
            {
                if (Utils.DistanceXZ(pending.Position, position) < OccupiedDistance)
                {
                    return;
                }
            }
            _pending.Add(new PendingRegrowth
            {
                Position = position,
                DestroyedTicks = ZNet.instance.GetTime().Ticks,
                Kind = kind,
            });
            MarkChanged();
        }

        /// <summary>
        /// Hosts save at world saves instead, so only client mode raises the flag.
        /// </summary>
        private void MarkChanged()
        {
            if (_mode == TrackerMode.Client)
            {
                _clientQueueDirty = true;
            }
        }

        /// <summary>
        /// Converts the configured delay to ticks and compares it with elapsed world time; 600 s is
        /// 6,000,000,000 ticks. Turning a kind's option off makes its entries never due, but they
        /// stay queued.
        /// </summary>
        private bool IsDue(PendingRegrowth pending, long now)
        {
            switch (pending.Kind)
            {
                case RegrowthKind.Stump:
                    return _plugin.StumpRegrowth.Value
                        && now - pending.DestroyedTicks >= TimeSpan.FromSeconds(_plugin.StumpRegrowthDelaySeconds.Value).Ticks;
                default:
                    return _plugin.SmallShootRegrowth.Value
                        && now - pending.DestroyedTicks >= TimeSpan.FromSeconds(_plugin.SmallShootRegrowthDelaySeconds.Value).Ticks;
            }
        }

        private void ProcessPending()
        {
            var now = ZNet.instance.GetTime().Ticks;
            // Walks backwards so RemoveAt does not shift entries not yet visited. Entries that are
            // not due, or whose area is not loaded, wait for a later pass.
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                var pending = _pending[i];
                if (IsDue(pending, now) && ZNetScene.instance.IsAreaReady(pending.Position))
                {
                    // A spot that already holds a shoot, a grown shoot or a stump is dropped
                    // without spawning.
                    if (IsOccupiedByShootFamily(pending.Position))
                    {
                        _pending.RemoveAt(i);
                        MarkChanged();
                        continue;
                    }
                    FindSpawnPosition(pending.Position, out var spawnPos);

                    // Stumps and small shoots both regrow as the small shoot prefab. Without that
                    // prefab the pass stops and the remaining entries wait.
                    var prefab = ZNetScene.instance.GetPrefab(SmallShootHash);
                    if (!prefab)
                    {
                        break;
                    }
                    var rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
                    var instance = UnityEngine.Object.Instantiate(prefab, spawnPos, rotation);
                    var view = instance.GetComponent<ZNetView>();
                    if (view && view.GetZDO() != null)
                    {
                        // Stamps the spawn time in world ticks, which GrowingYggShoot reads to
                        // decide whether to animate.
                        view.GetZDO().Set(GrowingYggShoot.RegrownAtKey, now);
                    }
                    _pending.RemoveAt(i);
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// The first half of the attempts pick a random point within half the spread radius, the
        /// rest within the full radius; with radius 4, four tries stay within 2 m. A radius of zero
        /// or less, or eight failed tries, uses the destroyed spot itself, only snapped to the
        /// surface below without the validity checks.
        /// </summary>
        private void FindSpawnPosition(Vector3 origin, out Vector3 position)
        {
            var radius = _plugin.RegrowthSpreadRadius.Value;
            if (radius > 0f)
            {
                for (int attempt = 0; attempt < SpawnAttempts; attempt++)
                {
                    var distance = attempt < SpawnAttempts / 2 ? radius * 0.5f : radius;
                    var offset = UnityEngine.Random.insideUnitCircle * distance;
                    position = new Vector3(origin.x + offset.x, origin.y, origin.z + offset.y);
                    if (IsValidSpawnPosition(ref position))
                    {
                        return;
                    }
                }
            }
            position = origin;
            PlaceOnSurfaceBelow(ref position);
        }

        /// <summary>
        /// Prefers the nearest support below, then the zone ground height; if both fail, the height
        /// stays as it was.
        /// </summary>
        private static void PlaceOnSurfaceBelow(ref Vector3 position)
        {
            if (ShootSurface.TryFindSupportBelow(position, out var hit))
            {
                position.y = hit.point.y;
            }
            else if (ZoneSystem.instance.GetGroundHeight(position, out var height))
            {
                position.y = height;
            }
        }

        /// <summary>
        /// On success position.y has been moved onto the support's top. A spot fails when the
        /// topmost hit is no usable support, or when it lies below water level, outside Mistlands,
        /// or without free space.
        /// </summary>
        private bool IsValidSpawnPosition(ref Vector3 position)
        {
            if (!ShootSurface.TryFindTopSupport(ref position, _plugin.GrowOnRocksAndRoots.Value, out var support))
            {
                return false;
            }
            if (position.y < ZoneSystem.instance.m_waterLevel)
            {
                return false;
            }
            var heightmap = Heightmap.FindHeightmap(position);
            if (!heightmap || (heightmap.GetBiome(position, 0.02f, false) & Heightmap.Biome.Mistlands) == 0)
            {
                return false;
            }
            return HaveSpace(position, support);
        }

        /// <summary>
        /// True when any shoot or stump is close.
        /// </summary>
        private bool IsOccupiedByShootFamily(Vector3 position)
        {
            _zdoBuffer.Clear();
            // The buffer is reused, so it is cleared first. The search returns objects from
            // sectors around the position's zone, and the 1 m check narrows that down.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(position), new SimulationDistance(1, 0, false), _zdoBuffer, null);
            foreach (var zdo in _zdoBuffer)
            {
                if (ShootSurface.ShootFamilyHashes.Contains(zdo.GetPrefab())
                    && Utils.DistanceXZ(zdo.GetPosition(), position) < OccupiedDistance)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when the growth radius holds no colliders beyond the spawn support.
        /// </summary>
        private bool HaveSpace(Vector3 position, Collider support)
        {
            if (_spaceMask == 0)
            {
                _spaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
            }
            // Unlike the occupancy check, any collider found here blocks, plants included, unless
            // it belongs to the support the spot stands on.
            int hitCount = Physics.OverlapSphereNonAlloc(position, _plugin.GrowRadius.Value, _colliders, _spaceMask);
            for (int i = 0; i < hitCount; i++)
            {
                if (!ShootSurface.IsPartOfSupport(_colliders[i], support))
                {
                    return false;
                }
            }
            return true;
        }

        private string SaveFilePath()
        {
            // Invalid filename characters become underscores: a world named My:World with UID 42
            // maps to My_World_42.regrowth, or My_World_42.client.regrowth in client mode, so host
            // and client queues never share a file.
            var safe = string.Join("_", _worldName.Split(Path.GetInvalidFileNameChars()));
            var suffix = _mode == TrackerMode.Client ? ".client" : "";
            return Path.Combine(Path.Combine(Paths.ConfigPath, "YggShootGrowth"),
                $"{safe}_{_worldUid}{suffix}.regrowth");
        }

        private void Load()
        {
            if (!_plugin.RegrowthSurvivesRestart.Value)
            {
                return;
            }
            var path = SaveFilePath();
            if (!File.Exists(path))
            {
                return;
            }
            try
            {
                // Each line holds x;y;z;ticks;kind in invariant culture. Lines with another field
                // count are skipped, and a parse error ends the read, keeping entries added before
                // it and only logging a warning.
                foreach (var line in File.ReadAllLines(path))
                {
                    var parts = line.Split(';');
                    if (parts.Length == 5)
                    {
                        _pending.Add(new PendingRegrowth
                        {
                            Position = new Vector3(
                                float.Parse(parts[0], CultureInfo.InvariantCulture),
                                float.Parse(parts[1], CultureInfo.InvariantCulture),
                                float.Parse(parts[2], CultureInfo.InvariantCulture)),
                            DestroyedTicks = long.Parse(parts[3], CultureInfo.InvariantCulture),
                            Kind = (RegrowthKind)int.Parse(parts[4], CultureInfo.InvariantCulture),
                        });
                    }
                }
                _logger.LogInfo($"Loaded {_pending.Count} pending regrowth(s) from {path}.");
            }
            catch (Exception e)
            {
                _logger.LogWarning($"Could not read pending regrowths from {path}: {e.Message}");
            }
        }

        /// <summary>
        /// Hosts persist only at world saves; client mode saves from Update.
        /// </summary>
        private void OnWorldSaveStarted()
        {
            if (_mode == TrackerMode.Host)
            {
                Save();
            }
        }

        private void Save()
        {
            if (_mode == TrackerMode.Inactive || _worldUid == 0 || !_plugin.RegrowthSurvivesRestart.Value)
            {
                return;
            }
            var path = SaveFilePath();
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var lines = new List<string>(_pending.Count);
                foreach (var pending in _pending)
                {
                    // The R format writes floats so they parse back to the same value. The whole
                    // file is rewritten each time, and an empty queue leaves an empty file.
                    lines.Add(string.Join(";",
                        pending.Position.x.ToString("R", CultureInfo.InvariantCulture),
                        pending.Position.y.ToString("R", CultureInfo.InvariantCulture),
                        pending.Position.z.ToString("R", CultureInfo.InvariantCulture),
                        pending.DestroyedTicks.ToString(CultureInfo.InvariantCulture),
                        ((int)pending.Kind).ToString(CultureInfo.InvariantCulture)));
                }
                File.WriteAllLines(path, lines);
            }
            catch (Exception e)
            {
                _logger.LogWarning($"Could not save pending regrowths to {path}: {e.Message}");
            }
        }
    }
}
