/*
 * The main part of the form: its controls and state, the constructor that lays them out on six
 * tabs (search, roster, breeding, resources, progression, tracking) and wires each action, and the
 * one-second timer that, while attached, drives live tracking, resource scans, death markers and
 * the next-step advice. Saved resource memory, breeding data and waypoints are loaded at start.
 */
using System.Windows.Forms;

namespace ArkMemoryFinder;

public sealed partial class MainForm
{
    /// <summary>
    /// Null until an attach succeeds. TimerTick and every action check it together with Ready, and
    /// closing the form disposes it.
    /// </summary>
    private ArkMemory? _ark;
    /// <summary>
    /// The last owned-tame scan with breeding metadata added. The roster filters re-run over this
    /// list when their text or selection changes, without reading memory again.
    /// </summary>
    private List<SearchHit> _loadedTameRoster = new();
    private SearchHit? _breedingParentA;
    private SearchHit? _breedingParentB;
    private BreedingDataFile _breedingData = new();
    private readonly List<ResourceMemoryEntry> _resourceMemory = new();
    private readonly List<ResourceRoute> _resourceRoutes = new();
    /// <summary>
    /// Starts at MinValue, so the first save check finds more than enough time passed since the
    /// last save.
    /// </summary>
    private DateTime _lastResourceMemorySave = DateTime.MinValue;
    /// <summary>
    /// TimerTick compares this to the current UTC time and scans resources once 5 seconds have
    /// passed. Starting at MinValue makes the first tick after an attach scan at once.
    /// </summary>
    private DateTime _lastResourceMemoryScanUtc = DateTime.MinValue;
    /// <summary>
    /// Holds the full paths given to KeepUnreadableDataFile. As a HashSet, a file that fails twice
    /// is stored once.
    /// </summary>
    private readonly HashSet<string> _unreadableDataFiles = new();
    private ResourceRoute? _activeResourceRoute;
    private PlayerProgressionSnapshot? _lastProgressionSnapshot;
    /// <summary>
    /// A WinForms timer raises Tick on the UI thread every 1000 ms, so TimerTick can touch controls
    /// directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };

    private readonly Button _attach = new() { Text = "附加到游戏", AutoSize = true };
    private readonly TabControl _tabs = new() { Dock = DockStyle.Fill };
    private readonly Label _trackLabel = new() { Text = "未追踪目标。", Dock = DockStyle.Bottom, Height = 40 };
    private readonly Label _tamingAdvice = new() { Dock = DockStyle.Bottom, Height = 56 };
    private readonly ToolStripStatusLabel _status = new("ARK: 未附加");
    private readonly ToolStripStatusLabel _layoutStatus = new("内存布局: -");
    private readonly ToolStripStatusLabel _playerStatus = new("玩家: -");

    private readonly TextBox _searchText = new() { Width = 180 };
    private readonly Button _search = new() { Text = "搜索", AutoSize = true };
    private readonly Button _findTames = new() { Text = "查找我的恐龙", AutoSize = true };
    private readonly TextBox _tameSpeciesFilter = new() { Width = 120 };
    /// <summary>
    /// Filters compare the selected item's exact text, trailing spaces included, so changing an
    /// item's text here means changing the matching string in ApplyTameFilters too.
    /// </summary>
    private readonly ComboBox _tameSexFilter = Combo("任意 ", "雄性  ", "雌性    ");
    private readonly NumericUpDown _tameMinLevel = new() { Maximum = 1000, Width = 60 };
    private readonly NumericUpDown _tameMaxDistance = new() { Maximum = 100000, Width = 80 };
    private readonly ListView _results = List("名称", "等级", "性别", "状态", "备注", "实时数值", "类", "距离", "方向", "X", "Y", "Z");

