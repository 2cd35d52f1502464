using System.Text.RegularExpressions;

namespace RecordBot;

/// <summary>
/// 用 .NET 正则源生成器预编译的正则。
/// 源生成器会在编译期为每个 [GeneratedRegex] 声明生成一份高性能实现。
/// </summary>
public static partial class Regexes
{
    /// <summary>今天/昨日/昨天/本周/上周 的周期词（可带"的"）。</summary>
    [GeneratedRegex(@"^(?<period>今天|昨日|昨天|本周|上周)(?:的)?(?<rest>.*)$", RegexOptions.CultureInvariant)]
    public static partial Regex RelativeDayRegex();

    /// <summary>延期(待办) 123 2026-05-01</summary>
    [GeneratedRegex(@"^延期(?:待办)?\s*(?<id>\d+)\s+(?<when>.+)$", RegexOptions.CultureInvariant)]
    public static partial Regex PostponeTaskRegex();

    /// <summary>剥去可能的 ```json ... ``` 包裹。</summary>
    [GeneratedRegex(@"```(?:json)?\s*([\s\S]*?)```", RegexOptions.IgnoreCase)]
    public static partial Regex CodeFenceRegex();

    /// <summary>N分钟/小时 后 提醒...</summary>
    [GeneratedRegex(@"^(?:提醒我|叫我|提醒一下)?\s*(?<n>\d+)\s*(?<unit>分钟|小时)\s*后\s*(?<rest>.*)$", RegexOptions.CultureInvariant)]
    public static partial Regex ReminderInMinutesRegex();

    /// <summary>月日 (X月Y号/日)，例如 "5月1号"</summary>
    [GeneratedRegex(@"(?<m>\d{1,2})\s*月\s*(?<d>\d{1,2})\s*[日号]?", RegexOptions.CultureInvariant)]
    public static partial Regex MonthDayRegex();

    /// <summary>HH:MM</summary>
    [GeneratedRegex(@"(?<h>\d{1,2})\s*[:：]\s*(?<m>\d{1,2})", RegexOptions.CultureInvariant)]
    public static partial Regex TimeOfDayRegex();
}
