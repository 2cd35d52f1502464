/*
 * Sends text-to-image and image-edit requests to a Grok images API and turns the outcome into an
 * LlmImageResult carrying image bytes and/or a URL, or a user-facing error message.
 * GenerateImageAsync validates the options and the prompt, builds the JSON body with
 * BuildRequestBody, picks the generations or edits path with ResolveImagesEndpoint and posts under
 * a clamped timeout. It then reads errors with TryExtractError and the image with
 * ExtractImagePayload, downloading by URL when no inline base64 came back. Validation, HTTP and
 * parse failures come back as messages; send exceptions other than the timeout propagate.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Options;
using RecordBot.Options;

namespace RecordBot.Services;

/// <summary>Grok 图片生成（OpenAI 兼容 /v1/images/generations 与 /v1/images/edits）。</summary>
public sealed class GrokImageClient : IGrokImageClient
{
    /// <summary>
    /// Cap on the raw reference image, 10 × 1024 × 1024 = 10,485,760 bytes, checked before base64
    /// encoding, which makes the request body about a third larger.
    /// </summary>
    private const int MaxImageBytes = 10 * 1024 * 1024;

    private readonly HttpClient _http;
    private readonly IOptions<LlmOptions> _options;
    private readonly ILogger<GrokImageClient> _logger;

    public GrokImageClient(HttpClient http, IOptions<LlmOptions> options, ILogger<GrokImageClient> logger)
    {
        _http = http;
        _options = options;
        _logger = logger;
    }

    public async Task<LlmImageResult> GenerateImageAsync(string prompt, byte[]? referenceImage = null, CancellationToken ct = default)
    {
        var grok = _options.Value.GrokImage ?? new GrokImageOptions();
        if (!grok.Enabled)
        {
            return new LlmImageResult(null, null, "Grok 绘图未启用（Llm:GrokImage:Enabled）。");
        }

        if (string.IsNullOrWhiteSpace(grok.ApiKey))
        {
            return new LlmImageResult(null, null, "未配置 Grok 绘图 API Key（Llm:GrokImage:ApiKey）。");
        }

        var model = grok.ImageModel?.Trim() ?? "";
        if (model.Length == 0)
        {
            return new LlmImageResult(null, null, "未配置 Grok 绘图模型（Llm:GrokImage:ImageModel）。");
        }

        var trimmed = prompt.Trim();
        if (trimmed.Length == 0)
        {
            return new LlmImageResult(null, null, "请说明要画什么，例如：绘图 一只橘猫坐在窗台上");
        }

        // Long prompts are cut, not rejected: a 2500-character prompt is sent as its first 2000
        // UTF-16 characters.
        if (trimmed.Length > 2000)
        {
            trimmed = trimmed[..2000];
        }

        // Any non-empty reference image switches to edit mode, meaning the edits endpoint and an
        // image field in the body; null or an empty array means plain generation.
        var isEdit = referenceImage is { Length: > 0 };
        if (isEdit && referenceImage!.Length > MaxImageBytes)
        {
            return new LlmImageResult(null, null, "参考图太大，请发一张更小的图。");
        }

        var body = BuildRequestBody(grok, model, trimmed, referenceImage);
        var endpoint = ResolveImagesEndpoint(grok.BaseUrl, isEdit);
        // The configured timeout is clamped to 30–300 seconds, so 0 becomes 30 and 600 becomes
        // 300; it is linked to the caller's token, so either one cancels the send.
        var timeoutSeconds = Math.Clamp(grok.ImageTimeoutSeconds, 30, 300);
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        timeoutCts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
        _logger.LogInformation("Grok image gen endpoint={Endpoint} model={Model} promptLen={Len} ref={Ref}",
            endpoint, model, trimmed.Length, isEdit);

        using var req = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = JsonContent.Create(body)
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", grok.ApiKey.Trim());

        HttpResponseMessage res;
        try
        {
            // The catch filter separates the two cancellations. If the caller's token fired, the
            // exception propagates; otherwise the timeout fired and a timeout message is returned.
            res = await _http.SendAsync(req, timeoutCts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new LlmImageResult(null, null, "Grok 生图超时，请稍后再试或换更短的描述。");
        }

        using (res)
        {
            var raw = await res.Content.ReadAsStringAsync(ct);

            // Checked before the generic failure branch so a 429 gets its own message; it is not
            // logged.
            if (res.StatusCode == HttpStatusCode.TooManyRequests)
            {
                return new LlmImageResult(null, null, "Grok 生图触发限流（429），稍等一会儿再试。");
            }

            if (!res.IsSuccessStatusCode)
            {
                _logger.LogWarning("Grok image HTTP {Status}: {Body}", (int)res.StatusCode, Truncate(raw));
                // TryExtractError returns null for non-JSON bodies such as HTML error pages, which
                // selects the generic message with the status code.
                var apiMsg = TryExtractError(raw);
                return new LlmImageResult(null, null, string.IsNullOrWhiteSpace(apiMsg)
                    ? $"Grok 生图失败 HTTP {(int)res.StatusCode}，请检查模型/额度。"
                    : "Grok 生图失败：" + apiMsg);
            }

            try
            {
                using var doc = JsonDocument.Parse(raw);

                // 部分网关在 HTTP 200 里返回业务错误
                var apiError = TryExtractError(raw);
                // An error-looking body fails the call only when it has an error property, or has
                // a code and no image data. For example, a body with code and message plus
                // data[0].url still goes on to image extraction.
                if (!string.IsNullOrWhiteSpace(apiError) &&
                    (doc.RootElement.TryGetProperty("error", out _) || doc.RootElement.TryGetProperty("code", out _)))
                {
                    if (doc.RootElement.TryGetProperty("error", out _)
                        || !HasAnyImagePayload(doc.RootElement))
                    {
                        _logger.LogWarning("Grok image business error: {Body}", Truncate(raw));
                        return new LlmImageResult(null, null, "Grok 生图失败：" + apiError);
                    }
                }

                // Inline bytes win over a URL; the URL, possibly null, is passed along unchanged.
                var (url, inlineImage) = ExtractImagePayload(doc.RootElement);
                if (inlineImage is { Length: > 0 })
                {
                    return new LlmImageResult(url, inlineImage, null);
                }

                if (!string.IsNullOrWhiteSpace(url))
                {
                    // A failed download gives null bytes but still a result with no error message,
                    // carrying only the URL, so callers must handle a URL-only result.
                    var downloaded = await DownloadGeneratedImageAsync(url, ct);
                    return new LlmImageResult(url, downloaded, null);
                }

                _logger.LogWarning("Grok image response had no image: {Body}", Truncate(raw));
                return new LlmImageResult(null, null, "Grok 生图成功但未返回图片（可能已扣费，请换提示词重试）。");
            }
            catch (Exception ex)
            {
                // Reached on malformed JSON or any other exception while reading the payload; the
                // download helper catches its own errors.
                _logger.LogWarning(ex, "Failed to parse Grok image response");
                return new LlmImageResult(null, null, "解析 Grok 生图结果失败。");
            }
        }
    }

    /// <summary>组装 images 请求体。</summary>
    public static Dictionary<string, object?> BuildRequestBody(GrokImageOptions grok, string model, string prompt, byte[]? referenceImage)
    {
        // n is fixed at 1 and a URL is requested, yet ExtractImagePayload also accepts b64_json,
        // so either response shape works.
        var body = new Dictionary<string, object?>
        {
            ["model"] = model,
            ["prompt"] = prompt,
            ["n"] = 1,
            ["response_format"] = "url"
        };

        // A blank aspect ratio omits the field, and auto in any letter case is sent as lowercase
        // auto. Anything else passes through as written, e.g. 16:9.
        var aspect = grok.AspectRatio?.Trim();
        if (!string.IsNullOrWhiteSpace(aspect) && !aspect.Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            body["aspect_ratio"] = aspect;
        }
        else if (!string.IsNullOrWhiteSpace(aspect))
        {
            body["aspect_ratio"] = "auto";
        }

        var resolution = grok.Resolution?.Trim();
        if (!string.IsNullOrWhiteSpace(resolution))
        {
            body["resolution"] = resolution.ToLowerInvariant();
        }

        // Resolution is lowercased, so 2K is sent as 2k. A size written with an asterisk is
        // normalised, so 1024*1024 becomes 1024x1024, and all three fields can be sent together.
        var size = grok.ImageSize?.Trim();
        if (!string.IsNullOrWhiteSpace(size))
        {
            // OpenAI 风格 size=1024x1024；Grok 也可用 aspect_ratio+resolution
            body["size"] = size.Replace('*', 'x');
        }

        if (referenceImage is { Length: > 0 })
        {
            // The sniffed MIME type goes into the data URL prefix, because the bytes arrive
            // without a declared format.
            var mime = ImageMime(referenceImage);
            var dataUrl = "data:" + mime + ";base64," + Convert.ToBase64String(referenceImage);
            // xAI 同 model 图生图：传 image.url（base64 data URL）
            body["image"] = new Dictionary<string, object?> { ["url"] = dataUrl };
        }

        return body;
    }

    /// <summary>
    /// A blank base falls back to a built-in default, and trailing slashes are removed. A base that
    /// already ends in an images path is cut back before the path is appended, e.g.
    /// …/v1/images/generations/ with edits=true gives …/v1/images/edits.
    /// </summary>
    public static Uri ResolveImagesEndpoint(string? baseUrl, bool edits)
    {
        var trimmed = (baseUrl ?? "").Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            trimmed = "https://image-gateway.example/v1";
        }

        if (trimmed.EndsWith("/images/generations", StringComparison.OrdinalIgnoreCase) ||
            trimmed.EndsWith("/images/edits", StringComparison.OrdinalIgnoreCase))
        {
            // 误配成完整端点时退回到 /v1 再拼路径
            var idx = trimmed.LastIndexOf("/images/", StringComparison.OrdinalIgnoreCase);
            trimmed = idx > 0 ? trimmed[..idx] : trimmed;
        }

        var path = edits ? "/images/edits" : "/images/generations";
        return new Uri(trimmed + path);
    }

    /// <summary>
    /// Lets a body that has a code but real image data through the business-error check.
    /// </summary>
    private static bool HasAnyImagePayload(JsonElement root)
    {
        var (url, img) = ExtractImagePayload(root);
        return !string.IsNullOrWhiteSpace(url) || (img is { Length: > 0 });
    }

    /// <summary>
    /// Reads only data[0], and returns (null, null) when data is missing, not an array or empty.
    /// Decoded b64_json is returned alongside any url; invalid base64 is dropped, leaving just the
    /// url.
    /// </summary>
    private static (string? Url, byte[]? Image) ExtractImagePayload(JsonElement root)
    {
        if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array || data.GetArrayLength() == 0)
        {
            return (null, null);
        }

        var first = data[0];
        string? url = null;
        if (first.TryGetProperty("url", out var u) && u.ValueKind == JsonValueKind.String)
        {
            url = u.GetString();
        }

        if (first.TryGetProperty("b64_json", out var b) && b.ValueKind == JsonValueKind.String)
        {
            var base64 = b.GetString();
            if (!string.IsNullOrWhiteSpace(base64))
            {
                try
                {
                    return (url, Convert.FromBase64String(base64));
                }
                catch (FormatException)
                {
                    // ignore bad base64
                }
            }
        }

        return (url, null);
    }

    /// <summary>
    /// A string error is returned as is. An object error yields "type: message", or whichever of
    /// the two is present, or null if neither is; e.g. type invalid_request with message bad size
    /// gives "invalid_request: bad size". Otherwise root-level code and message are combined the
    /// same way, and non-JSON gives null.
    /// </summary>
    private static string? TryExtractError(string raw)
    {
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            if (root.TryGetProperty("error", out var err))
            {
                if (err.ValueKind == JsonValueKind.String)
                {
                    return err.GetString();
                }

                if (err.ValueKind == JsonValueKind.Object)
                {
                    string? msg = null;
                    string? code = null;
                    if (err.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String)
                    {
                        msg = m.GetString();
                    }

                    if (err.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String)
                    {
                        code = t.GetString();
                    }

                    return !string.IsNullOrWhiteSpace(msg) && !string.IsNullOrWhiteSpace(code) ? $"{code}: {msg}" : msg ?? code;
                }
            }

            string? rootMessage = null;
            string? rootCode = null;
            // Only string-valued code and message count; a numeric code is ignored.
            if (root.TryGetProperty("code", out var codeEl) && codeEl.ValueKind == JsonValueKind.String)
            {
                rootCode = codeEl.GetString();
            }

            if (root.TryGetProperty("message", out var messageEl) && messageEl.ValueKind == JsonValueKind.String)
            {
                rootMessage = messageEl.GetString();
            }

            if (string.IsNullOrWhiteSpace(rootCode) && string.IsNullOrWhiteSpace(rootMessage))
            {
                return null;
            }

            return string.IsNullOrWhiteSpace(rootCode) ? rootMessage : (string.IsNullOrWhiteSpace(rootMessage) ? rootCode : $"{rootCode}: {rootMessage}");
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Fetches with the shared HttpClient, adding no Authorization header, and reads from the
    /// response headers onward. A non-absolute URL, non-success status, empty body or any exception
    /// gives null instead of throwing.
    /// </summary>
    private async Task<byte[]?> DownloadGeneratedImageAsync(string url, CancellationToken ct)
    {
        try
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                _logger.LogWarning("Grok image url is not absolute: {Url}", Truncate(url, 120));
                return null;
            }

            using var req = new HttpRequestMessage(HttpMethod.Get, uri);
            req.Headers.TryAddWithoutValidation("User-Agent", "RecordBot/1.0");
            using var res = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!res.IsSuccessStatusCode)
            {
                _logger.LogWarning("Download Grok image HTTP {Status}", (int)res.StatusCode);
                return null;
            }

            var bytes = await res.Content.ReadAsByteArrayAsync(ct);
            _logger.LogInformation("Downloaded Grok image bytes={Bytes}", bytes.Length);
            return bytes.Length == 0 ? null : bytes;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to download Grok image");
            return null;
        }
    }

    /// <summary>
    /// Checks the leading signature bytes for JPEG, PNG, GIF and WebP; anything unrecognised,
    /// including arrays too short to test, is labelled image/png.
    /// </summary>
    private static string ImageMime(byte[] bytes)
    {
        if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
        {
            return "image/jpeg";
        }

        if (bytes.Length >= 8 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47)
        {
            return "image/png";
        }

        if (bytes.Length >= 6 && bytes[0] == 0x47 && bytes[1] == 0x49 && bytes[2] == 0x46)
        {
            return "image/gif";
        }

        if (bytes.Length >= 12 && bytes[0] == 0x52 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x46
            && bytes[8] == 0x57 && bytes[9] == 0x45 && bytes[10] == 0x42 && bytes[11] == 0x50)
        {
            return "image/webp";
        }

        return "image/png";
    }

    /// <summary>
    /// Bounds logged text: a string longer than max is cut to max characters plus an ellipsis, so
    /// at most 501 characters by default.
    /// </summary>
    private static string Truncate(string s, int max = 500) =>
        s.Length <= max ? s : s[..max] + "…";
}
