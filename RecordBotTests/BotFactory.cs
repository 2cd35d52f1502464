/*
 * Hosts the real app for the tests. Each BotFactory uses a fresh temporary folder, a fixed webhook
 * token and an allowlist of users. Every HttpClient the app builds through IHttpClientFactory is
 * routed to one RecordingHandler, which plays the gateway, media downloads and model endpoints and
 * keeps each request. Helpers post gateway-shaped webhook messages, read back what the bot sent,
 * fetch records and reminders from the admin API, and poll for background work. ModelBotFactory
 * sets the model keys so the model paths are taken.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Xunit;

namespace RecordBot.Tests;

/// <summary>
/// The real Program on its own temporary data folder, with every gateway and model call answered
/// by <see cref="RecordingHandler"/>.
/// </summary>
public class BotFactory : WebApplicationFactory<Program>
{
    /// <summary>
    /// Sent as the X-Record-Token header by CreateClient clients; the webhook test also passes it
    /// as ?token=.
    /// </summary>
    public const string Token = "test-token";

    /// <summary>The allowlist: every user the tests post as.</summary>
    public static readonly string[] Users = ["alice", "bob", "carol", "dave", "erin", "frank", "grace", "heidi", "ivan"];

    /// <summary>
    /// A new folder per factory instance, so each test class's fixture gets its own database, media
    /// and backups.
    /// </summary>
    public string DataDir { get; } = Path.Combine(Path.GetTempPath(), "recordbot-tests-" + Guid.NewGuid().ToString("N"));

    public RecordingHandler Handler { get; } = new();

    /// <summary>
    /// When false, the Llm keys stay unset, and ConversationTests expects chat mode to reply with
    /// the missing-key hint.
    /// </summary>
    protected virtual bool WithModel => false;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // Everything the app writes goes under DataDir, which Dispose deletes.
        builder.UseSetting("RecordBot:ConnectionString", "Data Source=" + Path.Combine(DataDir, "bot.db"));
        builder.UseSetting("RecordBot:MediaDir", Path.Combine(DataDir, "media"));
        builder.UseSetting("RecordBot:BackupDir", Path.Combine(DataDir, "backups"));
        builder.UseSetting("RecordBot:BackupIntervalHours", "0");
        builder.UseSetting("RecordBot:WebhookToken", Token);
        // Indexed keys bind as an array, with AllowedUserIds:0 = alice, :1 = bob and so on; a user
        // outside the list, such as mallory in ServiceTests, gets no row and no reply.
        for (var i = 0; i < Users.Length; i++)
            builder.UseSetting($"RecordBot:AllowedUserIds:{i}", Users[i]);
        builder.UseSetting("Gateway:ApiKey", "gw-key");
        if (WithModel)
        {
            builder.UseSetting("Llm:ApiKey", "llm-key");
            builder.UseSetting("Llm:Model", "qwen-vl-max");
            builder.UseSetting("Llm:GrokImage:ApiKey", "grok-key");
        }

        // ConfigureAll reaches every named HttpClient, and setting PrimaryHandler replaces the
        // network handler, so each outgoing call ends in the one shared Handler.
        builder.ConfigureTestServices(services => services.ConfigureAll<HttpClientFactoryOptions>(o =>
            o.HttpMessageHandlerBuilderActions.Add(b => b.PrimaryHandler = Handler)));
    }

    /// <summary>
    /// Every client from CreateClient sends the token, as the gateway and the admin do;
    /// Server.CreateClient() gives one without it.
    /// </summary>
    protected override void ConfigureClient(HttpClient client)
    {
        base.ConfigureClient(client);
        client.DefaultRequestHeaders.Add("X-Record-Token", Token);
    }

    /// <summary>Posts one message as the gateway does, with a new message id.</summary>
    public Task<HttpResponseMessage> PostAsync(string user, params object[] items) =>
        PostAsync(user, Guid.NewGuid().ToString("N"), items);

    /// <summary>
    /// context_token is ctx- plus the user so tests can check that the bot sends it back on its
    /// replies.
    /// </summary>
    public Task<HttpResponseMessage> PostAsync(string user, string messageId, params object[] items)
    {
        return CreateClient().PostAsJsonAsync("/webhook/weixin", new
        {
            message_id = messageId,
            from_user_id = user,
            context_token = "ctx-" + user,
            item_list = items,
        });
    }

    /// <summary>Sends a text and answers what the bot sent back to that user meanwhile.</summary>
    public async Task<string> SayAsync(string user, string text)
    {
        // Counting before posting means only texts added during this request are returned; a reply
        // sent after the POST returns is missed, so background replies are awaited with Until
        // instead.
        var before = Handler.TextsTo(user).Count;
        var res = await PostAsync(user, Text(text));
        res.EnsureSuccessStatusCode();
        // Several replies to one message come back joined by newlines.
        return string.Join("\n", Handler.TextsTo(user).Skip(before));
    }

    /// <summary>The number after the first # of a reply, such as 「已记录 #12 …」.</summary>
    public static long IdFrom(string reply) =>
        long.Parse(System.Text.RegularExpressions.Regex.Match(reply, @"#(\d+)").Groups[1].Value);

    public static object Text(string text) => new { type = 1, text_item = new { text } };

    public static object Image(string mediaId) =>
        new { type = 2, image_item = new { media = new { encrypt_query_param = mediaId, aes_key = "00112233445566778899aabbccddeeff" } } };

    public async Task<JsonElement> GetJsonAsync(string url) =>
        await CreateClient().GetFromJsonAsync<JsonElement>(url);

    /// <summary>
    /// Single throws when the id is missing or appears twice, which fails the test; only the first
    /// 200 rows the endpoint returns for that user are searched.
    /// </summary>
    public async Task<JsonElement> RecordAsync(long id, string user) =>
        (await GetJsonAsync($"/records?userId={user}&take=200")).EnumerateArray().Single(r => r.GetProperty("id").GetInt64() == id);

    /// <summary>
    /// No userId filter, since the reminder ids the tests look up belong to several users.
    /// </summary>
    public async Task<JsonElement> ReminderAsync(long id) =>
        (await GetJsonAsync("/reminders?take=200")).EnumerateArray().Single(r => r.GetProperty("id").GetInt64() == id);

    /// <summary>Waits for work the bot does in the background.</summary>
    public static async Task Until(Func<Task<bool>> done, int seconds = 10)
    {
        // done is checked before the deadline, so finished work returns at once; otherwise it
        // polls every 100 ms and fails the test once the deadline has passed.
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!await done())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out waiting for the bot");
            await Task.Delay(100);
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Base disposal stops the host first, so nothing is writing while the folder is removed.
        base.Dispose(disposing);
        // Pooled SQLite connections keep bot.db open, and clearing the pools lets the folder be
        // deleted; an IOException from a file still held open is ignored.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(DataDir, recursive: true); } catch (IOException) { }
    }
}

/// <summary>
/// The same host with the Llm keys and model set; ModelTests uses it.
/// </summary>
public sealed class ModelBotFactory : BotFactory
{
    protected override bool WithModel => true;
}

/// <summary>
/// Plays the gateway and the model services for the tests: keeps every request, hands out media
/// from <see cref="Media"/>, answers chat with 「答：」 and the user's text, classification with
/// <see cref="Classification"/>, the reminder prompt with <see cref="Reminder"/>, and draws <see cref="Png"/>. A send whose text holds 坏掉 fails
/// with HTTP 500.
/// </summary>
public sealed class RecordingHandler : HttpMessageHandler
{
    /// <summary>
    /// Fixed bytes returned by media, draw and download requests, so tests can compare stored files
    /// with them byte for byte.
    /// </summary>
    public static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3, 4];

    /// <summary>
    /// Concurrent because the bot sends both from request handling and from background work such as
    /// the dispatcher.
    /// </summary>
    public ConcurrentQueue<(HttpRequestMessage Request, string Body)> Requests { get; } = new();

    public ConcurrentDictionary<string, byte[]> Media { get; } = new();

    /// <summary>
    /// Tests replace this before a call to choose the category, content and due date the classifier
    /// returns.
    /// </summary>
    public string Classification { get; set; } = """{"category":"笔记","content":"","amount":null,"dueDate":null}""";

    /// <summary>
    /// Tests replace this before a call to choose whether the reminder prompt succeeds and what it
    /// returns.
    /// </summary>
    public string Reminder { get; set; } = """{"ok":false,"content":null,"fireAt":null,"recurrence":"none","reason":"哪天？"}""";

    /// <summary>
    /// Only gateway sends whose to field is this user, in the order they arrived.
    /// </summary>
    public List<JsonNode> Sent(string user) => Requests
        .Where(r => r.Request.RequestUri!.AbsolutePath == "/messages/send")
        .Select(r => JsonNode.Parse(r.Body)!)
        .Where(b => (string?)b["to"] == user)
        .ToList();

    /// <summary>
    /// The first item's text of each send; image sends have no text and are dropped by OfType.
    /// </summary>
    public List<string> TextsTo(string user) =>
        Sent(user).Select(b => (string?)b["items"]![0]!["text"]).OfType<string>().ToList();

    public List<JsonNode> BodiesTo(string pathEnd) => Requests
        .Where(r => r.Request.RequestUri!.AbsolutePath.EndsWith(pathEnd, StringComparison.Ordinal))
        .Select(r => JsonNode.Parse(r.Body)!)
        .ToList();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The body is read before the request is stored, so Requests keeps it as text for later
        // checks.
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
        Requests.Enqueue((request, body));
        var path = request.RequestUri!.AbsolutePath;

        // An image item has no text, so the null-conditional gives null, the comparison is false
        // and the send succeeds.
        if (path == "/messages/send")
            return ((string?)JsonNode.Parse(body)!["items"]![0]!["text"])?.Contains("坏掉") == true
                ? new HttpResponseMessage(HttpStatusCode.InternalServerError)
                : Json(new { ok = true });
        if (path == "/media/download")
        {
            var url = (string)JsonNode.Parse(body)!["url"]!;
            // 22 is the length of "encrypted_query_param=", and the id is everything after it,
            // unescaped; for example, Image("img-1") is looked up as img-1. An id not in Media
            // gets 404.
            var id = Uri.UnescapeDataString(url[(url.IndexOf("encrypted_query_param=", StringComparison.Ordinal) + 22)..]);
            return Media.TryGetValue(id, out var bytes)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) }
                : new HttpResponseMessage(HttpStatusCode.NotFound);
        }
        if (path.EndsWith("/chat/completions", StringComparison.Ordinal))
        {
            var messages = JsonNode.Parse(body)!["messages"]!.AsArray();
            var system = (string?)messages[0]!["content"] ?? "";
            var last = messages[^1]!["content"]!;
            // A message with a picture sends its content as an array of parts with the text last,
            // so 这是什么 plus an image is answered 答：这是什么.
            var text = last is JsonArray parts ? (string?)parts[^1]!["text"] : (string?)last;
            // The system prompt chooses the answer: one holding 可选 category gets Classification,
            // one holding 你是提醒助手 gets Reminder, and any other prompt is treated as chat.
            var content = system.Contains("可选 category") ? Classification
                : system.Contains("你是提醒助手") ? Reminder
                : "答：" + text;
            return Json(new { choices = new[] { new { message = new { role = "assistant", content } } } });
        }
        // Both image endpoints answer with a URL on images.test, which the bot then downloads
        // through the images.test branch below.
        if (path.EndsWith("/multimodal-generation/generation", StringComparison.Ordinal))
            return Json(new { output = new { choices = new[] { new { message = new { content = new[] { new { image = "https://images.test/qwen.png" } } } } } } });
        if (path.Contains("/images/", StringComparison.Ordinal) && request.Method == HttpMethod.Post)
            return Json(new { data = new[] { new { url = "https://images.test/grok.png" } } });
        if (request.RequestUri.Host == "images.test")
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Png) };
        // Any other path gets 404.
        return new HttpResponseMessage(HttpStatusCode.NotFound);
    }

    private static HttpResponseMessage Json(object value) =>
        new(HttpStatusCode.OK) { Content = new StringContent(JsonSerializer.Serialize(value), Encoding.UTF8, "application/json") };
}
