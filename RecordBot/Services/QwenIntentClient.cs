/*
 * Sends a user's message to an OpenAI-compatible chat-completions endpoint and to a native
 * DashScope image-generation endpoint, turning it into a bookkeeping/memo classification, a
 * scheduled reminder, a chat reply or a generated picture. The two parse methods send a fixed
 * system prompt at low temperature and take the model text from choices[0]. They strip code fences
 * and surrounding prose with ExtractJsonObject, deserialize into a private DTO and map it to their
 * result type. ChatAsync builds a time-aware prompt, history and an optional inline image, adds
 * streaming and web-search options from the runtime settings, and retries only on HTTP 429.
 * GenerateImageAsync resolves its own absolute endpoint, applies a clamped timeout and downloads
 * the returned image URL. Each public method reads the API key at call time, so a blank key
 * returns before any request is made.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Options;
using RecordBot.Data;
using RecordBot.Options;

namespace RecordBot.Services;

/// <summary>阿里云百炼 OpenAI 兼容接口。</summary>
public sealed partial class QwenIntentClient : IQwenIntentClient
{
    /// <summary>
    /// The "chat/completions" paths used below are relative, so this client must come with a
    /// BaseAddress set; an absolute Uri (the image endpoint and image download) bypasses it.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Read through .Value on every call rather than cached in the constructor, so each request
    /// uses the key, search and image settings current at that moment.
    /// </summary>
    private readonly IOptions<LlmOptions> _options;
    private readonly IOptions<RecordBotOptions> _recordOptions;
    /// <summary>
    /// Supplies the model name, whether it accepts images and whether it must be called in
    /// streaming mode; all three are read per call in ChatAsync.
    /// </summary>
    private readonly ILlmRuntimeSettings _llmRuntime;
    private readonly ILogger<QwenIntentClient> _logger;

    /// <summary>
    /// Shared by both DTO deserializations; case-insensitive matching lets "Category" or "CATEGORY"
    /// bind as well as the exact JsonPropertyName spellings.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Mirrors the four fields the ParseAsync prompt asks for. Amount is a decimal, so a quoted
    /// number such as "35" fails to deserialize under default settings and ParseAsync returns null
    /// through its catch.
    /// </summary>
    private sealed class LlmIntentDto
    {
        [JsonPropertyName("category")]
        public string? Category { get; set; }

        [JsonPropertyName("content")]
        public string? Content { get; set; }

        [JsonPropertyName("amount")]
        public decimal? Amount { get; set; }

        [JsonPropertyName("dueDate")]
        public string? DueDate { get; set; }
    }

    /// <summary>
    /// Mirrors the ParseReminderAsync prompt fields; if "ok" is missing, Ok stays false and the
    /// result is treated as a failure to pin down a time.
    /// </summary>
    private sealed class LlmReminderDto
    {
        [JsonPropertyName("ok")]
        public bool Ok { get; set; }

        [JsonPropertyName("content")]
        public string? Content { get; set; }

        [JsonPropertyName("fireAt")]
        public string? FireAt { get; set; }

        [JsonPropertyName("recurrence")]
        public string? Recurrence { get; set; }

        [JsonPropertyName("reason")]
        public string? Reason { get; set; }
    }

    public QwenIntentClient(
        HttpClient http,
        IOptions<LlmOptions> options,
        IOptions<RecordBotOptions> recordOptions,
        ILlmRuntimeSettings llmRuntime,
        ILogger<QwenIntentClient> logger)
    {
        _http = http;
        _options = options;
        _recordOptions = recordOptions;
        _llmRuntime = llmRuntime;
        _logger = logger;
    }

    /// <summary>
    /// Returns null when no key is set, on a non-success status, or when the reply cannot be parsed
    /// into a category; exceptions thrown by SendAsync itself are not caught here and reach the
    /// caller.
    /// </summary>
    public async Task<ClassificationResult?> ParseAsync(string text, IReadOnlyList<string> categories, CancellationToken ct = default)
    {
        var opts = _options.Value;
        if (string.IsNullOrWhiteSpace(opts.ApiKey))
            return null;

        // The allowed categories are embedded in the prompt joined by the Chinese enumeration
        // comma, so the model chooses from the same list that the category match further down
        // accepts.
        var catList = string.Join("、", categories);
        var systemPrompt = $"""
            你是个人记账/备忘助手。根据用户一句话，判断意图并抽取字段。
            只输出一个 JSON 对象，不要 Markdown，不要解释。

            可选 category（必须是其一）: {catList}

            字段：
            - category: 上列之一
            - content: 整理后的摘要（去掉「提醒我」等口头语，保留关键信息）
            - amount: 仅当用户明确在说花钱/收款金额时填写数字；日期、时间、门牌号中的数字一律为 null
            - dueDate: 若有明确日期用 YYYY-MM-DD，否则 null

            规则：
            - 「提醒我10月15日还信用卡」→ category=待办, amount=null, dueDate 填该日
            - 「午餐花了35」「支出 咖啡 18」→ category=支出, amount=35或18
            - 纯闲聊/无明确意图 → category=笔记, amount=null
            """;

        // Temperature 0.1 keeps the extraction close to deterministic, unlike the 0.7 used for
        // free chat.
        var body = new
        {
            model = _llmRuntime.EffectiveModel,
            temperature = 0.1,
            messages = new object[]
            {
                new { role = "system", content = systemPrompt },
                new { role = "user", content = text }
            }
        };

        // A fresh request message is built for each call because an HttpRequestMessage cannot be
        // sent twice.
        using var req = new HttpRequestMessage(HttpMethod.Post, "chat/completions");
        req.Content = JsonContent.Create(body);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", opts.ApiKey.Trim());

        // The body is read as a string even on failure so it can be logged, truncated to 500
        // characters.
        using var res = await _http.SendAsync(req, ct);
        var raw = await res.Content.ReadAsStringAsync(ct);
        if (!res.IsSuccessStatusCode)
        {
            _logger.LogWarning("Qwen HTTP {Status}: {Body}", (int)res.StatusCode, Truncate(raw, 500));
            return null;
        }

        try
        {
            // Any missing property along choices[0].message.content, or a non-string content,
            // throws and ends in the catch below with a null result.
            using var doc = JsonDocument.Parse(raw);
            var content = doc.RootElement
                .GetProperty("choices")[0]
                .GetProperty("message")
                .GetProperty("content")
                .GetString();
            if (string.IsNullOrWhiteSpace(content)) return null;

            // The model may wrap its JSON in a fenced block or in prose, so only the outermost
            // {...} span is deserialized.
            var json = ExtractJsonObject(content);
            var parsed = JsonSerializer.Deserialize<LlmIntentDto>(json, JsonOpts);
            if (parsed is null || string.IsNullOrWhiteSpace(parsed.Category)) return null;

            var category = categories.FirstOrDefault(c =>
                               c.Equals(parsed.Category.Trim(), StringComparison.OrdinalIgnoreCase))
                           ?? categories.FirstOrDefault()
                           ?? "笔记";

            // A blank summary falls back to the user's own trimmed text, so the result always has
            // content.
            var summary = string.IsNullOrWhiteSpace(parsed.Content) ? text.Trim() : parsed.Content.Trim();
            // The due date is passed on as the model's trimmed string without checking that it is
            // really YYYY-MM-DD.
            var dueDate = string.IsNullOrWhiteSpace(parsed.DueDate) ? null : parsed.DueDate.Trim();
            return new ClassificationResult(category, summary, parsed.Amount, false, null, dueDate);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to parse Qwen response: {Body}", Truncate(raw, 500));
            return null;
        }
    }

    /// <summary>
    /// Unlike ParseAsync, this distinguishes "model could not find a time", returned as a non-null
    /// result with success false and a reason, from transport or parse failures, which return null.
    /// </summary>
    public async Task<ReminderParseResult?> ParseReminderAsync(
        string text,
        DateTimeOffset nowLocal,
        CancellationToken ct = default)
    {
        var opts = _options.Value;
        if (string.IsNullOrWhiteSpace(opts.ApiKey))
            return null;

        // The current time with its offset is put into the prompt so the model can resolve words
        // such as "tomorrow" against the caller's clock; the invariant culture keeps the digits
        // and separators fixed.
        var nowStr = nowLocal.ToString("yyyy-MM-dd HH:mm:ss zzz", System.Globalization.CultureInfo.InvariantCulture);
        // The $$ raw string makes {{nowStr}} the interpolation hole, so single braces would stay
        // literal text.
        var systemPrompt = $$"""
            你是提醒助手。用户要用微信定时推送一条提醒。
            当前本地时间：{{nowStr}}
            只输出一个 JSON 对象，不要 Markdown，不要解释。

            字段：
            - ok: 能否确定具体提醒时刻（布尔）
            - content: 到点时要告诉用户的内容（去掉「提醒我」等口头语）
            - fireAt: 本地时间，格式 YYYY-MM-DDTHH:mm:ss+08:00；ok=false 时为 null
            - recurrence: "none" 或 "daily"（每天重复）
            - reason: ok=false 时的简短原因

            规则：
            - 「提醒我明天8点50打卡」→ ok=true, content=打卡, fireAt=明天 08:50:00, recurrence=none
            - 「明天六点四十提醒我起床」→ 06:40, recurrence=none
            - 「每天早上八点五十提醒我打卡」→ ok=true, content=打卡, fireAt=下一个 08:50, recurrence=daily
            - 「提醒我明天还信用卡」无具体钟点 → 默认当天 09:00
            - 完全无法推断日期时间 → ok=false
            """;

        var body = new
        {
            model = _llmRuntime.EffectiveModel,
            temperature = 0.1,
            messages = new object[]
            {
                new { role = "system", content = systemPrompt },
                new { role = "user", content = text }
            }
        };

        using var req = new HttpRequestMessage(HttpMethod.Post, "chat/completions");
        req.Content = JsonContent.Create(body);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", opts.ApiKey.Trim());

        using var res = await _http.SendAsync(req, ct);
        var raw = await res.Content.ReadAsStringAsync(ct);
        if (!res.IsSuccessStatusCode)
        {
            _logger.LogWarning("Qwen reminder HTTP {Status}: {Body}", (int)res.StatusCode, Truncate(raw, 500));
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(raw);
            var content = doc.RootElement
                .GetProperty("choices")[0]
                .GetProperty("message")
                .GetProperty("content")
                .GetString();
            if (string.IsNullOrWhiteSpace(content)) return null;

            var json = ExtractJsonObject(content);
            var parsed = JsonSerializer.Deserialize<LlmReminderDto>(json, JsonOpts);
            // A literal "null" JSON body deserializes to null and is treated as a parse failure.
            if (parsed is null) return null;

            // A missing fireAt counts as a refusal even when ok is true. A blank reason is
            // replaced by a built-in hint that shows an example phrasing.
            if (!parsed.Ok || string.IsNullOrWhiteSpace(parsed.FireAt))
                return new ReminderParseResult(false, "", default,
                    string.IsNullOrWhiteSpace(parsed.Reason) ? "没听清几点，可以说：提醒我明天8点50打卡" : parsed.Reason,
                    ReminderRecurrence.None);

            // An unparseable fireAt returns null, not a failure result. A value without an offset
            // is read with the host's local offset, so the prompt asks for an explicit offset.
            if (!DateTimeOffset.TryParse(
                    parsed.FireAt.Trim(),
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AllowWhiteSpaces,
                    out var fireAt))
                return null;

            // Only "daily", in any casing, enables repetition; any other value, including null,
            // means a one-off reminder.
            var rec = string.Equals(parsed.Recurrence, "daily", StringComparison.OrdinalIgnoreCase)
                ? ReminderRecurrence.Daily
                : ReminderRecurrence.None;
            // A blank content still yields a usable reminder text, "提醒".
            var reminderContent = string.IsNullOrWhiteSpace(parsed.Content) ? "提醒" : parsed.Content.Trim();
            return new ReminderParseResult(true, reminderContent, fireAt, null, rec);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to parse Qwen reminder response: {Body}", Truncate(raw, 500));
            return null;
        }
    }

    /// <summary>
    /// 6 MiB (6,291,456 bytes) of raw image data, checked before base64 encoding, which grows the
    /// payload by about a third; it applies both to chat images and to image-generation reference
    /// pictures.
    /// </summary>
    private const int MaxImageBytes = 6 * 1024 * 1024;

    /// <summary>
    /// Never throws for configuration or HTTP problems: the result carries either the reply text or
    /// a user-facing error message, and exactly one of the two is set on every return path.
    /// </summary>
    public async Task<LlmChatResult> ChatAsync(
        string userText,
        IReadOnlyList<(string Role, string Content)> history,
        bool enableSearch,
        byte[]? image = null,
        CancellationToken ct = default)
    {
        var opts = _options.Value;
        if (string.IsNullOrWhiteSpace(opts.ApiKey))
            return new LlmChatResult(null, "未配置千问 API Key。");

        var model = _llmRuntime.EffectiveModel;
        var modelCanVision = _llmRuntime.CanSeeImages;
        var requiresStream = _llmRuntime.RequiresStream;
        // A null or zero-length image counts as no image, so text chat is not blocked by the
        // vision check.
        var hasImage = image is { Length: > 0 };
        if (hasImage && !modelCanVision)
            return new LlmChatResult(null, "当前模型不能看图。请发文字，或在管理页换成 qwen3.5-omni-plus 这类视觉模型。");
        if (hasImage && image!.Length > MaxImageBytes)
            return new LlmChatResult(null, "图片太大，请发一张更小的图。");

        // UTC now is converted to the configured zone, so the date, weekday and time in the prompt
        // are the user's local ones rather than the server's.
        var tz = ReminderParser.ResolveTimeZone(_recordOptions.Value.TimeZoneId);
        var now = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, tz);
        // The zh-CN culture gives a Chinese weekday name; the date label uses year, month and day
        // without zero padding and a 24-hour clock.
        var weekday = now.ToString("dddd", System.Globalization.CultureInfo.GetCultureInfo("zh-CN"));
        var dateLabel = now.ToString("yyyy年M月d日 HH:mm", System.Globalization.CultureInfo.GetCultureInfo("zh-CN"));

        var systemPrompt = $"""
            你是微信里的个人助手，语气简洁友好。
            用中文回答，尽量短句，适合手机聊天阅读。
            不要主动提记账，除非用户问起。
            用户发来图片时，直接根据图片内容回答。
            当前本地时间：{dateLabel}（{weekday}），时区 {tz.Id}。
            回答「今天几号」「星期几」「现在几点」等时，必须以该时间为准，不要猜测或编造。
            """;

        var messages = new List<object>
        {
            new { role = "system", content = systemPrompt }
        };
        // The order is system prompt, then history, then the new user turn. Blank history entries
        // are dropped, and roles are passed through as given.
        foreach (var (role, content) in history)
        {
            if (!string.IsNullOrWhiteSpace(content))
                messages.Add(new { role, content });
        }

        // With an image, the user turn becomes a content array holding an image_url part and a
        // text part. A blank caption is replaced by a default request to describe the picture.
        if (hasImage)
        {
            var prompt = string.IsNullOrWhiteSpace(userText) ? "请看看这张图片，简要说明内容。" : userText;
            var mime = ImageMime(image!);
            // The image is sent inline as a data URL, with a MIME type guessed from its leading
            // bytes.
            var dataUrl = $"data:{mime};base64,{Convert.ToBase64String(image!)}";
            messages.Add(new
            {
                role = "user",
                content = new object[]
                {
                    new { type = "image_url", image_url = new { url = dataUrl } },
                    new { type = "text", text = prompt }
                }
            });
            _logger.LogInformation("Qwen chat with image bytes={Bytes} model={Model}", image!.Length, model);
        }
        else
        {
            messages.Add(new { role = "user", content = userText });
        }

        // A dictionary is used instead of an anonymous object so the optional keys below can be
        // added conditionally; it is serialized again on each retry.
        var body = new Dictionary<string, object?>
        {
            ["model"] = model,
            ["temperature"] = 0.7,
            ["messages"] = messages
        };
        // Models flagged as stream-only are asked for text-only output with usage reporting, and
        // their reply is read as server-sent events.
        if (requiresStream)
        {
            body["stream"] = true;
            body["stream_options"] = new { include_usage = true };
            body["modalities"] = new[] { "text" };
            _logger.LogInformation("Qwen Omni stream model={Model}", model);
        }
        // Search strategy defaults to "turbo". Stream-only models are forced to "agent" unless
        // "agent_max" is configured, and other models are moved from agent or agent_max to
        // "turbo". Example: "max" on a stream model becomes "agent", while "max" on a text model
        // stays "max".
        if (enableSearch)
        {
            body["enable_search"] = true;
            var strategy = string.IsNullOrWhiteSpace(opts.SearchStrategy)
                ? "turbo"
                : opts.SearchStrategy.Trim();
            if (requiresStream)
            {
                // 流式模型：配置为 agent / agent_max 时沿用，否则改用 agent。
                if (!strategy.Equals("agent", StringComparison.OrdinalIgnoreCase)
                    && !strategy.Equals("agent_max", StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogInformation(
                        "Omni online search requires agent strategy (was {Strategy})", strategy);
                    strategy = "agent";
                }
            }
            else if (strategy.Equals("agent", StringComparison.OrdinalIgnoreCase)
                     || strategy.Equals("agent_max", StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning(
                    "SearchStrategy={Strategy} not reliable on Chat Completions for text models; using turbo",
                    strategy);
                strategy = "turbo";
            }

            // forced_search is passed through from configuration unchanged.
            body["search_options"] = new Dictionary<string, object?>
            {
                ["search_strategy"] = strategy,
                ["forced_search"] = opts.ForcedSearch
            };
            _logger.LogInformation(
                "Qwen chat ONLINE strategy={Strategy} forced={Forced} model={Model}",
                strategy, opts.ForcedSearch, model);
        }
        else
        {
            _logger.LogInformation("Qwen chat OFFLINE (no web search) model={Model}", model);
        }

        // Only a 429 status leads to another attempt; every other outcome returns within the same
        // iteration.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, "chat/completions");
            req.Content = JsonContent.Create(body);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", opts.ApiKey.Trim());

            // In streaming mode the call returns once headers arrive so the event body can be read
            // afterwards; otherwise the whole body is buffered first.
            using var res = await _http.SendAsync(
                req,
                requiresStream ? HttpCompletionOption.ResponseHeadersRead : HttpCompletionOption.ResponseContentRead,
                ct);

            // A failed streaming response skips this block and is handled by the same status
            // checks as non-streaming calls.
            if (requiresStream && res.IsSuccessStatusCode)
            {
                var streamed = await ReadStreamTextAsync(res, ct);
                if (!string.IsNullOrWhiteSpace(streamed))
                    return new LlmChatResult(streamed, null);
                _logger.LogWarning("Qwen stream had no text content (search={Search})", enableSearch);
                // An empty online stream is retried once without search. The recursive call passes
                // enableSearch false, so it cannot recurse again.
                if (enableSearch)
                {
                    _logger.LogInformation("Retrying chat OFFLINE after empty online stream");
                    return await ChatAsync(userText, history, false, image, ct);
                }
                return new LlmChatResult(null, "模型返回了空内容。");
            }

            var raw = await res.Content.ReadAsStringAsync(ct);
            if (res.StatusCode == HttpStatusCode.TooManyRequests)
            {
                _logger.LogWarning("Qwen rate limited (attempt {Attempt}/3): {Body}", attempt, Truncate(raw, 300));
                if (attempt < 3)
                {
                    // The back-off grows linearly: 2 seconds after the first 429 and 4 seconds
                    // after the second; a third 429 returns the rate-limit message. Cancelling ct
                    // also cancels the wait.
                    await Task.Delay(TimeSpan.FromSeconds(attempt * 2), ct);
                    continue;
                }
                return new LlmChatResult(null, "千问接口触发限流（429），稍等一会儿再试。");
            }

            if (!res.IsSuccessStatusCode)
            {
                _logger.LogWarning("Qwen chat HTTP {Status}: {Body}", (int)res.StatusCode, Truncate(raw, 500));
                return new LlmChatResult(null, $"千问调用失败 HTTP {(int)res.StatusCode}，请检查 Key/模型额度。");
            }

            try
            {
                using var doc = JsonDocument.Parse(raw);
                // A non-string content, such as an array, makes GetString throw and is reported as
                // a parse failure rather than an empty reply.
                var reply = doc.RootElement
                    .GetProperty("choices")[0]
                    .GetProperty("message")
                    .GetProperty("content")
                    .GetString()
                    ?.Trim();
                if (string.IsNullOrWhiteSpace(reply))
                    return new LlmChatResult(null, "模型返回了空内容。");
                return new LlmChatResult(reply, null);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to parse Qwen chat response");
                return new LlmChatResult(null, "解析模型回复失败。");
            }
        }

        return new LlmChatResult(null, "千问调用失败。");
    }

    /// <summary>
    /// Like ChatAsync, this reports failures through the result's message. When the download fails
    /// after a successful generation, the result can carry a URL with null bytes.
    /// </summary>
    public async Task<LlmImageResult> GenerateImageAsync(
        string prompt,
        byte[]? referenceImage = null,
        CancellationToken ct = default)
    {
        var opts = _options.Value;
        if (string.IsNullOrWhiteSpace(opts.ApiKey))
            return new LlmImageResult(null, null, "未配置千问 API Key。");

        // A null or blank ImageModel stops the call before any request, with a hint naming the
        // setting to fill in.
        var model = opts.ImageModel?.Trim() ?? "";
        if (model.Length == 0)
            return new LlmImageResult(null, null, "未配置文生图模型（Llm:ImageModel）。");

        var text = prompt.Trim();
        if (text.Length == 0)
            return new LlmImageResult(null, null, "请说明要画什么，例如：画图 一只橘猫坐在窗台上");
        // Prompts longer than 2000 UTF-16 characters are cut to their first 2000.
        if (text.Length > 2000)
            text = text[..2000];

        // The size accepts either separator: "1024x768" or "1024X768" becomes "1024*768". A blank
        // setting uses 1328*1328.
        var size = string.IsNullOrWhiteSpace(opts.ImageSize) ? "1328*1328" : opts.ImageSize.Trim();
        size = size.Replace('x', '*').Replace('X', '*');

        var content = new List<object>();
        // The reference image, when present, goes before the text part in the single user message,
        // and is held to the same size limit as chat images.
        if (referenceImage is { Length: > 0 })
        {
            if (referenceImage.Length > MaxImageBytes)
                return new LlmImageResult(null, null, "参考图太大，请发一张更小的图。");
            var mime = ImageMime(referenceImage);
            content.Add(new { image = $"data:{mime};base64,{Convert.ToBase64String(referenceImage)}" });
        }
        content.Add(new { text });

        // This uses the native DashScope shape of input.messages plus parameters, not the
        // chat-completions shape; it requests one image with prompt extension on and the watermark
        // off.
        var body = new Dictionary<string, object?>
        {
            ["model"] = model,
            ["input"] = new
            {
                messages = new object[]
                {
                    new { role = "user", content }
                }
            },
            ["parameters"] = new Dictionary<string, object?>
            {
                ["size"] = size,
                ["n"] = 1,
                ["prompt_extend"] = true,
                ["watermark"] = false
            }
        };

        var endpoint = ResolveDashScopeImageEndpoint(opts.BaseUrl);
        // The configured timeout is clamped to 30–300 seconds: 0 becomes 30 and 600 becomes 300.
        var timeoutSeconds = Math.Clamp(opts.ImageTimeoutSeconds, 30, 300);
        // Linked to ct so that either the caller or the timeout can cancel the send.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));

        _logger.LogInformation(
            "Qwen image gen endpoint={Endpoint} model={Model} size={Size} promptLen={Len} ref={Ref}",
            endpoint, model, size, text.Length, referenceImage is { Length: > 0 });

        using var req = new HttpRequestMessage(HttpMethod.Post, endpoint);
        req.Content = JsonContent.Create(body);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", opts.ApiKey.Trim());

        HttpResponseMessage res;
        try
        {
            // With default completion, the timeout covers sending and buffering the whole
            // response; the later read and the image download use only ct.
            res = await _http.SendAsync(req, timeoutCts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new LlmImageResult(null, null, "生图超时，请稍后再试或换更短的描述。");
        }

        using (res)
        {
            var raw = await res.Content.ReadAsStringAsync(ct);
            if (res.StatusCode == HttpStatusCode.TooManyRequests)
                return new LlmImageResult(null, null, "千问生图触发限流（429），稍等一会儿再试。");
            if (!res.IsSuccessStatusCode)
            {
                _logger.LogWarning("Qwen image HTTP {Status}: {Body}", (int)res.StatusCode, Truncate(raw, 500));
                var err = TryExtractDashScopeError(raw);
                return new LlmImageResult(null, null,
                    string.IsNullOrWhiteSpace(err) ? $"生图失败 HTTP {(int)res.StatusCode}，请检查 ImageModel/额度。" : $"生图失败：{err}");
            }

            try
            {
                using var doc = JsonDocument.Parse(raw);
                // A body can report an error even with HTTP 200; it is treated as one only if it
                // has a "code" property, so a body carrying just a "message" goes on to URL
                // extraction.
                var bizError = TryExtractDashScopeError(raw);
                if (!string.IsNullOrWhiteSpace(bizError) &&
                    doc.RootElement.TryGetProperty("code", out _))
                {
                    _logger.LogWarning("Qwen image business error: {Body}", Truncate(raw, 500));
                    return new LlmImageResult(null, null, $"生图失败：{bizError}");
                }

                var url = ExtractImageUrl(doc.RootElement);
                if (string.IsNullOrWhiteSpace(url))
                {
                    _logger.LogWarning("Qwen image response had no url: {Body}", Truncate(raw, 500));
                    return new LlmImageResult(null, null, "生图成功但未返回图片地址。");
                }

                // A failed or empty download is not an error here, so the caller still gets the
                // URL.
                var bytes = await DownloadGeneratedImageAsync(url, ct);
                return new LlmImageResult(url, bytes, null);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to parse Qwen image response");
                return new LlmImageResult(null, null, "解析生图结果失败。");
            }
        }
    }

    /// <summary>
    /// DashScope 原生多模态文生图。与 Chat 共用同一 ApiKey。
    /// BaseUrl 可配成 compatible-mode/v1 或根域 https://dashscope.aliyuncs.com，都会解析到原生接口。
    /// </summary>
    public static Uri ResolveDashScopeImageEndpoint(string? baseUrl)
    {
        // At most one known suffix is removed. For example, "…/compatible-mode/v1/" loses its
        // trailing slash and then "/compatible-mode/v1", and the native path is appended to what
        // remains. A null or blank base falls back to the public DashScope root.
        var raw = (baseUrl ?? "").Trim().TrimEnd('/');
        if (raw.EndsWith("/compatible-mode/v1", StringComparison.OrdinalIgnoreCase))
            raw = raw[..^"/compatible-mode/v1".Length];
        else if (raw.EndsWith("/compatible-mode", StringComparison.OrdinalIgnoreCase))
            raw = raw[..^"/compatible-mode".Length];
        else if (raw.EndsWith("/api/v1", StringComparison.OrdinalIgnoreCase))
            raw = raw[..^"/api/v1".Length];
        if (string.IsNullOrWhiteSpace(raw))
            raw = "https://dashscope.aliyuncs.com";
        return new Uri(raw.TrimEnd('/') + "/api/v1/services/aigc/multimodal-generation/generation");
    }

    /// <summary>返回阿里云给的错误原文（HTTP 200 内 code=... message=...），否则 null。</summary>
    private static string? TryExtractDashScopeError(string raw)
    {
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            string? code = null;
            string? message = null;
            if (root.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String)
                code = c.GetString();
            if (root.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String)
                message = m.GetString();
            // Returns "code: message" when both are present, and only the one that is present
            // otherwise; a body that is not JSON gives null instead of throwing.
            if (string.IsNullOrWhiteSpace(code) && string.IsNullOrWhiteSpace(message))
                return null;
            if (string.IsNullOrWhiteSpace(code))
                return message;
            if (string.IsNullOrWhiteSpace(message))
                return code;
            return $"{code}: {message}";
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? ExtractImageUrl(JsonElement root)
    {
        // Two response shapes are accepted: an OpenAI-style data[0].url is tried first, then the
        // native output.choices[0].message.content[].image.
        if (root.TryGetProperty("data", out var data) &&
            data.ValueKind == JsonValueKind.Array && data.GetArrayLength() > 0)
        {
            var first = data[0];
            if (first.TryGetProperty("url", out var urlEl) &&
                !string.IsNullOrWhiteSpace(urlEl.GetString()))
                return urlEl.GetString();
        }

        // output.choices[0].message.content[].image
        if (root.TryGetProperty("output", out var output) &&
            output.TryGetProperty("choices", out var choices) &&
            choices.ValueKind == JsonValueKind.Array && choices.GetArrayLength() > 0)
        {
            var choice = choices[0];
            if (choice.TryGetProperty("message", out var message) &&
                message.TryGetProperty("content", out var content) &&
                content.ValueKind == JsonValueKind.Array)
            {
                // The first content part with a non-blank "image" string wins; text parts in the
                // same array are skipped.
                foreach (var part in content.EnumerateArray())
                {
                    if (part.TryGetProperty("image", out var img))
                    {
                        var u = img.GetString();
                        if (!string.IsNullOrWhiteSpace(u))
                            return u;
                    }
                }
            }
        }

        return null;
    }

    private async Task<byte[]?> DownloadGeneratedImageAsync(string url, CancellationToken ct)
    {
        try
        {
            // A relative or malformed URL is logged and skipped instead of being sent against the
            // client's BaseAddress.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                _logger.LogWarning("Generated image url is not absolute: {Url}", Truncate(url, 120));
                return null;
            }

            using var req = new HttpRequestMessage(HttpMethod.Get, uri);
            req.Headers.TryAddWithoutValidation("User-Agent", "RecordBot/1.0 (+https://dashscope.aliyuncs.com)");
            // Failures of every kind, including exceptions, end as null so image generation still
            // returns its URL.
            using var res = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!res.IsSuccessStatusCode)
            {
                _logger.LogWarning("Download generated image HTTP {Status}", (int)res.StatusCode);
                return null;
            }
            var bytes = await res.Content.ReadAsByteArrayAsync(ct);
            _logger.LogInformation("Downloaded generated image bytes={Bytes}", bytes.Length);
            // An empty body is reported as null rather than as a zero-length image.
            return bytes.Length == 0 ? null : bytes;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to download generated image");
            return null;
        }
    }

    /// <summary>
    /// 同时兼容整段 JSON 与 SSE 两种返回；没有正文时退回使用思考内容。
    /// </summary>
    private async Task<string> ReadStreamTextAsync(HttpResponseMessage res, CancellationToken ct)
    {
        // The whole body is read before parsing, so the reply is assembled only after the stream
        // has finished.
        var raw = await res.Content.ReadAsStringAsync(ct);
        if (string.IsNullOrWhiteSpace(raw))
            return "";

        var trimmed = raw.TrimStart();
        // A body starting with '{' is a single non-streamed JSON reply; in that path
        // reasoning-only text is not used as a fallback.
        if (trimmed.StartsWith('{'))
        {
            var one = ExtractAssistantText(trimmed);
            if (!string.IsNullOrWhiteSpace(one))
                return one;
            _logger.LogWarning("Qwen non-SSE body had no text: {Body}", Truncate(raw, 500));
            return "";
        }

        var answer = new StringBuilder();
        var reasoning = new StringBuilder();
        var sawData = false;
        using var reader = new StringReader(raw);
        while (await reader.ReadLineAsync(ct) is { } line)
        {
            // Only "data:" lines carry payloads; event names, comments and blank separator lines
            // are ignored.
            if (!line.StartsWith("data:", StringComparison.Ordinal))
                continue;
            var payload = line["data:".Length..].Trim();
            // The "[DONE]" terminator and empty payloads are skipped and do not count as data for
            // the diagnostic log below.
            if (payload.Length == 0 || payload == "[DONE]")
                continue;
            sawData = true;
            try
            {
                using var doc = JsonDocument.Parse(payload);
                if (!doc.RootElement.TryGetProperty("choices", out var choices) ||
                    choices.ValueKind != JsonValueKind.Array ||
                    choices.GetArrayLength() == 0)
                    continue;

                // Chunks are read from choices[0] only. Both delta and message are checked, so a
                // provider that repeats the full message in a chunk adds its text as well.
                var node = choices[0];
                if (node.TryGetProperty("delta", out var deltaEl))
                    AppendDeltaText(deltaEl, answer, reasoning);
                if (node.TryGetProperty("message", out var msgEl))
                    AppendDeltaText(msgEl, answer, reasoning);
            }
            catch (JsonException)
            {
                /* ignore */
            }
        }

        // Answer text takes precedence. Example: chunks with content "Hel" and "lo" give "Hello",
        // and reasoning deltas are then ignored.
        if (answer.Length > 0)
            return answer.ToString().Trim();
        if (reasoning.Length > 0)
        {
            _logger.LogInformation("Qwen stream had reasoning only, using that as the reply");
            return reasoning.ToString().Trim();
        }

        if (!sawData)
            _logger.LogWarning("Qwen stream had no data lines: {Body}", Truncate(raw, 500));
        else
            _logger.LogWarning("Qwen stream content empty. sample={Body}", Truncate(raw, 500));
        return "";
    }

    private static void AppendDeltaText(JsonElement node, StringBuilder answer, StringBuilder reasoning)
    {
        // Visible text goes to the answer; reasoning_content goes to a separate buffer used only
        // when no answer text arrives.
        if (node.TryGetProperty("content", out var content))
            AppendContent(content, answer);

        if (node.TryGetProperty("reasoning_content", out var r) &&
            r.ValueKind == JsonValueKind.String)
        {
            var t = r.GetString();
            if (!string.IsNullOrEmpty(t))
                reasoning.Append(t);
        }

        // An audio transcript counts as answer text, so a reply that arrives only as audio still
        // produces a text reply.
        if (node.TryGetProperty("audio", out var audio) && audio.ValueKind == JsonValueKind.Object &&
            audio.TryGetProperty("transcript", out var tr) && tr.ValueKind == JsonValueKind.String)
        {
            var t = tr.GetString();
            if (!string.IsNullOrEmpty(t))
                answer.Append(t);
        }
    }

    private static void AppendContent(JsonElement content, StringBuilder answer)
    {
        // Content may be a plain string or an array of parts; any other JSON kind adds nothing.
        if (content.ValueKind == JsonValueKind.String)
        {
            var t = content.GetString();
            if (!string.IsNullOrEmpty(t))
                answer.Append(t);
            return;
        }

        if (content.ValueKind != JsonValueKind.Array)
            return;

        // Array parts may be bare strings or objects with a string "text" field; other objects,
        // such as image parts, are skipped.
        foreach (var part in content.EnumerateArray())
        {
            if (part.ValueKind == JsonValueKind.String)
            {
                var t = part.GetString();
                if (!string.IsNullOrEmpty(t))
                    answer.Append(t);
                continue;
            }

            if (part.ValueKind == JsonValueKind.Object &&
                part.TryGetProperty("text", out var textEl) &&
                textEl.ValueKind == JsonValueKind.String)
            {
                var t = textEl.GetString();
                if (!string.IsNullOrEmpty(t))
                    answer.Append(t);
            }
        }
    }

    private static string ExtractAssistantText(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("choices", out var choices) ||
                choices.GetArrayLength() == 0)
                return "";
            var node = choices[0];
            var answer = new StringBuilder();
            var reasoning = new StringBuilder();
            // The message is read before the delta, so answer text comes out in that order;
            // reasoning is collected but not returned.
            if (node.TryGetProperty("message", out var msg))
                AppendDeltaText(msg, answer, reasoning);
            if (node.TryGetProperty("delta", out var delta))
                AppendDeltaText(delta, answer, reasoning);
            return answer.ToString().Trim();
        }
        catch (JsonException)
        {
            return "";
        }
    }

    /// <summary>按字节嗅探 MIME，给千问图像 data URL 用。</summary>
    private static string ImageMime(byte[] bytes)
    {
        // Matches the standard leading signatures of PNG, JPEG, WebP (RIFF container with a WEBP
        // tag) and GIF; the length guards keep indexing within the array.
        if (bytes.Length >= 8 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47)
            return "image/png";
        if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8)
            return "image/jpeg";
        if (bytes.Length >= 12 && bytes[0] == 'R' && bytes[1] == 'I' && bytes[2] == 'F' && bytes[3] == 'F'
            && bytes[8] == 'W' && bytes[9] == 'E' && bytes[10] == 'B' && bytes[11] == 'P')
            return "image/webp";
        if (bytes.Length >= 4 && bytes[0] == 'G' && bytes[1] == 'I' && bytes[2] == 'F')
            return "image/gif";
        // Unrecognised data is labelled JPEG instead of being rejected.
        return "image/jpeg";
    }

    private static string ExtractJsonObject(string content)
    {
        // The fenced block is only looked for when the text starts with a fence; otherwise the
        // brace scan below does all the work.
        var s = content.Trim();
        if (s.StartsWith("```", StringComparison.Ordinal))
        {
            var m = FenceRegex().Match(s);
            if (m.Success)
                s = m.Groups[1].Value.Trim();
        }

        // Keeps the span from the first '{' to the last '}'. Example: "Sure: {\"a\":1} done"
        // becomes {"a":1}. Without a brace pair the trimmed text is returned, and deserializing it
        // then fails in the caller's catch.
        var first = s.IndexOf('{');
        var last = s.LastIndexOf('}');
        if (first >= 0 && last > first)
            return s[first..(last + 1)];
        return s;
    }

    /// <summary>
    /// Used to keep logged bodies short: an 800-character body with max 500 becomes its first 500
    /// characters plus "...".
    /// </summary>
    private static string Truncate(string s, int max) =>
        s.Length <= max ? s : s[..max] + "...";

    /// <summary>
    /// Matches lazily, so only the first fenced block is taken; the "json" language tag is optional
    /// and matched case-insensitively.
    /// </summary>
    [GeneratedRegex(@"```(?:json)?\s*([\s\S]*?)```", RegexOptions.IgnoreCase)]
    private static partial Regex FenceRegex();
}
