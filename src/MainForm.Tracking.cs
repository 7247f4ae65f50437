/*
 * Tracking on the 追踪 tab: one tracked target shown in _trackLabel, up to three pinned targets,
 * a short history of tracked and pinned targets, saved waypoints (one of them the base) and the
 * player's death markers. Targets with an Address are re-read at their live location on every
 * timer tick; Address 0 targets (remembered resources, waypoints) keep their stored position.
 */
using System.Text.Json;
using System.Windows.Forms;

namespace ArkMemoryFinder;

public sealed partial class MainForm
{
    private SearchHit? _tracked;
    private readonly List<SearchHit> _pinnedTargets = new();
    private readonly List<SearchHit> _targetHistory = new();
    private readonly List<Waypoint> _waypoints = new();
    private readonly List<SearchHit> _autoDeathMarkers = new();
    private readonly HashSet<ulong> _dismissedDeathMarkerAddresses = new();
    private DateTime _lastAutomaticDeathScan = DateTime.MinValue;

    private static string WaypointFilePath => DataFilePath("waypoints.json");

    private void TrackHit(SearchHit hit, bool addToHistory)
    {
        _tracked = hit;
        if (addToHistory) AddTargetHistory(hit);
        UpdateTrackedTarget();
        RefreshTrackingLists();
    }

    private void StopTracking()
    {
        _tracked = null;
        _trackLabel.Text = "未追踪目标。";
    }

    private static bool SameTrackingTarget(SearchHit a, SearchHit b)
        => a.Address != 0 || b.Address != 0 ? a.Address == b.Address : a.Position.Distance3D(b.Position) < 1.0;

    /// <summary>
    /// A separate copy, so that a pinned or remembered target keeps its own live position; the
    /// name and position can be given anew.
    /// </summary>
    private static SearchHit CloneTrackingHit(SearchHit hit, string? displayName, Vec3? position)
    {
        var copy = JsonSerializer.Deserialize<SearchHit>(JsonSerializer.Serialize(hit))!;
        if (displayName is not null) copy.DisplayName = displayName;
        if (position is { } at) copy.Position = at;
        return copy;
    }

    /// <summary>Newest first, without duplicates, at most ten.</summary>
    private void AddTargetHistory(SearchHit hit)
    {
        _targetHistory.RemoveAll(x => SameTrackingTarget(x, hit));
        _targetHistory.Insert(0, CloneTrackingHit(hit, null, null));
        if (_targetHistory.Count > 10) _targetHistory.RemoveRange(10, _targetHistory.Count - 10);
    }

    private static string TargetName(SearchHit hit)
        => !string.IsNullOrWhiteSpace(hit.Nickname) ? hit.Nickname : string.IsNullOrWhiteSpace(hit.DisplayName) ? hit.ObjectName : hit.DisplayName;

    /// <summary>
    /// Moves a target to its live location and recomputes its distance and direction from the
    /// player. Returns false when an actor is no longer in the world's actor list.
    /// </summary>
    private bool RefreshTarget(SearchHit hit, Vec3 me)
    {
        if (hit.Address != 0)
        {
            if (!_ark!.TryGetActorLocation(hit.Address, out var live)) return false;
            hit.Position = live;
        }
        hit.DistanceMeters = me.Distance3D(hit.Position) / 100.0;
        hit.Direction = $"{ArkMath.Direction(me, hit.Position)} {ArkMath.Bearing(me, hit.Position):000}°";
        return true;
    }

    private bool TryGetPlayerPosition(out Vec3 me)
    {
        me = default;
        return _ark?.Ready == true && _ark.TryGetLocalPlayer(out _, out me);
    }

    private void UpdateTrackedTarget()
    {
        if (_tracked is null) return;
        var name = TargetName(_tracked);
        if (!TryGetPlayerPosition(out var me))
            _trackLabel.Text = $"追踪: {name} @ {_tracked.Position} (未附加，无法计算距离)";
        else if (!RefreshTarget(_tracked, me))
            _trackLabel.Text = $"追踪: {name} 已不在世界的对象列表中 (已死亡、被收起或进入休眠)";
        else
        {
            _trackLabel.Text = $"追踪: {name} • {_tracked.DistanceMeters:0} 米 • {_tracked.Direction}";
            AdvanceResourceRouteIfNeeded();
        }
    }

    /// <summary>
    /// Redraws the pinned targets with live distance, and the history list; the timer calls it each
    /// second, so the selected rows are kept for the buttons that read them.
    /// </summary>
    private void RefreshTrackingLists()
    {
        var havePlayer = TryGetPlayerPosition(out var me);
        var selectedPin = _pinnedList.SelectedItems.Count == 0 ? null : _pinnedList.SelectedItems[0].Tag;
        var selectedHistory = _historyList.SelectedItems.Count == 0 ? null : _historyList.SelectedItems[0].Tag;
        _pinnedList.Items.Clear();
        foreach (var pin in _pinnedTargets)
        {
            var live = havePlayer && RefreshTarget(pin, me);
            var item = new ListViewItem(TargetName(pin)) { Tag = pin, Selected = pin == selectedPin };
            item.SubItems.Add(live ? $"{pin.DistanceMeters:0} m" : "-");
            item.SubItems.Add(live ? pin.Direction : havePlayer ? "不在世界中" : "-");
            _pinnedList.Items.Add(item);
        }
        _historyList.Items.Clear();
        foreach (var hit in _targetHistory)
            _historyList.Items.Add(new ListViewItem(new[] { TargetName(hit), hit.ClassName }) { Tag = hit, Selected = hit == selectedHistory });
    }

