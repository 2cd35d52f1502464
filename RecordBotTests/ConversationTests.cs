/*
 * Drives the bot the way a WeChat user does: it posts through the webhook to one BotFactory that
 * has no model keys. It then checks the texts the gateway received and the rows the admin API
 * shows. xUnit shares the fixture, database included, across this class's tests. Each test
 * therefore posts as its own allowlisted user, so that reply counts and 「删除上一条」 never see another
 * test's rows.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using RecordBot.Data;
using RecordBot.Services;
using Xunit;

namespace RecordBot.Tests;

/// <summary>What a user does in a WeChat conversation, without a model key.</summary>
public class ConversationTests(BotFactory bot) : IClassFixture<BotFactory>
{
    private async Task<byte[]> MediaAsync(long id) =>
        await bot.CreateClient().GetByteArrayAsync($"/records/{id}/media");

    [Fact]
    public async Task Media_ImageVoiceAndFile_AreRecordedWithTheirFiles()
    {
        // These keys are the ids that the image and file items ask the media download to fetch.
        bot.Handler.Media["img-1"] = RecordingHandler.Png;
        bot.Handler.Media["file-1"] = "hello"u8.ToArray();

        // An image alone waits two seconds for a draw command before it is recorded.
        var before = bot.Handler.TextsTo("alice").Count;
        await bot.PostAsync("alice", BotFactory.Image("img-1"));
        // The image reply comes from background work after the POST returns, hence Until rather
        // than SayAsync.
        await BotFactory.Until(async () => bot.Handler.TextsTo("alice").Count > before);
        var image = BotFactory.IdFrom(bot.Handler.TextsTo("alice")[^1]);
        Assert.Equal("图片", (await bot.RecordAsync(image, "alice")).GetProperty("category").GetString());
        Assert.Equal(RecordingHandler.Png, await MediaAsync(image));

        await bot.PostAsync("alice", new { type = 3, voice_item = new { text = "心情不错" } });
        // No other row is written in between, so the voice note takes the next id, and its reply
        // is already there when PostAsync returns.
        Assert.Equal("已记录 #" + (image + 1) + " [笔记] [语音] 心情不错", bot.Handler.TextsTo("alice")[^1]);

        await bot.PostAsync("alice", new
        {
            type = 4,
            file_item = new { file_name = "../notes.txt", media = new { encrypt_query_param = "file-1", aes_key = "k" } },
        });
        // image + 2 relies on the same one-by-one ids; the file is already stored when PostAsync
        // returns.
        var file = await bot.RecordAsync(image + 2, "alice");
        Assert.Equal("file", file.GetProperty("contentType").GetString());
        // The "../" in the file name does not survive: the stored path only ends in _notes.txt.
        Assert.EndsWith("_notes.txt", file.GetProperty("mediaPath").GetString());
        Assert.Equal("hello"u8.ToArray(), await MediaAsync(image + 2));
    }

    [Fact]
    public async Task LookBack_ListStatsRangesAndExportPreview()
    {
        await bot.SayAsync("bob", "支出 咖啡 18");
        await bot.SayAsync("bob", "收入 工资 5000");

        Assert.Contains("[支出] 咖啡 18 ¥18", await bot.SayAsync("bob", "查询"));
        var month = await bot.SayAsync("bob", "统计");
        Assert.Contains("共 2 条", month);
        Assert.Contains("支出 ¥18", month);
        // Both rows were made today, so 今天 lists two and 昨天 has none.
        Assert.StartsWith("今天记录（2）", await bot.SayAsync("bob", "今天"));
        Assert.StartsWith("今天「咖啡」（1）", await bot.SayAsync("bob", "今天咖啡"));
        Assert.Contains("收入 ¥5000", await bot.SayAsync("bob", "今天统计"));
        Assert.Equal("昨天暂无记录。", await bot.SayAsync("bob", "昨天"));
        var export = await bot.SayAsync("bob", "导出本月");
        Assert.Contains("导出预览：共 2 条，支出 ¥18", export);
        // The income row's CSV line: category, then content, then amount.
        Assert.Contains(",收入,工资 5000,5000", export);
    }

    [Fact]
    public async Task Edit_AmountCategoryDeleteAndDeleteLast()
    {
        var first = BotFactory.IdFrom(await bot.SayAsync("carol", "支出 咖啡 18"));
        var second = BotFactory.IdFrom(await bot.SayAsync("carol", "笔记 买灯泡"));

        // 改金额 changes the amount from 18 to 20.
        Assert.EndsWith("→ ¥20", await bot.SayAsync("carol", $"改金额 {first} 20"));
        // 工资 is given as the new category, yet the reply and the stored row both show 收入.
        Assert.Equal($"已改分类 #{first} → [收入] 咖啡 18", await bot.SayAsync("carol", $"改分类 {first} 工资"));
        var row = await bot.RecordAsync(first, "carol");
        Assert.Equal(20m, row.GetProperty("amount").GetDecimal());
        Assert.Equal("收入", row.GetProperty("category").GetString());

        // 删除上一条 takes this user's newest row, which is second.
        Assert.StartsWith($"已删除 #{second}", await bot.SayAsync("carol", "删除上一条"));
        Assert.StartsWith($"已删除 #{first}", await bot.SayAsync("carol", $"删除 {first}"));
        // Once deleted, the id gets the same answer as one that never existed, and with both rows
        // gone 删除上一条 has nothing left.
        Assert.Equal($"找不到记录 #{first}", await bot.SayAsync("carol", $"删除 {first}"));
        Assert.Equal("暂无记录可删。", await bot.SayAsync("carol", "删除上一条"));
    }

    [Fact]
    public async Task OwnerCheck_AnotherUsersRecordIsNotFound()
    {
        var id = BotFactory.IdFrom(await bot.SayAsync("dave", "待办 交房租"));

        // Another user's id gets the same answer as a missing id, and the row checked below is
        // unchanged.
        Assert.Equal($"找不到记录 #{id}", await bot.SayAsync("erin", $"改金额 {id} 1"));
        Assert.Equal($"找不到记录 #{id}", await bot.SayAsync("erin", $"改分类 {id} 支出"));
        Assert.Equal($"找不到记录 #{id}", await bot.SayAsync("erin", $"删除 {id}"));
        Assert.Equal($"找不到待办 #{id}", await bot.SayAsync("erin", $"完成 {id}"));
        Assert.Equal($"找不到待办 #{id}", await bot.SayAsync("erin", $"延期 {id} 明天"));

        var row = await bot.RecordAsync(id, "dave");
        Assert.Equal("待办", row.GetProperty("category").GetString());
        Assert.Equal("Open", row.GetProperty("todoStatus").GetString());
        Assert.Equal(JsonValueKind.Null, row.GetProperty("amount").ValueKind);
    }

    [Fact]
    public async Task Todos_ListCompleteAndDeferWithNewReminder()
    {
        var id = BotFactory.IdFrom(await bot.SayAsync("frank", "待办 交房租"));
        Assert.Contains($"#{id} 交房租", await bot.SayAsync("frank", "我的待办"));

        var first = await bot.SayAsync("frank", $"延期 {id} 明天");
        var firstReminder = (await bot.RecordAsync(id, "frank")).GetProperty("linkedReminderId").GetInt64();
        Assert.Contains($"（提醒 #{firstReminder}）", first);
        // 明天 without an hour gives 09:00.
        Assert.Contains("09:00", first);
        var second = await bot.SayAsync("frank", $"延期 {id} 后天10点");
        var row = await bot.RecordAsync(id, "frank");
        var secondReminder = row.GetProperty("linkedReminderId").GetInt64();
        Assert.Contains("10:00", second);
        // Deferring again cancels the earlier linked reminder and links a new one whose fire time
        // equals the new due time.
        Assert.Equal("Cancelled", (await bot.ReminderAsync(firstReminder)).GetProperty("status").GetString());
        var pending = await bot.ReminderAsync(secondReminder);
        Assert.Equal("待办：交房租", pending.GetProperty("content").GetString());
        Assert.Equal(row.GetProperty("dueAt").GetDateTimeOffset(), pending.GetProperty("fireAt").GetDateTimeOffset());

        Assert.Equal($"已完成待办 #{id} 交房租", await bot.SayAsync("frank", $"完成 {id}"));
        Assert.Equal("Cancelled", (await bot.ReminderAsync(secondReminder)).GetProperty("status").GetString());
        Assert.Equal("Done", (await bot.RecordAsync(id, "frank")).GetProperty("todoStatus").GetString());
        Assert.StartsWith("暂无未完成待办", await bot.SayAsync("frank", "我的待办"));
    }

    [Fact]
    public async Task Reminders_CreateListCancelAndDispatch()
    {
        var created = await bot.SayAsync("grace", "提醒我明天8点50打卡");
        var id = BotFactory.IdFrom(created);
        // 8点50 is read as 08:50.
        Assert.Contains("08:50 提醒你：打卡", created);
        await bot.SayAsync("grace", "每天早上七点半提醒我吃药");
        Assert.Contains("每天 07:30 吃药", await bot.SayAsync("grace", "我的提醒"));
        Assert.Equal($"已取消提醒 #{id}", await bot.SayAsync("grace", $"取消提醒 {id}"));
        // A cancelled reminder is no longer Pending, so a second cancel finds nothing.
        Assert.Equal($"找不到待发送的提醒 #{id}", await bot.SayAsync("grace", $"取消提醒 {id}"));

        // Due reminders: a one-shot, a daily one two days and an hour late, and one whose send fails.
        var now = DateTimeOffset.UtcNow;
        ReminderEntity once, daily, failing;
        using (var scope = bot.Services.CreateScope())
        {
            var reminders = scope.ServiceProvider.GetRequiredService<IReminderService>();
            // Written through the service rather than the webhook, so the reminders are already
            // due, and the dispatcher's next pass picks them up within five seconds.
            once = await reminders.CreateAsync("heidi", "喝水", now.AddMinutes(-1), "ctx-h", null);
            daily = await reminders.CreateAsync("heidi", "吃药", now.AddDays(-2).AddHours(-1), "ctx-h", null, ReminderRecurrence.Daily);
            failing = await reminders.CreateAsync("heidi", "坏掉的提醒", now.AddMinutes(-1), "ctx-h", null);
        }

        // The daily reminder stays Pending, so its send shows only through sentAt.
        await BotFactory.Until(async () => (await bot.ReminderAsync(failing.Id)).GetProperty("status").GetString() == "Failed"
                                           && (await bot.ReminderAsync(once.Id)).GetProperty("status").GetString() == "Sent"
                                           && (await bot.ReminderAsync(daily.Id)).GetProperty("sentAt").ValueKind != JsonValueKind.Null);
        Assert.Contains("⏰ 提醒：喝水", bot.Handler.TextsTo("heidi"));
        Assert.Contains("⏰ 提醒：吃药", bot.Handler.TextsTo("heidi"));
        // The first send to heidi carries the context token stored on the reminder.
        Assert.Equal("ctx-h", (string?)bot.Handler.Sent("heidi")[0]["context_token"]);
        var next = await bot.ReminderAsync(daily.Id);
        Assert.Equal("Pending", next.GetProperty("status").GetString());
        // Created two days and an hour late, FireAt steps three whole days to 23 hours after the
        // send.
        Assert.Equal(daily.FireAt.AddDays(3), next.GetProperty("fireAt").GetDateTimeOffset());
        // The handler answers 500 for text holding 坏掉, and the test expects the stored LastError
        // to mention that status.
        Assert.Contains("500", (await bot.ReminderAsync(failing.Id)).GetProperty("lastError").GetString());
    }

    [Fact]
    public async Task Modes_AndHelp_WithoutModelKeyChatGivesHint()
    {
        Assert.Contains("定时提醒", await bot.SayAsync("ivan", "帮助"));
        Assert.StartsWith("已切换到【聊天模式】", await bot.SayAsync("ivan", "聊天模式"));
        Assert.StartsWith("当前是【聊天模式】", await bot.SayAsync("ivan", "当前模式"));
        // Without Llm:ApiKey, chat mode only gives the configuration hint.
        Assert.Equal("聊天模式需要配置千问 API Key（Llm:ApiKey）。", await bot.SayAsync("ivan", "你好"));
        // Record-only commands are chat text in chat mode.
        Assert.Equal("聊天模式需要配置千问 API Key（Llm:ApiKey）。", await bot.SayAsync("ivan", "查询"));
        Assert.StartsWith("已切换到【记录模式】", await bot.SayAsync("ivan", "记录模式"));
        // Back in record mode, the same text is recorded.
        Assert.StartsWith("已记录", await bot.SayAsync("ivan", "你好"));
    }
}
