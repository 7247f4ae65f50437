/*
 * Turns a creature reading into taming or care advice with four parts: method, preferred food,
 * preparation and next step. GetTameCareAdvice works from live readings of a tamed creature, such
 * as death, sleep, health and food. GetAdvice handles a creature before taming. It filters out
 * non-targets with DinoAdvisor, reuses DinoAdvisor.Evaluate for creatures that are already tamed,
 * and otherwise looks up a per-species entry in BuildSpeciesAdvice. Species are matched by
 * case-insensitive substrings in a fixed order, and the first match wins.
 */
namespace ArkMemoryFinder;

public static class DinoTamingAdvisor
{
    /// <summary>
    /// Builds care advice for a tamed creature from a snapshot. The first matching condition sets
    /// the method and the next step, and the preparation text always lists the role and whatever
    /// readings are available.
    /// </summary>
    public static TamingAdvice GetTameCareAdvice(DinoInspectorSnapshot info)
    {
        // The goal given here is none of those that DinoAdvisor.Evaluate rewards, so only the
        // species entry affects the verdict and role.
        var speciesAdvice = DinoAdvisor.Evaluate(info.Species, info.Level, "已驯服  ", "常规     ");
        // A missing reading, or a maximum of zero, counts as full (1.0). This avoids a division by
        // zero, and a missing value can then never trigger a low-health or low-food warning.
        var healthPct = info.HasHealth && info.MaxHealth > 0 ? info.Health / info.MaxHealth : 1.0f;
        var foodPct = info.HasFood && info.MaxFood > 0 ? info.Food / info.MaxFood : 1.0f;
        var method = "就绪   ";
        var next = $"看起来可以正常使用了。                 {speciesAdvice.Verdict} 适合       {speciesAdvice.Role}.";

        // The checks go from most to least urgent: dead, unconscious, health at most 25%, food at
        // most 15%, health at most 60%, food at most 35%, health at most 80%. With 50% health and
        // 10% food, the feed warning wins because the 15% food check comes before the 60% health
        // check.
        if (info.LiveState.Equals("已死亡 ", StringComparison.OrdinalIgnoreCase))
        {
            method = "不可用        ";
            next = "该恐龙读取为已死亡；请停止追踪并在游戏中确认该生物。                                                     ";
        }
        else if (info.Sleeping)
        {
            method = "昏迷         ";
            next = "请保护它并等待昏迷值下降，再依靠它旅行或战斗。                                                  ";
        }
        else if (info.HasHealth && healthPct <= 0.25f)
        {
            method = "生命垂危           ";
            next = $"生命仅剩           {healthPct * 100f:0}%。请让它远离战斗，恢复后再带出门。                                        ";
        }
        else if (info.HasFood && foodPct <= 0.15f)
        {
            method = "立即喂食    ";
            next = $"食物仅剩         {foodPct * 100f:0}%。请喂食，或离开前把它带到装满的饲料槽旁。                                    ";
        }
        else if (info.HasHealth && healthPct <= 0.6f)
        {
            method = "需要恢复          ";
            next = $"生命为       {healthPct * 100f:0}%。请让它恢复后再进行有风险的出行或战斗。                          ";
        }
        else if (info.HasFood && foodPct <= 0.35f)
        {
            method = "食物偏低            ";
            next = $"食物为     {foodPct * 100f:0}%。长途出行前请补满。                     ";
        }
        else if (info.HasHealth && healthPct <= 0.8f)
        {
            method = "轻微恢复          ";
            next = $"生命为       {healthPct * 100f:0}%。轻量使用没问题，但认真战斗前请先治疗。                                 ";
        }

        // Readings are joined with bullet separators, and only those the snapshot actually has are
        // added. A health ratio of 0.734 appears as 73%.
        var prep = speciesAdvice.Verdict + " 适合       " + speciesAdvice.Role;
        if (info.HasHealth) prep += $" • 生命     {healthPct * 100f:0}%";
        if (info.HasFood) prep += $" • 食物   {foodPct * 100f:0}%";

        return new TamingAdvice { Method = method, PreferredFood = "普通食物 / 装满的饲料槽                       ", Prep = prep, NextStep = next };
    }

