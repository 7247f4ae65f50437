/*
 * Drives the progression advisor. It reads the player's progression snapshot from the attached
 * game on a background task and fills in the level, experience and stage labels. It lists up to
 * three upcoming level milestones and shows the materials for either the chosen crafting goal or
 * the one recommended for the player's level. The cached _lastProgressionSnapshot is shared by
 * these methods: the goal picker and the lock status both read it, so RefreshProgressionAsync
 * stores it before rebuilding the goal panel. A selected requirement row can hand its tracker
 * category on to the resource finder.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ArkMemoryFinder;

public sealed partial class MainForm
{
    /// <summary>
    /// Resolves which goal to show. When the combo box holds the automatic entry or nothing at all,
    /// the name comes from RecommendedProgressionGoalName using the cached level, which is 1 until
    /// a snapshot exists. The name is then matched case-insensitively against GetProgressionGoals,
    /// so the result is null when no goal has that name.
    /// </summary>
    private ProgressionGoalDefinition? SelectedProgressionGoal()
    {
        var selected = _progressionGoal.SelectedItem?.ToString() ?? "自动/推荐             ";
        if (selected.Equals("自动/推荐             ", StringComparison.OrdinalIgnoreCase))
        {
            var level = _lastProgressionSnapshot?.Level ?? 1;
            selected = RecommendedProgressionGoalName(level);
        }

        return GetProgressionGoals().FirstOrDefault(x => x.Name.Equals(selected, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Moves the combo box to the recommended goal only when that name is one of its items.
    /// Otherwise the current selection stays, but the goal panel is refreshed either way.
    /// </summary>
    private void SelectRecommendedProgressionGoal()
    {
        var level = _lastProgressionSnapshot?.Level ?? 1;
        var targetName = RecommendedProgressionGoalName(level);
        var index = _progressionGoal.Items.IndexOf(targetName);
        if (index >= 0)
            _progressionGoal.SelectedIndex = index;
        UpdateProgressionGoalUi();
    }

    private void UpdateProgressionGoalUi()
    {
        var goal = SelectedProgressionGoal();
        // BeginUpdate and EndUpdate sit around a try/finally so the list doesn't repaint for every
        // row and still redraws after the early return for a missing goal.
        _progressionRequirements.BeginUpdate();
        try
        {
            _progressionRequirements.Items.Clear();
            if (goal is null)
            {
                _progressionGoalStatus.Text = "目标: 不可用          ";
                _progressionGoalDetails.Text = "未选择进度目标。                        ";
                return;
            }

            // With no snapshot the lock state can't be known, so only the required level is shown.
            // With a snapshot, a level equal to UnlockLevel already counts as unlocked, so level
            // 20 against UnlockLevel 20 shows as unlocked.
            if (_lastProgressionSnapshot is not null)
                _progressionGoalStatus.Text = _lastProgressionSnapshot.Level >= goal.UnlockLevel
                    ? $"已解锁 • 等级      {goal.UnlockLevel}"
                    : $"已锁定 • 等级    {goal.UnlockLevel}";
            else
                _progressionGoalStatus.Text = $"需要等级        {goal.UnlockLevel}";

            _progressionGoalDetails.Text = $"{goal.Name} • {goal.EngramPoints} 经验 • " +
                $"前置条件:          {goal.Prerequisites} • {goal.Why}";
            foreach (var requirement in goal.Requirements)
            {
                var item = new ListViewItem(requirement.Resource);
                item.SubItems.Add(requirement.Quantity.ToString("N0"));
                // An empty tracker category marks a requirement as manual, and
                // TrackSelectedProgressionResourceAsync then refuses to track it.
                item.SubItems.Add(string.IsNullOrWhiteSpace(requirement.TrackerCategory) ? "手动    " : requirement.TrackerCategory);
                item.SubItems.Add(requirement.Note);
                // The requirement is kept in Tag so the track action can recover it from the
                // selected row.
                item.Tag = requirement;
                _progressionRequirements.Items.Add(item);
            }
        }
        finally
        {
            _progressionRequirements.EndUpdate();
        }
    }

    /// <summary>
    /// AttachAsync passes false for attachIfNeeded, so this refresh never starts a second attach
    /// from inside an attach.
    /// </summary>
    private async Task RefreshProgressionAsync(bool attachIfNeeded = true)
    {
        if ((_ark is null || !_ark.Ready) && attachIfNeeded)
            await AttachAsync();

        if (_ark is null || !_ark.Ready)
        {
            _progressionSummary.Text = "等级: ARK 未附加            ";
            _progressionXp.Text = "经验: 不可用        ";
            _progressionStage.Text = "阶段: 不可用           ";
            _progressionMilestones.Items.Clear();
            UpdateProgressionGoalUi();
            return;
        }

        // The memory read runs off the UI thread. The snapshot is cached even when null, so goal
        // lock status is never judged against a stale level after a failed read.
        var snapshot = await Task.Run(() =>
        {
            return _ark.TryGetPlayerProgression(out var result) ? result : null;
        });
        _lastProgressionSnapshot = snapshot;

        _progressionMilestones.BeginUpdate();
        try
        {
            _progressionMilestones.Items.Clear();

            if (snapshot is null)
            {
                _progressionSummary.Text = "等级: 状态组件不可读                         ";
                _progressionXp.Text = "经验: 不可用        ";
                _progressionStage.Text = "阶段: 实时进度不可用                        ";
                UpdateProgressionGoalUi();
                return;
            }

            _progressionSummary.Text = $"等级    {snapshot.Level}  " +
                $"(基础   {snapshot.BaseLevel} + 额外    {snapshot.ExtraLevel})";
            if (snapshot.HasExperience)
            {
                var xpText = $"经验: {snapshot.ExperiencePoints:N0}";
                // The MaxExperiencePoints > 0 check guards the division, and Math.Clamp keeps the
                // shown percentage between 0 and 100.
                if (snapshot.HasMaxExperience && snapshot.MaxExperiencePoints > 0)
                {
                    var pct = Math.Clamp(snapshot.ExperiencePoints / snapshot.MaxExperiencePoints * 100.0, 0, 100);
                    xpText += $" / {snapshot.MaxExperiencePoints:N0} 上限 ( {pct:0.0}%)";
                }
                _progressionXp.Text = xpText;
            }
            else if (snapshot.HasReplicatedExperience)
            {
                _progressionXp.Text = $"经验 (复制的):        {snapshot.ReplicatedExperiencePoints:N0}";
            }
            else
            {
                _progressionXp.Text = "经验: 字段不可用            ";
            }

            _progressionStage.Text = "阶段:    " + ProgressionStageForLevel(snapshot.Level) + "\n基于等级的估算             ";

            // Keeps only milestones strictly above the current level, nearest first, at most
            // three. An empty list means the player is past every level milestone, so fixed
            // late-game advice rows marked "now" are shown instead.
            var milestones = GetProgressionMilestones()
                .Where(x => x.Level > snapshot.Level)
                .OrderBy(x => x.Level)
                .Take(3)
                .ToList();

            if (milestones.Count == 0)
            {
                foreach (var (when, name, why) in new[]
                {
                    ("现在 ", "神器 / 洞穴进度                  ", "为 Boss 竞技场收集神器和贡品。                                  "),
                    ("现在 ", "Boss 繁殖      ", "使用繁殖实验室改良生命/近战血统并保留优秀亲本。                                                 "),
                    ("现在 ", "Boss / 泰克准备           ", "击败 Boss 可解锁泰克印痕；进度不再主要由等级限制。                                                ")
                })
                {
                    var item = new ListViewItem(when);
                    item.SubItems.Add(name);
                    item.SubItems.Add(why);
                    _progressionMilestones.Items.Add(item);
                }
            }
            else
            {
                foreach (var milestone in milestones)
                {
                    var item = new ListViewItem(milestone.Level.ToString());
                    item.SubItems.Add(milestone.Name);
                    item.SubItems.Add(milestone.Why);
                    _progressionMilestones.Items.Add(item);
                }
            }
        }
        finally
        {
            _progressionMilestones.EndUpdate();
        }

        // Runs after the new snapshot is cached, so the goal's locked or unlocked status reflects
        // the fresh level.
        UpdateProgressionGoalUi();
    }

    /// <summary>
    /// Only the first selected row is used, and a row whose Tag isn't a ProgressionRequirement is
    /// ignored without a message.
    /// </summary>
    private async Task TrackSelectedProgressionResourceAsync()
    {
        if (_progressionRequirements.SelectedItems.Count == 0)
        {
            MessageBox.Show("请先选择一行材料。\n\n标记为\"手动\"的材料目前无法被资源查找器检测。                                                                           ",
                "进度顾问               ");
            return;
        }

        if (_progressionRequirements.SelectedItems[0].Tag is not ProgressionRequirement req)
            return;

        if (string.IsNullOrWhiteSpace(req.TrackerCategory))
        {
            MessageBox.Show(req.Resource + " 目前是手动采集类材料。\n\nv0.20.0 可以把受支持的配方材料交给现有的资源查找器，但尚不会统计你的背包。                                                                                                            ",
                "进度顾问               ");
            return;
        }

        // The tracker category is passed straight to the existing resource finder.
        await TrackNearestResourceAsync(req.TrackerCategory);
    }

    /// <summary>
    /// The crafting goals, early to late. Each tracked material names a category that
    /// ArkMemory.ScanResources gives, spelled the same, so the resource finder can look for it.
    /// </summary>
    private static List<ProgressionGoalDefinition> GetProgressionGoals()
    {
        static ProgressionRequirement Need(string resource, int quantity, string category, string note)
            => new() { Resource = resource, Quantity = quantity, TrackerCategory = category, Note = note };
        return new List<ProgressionGoalDefinition>
        {
            new() { Name = "石制建筑", UnlockLevel = 10, EngramPoints = 12, Prerequisites = "茅草与木制建筑", Why = "石墙能挡住大多数早期野生生物。",
                Requirements = { Need("石头", 500, "石头", "地基、墙和门框"), Need("木材", 300, "", "砍树"), Need("纤维", 200, "", "采集植物") } },
            new() { Name = "冶炼炉", UnlockLevel = 16, EngramPoints = 9, Prerequisites = "石制建筑", Why = "把金属矿炼成金属锭，打开金属时代。",
                Requirements = { Need("石头", 40, "石头", "炉体"), Need("金属", 50, "金属   ", "先炼出第一批锭"), Need("燧石", 30, "", "敲石头") } },
            new() { Name = "金属工具", UnlockLevel = 25, EngramPoints = 10, Prerequisites = "冶炼炉", Why = "金属镐和斧大幅提高采集效率。",
                Requirements = { Need("金属", 300, "金属   ", "富金属也可以"), Need("木材", 40, "", "工具柄"), Need("皮革", 40, "", "剥皮") } },
            new() { Name = "制造台", UnlockLevel = 50, EngramPoints = 24, Prerequisites = "金属工具", Why = "中期装备、枪械和高级建筑都从这里做。",
                Requirements = { Need("金属", 1500, "富金属       ", "富金属节点产量更高"), Need("水晶", 200, "水晶", "山顶附近"), Need("黑曜石", 100, "黑曜石", "火山附近"), Need("石油", 80, "石油", "海边或雪地") } },
            new() { Name = "复制器", UnlockLevel = 85, EngramPoints = 50, Prerequisites = "制造台", Why = "终局装备与泰克前的大型制作。",
                Requirements = { Need("金属", 5000, "金属   ", "准备大量金属锭"), Need("水晶", 600, "水晶", ""), Need("黑曜石", 3200, "黑曜石", ""),
                    Need("硅珍珠", 1200, "硅珍珠", "浅海海底"), Need("石油", 400, "石油", ""), Need("元素", 10, "", "Boss 掉落") } }
        };
    }

    /// <summary>Levels worth reaching, up to the last one, past which the late-game rows show.</summary>
    private static List<ProgressionMilestone> GetProgressionMilestones() => new()
    {
        new() { Level = 10, Name = "石制建筑", Why = "安全的第一个基地。" },
        new() { Level = 16, Name = "冶炼炉", Why = "开始炼金属锭。" },
        new() { Level = 25, Name = "金属工具", Why = "采集效率翻倍。" },
        new() { Level = 40, Name = "饲料与驯养", Why = "更快、更高效地驯养大型恐龙。" },
        new() { Level = 50, Name = "制造台", Why = "中期装备与枪械。" },
        new() { Level = 65, Name = "电力与化工", Why = "发电机、化工台和高级弹药。" },
        new() { Level = 85, Name = "复制器", Why = "终局制作。" },
        new() { Level = 100, Name = "终局印痕", Why = "最后一批靠等级解锁的印痕。" }
    };

    /// <summary>The next goal that the level has not unlocked yet, or the last goal past them all.</summary>
    private static string RecommendedProgressionGoalName(int level)
    {
        var goals = GetProgressionGoals();
        return (goals.FirstOrDefault(x => x.UnlockLevel > level) ?? goals[goals.Count - 1]).Name;
    }

    private static string ProgressionStageForLevel(int level) => level switch
    {
        < 15 => "原始阶段",
        < 30 => "早期 (石器)",
        < 60 => "中期 (金属)",
        < 85 => "后期 (电力/化工)",
        _ => "终局 (Boss 与泰克)"
    };
}
