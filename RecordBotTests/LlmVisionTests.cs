/*
 * Checks the LlmOptions flags derived from the model name: an omni model both sees images and
 * needs streaming, a vl model only sees images, and plain text models need neither.
 */
using RecordBot.Options;
using Xunit;

namespace RecordBot.Tests;

public class LlmVisionTests
{
    [Theory]
    [InlineData("qwen3.5-omni-plus", true, true)]
    [InlineData("qwen-vl-plus", true, false)]
    [InlineData("qwen3.8-max", false, false)]
    [InlineData("qwen-plus", false, false)]
    public void ModelFlags(string model, bool vision, bool stream)
    {
        var llm = new LlmOptions { Model = model };
        Assert.Equal(vision, llm.CanSeeImages);
        Assert.Equal(stream, llm.RequiresStream);
    }
}
