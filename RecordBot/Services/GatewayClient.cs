/*
 * Sends text and image messages through an HTTP gateway and downloads media from it. Requests go
 * to relative paths resolved against the injected HttpClient's base address, and each carries a
 * bearer key from GatewayOptions via ApplyAuth. The public send methods check the key and call a
 * core sender; on any failure they retry once to the recipient "self" without a context token,
 * unless "self" was already the target. Byte images take two calls in order: UploadMediaAsync
 * returns CDN parameters that SendImageBytesCoreAsync then embeds in the send body. Send failures
 * surface as exceptions, while DownloadMediaAsync reports failure by returning null.
 */
namespace RecordBot.Services;

using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Options;
using RecordBot.Options;

/// <summary>
/// Calls wechat-gateway.
/// </summary>
public sealed class GatewayClient : IGatewayClient
{
    /// <summary>
    /// Base used by DownloadMediaAsync to build a download link when it is given only an encrypted
    /// query parameter and no full URL.
    /// </summary>
    private const string DefaultCdnBase = "https://novac2c.cdn.weixin.qq.com/c2c";

    private readonly HttpClient _http;
    /// <summary>
    /// Options are read through Value at each use. The API key both gates the send methods and
    /// supplies the bearer header.
    /// </summary>
    private readonly IOptions<GatewayOptions> _opts;
    private readonly ILogger<GatewayClient> _log;

    public GatewayClient(HttpClient http, IOptions<GatewayOptions> options, ILogger<GatewayClient> logger)
    {
        _http = http;
        _opts = options;
        _log = logger;
    }

    public async Task SendTextAsync(string toUserId, string text, string? contextToken, CancellationToken ct = default)
    {
        // Fails before any request is made. This throw sits outside the try, so a missing key is
        // never retried as "self".
        if (string.IsNullOrWhiteSpace(_opts.Value.ApiKey))
            throw new InvalidOperationException("Gateway:ApiKey is empty — cannot send WeChat replies.");

        // The exception filter skips the retry when the target is already "self" in any letter
        // case, so the original error reaches the caller unchanged.
        try
        {
            await SendTextCoreAsync(toUserId, text, contextToken, ct);
        }
        catch (Exception ex) when (!string.Equals(toUserId, "self", StringComparison.OrdinalIgnoreCase))
        {
            _log.LogWarning(ex, "Send to {To} failed, retry as self using gateway cache", toUserId);
            // The retry drops the context token. If this second send also throws, that exception
            // reaches the caller and the first one is only logged.
            await SendTextCoreAsync("self", text, null, ct);
        }
    }

    /// <summary>
    /// Builds a single text item and adds context_token only when it is non-blank, so a null or
    /// whitespace token leaves the key out of the JSON entirely.
    /// </summary>
    private async Task SendTextCoreAsync(string toUserId, string text, string? contextToken, CancellationToken ct)
    {
        var body = new Dictionary<string, object?>
        {
            ["to"] = toUserId,
            ["items"] = new[] { new { type = "text", text } },
        };
        if (!string.IsNullOrWhiteSpace(contextToken))
            body["context_token"] = contextToken;

        using var req = new HttpRequestMessage(HttpMethod.Post, "messages/send")
        {
            Content = JsonContent.Create(body),
        };
        ApplyAuth(req);

        _log.LogInformation("Gateway send → to={To} hasToken={HasToken} textLen={Len}", toUserId,
            !string.IsNullOrWhiteSpace(contextToken), text.Length);

        using var res = await _http.SendAsync(req, ct);
        // The body is read before the status check so the error log and the exception message can
        // include it.
        var payload = await res.Content.ReadAsStringAsync(ct);

        if (!res.IsSuccessStatusCode)
        {
            _log.LogError("Gateway send HTTP {Status}: {Body}", (int)res.StatusCode, payload);
            throw new HttpRequestException($"Gateway send failed {(int)res.StatusCode}: {payload}");
        }

        // A 2xx response still fails when it is JSON with "ok": false. The
        // InvalidOperationException thrown here is not a JsonException, so it escapes the catch
        // below. An empty or non-JSON body makes Parse throw JsonException, which is swallowed and
        // counts as success.
        try
        {
            using var doc = JsonDocument.Parse(payload);
            if (doc.RootElement.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.False)
            {
                _log.LogError("Gateway send ok=false: {Body}", payload);
                throw new InvalidOperationException($"Gateway send ok=false: {payload}");
            }
        }
        catch (JsonException)
        {
            // non-JSON success body
        }

        _log.LogInformation("Gateway send ok to={To}", toUserId);
    }

