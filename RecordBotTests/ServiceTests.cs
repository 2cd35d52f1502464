/*
 * Exercises the host and its HTTP API on its own BotFactory: health, webhook token and allowlist
 * checks, duplicate messages, record and reminder endpoints, stats and CSV export, the model
 * setting, backups, and the admin page. Chat commands create the data, and the API results are
 * compared against them.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using RecordBot.Data;
using Xunit;

namespace RecordBot.Tests;

/// <summary>The service itself and its admin HTTP API, through the real Program.</summary>
public class ServiceTests(BotFactory bot) : IClassFixture<BotFactory>
{
    [Fact]
    public async Task Start_CreatesSchemaAndHealthAnswers()
    {
        var health = await bot.GetJsonAsync("/health");
        Assert.True(health.GetProperty("ok").GetBoolean());
        // llm is non-empty even though no model key is set.
        Assert.False(string.IsNullOrEmpty(health.GetProperty("llm").GetString()));
        // Starting the host created bot.db in DataDir.
        Assert.True(File.Exists(Path.Combine(bot.DataDir, "bot.db")));
    }

    [Fact]
    public async Task Webhook_RecordsAndReplies_ChecksTokenAllowlistAndRepeats()
    {
        var reply = await bot.SayAsync("alice", "支出 咖啡 18");
        Assert.StartsWith("已记录 #", reply);
        var row = await bot.RecordAsync(BotFactory.IdFrom(reply), "alice");
        Assert.Equal("支出", row.GetProperty("category").GetString());
        Assert.Equal(18m, row.GetProperty("amount").GetDecimal());
        Assert.Equal("ctx-alice", (string?)bot.Handler.Sent("alice")[^1]["context_token"]);

        // Server.CreateClient sends no token header, so the query string is the only place a token
        // can come from here.
        var client = bot.Server.CreateClient();
        var body = new { message_id = 7, from_user_id = "alice", item_list = new[] { BotFactory.Text("午饭 30") } };
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("/webhook/weixin", body)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("/webhook/weixin?token=wrong", body)).StatusCode);
        // The right token in the query string is accepted in place of the header.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/webhook/weixin?token=" + BotFactory.Token, body)).StatusCode);

        // The same id again, this time as a string and with the item type as a string.
        await bot.PostAsync("alice", "7", new { type = "1", text_item = new { text = "午饭 30" } });
        // mallory is not in Users, so the post is dropped: no row and no reply.
        await bot.PostAsync("mallory", BotFactory.Text("支出 偷偷记 99"));
        var rows = (await bot.GetJsonAsync("/records?take=200")).EnumerateArray().ToList();
        // A numeric 7 and a string "7" count as the same message id, so only one row was stored.
        Assert.Single(rows, r => r.GetProperty("messageId").GetString() == "7");
        Assert.DoesNotContain(rows, r => r.GetProperty("fromUserId").GetString() == "mallory");
        Assert.Empty(bot.Handler.Sent("mallory"));
    }

    [Fact]
    public async Task RecordsApi_ListsPatchesAndDeletes_DoneCancelsLinkedReminder()
    {
        var todo = BotFactory.IdFrom(await bot.SayAsync("bob", "待办 交房租"));
        var deferred = await bot.SayAsync("bob", $"延期 {todo} 明天");
        var reminderId = (await bot.RecordAsync(todo, "bob")).GetProperty("linkedReminderId").GetInt64();
        Assert.Contains($"提醒 #{reminderId}", deferred);
        var note = BotFactory.IdFrom(await bot.SayAsync("bob", "笔记 买灯泡"));
        var other = BotFactory.IdFrom(await bot.SayAsync("bob", "支出 灯泡 12"));

        var client = bot.CreateClient();
        var patched = await client.PatchAsJsonAsync($"/records/{todo}", new { todoStatus = "Done", content = "交房租（已转账）" });
        Assert.Equal(HttpStatusCode.OK, patched.StatusCode);
        Assert.Equal("Cancelled", (await bot.ReminderAsync(reminderId)).GetProperty("status").GetString());

        var done = await bot.GetJsonAsync("/records?userId=bob&todoStatus=done");
        Assert.Equal("交房租（已转账）", done.EnumerateArray().Single().GetProperty("content").GetString());
        // 灯泡 matches both the note and the expense, and category 笔记 narrows the result to the
        // note.
        var found = await bot.GetJsonAsync("/records?userId=bob&q=灯泡&category=笔记");
        Assert.Equal(note, found.EnumerateArray().Single().GetProperty("id").GetInt64());

        // Deleting with another user's id is 404, as if the row did not exist.
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync($"/records/{todo}?userId=alice")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"/records/{todo}?userId=bob")).StatusCode);
        var batch = await client.PostAsJsonAsync("/records/batch-delete", new { ids = new[] { note, other, 999999 }, userId = "bob" });
        // 999999 matches no row, so 2 of the 3 ids are deleted.
        Assert.Equal(2, (await batch.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("deleted").GetInt32());
        Assert.Empty((await bot.GetJsonAsync("/records?userId=bob")).EnumerateArray());
    }

    [Fact]
    public async Task Figures_StatsDailyAndCsvExport()
    {
        await bot.SayAsync("carol", "支出 咖啡, 加奶 18");
        await bot.SayAsync("carol", "收入 工资 5000");
        // 500 newer rows: the totals and the export still cover the two above.
        using (var scope = bot.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            db.Records.AddRange(Enumerable.Range(0, 500).Select(i => new RecordEntity
            {
                MessageId = "bulk" + i, FromUserId = "carol", Category = "支出", Content = "茶 1", Amount = 1m,
                CreatedAt = DateTimeOffset.UtcNow,
            }));
            await db.SaveChangesAsync();
        }

        var stats = await bot.GetJsonAsync("/records/stats?userId=carol&period=day");
        // 2 chat rows plus 500 bulk rows make 502; expense is 18 + 500 × 1 = 518, and income is
        // 5000.
        Assert.Equal(502, stats.GetProperty("count").GetInt32());
        Assert.Equal(518m, stats.GetProperty("expense").GetDecimal());
        Assert.Equal(5000m, stats.GetProperty("income").GetDecimal());

        var daily = (await bot.GetJsonAsync("/records/stats/daily?userId=carol&days=3")).EnumerateArray().ToList();
        // days=3 gives one entry per day, with today last holding every row.
        Assert.Equal(3, daily.Count);
        Assert.Equal(502, daily[^1].GetProperty("count").GetInt32());

        var res = await bot.CreateClient().GetAsync("/export/records?userId=carol");
        Assert.Equal("text/csv", res.Content.Headers.ContentType!.MediaType);
        var csv = await res.Content.ReadAsStringAsync();
        // A leading byte order mark is stripped before the header is checked.
        Assert.StartsWith("Id,CreatedAt,FromUserId,Category", csv.TrimStart('\uFEFF'));
        // Content holding a comma is quoted in the CSV.
        Assert.Contains(",carol,支出,text,\"咖啡, 加奶 18\",18", csv);
    }

    [Fact]
    public async Task RemindersApi_ListsAndCancels()
    {
        var reply = await bot.SayAsync("dave", "提醒我明天8点50打卡");
        var id = BotFactory.IdFrom(reply);
        var listed = (await bot.GetJsonAsync("/reminders?userId=dave")).EnumerateArray().Single();
        Assert.Equal("打卡", listed.GetProperty("content").GetString());
        Assert.Equal("Pending", listed.GetProperty("status").GetString());

        var client = bot.CreateClient();
        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"/reminders/{id}")).StatusCode);
        Assert.Equal("Cancelled", (await bot.ReminderAsync(id)).GetProperty("status").GetString());
        // The reminder is no longer Pending, so a second delete finds nothing and gets 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync($"/reminders/{id}")).StatusCode);
    }

    [Fact]
    public async Task AdminLlm_RefusesEmptyModelAndKeepsNewOne()
    {
        var client = bot.CreateClient();
        // A model of only whitespace is refused with 400.
        var empty = await client.PutAsJsonAsync("/admin/llm", new { model = " " });
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
        Assert.Contains("model required", await empty.Content.ReadAsStringAsync());

        var refused = await bot.Server.CreateClient().PutAsJsonAsync("/admin/llm", new { model = "qwen-turbo" });
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);

        var put = await client.PutAsJsonAsync("/admin/llm", new { model = "qwen3.5-omni-plus" });
        Assert.Equal(HttpStatusCode.OK, put.StatusCode);
        var now = await bot.GetJsonAsync("/admin/llm");
        Assert.Equal("qwen3.5-omni-plus", now.GetProperty("model").GetString());
        Assert.True(now.GetProperty("canSeeImages").GetBoolean());
        // The new model is written to llm-settings.json in DataDir.
        Assert.Contains("qwen3.5-omni-plus", File.ReadAllText(Path.Combine(bot.DataDir, "llm-settings.json")));
    }

    [Fact]
    public async Task Backup_WritesCopyOfDatabase()
    {
        await bot.SayAsync("erin", "笔记 备份前的一条");
        Assert.Equal(HttpStatusCode.Unauthorized, (await bot.Server.CreateClient().PostAsync("/admin/backup", null)).StatusCode);

        var res = await bot.CreateClient().PostAsync("/admin/backup", null);
        var name = (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("path").GetString()!;
        // The returned path is relative to the backups folder.
        Assert.False(Path.IsPathRooted(name));

        var backup = Path.Combine(bot.DataDir, "backups", name, "records.db");
        // Read-only and unpooled, so checking the copy leaves no pooled connection on the file.
        using var copy = new SqliteConnection($"Data Source={backup};Mode=ReadOnly;Pooling=False");
        copy.Open();
        using var cmd = copy.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM records WHERE FromUserId = 'erin'";
        // erin posts only in this test of this class, so the copy holds exactly her one row.
        Assert.Equal(1L, cmd.ExecuteScalar());
    }

    [Fact]
    public async Task AdminPage_IsServedAtRootAndAsFallback()
    {
        var client = bot.CreateClient();
        // The root and an unknown path both serve the admin page.
        foreach (var url in new[] { "/", "/some/page" })
        {
            var html = await client.GetStringAsync(url);
            Assert.Contains("导出本月", html);
            Assert.Contains("/admin/llm", html);
        }
    }
}
