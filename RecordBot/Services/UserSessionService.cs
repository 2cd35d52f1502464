/*
 * Stores each user's bot mode and a log of processed message ids in the database through
 * AppDbContext. A short per-user chat history lives in a static in-memory dictionary, shared by
 * all instances and lost on restart. Switching into either chat mode saves the mode first, then
 * drops that user's history.
 */
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using RecordBot.Data;

namespace RecordBot.Services;

public sealed class UserSessionService(AppDbContext db) : IUserSessionService
{
    public async Task<BotMode> GetModeAsync(string userId, CancellationToken ct = default)
    {
        var row = await db.UserSessions.AsNoTracking()
            .FirstOrDefaultAsync(x => x.UserId == userId, ct);
        // A user with no stored row is in Record mode.
        return row?.Mode ?? BotMode.Record;
    }

    /// <summary>进入聊天模式时清空该用户内存对话历史（不从磁盘持久化）。</summary>
    public async Task SetModeAsync(string userId, BotMode mode, CancellationToken ct = default)
    {
        var row = await db.UserSessions.FirstOrDefaultAsync(x => x.UserId == userId, ct);
        if (row is null)
        {
            db.UserSessions.Add(new UserSessionEntity
            {
                UserId = userId,
                Mode = mode,
                UpdatedAt = DateTimeOffset.UtcNow,
            });
        }
        else
        {
            row.Mode = mode;
            row.UpdatedAt = DateTimeOffset.UtcNow;
        }

        await db.SaveChangesAsync(ct);

        // History is cleared only after the save succeeds; if SaveChangesAsync throws, the old
        // history stays.
        if (mode == BotMode.Chat || mode == BotMode.ChatOnline)
            ClearChatHistory(userId);
    }

    public async Task<bool> TryMarkSeenAsync(string messageId, CancellationToken ct = default)
    {
        // Check-then-insert: the method returns true only when this call stores the id. A save
        // failing with DbUpdateException is also reported as already seen.
        var exists = await db.SeenMessages.AnyAsync(x => x.MessageId == messageId, ct);
        if (exists) return false;

        db.SeenMessages.Add(new SeenMessageEntity
        {
            MessageId = messageId,
            SeenAt = DateTimeOffset.UtcNow,
        });
        try
        {
            await db.SaveChangesAsync(ct);
            return true;
        }
        catch (DbUpdateException)
        {
            return false;
        }
    }

    public async Task ForgetSeenAsync(string messageId, CancellationToken ct = default)
    {
        // Removing the row lets TryMarkSeenAsync accept the same id again; an unknown id is
        // ignored.
        var row = await db.SeenMessages.FirstOrDefaultAsync(x => x.MessageId == messageId, ct);
        if (row is null) return;

        db.SeenMessages.Remove(row);
        await db.SaveChangesAsync(ct);
    }

    // --- 聊天对话历史（内存，每条消息构建 messages 数组）---

    /// <summary>仅在本轮模型调用成功后调用；不落库。</summary>
    public void AppendChatTurn(string userId, string userText, string assistantText)
    {
        var list = ChatHistories.GetOrAdd(userId, _ => []);
        // Locking the list itself serialises appends and snapshots for one user without blocking
        // other users.
        lock (list)
        {
            list.Add(("user", userText));
            list.Add(("assistant", assistantText));
            // Trims oldest first, two messages per turn. E.g. a ninth turn brings the list to 18
            // messages and drops the two oldest, keeping user/assistant pairs aligned.
            while (list.Count > MaxHistoryTurns * 2)
                list.RemoveAt(0);
        }
    }

    public IReadOnlyList<(string Role, string Content)> GetChatHistory(string userId)
    {
        if (!ChatHistories.TryGetValue(userId, out var list))
            return [];
        lock (list) return list.ToList(); // 快照，避免枚举时与 AppendChatTurn 争抢
    }

    public void ClearChatHistory(string userId) =>
        ChatHistories.TryRemove(userId, out _);

    /// <summary>保留最近 8 轮（16 条消息），形如 user/assistant 交替。</summary>
    private const int MaxHistoryTurns = 8;
    private static readonly ConcurrentDictionary<string, List<(string Role, string Content)>> ChatHistories = new();
}
