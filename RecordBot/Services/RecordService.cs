using System.Globalization;
using System.Text;
using Microsoft.EntityFrameworkCore;
using RecordBot.Data;

namespace RecordBot.Services;

/// <summary>
/// Totals for a range: Count counts every row, while Expense and Income sum Amount over the "支出"
/// and "收入" rows.
/// </summary>
public sealed record RecordStats(int Count, decimal Expense, decimal Income);

/// <summary>
/// One calendar day in the caller's time zone. Date is the yyyy-MM-dd key used for grouping, and a
/// day with no rows gets zeros.
/// </summary>
public sealed record DailyStatPoint(string Date, decimal Expense, decimal Income, int Count);

public sealed class RecordService : IRecordService
{
    /// <summary>
    /// Context from the constructor; every method of this instance reads and saves through it.
    /// </summary>
    private AppDbContext _db;

    public RecordService(AppDbContext db) => _db = db;

    /// <summary>
    /// Read without tracking, so edits to the returned entity are not saved by this context. If
    /// several rows share the message id, the first one the database returns is used.
    /// </summary>
    public Task<RecordEntity?> FindByMessageIdAsync(string messageId, CancellationToken ct = default) =>
        _db.Records.AsNoTracking().FirstOrDefaultAsync(x => x.MessageId == messageId, ct);

