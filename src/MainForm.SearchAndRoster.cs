/*
 * Attaches to the game process and runs the search and owned-tame views of the main form.
 * AttachAsync clears tracking and death-marker state and disposes any previous ArkMemory. It then
 * attaches and initialises the memory layout on background tasks before refreshing the waypoint,
 * resource, route and progression views. The search, tame and roster actions call AttachAsync
 * first whenever _ark is missing or not Ready, and they stop if it still isn't. Every result row
 * keeps its SearchHit in Tag, which the track and pin actions read back. The owned-tame scan is
 * cached in _loadedTameRoster, and both the result filters and the roster filters work on that
 * in-memory list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ArkMemoryFinder;

public sealed partial class MainForm
{
    /// <summary>
    /// Tracking, death markers and results are cleared first because they come from the previous
    /// attach.
    /// </summary>
    private async Task AttachAsync()
    {
        StopTracking();
        _autoDeathMarkers.Clear();
        _dismissedDeathMarkerAddresses.Clear();
        _lastAutomaticDeathScan = DateTime.MinValue;
        UpdateDeathMarkerButton();
        _results.Items.Clear();
        // Both buttons stay disabled for the whole attach so no second attach or search can start
        // in the meantime. The finally block re-enables them on every path, including the early
        // returns.
        _attach.Enabled = false;
        _search.Enabled = false;

        try
        {
            _status.Text = "ARK: 正在查找 ShooterGame.exe...       ";
            _layoutStatus.Text = "内存布局: 扫描中...              ";
            _playerStatus.Text = "玩家: 等待中...        ";
            _ark?.Dispose();
            _ark = null;

            // Out parameters can't leave the lambda, so TryAttach's outcome is packed into a
            // tuple: the attached ArkMemory with a null message on success, or null with the error
            // message on failure.
            var (ark, error) = await Task.Run(() => ArkMemory.TryAttach(out var attached, out var message)
                ? (attached, (string?)null)
                : ((ArkMemory?)null, message));

            if (ark is null)
            {
                _status.Text = "ARK: 未附加         ";
                _layoutStatus.Text = "内存布局:          " + error;
                return;
            }
            _ark = ark;
            _status.Text = $"ARK: 已只读附加 | PID              {_ark.ProcessId} | Base 0x{_ark.ModuleBase:X}";

            // Initialize resolves the memory layout on a worker thread. Its message is always
            // shown, and on failure the method stops before any player or view refresh.
            var init = await Task.Run(() => _ark.Initialize());
            _layoutStatus.Text = init.Message;
            if (!init.Success)
            {
                MessageBox.Show(init.Message + "\n\n已尽可能在程序旁写入诊断文件。                                               ", "方舟内存查找器          ");
                return;
            }

            // An active resource route belongs to one map, so it is stopped when the newly loaded
            // world has a different name.
            if (_activeResourceRoute is not null &&
                !_activeResourceRoute.MapName.Equals(_ark.CurrentWorldName, StringComparison.OrdinalIgnoreCase))
            {
                StopResourceRoute("路线已停止，因为加载了另一张 ARK 地图。                              ");
            }

            // Uses the same tuple pattern: on failure the controller is 0 and the location is the
            // default Vec3, and only found is checked.
            var (found, controller, location) = await Task.Run(() =>
            {
                return _ark.TryGetLocalPlayer(out var controller, out var location)
                    ? (true, controller, location)
                    : (false, 0UL, default(Vec3));
            });
            if (found)
                _playerStatus.Text = $"玩家: 0x    {controller:X} @ {location}";
            else
                _playerStatus.Text = "玩家: 尚未找到控制器/角色。请确认你的单人世界已完全加载。                                                            ";
            RefreshWaypointDistances();
            RefreshResourceMemoryView();
            RefreshResourceRouteCombo();
            // Passing false keeps the progression refresh from calling AttachAsync again while
            // this attach is still running.
            await RefreshProgressionAsync(attachIfNeeded: false);
        }
        catch (Exception ex)
        {
            _layoutStatus.Text = "内存布局: 附加失败                  ";
            MessageBox.Show(ex.Message, "方舟内存查找器          ");
        }
        finally
        {
            _attach.Enabled = true;
            _search.Enabled = true;
        }
    }

    private async Task SearchAsync()
    {
        if (_ark is null || !_ark.Ready)
        {
            await AttachAsync();
            if (_ark is null || !_ark.Ready) return;
        }

        var query = _searchText.Text.Trim();
        // The query is trimmed, and anything shorter than 2 characters is refused before touching
        // memory.
        if (query.Length < 2)
        {
            MessageBox.Show("请至少输入 2 个字符，例如 Rex 或 Argent。                           ", "方舟内存查找器          ");
            return;
        }

        _results.Items.Clear();
        _search.Enabled = false;
        _attach.Enabled = false;
        _status.Text = "ARK: 正在已加载对象中搜索 \"                  " + query + "\"...";

        try
        {
            // The actor search is capped at 500 hits and runs on a worker. The player location is
            // then read on the UI thread only for the status label.
            var hits = await Task.Run(() => _ark.SearchActors(query, 500));
            if (!_ark.TryGetLocalPlayer(out _, out var playerLocation))
                _playerStatus.Text = "玩家: 未找到          ";
            else
            {
                _playerStatus.Text = $"玩家:     {playerLocation}";
            }

            PopulateResults(hits);
            _status.Text = $"ARK: 找到    {hits.Count} 个已加载对象匹配 \"                {query}\"";
            RefreshWaypointDistances();

            if (hits.Count == 0)
            {
                _trackLabel.Text = "没有已加载的匹配项。单人模式下远处的生物可能已休眠，因而不在实时内存中。                                                                       ";
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "搜索失败         ");
        }
        finally
        {
            _search.Enabled = true;
            _attach.Enabled = true;
        }
    }

    /// <summary>
    /// Builds one row per hit. The name is the nickname prefixed to the display name, falling back
    /// to the object name when there is no display name. A level of 0 or below and empty text
    /// fields show as "-". Column order must match the results ListView.
    /// </summary>
    private void PopulateResults(IEnumerable<SearchHit> hits)
    {
        _results.Items.Clear();
        foreach (var hit in hits)
        {
            var displayName = string.IsNullOrWhiteSpace(hit.DisplayName) ? hit.ObjectName : hit.DisplayName;
            if (!string.IsNullOrWhiteSpace(hit.Nickname))
                displayName = hit.Nickname + " • " + displayName;
            var item = new ListViewItem(displayName);
            item.SubItems.Add(hit.Level > 0 ? hit.Level.ToString() : "-");
            item.SubItems.Add(string.IsNullOrWhiteSpace(hit.Gender) ? "-" : hit.Gender);
            item.SubItems.Add(string.IsNullOrWhiteSpace(hit.TameState) ? "-" : hit.TameState);
            item.SubItems.Add(string.IsNullOrWhiteSpace(hit.Notes) ? "-" : hit.Notes);
            item.SubItems.Add(string.IsNullOrWhiteSpace(hit.LiveStats) ? "-" : hit.LiveStats);
            item.SubItems.Add(hit.ClassName);
            item.SubItems.Add($"{hit.DistanceMeters:0} m");
            item.SubItems.Add(hit.Direction);
            item.SubItems.Add($"{hit.Position.X:0}");
            item.SubItems.Add($"{hit.Position.Y:0}");
            item.SubItems.Add($"{hit.Position.Z:0}");
            item.Tag = hit;
            _results.Items.Add(item);
        }
    }

    /// <summary>
    /// Each filter applies only when it is set: blank species text, the "any" sex item, a minimum
    /// level of 0 and a maximum distance of 0 each turn their filter off. Species is a
    /// case-insensitive substring match on DisplayName or ClassName. Results run highest level
    /// first, then nearest, so two level-150 hits at 300 m and 80 m list the 80 m one first.
    /// </summary>
    private List<SearchHit> ApplyTameFilters(IEnumerable<SearchHit> source)
    {
        var species = _tameSpeciesFilter.Text.Trim();
        var sex = _tameSexFilter.SelectedItem?.ToString() ?? "任意 ";
        var minimumLevel = (int)_tameMinLevel.Value;
        var maximumDistance = (double)_tameMaxDistance.Value;

        IEnumerable<SearchHit> filtered = source;

        if (!string.IsNullOrWhiteSpace(species))
        {
            filtered = filtered.Where(x =>
                x.DisplayName.Contains(species, StringComparison.OrdinalIgnoreCase) ||
                x.ClassName.Contains(species, StringComparison.OrdinalIgnoreCase));
        }

        if (!sex.Equals("任意 ", StringComparison.OrdinalIgnoreCase))
            filtered = filtered.Where(x => x.Gender.Equals(sex, StringComparison.OrdinalIgnoreCase));

        if (minimumLevel > 0)
            filtered = filtered.Where(x => x.Level >= minimumLevel);

        if (maximumDistance > 0)
            filtered = filtered.Where(x => x.DistanceMeters <= maximumDistance);

        return filtered
            .OrderByDescending(x => x.Level)
            .ThenBy(x => x.DistanceMeters)
            .ToList();
    }

    /// <summary>
    /// Scans up to 2000 owned tames, adds breeding metadata and caches the list for the breeding
    /// and roster views. The roster tab is refreshed with the roster filters, while the first tab
    /// shows up to 500 rows that pass the separate tame filters.
    /// </summary>
    private async Task FindTamesAsync()
    {
        if (_ark is null || !_ark.Ready)
        {
            await AttachAsync();
            if (_ark is null || !_ark.Ready) return;
        }

        _findTames.Enabled = false;
        _attach.Enabled = false;
        _status.Text = "ARK: 正在已加载对象中搜索你的恐龙...                        ";

        try
        {
            var all = await Task.Run(() => _ark.FindMyTames(2000));
            all = ApplyBreedingMetadata(all);
            _loadedTameRoster = all;
            RefreshBreedingUiSources();
            PopulateTameRoster(ApplyRosterFilters(_loadedTameRoster));
            var filtered = ApplyTameFilters(all).Take(500).ToList();
            PopulateResults(filtered);
            _tabs.SelectedIndex = 0;
            // Because of Take(500), more than 500 unfiltered tames also produce the "filtered"
            // status wording.
            _status.Text = filtered.Count == all.Count
                ? $"ARK: 找到    {filtered.Count} 只属于你的已加载恐龙                     "
                : $"ARK: 正在显示    {filtered.Count} 共  {all.Count} 只已加载恐龙 (过滤后)                ";

            if (filtered.Count == 0)
                _trackLabel.Text = "未找到匹配的已加载恐龙。单人模式下 ARK 会让远处的恐龙进入休眠。                                                   ";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "恐龙搜索失败            ");
        }
        finally
        {
            _findTames.Enabled = true;
            _attach.Enabled = true;
        }
    }

    /// <summary>
    /// Unlike ApplyTameFilters, the species text here also matches nicknames, and sex filtering
    /// applies only for the male and female items. Condition is chosen by the exact item text, and
    /// any other text leaves the list unfiltered. Tames needing attention sort first, then the
    /// nearest, then higher levels.
    /// </summary>
    private IEnumerable<SearchHit> ApplyRosterFilters(IEnumerable<SearchHit> source)
    {
        var species = _rosterSpeciesFilter.Text.Trim();
        var sex = _rosterSexFilter.SelectedItem?.ToString() ?? "任意性别   ";
        var condition = _rosterConditionFilter.SelectedItem?.ToString() ?? "所有状态          ";

        IEnumerable<SearchHit> filtered = source;
        if (!string.IsNullOrWhiteSpace(species))
        {
            filtered = filtered.Where(x =>
                x.DisplayName.Contains(species, StringComparison.OrdinalIgnoreCase) ||
                x.Nickname.Contains(species, StringComparison.OrdinalIgnoreCase) ||
                x.ClassName.Contains(species, StringComparison.OrdinalIgnoreCase));
        }

        if (sex.Equals("雄性  ", StringComparison.OrdinalIgnoreCase) || sex.Equals("雌性    ", StringComparison.OrdinalIgnoreCase))
            filtered = filtered.Where(x => x.Gender.Equals(sex, StringComparison.OrdinalIgnoreCase));

        filtered = condition switch
        {
            "需要关注           " => filtered.Where(x => x.NeedsAttention),
            "健康     " => filtered.Where(x => x.HasConditionData && !x.NeedsAttention && !x.Sleeping),
            "昏迷         " => filtered.Where(x => x.Sleeping),
            "幼体    " => filtered.Where(x => x.IsBaby),
            "收藏       " => filtered.Where(x => x.Favorite),
            _ => filtered
        };

        return filtered
            .OrderByDescending(x => x.NeedsAttention)
            .ThenBy(x => x.DistanceMeters)
            .ThenByDescending(x => x.Level);
    }

    /// <summary>One bold font for every row needing attention, made once, not one per row per refresh.</summary>
    private System.Drawing.Font? _rosterAttentionFont;

    private void PopulateTameRoster(IEnumerable<SearchHit> source)
    {
        _tameRoster.BeginUpdate();
        try
        {
            _tameRoster.Items.Clear();
            foreach (var hit in source)
            {
                var name = string.IsNullOrWhiteSpace(hit.Nickname) ? "(未命名)    " : hit.Nickname;
                if (hit.Favorite)
                    name = "★ " + name;

                var item = new ListViewItem(name);
                item.SubItems.Add(hit.DisplayName);
                item.SubItems.Add(hit.Level > 0 ? hit.Level.ToString() : "-");
                item.SubItems.Add(string.IsNullOrWhiteSpace(hit.Gender) ? "-" : hit.Gender);
                item.SubItems.Add(hit.HasConditionData ? $"{hit.HealthPercent:0}%" : "-");
                item.SubItems.Add(hit.HasConditionData ? $"{hit.FoodPercent:0}%" : "-");
                // The condition column follows a precedence: an attention reason wins, then baby
                // (with maturation percent when known), then unconscious, then ready when
                // condition data exists, otherwise unknown.
                var condition = hit.NeedsAttention ? hit.AttentionReason
                    : hit.IsBaby ? hit.HasMaturation ? $"幼体   {hit.MaturationPercent:0}%" : "幼体  "
                    : hit.Sleeping ? "昏迷         "
                    : hit.HasConditionData ? "就绪   "
                    : "未知     ";
                item.SubItems.Add(condition);
                item.SubItems.Add($"{hit.DistanceMeters:0}m");
                item.SubItems.Add(hit.Direction);
                item.SubItems.Add(string.IsNullOrWhiteSpace(hit.LiveStats) ? "-" : hit.LiveStats);
                item.Tag = hit;
                // Rows needing attention are drawn in bold so they stand out alongside the
                // attention-first sort order.
                if (hit.NeedsAttention)
                    item.Font = _rosterAttentionFont ??= new System.Drawing.Font(_tameRoster.Font, System.Drawing.FontStyle.Bold);
                _tameRoster.Items.Add(item);
            }
        }
        finally
        {
            _tameRoster.EndUpdate();
        }
    }

    /// <summary>
    /// Refreshes only the roster, capped at 1000 rows. The attention count in the status covers the
    /// whole loaded roster, not just the filtered rows.
    /// </summary>
    private async Task RefreshTameRosterAsync()
    {
        if (_ark is null || !_ark.Ready)
        {
            await AttachAsync();
            if (_ark is null || !_ark.Ready) return;
        }

        _refreshTameRoster.Enabled = false;
        _attach.Enabled = false;
        _status.Text = "ARK: 正在刷新已加载驯养名单与状态数据...                                ";
        try
        {
            var all = await Task.Run(() => _ark.FindMyTames(2000));
            _loadedTameRoster = ApplyBreedingMetadata(all);
            RefreshBreedingUiSources();
            var filtered = ApplyRosterFilters(_loadedTameRoster).Take(1000).ToList();
            PopulateTameRoster(filtered);
            var attention = _loadedTameRoster.Count(x => x.NeedsAttention);
            _status.Text = $"ARK: {_loadedTameRoster.Count} 只已拥有的已加载恐龙 •           {attention} 只需要关注            ";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "驯养名单刷新失败                  ");
        }
        finally
        {
            _refreshTameRoster.Enabled = true;
            _attach.Enabled = true;
        }
    }

    /// <summary>
    /// Returns the first selected row's SearchHit, or null when nothing is selected or the Tag
    /// holds something else.
    /// </summary>
    private SearchHit? GetSelectedRosterTame()
    {
        if (_tameRoster.SelectedItems.Count == 0) return null;
        return _tameRoster.SelectedItems[0].Tag as SearchHit;
    }

    private void TrackSelectedRosterTame()
    {
        var hit = GetSelectedRosterTame();
        if (hit is not null)
            TrackHit(hit, true);
    }

    private void PinSelectedRosterTame()
    {
        var hit = GetSelectedRosterTame();
        if (hit is null) return;

        // The duplicate check runs before the cap, so pinning an already pinned tame reports it as
        // pinned even when all three slots are full.
        if (_pinnedTargets.Any(existing => SameTrackingTarget(existing, hit)))
        {
            _status.Text = "ARK: 该恐龙已被固定                    ";
            return;
        }
        // At most 3 targets can be pinned at once.
        if (_pinnedTargets.Count >= 3)
        {
            MessageBox.Show("最多只能固定 3 个目标。请先取消固定一个。                               ",
                "固定目标          ");
            return;
        }

        // A copy made by CloneTrackingHit is pinned, and the tame is also added to target history
        // before the tracking lists redraw.
        _pinnedTargets.Add(CloneTrackingHit(hit, null, null));
        AddTargetHistory(hit);
        RefreshTrackingLists();
        _status.Text = "ARK: 已固定    " + RosterTameName(hit);
    }

    /// <summary>
    /// Prefers the nickname, otherwise uses DinoAdvisor's short form of the display name.
    /// </summary>
    private static string RosterTameName(SearchHit hit)
    {
        return !string.IsNullOrWhiteSpace(hit.Nickname)
            ? hit.Nickname
            : DinoAdvisor.ShortName(hit.DisplayName);
    }
}
