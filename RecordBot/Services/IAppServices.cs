/*
 * Contracts for the bot's services: classification, the messaging gateway, inbound message
 * handling, record storage and reporting, LLM text and image clients, and per-user session state.
 * Records and modes pass through as the Data entities and enums. Mode and seen ids have tables in
 * AppDbContext and async methods. The chat history methods are synchronous, and no table holds
 * that history. GetChatHistory returns the same tuple shape that IQwenIntentClient.ChatAsync takes
 * as history.
 */
using RecordBot.Data;

namespace RecordBot.Services;

/// <summary>
/// 文本与图片消息的意图分类。
/// </summary>
public interface IClassifier
{
    Task<ClassificationResult> ClassifyTextAsync(string text, CancellationToken ct = default);
    /// <summary>
    /// Takes only a caption string, not image bytes, so image classification works from text.
    /// </summary>
    Task<ClassificationResult> ClassifyImageAsync(string caption, CancellationToken ct = default);
}

public interface IGatewayClient
{
    /// <summary>发送纯文本。</summary>
    Task SendTextAsync(string toUserId, string text, string contextToken, CancellationToken ct = default);

    /// <summary>发送图片。</summary>
    Task SendImageAsync(string toUserId, byte[] imageBytes, string fileName, string contextToken, CancellationToken ct = default);

    /// <summary>仅把直链 URL 发出去。</summary>
    Task SendImageUrlAsync(string toUserId, string imageUrl, string contextToken, CancellationToken ct = default);

    /// <summary>下载媒体并按需 AES 解密。</summary>
    Task<byte[]> DownloadMediaAsync(string fullUrl, string encryptQueryParam, string aesKey, string fileName, CancellationToken ct = default);
}

public interface IMessageIngestService
{
    /// <summary>处理一条入站消息。</summary>
    Task HandleAsync(Models.WeixinMessage message, CancellationToken ct = default);
}

public interface IRecordService
{
    Task<RecordEntity?> FindByMessageIdAsync(string messageId, CancellationToken ct = default);

    Task<RecordEntity?> FindByIdAsync(long id, CancellationToken ct = default);

    Task<RecordEntity> AddAsync(RecordEntity entity, CancellationToken ct = default);

    Task<RecordEntity?> UpdateAsync(
        long id,
        string ownerUserId,
        string? category = null,
        decimal? amount = null,
        bool clearAmount = false,
        string? content = null,
        DateTimeOffset? dueAt = null,
        bool clearDueAt = false,
        TodoStatus? todoStatus = null,
        long? linkedReminderId = null,
        bool clearLinkedReminderId = false,
        CancellationToken ct = default);

    Task<bool> DeleteAsync(long id, string ownerUserId, CancellationToken ct = default);

    /// <summary>批量删除。</summary>
    Task<int> DeleteManyAsync(IReadOnlyList<long> ids, string ownerUserId, CancellationToken ct = default);

    Task<IReadOnlyList<RecordEntity>> ListRecentAsync(string userId, int take, CancellationToken ct = default);

    /// <summary>
    /// Every filter is optional, and the time range is half-open: the start is inclusive and the
    /// end exclusive.
    /// </summary>
    Task<IReadOnlyList<RecordEntity>> ListAsync(
        string userId,
        int take,
        string? category = null,
        DateTimeOffset? fromInclusive = null,
        DateTimeOffset? toExclusive = null,
        string? contentContains = null,
        TodoStatus? todoStatus = null,
        CancellationToken ct = default);

    Task<RecordStats> StatsInRangeAsync(string userId, DateTimeOffset fromInclusive, DateTimeOffset toExclusive,
        CancellationToken ct = default);

    Task<RecordStats> StatsThisMonthAsync(string userId, CancellationToken ct = default);

    /// <summary>
    /// 按指定时区的自然日统计 [fromInclusive, toExclusive) 区间内的数据。
    /// </summary>
    Task<IReadOnlyList<DailyStatPoint>> DailyStatsAsync(string userId, DateTimeOffset fromInclusive,
        DateTimeOffset toExclusive, TimeZoneInfo tz, CancellationToken ct = default);

    /// <summary>
    /// Returns the whole CSV as one string; null range bounds and a null category are allowed.
    /// </summary>
    Task<string> ExportCsvAsync(
        string userId,
        DateTimeOffset? fromInclusive,
        DateTimeOffset? toExclusive,
        string? category,
        CancellationToken ct = default);
}

/// <summary>LLM 文本客户端。</summary>
public interface IQwenIntentClient
{
    Task<ClassificationResult> ParseAsync(string text, IReadOnlyList<string> categories, CancellationToken ct = default);

    /// <summary>
    /// Takes the local current time, whereas IReminderService.CreateAsync takes fireAtUtc and
    /// ReminderEntity.FireAt is stored in UTC.
    /// </summary>
    Task<ReminderParseResult> ParseReminderAsync(string text, DateTimeOffset nowLocal, CancellationToken ct = default);

    /// <summary>
    /// history has the shape that IUserSessionService.GetChatHistory returns. enableSearch
    /// corresponds to BotMode.ChatOnline. ILlmRuntimeSettings.CanSeeImages tells whether the
    /// current model takes image input.
    /// </summary>
    Task<LlmChatResult> ChatAsync(
        string userText,
        IReadOnlyList<(string Role, string Content)> history,
        bool enableSearch,
        byte[]? image = null,
        CancellationToken ct = default);

    Task<LlmImageResult> GenerateImageAsync(string prompt, byte[]? referenceImage = null, CancellationToken ct = default);
}

/// <summary>Grok 图片生成客户端。</summary>
public interface IGrokImageClient
{
    /// <summary>
    /// Same signature as IQwenIntentClient.GenerateImageAsync, one client for each
    /// DrawImageProvider value.
    /// </summary>
    Task<LlmImageResult> GenerateImageAsync(string prompt, byte[]? referenceImage = null, CancellationToken ct = default);
}

/// <summary>
/// 用户会话：模式、消息去重与对话历史。
/// </summary>
public interface IUserSessionService
{
    Task<BotMode> GetModeAsync(string userId, CancellationToken ct = default);

    Task SetModeAsync(string userId, BotMode mode, CancellationToken ct = default);

    /// <summary>
    /// Returns a bool, and ForgetSeenAsync is its counterpart. SeenMessageEntity is keyed by
    /// MessageId, so each id has at most one row.
    /// </summary>
    Task<bool> TryMarkSeenAsync(string messageId, CancellationToken ct = default);

    Task ForgetSeenAsync(string messageId, CancellationToken ct = default);

    /// <summary>完成一轮对话后追加历史。</summary>
    void AppendChatTurn(string userId, string userText, string assistantText);

    /// <summary>取历史快照。</summary>
    IReadOnlyList<(string Role, string Content)> GetChatHistory(string userId);

    /// <summary>清空某用户聊天历史。</summary>
    void ClearChatHistory(string userId);
}
