/*
 * Checks the model-backed paths on a ModelBotFactory. Each test sets the canned answer
 * RecordingHandler gives, talks as a user, and then checks both the reply and the request body the
 * bot sent to the model. The handler is shared by the class's tests, so [^1] picks the request
 * made by the step just taken.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace RecordBot.Tests;

/// <summary>The jobs that go through Qwen or Grok, with Llm:ApiKey and Llm:GrokImage:ApiKey set.</summary>
public class ModelTests(ModelBotFactory bot) : IClassFixture<ModelBotFactory>
{
    [Fact]
    public async Task Classification_TodoWithDueDate_GetsLinkedReminder()
    {
        var shanghai = TimeZoneInfo.FindSystemTimeZoneById("Asia/Shanghai");
        // The expected due date is today's date in Asia/Shanghai plus five days, matching the
        // +08:00 offset the reminder is checked against below.
        var due = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, shanghai).DateTime).AddDays(5);
        bot.Handler.Classification = $$"""{"category":"待办","content":"交水费","amount":null,"dueDate":"{{due:yyyy-MM-dd}}"}""";

        var reply = await bot.SayAsync("alice", "五天后记得交水费");
        // A dueDate without a time is shown at 09:00.
        Assert.EndsWith($"[待办] 交水费 截止 {due:MM-dd} 09:00", reply);
        var ask = bot.Handler.BodiesTo("/chat/completions")[^1]["messages"]!;
        Assert.Contains("支出、收入、待办、笔记", (string?)ask[0]!["content"]);
        Assert.Equal("五天后记得交水费", (string?)ask[1]!["content"]);

        var id = BotFactory.IdFrom(reply);
        var row = await bot.RecordAsync(id, "alice");
        Assert.Equal("Open", row.GetProperty("todoStatus").GetString());
        var reminder = await bot.ReminderAsync(row.GetProperty("linkedReminderId").GetInt64());
        Assert.Equal("待办：交水费", reminder.GetProperty("content").GetString());
        // The linked reminder fires at 09:00 +08:00 on the due date.
        Assert.Equal(new DateTimeOffset(due.ToDateTime(new TimeOnly(9, 0)), TimeSpan.FromHours(8)),
            reminder.GetProperty("fireAt").GetDateTimeOffset());
    }

    [Fact]
    public async Task Reminder_TheModelsAnswerMakesTheReminder_ItsRefusalIsTold()
    {
        // The date and time come from the canned answer, so the UTC date serves here.
        var day = DateOnly.FromDateTime(DateTime.UtcNow).AddDays(10);
        bot.Handler.Reminder = $$"""{"ok":true,"content":"开会","fireAt":"{{day:yyyy-MM-dd}}T15:30:00+08:00","recurrence":"none"}""";

        var reply = await bot.SayAsync("erin", "提醒我下周一开会");
        Assert.StartsWith($"好的，我会在 {day:yyyy-MM-dd} 15:30 提醒你：开会", reply);
        var ask = bot.Handler.BodiesTo("/chat/completions")[^1]["messages"]!;
        Assert.Contains("你是提醒助手", (string?)ask[0]!["content"]);
        Assert.Equal("提醒我下周一开会", (string?)ask[1]!["content"]);
        var reminder = await bot.ReminderAsync(BotFactory.IdFrom(reply));
        Assert.Equal("开会", reminder.GetProperty("content").GetString());
        Assert.Equal("Pending", reminder.GetProperty("status").GetString());
        Assert.Equal(new DateTimeOffset(day.ToDateTime(new TimeOnly(15, 30)), TimeSpan.FromHours(8)),
            reminder.GetProperty("fireAt").GetDateTimeOffset());

        bot.Handler.Reminder = """{"ok":false,"content":null,"fireAt":null,"recurrence":"none","reason":"下周一是哪天？"}""";
        // When the model refuses, its reason is the whole reply.
        Assert.Equal("下周一是哪天？", await bot.SayAsync("erin", "提醒我下周一开会"));
    }

    [Fact]
    public async Task Chat_SendsHistoryAndPicture_OnlineModeSetsSearch()
    {
        bot.Handler.Media["chat-img"] = RecordingHandler.Png;
        await bot.SayAsync("bob", "聊天模式");
        Assert.Equal("答：你好", await bot.SayAsync("bob", "你好"));

        await bot.PostAsync("bob", BotFactory.Text("这是什么"), BotFactory.Image("chat-img"));
        Assert.Equal("答：这是什么", bot.Handler.TextsTo("bob")[^1]);
        var withImage = bot.Handler.BodiesTo("/chat/completions")[^1];
        var messages = withImage["messages"]!.AsArray();
        // The earlier 你好 turn and its answer go along as history before the new user message.
        Assert.Equal(["system", "user", "assistant", "user"], messages.Select(m => (string?)m!["role"]));
        Assert.Equal("答：你好", (string?)messages[2]!["content"]);
        // The picture goes inline as a base64 data URL in the first content part.
        Assert.StartsWith("data:image/png;base64,", (string?)messages[3]!["content"]![0]!["image_url"]!["url"]);
        // Plain chat leaves enable_search out of the request.
        Assert.Null(withImage["enable_search"]);

        await bot.SayAsync("bob", "联网聊天模式");
        Assert.Equal("答：今天有什么新闻", await bot.SayAsync("bob", "今天有什么新闻"));
        var online = bot.Handler.BodiesTo("/chat/completions")[^1];
        Assert.True((bool)online["enable_search"]!);
        // A mode switch starts a new conversation.
        Assert.Equal(2, online["messages"]!.AsArray().Count);
        // Leaves bob in record mode.
        await bot.SayAsync("bob", "记录模式");
    }

    [Theory]
    [InlineData("画图 一只橘猫", "正在画图，请稍等…", "/multimodal-generation/generation", "画图：一只橘猫")]
    [InlineData("绘图 海边日落", "正在用 Grok 绘图，请稍等…", "/images/edits", "绘图：海边日落")]
    public async Task Draw_WithReferencePicture_SendsAndRecordsTheImage(string command, string tip, string endpoint, string content)
    {
        bot.Handler.Media["ref"] = RecordingHandler.Png;
        // Each case posts as a different user, so TextsTo(user)[0] is that case's first reply.
        var user = command.StartsWith('画') ? "carol" : "dave";

        await bot.PostAsync(user, BotFactory.Text(command), BotFactory.Image("ref"));
        Assert.Equal(tip, bot.Handler.TextsTo(user)[0]);
        // Drawing finishes in the background: first the tip, then the saved-record reply; the
        // picture send has no text and is not counted.
        await BotFactory.Until(async () => bot.Handler.TextsTo(user).Count == 2);

        var picture = bot.Handler.Sent(user).Select(b => b["items"]![0]!).Single(i => (string?)i["type"] == "image");
        Assert.StartsWith("https://images.test/", (string?)picture["url"]);
        // The reference picture reached the drawing endpoint as a data URL.
        Assert.Contains("data:image/png;base64,", bot.Handler.BodiesTo(endpoint)[^1].ToJsonString());
        var saved = bot.Handler.TextsTo(user)[1];
        Assert.EndsWith($"[图片] {content}", saved);
        var id = BotFactory.IdFrom(saved);
        Assert.Equal("image", (await bot.RecordAsync(id, user)).GetProperty("contentType").GetString());
        // The stored media is the bytes downloaded from images.test.
        Assert.Equal(RecordingHandler.Png, await bot.CreateClient().GetByteArrayAsync($"/records/{id}/media"));
    }
}