    public async Task SendImageAsync(string toUserId, byte[] imageBytes, string fileName, string? contextToken, CancellationToken ct = default)
    {
        // Empty images are rejected before the key check and before any upload; both checks throw
        // outside the retry.
        if (imageBytes.Length == 0)
            throw new ArgumentException("Image bytes are empty.", nameof(imageBytes));
        if (string.IsNullOrWhiteSpace(_opts.Value.ApiKey))
            throw new InvalidOperationException("Gateway:ApiKey is empty — cannot send WeChat images.");

        try
        {
            await SendImageBytesCoreAsync(toUserId, imageBytes, fileName, contextToken, ct);
        }
        catch (Exception ex) when (!string.Equals(toUserId, "self", StringComparison.OrdinalIgnoreCase))
        {
            _log.LogWarning(ex, "Send image to {To} failed, retry as self using gateway cache", toUserId);
            await SendImageBytesCoreAsync("self", imageBytes, fileName, null, ct);
        }
    }

    public async Task SendImageUrlAsync(string toUserId, string imageUrl, string? contextToken, CancellationToken ct = default)
    {
        // No upload happens on this path: the URL goes straight into the send body, and the same
        // self-retry applies as for bytes.
        if (string.IsNullOrWhiteSpace(imageUrl))
            throw new ArgumentException("Image URL is empty.", nameof(imageUrl));
        if (string.IsNullOrWhiteSpace(_opts.Value.ApiKey))
            throw new InvalidOperationException("Gateway:ApiKey is empty — cannot send WeChat images.");

        try
        {
            await SendImageUrlCoreAsync(toUserId, imageUrl, contextToken, ct);
        }
        catch (Exception ex) when (!string.Equals(toUserId, "self", StringComparison.OrdinalIgnoreCase))
        {
            _log.LogWarning(ex, "Send image URL to {To} failed, retry as self using gateway cache", toUserId);
            await SendImageUrlCoreAsync("self", imageUrl, null, ct);
        }
    }

    private async Task SendImageBytesCoreAsync(string toUserId, byte[] imageBytes, string fileName, string? contextToken, CancellationToken ct)
    {
        // The upload must finish first, because the send item refers to the uploaded media only
        // through the returned encrypt_query_param and aes_key.
        var media = await UploadMediaAsync(toUserId, imageBytes, fileName, ct);
        var cdn = new Dictionary<string, object?>
        {
            ["encrypt_query_param"] = media.EncryptQueryParam,
            ["aes_key"] = media.AesKey,
        };
        // file_size_ciphertext is added only when the upload response carried it as an integer
        // that fits in a long.
        if (media.FileSizeCiphertext is { } cipherSize)
            cdn["file_size_ciphertext"] = cipherSize;

        var body = new Dictionary<string, object?>
        {
            ["to"] = toUserId,
            ["items"] = new object[]
            {
                new Dictionary<string, object?>
                {
                    ["type"] = "image",
                    ["cdn"] = cdn,
                },
            },
        };
        if (!string.IsNullOrWhiteSpace(contextToken))
            body["context_token"] = contextToken;

        // The label only tags the log lines, for example "image:cat.png".
        await PostSendAsync(body, toUserId, $"image:{fileName}", ct);
    }

    private async Task SendImageUrlCoreAsync(string toUserId, string imageUrl, string? contextToken, CancellationToken ct)
    {
        var body = new Dictionary<string, object?>
        {
            ["to"] = toUserId,
            ["items"] = new object[]
            {
                new Dictionary<string, object?>
                {
                    ["type"] = "image",
                    ["url"] = imageUrl,
                },
            },
        };
        if (!string.IsNullOrWhiteSpace(contextToken))
            body["context_token"] = contextToken;

        await PostSendAsync(body, toUserId, "image:url", ct);
    }

