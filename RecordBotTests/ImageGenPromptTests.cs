/*
 * Covers ImageGenPrompt's two trigger extractors. TryExtract recognises the drawing phrases used
 * for the Qwen image path, and TryExtractGrok recognises only 绘图 and grok imagine. Both return the
 * text after the trigger, or null when no trigger matches, an empty string for a bare trigger, and
 * they keep the later lines of a multi-line prompt.
 */
using RecordBot.Options;
using RecordBot.Services;
using Xunit;

namespace RecordBot.Tests;

public class ImageGenPromptTests
{
    /// <summary>
    /// A space or a full-width colon after the trigger is dropped, and 帮我画 and 画一张 strip their
    /// lead-in words too, so 画一张水彩风景 leaves 水彩风景.
    /// </summary>
    [Theory]
    [InlineData("画图 一只橘猫", "一只橘猫")]
    [InlineData("画图：赛博朋克城市", "赛博朋克城市")]
    [InlineData("画一张水彩风景", "水彩风景")]
    [InlineData("生成图片 海边日落", "海边日落")]
    [InlineData("帮我画一只狗", "一只狗")]
    [InlineData("draw an image a red balloon", "a red balloon")]
    [InlineData("画图", "")]
    public void TryExtract_Works(string input, string expected)
    {
        var p = ImageGenPrompt.TryExtract(input);
        Assert.Equal(expected, p);
    }

    [Theory]
    [InlineData("今天天气怎么样")]
    [InlineData("随便记一笔")]
    [InlineData("提醒我明天开会")]
    public void TryExtract_NonDraw_ReturnsNull(string input)
    {
        Assert.Null(ImageGenPrompt.TryExtract(input));
    }

    [Fact]
    public void TryExtract_MultilinePrompt_Works()
    {
        var input = "画图 古老丛林深处，扭曲的巨树。\n风格：暗黑奇幻、细节丰富。\n光影压抑。";
        var prompt = ImageGenPrompt.TryExtract(input);
        Assert.NotNull(prompt);
        Assert.Contains("古老丛林深处", prompt);
        Assert.Contains("风格：暗黑奇幻", prompt);
        Assert.Contains("光影压抑", prompt);
    }

    [Theory]
    [InlineData("绘图 一只橘猫", "一只橘猫")]
    [InlineData("绘图：赛博朋克城市", "赛博朋克城市")]
    [InlineData("绘图", "")]
    [InlineData("grok imagine a red balloon", "a red balloon")]
    public void TryExtractGrok_Works(string input, string expected)
    {
        Assert.Equal(expected, ImageGenPrompt.TryExtractGrok(input));
    }

    /// <summary>
    /// The extractors must not overlap: a Qwen trigger such as 画图 yields null here, so each trigger
    /// belongs to one extractor only.
    /// </summary>
    [Theory]
    [InlineData("画图 一只橘猫")]
    [InlineData("生成图片 海边日落")]
    [InlineData("今天天气怎么样")]
    public void TryExtractGrok_DoesNotMatchQwenTriggers(string input)
    {
        Assert.Null(ImageGenPrompt.TryExtractGrok(input));
    }

    [Fact]
    public void TryExtractGrok_MultilinePrompt_Works()
    {
        var input = "绘图 古老丛林深处，扭曲的巨树。\n风格：暗黑奇幻。";
        var prompt = ImageGenPrompt.TryExtractGrok(input);
        Assert.NotNull(prompt);
        Assert.Contains("古老丛林深处", prompt);
        Assert.Contains("风格：暗黑奇幻", prompt);
    }
}
