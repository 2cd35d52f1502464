/*
 * Turns a chat message or image caption into either a command string or a categorized record with
 * an optional amount. ClassifyText trims the text and asks DetectCommand for a command first. If
 * none is found, it tries four stages in turn: a leading #/【】 tag, a "category:" prefix that must
 * name a configured category or keyword, a keyword scan over the configured categories, and
 * finally the default text category. ResolveAmount prefers amounts marked by words, 元 or ¥, and
 * falls back to a trailing number only for 支出 and 收入. ClassifyImage reuses ClassifyText and swaps
 * the default text category for the default image category.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Options;
using RecordBot.Options;

namespace RecordBot.Services;

/// <summary>关键词规则分类器。</summary>
public sealed partial class KeywordClassifier : IClassifier
{
    private readonly IOptions<RecordBotOptions> _options;

    public KeywordClassifier(IOptions<RecordBotOptions> options) => _options = options;

    /// <summary>
    /// The work is synchronous, so the returned task is already completed and ct is never
    /// consulted.
    /// </summary>
    public Task<ClassificationResult> ClassifyTextAsync(string text, CancellationToken ct = default) =>
        Task.FromResult(ClassifyText(text));

    public Task<ClassificationResult> ClassifyImageAsync(string caption, CancellationToken ct = default) =>
        Task.FromResult(ClassifyImage(caption));

    public ClassificationResult ClassifyText(string text)
    {
        // 返回值的 Category 字段用于区分：空字符串 = 指令（Text 为指令文本），
        // 非空（如"支出"）= 文字消费记录（如"午饭 15"）。
        var normalized = text.Trim();
        // Empty or whitespace-only input yields the default text category with empty text, no
        // amount and no command.
        if (normalized.Length == 0)
            return new ClassificationResult(_options.Value.DefaultTextCategory, string.Empty, null, false, null, null);

        // 查询类指令
        var cmd = DetectCommand(normalized);
        // For commands, Category is empty, IsCommand is true and the fifth argument carries the
        // command string built by DetectCommand.
        if (cmd is not null)
            return new ClassificationResult(string.Empty, normalized, null, true, cmd, null);

        // 第一阶段：#标签自定义
        var hashMatch = HashCategoryRegex().Match(normalized);
        if (hashMatch.Success)
        {
            // Example "#餐饮 午饭 15" gives cat "餐饮" and rest "午饭 15". ResolveAmount finds no marked
            // amount, and unless 餐饮 resolves to 支出 or 收入, the amount is null.
            var cat = ResolveCategoryName(hashMatch.Groups["cat"].Value.Trim());
            var rest = hashMatch.Groups["rest"].Value.Trim();
            // For a bare tag such as "#支出", rest is empty, so both the amount and the stored text
            // come from the whole message.
            var amount = ResolveAmount(cat, rest.Length > 0 ? rest : normalized);
            return new ClassificationResult(cat, rest.Length > 0 ? rest : normalized, amount, false, null, null);
        }

        // 第二阶段：冒号标签
        var colonMatch = ColonCategoryRegex().Match(normalized);
        if (colonMatch.Success)
        {
            var rawCat = colonMatch.Groups["cat"].Value.Trim();
            var rest = colonMatch.Groups["rest"].Value.Trim();
            // Unknown prefixes are not treated as categories here, so text like "备注：明天开会" falls
            // through to the keyword stage.
            if (IsKnownCategory(rawCat))
            {
                var cat = ResolveCategoryName(rawCat);
                var amount = ResolveAmount(cat, rest.Length > 0 ? rest : normalized);
                return new ClassificationResult(cat, rest.Length > 0 ? rest : normalized, amount, false, null, null);
            }
        }

        // 第三阶段：关键词匹配
        foreach (var rule in _options.Value.Categories)
        {
            // Rules and keywords are scanned in configuration order, and the first
            // case-insensitive substring hit wins, so an earlier rule shadows later ones that
            // share text.
            foreach (var kw in rule.Keywords)
            {
                // An empty keyword would be contained in every message.
                if (kw.Length == 0) continue;
                if (normalized.Contains(kw, StringComparison.OrdinalIgnoreCase))
                {
                    var cleaned = StripLeadingKeyword(normalized, kw);
                    // The amount is taken from the full text, not the stripped text, so a number
                    // before the keyword still counts.
                    var amount = ResolveAmount(rule.Name, normalized);
                    return new ClassificationResult(rule.Name, cleaned, amount, false, null, null);
                }
            }
        }

        // 第四阶段：兜底
        return new ClassificationResult(_options.Value.DefaultTextCategory, normalized, ExtractAmount(normalized), false, null, null);
    }

    /// <summary>根据分类名解析金额：先查找文本中的金额，若找不到且分类是收支，则取末尾数字。</summary>
    private static decimal? ResolveAmount(string category, string text)
    {
        // Example: category 支出 and text "午饭 15" gives no marked amount, so the trailing 15 is
        // used. "花了20 午饭" gives 20 from the first stage.
        var amount = ExtractAmount(text);
        if (amount is not null) return amount;
        if (category is "支出" or "收入")
            return ExtractTrailingNumber(text);
        return null;
    }

    /// <summary>图片按说明文字分类；说明为空或只落入默认文字分类时，标记为图片分类。</summary>
    public ClassificationResult ClassifyImage(string caption)
    {
        if (!string.IsNullOrWhiteSpace(caption))
        {
            var cr = ClassifyText(caption);
            // A caption that is itself a command is not returned as a command. It falls through
            // and is stored as an image with its trimmed caption.
            if (!cr.IsCommand) return cr with { Category = cr.Category == _options.Value.DefaultTextCategory ? _options.Value.DefaultImageCategory : cr.Category };
        }
        return new ClassificationResult(_options.Value.DefaultImageCategory, caption?.Trim() ?? string.Empty, null, false, null, null);
    }

    private string? DetectCommand(string raw)
    {
        // Lower-casing affects only the English words, and each of these checks requires the whole
        // message to match exactly.
        var t = raw.Trim().ToLowerInvariant();
        if (t is "帮助" or "help" or "?" or "？") return "help";
        if (t is "查询" or "列表" or "list" or "最近") return "list";
        if (t is "统计" or "本月" or "本月统计" or "stats") return "stats";
        // 聊天/记录模式切换指令。
        if (t is "联网聊天模式" or "联网聊天" or "online chat" or "chat online") return "mode_chat_online";
        if (t is "聊天模式" or "进入聊天" or "切换聊天" or "chat" or "chat mode") return "mode_chat";
        if (t is "记录模式" or "进入记录" or "切换记录" or "record" or "record mode") return "mode_record";
        if (t is "当前模式" or "模式" or "mode") return "mode_status";
        if (t is "我的提醒" or "提醒列表" or "reminders" or "list reminders") return "reminders";
        if (t is "我的待办" or "待办列表" or "todos" or "list todos") return "todos";
        if (t is "导出" or "导出本月" or "export") return "export_month";

        // 提醒、记录与待办可通过指令直接操作。
        var cancelMatch = CancelReminderRegex().Match(raw.Trim());
        // "取消提醒 3" becomes "cancel_reminder:3". The patterns below run on the trimmed raw text,
        // not the lower-cased one.
        if (cancelMatch.Success) return $"cancel_reminder:{cancelMatch.Groups["id"].Value}";
        var deleteMatch = DeleteRecordRegex().Match(raw.Trim());
        if (deleteMatch.Success)
        {
            var target = deleteMatch.Groups["target"].Value.Trim();
            // "删除上一条" becomes delete_last, and "删除记录12" becomes "delete_record:12".
            return target is "上一条" or "最近一条" or "最后一条" ? "delete_last" : $"delete_record:{target}";
        }
        var amtMatch = SetAmountRegex().Match(raw.Trim());
        // An id and an amount separated by whitespace are required, e.g. "改金额5 12.50" becomes
        // "set_amount:5:12.50".
        if (amtMatch.Success)
            return $"set_amount:{amtMatch.Groups["id"].Value}:{amtMatch.Groups["amount"].Value}";
        var catMatch = SetCategoryRegex().Match(raw.Trim());
        if (catMatch.Success)
            return $"set_category:{catMatch.Groups["id"].Value}:{catMatch.Groups["cat"].Value.Trim()}";
        var doneMatch = CompleteTodoRegex().Match(raw.Trim());
        if (doneMatch.Success) return $"complete_todo:{doneMatch.Groups["id"].Value}";
        var deferMatch = DeferTodoRegex().Match(raw.Trim());
        // "延期 3 明天下午" becomes "defer_todo:3:明天下午". The when part is free text and may itself
        // contain colons.
        if (deferMatch.Success) return $"defer_todo:{deferMatch.Groups["id"].Value}:{deferMatch.Groups["when"].Value.Trim()}";

        // 范围查询：今天 / 昨日 / 本周 / 上周。
        // 支持三种形式：
        //   period          → list_range:{period}
        //   period+统计    → stats_range:{period}
        //   period+关键词  → list_range:{period}:{keyword}   （仅当关键词非数字非“统计”）
        var rangeMatch = RangeQueryRegex().Match(raw.Trim());
        // "今天的记录" gives list_range:today, "上周统计" gives stats_range:last_week and "今天吃了什么" gives
        // list_range:today:吃了什么. "今天午饭 15" ends in a number, so it falls through and is later
        // classified as a record.
        if (rangeMatch.Success)
        {
            var period = rangeMatch.Groups["period"].Value;
            var rest = rangeMatch.Groups["rest"].Value.Trim();
            if (rest.Length == 0 || rest == "记录" || rest == "账单" || rest == "明细")
                return $"list_range:{NormalizePeriod(period)}";
            if (rest is "统计" or "花了多少" or "花了多少钱" or "花多少" or "开支")
                return $"stats_range:{NormalizePeriod(period)}";
            // “今天吃了什么/今天做了什么/昨天干了什么/今天买了什么”、没有数字 = 范围内关键词过滤
            // →`list_range:today:吃了什么 / :做了什么 / :买了什么`
            if (IsRangeKeywordFilter(rest))
                return $"list_range:{NormalizePeriod(period)}:{rest}";
        }

        // Grok 联网作图指令。"grok画" / "用grok画 xxx" / "grok画图 xxx"
        var grokPrompt = ImageGenPrompt.TryExtractGrok(raw);
        // Grok extraction is tried first, so a message that both extractors would accept is routed
        // to draw_grok_image.
        if (grokPrompt is not null) return "draw_grok_image:" + grokPrompt;

        // 作图指令。命中返回 draw_image:{提示词}（提示词将交给 LLM 生图），
        // 否则进入分类流程。
        var drawPrompt = ImageGenPrompt.TryExtract(raw);
        if (drawPrompt is not null) return "draw_image:" + drawPrompt;

        return null;
    }

    /// <summary>
    /// 识别"时间/日期形态"的提问，避免"今天几号.."、"昨天星期几"等被错误地当成范围关键词过滤。
    /// </summary>
    private static bool LooksLikeTimeDateQuestion(string rest)
    {
        // Any half- or full-width question mark counts, so "今天吃了什么？" is not treated as a keyword
        // filter and falls through.
        if (rest.Contains('？') || rest.Contains('?')) return true;
        ReadOnlySpan<string> markers = ["几号", "几月", "星期", "周几", "日期", "几点", "什么时候", "多少号", "星期几", "礼拜"];
        foreach (var m in markers)
            if (rest.Contains(m, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// 判定 "今天吃了什么" / "今天做了什么" / "昨天干了什么" 之类的范围内关键词过滤：
    /// 1. 长度不能 > 16（避免长句）；
    /// 2. 不是时间/日期提问；
    /// 3. 不含消费字样（"花了"/"买了"/"支付"/"花费"/元/¥）且不能带金额数字。
    /// </summary>
    private static bool IsRangeKeywordFilter(string rest)
    {
        var n = rest.Length;
        // The length is counted in UTF-16 chars, so the limit is 16 Chinese characters.
        if (n == 0 || n > 16) return false;
        if (LooksLikeTimeDateQuestion(rest)) return false;
        if (rest.Contains("花了", StringComparison.Ordinal) ||
            rest.Contains("买了",   StringComparison.Ordinal) ||
            rest.Contains("支付",   StringComparison.Ordinal) ||
            rest.Contains("花费",   StringComparison.Ordinal) ||
            rest.Contains('元')           ||
            rest.Contains('¥') || rest.Contains('￥')) return false;
        // Both amount forms are checked, so "午饭 15" (trailing number) and "花费20" are rejected
        // alike.
        return ExtractAmount(rest) is null && ExtractTrailingNumber(rest) is null;
    }

    private static string NormalizePeriod(string period) => period switch
    {
        "昨天" or "昨日" => "yesterday",
        "今天"             => "today",
        "本周"             => "this_week",
        "上周"             => "last_week",
        _                => "today"
    };

    /// <summary>
    /// Matches a configured category name or any keyword exactly, ignoring case. Substring matches
    /// do not count here.
    /// </summary>
    private bool IsKnownCategory(string name) =>
        _options.Value.Categories.Any(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase) ||
                                           c.Keywords.Any(k => k.Equals(name, StringComparison.OrdinalIgnoreCase)));

    private string ResolveCategoryName(string name)
    {
        var rule = _options.Value.Categories.FirstOrDefault(c =>
            c.Name.Equals(name, StringComparison.OrdinalIgnoreCase) ||
            c.Keywords.Any(k => k.Equals(name, StringComparison.OrdinalIgnoreCase)));
        // Keywords map to their rule's Name. Unmatched names are returned unchanged, which lets
        // the # stage create categories that are not configured.
        return rule?.Name ?? name;
    }

    private static string StripLeadingKeyword(string raw, string kw)
    {
        var idx = raw.IndexOf(kw, StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return raw;
        // Everything up to and including the first keyword hit is dropped, along with leading
        // separators. With keyword "午饭", "今天午饭 15" becomes "15". If nothing remains, the original
        // text is kept.
        var rest = raw[(idx + kw.Length)..].TrimStart(' ', ':', '：', '-', '—', ',');
        return rest.Length > 0 ? rest : raw;
    }

    /// <summary>从文本中提取第一个金额数字，支持“元”和¥/￥前缀。</summary>
    internal static decimal? ExtractAmount(string text)
    {
        var m = AmountRegex().Match(text);
        if (!m.Success) return null;
        // Because \d also matches non-ASCII digits, a match in full-width digits, or a value too
        // large for decimal, gives null instead of trying a later match.
        return decimal.TryParse(m.Groups["n"].Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var v)
            ? v
            : null;
    }

    internal static decimal? ExtractTrailingNumber(string text)
    {
        // Example "打车 23.5" gives 23.5. At most two decimal places are taken by the pattern.
        var m = TrailingNumberRegex().Match(text.Trim());
        if (!m.Success) return null;
        return decimal.TryParse(m.Groups["n"].Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var v)
            ? v
            : null;
    }

    /// <summary>
    /// The opener is #, ＃, 【 or [. The category ends at whitespace or a closing bracket, and the
    /// closing bracket is optional, so "【餐饮】午饭" and "#餐饮 午饭" both split the same way.
    /// </summary>
    [GeneratedRegex(@"^[#＃【\[]\s*(?<cat>[^\]】\s]+)\s*[\]】]?\s*(?<rest>.*)$", RegexOptions.CultureInvariant)]
    private static partial Regex HashCategoryRegex();

    /// <summary>
    /// The prefix is 1–16 chars before the first half- or full-width colon. Rest needs at least one
    /// char, but it can still trim to empty.
    /// </summary>
    [GeneratedRegex(@"^(?<cat>[^\s:：]{1,16})\s*[:：]\s*(?<rest>.+)$", RegexOptions.CultureInvariant)]
    private static partial Regex ColonCategoryRegex();

    /// <summary>
    /// Three forms are tried: a spending/receiving word before the number with optional 元, a number
    /// followed by 元, or ¥/￥ before the number. The leftmost match in the text wins.
    /// </summary>
    [GeneratedRegex(@"(?:花了|花费|消费|付款|支付|到账)\s*(?<n>\d+(?:\.\d{1,2})?)\s*元?|(?<n>\d+(?:\.\d{1,2})?)\s*元|(?:¥|￥)\s*(?<n>\d+(?:\.\d{1,2})?)", RegexOptions.CultureInvariant)]
    private static partial Regex AmountRegex();

    [GeneratedRegex(@"(?<n>\d+(?:\.\d{1,2})?)\s*$", RegexOptions.CultureInvariant)]
    private static partial Regex TrailingNumberRegex();

    /// <summary>
    /// Each command pattern is anchored at both ends, so extra text makes the message fall through
    /// to classification.
    /// </summary>
    [GeneratedRegex(@"^取消提醒\s*(?<id>\d+)\s*$", RegexOptions.CultureInvariant)]
    private static partial Regex CancelReminderRegex();

    [GeneratedRegex(@"^删除(?:记录)?\s*(?<target>上一条|最近一条|最后一条|\d+)\s*$", RegexOptions.CultureInvariant)]
    private static partial Regex DeleteRecordRegex();

    [GeneratedRegex(@"^改金额\s*(?<id>\d+)\s+(?<amount>\d+(?:\.\d{1,2})?)\s*$", RegexOptions.CultureInvariant)]
    private static partial Regex SetAmountRegex();

    [GeneratedRegex(@"^改分类\s*(?<id>\d+)\s+(?<cat>\S+)\s*$", RegexOptions.CultureInvariant)]
    private static partial Regex SetCategoryRegex();

    [GeneratedRegex(@"^完成(?:待办)?\s*(?<id>\d+)\s*$", RegexOptions.CultureInvariant)]
    private static partial Regex CompleteTodoRegex();

    [GeneratedRegex(@"^延期(?:待办)?\s*(?<id>\d+)\s+(?<when>.+)$", RegexOptions.CultureInvariant)]
    private static partial Regex DeferTodoRegex();

    /// <summary>
    /// The 的 after the period is optional and absorbed, so "今天的" leaves rest empty and lists
    /// today's records.
    /// </summary>
    [GeneratedRegex(@"^(?<period>今天|昨日|昨天|本周|上周)(?:的)?(?<rest>.*)$", RegexOptions.CultureInvariant)]
    private static partial Regex RangeQueryRegex();
}