    private readonly TextBox _rosterSpeciesFilter = new() { Width = 120 };
    /// <summary>
    /// ApplyRosterFilters filters by sex only when the exact male or female item text is selected.
    /// Any other item, including the first, leaves sex unfiltered.
    /// </summary>
    private readonly ComboBox _rosterSexFilter = Combo("任意性别   ", "雄性  ", "雌性    ");
    /// <summary>
    /// Each item's exact text is a case in the condition switch of ApplyRosterFilters. An item
    /// whose text matches no case shows every tame.
    /// </summary>
    private readonly ComboBox _rosterConditionFilter = Combo("所有状态          ", "需要关注           ", "健康     ", "昏迷         ", "幼体    ", "收藏       ");
    private readonly ListView _tameRoster = List("名称", "物种", "等级", "性别", "生命", "食物", "状况", "距离", "方向", "实时数值");
    private readonly Button _refreshTameRoster = new() { Text = "刷新名单", AutoSize = true };

    private readonly ListView _breedingLabList = List("名称", "物种", "等级", "性别", "生命点", "耐力点", "重量点", "近战点", "DinoID");
    private readonly TextBox _breedingLabSummary = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
    private readonly TextBox _breedingPairName = new() { Width = 140 };
    private readonly ListView _savedBreedingPairs = List("配对", "物种", "亲本");
    private readonly TextBox _breedingGroupName = new() { Width = 140 };
    private readonly TextBox _breedingSpeciesFilter = new() { Width = 120 };
    /// <summary>
    /// Starts with only the "all" item selected.
    /// </summary>
    private readonly ComboBox _breedingGroupFilter = Combo("全部 ");

    /// <summary>
    /// The first item is the "all" entry, followed by the categories ArkMemory exposes. The
    /// find-nearest button falls back to that same "all" text when nothing is selected.
    /// </summary>
    private readonly ComboBox _resourceMemoryCategory = Combo(new[] { "全部 " }.Concat(ArkMemory.ResourceCategories).ToArray());
    private readonly ListView _resourceMemoryList = List("类别", "状态", "距离", "方向", "最后出现", "X", "Y", "Z");
    private readonly Label _resourceMemorySummary = new() { AutoSize = true, Dock = DockStyle.Top };
    private readonly TextBox _resourceRouteName = new() { Width = 140 };
    /// <summary>
    /// Created with no items, so Combo leaves it with no selection.
    /// </summary>
    private readonly ComboBox _resourceRouteCombo = Combo();

    private readonly Label _progressionSummary = new() { AutoSize = true, Text = "等级: -" };
    private readonly Label _progressionXp = new() { AutoSize = true, Text = "经验: -" };
    private readonly Label _progressionStage = new() { AutoSize = true, Text = "阶段: -" };
    private readonly ListView _progressionMilestones = List("等级", "里程碑", "原因");
    private readonly ComboBox _progressionGoal = Combo();
    private readonly Label _progressionGoalStatus = new() { AutoSize = true };
    private readonly Label _progressionGoalDetails = new() { AutoSize = true };
    private readonly ListView _progressionRequirements = List("材料", "数量", "追踪类别", "说明");

    private readonly ListView _pinnedList = List("固定目标", "距离", "方向");
    private readonly ListView _historyList = List("历史目标", "类");
    private readonly ListView _waypointList = List("航点", "距离", "方向", "基地");
    private readonly TextBox _waypointName = new() { Width = 140 };
    /// <summary>
    /// Starts disabled with a count of 0.
    /// </summary>
    private readonly Button _deathMarkerButton = new() { Text = "死亡标记 (0)", AutoSize = true, Enabled = false };
    private readonly ComboBox _adviceGoal = Combo("常规", "资源       ", "探索         ", "战斗/Boss    ", "繁殖      ", "游戏早期      ");
    private readonly NumericUpDown _highLevelMinimum = new() { Maximum = 1000, Value = 140, Width = 60 };
    private readonly CheckBox _threatWarnings = new() { Text = "威胁警告", Checked = true, AutoSize = true };
    private readonly NumericUpDown _threatRadius = new() { Maximum = 1000, Value = 40, Width = 60 };
    private readonly Label _nextStepLabel = new() { Dock = DockStyle.Top, Height = 48, Text = "下一步: 附加后显示。" };

