/*
 * Detects drawing commands by matching a keyword prefix at the start of the trimmed message and
 * returns the remainder, trimmed, as the prompt. Null means no match; an empty string means the
 * keyword was present with nothing after it. Singleline lets the prompt span lines, and
 * IgnorePatternWhitespace means whitespace in the patterns must be written as \s.
 */
using System.Text.RegularExpressions;

namespace RecordBot.Services;

/// <summary>识别群内「画图 …」类指令，提取文生图提示词。</summary>
public static partial class ImageGenPrompt
{
    [GeneratedRegex(
        @"^(?:绘图|grok\s*画图|grok\s*imagine)" +
        @"\s*[:：]?\s*(?<prompt>.*)$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant)]
    private static partial Regex GrokDrawRegex();

    [GeneratedRegex(
        @"^(?:画图|文生图|生成图片|生成一张图|来张图|" +
        @"画一张|画个|画一幅|" +
        @"帮我画(?:一张|个|一幅)?|" +
        @"draw(?:\s+an?)?\s+image|imagine|generate\s+image" +
        @")" +
        @"\s*[:：]?\s*(?<prompt>.*)$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant)]
    private static partial Regex DrawRegex();

    public static string? TryExtract(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var t = text.Trim();
        var m = DrawRegex().Match(t);
        if (!m.Success)
        {
            return null;
        }

        return m.Groups["prompt"].Value.Trim();
    }

    public static string? TryExtractGrok(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var t = text.Trim();
        var m = GrokDrawRegex().Match(t);
        if (!m.Success)
        {
            return null;
        }

        return m.Groups["prompt"].Value.Trim();
    }

    /// <summary>
    /// True even for a bare keyword with no prompt, e.g. 画图 alone yields "" and still counts as a
    /// draw command.
    /// </summary>
    public static bool IsDrawCommand(string? text) => TryExtract(text) is not null;

    public static bool IsGrokDrawCommand(string? text) => TryExtractGrok(text) is not null;
}