    /// <summary>
    /// Gives pre-taming advice for one species. Non-targets and creatures that are already tamed
    /// get fixed answers. Everything else gets the BuildSpeciesAdvice entry, with the next step
    /// adjusted for knockout methods.
    /// </summary>
    public static TamingAdvice GetAdvice(string species, int level, string tameState, string gender, bool sleeping)
    {
        // A null species is treated as an empty string before any matching.
        var n = species ?? "";
        // Uses the same rejection list as DinoAdvisor, so ambient creatures such as fish and
        // insects get a single "ignore" answer.
        if (!DinoAdvisor.IsMeaningfulTameTarget(n))
            return new TamingAdvice
            {
                Method = "不是有用的驯养目标               ",
                PreferredFood = "N/A",
                Prep = "该生物主要作为野生生态/食物链存在；它的等级不构成有意义的驯养机会。                                                                    ",
                NextStep = "除非你专门需要它作为食物、诱饵或其他特殊用途，否则可以忽略。                                                     "
            };
        // A creature that is already tamed is not given taming steps. It gets its Evaluate verdict
        // and role, with no goal bonus.
        if (tameState.Equals("已驯服  ", StringComparison.OrdinalIgnoreCase))
        {
            var advice = DinoAdvisor.Evaluate(n, level, tameState, "常规     ");
            return new TamingAdvice
            {
                Method = "已驯服          ",
                PreferredFood = "普通喂食 / 饲料槽食物                ",
                Prep = advice.Verdict + " 适合       " + advice.Role + ".",
                NextStep = "根据实时生命/食物读数判断它需要治疗、喂食，还是可以带出门。                                                                "
            };
        }

        var result = BuildSpeciesAdvice(n);
        var next = result.NextStep;
        // When the species method contains the knockout marker, the next step depends on whether
        // the creature is already down. If it is, the advice is to stop damaging it and feed it.
        // If not, the advice is to set up a trap and build up torpor.
        if (sleeping && result.Method.Contains("击晕", StringComparison.OrdinalIgnoreCase))
            next = "它已经倒下了。停止造成伤害，放入首选食物，并在驯养过程中留意昏迷值/食物。                                                                        ";
        else if (!sleeping && result.Method.Contains("击晕", StringComparison.OrdinalIgnoreCase))
            next = "请先准备陷阱或安全射击位，然后累积昏迷值；它倒地后不要再继续造成伤害。                                                                              ";
        return new TamingAdvice { Method = result.Method, PreferredFood = result.PreferredFood, Prep = result.Prep, NextStep = next };
    }