    private async Task<(string EncryptQueryParam, string AesKey, long? FileSizeCiphertext)> UploadMediaAsync(string toUserId, byte[] imageBytes, string fileName, CancellationToken ct)
    {
        // Path.GetFileName strips directory parts, so "photos/cat.jpg" becomes "cat.jpg". A blank
        // name, or one ending in a separator, falls back to image.png.
        var safeName = string.IsNullOrWhiteSpace(fileName) ? "image.png" : Path.GetFileName(fileName);
        if (string.IsNullOrWhiteSpace(safeName))
            safeName = "image.png";

        using var form = new MultipartFormDataContent();
        var imageContent = new ByteArrayContent(imageBytes);
        var mime = GuessImageMime(safeName, imageBytes);
        imageContent.Headers.ContentType = new MediaTypeHeaderValue(mime);
        // The part is named "file" and carries the name both as filename and as the RFC 5987
        // filename* parameter, so non-ASCII names are kept.
        imageContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
        {
            Name = "file",
            FileName = safeName,
            FileNameStar = safeName,
        };
        form.Add(imageContent);
        // The recipient travels with the upload as a separate "to" form field.
        form.Add(new StringContent(toUserId, System.Text.Encoding.UTF8), "to");

        using var req = new HttpRequestMessage(HttpMethod.Post, "media/upload")
        {
            Content = form,
        };
        ApplyAuth(req);

        _log.LogInformation("Gateway media upload → to={To} file={File} bytes={Bytes} mime={Mime}",
            toUserId, safeName, imageBytes.Length, mime);

        using var res = await _http.SendAsync(req, ct);
        var payload = await res.Content.ReadAsStringAsync(ct);

        if (!res.IsSuccessStatusCode)
        {
            _log.LogError("Gateway media upload HTTP {Status}: {Body}", (int)res.StatusCode, payload);
            throw new HttpRequestException($"Gateway media upload failed {(int)res.StatusCode}: {Truncate(payload, 300)}");
        }

        // Unlike the send paths, a non-JSON upload response is not tolerated: Parse throws
        // JsonException to the caller. GetProperty throws when a key is absent, GetString throws
        // for a non-string value, and a JSON null triggers the explicit InvalidOperationException
        // below.
        using var doc = JsonDocument.Parse(payload);
        var root = doc.RootElement;
        if (root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.False)
            throw new InvalidOperationException($"Gateway media upload ok=false: {Truncate(payload, 300)}");

        var eqp = root.GetProperty("encrypt_query_param").GetString()
            ?? throw new InvalidOperationException("Gateway upload missing encrypt_query_param.");
        var aes = root.GetProperty("aes_key").GetString()
            ?? throw new InvalidOperationException("Gateway upload missing aes_key.");
        long? cipherSize = null;
        if (root.TryGetProperty("file_size_ciphertext", out var csEl) && csEl.TryGetInt64(out var cs))
            cipherSize = cs;

        return (eqp, aes, cipherSize);
    }

    /// <summary>
    /// Caps text at max characters and adds an ellipsis. For example, a 500-character payload
    /// becomes its first 300 characters followed by "...", 303 in all.
    /// </summary>
    private static string Truncate(string s, int max) =>
        s.Length <= max ? s : s[..max] + "...";

    /// <summary>
    /// Shared sender for image items. It follows the text path but logs a label instead of text
    /// length, truncates the payload in exception messages, and on ok=false prefers a detail taken
    /// from the response.
    /// </summary>
    private async Task PostSendAsync(Dictionary<string, object?> body, string toUserId, string label, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, "messages/send")
        {
            Content = JsonContent.Create(body),
        };
        ApplyAuth(req);

        // hasToken comes from whether the body has a context_token key, which callers add only for
        // non-blank tokens.
        _log.LogInformation("Gateway send → to={To} hasToken={HasToken} item={Item}", toUserId,
            body.ContainsKey("context_token"), label);

        using var res = await _http.SendAsync(req, ct);
        var payload = await res.Content.ReadAsStringAsync(ct);

        if (!res.IsSuccessStatusCode)
        {
            _log.LogError("Gateway send HTTP {Status}: {Body}", (int)res.StatusCode, payload);
            throw new HttpRequestException($"Gateway send failed {(int)res.StatusCode}: {Truncate(payload, 300)}");
        }

        try
        {
            using var doc = JsonDocument.Parse(payload);
            var root = doc.RootElement;
            if (root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.False)
            {
                // Uses the first per-item or top-level error the gateway reported, and otherwise
                // the first 300 characters of the raw payload.
                var detail = ExtractSendFailureDetail(root) ?? Truncate(payload, 300);
                _log.LogError("Gateway send ok=false: {Body}", payload);
                throw new InvalidOperationException($"Gateway send ok=false: {detail}");
            }
        }
        catch (JsonException)
        {
            // non-JSON success body
        }