    public MainForm()
    {
        Text = "方舟内存查找器";
        Width = 1180;
        Height = 760;
        // This text must match the string SelectedProgressionGoal compares against exactly, or the
        // automatic choice stops working.
        _progressionGoal.Items.Add("自动/推荐             ");
        _progressionGoal.Items.AddRange(GetProgressionGoals().Select(x => x.Name).ToArray());
        // Index 0 is the automatic entry, so the goal panel starts on the recommended goal.
        _progressionGoal.SelectedIndex = 0;
        // List creates every ListView with MultiSelect off. These two lists turn it back on so
        // several rows can be chosen at once.
        _breedingLabList.MultiSelect = true;
        _resourceMemoryList.MultiSelect = true;

        // The handlers are async lambdas. Each awaited method catches its own failures and
        // re-enables its buttons in a finally block.
        _attach.Click += async (_, _) => await AttachAsync();
        _search.Click += async (_, _) => await SearchAsync();
        _findTames.Click += async (_, _) => await FindTamesAsync();
        _refreshTameRoster.Click += async (_, _) => await RefreshTameRosterAsync();
        // Filter changes only repaint from the cached roster, so they show nothing new until a
        // scan fills _loadedTameRoster.
        _rosterSpeciesFilter.TextChanged += (_, _) => PopulateTameRoster(ApplyRosterFilters(_loadedTameRoster));
        _rosterSexFilter.SelectedIndexChanged += (_, _) => PopulateTameRoster(ApplyRosterFilters(_loadedTameRoster));
        _rosterConditionFilter.SelectedIndexChanged += (_, _) => PopulateTameRoster(ApplyRosterFilters(_loadedTameRoster));
        _results.SelectedIndexChanged += (_, _) => ShowTamingAdvice(_results);
        _tameRoster.SelectedIndexChanged += (_, _) => ShowTamingAdvice(_tameRoster);
        _breedingSpeciesFilter.TextChanged += (_, _) => RefreshBreedingUiSources();
        _breedingGroupFilter.SelectedIndexChanged += (_, _) => RefreshBreedingUiSources();
        _breedingLabList.SelectedIndexChanged += (_, _) => UpdateBreedingLabSummary();
        _resourceMemoryCategory.SelectedIndexChanged += (_, _) => RefreshResourceMemoryView();
        _progressionGoal.SelectedIndexChanged += (_, _) => UpdateProgressionGoalUi();
        _deathMarkerButton.Click += (_, _) => TrackNewestDeathMarker();
        _timer.Tick += (_, _) => TimerTick();

        // Page docks the list to fill and stacks the bars on top of it. With the bar order
        // reversed, the first bar listed ends up topmost.
        _tabs.TabPages.Add(Page("搜索", _results,
            Bar(_searchText, _search, _findTames, Caption("物种"), _tameSpeciesFilter, Caption("性别"), _tameSexFilter,
                Caption("最低等级"), _tameMinLevel, Caption("最大距离 (米)"), _tameMaxDistance,
                Action("追踪所选", TrackSelectedResult))));
        _tabs.TabPages.Add(Page("驯养名单", _tameRoster,
            Bar(_refreshTameRoster, Caption("物种/名称"), _rosterSpeciesFilter, _rosterSexFilter, _rosterConditionFilter,
                Action("追踪", TrackSelectedRosterTame), Action("固定", PinSelectedRosterTame))));
        var breedingRight = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
        breedingRight.Panel1.Controls.Add(_breedingLabSummary);
        _savedBreedingPairs.Dock = DockStyle.Fill;
        breedingRight.Panel2.Controls.Add(_savedBreedingPairs);
        breedingRight.Panel2.Controls.Add(Bar(Action("载入所选配对", LoadSelectedSavedBreedingPair)));
        var breeding = new SplitContainer { Dock = DockStyle.Fill };
        breeding.Panel1.Controls.Add(_breedingLabList);
        breeding.Panel2.Controls.Add(breedingRight);
        _tabs.TabPages.Add(Page("繁殖", breeding,
            Bar(Caption("物种"), _breedingSpeciesFilter, Caption("分组"), _breedingGroupFilter,
                Action("设为父本 A", () => SetBreedingParent(true)), Action("设为母本 B", () => SetBreedingParent(false))),
            Bar(Caption("配对名称"), _breedingPairName, Action("保存配对", SaveCurrentBreedingPair),
                Caption("分组名称"), _breedingGroupName, Action("保存所选为分组", SaveSelectedBreedingGroup))));
        _tabs.TabPages.Add(Page("资源", _resourceMemoryList,
            Bar(_resourceMemoryCategory, AsyncAction("查找最近资源", () => TrackNearestResourceAsync(_resourceMemoryCategory.SelectedItem?.ToString() ?? "全部 ")),
                Action("追踪所选", TrackSelectedRememberedResource), Action("追踪最近记忆", TrackNearestRememberedResource),
                Action("忘记所选", ForgetSelectedRememberedResource), Action("清除过期", ClearStaleRememberedResources)),
            Bar(Caption("路线名称"), _resourceRouteName, Action("保存所选为路线", SaveSelectedResourceRoute), _resourceRouteCombo,
                Action("开始路线", StartSelectedResourceRoute), Action("停止路线", () => StopResourceRoute("路线已停止。"))),
            _resourceMemorySummary));
        var progressionLists = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
        progressionLists.Panel1.Controls.Add(_progressionMilestones);
        progressionLists.Panel2.Controls.Add(_progressionRequirements);
        _tabs.TabPages.Add(Page("进度", progressionLists,
            Bar(AsyncAction("刷新进度", () => RefreshProgressionAsync()), Action("推荐", SelectRecommendedProgressionGoal), _progressionGoal,
                AsyncAction("追踪所选材料", TrackSelectedProgressionResourceAsync)),
            Bar(_progressionSummary, _progressionXp, _progressionStage),
            Bar(_progressionGoalStatus, _progressionGoalDetails)));
        var trackingLists = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3 };
        // Three equal percent columns, one per list, in the order they are added below.
        for (var i = 0; i < 3; i++) trackingLists.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
        trackingLists.Controls.AddRange(new Control[] { _pinnedList, _historyList, _waypointList });
        _tabs.TabPages.Add(Page("追踪", trackingLists,
            Bar(Action("停止追踪", StopTracking), Action("取消固定所选", UnpinSelectedTarget), Action("追踪历史所选", TrackSelectedHistory),
                _deathMarkerButton, Action("忽略死亡标记", DismissNewestDeathMarker)),
            Bar(Caption("航点名称"), _waypointName, Action("保存当前位置", SaveCurrentWaypoint), Action("设为基地", MarkSelectedWaypointAsBase),
                Action("追踪航点", TrackSelectedWaypoint), Action("删除航点", DeleteSelectedWaypoint)),
            Bar(Caption("目标"), _adviceGoal, Caption("高等级下限"), _highLevelMinimum, _threatWarnings, Caption("威胁半径 (米)"), _threatRadius),
            _nextStepLabel));

