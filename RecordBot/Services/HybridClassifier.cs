/*
 * Classifies text and image captions by first running the keyword classifier, whose result is
 * returned directly for commands and serves as the fallback otherwise. Non-command text goes to
 * the Qwen intent client with the configured category names, but only when the LLM is enabled and
 * has an API key. A null LLM answer or any exception falls back to the keyword result. Image
 * captions take the text path, and a landing in the default text category is moved to the default
 * image category.
 */
using Microsoft.Extensions.Options;
using RecordBot.Options;

namespace RecordBot.Services;

/// <summary>
/// On/off 指令仍走本地；群聊文本先 Qwen，失败则用 keyword。
/// </summary>
public sealed class HybridClassifier : IClassifier
{
    private readonly KeywordClassifier _keywords;
    private readonly IQwenIntentClient _qwen;
    private readonly IOptions<RecordBotOptions> _recordOptions;
    private readonly IOptions<LlmOptions> _llmOptions;
    private readonly ILogger<HybridClassifier> _logger;

    public HybridClassifier(
        KeywordClassifier keywords,
        IQwenIntentClient qwen,
        IOptions<RecordBotOptions> recordOptions,
        IOptions<LlmOptions> llmOptions,
        ILogger<HybridClassifier> logger)
    {
        _keywords = keywords;
        _qwen = qwen;
        _recordOptions = recordOptions;
        _llmOptions = llmOptions;
        _logger = logger;
    }

    public async Task<ClassificationResult> ClassifyTextAsync(string text, CancellationToken ct = default)
    {
        var local = _keywords.ClassifyText(text);
        if (local.IsCommand)
        {
            return local;
        }

        // These are the general LLM settings, independent of the Grok image settings.
        if (!_llmOptions.Value.Enabled || string.IsNullOrWhiteSpace(_llmOptions.Value.ApiKey))
        {
            return local;
        }

        try
        {
            var names = _recordOptions.Value.Categories
                .Select(c => c.Name)
                .Where(n => n.Length > 0)
                .ToList();

            // An empty or all-blank category list would give the LLM nothing to choose from, so a
            // single built-in category is offered instead.
            if (names.Count == 0)
            {
                names = new List<string> { "笔记" };
            }

            // Null means the LLM produced no usable classification; control falls through to the
            // keyword result.
            var llm = await _qwen.ParseAsync(text, names, ct);
            if (llm is not null)
            {
                _logger.LogInformation(
                    "LLM classified [{Category}] amount={Amount} content={Content}",
                    llm.Category,
                    llm.Amount,
                    llm.Content);
                return llm;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "LLM classify failed, using keyword fallback");
        }

        return local;
    }

    public async Task<ClassificationResult> ClassifyImageAsync(string? caption, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(caption))
        {
            return _keywords.ClassifyImage(null);
        }

        var parsed = await ClassifyTextAsync(caption, ct);
        if (parsed.IsCommand)
        {
            return parsed;
        }

        // Exact string comparison. For example, a caption the keywords put in the default text
        // category is filed under the default image category, while other categories and commands
        // pass through unchanged.
        if (parsed.Category == _recordOptions.Value.DefaultTextCategory)
        {
            return parsed with { Category = _recordOptions.Value.DefaultImageCategory };
        }

        return parsed;
    }
}
