/*
 * Turns a free-text Chinese reminder request into a fire time, a body text and a one-shot or daily
 * recurrence. ParseAsync takes the current time in the configured zone and runs the static
 * TryParseLocal rules. It asks the LLM client only when those rules fail without a hint, and falls
 * back to a fixed hint message. TryParseLocal rewrites Chinese-numeral clock times into digits and
 * strips daily words. It then tries a relative offset, a day word or month-day date, and a clock
 * time, and builds the body from the leftover text.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.Options;
using RecordBot.Data;
using RecordBot.Options;

namespace RecordBot.Services;

/// <summary>
/// 提醒解析：本地规则（相对时间 / 今天明天 / 几月几号）先跑；失败再走 LLM。
/// </summary>
public sealed partial class ReminderParser : IReminderParser
{
    private readonly IQwenIntentClient _qwen;
    private readonly IOptions<RecordBotOptions> _recordOptions;
    private readonly IOptions<LlmOptions> _llmOptions;
    private readonly ILogger<ReminderParser> _logger;

    public ReminderParser(
        IQwenIntentClient qwen,
        IOptions<RecordBotOptions> recordOptions,
        IOptions<LlmOptions> llmOptions,
        ILogger<ReminderParser> logger)
    {
        _qwen = qwen;
        _recordOptions = recordOptions;
        _llmOptions = llmOptions;
        _logger = logger;
    }

    public async Task<ReminderParseResult> ParseAsync(
        string text,
        CancellationToken ct = default)
    {
        var tz = ResolveTimeZone(_recordOptions.Value.TimeZoneId);
        // Every fire time below is built with nowLocal's current offset.
        var nowLocal = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, tz);

        // Local rules run first, so the model is only called for text they cannot read. A refusal
        // that carries its own hint, such as a daily reminder without a time, is answered as is.
        if (TryParseLocal(text, nowLocal, out var local) || local.Error is not null)
            return local;

        // With the LLM disabled or no key configured, the caller gets the same fixed hint that a
        // failed model call produces.
        if (!_llmOptions.Value.Enabled || string.IsNullOrWhiteSpace(_llmOptions.Value.ApiKey))
        {
            return new ReminderParseResult(
                false, "", default,
                "没听清几点，可以说：提醒我明天8点50打卡 / 每天早上八点五十打卡"
                , ReminderRecurrence.None);
        }

        // Any exception from the model, cancellation included, is logged and becomes the hint
        // result, so model failures never escape ParseAsync.
        try
        {
            var ai = await _qwen.ParseReminderAsync(text, nowLocal, ct);
            if (ai is not null) return ai;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "LLM reminder parse failed");
        }

        return new ReminderParseResult(
            false, "", default,
            "没听清几点，可以说：提醒我明天8点50打卡 / 每天早上八点五十打卡"
            , ReminderRecurrence.None);
    }

    /// <summary>用户是否在表达“提醒我…”而非茶余饭后闲聊。</summary>
    public static bool LooksLikeReminder(string text)
    {
        // Two tiers apply. An explicit request phrase alone is enough, while bare 提醒 also needs 点,
        // a half- or full-width colon, or a daily word. E.g. 明天8点提醒交电费 passes but 别提醒了 does not.
        var t = text.Trim();
        if (t.Length == 0) return false;
        if (t.Contains("提醒我", StringComparison.Ordinal)
            || t.Contains("叫我", StringComparison.Ordinal)
            || t.Contains("提醒一下", StringComparison.Ordinal))
            return true;

        if (t.Contains("提醒", StringComparison.Ordinal)
            && (t.Contains('点') || t.Contains(':') || t.Contains('：')
                || t.Contains("每天", StringComparison.Ordinal)
                || t.Contains("每日", StringComparison.Ordinal)))
            return true;

        return false;
    }

    public static bool TryParseLocal(
        string text,
        DateTimeOffset nowLocal,
        out ReminderParseResult result)
    {
        // Chinese-numeral clocks become digits first so the digit regexes can read them, e.g. 八点五十
        // becomes 8点50分.
        var raw = NormalizeChineseClock(text.Trim());
        // This default carries no Error, which tells ParseAsync to try the model when this method
        // returns false.
        result = new ReminderParseResult(false, "", default, null, ReminderRecurrence.None);

        var recurrence = ReminderRecurrence.None;
        if (raw.Contains("每天", StringComparison.Ordinal)
            || raw.Contains("每日", StringComparison.Ordinal)
            || raw.Contains("天天", StringComparison.Ordinal))
        {
            recurrence = ReminderRecurrence.Daily;
            raw = raw.Replace("每天", " ", StringComparison.Ordinal)
                     .Replace("每日", " ", StringComparison.Ordinal)
                     .Replace("天天", " ", StringComparison.Ordinal);
        }

        // 相对：30分钟后 / 1小时后
        var rel = RelativeRegex().Match(raw);
        // A relative offset wins over every day or clock rule and is always one-shot, even if a
        // daily word was found. E.g. 提醒我30分钟后喝水 fires 30 minutes from now with body 喝水.
        if (rel.Success)
        {
            var n = ParseDigits(rel.Groups["n"].Value);
            var unit = rel.Groups["unit"].Value;
            var fireAt = unit.StartsWith('分')
                ? nowLocal.AddMinutes(n)
                : nowLocal.AddHours(n);
            var content = CleanContent(rel.Groups["rest"].Value, text);
            if (content.Length == 0) content = "提醒";
            result = new ReminderParseResult(true, content, fireAt, null, ReminderRecurrence.None);
            return true;
        }

        var dayOk = TryResolveDay(raw, nowLocal, out var day, out var restAfterDay);
        // The day-stripped text is searched first, so when it matches, rest (the future body)
        // excludes the day word too; raw is the fallback.
        var hasClock = TryResolveTime(restAfterDay, out var h, out var m, out var rest)
                     || TryResolveTime(raw, out h, out m, out rest);

        if (recurrence == ReminderRecurrence.Daily)
        {
            if (!hasClock)
            {
                result = new ReminderParseResult(false, "", default,
                    "每天提醒需要具体时间，例如：每天早上八点五十提醒我打卡", ReminderRecurrence.None);
                return false;
            }

            var today = DateOnly.FromDateTime(nowLocal.DateTime);
            var first = new DateTimeOffset(
                today.Year, today.Month, today.Day, h, m, 0, nowLocal.Offset);
            // A first occurrence at or within a minute after now moves to tomorrow. E.g. at
            // 08:49:30 a daily 8:50 gives 08:50 ≤ 08:50:30, so the first firing is tomorrow at
            // 08:50.
            if (first <= nowLocal.AddMinutes(1))
                first = first.AddDays(1);

            // Worked case: 每天早上八点五十打卡 normalizes to 8点50分. The clock is removed from rest, and
            // CleanContent drops 早上, leaving 打卡.
            var dailyBody = CleanContent(rest, text);
            if (dailyBody.Length == 0) dailyBody = "提醒";
            result = new ReminderParseResult(true, dailyBody, first, null, ReminderRecurrence.Daily);
            return true;
        }

        // With no day word, month-day date or clock time, the one-shot path gives up and leaves
        // the text to the model.
        if (!dayOk) return false;

        // A day with no clock defaults to 09:00, e.g. 明天交房租 fires tomorrow at 09:00 with body 交房租.
        if (!hasClock)
        {
            h = 9;
            m = 0;
            rest = restAfterDay;
        }

        var fireAtOneShot = new DateTimeOffset(
            day.Year, day.Month, day.Day, h, m, 0, nowLocal.Offset);

        // A past or next-minute time is rejected only for 今天 or a bare time. For a bare time this
        // means a time in the coming minute, since TryResolveDay already moved earlier ones to
        // tomorrow.
        if (fireAtOneShot <= nowLocal.AddMinutes(1))
        {
            if (raw.Contains("今天", StringComparison.Ordinal) || IsBareTimeOnly(raw))
            {
                return false;
            }
        }

        var body = CleanContent(rest, text);
        if (body.Length == 0) body = "提醒";
        result = new ReminderParseResult(true, body, fireAtOneShot, null, ReminderRecurrence.None);
        return true;
    }

    /// <summary>八点五十 → 8:50；八点 → 8:00</summary>
    internal static string NormalizeChineseClock(string text)
    {
        // Each match is rewritten on its own. A match whose hour or minute fails to parse, or
        // falls outside 0–23 or 0–59, is kept as written. E.g. 八点半 becomes 8点30分 and 八点 becomes
        // 8点.
        return ChineseClockRegex().Replace(text, m =>
        {
            if (!TryParseChineseInt(m.Groups["h"].Value, out var h)) return m.Value;
            int minute;
            if (m.Groups["half"].Success) minute = 30;
            else if (m.Groups["m"].Success)
            {
                if (!TryParseChineseInt(m.Groups["m"].Value, out minute)) return m.Value;
            }
            else minute = 0;
            if (h < 0 || h > 23 || minute < 0 || minute > 59) return m.Value;
            return minute == 0 ? $"{h}点" : $"{h}点{minute}分";
        });
    }

    /// <summary>
    /// Arabic digits parse directly. Otherwise 十 splits the text into optional tens and ones
    /// digits: 十五 gives 15, 二十 gives 20 and 二十三 gives 23. Runs without 十 accept a single digit
    /// only, so 二三 fails.
    /// </summary>
    public static bool TryParseChineseInt(string s, out int value)
    {
        s = s.Trim();
        value = 0;
        if (s.Length == 0) return false;
        if (int.TryParse(s, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out value)) return true;
        if (s == "十") { value = 10; return true; }

        var shiIdx = s.IndexOf('十');
        if (shiIdx >= 0)
        {
            int tens = 1;
            if (shiIdx > 0 && !TryParseChineseDigitRun(s[..shiIdx], out tens)) return false;
            int ones = 0;
            if (shiIdx < s.Length - 1 && !TryParseChineseDigitRun(s[(shiIdx + 1)..], out ones)) return false;
            value = tens * 10 + ones;
            return true;
        }

        return TryParseChineseDigitRun(s, out value);
    }

    private static readonly Dictionary<char, int> CnDigits = new()
    {
        ['零'] = 0, ['〇'] = 0, ['一'] = 1, ['二'] = 2, ['两'] = 2,
        ['三'] = 3, ['四'] = 4, ['五'] = 5, ['六'] = 6, ['七'] = 7, ['八'] = 8, ['九'] = 9,
    };

    private static bool TryParseChineseDigitRun(string s, out int value)
    {
        value = 0;
        if (s.Length == 0) return false;
        if (s.Length == 1 && CnDigits.TryGetValue(s[0], out var one)) { value = one; return true; }
        // 十 单独出现已在上一层；这里不支持「二五」式多位非十格式以外的混合
        return false;
    }

    /// <summary>\d also matches full-width digits such as ８, which int.Parse refuses.</summary>
    private static int ParseDigits(string digits) =>
        digits.Aggregate(0, (n, c) => checked(n * 10 + (int)char.GetNumericValue(c)));

    /// <summary>
    /// True when the text names no 明天, 后天 or month-day date; the caller checks 今天 separately.
    /// </summary>
    private static bool IsBareTimeOnly(string raw) =>
        !raw.Contains("明天", StringComparison.Ordinal)
        && !raw.Contains("后天", StringComparison.Ordinal)
        && !MonthDayRegex().IsMatch(raw);

    /// <summary>
    /// Checks in a fixed order: 后天, 明天, 今天, a month-day date, then a bare clock time. The first hit
    /// sets day and blanks or removes its text from rest, except the clock case, which leaves rest
    /// whole.
    /// </summary>
    private static bool TryResolveDay(
        string raw,
        DateTimeOffset nowLocal,
        out DateOnly day,
        out string rest)
    {
        rest = raw;
        day = DateOnly.FromDateTime(nowLocal.DateTime);

        if (raw.Contains("后天", StringComparison.Ordinal))
        {
            day = day.AddDays(2);
            rest = raw.Replace("后天", " ", StringComparison.Ordinal);
            return true;
        }

        if (raw.Contains("明天", StringComparison.Ordinal))
        {
            day = day.AddDays(1);
            rest = raw.Replace("明天", " ", StringComparison.Ordinal);
            return true;
        }

        if (raw.Contains("今天", StringComparison.Ordinal))
        {
            rest = raw.Replace("今天", " ", StringComparison.Ordinal);
            return true;
        }

        var md = MonthDayRegex().Match(raw);
        if (md.Success)
        {
            var month = ParseDigits(md.Groups["m"].Value);
            var dayOfMonth = ParseDigits(md.Groups["d"].Value);
            var year = nowLocal.Year;
            try
            {
                // An impossible date such as 2月30日 makes the constructor throw, and the method
                // then reports no day at all.
                day = new DateOnly(year, month, dayOfMonth);
            }
            catch
            {
                return false;
            }

            var today = DateOnly.FromDateTime(nowLocal.DateTime);
            // A date earlier than today moves to next year, e.g. 1月5日 said in March; today's own
            // date stays.
            if (day < today) day = day.AddYears(1);

            rest = raw.Remove(md.Index, md.Length);
            return true;
        }

        // 仅时刻：今天若已过则明天
        if (TryResolveTime(raw, out var h, out var mi, out _))
        {
            var candidate = new DateTimeOffset(
                nowLocal.Year, nowLocal.Month, nowLocal.Day, h, mi, 0, nowLocal.Offset);
            // A bare time at or before now moves to tomorrow, e.g. 7点 said at 08:00 resolves to
            // tomorrow, while 9点 stays today.
            day = candidate <= nowLocal
                ? DateOnly.FromDateTime(nowLocal.AddDays(1).DateTime)
                : DateOnly.FromDateTime(nowLocal.DateTime);
            rest = raw;
            return true;
        }

        return false;
    }

    /// <summary>
    /// The colon form is tried before the 点 form, and rest has only the matched span removed.
    /// </summary>
    private static bool TryResolveTime(string text, out int hour, out int minute, out string rest)
    {
        hour = 0;
        minute = 0;
        rest = text;

        var colon = TimeColonRegex().Match(text);
        if (colon.Success)
        {
            hour = ParseDigits(colon.Groups["h"].Value);
            minute = ParseDigits(colon.Groups["m"].Value);
            ApplyDayPart(text, ref hour);
            if (hour is < 0 or > 23 || minute is < 0 or > 59) return false;
            rest = text.Remove(colon.Index, colon.Length);
            return true;
        }

        var zh = TimeCnRegex().Match(text);
        if (zh.Success)
        {
            hour = ParseDigits(zh.Groups["h"].Value);
            if (zh.Groups["half"].Success)
                minute = 30;
            else if (zh.Groups["m"].Success)
                minute = ParseDigits(zh.Groups["m"].Value);
            else
                minute = 0;
            ApplyDayPart(text, ref hour);
            if (hour is < 0 or > 23 || minute is < 0 or > 59) return false;
            rest = text.Remove(zh.Index, zh.Length);
            return true;
        }

        return false;
    }

    private static void ApplyDayPart(string text, ref int hour)
    {
        if (text.Contains('晚', StringComparison.Ordinal)
            || text.Contains("下午", StringComparison.Ordinal)
            || text.Contains("傍晚", StringComparison.Ordinal))
        {
            // Day-part words anywhere in the text shift hours 1–11 by twelve before the range
            // check. E.g. 晚上8点 becomes 20:00, while 0 and 12 or later stay as given.
            if (hour > 0 && hour < 12) hour += 12;
        }
    }

    /// <summary>
    /// Strips request, daily and day-part words, then noise words, collapses white space and trims
    /// separators. When nothing remains it returns the whole original message, so a body is empty
    /// only for a blank message.
    /// </summary>
    private static string CleanContent(string fragment, string original)
    {
        // 提醒我 and 提醒一下 must go before the shorter 提醒, or their tails 我 and 一下 would stay in the
        // body.
        var s = fragment
            .Replace("提醒我", " ", StringComparison.Ordinal)
            .Replace("提醒一下", " ", StringComparison.Ordinal)
            .Replace("叫我", " ", StringComparison.Ordinal)
            .Replace("提醒", " ", StringComparison.Ordinal)
            .Replace("每天", " ", StringComparison.Ordinal)
            .Replace("每日", " ", StringComparison.Ordinal)
            .Replace("天天", " ", StringComparison.Ordinal)
            .Replace("早上", " ", StringComparison.Ordinal)
            .Replace("上午", " ", StringComparison.Ordinal)
            .Replace("下午", " ", StringComparison.Ordinal)
            .Replace("晚上", " ", StringComparison.Ordinal)
            .Replace("傍晚", " ", StringComparison.Ordinal);

        s = NoiseRegex().Replace(s, " ");
        s = Regex.Replace(s, @"\s+", " ").Trim(' ', ',', '，', '、', ':', '：', '-', '—');
        if (s.Length == 0) return original.Trim();
        return s;
    }

    /// <summary>
    /// Tries the configured id, then an IANA and a Windows name for the same zone, skipping blank,
    /// unknown or invalid ids. It ends with the machine's local zone.
    /// </summary>
    internal static TimeZoneInfo ResolveTimeZone(string? id)
    {
        var candidates = new[]
        {
            id,
            "Asia/Shanghai",
            "China Standard Time",
        };
        foreach (var c in candidates)
        {
            if (string.IsNullOrWhiteSpace(c)) continue;
            try { return TimeZoneInfo.FindSystemTimeZoneById(c); }
            catch (TimeZoneNotFoundException) { }
            catch (InvalidTimeZoneException) { }
        }

        return TimeZoneInfo.Local;
    }

    /// <summary>
    /// Anchored at the start, so a relative phrase counts only when it opens the text, optionally
    /// after a request phrase. The unbounded n means a digit run past int range makes ParseDigits
    /// throw OverflowException.
    /// </summary>
    [GeneratedRegex(@"^(?:提醒我|叫我|提醒一下)?\s*(?<n>\d+)\s*(?<unit>分钟|小时)\s*后\s*(?<rest>.*)$", RegexOptions.CultureInvariant)]
    private static partial Regex RelativeRegex();

    [GeneratedRegex(@"(?<m>\d{1,2})\s*月\s*(?<d>\d{1,2})\s*[日号]?", RegexOptions.CultureInvariant)]
    private static partial Regex MonthDayRegex();

    [GeneratedRegex(@"(?<h>\d{1,2})\s*[:：]\s*(?<m>\d{1,2})", RegexOptions.CultureInvariant)]
    private static partial Regex TimeColonRegex();

    [GeneratedRegex(@"(?<h>\d{1,2})\s*点(?:(?<half>半)|(?<m>\d{1,2})\s*分?)?", RegexOptions.CultureInvariant)]
    private static partial Regex TimeCnRegex();

    /// <summary>八点五十、八点半、十一点、两点十五分 等，归一为阿拉伯数字后再走 TimeCnRegex。</summary>
    [GeneratedRegex(
        @"(?<h>[零〇一二三四五六七八九十两]{1,3})点(?:(?<half>半)|(?<m>[零〇一二三四五六七八九十两]{1,3})分?)?",
        RegexOptions.CultureInvariant)]
    private static partial Regex ChineseClockRegex();

    [GeneratedRegex(@"提醒我|叫我|提醒一下|请|帮我", RegexOptions.CultureInvariant)]
    private static partial Regex NoiseRegex();
}
