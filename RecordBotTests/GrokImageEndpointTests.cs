/*
 * Tests two static helpers of GrokImageClient. ResolveImagesEndpoint appends images/generations to
 * the base URL, or images/edits when the edits flag is set. BuildRequestBody turns the options,
 * model and prompt into a key-value body that gains an image entry only when reference bytes are
 * passed.
 */
using RecordBot.Options;
using RecordBot.Services;
using Xunit;

namespace RecordBot.Tests;

public class GrokImageEndpointTests
{
    /// <summary>
    /// A trailing slash on the base must not double the separator, and an empty base falls back to
    /// a built-in gateway host instead of failing.
    /// </summary>
    [Theory]
    [InlineData(
        "https://jalvolia.xyz/v1",
        false,
        "https://jalvolia.xyz/v1/images/generations")]
    [InlineData(
        "https://jalvolia.xyz/v1/",
        false,
        "https://jalvolia.xyz/v1/images/generations")]
    [InlineData(
        "https://jalvolia.xyz/v1",
        true,
        "https://jalvolia.xyz/v1/images/edits")]
    [InlineData(
        "",
        false,
        "https://image-gateway.example/v1/images/generations")]
    public void ResolveImagesEndpoint_Works(string baseUrl, bool edits, string expected)
    {
        var uri = GrokImageClient.ResolveImagesEndpoint(baseUrl, edits);
        Assert.Equal(expected, uri.ToString());
    }

    [Fact]
    public void BuildRequestBody_IncludesAspectAndResolution()
    {
        var options = new GrokImageOptions
        {
            AspectRatio = "9:16",
            Resolution = "2k"
        };
        // A null reference means a plain generation, so the body must carry no image key.
        var body = GrokImageClient.BuildRequestBody(options, "grok-imagine-image-2.0", "一只猫", null);
        Assert.Equal("grok-imagine-image-2.0", body["model"]);
        Assert.Equal("一只猫", body["prompt"]);
        Assert.Equal("9:16", body["aspect_ratio"]);
        Assert.Equal("2k", body["resolution"]);
        Assert.False(body.ContainsKey("image"));
    }

    [Fact]
    public void BuildRequestBody_WithReference_AddsImage()
    {
        var options = new GrokImageOptions
        {
            AspectRatio = "auto",
            Resolution = "1k"
        };
        // Any non-null byte array counts as a reference image; the test checks only that the key
        // exists, not how the bytes are encoded.
        var png = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 };
        var body = GrokImageClient.BuildRequestBody(options, "grok-imagine-image-quality", "改成水彩", png);
        Assert.True(body.ContainsKey("image"));
        Assert.Equal("auto", body["aspect_ratio"]);
    }
}
