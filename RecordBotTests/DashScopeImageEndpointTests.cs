/*
 * Checks that QwenIntentClient.ResolveDashScopeImageEndpoint maps a chat base URL to the
 * multimodal generation endpoint on the same host. The compatible-mode path, with or without a
 * trailing slash, and an api/v1 base all give one URL, and an empty base falls back to the default
 * host.
 */
using RecordBot.Options;
using RecordBot.Services;
using Xunit;

namespace RecordBot.Tests;

public class DashScopeImageEndpointTests
{
    [Theory]
    [InlineData("https://dashscope.aliyuncs.com/compatible-mode/v1", "https://dashscope.aliyuncs.com/api/v1/services/aigc/multimodal-generation/generation")]
    [InlineData("https://dashscope.aliyuncs.com/compatible-mode/v1/", "https://dashscope.aliyuncs.com/api/v1/services/aigc/multimodal-generation/generation")]
    [InlineData("https://dashscope.aliyuncs.com/api/v1", "https://dashscope.aliyuncs.com/api/v1/services/aigc/multimodal-generation/generation")]
    [InlineData("", "https://dashscope.aliyuncs.com/api/v1/services/aigc/multimodal-generation/generation")]
    public void ResolveDashScopeImageEndpoint_FromChatBaseUrl(string baseUrl, string expected)
    {
        var uri = QwenIntentClient.ResolveDashScopeImageEndpoint(baseUrl);
        Assert.Equal(expected, uri.ToString());
    }
}