    /// <summary>
    /// Returns the first entry whose species fragments occur in the name. Special and passive tames
    /// are listed before knockout ones. Carcha is tested before the Giga entry, so a name with both
    /// is treated as a special trust tame.
    /// </summary>
    static TamingAdvice BuildSpeciesAdvice(string n)
    {
        if (Has(n, "Carcha")) return Advice("特殊信任驯养            ", "拖拽尸体 / 信任喂食                    ", "清理周围区域并带来合适的尸体；这不是普通的击晕驯养。                                                    ", "先建立信任，然后遵循鲨齿龙的骑乘/驯养流程。                                           ");
        if (Has(n, "Rhynio")) return Advice("特殊寄生驯养                   ", "物种专属宿主 + 需求物                    ", "该驯养使用特殊的宿主/寄生流程，而非普通击晕喂食。                                                                ", "投入前请先准备好宿主生物和所需的需求物。                                                   ");
        if (Has(n, "Unicorn", "Equus")) return Advice("被动骑乘驯养           ", "岩石胡萝卜 (首选)           ", "清理附近威胁，并把食物放在快捷栏最后一格备用。                                              ", "小心接近、喂食、骑乘，并在提示时继续喂食。                                           ");
        if (Has(n, "Otter")) return Advice("被动手喂驯养                ", "鱼类尸体        ", "在附近击杀鱼类，并把尸体带到水獭旁。                                 ", "按提示喂食鱼类尸体，并避免惊吓到它。                                     ");
        if (Has(n, "Ovis")) return Advice("被动驯养        ", "甜蔬菜蛋糕               ", "接近前请先备好蛋糕。                             ", "按提示进行被动喂食。                    ");
        if (Has(n, "Moschops")) return Advice("被动索取驯养              ", "随机索取的食物              ", "它索取的食物会变化，寻找材料前请先查看提示。                                                        ", "带上索取物品并继续被动喂食。                                      ");
        if (Has(n, "Basilos")) return Advice("被动驯养        ", "卓越饲料 / 生羊肉                     ", "喂食前请清理或引开蝠鲼群。                                    ", "在控制住周围蝠鲼的同时进行被动喂食。                                                 ");
        // The Giga entry is built directly with Advice, so it does not get the shared reminder
        // that Knockout adds.
        if (Has(n, "Giga", "Gigant")) return Advice("击晕驯养         ", "卓越饲料 / 生羊肉                     ", "请使用非常坚固的陷阱并携带充足的昏迷值余量；具体数值很大程度取决于等级和武器伤害。                                                                       ", "");
        if (Has(n, "Argent")) return Knockout("高级饲料 / 生羊肉                  ", "一个简单的门式陷阱就能大幅提高安全性，并防止它在昏迷值升高时逃跑。                                                         ");
        if (Has(n, "Rex")) return Knockout("卓越饲料 / 生羊肉                     ", "利用地形或坚固的陷阱，并保持通畅的射击线。                                      ");
        if (Has(n, "Raptor")) return Knockout("简单饲料 / 生羊肉                ", "普通迅猛龙可以用流星锤；专心驯养前请先清掉整群。                                                  ");
        if (Has(n, "Trike")) return Knockout("简单饲料 / 作物 / 紫浆果                    ", "利用地形或陷阱，避免正站在它的冲锋路线上。                                                ");
        if (Has(n, "Anky")) return Knockout("普通饲料 / 作物             ", "优秀的采金属驯养目标；一个小的安全陷阱或高处射击位就够了。                                                 ");
        if (Has(n, "Doed")) return Knockout("普通饲料 / 作物             ", "它蜷缩起来后别再浪费弹药；等它从防御状态恢复。                                                       ");
        if (Has(n, "Theri")) return Knockout("卓越饲料 / 作物                 ", "准备充足的昏迷值补给；镰刀龙消耗昏迷值很快，而且打击很重。                                                       ");
        if (Has(n, "Spino")) return Knockout("卓越饲料 / 生羊肉                     ", "请在开阔地附近使用坚固陷阱；它的速度会让无陷阱驯养变得很麻烦。                                                ");
        if (Has(n, "Bary")) return Knockout("普通饲料 / 生优质鱼肉                        ", "尽量把战斗控制在陆地上，并注意附近水域的威胁。                                               ");
        if (Has(n, "Ptero", "Pteranodon")) return Knockout("普通饲料 / 生羊肉                 ", "先用流星锤，然后有控制地累积昏迷值。                            ");
        if (Has(n, "Quetz")) return Knockout("卓越饲料 / 生羊肉                     ", "开始前先规划好空中击晕与安全落地区域。                                                   ");
        if (Has(n, "Yuty", "Yutyr")) return Knockout("非凡饲料 / 生羊肉                       ", "把它和护卫的食肉牛龙分开，并使用强力的陷阱。                                  ");
        if (Has(n, "Thyla")) return Knockout("非凡饲料 / 生羊肉                       ", "请使用可靠的陷阱；野生袋狮在近距离非常危险。                                      ");
        if (Has(n, "Castoro", "Beaver")) return Knockout("高级饲料 / 作物              ", "请先清掉附近的海狸，以免被整群围攻。                                             ");
        if (Has(n, "Mammoth")) return Knockout("高级饲料 / 作物              ", "利用开阔地形或大型陷阱，并让其他群成员远离。                                            ");
        if (Has(n, "Stego")) return Knockout("普通饲料 / 作物             ", "累积昏迷值时利用地形避开它的尾巴。                                           ");
        if (Has(n, "Carno")) return Knockout("普通饲料 / 生羊肉                 ", "一个基础的石头陷阱就能让驯养变得简单。                               ");
        if (Has(n, "Sabertooth", "Direwolf")) return Knockout("高级饲料 / 生羊肉                  ", "累积昏迷值前请先把它和群体分开。                                 ");
        if (Has(n, "Dodo")) return Knockout("基础饲料 / 紫浆果                ", "非常简单的早期驯养目标；请用低伤害方式累积昏迷值，避免把它打死。                                    ");
        // A name that matches no entry gets a general "check the taming method" answer instead of
        // a guessed method.
        return Advice("查看物种驯养方式            ", "物种专属首选食物                       ", "该物种尚未收录进内置速查指南。实时生命/昏迷值读数仍然有效。                                                                     ", "投入资源前请先确认该生物属于击晕、被动还是特殊驯养。                                                                      ");
    }
    /// <summary>
    /// Shared builder for knockout tames. It sets the common method text, adds a reminder about
    /// tranquilizer darts and torpor supplies to the species tip, and leaves the next step empty.
    /// </summary>
    static TamingAdvice Knockout(string food, string prep) => Advice("击晕驯养         ", food, prep + " 请多带麻醉镖和昏迷值补给；具体数量随等级、倍率和武器伤害变化。                                                                   ", "");
    /// <summary>
    /// Builds a TamingAdvice from its four parts, with no other logic.
    /// </summary>
    static TamingAdvice Advice(string method, string food, string prep, string next) => new() { Method = method, PreferredFood = food, Prep = prep, NextStep = next };
    /// <summary>
    /// The same case-insensitive substring match as DinoAdvisor.ContainsAny, kept as a separate
    /// copy in this class.
    /// </summary>
    static bool Has(string value, params string[] tokens) => tokens.Any(token => value.Contains(token, StringComparison.OrdinalIgnoreCase));
}
