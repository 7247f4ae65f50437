/*
 * Keeps two features of the main form. The first is a breeding lab: it saves pairs and groups by
 * DinoID, ranks loaded tames by wild stat points, compares the two chosen parents, and traces
 * which parent each of a selected baby's stats matches. The second is a per-map resource memory:
 * it is loaded from and saved to a JSON file, and each scan merges new hits into it. Each scan
 * also flags entries that vanished while the player stood near, then lists the entries live-first
 * and by distance. Tracking an entry wraps it as a SearchHit for TrackHit. Shared state includes
 * _breedingParentA/_breedingParentB, _breedingData, _resourceMemory, _resourceRoutes and
 * _lastResourceMemoryScanUtc.
 */
using System.Text.Json;
using System.Windows.Forms;

namespace ArkMemoryFinder;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Saves parents A and B as a named pair, which is only allowed when both are set, share a
    /// class name and both expose a DinoID.
    /// </summary>
    private void SaveCurrentBreedingPair()
    {
        if (_breedingParentA is null || _breedingParentB is null)
        {
            MessageBox.Show("请先设置父本 A 和母本 B。                 ", "保存繁殖配对            ");
            return;
        }
        if (!_breedingParentA.ClassName.Equals(_breedingParentB.ClassName, StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show("保存的繁殖配对必须属于同一物种/类别。                                 ", "保存繁殖配对            ");
            return;
        }
        // Pairs are stored by DinoID so they can be matched again against the roster later; a pair
        // without IDs could not be reloaded, so it is refused.
        if (string.IsNullOrWhiteSpace(_breedingParentA.DinoId) || string.IsNullOrWhiteSpace(_breedingParentB.DinoId))
        {
            MessageBox.Show("一个或两个亲本当前未暴露稳定的 DinoID。本次会话仍可对比/追踪它们，但该配对无法安全地跨 ARK 重启保存。                                                                                                           ", "保存繁殖配对            ");
            return;
        }

        var name = _breedingPairName.Text.Trim();
        // A blank name falls back to the short species name plus the pair count plus one, so with
        // two saved pairs the default ends in 3.
        if (string.IsNullOrWhiteSpace(name)) name = $"{DinoAdvisor.ShortName(_breedingParentA.DisplayName)} 配对   {_breedingData.Pairs.Count + 1}";
        // Names are unique ignoring case: saving under an existing name, including a default name
        // that happens to match, replaces that record instead of adding a second one.
        _breedingData.Pairs.RemoveAll(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        _breedingData.Pairs.Add(new BreedingPairRecord
        {
            Name = name,
            Species = DinoAdvisor.ShortName(_breedingParentA.DisplayName),
            ParentAId = _breedingParentA.DinoId, ParentAName = RosterTameName(_breedingParentA),
            ParentBId = _breedingParentB.DinoId, ParentBName = RosterTameName(_breedingParentB),
            SavedAt = DateTime.Now
        });
        // The data is persisted before the list is rebuilt, so the list always shows what was just
        // written.
        SaveBreedingDataQuietly();
        RefreshSavedBreedingPairs();
        _status.Text = "ARK: 已保存繁殖配对             " + name;
    }

    /// <summary>
    /// Rebuilds the saved-pair list sorted by name; each row's Tag holds its BreedingPairRecord,
    /// which LoadSelectedSavedBreedingPair reads back.
    /// </summary>
    private void RefreshSavedBreedingPairs()
    {
        // BeginUpdate suspends redraw during the rebuild, and the finally block makes sure
        // EndUpdate runs even if adding a row throws.
        _savedBreedingPairs.BeginUpdate();
        try
        {
            _savedBreedingPairs.Items.Clear();
            foreach (var pair in _breedingData.Pairs.OrderBy(x => x.Name))
            {
                var item = new ListViewItem(pair.Name);
                item.SubItems.Add(pair.Species);
                item.SubItems.Add(pair.ParentAName + " + " + pair.ParentBName);
                item.Tag = pair;
                _savedBreedingPairs.Items.Add(item);
            }
        }
        finally { _savedBreedingPairs.EndUpdate(); }
    }

    /// <summary>
    /// Restores a saved pair by looking up both DinoIDs, ignoring case, in the currently loaded
    /// tame roster.
    /// </summary>
    private void LoadSelectedSavedBreedingPair()
    {
        if (_savedBreedingPairs.SelectedItems.Count == 0 || _savedBreedingPairs.SelectedItems[0].Tag is not BreedingPairRecord pair) return;
        // Both parents are overwritten even when a lookup fails, so a parent that is not loaded
        // becomes null rather than keeping the previous selection.
        _breedingParentA = _loadedTameRoster.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.DinoId) && x.DinoId!.Equals(pair.ParentAId, StringComparison.OrdinalIgnoreCase));
        _breedingParentB = _loadedTameRoster.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.DinoId) && x.DinoId!.Equals(pair.ParentBId, StringComparison.OrdinalIgnoreCase));
        if (_breedingParentA is null || _breedingParentB is null)
            _status.Text = "ARK: 一个或两个已保存亲本当前未加载                                   ";
        // The summary is refreshed in every case, so a half-loaded pair simply drops the parent
        // comparison sections.
        UpdateBreedingLabSummary();
    }

    /// <summary>
    /// Saves the selected breeding-lab rows as a named group of DinoIDs; a name is required.
    /// </summary>
    private void SaveSelectedBreedingGroup()
    {
        var name = _breedingGroupName.Text.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            MessageBox.Show("请先输入分组名称。                ", "繁殖分组          ");
            return;
        }
        // Only rows tagged with a SearchHit that has a non-blank DinoID count; other selected rows
        // are dropped silently.
        var selected = _breedingLabList.SelectedItems.Cast<ListViewItem>().Select(x => x.Tag as SearchHit)
            .Where(x => x is not null).Where(x => !string.IsNullOrWhiteSpace(x!.DinoId)).ToList();
        if (selected.Count == 0)
        {
            MessageBox.Show("请选择一只或多只 DinoID 可读的繁殖恐龙。                                ", "繁殖分组          ");
            return;
        }
        // The species is the shared short name when every selected dino has the same one ignoring
        // case; otherwise the group is labelled mixed.
        var species = selected.Select(x => DinoAdvisor.ShortName(x!.DisplayName)).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1
            ? DinoAdvisor.ShortName(selected[0]!.DisplayName) : "混合   ";
        _breedingData.Groups.RemoveAll(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        // IDs are de-duplicated ignoring case, so the stored list can be shorter than the selected
        // count shown in the status text.
        _breedingData.Groups.Add(new BreedingGroupRecord
        {
            Name = name, Species = species, DinoIds = selected.Select(x => x!.DinoId!).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
        });
        SaveBreedingDataQuietly();
        RefreshBreedingUiSources();
        _status.Text = $"ARK: 已保存繁殖分组              {name} ({selected.Count} 只)      ";
    }

    /// <summary>
    /// Formats one stat comparison with the higher side first. For example, with a=30 and b=25 it
    /// gives "label: nameA 30 &gt; nameB 25", and equal values give "label: 30 / 30 =".
    /// </summary>
    private static string FormatPointWinner(string label, int a, int b, string nameA, string nameB)
    {
        if (a == b) return $"{label}: {a} / {b} =";
        return a > b ? $"{label}: {nameA} {a} > {nameB} {b}" : $"{label}: {nameB} {b} > {nameA} {a}";
    }

    /// <summary>
    /// Builds the breeding summary text in up to three sections: the best observed wild points
    /// among the filtered candidates, then the comparison of parents A and B, then the inheritance
    /// of a single selected baby.
    /// </summary>
    private void UpdateBreedingLabSummary()
    {
        var candidates = FilterBreedingLabSource().ToList();
        if (candidates.Count == 0)
        {
            _breedingLabSummary.Text = "没有已加载的繁殖个体匹配当前过滤条件。                                  ";
            return;
        }
        var lines = "最佳观测值        ";
        if (candidates.Any(x => x.HasGeneticPoints))
        {
            // The null-forgiving MaxBy results are sound because this list is non-empty after the
            // Any check; on ties, MaxBy keeps the earlier candidate.
            var points = candidates.Where(x => x.HasGeneticPoints).ToList();
            var bestHealth = points.MaxBy(x => x.WildHealthPoints)!;
            var bestStamina = points.MaxBy(x => x.WildStaminaPoints)!;
            var bestWeight = points.MaxBy(x => x.WildWeightPoints)!;
            var bestMelee = points.MaxBy(x => x.WildMeleePoints)!;
            // The ,3 alignment right-pads each point value to three characters so the names line
            // up in a column.
            lines += Environment.NewLine + $"野生生命      {bestHealth.WildHealthPoints,3}  {RosterTameName(bestHealth)}";
            lines += Environment.NewLine + $"野生耐力      {bestStamina.WildStaminaPoints,3}  {RosterTameName(bestStamina)}";
            lines += Environment.NewLine + $"野生重量      {bestWeight.WildWeightPoints,3}  {RosterTameName(bestWeight)}";
            lines += Environment.NewLine + $"野生近战      {bestMelee.WildMeleePoints,3}  {RosterTameName(bestMelee)}";
        }
        else lines += Environment.NewLine + "已校验的野生点数数组不可用；实时数值仍可在\"驯养名单\"中查看。                                                    ";

        // Attributes one child stat by plain equality with each parent. For example, child 30 with
        // A 30 and B 28 gives A, equal to both gives both, and equal to neither gives the
        // changed/mutated label. A coincidental match is counted as inherited.
        static string Source(int childPoints, int aPoints, int bPoints)
        {
            var fromA = childPoints == aPoints;
            var fromB = childPoints == bPoints;
            return fromA && fromB ? "两者  " : fromA ? "A" : fromB ? "B" : "不同/已变异           ";
        }
        if (_breedingParentA is not null && _breedingParentB is not null)
        {
            var nameA = RosterTameName(_breedingParentA);
            var nameB = RosterTameName(_breedingParentB);
            // Counts candidates other than A itself, matched by Address, that share A's class name
            // but have a different gender; the count is zero when A's gender is blank.
            var opposite = candidates.Count(x => x.Address != _breedingParentA.Address
                && x.ClassName.Equals(_breedingParentA.ClassName, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(_breedingParentA.Gender) && !x.Gender.Equals(_breedingParentA.Gender, StringComparison.OrdinalIgnoreCase));
            lines += Environment.NewLine + Environment.NewLine + "亲本:      " + nameA + " × " + nameB +
                Environment.NewLine + $"为 A 加载的异性匹配:                       {opposite}";
            // The per-stat comparison needs verified point arrays on both parents, because
            // comparing against a missing array would be meaningless.
            if (_breedingParentA.HasGeneticPoints && _breedingParentB.HasGeneticPoints)
                lines += Environment.NewLine + FormatPointWinner("生命", _breedingParentA.WildHealthPoints, _breedingParentB.WildHealthPoints, nameA, nameB)
                    + Environment.NewLine + FormatPointWinner("耐力  ", _breedingParentA.WildStaminaPoints, _breedingParentB.WildStaminaPoints, nameA, nameB)
                    + Environment.NewLine + FormatPointWinner("重量    ", _breedingParentA.WildWeightPoints, _breedingParentB.WildWeightPoints, nameA, nameB)
                    + Environment.NewLine + FormatPointWinner("近战   ", _breedingParentA.WildMeleePoints, _breedingParentB.WildMeleePoints, nameA, nameB);
            // Shows maternal/paternal mutation counters for both parents when either one has them.
            if (_breedingParentA.HasMutationCounters || _breedingParentB.HasMutationCounters)
                lines += Environment.NewLine + "计数:       " + nameA + " " + $"{_breedingParentA.MaternalMutations}/{_breedingParentA.PaternalMutations} • " + nameB + " " + $"{_breedingParentB.MaternalMutations}/{_breedingParentB.PaternalMutations}";
        }
        // Inheritance is traced only when exactly one row is selected, that row is a baby with
        // points, and both parents have points.
        if (_breedingLabList.SelectedItems.Count == 1 && _breedingLabList.SelectedItems[0].Tag is SearchHit child
            && child.IsBaby && child.HasGeneticPoints && _breedingParentA?.HasGeneticPoints == true && _breedingParentB?.HasGeneticPoints == true)
            lines += Environment.NewLine + Environment.NewLine + "幼体   " + RosterTameName(child) + " 继承:         " + Environment.NewLine +
                $"生命 {child.WildHealthPoints} ← " + Source(child.WildHealthPoints, _breedingParentA.WildHealthPoints, _breedingParentB.WildHealthPoints) +
                $" | 耐力   {child.WildStaminaPoints} ← " + Source(child.WildStaminaPoints, _breedingParentA.WildStaminaPoints, _breedingParentB.WildStaminaPoints) +
                $" | 重量 {child.WildWeightPoints} ← " + Source(child.WildWeightPoints, _breedingParentA.WildWeightPoints, _breedingParentB.WildWeightPoints) +
                $" | 近战  {child.WildMeleePoints} ← " + Source(child.WildMeleePoints, _breedingParentA.WildMeleePoints, _breedingParentB.WildMeleePoints);
        _breedingLabSummary.Text = lines;
    }

    /// <summary>
    /// Replaces the in-memory resources and routes with the file's contents; if the file is missing
    /// or unreadable, memory stays empty, and an unreadable file is kept from being overwritten.
    /// </summary>
    private void LoadResourceMemory()
    {
        _resourceMemory.Clear();
        _resourceRoutes.Clear();
        try
        {
            if (File.Exists(ResourceMemoryFilePath))
            {
                var file = JsonSerializer.Deserialize<ResourceMemoryFile>(File.ReadAllText(ResourceMemoryFilePath));
                if (file is not null)
                {
                    foreach (var entry in file.Entries ?? new List<ResourceMemoryEntry>())
                    {
                        // Saved live flags describe an earlier scan, so every loaded entry starts
                        // as not live until a new scan sees it again.
                        entry.IsLiveNow = false;
                        _resourceMemory.Add(entry);
                    }
                    _resourceRoutes.AddRange(file.Routes ?? new List<ResourceRoute>());
                }
            }
        }
        catch
        {
            KeepUnreadableDataFile(ResourceMemoryFilePath);
        }
        // The views are refreshed even after a failed load so they never show stale rows.
        RefreshResourceMemoryView();
        RefreshResourceRouteCombo();
    }

    /// <summary>
    /// Writes entries and routes as indented JSON at most once every 10 seconds unless force is
    /// set.
    /// </summary>
    private void SaveResourceMemoryQuietly(bool force = false)
    {
        if (!force && (DateTime.UtcNow - _lastResourceMemorySave).TotalSeconds < 10.0) return;
        if (_unreadableDataFiles.Contains(ResourceMemoryFilePath)) return;
        try
        {
            var directory = Path.GetDirectoryName(ResourceMemoryFilePath);
            if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
            var file = new ResourceMemoryFile { Entries = _resourceMemory, Routes = _resourceRoutes };
            File.WriteAllText(ResourceMemoryFilePath, JsonSerializer.Serialize(file, new JsonSerializerOptions { WriteIndented = true }));
            // The timestamp moves only after a successful write, so a failed write is retried on
            // the next call instead of waiting out the throttle.
            _lastResourceMemorySave = DateTime.UtcNow;
        }
        catch
        {
            // Saving discovered map data is valuable but non-fatal.
        }
    }

    private static bool SameResourceCategory(string a, string b) => a.Equals(b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Merges one scan's resource hits into memory for the current map. Nothing happens unless the
    /// game is attached and a map name is known.
    /// </summary>
    private void UpdateResourceMemoryFromScan(IReadOnlyList<ResourceHit> hits)
    {
        if (_ark is null || !_ark.Ready) return;
        var mapName = CurrentResourceMapName();
        if (string.IsNullOrWhiteSpace(mapName)) return;
        var now = DateTime.UtcNow;
        // IsResourceLiveNow reads this scan time to decide whether live flags are still fresh.
        _lastResourceMemoryScanUtc = now;
        // All of this map's entries are cleared first, so after the loop only entries matched in
        // this scan are live.
        foreach (var entry in _resourceMemory.Where(x => x.MapName.Equals(mapName, StringComparison.OrdinalIgnoreCase)))
            entry.IsLiveNow = false;
        foreach (var hit in hits)
        {
            // A hit joins the nearest same-map, same-category entry within 500 units. For example,
            // a hit 300 units away updates that entry, while one 600 away creates a new entry. Two
            // hits in one scan can land on the same entry.
            var existing = _resourceMemory.Where(x => x.MapName.Equals(mapName, StringComparison.OrdinalIgnoreCase) && SameResourceCategory(x.Category, hit.Category))
                .OrderBy(x => x.Position.Distance3D(hit.Position)).FirstOrDefault(x => x.Position.Distance3D(hit.Position) <= 500.0);
            if (existing is null)
            {
                existing = new ResourceMemoryEntry { MapName = mapName, Category = hit.Category, Label = string.IsNullOrWhiteSpace(hit.Label) ? hit.Category : hit.Label!,
                    X = hit.Position.X, Y = hit.Position.Y, Z = hit.Position.Z, FirstSeenUtc = now, LastSeenUtc = now, LastMissingUtc = null, IsLiveNow = true };
                _resourceMemory.Add(existing);
            }
            else
            {
                // A matched entry moves to the latest hit position and clears its missing mark,
                // since it has just been seen again.
                existing.Label = string.IsNullOrWhiteSpace(hit.Label) ? hit.Category : hit.Label!;
                existing.X = hit.Position.X; existing.Y = hit.Position.Y; existing.Z = hit.Position.Z;
                existing.LastSeenUtc = now; existing.LastMissingUtc = null; existing.IsLiveNow = true;
            }
        }
        // Entries that are not live get marked missing only when the player is within 35 m of them
        // and they were last seen at least 4 seconds ago. For example, an entry 20 m away that was
        // last seen 10 s ago is flagged. The ??= keeps the first missing time.
        if (_ark.TryGetLocalPlayer(out _, out var me))
        {
            foreach (var entry in _resourceMemory.Where(x => x.MapName.Equals(mapName, StringComparison.OrdinalIgnoreCase) && !x.IsLiveNow))
            {
                var meters = me.Distance3D(entry.Position) / 100.0;
                if (meters <= 35.0 && (now - entry.LastSeenUtc).TotalSeconds >= 4.0)
                    entry.LastMissingUtc ??= now;
            }
        }
        // This save is throttled, so frequent scans write to disk at most every 10 seconds.
        SaveResourceMemoryQuietly();
        RefreshResourceMemoryView();
        AdvanceResourceRouteIfNeeded();
    }

    /// <summary>
    /// An entry counts as live only if its flag is set and the last scan was within 20 seconds, so
    /// entries stop showing live once scanning stops, even though the flag stays set.
    /// </summary>
    private bool IsResourceLiveNow(ResourceMemoryEntry entry)
        => entry.IsLiveNow && (DateTime.UtcNow - _lastResourceMemoryScanUtc).TotalSeconds <= 20.0;

    /// <summary>
    /// Missing wins over last-seen only when the missing time is at or after the last sighting; a
    /// newer sighting clears it anyway.
    /// </summary>
    private string ResourceMemoryStatus(ResourceMemoryEntry entry)
    {
        if (IsResourceLiveNow(entry)) return "当前已检测       ";
        if (entry.LastMissingUtc is { } missing && missing >= entry.LastSeenUtc) return "最近丢失            ";
        return "最后出现     ";
    }

    /// <summary>
    /// With no known map name, entries from every map are returned.
    /// </summary>
    private IEnumerable<ResourceMemoryEntry> CurrentMapResourceMemory()
    {
        var mapName = CurrentResourceMapName();
        IEnumerable<ResourceMemoryEntry> source = _resourceMemory;
        if (!string.IsNullOrWhiteSpace(mapName))
            source = source.Where(x => x.MapName.Equals(mapName, StringComparison.OrdinalIgnoreCase));
        return source;
    }

    /// <summary>
    /// A blank or "all" filter matches everything, the metal filter also takes rich-metal entries,
    /// and any other filter needs an exact category match ignoring case.
    /// </summary>
    private bool ResourceMemoryCategoryMatches(ResourceMemoryEntry entry, string filter)
    {
        if (string.IsNullOrWhiteSpace(filter) || filter.Equals("全部 ", StringComparison.OrdinalIgnoreCase) || filter.Equals("全部启用       ", StringComparison.OrdinalIgnoreCase))
            return true;
        if (filter.Equals("金属   ", StringComparison.OrdinalIgnoreCase))
            return entry.Category.Equals("金属   ", StringComparison.OrdinalIgnoreCase)
                || entry.Category.Equals("富金属       ", StringComparison.OrdinalIgnoreCase);
        return entry.Category.Equals(filter, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Fills the remembered-resource list for the current map and filter, sorted live-first and
    /// then by distance when the player position can be read.
    /// </summary>
    private void RefreshResourceMemoryView()
    {
        if (_resourceMemoryList.IsDisposed) return;
        var filter = _resourceMemoryCategory.SelectedItem?.ToString() ?? "全部 ";
        var me = new Vec3();
        // Without a player, every distance key is 0; because the sort is stable, non-live entries
        // then keep their stored order.
        var havePlayer = _ark?.Ready == true && _ark.TryGetLocalPlayer(out _, out me);
        var entries = CurrentMapResourceMemory()
            .Where(x => ResourceMemoryCategoryMatches(x, filter))
            .OrderByDescending(x => IsResourceLiveNow(x)).ThenBy(x => havePlayer ? me.Distance3D(x.Position) : 0)
            .ToList();
        // The resource scan redraws this list every five seconds; the selected entries stay selected.
        var selected = _resourceMemoryList.SelectedItems.Cast<ListViewItem>().Select(x => x.Tag).ToList();
        _resourceMemoryList.BeginUpdate();
        try
        {
            _resourceMemoryList.Items.Clear();
            foreach (var entry in entries)
            {
                // A distance of -1 marks that no player position is available, and it is shown as
                // a dash. The game units are divided by 100 to display metres.
                var distance = havePlayer ? me.Distance3D(entry.Position) / 100.0 : -1.0;
                var direction = havePlayer ? $"{ArkMath.Direction(me, entry.Position)} {ArkMath.Bearing(me, entry.Position):000}°" : "-";
                var item = new ListViewItem(entry.Category);
                item.SubItems.Add(ResourceMemoryStatus(entry));
                item.SubItems.Add(distance >= 0 ? $"{distance:0} m" : "-");
                item.SubItems.Add(direction);
                item.SubItems.Add(entry.LastSeenUtc.ToLocalTime().ToString("M/d HH:mm"));
                item.SubItems.Add($"{entry.X:0}");
                item.SubItems.Add($"{entry.Y:0}");
                item.SubItems.Add($"{entry.Z:0}");
                item.Tag = entry;
                item.Selected = selected.Contains(entry);
                _resourceMemoryList.Items.Add(item);
            }
        }
        finally { _resourceMemoryList.EndUpdate(); }
        // The summary counts cover the whole current map and ignore the category filter, so they
        // can differ from the number of rows listed.
        var total = CurrentMapResourceMemory().Count();
        var live = CurrentMapResourceMemory().Count(x => IsResourceLiveNow(x));
        var missing = CurrentMapResourceMemory().Count(x => !IsResourceLiveNow(x) && x.LastMissingUtc is { } missed && missed >= x.LastSeenUtc);
        var map = CurrentResourceMapName();
        _resourceMemorySummary.Text = $"{(string.IsNullOrWhiteSpace(map) ? "已保存地图     " : map)} • {total} 已知 •    {live} 当前已检测 •        {missing} 最近丢失            ";
    }

    private ResourceMemoryEntry? GetSelectedRememberedResource()
        => _resourceMemoryList.SelectedItems.Count == 0 ? null : _resourceMemoryList.SelectedItems[0].Tag as ResourceMemoryEntry;

    private void TrackSelectedRememberedResource()
    {
        var entry = GetSelectedRememberedResource();
        if (entry is not null) TrackRememberedResource(entry);
    }

    /// <summary>
    /// Picks the same first row the list would show: a live entry beats a closer remembered one.
    /// For example, a live entry at 200 m is chosen over a remembered one at 50 m.
    /// </summary>
    private void TrackNearestRememberedResource()
    {
        if (_ark is null || !_ark.Ready || !_ark.TryGetLocalPlayer(out _, out var me))
        {
            MessageBox.Show("请先附加到已加载的 ARK 世界。                  ", "资源记忆           ");
            return;
        }
        var filter = _resourceMemoryCategory.SelectedItem?.ToString() ?? "全部 ";
        var entry = CurrentMapResourceMemory().Where(x => ResourceMemoryCategoryMatches(x, filter))
            .OrderByDescending(x => IsResourceLiveNow(x)).ThenBy(x => me.Distance3D(x.Position)).FirstOrDefault();
        if (entry is null) _status.Text = "ARK: 没有已记忆资源匹配该过滤条件                            ";
        else TrackRememberedResource(entry);
    }

    /// <summary>
    /// Wraps a remembered entry as a SearchHit with Address 0 and the stored position, so the
    /// existing TrackHit path can track a point that has no live game object.
    /// </summary>
    private void TrackRememberedResource(ResourceMemoryEntry entry)
    {
        var state = ResourceMemoryStatus(entry);
        var hit = new SearchHit
        {
            Address = 0, ObjectName = entry.Label, DisplayName = entry.Category,
            ClassName = "资源记忆:          " + entry.Category,
            Notes = $"{state} • 最后确认           {entry.LastSeenUtc.ToLocalTime():M/d HH:mm}",
            Position = entry.Position
        };
        TrackHit(hit, true);
        _status.Text = $"ARK: 正在追踪已记忆的            {entry.Category} 位置 (      {state.ToLowerInvariant()})";
    }

    /// <summary>
    /// Removes every entry with the selected Id and saves immediately, bypassing the 10-second
    /// throttle so the deletion is not lost.
    /// </summary>
    private void ForgetSelectedRememberedResource()
    {
        var entry = GetSelectedRememberedResource();
        if (entry is null) return;
        _resourceMemory.RemoveAll(x => x.Id == entry.Id);
        SaveResourceMemoryQuietly(force: true);
        RefreshResourceMemoryView();
    }

    /// <summary>
    /// Deletes entries not seen for 14 days, limited to the current map, or across all maps when no
    /// map name is known. For example, an entry last seen 15 days ago is removed.
    /// </summary>
    private void ClearStaleRememberedResources()
    {
        var cutoff = DateTime.UtcNow.AddDays(-14);
        var map = CurrentResourceMapName();
        var removed = _resourceMemory.RemoveAll(x => x.LastSeenUtc < cutoff && (string.IsNullOrWhiteSpace(map) || x.MapName.Equals(map, StringComparison.OrdinalIgnoreCase)));
        SaveResourceMemoryQuietly(force: true);
        RefreshResourceMemoryView();
        _status.Text = $"ARK: 已清除     {removed} 个超过 14 天未出现的已记忆资源位置                                  ";
    }

    private static string BreedingDataFilePath => DataFilePath("breeding-data.json");

    private bool _refreshingBreedingSources;

    /// <summary>
    /// Loads saved pairs and groups quietly, as LoadResourceMemory does: a missing or unreadable
    /// file leaves them empty, and an unreadable file is kept from being overwritten.
    /// </summary>
    private void LoadBreedingData()
    {
        try
        {
            _breedingData = File.Exists(BreedingDataFilePath)
                ? JsonSerializer.Deserialize<BreedingDataFile>(File.ReadAllText(BreedingDataFilePath)) ?? new BreedingDataFile()
                : new BreedingDataFile();
        }
        catch
        {
            _breedingData = new BreedingDataFile();
            KeepUnreadableDataFile(BreedingDataFilePath);
        }
        RefreshBreedingUiSources();
    }

    private void SaveBreedingDataQuietly()
    {
        if (_unreadableDataFiles.Contains(BreedingDataFilePath)) return;
        try
        {
            File.WriteAllText(BreedingDataFilePath, JsonSerializer.Serialize(_breedingData, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
            // Saved pairs are a convenience; a failed write must not interrupt the lab.
        }
    }

    /// <summary>
    /// Refills the group filter, the lab list, the saved pairs and the summary. Refilling the group
    /// filter raises its own change event, which the flag keeps from starting a second refresh.
    /// </summary>
    private void RefreshBreedingUiSources()
    {
        if (_refreshingBreedingSources) return;
        _refreshingBreedingSources = true;
        try
        {
            var group = _breedingGroupFilter.SelectedItem?.ToString() ?? "全部 ";
            _breedingGroupFilter.Items.Clear();
            _breedingGroupFilter.Items.Add("全部 ");
            _breedingGroupFilter.Items.AddRange(_breedingData.Groups.Select(x => x.Name).ToArray());
            _breedingGroupFilter.SelectedIndex = Math.Max(0, _breedingGroupFilter.Items.IndexOf(group));
            _breedingLabList.BeginUpdate();
            try
            {
                _breedingLabList.Items.Clear();
                foreach (var hit in FilterBreedingLabSource())
                {
                    var item = new ListViewItem(RosterTameName(hit)) { Tag = hit };
                    item.SubItems.Add(hit.DisplayName);
                    item.SubItems.Add(hit.Level > 0 ? hit.Level.ToString() : "-");
                    item.SubItems.Add(string.IsNullOrWhiteSpace(hit.Gender) ? "-" : hit.Gender);
                    foreach (var points in new[] { hit.WildHealthPoints, hit.WildStaminaPoints, hit.WildWeightPoints, hit.WildMeleePoints })
                        item.SubItems.Add(hit.HasGeneticPoints ? points.ToString() : "-");
                    item.SubItems.Add(hit.DinoId ?? "-");
                    _breedingLabList.Items.Add(item);
                }
            }
            finally { _breedingLabList.EndUpdate(); }
            RefreshSavedBreedingPairs();
            UpdateBreedingLabSummary();
        }
        finally { _refreshingBreedingSources = false; }
    }

    /// <summary>
    /// The loaded roster narrowed by the lab's species text and by one saved group's DinoIDs.
    /// </summary>
    private IEnumerable<SearchHit> FilterBreedingLabSource()
    {
        var species = _breedingSpeciesFilter.Text.Trim();
        var groupName = _breedingGroupFilter.SelectedItem?.ToString() ?? "全部 ";
        IEnumerable<SearchHit> source = _loadedTameRoster;
        if (!string.IsNullOrWhiteSpace(species))
            source = source.Where(x => x.DisplayName.Contains(species, StringComparison.OrdinalIgnoreCase)
                || x.ClassName.Contains(species, StringComparison.OrdinalIgnoreCase) || x.Nickname.Contains(species, StringComparison.OrdinalIgnoreCase));
        var group = _breedingData.Groups.FirstOrDefault(x => x.Name.Equals(groupName, StringComparison.OrdinalIgnoreCase));
        if (!groupName.Equals("全部 ", StringComparison.OrdinalIgnoreCase) && group is not null)
            source = source.Where(x => x.DinoId is not null && group.DinoIds.Contains(x.DinoId, StringComparer.OrdinalIgnoreCase));
        return source;
    }

    /// <summary>
    /// Marks every tame that a saved pair or group names by DinoID as a favourite and lists those
    /// names in its notes, so the roster's favourite filter and star show them.
    /// </summary>
    private List<SearchHit> ApplyBreedingMetadata(List<SearchHit> hits)
    {
        foreach (var hit in hits.Where(x => !string.IsNullOrWhiteSpace(x.DinoId)))
        {
            var names = _breedingData.Pairs.Where(x => hit.DinoId!.Equals(x.ParentAId, StringComparison.OrdinalIgnoreCase) || hit.DinoId.Equals(x.ParentBId, StringComparison.OrdinalIgnoreCase))
                .Select(x => x.Name)
                .Concat(_breedingData.Groups.Where(x => x.DinoIds.Contains(hit.DinoId!, StringComparer.OrdinalIgnoreCase)).Select(x => x.Name))
                .ToList();
            if (names.Count == 0) continue;
            hit.Favorite = true;
            hit.Notes = string.Join(" • ", new[] { hit.Notes }.Concat(names).Where(x => !string.IsNullOrWhiteSpace(x)));
        }
        return hits;
    }

    private void SetBreedingParent(bool parentA)
    {
        if (_breedingLabList.SelectedItems.Count == 0 || _breedingLabList.SelectedItems[0].Tag is not SearchHit hit) return;
        if (parentA) _breedingParentA = hit;
        else _breedingParentB = hit;
        UpdateBreedingLabSummary();
    }

    private static string ResourceMemoryFilePath => DataFilePath("resource-memory.json");

    /// <summary>The attached world's name; empty when not attached, so that every map shows.</summary>
    private string CurrentResourceMapName() => _ark?.Ready == true ? _ark.CurrentWorldName : "";

    private int _activeResourceRouteStop;
    private SearchHit? _resourceRouteTarget;

    /// <summary>
    /// Attaches if needed, merges a fresh scan into the memory and tracks the nearest spot of the
    /// category that the scan saw just now.
    /// </summary>
    private async Task TrackNearestResourceAsync(string category)
    {
        if (_ark is null || !_ark.Ready)
        {
            await AttachAsync();
            if (_ark is null || !_ark.Ready) return;
        }
        var hits = await Task.Run(() => _ark.ScanResources());
        UpdateResourceMemoryFromScan(hits);
        var havePlayer = TryGetPlayerPosition(out var me);
        var entry = CurrentMapResourceMemory().Where(x => IsResourceLiveNow(x) && ResourceMemoryCategoryMatches(x, category))
            .OrderBy(x => havePlayer ? me.Distance3D(x.Position) : 0).FirstOrDefault();
        if (entry is null) _status.Text = $"ARK: 附近没有检测到 {category.Trim()}";
        else TrackRememberedResource(entry);
    }

    private void RefreshResourceRouteCombo()
    {
        var map = CurrentResourceMapName();
        _resourceRouteCombo.Items.Clear();
        _resourceRouteCombo.Items.AddRange(_resourceRoutes.Where(x => string.IsNullOrWhiteSpace(map) || x.MapName.Equals(map, StringComparison.OrdinalIgnoreCase))
            .Select(x => x.Name).ToArray());
        if (_resourceRouteCombo.Items.Count > 0) _resourceRouteCombo.SelectedIndex = 0;
    }

    private void SaveSelectedResourceRoute()
    {
        var name = _resourceRouteName.Text.Trim();
        var entries = _resourceMemoryList.SelectedItems.Cast<ListViewItem>().Select(x => x.Tag).OfType<ResourceMemoryEntry>().ToList();
        if (string.IsNullOrWhiteSpace(name) || entries.Count == 0)
        {
            MessageBox.Show("请输入路线名称，并选择一个或多个已记忆资源。", "资源路线");
            return;
        }
        _resourceRoutes.RemoveAll(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        _resourceRoutes.Add(new ResourceRoute { Name = name, MapName = entries[0].MapName, EntryIds = entries.Select(x => x.Id).ToList() });
        SaveResourceMemoryQuietly(force: true);
        RefreshResourceRouteCombo();
        _resourceRouteCombo.SelectedItem = name;
        _status.Text = $"ARK: 已保存路线 {name} ({entries.Count} 站)";
    }

    private void StartSelectedResourceRoute()
    {
        var route = _resourceRoutes.FirstOrDefault(x => x.Name.Equals(_resourceRouteCombo.SelectedItem?.ToString(), StringComparison.OrdinalIgnoreCase));
        if (route is null) return;
        _activeResourceRoute = route;
        _activeResourceRouteStop = 0;
        TrackResourceRouteStop();
    }

    /// <summary>Tracks the active route's current stop, skipping stops whose spot was forgotten.</summary>
    private void TrackResourceRouteStop()
    {
        var route = _activeResourceRoute!;
        while (_activeResourceRouteStop < route.EntryIds.Count && _resourceMemory.All(x => x.Id != route.EntryIds[_activeResourceRouteStop]))
            _activeResourceRouteStop++;
        if (_activeResourceRouteStop >= route.EntryIds.Count)
        {
            StopResourceRoute($"路线 {route.Name} 已完成。");
            return;
        }
        // Cleared first: tracking the new stop checks the route again, and must not see the old one.
        _resourceRouteTarget = null;
        TrackRememberedResource(_resourceMemory.First(x => x.Id == route.EntryIds[_activeResourceRouteStop]));
        _resourceRouteTarget = _tracked;
        _status.Text = $"ARK: 路线 {route.Name} • 第 {_activeResourceRouteStop + 1}/{route.EntryIds.Count} 站";
    }

    /// <summary>Moves on once the player is within 5 m of the current stop.</summary>
    private void AdvanceResourceRouteIfNeeded()
    {
        if (_activeResourceRoute is null || _resourceRouteTarget is null || !TryGetPlayerPosition(out var me)) return;
        if (me.Distance3D(_resourceRouteTarget.Position) / 100.0 > 5.0) return;
        _activeResourceRouteStop++;
        TrackResourceRouteStop();
    }

    private void StopResourceRoute(string message)
    {
        if (_activeResourceRoute is null) return;
        _activeResourceRoute = null;
        if (_tracked is not null && _tracked == _resourceRouteTarget) StopTracking();
        _resourceRouteTarget = null;
        _status.Text = "ARK: " + message;
    }
}