        _log.LogInformation("Gateway send ok to={To} item={Item}", toUserId, label);
    }

    /// <summary>
    /// Walks a "results" array, skipping items whose ok is true, and returns the first non-blank
    /// string error. For {"results":[{"ok":true},{"ok":false,"error":"too large"}]} it returns "too
    /// large". Without such an error it falls back to a top-level string "message", otherwise null.
    /// </summary>
    private static string? ExtractSendFailureDetail(JsonElement root)
    {
        if (root.TryGetProperty("results", out var results) && results.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in results.EnumerateArray())
            {
                if (item.TryGetProperty("ok", out var itemOk) && itemOk.ValueKind == JsonValueKind.True)
                    continue;
                if (item.TryGetProperty("error", out var errEl) && errEl.ValueKind == JsonValueKind.String)
                {
                    var err = errEl.GetString();
                    if (!string.IsNullOrWhiteSpace(err))
                        return err;
                }
            }
        }

        if (root.TryGetProperty("message", out var msgEl) && msgEl.ValueKind == JsonValueKind.String)
            return msgEl.GetString();

        return null;
    }

    /// <summary>
    /// The extension decides first, case-insensitively, so "A.JPG" gives image/jpeg. The leading
    /// bytes are checked only for other extensions, and anything unmatched defaults to image/png.
    /// </summary>
    private static string GuessImageMime(string fileName, byte[] bytes)
    {
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        return ext switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            _ when bytes.Length >= 8 && bytes[0] == 0x89 && bytes[1] == 0x50 => "image/png",
            _ when bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 => "image/jpeg",
            _ => "image/png",
        };
    }

    /// <summary>
    /// Returns the downloaded bytes, or null for a blank aes key, for no usable URL, or for a
    /// non-success status. Exceptions from the HTTP call itself are not caught here.
    /// </summary>
    public async Task<byte[]?> DownloadMediaAsync(string? fullUrl, string? encryptQueryParam, string aesKey, string fileName, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(aesKey))
        {
            _log.LogWarning("Media download skipped: missing aes_key for {File}", fileName);
            return null;
        }

        // A given full URL wins. Otherwise one is built from DefaultCdnBase with the encrypted
        // parameter URL-escaped, so characters such as + or = survive the query string.
        var url = fullUrl;
        if (string.IsNullOrWhiteSpace(url))
        {
            if (string.IsNullOrWhiteSpace(encryptQueryParam))
            {
                _log.LogWarning("Media download skipped: no full_url / encrypt_query_param for {File}", fileName);
                return null;
            }
            url = $"{DefaultCdnBase}/download?encrypted_query_param={Uri.EscapeDataString(encryptQueryParam)}";
        }

        // The key is normalized first, so the gateway always receives base64 text whichever form
        // the caller held.
        var body = new
        {
            url,
            aes_key = NormalizeAesKeyForGateway(aesKey),
            file_name = fileName,
        };

        using var req = new HttpRequestMessage(HttpMethod.Post, "media/download")
        {
            Content = JsonContent.Create(body),
        };
        ApplyAuth(req);

        using var res = await _http.SendAsync(req, ct);
        if (!res.IsSuccessStatusCode)
        {
            var errBody = await res.Content.ReadAsStringAsync(ct);
            _log.LogWarning("Gateway media download failed {Status}: {Body}", (int)res.StatusCode, errBody);
            return null;
        }

        return await res.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>
    /// When the key is blank, no Authorization header is set and the request goes without one. Send
    /// paths reach here only after their public method has checked the key.
    /// </summary>
    private void ApplyAuth(HttpRequestMessage req)
    {
        var key = _opts.Value.ApiKey;
        if (!string.IsNullOrWhiteSpace(key))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
    }

    /// <summary>
    /// Brings an AES key into the base64 form passed on to the gateway.
    /// </summary>
    internal static string NormalizeAesKeyForGateway(string aesKey)
    {
        // Trimming first keeps surrounding whitespace from breaking both the hex test and the
        // base64 decode. A 32-character hex key becomes the base64 of its 32 ASCII characters, a
        // 44-character string, not the base64 of the 16 bytes the hex digits spell.
        var trimmed = aesKey.Trim();

        // 32-char hex key → base64(ASCII bytes of the hex text)
        if (trimmed.Length == 32 && IsHex(trimmed))
            return Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(trimmed));

        // Already base64 of a 16- or 32-byte key
        try
        {
            // Text that decodes to 16 or 32 bytes is returned unchanged, for example a
            // 24-character base64 string holding 16 bytes. Valid base64 of any other length, and
            // text that is not base64 at all, both fall through to the UTF-8 encoding below.
            var decoded = Convert.FromBase64String(trimmed);
            if (decoded.Length == 16 || decoded.Length == 32)
                return trimmed;
        }
        catch (FormatException)
        {
        }

        // Anything else → base64(UTF-8 bytes)
        return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(trimmed));
    }

    /// <summary>
    /// Accepts digits and a–f in either case. An empty string yields true, though the caller only
    /// tests 32-character strings.
    /// </summary>
    private static bool IsHex(string s)
    {
        foreach (var c in s)
        {
            if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F')))
                return false;
        }
        return true;
    }
}
