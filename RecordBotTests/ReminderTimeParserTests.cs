/*
 * Tests ReminderParser against a fixed clock at 20:00 on day 15 in +08:00. TryParseLocal returns
 * success along with a result holding the content, the local fire time and the recurrence, and the
 * result's Ok mirrors the return value. Relative days, minute offsets, and ASCII, full-width and
 * Chinese numerals all resolve to a local time. A past time is refused when the text pins it to
 * today, and a date that has already passed rolls forward. TryParseChineseInt and
 * LooksLikeReminder are checked as standalone helpers.
 */
using RecordBot.Services;
using Xunit;

namespace RecordBot.Tests;

public class ReminderTimeParserTests
{
    /// <summary>2026-10-15（周四）20:00 +08:00，便于「明天」推算</summary>
    private static readonly DateTimeOffset Now = new(2026, 10, 15, 20, 0, 0, TimeSpan.FromHours(8));

    /// <summary>
    /// 30分钟后 from 20:00 gives 20:30 the same day, and 后天10点半 gives day 17 at 10:30. Each phrase
    /// here is one-off, so the recurrence is None.
    /// </summary>
    [Theory]
    [InlineData("提醒我明天8点50打卡", true, "打卡", 16, 8, 50)]
    [InlineData("提醒我明天08:50打卡", true, "打卡", 16, 8, 50)]
    [InlineData("提醒我明天８点５０打卡", true, "打卡", 16, 8, 50)]
    [InlineData("叫我明天9点开会", true, "开会", 16, 9, 0)]
    [InlineData("提醒我后天10点半出门", true, "出门", 17, 10, 30)]
    [InlineData("提醒我30分钟后喝水", true, "喝水", 15, 20, 30)]
    [InlineData("明天六点四十提醒我起床", true, "起床", 16, 6, 40)]
    public void TryParseLocal_CommonPhrases(
        string input,
        bool ok,
        string content,
        int day,
        int hour,
        int minute)
    {
        var parsed = ReminderParser.TryParseLocal(input, Now, out var r);
        Assert.Equal(ok, parsed);
        Assert.Equal(ok, r.Ok);

        if (!ok)
        {
            return;
        }

        Assert.Contains(content, r.Content);
        Assert.Equal(day, r.FireAtLocal.Day);
        Assert.Equal(hour, r.FireAtLocal.Hour);
        Assert.Equal(minute, r.FireAtLocal.Minute);
        Assert.Equal(Data.ReminderRecurrence.None, r.Recurrence);
    }

    [Fact]
    public void TryParseLocal_DailyChineseTime()
    {
        var parsed = ReminderParser.TryParseLocal(
            "每天早上八点五十提醒我打卡",
            Now,
            out var r);
        Assert.True(parsed);
        Assert.True(r.Ok);
        Assert.Equal(Data.ReminderRecurrence.Daily, r.Recurrence);
        Assert.Contains("打卡", r.Content);
        Assert.Equal(16, r.FireAtLocal.Day);
        Assert.Equal(8, r.FireAtLocal.Hour);
        Assert.Equal(50, r.FireAtLocal.Minute);
    }

    /// <summary>
    /// At 07:00 the daily 8:50 is still ahead, so the first firing stays on day 15, while from
    /// 20:00 it moves to day 16.
    /// </summary>
    [Fact]
    public void TryParseLocal_DailySameDayIfStillFuture()
    {
        var morning = new DateTimeOffset(2026, 10, 15, 7, 0, 0, TimeSpan.FromHours(8));
        var parsed = ReminderParser.TryParseLocal(
            "每天早上8点50提醒我打卡",
            morning,
            out var r);
        Assert.True(parsed);
        Assert.Equal(Data.ReminderRecurrence.Daily, r.Recurrence);
        Assert.Equal(15, r.FireAtLocal.Day);
        Assert.Equal(8, r.FireAtLocal.Hour);
        Assert.Equal(50, r.FireAtLocal.Minute);
    }

    /// <summary>
    /// At 20:00 a time earlier today is refused when the text says 今天, while a bare time moves
    /// to tomorrow.
    /// </summary>
    [Fact]
    public void TryParseLocal_PastTimeToday_IsRefused_BareTimeMovesToTomorrow()
    {
        Assert.False(ReminderParser.TryParseLocal("提醒我今天8点打卡", Now, out var refused));
        Assert.False(refused.Ok);

        Assert.True(ReminderParser.TryParseLocal("8点提醒我打卡", Now, out var bare));
        Assert.Equal(new DateTimeOffset(2026, 10, 16, 8, 0, 0, TimeSpan.FromHours(8)), bare.FireAtLocal);
    }

    /// <summary>
    /// A month-day already past this year means next year; with no clock time it fires at 09:00.
    /// </summary>
    [Fact]
    public void TryParseLocal_MonthDayBeforeToday_RollsToNextYear()
    {
        Assert.True(ReminderParser.TryParseLocal("提醒我3月1日交税", Now, out var r));
        Assert.Equal(new DateTimeOffset(2027, 3, 1, 9, 0, 0, TimeSpan.FromHours(8)), r.FireAtLocal);
        Assert.Contains("交税", r.Content);
    }

    /// <summary>
    /// Covers single digits, a bare 十 as ten, 十 followed by a units digit, and a digit followed by
    /// 十 as tens.
    /// </summary>
    [Theory]
    [InlineData("六", 6)]
    [InlineData("十", 10)]
    [InlineData("十二", 12)]
    [InlineData("四十", 40)]
    [InlineData("五十", 50)]
    public void TryParseChineseInt_Works(string input, int expected)
    {
        Assert.True(ReminderParser.TryParseChineseInt(input, out var n));
        Assert.Equal(expected, n);
    }

    [Theory]
    [InlineData("提醒我明天8点50打卡", true)]
    [InlineData("叫我5分钟后", true)]
    [InlineData("每天早上八点五十提醒我打卡", true)]
    [InlineData("午餐花了35", false)]
    [InlineData("待办 买菜", false)]
    public void LooksLikeReminder_Works(string input, bool expected)
    {
        Assert.Equal(expected, ReminderParser.LooksLikeReminder(input));
    }
}