        var statusStrip = new StatusStrip();
        statusStrip.Items.AddRange(new ToolStripItem[] { _status, _layoutStatus, _playerStatus });
        // By the same docking rule, the status strip is placed first at the very bottom, then the
        // advice label and track label above it, then the attach bar at the top. The tabs fill
        // what is left.
        Controls.Add(_tabs);
        Controls.Add(Bar(_attach));
        Controls.Add(_trackLabel);
        Controls.Add(_tamingAdvice);
        Controls.Add(statusStrip);

        // Saved data loads before the timer starts, so the first tick already sees remembered
        // resources and waypoints.
        LoadResourceMemory();
        LoadBreedingData();
        LoadWaypoints();
        // No snapshot exists yet, so the goal panel shows only the required level, without a
        // locked or unlocked state.
        UpdateProgressionGoalUi();
        FormClosed += (_, _) =>
        {
            // The timer stops before _ark is disposed, so no tick can read from a disposed reader.
            // The resource memory save is forced, whatever its own timing.
            _timer.Stop();
            SaveResourceMemoryQuietly(force: true);
            _ark?.Dispose();
        };
        // Starts even while unattached. TimerTick returns at once until _ark is Ready.
        _timer.Start();
    }

    /// <summary>
    /// Runs every second; each part reads the game only while attached, and the scans throttle
    /// themselves by their own timestamps.
    /// </summary>
    private void TimerTick()
    {
        // Covers both not yet attached and an attach whose layout initialisation did not finish.
        if (_ark is null || !_ark.Ready) return;
        var now = DateTime.UtcNow;
        // For example, after a scan at 12.0 s, the ticks at 13 s through 16 s skip it, and the
        // tick at 17 s scans again.
        if ((now - _lastResourceMemoryScanUtc).TotalSeconds >= 5)
            UpdateResourceMemoryFromScan(_ark.ScanResources());
        if ((now - _lastAutomaticDeathScan).TotalSeconds >= 5)
            ScanDeathMarkers();
        // These three run on every tick, so distances and directions update once a second.
        UpdateTrackedTarget();
        RefreshTrackingLists();
        RefreshWaypointDistances();
        // The advice refresh is throttled to every 3 seconds.
        if ((now - _lastNextStepRefresh).TotalSeconds >= 3)
            RefreshNextStep();
    }

    private static ComboBox Combo(params string[] items)
    {
        // DropDownList stops the user typing, so SelectedItem is always one of the items or null.
        var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140 };
        combo.Items.AddRange(items);
        // With no items, SelectedIndex stays unset and SelectedItem is null. Callers handle this
        // with their ?? fallbacks.
        if (items.Length > 0) combo.SelectedIndex = 0;
        return combo;
    }

    private static ListView List(params string[] columns)
    {
        // FullRowSelect with HideSelection off keeps the chosen row visible while another control
        // has focus. MultiSelect is off by default and is changed per list where needed.
        var list = new ListView { View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false, Dock = DockStyle.Fill };
        foreach (var column in columns) list.Columns.Add(column, 100);
        return list;
    }

    /// <summary>
    /// The top padding of 6 lowers the caption so its text sits closer to the middle of the taller
    /// inputs beside it in a flow bar.
    /// </summary>
    private static Label Caption(string text) => new() { Text = text, AutoSize = true, Padding = new Padding(0, 6, 0, 0) };

    private static Button Action(string text, System.Action onClick)
    {
        var button = new Button { Text = text, AutoSize = true };
        // Exceptions from onClick are not caught here, so each action must handle its own
        // failures.
        button.Click += (_, _) => onClick();
        return button;
    }

    private static Button AsyncAction(string text, Func<Task> onClick)
    {
        var button = new Button { Text = text, AutoSize = true };
        // Awaiting lets the button's handler return while the task runs, keeping the UI
        // responsive.
        button.Click += async (_, _) => await onClick();
        return button;
    }

    private static FlowLayoutPanel Bar(params Control[] controls)
    {
        // AutoSize makes each bar only as tall as its wrapped contents, so the fill control gets
        // the rest.
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        bar.Controls.AddRange(controls);
        return bar;
    }

    /// <summary>
    /// Docked controls fill from the last added, so the bars go in last to first after the fill.
    /// </summary>
    private static TabPage Page(string title, Control fill, params Control[] bars)
    {
        var page = new TabPage(title);
        fill.Dock = DockStyle.Fill;
        page.Controls.Add(fill);
        // Reverse here is LINQ's Enumerable.Reverse over the array, which yields a reversed
        // sequence without changing bars.
        foreach (var bar in bars.Reverse()) page.Controls.Add(bar);
        return page;
    }

    /// <summary>The saved-data files live next to the program, like the diagnostics file.</summary>
    private static string DataFilePath(string name) => Path.Combine(Path.GetDirectoryName(typeof(MainForm).Assembly.Location)!, name);

    /// <summary>
    /// Marks a saved-data file that exists but failed to load, and says so. Its save then leaves it
    /// alone, so what it holds is not erased by what this session knows.
    /// </summary>
    private void KeepUnreadableDataFile(string path)
    {
        // The path goes into the set before the message, so the save step can leave that file
        // alone.
        _unreadableDataFiles.Add(path);
        // This overwrites the attach status, so the warning shows until the next status update
        // replaces it.
        _status.Text = $"ARK: 无法读取 {Path.GetFileName(path)}，本次运行不会覆盖它";
    }
}
