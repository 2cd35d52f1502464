namespace RecordBot.Data;

public enum BotMode
{
    /// <summary>记账/任务：自动分类、CSV 命令等。</summary>
    Record = 0,
    /// <summary>AI 对话。</summary>
    Chat = 1,
    /// <summary>在线 AI 对话：在 Chat 基础上开启搜索。</summary>
    ChatOnline = 2
}

/// <summary>用户级会话：当前模式与更新时间。</summary>
public sealed class UserSessionEntity
{
    public string UserId { get; set; } = "";

    /// <summary>
    /// No initializer, so a new session starts in BotMode.Record, the zero value.
    /// </summary>
    public BotMode Mode { get; set; }

    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>MessageId 去重。</summary>
public sealed class SeenMessageEntity
{
    public string MessageId { get; set; } = "";

    public DateTimeOffset SeenAt { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class RecordEntity
{
    public long Id { get; set; }

    public string MessageId { get; set; } = "";

    public string FromUserId { get; set; } = "";

    public string Category { get; set; } = "";

    public string ContentType { get; set; } = "text";

    public string Content { get; set; } = "";

    /// <summary>
    /// Nullable, so a record can carry no amount at all.
    /// </summary>
    public decimal? Amount { get; set; }

    public string? MediaPath { get; set; }

    public string? RawJson { get; set; }

    public DateTimeOffset ReceivedAt { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Unlike ReceivedAt, this has no initializer: unless it is set, it stays
    /// DateTimeOffset.MinValue.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; }

    /// <summary>期待完成的截止时间。</summary>
    public DateTimeOffset? DueAt { get; set; }

    /// <summary>任务跟踪状态。</summary>
    public TodoStatus TodoStatus { get; set; }

    /// <summary>关联的提醒行 Id。</summary>
    public long? LinkedReminderId { get; set; }
}

/// <summary>
/// Values are stored as ints (see AppDbContext), so the existing numbers must stay fixed.
/// </summary>
public enum TodoStatus
{
    None = 0,
    Open = 1,
    Done = 2
}

public sealed class ReminderEntity
{
    public long Id { get; set; }

    public string FromUserId { get; set; } = "";

    public string Content { get; set; } = "";

    /// <summary>触发时间（存 UTC）。</summary>
    public DateTimeOffset FireAt { get; set; }

    /// <summary>
    /// Defaults to Pending, the zero value, on a new entity.
    /// </summary>
    public ReminderStatus Status { get; set; }

    /// <summary>
    /// Defaults to None; Daily is the only repeating option.
    /// </summary>
    public ReminderRecurrence Recurrence { get; set; }

    public string? ContextToken { get; set; }

    public string? SourceMessageId { get; set; }

    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>已发送时的发送时刻（UTC）。</summary>
    public DateTimeOffset? SentAt { get; set; }

    /// <summary>
    /// AppDbContext limits this to 500 characters.
    /// </summary>
    public string? LastError { get; set; }
}

public enum ReminderStatus
{
    Pending = 0,
    Sent = 1,
    Cancelled = 2,
    Failed = 3
}

public enum ReminderRecurrence
{
    None = 0,
    Daily = 1
}