    private void TrackSelectedResult()
    {
        if (_results.SelectedItems.Count > 0 && _results.SelectedItems[0].Tag is SearchHit hit) TrackHit(hit, true);
    }

    private void UnpinSelectedTarget()
    {
        if (_pinnedList.SelectedItems.Count == 0 || _pinnedList.SelectedItems[0].Tag is not SearchHit pin) return;
        _pinnedTargets.Remove(pin);
        RefreshTrackingLists();
    }

    private void TrackSelectedHistory()
    {
        if (_historyList.SelectedItems.Count > 0 && _historyList.SelectedItems[0].Tag is SearchHit hit)
            TrackHit(CloneTrackingHit(hit, null, null), false);
    }

    private void SaveCurrentWaypoint()
    {
        var name = _waypointName.Text.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            MessageBox.Show("请先输入航点名称。", "航点");
            return;
        }
        if (!TryGetPlayerPosition(out var me))
        {
            MessageBox.Show("请先附加到已加载的 ARK 世界。", "航点");
            return;
        }
        _waypoints.RemoveAll(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        _waypoints.Add(new Waypoint { Name = name, X = me.X, Y = me.Y, Z = me.Z });
        SaveWaypointsQuietly();
        RefreshWaypointDistances();
        _status.Text = "ARK: 已保存航点 " + name;
    }

    private Waypoint? SelectedWaypoint()
        => _waypointList.SelectedItems.Count == 0 ? null : _waypointList.SelectedItems[0].Tag as Waypoint;

    /// <summary>Only one waypoint is the base; DinoAdvisor.BuildNextStep measures from it.</summary>
    private void MarkSelectedWaypointAsBase()
    {
        if (SelectedWaypoint() is not { } waypoint) return;
        foreach (var other in _waypoints) other.IsBase = other == waypoint;
        SaveWaypointsQuietly();
        RefreshWaypointDistances();
    }

    private void TrackSelectedWaypoint()
    {
        if (SelectedWaypoint() is not { } waypoint) return;
        TrackHit(new SearchHit { ObjectName = waypoint.Name, DisplayName = waypoint.Name, ClassName = "航点", Position = waypoint.Position }, true);
    }

    private void DeleteSelectedWaypoint()
    {
        if (SelectedWaypoint() is not { } waypoint) return;
        _waypoints.Remove(waypoint);
        SaveWaypointsQuietly();
        RefreshWaypointDistances();
    }

    private void RefreshWaypointDistances()
    {
        var havePlayer = TryGetPlayerPosition(out var me);
        var selected = SelectedWaypoint();
        _waypointList.BeginUpdate();
        try
        {
            _waypointList.Items.Clear();
            foreach (var waypoint in _waypoints)
            {
                var item = new ListViewItem(waypoint.Name) { Tag = waypoint, Selected = waypoint == selected };
                item.SubItems.Add(havePlayer ? $"{me.Distance3D(waypoint.Position) / 100.0:0} m" : "-");
                item.SubItems.Add(havePlayer ? $"{ArkMath.Direction(me, waypoint.Position)} {ArkMath.Bearing(me, waypoint.Position):000}°" : "-");
                item.SubItems.Add(waypoint.IsBase ? "★" : "");
                _waypointList.Items.Add(item);
            }
        }
        finally { _waypointList.EndUpdate(); }
    }

    private void LoadWaypoints()
    {
        _waypoints.Clear();
        try
        {
            if (File.Exists(WaypointFilePath))
                _waypoints.AddRange(JsonSerializer.Deserialize<List<Waypoint>>(File.ReadAllText(WaypointFilePath)) ?? new List<Waypoint>());
        }
        catch
        {
            KeepUnreadableDataFile(WaypointFilePath);
        }
        RefreshWaypointDistances();
    }

    private void SaveWaypointsQuietly()
    {
        if (_unreadableDataFiles.Contains(WaypointFilePath)) return;
        try
        {
            File.WriteAllText(WaypointFilePath, JsonSerializer.Serialize(_waypoints, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
            // Like the resource memory, a failed save must not interrupt play.
        }
    }

    /// <summary>Keeps the player's death markers that were not dismissed since the last attach.</summary>
    private void ScanDeathMarkers()
    {
        _lastAutomaticDeathScan = DateTime.UtcNow;
        _autoDeathMarkers.Clear();
        _autoDeathMarkers.AddRange(_ark!.FindDeathMarkers().Where(x => !_dismissedDeathMarkerAddresses.Contains(x.Address)));
        UpdateDeathMarkerButton();
    }

    private void UpdateDeathMarkerButton()
    {
        _deathMarkerButton.Text = $"死亡标记 ({_autoDeathMarkers.Count})";
        _deathMarkerButton.Enabled = _autoDeathMarkers.Count > 0;
    }

    /// <summary>The newest marker is the last one in the world's actor list.</summary>
    private void TrackNewestDeathMarker()
    {
        if (_autoDeathMarkers.Count > 0) TrackHit(_autoDeathMarkers[^1], true);
    }

    private void DismissNewestDeathMarker()
    {
        if (_autoDeathMarkers.Count == 0) return;
        var marker = _autoDeathMarkers[^1];
        _dismissedDeathMarkerAddresses.Add(marker.Address);
        _autoDeathMarkers.Remove(marker);
        if (_tracked is not null && SameTrackingTarget(_tracked, marker)) StopTracking();
        UpdateDeathMarkerButton();
    }
}
