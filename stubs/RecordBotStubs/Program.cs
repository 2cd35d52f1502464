// Stand-in for the WeChat gateway, Qwen (DashScope's OpenAI-compatible chat API and its image
// endpoint) and the Grok image API, used only to run RecordBot on a machine without those
// services. It is not any of them: each route answers from the request it got, in the shapes that
// GatewayClient, QwenIntentClient and GrokImageClient read.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using BigGustave;
using Microsoft.AspNetCore.WebUtilities;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:3456");
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();

var printJson = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
// Uploaded media by encrypt_query_param, and drawn pictures by id; both live until the stand-in stops.
var media = new ConcurrentDictionary<string, byte[]>();
var images = new ConcurrentDictionary<string, byte[]>();

// --- WeChat gateway ---

app.MapPost("/messages/send", async (HttpRequest request) =>
{
    var body = await JsonNode.ParseAsync(request.Body);
    Console.WriteLine("[send] " + body?.ToJsonString(printJson));
    return Results.Ok(new { ok = true });
});

app.MapPost("/media/upload", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var file = form.Files["file"];
    if (file is null)
        return Results.BadRequest(new { ok = false, error = "file required" });

    using var buffer = new MemoryStream();
    await file.CopyToAsync(buffer);
    var id = Guid.NewGuid().ToString("N");
    media[id] = buffer.ToArray();
    Console.WriteLine($"[upload] to={form["to"]} file={file.FileName} bytes={buffer.Length} encrypt_query_param={id}");
    return Results.Ok(new
    {
        ok = true,
        encrypt_query_param = id,
        aes_key = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)),
        // The size the bytes would have as AES-128 with PKCS#7 padding.
        file_size_ciphertext = (buffer.Length / 16 + 1) * 16,
    });
});

app.MapPost("/media/download", async (HttpRequest request) =>
{
    var body = await JsonNode.ParseAsync(request.Body);
    var url = (string?)body?["url"] ?? "";
    var id = Uri.TryCreate(url, UriKind.Absolute, out var uri)
        ? QueryHelpers.ParseQuery(uri.Query).GetValueOrDefault("encrypted_query_param").ToString()
        : "";
    return media.TryGetValue(id, out var bytes)
        ? Results.File(bytes, "application/octet-stream")
        : Results.NotFound(new { ok = false, error = "unknown media" });
});

// --- Qwen chat (OpenAI-compatible) ---

app.MapPost("/compatible-mode/v1/chat/completions", async (HttpContext context) =>
{
    var body = (await JsonNode.ParseAsync(context.Request.Body))!;
    var messages = body["messages"]!.AsArray();
    var system = messages.Where(m => (string?)m!["role"] == "system").Select(m => (string?)m!["content"]).FirstOrDefault() ?? "";
    var (text, hasImage) = ReadUserContent(messages[^1]!["content"]);

    string reply;
    if (system.Contains("可选 category"))
        reply = Classify(system, text);
    else if (system.Contains("你是提醒助手"))
        reply = ParseReminder(system, text);
    else
    {
        var earlier = messages.Take(messages.Count - 1)
            .Where(m => (string?)m!["role"] == "user")
            .Select(m => ReadUserContent(m!["content"]).Text)
            .ToList();
        var search = (bool?)body["enable_search"] == true;
        reply = $"收到：{text}\n图片：{(hasImage ? "有" : "无")}，联网搜索：{(search ? "开" : "关")}\n"
                + (earlier.Count == 0 ? "这是第一轮对话。" : $"之前你说过：{string.Join(" / ", earlier)}");
    }

    if ((bool?)body["stream"] != true)
        return Results.Json(new { choices = new[] { new { message = new { role = "assistant", content = reply } } } });

    // Omni models answer as server-sent events, a few characters a chunk.
    context.Response.ContentType = "text/event-stream";
    foreach (var piece in reply.Chunk(8))
    {
        var chunk = new { choices = new[] { new { delta = new { content = new string(piece) } } } };
        await context.Response.WriteAsync($"data: {JsonSerializer.Serialize(chunk)}\n\n");
    }
    await context.Response.WriteAsync("data: [DONE]\n\n");
    return Results.Empty;
});

// --- Image generation: DashScope's native endpoint and Grok's OpenAI-style one ---

