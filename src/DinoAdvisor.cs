/*
 * Rates nearby creatures and turns the ratings into one line of advice for the player. ShortName
 * turns a raw creature name into a short label. Evaluate gives a species a verdict, role, danger
 * level and base score, and adds or removes points for the current goal. ScoreForContext then
 * adjusts that score for level and tame state. BuildNextStep runs over the creatures in the area
 * and returns the first message that applies, in priority order. All species checks but the
 * whole-word "Ant" are case-insensitive substring matches through ContainsAny, so the order of the
 * checks decides which species a name is taken to be.
 */
namespace ArkMemoryFinder;

public static class DinoAdvisor
{
    /// <summary>
    /// Returns a short display label for a creature name by looking for known fragments in it, and
    /// falls back to the cleaned name cut to 16 characters.
    /// </summary>
    public static string ShortName(string value)
    {
        // Removes a fixed label text wherever it appears, ignoring case, and trims the result, so
        // the table match and the 16-character cut only see what remains.
        var v = value.Replace("角色       ", "", StringComparison.OrdinalIgnoreCase).Trim();
        // Each pair is a fragment to search for and the label to return. Entries are tried in
        // array order, so an earlier, shorter fragment hides a later, longer one: "Pteranodon"
        // already matches "Ptero", and "Para" matches any name that contains it.
        var names = new[] {
            ("Argent", "Argent"), ("Ptero", "Ptera"), ("Pteranodon", "Ptera"), ("Gigant", "Giga"), ("Giganoto", "Giga"),
            ("Carcha", "Carcha"), ("Theriz", "Theri"), ("Doed", "Doedic"), ("Ankylo", "Anky"), ("Castoro", "Beaver"),
            ("Sauropod", "Bronto"), ("Para", "Parasaur"), ("Trike", "Trike"), ("Raptor", "Raptor"), ("Rex", "Rex"),
            ("Spino", "Spino"), ("Bary", "Bary"), ("Yuty", "Yuty"), ("Yutyr", "Yuty"), ("Daeodon", "Daeodon"),
            ("Thyla", "Thyla"), ("Megather", "Megatherium"), ("Mammoth", "Mammoth"), ("Moschops", "Moschops"),
            ("Otter", "Otter"), ("Quetz", "Quetz"), ("Tapejara", "Tapejara"), ("Wyvern", "Wyvern"), ("Griffin", "Griffin"),
            ("Basilos", "Basilosaurus"), ("Tusoteu", "Tuso"), ("Mosa", "Mosa"), ("Achatina", "Achatina"), ("Direwolf", "Direwolf"),
            ("Sabertooth", "Sabertooth"), ("Carno", "Carno"), ("Stego", "Stego"), ("Dodo", "Dodo"), ("Phiomia", "Phiomia"),
            ("Lystro", "Lystro"), ("Equus", "Equus"), ("Ovis", "Ovis")
        };
        // The first pair whose fragment occurs anywhere in the name wins, even when a later pair
        // would match more closely.
        foreach (var (fragment, label) in names)
            if (v.Contains(fragment, StringComparison.OrdinalIgnoreCase))
                return label;
        // Unmatched names are kept whole up to 16 characters; a 20-character name comes back as
        // its first 16 characters.
        return v.Length <= 16 ? v : v[..16];
    }
    /// <summary>
    /// Builds a DinoAdvice for a species. The first matching branch of the chain sets verdict,
    /// role, danger and score, and the goal then moves the score. Names that match no branch keep
    /// the defaults below, with a score of 50.
    /// </summary>
    public static DinoAdvice Evaluate(string? displayName, int level, string tameState, string goal)
    {
        var name = displayName ?? "";
        var verdict = "情境         ";
        var role = "通用工具           ";
        var danger = "中等      ";
        var score = 50;
        // Local helper that sets all four outputs together, so that every branch gives a complete
        // set of values.
        void Set(string v, string r, string d, int s) { verdict = v; role = r; danger = d; score = s; }

        // The first test that matches wins, so order matters. Creatures that
        // IsMeaningfulTameTarget rejects are caught before any species test and always start at 5.
        if (!IsMeaningfulTameTarget(name))
            Set("低优先级        ", "野生生态 / 食物链生物                  ", "低  ", 5);
        else if (ContainsAny(name, "Argent", "Argentavis"))
            Set("极佳       ", "飞行 / 运载 / 通用             ", "中等      ", 94);
        else if (ContainsAny(name, "Ankylo", "Anky"))
            Set("极佳       ", "金属 + 燧石采集              ", "低  ", 91);
        else if (ContainsAny(name, "Doed"))
            Set("极佳       ", "石头采集           ", "低  ", 89);
        else if (ContainsAny(name, "Castoro", "Beaver"))
            Set("良好  ", "木材采集 + 负重             ", "中等      ", 82);
        else if (ContainsAny(name, "Theriz"))
            Set("极佳       ", "全能采集 + 战斗                  ", "高   ", 95);
        else if (ContainsAny(name, "Rex"))
            Set("极佳       ", "战斗 / Boss 育种          ", "高   ", 96);
        else if (ContainsAny(name, "Yutyr", "Yuty"))
            Set("极佳       ", "Boss 辅助 / 勇气咆哮             ", "高   ", 95);
        else if (ContainsAny(name, "Daeodon"))
            Set("极佳       ", "治疗 / Boss 辅助          ", "中等      ", 90);
        else if (ContainsAny(name, "Megather"))
            Set("极佳       ", "甲壳素 + 育母蜘蛛战斗               ", "中等      ", 91);
        else if (ContainsAny(name, "Bary"))
            Set("极佳       ", "洞穴 / 水陆移动                ", "高   ", 91);
        else if (ContainsAny(name, "Thyla"))
            Set("极佳       ", "移动 / 洞穴 / 战斗           ", "高   ", 92);
        else if (ContainsAny(name, "Giga", "Gigant", "Carcha"))
            Set("极佳       ", "终局开放世界战斗                 ", "极高     ", 98);
        else if (ContainsAny(name, "Wyvern", "Griffin"))
            Set("极佳       ", "快速移动 + 战斗           ", "高   ", 95);
        else if (ContainsAny(name, "Quetz"))
            Set("良好  ", "重型运输 / 平台实用                       ", "中等      ", 85);
        else if (ContainsAny(name, "Ptero", "Pteranodon"))
            Set("良好  ", "早期高速飞行          ", "低  ", 80);
        else if (ContainsAny(name, "Tapejara"))
            Set("良好  ", "高机动飞行 / 通用                  ", "中等      ", 84);
        else if (ContainsAny(name, "Spino"))
            Set("良好  ", "战斗 + 水上机动              ", "高   ", 87);
        else if (ContainsAny(name, "Mammoth"))
            Set("良好  ", "木材采集 / 运载               ", "中等      ", 84);
        else if (ContainsAny(name, "Moschops"))
            Set("良好  ", "早期采集实用                  ", "低  ", 78);
        else if (ContainsAny(name, "Otter"))
            Set("极佳       ", "保温 + 携带神器                     ", "低  ", 88);
        else if (ContainsAny(name, "Basilos"))
            Set("极佳       ", "安全的海洋坐骑 / 战斗             ", "高   ", 92);
        else if (ContainsAny(name, "Tusoteu", "Mosa"))
            Set("极佳       ", "终局海洋战斗              ", "极高     ", 95);
        else if (ContainsAny(name, "Achatina"))
            Set("良好  ", "被动的产水泥浆用途                      ", "低  ", 78);
        else if (ContainsAny(name, "Trike"))
            Set("良好  ", "早期浆果 / 防御              ", "中等      ", 76);
        else if (ContainsAny(name, "Parasaur", "Para"))
            Set("良好  ", "早期负重 / 侦察             ", "低  ", 72);
        else if (ContainsAny(name, "Stego"))
            Set("良好  ", "浆果 / 高血量实用             ", "中等      ", 79);
        else if (ContainsAny(name, "Direwolf", "Sabertooth"))
            Set("良好  ", "洞穴 / 机动 / 战斗             ", "高   ", 81);
        else if (ContainsAny(name, "Carno"))
            Set("情境         ", "中期战斗           ", "高   ", 68);
        else if (ContainsAny(name, "Raptor"))
            Set("情境         ", "早期机动 / 战斗              ", "高   ", 64);
        else if (ContainsAny(name, "Equus"))
            Set("良好  ", "移动 / 负重实用              ", "低  ", 75);
        else if (ContainsAny(name, "Ovis"))
            Set("良好  ", "羊肉 / 繁殖实用                ", "低  ", 76);
        else if (ContainsAny(name, "Lystro"))
            Set("情境         ", "附近恐龙经验加成            ", "低  ", 58);
        else if (ContainsAny(name, "Phiomia"))
            Set("低优先级        ", "肥料用途              ", "低  ", 43);
        else if (ContainsAny(name, "Dodo"))
            Set("低优先级        ", "蛋 / 早期基础用途                ", "低  ", 38);

        // Only one of these four goal bonuses can apply, and only when the name contains one of
        // the species listed for that goal. A Parasaur under the early-game goal goes from 72 to
        // 96.
        if (goal.Equals("资源       ", StringComparison.OrdinalIgnoreCase) && ContainsAny(name, "Anky", "Doed", "Castoro", "Beaver", "Theriz", "Mammoth", "Moschops")) score += 28;
        else if (goal.Equals("战斗/Boss    ", StringComparison.OrdinalIgnoreCase) && ContainsAny(name, "Rex", "Yuty", "Yutyr", "Daeodon", "Theriz", "Megather")) score += 30;
        else if (goal.Equals("探索         ", StringComparison.OrdinalIgnoreCase) && ContainsAny(name, "Argent", "Ptero", "Tapejara", "Thyla", "Bary", "Otter", "Wyvern", "Griffin")) score += 28;
        else if (goal.Equals("游戏早期      ", StringComparison.OrdinalIgnoreCase) && ContainsAny(name, "Parasaur", "Para", "Trike", "Moschops", "Ptero", "Raptor")) score += 24;
        // A separate chain that can add to a bonus above. Under the early-game goal, apex species
        // lose 25 points (Giga 98 becomes 73). Under the breeding goal, level alone counts: 130 or
        // more adds 28, and 100 to 129 adds 14.
        if (goal.Equals("游戏早期      ", StringComparison.OrdinalIgnoreCase) && ContainsAny(name, "Giga", "Carcha", "Tuso", "Mosa")) score -= 25;
        else if (goal.Equals("繁殖      ", StringComparison.OrdinalIgnoreCase)) { if (level >= 130) score += 28; else if (level >= 100) score += 14; }

        // The score is held between 0 and 130. A level-140 Rex under the breeding goal reaches 96
        // + 28 = 124 and stays as it is.
        return new DinoAdvice { Verdict = verdict, Role = role, Danger = danger, Score = Math.Clamp(score, 0, 130) };
    }
    /// <summary>
    /// Adjusts an Evaluate score for one creature. Wild creatures at or above highLevelMinimum get
    /// +30, other wild ones at level 100 or more get +12, and tamed ones lose 6. The result is not
    /// clamped again.
    /// </summary>
    public static int ScoreForContext(DinoAdvice advice, int level, string state, string goal, int highLevelMinimum)
    {
        var score = advice.Score;
        // Example: a wild level-150 Anky with highLevelMinimum 140 scores 91 + 30 = 121. At level
        // 120 it would score 91 + 12 = 103. If highLevelMinimum is below 100, the first test
        // catches every creature that reaches it.
        if (state.Equals("野生  ", StringComparison.OrdinalIgnoreCase)) { if (level >= highLevelMinimum) score += 30; else if (level >= 100) score += 12; }
        else if (state.Equals("已驯服  ", StringComparison.OrdinalIgnoreCase)) score -= 6;
        return score;
    }
    /// <summary>
    /// Chooses one message, checked in a fixed order: recover the tracked corpse, an emergency
    /// threat, a strong tame opportunity, a high-level wild creature, being far from base, and
    /// finally a hint for the current goal. The first case that applies returns at once.
    /// </summary>
    public static string BuildNextStep(List<SearchHit> ambient, Vec3 playerPosition, string goal, int highLevelMinimum, SearchHit? tracked, Waypoint? baseWaypoint, bool emergencyThreatWarnings, double emergencyThreatRadiusMeters)
    {
        if (tracked is not null)
        {
            var trackedName = tracked.DisplayName ?? "";
            // A tracked target whose display name or class name carries the death or corpse marker
            // comes before everything else, including nearby threats.
            if (trackedName.Contains("死亡   ", StringComparison.OrdinalIgnoreCase) || trackedName.Contains("尸体  ", StringComparison.OrdinalIgnoreCase) || tracked.ClassName.Contains("死亡   ", StringComparison.OrdinalIgnoreCase))
                return $"请先找回你的尸体。它当前大约在                                {tracked.DistanceMeters:0}米外；请保持追踪器开启                     并避免途中不必要的战斗。                            ";
        }
        // Only creatures that are both unfriendly and marked wild are considered. Threat checks
        // use all of them, including creatures that are not tame targets.
        var wild = ambient.Where(x => !x.FriendlyToPlayer && x.TameState.Equals("野生  ", StringComparison.OrdinalIgnoreCase)).ToList();
        // Tame and high-level suggestions come only from creatures that IsMeaningfulTameTarget
        // accepts.
        var ranked = wild.Where(x => IsMeaningfulTameTarget(x.DisplayName)).ToList();
        if (emergencyThreatWarnings)
        {
            // Each wild creature is rated with the current goal. Those that are too far away, or
            // have danger below "high", are dropped. The closest creature of the highest danger
            // tier is then picked, so an extreme threat further away still outranks a nearby high
            // one.
            var threat = wild.Select(x =>
                {
                    var advice = Evaluate(x.DisplayName, x.Level, x.TameState, goal);
                    var extreme = advice.Danger.Equals("极高     ", StringComparison.OrdinalIgnoreCase);
                    var isHigh = advice.Danger.Equals("高   ", StringComparison.OrdinalIgnoreCase);
                    // Extreme danger uses the full radius that was passed in. High danger is
                    // capped at 15 m. With a radius of 40, a Giga at 30 m triggers the warning,
                    // but a Rex at 20 m does not.
                    var radius = extreme ? emergencyThreatRadiusMeters : isHigh ? Math.Min(emergencyThreatRadiusMeters, 15) : 0;
                    return new { Hit = x, Advice = advice, EffectiveRadius = radius, Priority = extreme ? 2 : isHigh ? 1 : 0 };
                })
                .Where(x => x.Priority > 0 && x.EffectiveRadius > 0 && x.Hit.DistanceMeters <= x.EffectiveRadius)
                .OrderByDescending(x => x.Priority)
                .ThenBy(x => x.Hit.DistanceMeters)
                .FirstOrDefault();
            if (threat is not null)
            {
                var name = ShortName(threat.Hit.DisplayName);
                // The level is shown only when it was read as positive.
                var meta = threat.Hit.Level > 0 ? $"等级 {threat.Hit.Level} " : "";
                return $"即时威胁:             {meta}{name} 仅在      {threat.Hit.DistanceMeters:0}米外     {threat.Hit.Direction}. 处理掉它或拉开距离                       再投入下一项任务。                           ";
            }
        }
        // Every accepted wild creature is scored with Evaluate and then ScoreForContext. The
        // highest score wins, and ties go to the nearest creature.
        var best = ranked.Select(x =>
            {
                var baseAdvice = Evaluate(x.DisplayName, x.Level, x.TameState, goal);
                var score = ScoreForContext(baseAdvice, x.Level, x.TameState, goal, highLevelMinimum);
                return new { Hit = x, Advice = baseAdvice, Score = score };
            })
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Hit.DistanceMeters)
            .FirstOrDefault();
        // Only a score of 88 or more counts as worth suggesting. A wild level-150 Dodo with a
        // minimum of 140 reaches only 38 + 30 = 68, while an early-game Parasaur reaches 96 and
        // passes.
        if (best is not null && best.Score >= 88)
        {
            var name = ShortName(best.Hit.DisplayName);
            var meta = best.Hit.Level > 0 ? $"等级 {best.Hit.Level} " : "";
            return $"驯养机会:             {meta}{name} 是  {best.Hit.DistanceMeters:0}m {best.Hit.Direction}. 它     {best.Advice.Verdict.ToLowerInvariant()} 适合  {best.Advice.Role}.";
        }
        // If no tame opportunity was strong enough, the highest-level accepted creature at or
        // above the minimum is reported, and ties go to the nearest.
        var high = ranked.Where(x => x.Level >= highLevelMinimum).OrderByDescending(x => x.Level).ThenBy(x => x.DistanceMeters).FirstOrDefault();
        if (high is not null)
            return $"附近有高等级野生: 等级               {high.Level} {ShortName(high.DisplayName)} 位于 {high.DistanceMeters:0}m {high.Direction}. 离开该区域前或许值得去查看一下。                                 ";
        if (baseWaypoint is not null)
        {
            // The 3D distance is divided by 100 and treated as metres, as the later division by
            // 1000 for a kilometre figure shows. The base message appears only beyond 2500 m.
            var baseDistance = playerPosition.Distance3D(baseWaypoint.Position) / 100.0;
            if (baseDistance > 2500)
                return $"附近没有突出的驯养目标。你的主基地大约在                                {baseDistance / 1000.0:0.0}公里外；建议先保存一个航点                       再继续向更远处探索。               ";
        }
        // Any goal string not listed here falls to the general hint.
        var fallback = goal switch
        {
            "资源       " => "去寻找甲龙、星尾兽、海狸、猛犸象或镰刀龙，并持续朝资源丰富的区域移动。                                                             ",
            "探索         " => "继续向外推进，留意好用的飞行坐骑、袋狮、重爪龙或其他强力旅行坐骑。                                                            ",
            "战斗/Boss    " => "优先考虑高等级霸王龙、镰刀龙、羽暴龙、巨猪或大地懒，不要在低等级种龙上浪费时间。                                                                               ",
            "繁殖      " => "继续扫描高等级的异性候选，优先看基础等级而不是图方便。                                                                             ",
            "游戏早期      " => "专注机动力和资源进度: 先副栉龙/三角龙/ 肿头龙，条件允许后再上一只飞行坐骑。                                                               ",
            _ => "继续探索，留意高等级机会，并结合当前目标决定下一站是驯养、采集还是返回基地。                                                                                                                      "
        };
        return "附近没有需要立即处理的目标。                            " + fallback;
    }

    /// <summary>
    /// Rejects creatures whose name contains any of these fragments, ignoring case. Matching is by
    /// substring, but "Ant" must be a whole word of the name, so that a name such as "Gigant" that
    /// only contains those letters is accepted. A null name is treated as empty and is accepted.
    /// </summary>
    public static bool IsMeaningfulTameTarget(string? displayName)
    {
        var name = displayName ?? "";
        if (ContainsAny(name, "Salmon", "SabertoothSalmon", "Coel", "Coelacanth", "Piranha", "Trilobite", "Ammonite", "Eurypterid", "Leech", "Lamprey", "Meganeura", "Dragonfly", "Titanomyrma", "Cnidaria", "Jellyfish")
            || name.Split(' ', '_').Any(word => word.Equals("Ant", StringComparison.OrdinalIgnoreCase)))
            return false;
        return true;
    }
    /// <summary>
    /// The inverse of IsMeaningfulTameTarget, under a second name.
    /// </summary>
    public static bool IsLowValueHighLevel(string? displayName) => !IsMeaningfulTameTarget(displayName);
    /// <summary>
    /// True when any token occurs in the value, ignoring case. This is the matching rule used for
    /// species in this class, but for the whole-word "Ant".
    /// </summary>
    static bool ContainsAny(string value, params string[] tokens) => tokens.Any(token => value.Contains(token, StringComparison.OrdinalIgnoreCase));
}
