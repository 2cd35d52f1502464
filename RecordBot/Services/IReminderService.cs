/*
 * Contracts for reminder storage and for parsing reminder text. ClaimDueAsync takes the current
 * UTC time and a batch size. MarkSentAsync and MarkFailedAsync take a reminder id, and a failure
 * also carries an error text for ReminderEntity.LastError, which holds up to 500 characters.
 */
using RecordBot.Data;

namespace RecordBot.Services;

public interface IReminderService
{
    Task<ReminderEntity> CreateAsync(
        string fromUserId,
        string content,
        DateTimeOffset fireAtUtc,
        string contextToken,
        string sourceMessageId,
        ReminderRecurrence recurrence = ReminderRecurrence.None,
        CancellationToken ct = default);

    Task<IReadOnlyList<ReminderEntity>> ListPendingAsync(string fromUserId, int take = 10, CancellationToken ct = default);

    Task<IReadOnlyList<ReminderEntity>> ListRecentAsync(string? userId = null, int take = 50, CancellationToken ct = default);

    /// <summary>
    /// Scoped by fromUserId, unlike CancelByIdAsync, which takes only the id.
    /// </summary>
    Task<bool> CancelAsync(string fromUserId, long id, CancellationToken ct = default);

    Task<bool> CancelByIdAsync(long id, CancellationToken ct = default);

    /// <summary>领取到期提醒。</summary>
    Task<IReadOnlyList<ReminderEntity>> ClaimDueAsync(DateTimeOffset nowUtc, int take = 20, CancellationToken ct = default);

    Task MarkSentAsync(long id, CancellationToken ct = default);

    Task MarkFailedAsync(long id, string error, CancellationToken ct = default);
}

public interface IReminderParser
{
    /// <summary>
    /// Takes no current time, unlike IQwenIntentClient.ParseReminderAsync, which needs nowLocal.
    /// </summary>
    Task<ReminderParseResult> ParseAsync(string text, CancellationToken ct = default);
}