app.MapPost("/api/v1/services/aigc/multimodal-generation/generation", async (HttpRequest request) =>
{
    var body = await JsonNode.ParseAsync(request.Body);
    var parts = body?["input"]?["messages"]?[0]?["content"]?.AsArray() ?? [];
    var prompt = parts.Select(p => (string?)p?["text"]).FirstOrDefault(t => t is not null) ?? "";
    var reference = parts.Select(p => (string?)p?["image"]).FirstOrDefault(t => t is not null);
    var url = Draw(request, prompt, reference);
    return Results.Ok(new { output = new { choices = new[] { new { message = new { role = "assistant", content = new[] { new { image = url } } } } } } });
});

async Task<IResult> GrokDraw(HttpRequest request)
{
    var body = await JsonNode.ParseAsync(request.Body);
    var url = Draw(request, (string?)body?["prompt"] ?? "", (string?)body?["image"]?["url"]);
    return Results.Ok(new { data = new[] { new { url } } });
}

app.MapPost("/v1/images/generations", GrokDraw);
app.MapPost("/v1/images/edits", GrokDraw);

app.MapGet("/images/{name}", (string name) =>
    images.TryGetValue(Path.GetFileNameWithoutExtension(name), out var png)
        ? Results.File(png, "image/png")
        : Results.NotFound());

app.Run();

// A 64×64 PNG whose two colours come from the hash of the prompt and the reference image, kept
// under a new id; answers the URL it is served at.
string Draw(HttpRequest request, string prompt, string? reference)
{
    var hash = SHA256.HashData(Encoding.UTF8.GetBytes(prompt + "\n" + reference));
    var png = PngBuilder.Create(64, 64, false);
    for (var y = 0; y < 64; y++)
        for (var x = 0; x < 64; x++)
        {
            var i = x + y < 64 ? 0 : 3;
            png.SetPixel(hash[i], hash[i + 1], hash[i + 2], x, y);
        }

    var id = Guid.NewGuid().ToString("N");
    images[id] = png.Save();
    Console.WriteLine($"[draw] prompt={prompt} reference={reference is not null} image={id}");
    return $"{request.Scheme}://{request.Host}/images/{id}.png";
}

// The text of a user turn, and whether it carried an image part.
static (string Text, bool HasImage) ReadUserContent(JsonNode? content)
{
    if (content is JsonArray parts)
        return (string.Join("", parts.Where(p => (string?)p!["type"] == "text").Select(p => (string?)p!["text"])),
            parts.Any(p => (string?)p!["type"] == "image_url"));
    return ((string?)content ?? "", false);
}

// The classification prompt lists its categories after 「可选 category…:」, joined by 、. For 支出
// and 收入 the amount is the last number outside a YYYY-MM-DD date; the content drops a leading
// category word (with or without #).
static string Classify(string system, string text)
{
    var line = system.Split('\n').First(l => l.Contains("可选 category"));
    var categories = line[(line.IndexOf(':') + 1)..].Split('、', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
    var category = categories.FirstOrDefault(c => text.Contains(c)) ?? "笔记";
    var date = Regex.Match(text, @"\d{4}-\d{2}-\d{2}");
    var number = Regex.Matches(Regex.Replace(text, @"\d{4}-\d{2}-\d{2}", " "), @"\d+(?:\.\d+)?").LastOrDefault();
    return JsonSerializer.Serialize(new
    {
        category,
        content = Regex.Replace(text.Trim(), $@"^#?{Regex.Escape(category)}\s*", ""),
        amount = category is "支出" or "收入" && number is not null
            ? decimal.Parse(number.Value, System.Globalization.CultureInfo.InvariantCulture)
            : (decimal?)null,
        dueDate = date.Success ? date.Value : null,
    });
}

// The reminder prompt gives the local time with its offset; a YYYY-MM-DD date in the text, with an
// optional HH:mm (09:00 without one), is the firing time in that offset.
static string ParseReminder(string system, string text)
{
    var when = Regex.Match(text, @"(?<date>\d{4}-\d{2}-\d{2})(?:\s*(?<h>\d{1,2}):(?<m>\d{2}))?");
    if (!when.Success)
        return JsonSerializer.Serialize(new { ok = false, reason = "没找到具体日期，请写成 YYYY-MM-DD 或 YYYY-MM-DD HH:mm" });

    var offset = Regex.Match(system, @"当前本地时间：\S+ \S+ (?<o>[+-]\d{2}:\d{2})").Groups["o"].Value;
    var time = when.Groups["h"].Success ? $"{int.Parse(when.Groups["h"].Value):00}:{when.Groups["m"].Value}" : "09:00";
    return JsonSerializer.Serialize(new
    {
        ok = true,
        content = text.Remove(when.Index, when.Length).Replace("提醒我", "").Trim(),
        fireAt = $"{when.Groups["date"].Value}T{time}:00{offset}",
        recurrence = "none",
    });
}
