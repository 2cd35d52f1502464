/*
 * Stores reminders in the EF context and moves them through their states. CreateAsync adds a
 * Pending row, and ReminderDispatcher reads due rows through ClaimDueAsync. The dispatcher then
 * reports each row through MarkSentAsync or MarkFailedAsync, and the cancel methods turn a Pending
 * row Cancelled. ClaimDueAsync changes no row, so a due row stays due until a Mark method or a
 * cancel updates it. Reads use untracked queries, and writes load the row again by id so the
 * change is tracked and saved.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using RecordBot.Data;

namespace RecordBot.Services;

/// <summary>
/// 提醒的存取。SQLite 的 EF 提供程序不能在 SQL 里比较或排序 DateTimeOffset，所以状态和用户在库里筛，
/// 时间在内存里筛，与 RecordService.ListAsync 相同。
/// </summary>
public sealed class ReminderService(AppDbContext db) : IReminderService
{
    public async Task<ReminderEntity> CreateAsync(
        string fromUserId,
        string content,
        DateTimeOffset fireAtUtc,
        string? contextToken,
        string? sourceMessageId,
        ReminderRecurrence recurrence = ReminderRecurrence.None,
        CancellationToken ct = default)
    {
        var row = new ReminderEntity
        {
            FromUserId = fromUserId,
            Content = content,
            FireAt = fireAtUtc.ToUniversalTime(),
            Status = ReminderStatus.Pending,
            Recurrence = recurrence,
            ContextToken = contextToken,
            SourceMessageId = sourceMessageId,
        };
        db.Reminders.Add(row);
        await db.SaveChangesAsync(ct);
        return row;
    }

    public async Task<IReadOnlyList<ReminderEntity>> ListPendingAsync(string fromUserId, int take = 10, CancellationToken ct = default)
    {
        var rows = await db.Reminders.AsNoTracking()
            .Where(x => x.FromUserId == fromUserId && x.Status == ReminderStatus.Pending)
            .ToListAsync(ct);
        // Sorting and cutting happen after loading, so the 10 returned are this user's earliest
        // Pending reminders.
        return rows.OrderBy(x => x.FireAt).Take(take).ToList();
    }

    public async Task<IReadOnlyList<ReminderEntity>> ListRecentAsync(string? userId = null, int take = 50, CancellationToken ct = default)
    {
        IQueryable<ReminderEntity> q = db.Reminders.AsNoTracking();
        // A blank userId lists every user's reminders. Ids grow with each insert, so the highest
        // ids are the newest rows.
        if (!string.IsNullOrWhiteSpace(userId))
            q = q.Where(x => x.FromUserId == userId);
        return await q.OrderByDescending(x => x.Id).Take(take).ToListAsync(ct);
    }

    public Task<bool> CancelAsync(string fromUserId, long id, CancellationToken ct = default) =>
        CancelPendingAsync(x => x.Id == id && x.FromUserId == fromUserId, ct);

    public Task<bool> CancelByIdAsync(long id, CancellationToken ct = default) =>
        CancelPendingAsync(x => x.Id == id, ct);

    public async Task<IReadOnlyList<ReminderEntity>> ClaimDueAsync(DateTimeOffset nowUtc, int take = 20, CancellationToken ct = default)
    {
        var rows = await db.Reminders.AsNoTracking()
            .Where(x => x.Status == ReminderStatus.Pending)
            .ToListAsync(ct);
        // Loads every user's Pending rows, then keeps those whose FireAt is at or before nowUtc,
        // earliest first, and returns at most take of them.
        return rows.Where(x => x.FireAt <= nowUtc).OrderBy(x => x.FireAt).Take(take).ToList();
    }

    public async Task MarkSentAsync(long id, CancellationToken ct = default)
    {
        // The rows from ClaimDueAsync are untracked, so the row is fetched again here for the
        // change to be saved; an unknown id does nothing.
        var row = await db.Reminders.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (row is null) return;
        var now = DateTimeOffset.UtcNow;
        row.SentAt = now;
        if (row.Recurrence == ReminderRecurrence.Daily)
        {
            // A daily reminder stays Pending under the same id, so 「取消提醒 N」 keeps working; its
            // next firing is the first whole-day step after now.
            while (row.FireAt <= now)
                row.FireAt = row.FireAt.AddDays(1);
        }
        else
        {
            row.Status = ReminderStatus.Sent;
        }

        await db.SaveChangesAsync(ct);
    }

    public async Task MarkFailedAsync(long id, string error, CancellationToken ct = default)
    {
        var row = await db.Reminders.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (row is null) return;
        row.Status = ReminderStatus.Failed;
        // An error of 620 characters keeps its first 500; a shorter one is stored whole.
        row.LastError = error.Length > 500 ? error[..500] : error;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Only a Pending row can be cancelled; anything else reports false.</summary>
    private async Task<bool> CancelPendingAsync(Expression<Func<ReminderEntity, bool>> match, CancellationToken ct)
    {
        // A tracked query, so the Status set below is saved; a row that matches but is not Pending
        // gives null and so false.
        var row = await db.Reminders.Where(match)
            .FirstOrDefaultAsync(x => x.Status == ReminderStatus.Pending, ct);
        if (row is null) return false;
        row.Status = ReminderStatus.Cancelled;
        await db.SaveChangesAsync(ct);
        return true;
    }
}
