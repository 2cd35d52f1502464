/*
 * Names the two image generation backends; Qwen is the zero default.
 */
namespace RecordBot.Services;

public enum DrawImageProvider
{
    Qwen = 0,
    Grok = 1
}