    public Task<RecordEntity?> FindByIdAsync(long id, CancellationToken ct = default) =>
        _db.Records.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);

    public async Task<RecordEntity> AddAsync(RecordEntity entity, CancellationToken ct = default)
    {
        _db.Records.Add(entity);
        await _db.SaveChangesAsync(ct);
        return entity;
    }

    public async Task<RecordEntity?> UpdateAsync(long id, string? ownerUserId, string? category = null, decimal? amount = null,
        bool clearAmount = false, string? content = null, DateTimeOffset? dueAt = null, bool clearDueAt = false,
        TodoStatus? todoStatus = null, long? linkedReminderId = null, bool clearLinkedReminderId = false,
        CancellationToken ct = default)
    {
        // Tracked query, unlike the finders, so the field changes below are written by
        // SaveChangesAsync.
        var row = await _db.Records.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (row is null) return null;
        // A blank ownerUserId skips the owner check, and a non-matching owner gives the same null
        // as a missing row.
        if (!string.IsNullOrWhiteSpace(ownerUserId) &&
            !string.Equals(row.FromUserId, ownerUserId, StringComparison.Ordinal))
            return null;
        if (!string.IsNullOrWhiteSpace(category)) row.Category = category.Trim();
        // Clear flags win over values: clearAmount with amount 5 leaves Amount null.
        if (clearAmount) row.Amount = null;
        else if (amount is not null) row.Amount = amount;
        if (content is not null) row.Content = content;
        if (clearDueAt) row.DueAt = null;
        else if (dueAt is not null) row.DueAt = dueAt.Value.ToUniversalTime();
        if (todoStatus is not null) row.TodoStatus = todoStatus.Value;
        if (clearLinkedReminderId) row.LinkedReminderId = null;
        else if (linkedReminderId is not null) row.LinkedReminderId = linkedReminderId;
        if (!string.IsNullOrWhiteSpace(category))
        {
            if (row.Category == "待办" && row.TodoStatus == TodoStatus.None)
                row.TodoStatus = TodoStatus.Open;
            else if (row.Category != "待办" && row.TodoStatus != TodoStatus.None)
            {
                row.TodoStatus = TodoStatus.None;
                row.DueAt = null;
            }
        }

        await _db.SaveChangesAsync(ct);
        return row;
    }

    public async Task<bool> DeleteAsync(long id, string? ownerUserId, CancellationToken ct = default)
    {
        var row = await _db.Records.FirstOrDefaultAsync(x => x.Id == id, ct);
        // A missing row and a wrong owner both return false, so callers cannot tell them apart.
        if (row is null) return false;
        if (!string.IsNullOrWhiteSpace(ownerUserId) &&
            !string.Equals(row.FromUserId, ownerUserId, StringComparison.Ordinal))
            return false;
        _db.Records.Remove(row);
        await _db.SaveChangesAsync(ct);
        return true;
    }

    public async Task<int> DeleteManyAsync(IReadOnlyList<long> ids, string ownerUserId, CancellationToken ct = default)
    {
        if (ids.Count == 0) return 0;
        // Contains becomes a set test in the query, so duplicate ids match each row once. The
        // count returned is rows removed, not ids given.
        var q = _db.Records.Where(x => ids.Contains(x.Id));
        // A blank owner drops the owner filter, and matching rows of any user are deleted.
        if (!string.IsNullOrWhiteSpace(ownerUserId))
            q = q.Where(x => x.FromUserId == ownerUserId);
        var rows = await q.ToListAsync(ct);
        if (rows.Count == 0) return 0;
        _db.Records.RemoveRange(rows);
        await _db.SaveChangesAsync(ct);
        return rows.Count;
    }

    public Task<IReadOnlyList<RecordEntity>> ListRecentAsync(string userId, int take, CancellationToken ct = default) =>
        ListAsync(userId, take, null, null, null, null, null, ct);

    public async Task<IReadOnlyList<RecordEntity>> ListAsync(
        string userId,
        int take,
        string? category = null,
        DateTimeOffset? fromInclusive = null,
        DateTimeOffset? toExclusive = null,
        string? contentContains = null,
        TodoStatus? todoStatus = null,
        CancellationToken ct = default)
    {
        // A zero or negative take returns one row. The API and the chat commands pass their own
        // limits; the totals and the export pass int.MaxValue to cover every row in their range.
        take = Math.Max(take, 1);
        IQueryable<RecordEntity> q = _db.Records.AsNoTracking().AsQueryable();
        // A blank userId lists rows from all users.
        if (!string.IsNullOrWhiteSpace(userId))
            q = q.Where(x => x.FromUserId == userId);
        if (!string.IsNullOrWhiteSpace(category))
            q = q.Where(x => x.Category == category);
        if (todoStatus is not null)
            q = q.Where(x => x.TodoStatus == todoStatus.Value);
        // The user, category and status filters run in the database. The range and text filters
        // below run in memory on every row this query loads.
        var list = await q.ToListAsync(ct);
        IEnumerable<RecordEntity> resultQuery = list;
        if (fromInclusive is not null)
            resultQuery = resultQuery.Where(x => x.CreatedAt >= fromInclusive.Value);
        if (toExclusive is not null)
            resultQuery = resultQuery.Where(x => x.CreatedAt < toExclusive.Value);
        if (!string.IsNullOrWhiteSpace(contentContains))
            resultQuery = resultQuery.Where(x => x.Content.Contains(contentContains, StringComparison.OrdinalIgnoreCase));
        // Sorts newest first, then cuts to take, so take 10 keeps the ten latest matches.
        return resultQuery
            .OrderByDescending(x => x.CreatedAt)
            .Take(take)
            .ToList();
    }

    public async Task<RecordStats> StatsInRangeAsync(string userId, DateTimeOffset fromInclusive,
        DateTimeOffset toExclusive, CancellationToken ct = default)
    {
        // Totals come from every row in the range. Count is the number of rows, and rows without an
        // Amount still count.
        var rows = await ListAsync(userId, int.MaxValue, null, fromInclusive, toExclusive, null, null, ct);
        var expense = rows.Where(x => x.Category == "支出" && x.Amount is not null).Sum(x => x.Amount!.Value);
        var income = rows.Where(x => x.Category == "收入" && x.Amount is not null).Sum(x => x.Amount!.Value);
        return new RecordStats(rows.Count, expense, income);
    }

    public Task<RecordStats> StatsThisMonthAsync(string userId, CancellationToken ct = default)
    {
        // The month runs from midnight UTC on the first of the current UTC month to the first of
        // the next. AddMonths moves December into January of the next year.
        var now = DateTimeOffset.UtcNow;
        var from = new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, TimeSpan.Zero);
        var to = from.AddMonths(1);
        return StatsInRangeAsync(userId, from, to, ct);
    }

    public async Task<IReadOnlyList<DailyStatPoint>> DailyStatsAsync(string userId, DateTimeOffset fromInclusive,
        DateTimeOffset toExclusive, TimeZoneInfo tz, CancellationToken ct = default)
    {
        var rows = await ListAsync(userId, int.MaxValue, null, fromInclusive, toExclusive, null, null, ct);
        // Each row is keyed by its creation date in tz, so a row at 23:30 UTC lands on the next
        // day in a zone at UTC+8.
        var dict = rows.GroupBy(x => TimeZoneInfo.ConvertTime(x.CreatedAt, tz).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
            .ToDictionary(
                g => g.Key,
                g => new DailyStatPoint(
                    g.Key,
                    g.Where(x => x.Category == "支出" && x.Amount is not null).Sum(x => x.Amount!.Value),
                    g.Where(x => x.Category == "收入" && x.Amount is not null).Sum(x => x.Amount!.Value),
                    g.Count()));
        var list = new List<DailyStatPoint>();
        // Walks local calendar days from the start day up to, but not including, the day of
        // toExclusive. A range from local midnight on one day to local midnight three days later
        // gives three points.
        var cur = TimeZoneInfo.ConvertTime(fromInclusive, tz).Date;
        var end = TimeZoneInfo.ConvertTime(toExclusive, tz).Date;
        while (cur < end)
        {
            var key = cur.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            list.Add(dict.TryGetValue(key, out var p) ? p : new DailyStatPoint(key, 0m, 0m, 0));
            cur = cur.AddDays(1);
        }

        return list;
    }

    public async Task<string> ExportCsvAsync(string userId, DateTimeOffset? fromInclusive, DateTimeOffset? toExclusive,
        string? category, CancellationToken ct = default)
    {
        // Export takes every matching row and writes them oldest first.
        var rows = await ListAsync(userId, int.MaxValue, category, fromInclusive, toExclusive, null, null, ct);
        var sb = new StringBuilder();
        // The header order matches the order in which each row's columns are appended below.
        sb.AppendLine("Id,CreatedAt,FromUserId,Category,ContentType,Content,Amount,TodoStatus,DueAt,MediaPath");
        foreach (var r in rows.OrderBy(x => x.CreatedAt))
        {
            // Id and Amount are written without quoting; Amount uses the invariant culture, so its
            // decimal separator is a dot.
            sb.Append(r.Id).Append(',');
            sb.Append(Csv(r.CreatedAt.ToString("o", CultureInfo.InvariantCulture))).Append(',');
            sb.Append(Csv(r.FromUserId)).Append(',');
            sb.Append(Csv(r.Category)).Append(',');
            sb.Append(Csv(r.ContentType)).Append(',');
            sb.Append(Csv(r.Content)).Append(',');
            sb.Append(r.Amount?.ToString(CultureInfo.InvariantCulture) ?? "").Append(',');
            // Append takes the enum as an object, so its name rather than its number is written.
            sb.Append(r.TodoStatus).Append(',');
            sb.Append(r.DueAt is { } d ? Csv(d.ToString("o", CultureInfo.InvariantCulture)) : "").Append(',');
            // A null MediaPath becomes an empty last column.
            sb.Append(Csv(r.MediaPath ?? ""));
            sb.AppendLine();
        }

        return sb.ToString();
    }

    /// <summary>
    /// Quotes a field only when it holds a quote, comma or line break, and doubles inner quotes, so
    /// a"b,c becomes "a""b,c".
    /// </summary>
    private static string Csv(string value)
    {
        if (value.Contains('"') || value.Contains(',') || value.Contains('\n') || value.Contains('\r'))
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        return value;
    }
}
