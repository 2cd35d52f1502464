/*
 * Takes each incoming WeixinMessage, drops it unless it has a sender, passes the allowlist and is
 * neither stored nor already seen, then routes it by content in a fixed order: text, then a bare
 * image, then a voice transcript, then a file. Text and transcripts are classified: commands go to
 * HandleCommandAsync, reminder-like phrases go to HandleReminderAsync, chat-mode text goes to the
 * _qwen chat client, and anything else is stored as a RecordEntity through PersistAsync. Image
 * generation runs in two steps. HandleDrawCommandAsync replies at once and hands the work to
 * DrawImageScheduler, and ExecuteDrawImageAsync and ExecuteUnpairedImageAsync are public methods
 * whose parameters mirror what the scheduler is given. The per-user mode and chat history live in
 * IUserSessionService, and every text reply goes through TryReplyAsync, which logs a send failure
 * instead of throwing.
 */
using System.Text.Json;
using Microsoft.Extensions.Options;
using RecordBot.Data;
using RecordBot.Models;
using RecordBot.Options;

namespace RecordBot.Services;

/// <summary>消费 getupdates 到达的消息：鉴权去重 → 分类 → 下载媒体 → 入库。</summary>
public sealed class MessageIngestService : IMessageIngestService
{
    /// <summary>
    /// Compact JSON settings, shared by every call, used to build the RawJson column for received
    /// messages and for generated images.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = false };

    private readonly IClassifier _classifier;
    private readonly IRecordService _records;
    private readonly IUserSessionService _sessions;
    private readonly IReminderService _reminders;
    private readonly IReminderParser _reminderParser;
    private readonly IQwenIntentClient _qwen;
    private readonly IGrokImageClient _grokImage;
    private readonly IGatewayClient _gateway;
    /// <summary>
    /// Holds users who are waiting for an image. A bare image is offered here first, before any
    /// other handling.
    /// </summary>
    private readonly PendingDrawCoordinator _pendingDraw;
    /// <summary>
    /// Runs draw requests and deferred bare-image handling in the background, so the handlers that
    /// call it do not wait for the result.
    /// </summary>
    private readonly DrawImageScheduler _drawScheduler;
    private readonly ILogger<MessageIngestService> _logger;

    /// <summary>
    /// Read through .Value at each use rather than copied into fields, so allowlist, media
    /// directory, categories, time zone and reply flag are all taken from this options object.
    /// </summary>
    private readonly IOptions<RecordBotOptions> _options;
    private readonly IOptions<LlmOptions> _llmOptions;
    /// <summary>
    /// Used here only to log whether the current chat model can see images and which model is in
    /// effect.
    /// </summary>
    private readonly ILlmRuntimeSettings _llmRuntime;

    /// <summary>
    /// Only stores the injected services and does no work or validation. Every member relies on
    /// these being non-null.
    /// </summary>
    public MessageIngestService(
        IClassifier classifier,
        IRecordService records,
        IUserSessionService sessions,
        IReminderService reminders,
        IReminderParser reminderParser,
        IQwenIntentClient qwen,
        IGrokImageClient grokImage,
        IGatewayClient gateway,
        PendingDrawCoordinator pendingDraw,
        DrawImageScheduler drawScheduler,
        IOptions<RecordBotOptions> options,
        IOptions<LlmOptions> llmOptions,
        ILlmRuntimeSettings llmRuntime,
        ILogger<MessageIngestService> logger)
    {
        _classifier = classifier;
        _records = records;
        _sessions = sessions;
        _reminders = reminders;
        _reminderParser = reminderParser;
        _qwen = qwen;
        _grokImage = grokImage;
        _gateway = gateway;
        _pendingDraw = pendingDraw;
        _drawScheduler = drawScheduler;
        _options = options;
        _llmOptions = llmOptions;
        _llmRuntime = llmRuntime;
        _logger = logger;
    }

    /// <summary>
    /// Runs the gate checks in a fixed order before any processing. If a later step throws, the
    /// seen mark is removed so that a redelivered copy of the same message can be processed again.
    /// </summary>
    public async Task HandleAsync(WeixinMessage message, CancellationToken ct = default)
    {
        // A missing sender becomes an empty string, so a null and a blank sender are rejected by
        // the same check.
        var from = message.FromUserId ?? "";
        if (from.Length == 0) { _logger.LogWarning("Ignore message without from_user_id"); return; }

        // An empty allowlist admits every sender. When entries exist, the match is ordinal, so
        // case must match exactly.
        var allowed = _options.Value.AllowedUserIds;
        if (allowed.Count > 0 && !allowed.Contains(from, StringComparer.Ordinal))
        {
            _logger.LogInformation("Ignore sender not in allowlist: {User}", from);
            return;
        }

        // The same resolved id is used for deduplication, for the stored record and as the
        // reminder source.
        var messageId = ResolveMessageId(message);
        // The stored-record check runs before the session check, so a message that was already
        // persisted is skipped even if the seen set no longer holds its id.
        if (await _records.FindByMessageIdAsync(messageId, ct) is not null)
        {
            _logger.LogInformation("Duplicate record ignored: {Id}", messageId);
            return;
        }
        // Marks the id as seen before processing starts. A second copy that arrives while the
        // first is still being processed gets false here and is dropped.
        if (!await _sessions.TryMarkSeenAsync(messageId, ct))
        {
            _logger.LogInformation("Duplicate message ignored: {Id}", messageId);
            return;
        }

        try
        {
            await ProcessNewMessageAsync(message, messageId, from, ct);
        }
        catch (Exception ex)
        {
            // Undoes the mark from TryMarkSeenAsync so a retry is not treated as a duplicate. A
            // message that is ignored without an exception keeps its mark.
            await _sessions.ForgetSeenAsync(messageId, ct);
            _logger.LogError(ex, "Ingest failed for {Id}, will allow retry", messageId);
            // Rethrows after cleanup, so the caller still sees the failure.
            throw;
        }
    }

    /// <summary>
    /// Dispatches one message that has passed deduplication. Every branch ends in a return, so each
    /// message produces at most one kind of handling, even when it holds several items.
    /// </summary>
    private async Task ProcessNewMessageAsync(
        WeixinMessage message,
        string messageId,
        string from,
        CancellationToken ct)
    {
        // A null item list is treated the same as an empty one: the message is logged and ignored.
        var items = message.ItemList ?? new List<MessageItem>();
        if (items.Count == 0) { _logger.LogInformation("Empty item_list, ignore {Id}", messageId); return; }

        // Reads the mode only for the log line. Each branch below reads the mode again.
        _logger.LogInformation(
            "Ingest from={User} id={Id} items={Count} mode={Mode}",
            from, messageId, items.Count, await _sessions.GetModeAsync(from, ct));

        // An item counts as text if its type says so or if it carries a TextItem text, so an item
        // with a wrong type but real text is still found. Only the first such item is used.
        var textItem = items.FirstOrDefault(i => i.Type == MessageItemTypes.Text || i.TextItem?.Text is not null);
        var text = textItem?.TextItem?.Text?.Trim();

        // The image is resolved before the text branch, so text and an image sent together keep
        // the image as a draw reference, chat input or record attachment.
        var image = items.FirstOrDefault(i => i.Type == MessageItemTypes.Image || i.ImageItem is not null)?.ImageItem;

        // Non-blank text takes precedence over every media item in the same message.
        if (!string.IsNullOrEmpty(text))
        {
            var classified = await _classifier.ClassifyTextAsync(text, ct);

            var mode = await _sessions.GetModeAsync(from, ct);
            // In record mode every command is handled. In chat mode, record-only commands are not
            // treated as commands. For example, "list" in Chat mode falls through to the reminder
            // check and then to chat.
            if (classified.IsCommand && (!IsChatMode(mode) || !IsRecordOnlyCommand(classified.Command)))
            {
                // Draw prefixes are checked here, before HandleCommandAsync, because only this
                // path can pass the accompanying image as a reference. HandleCommandAsync's own
                // draw branches pass null.
                if (classified.Command.StartsWith("draw_grok_image:", StringComparison.Ordinal))
                {
                    // The range slice keeps everything after the prefix, for example
                    // "draw_grok_image:a cat" gives the prompt "a cat".
                    await HandleDrawCommandAsync(from, classified.Command["draw_grok_image:".Length..],
                        message.ContextToken, image, DrawImageProvider.Grok, ct);
                    return;
                }

                if (classified.Command.StartsWith("draw_image:", StringComparison.Ordinal))
                {
                    await HandleDrawCommandAsync(from, classified.Command["draw_image:".Length..],
                        message.ContextToken, image, DrawImageProvider.Qwen, ct);
                    return;
                }

                await HandleCommandAsync(from, classified.Command, message.ContextToken, ct);
                return;
            }

            // The reminder check runs before the chat check, so a phrase that looks like a
            // reminder is scheduled even in chat mode.
            if (ReminderParser.LooksLikeReminder(text))
            {
                await HandleReminderAsync(from, text, messageId, message.ContextToken, ct);
                return;
            }

            if (IsChatMode(mode))
            {
                // If the image download fails, the user is asked to resend and the text is not
                // sent to chat without its image.
                byte[]? chatImage = null;
                if (image is not null)
                {
                    chatImage = await DownloadImageBytesAsync(image, ct);
                    if (chatImage is null)
                    {
                        await TryReplyAsync(from, "图片下载失败，请再发一次。", message.ContextToken, ct);
                        return;
                    }
                }

                // Only ChatOnline turns on search in the chat call.
                await HandleChatAsync(from, text, message.ContextToken,
                    mode == BotMode.ChatOnline, chatImage, ct);
                return;
            }

            // In record mode a text with an image is stored as an image record, with the
            // classified text as its content.
            if (image is not null)
                await SaveImageAsync(message, messageId, from, classified, image, ct);
            else
                await SaveTextAsync(message, messageId, from, classified, ct);
            return;
        }

        // Reached only when there is no usable text, including a text item that is whitespace
        // only.
        var modeForMedia = await _sessions.GetModeAsync(from, ct);

        if (image is not null)
        {
            // The bytes are downloaded once here so that either the pending draw wait or the
            // deferred fallback can use them.
            var imageBytes = await DownloadImageBytesAsync(image, ct);
            if (imageBytes is null)
            {
                await TryReplyAsync(from, "图片下载失败，请再发一次。", message.ContextToken, ct);
                return;
            }

            // A non-null result means a waiting draw took the image, so nothing else happens with
            // this message.
            var delivered = _pendingDraw.TryCompleteWaitWithImage(from, imageBytes);
            if (delivered is not null)
            {
                _logger.LogInformation("Image delivered to pending draw wait for {User}", from);
                return;
            }

            // Not awaited, so HandleAsync finishes before the image is handled. The mode read now
            // is passed along, so a later mode switch does not change how this image is treated.
            _drawScheduler.ScheduleDeferredImageFallback(
                from, messageId, message.ContextToken, modeForMedia, message, image, imageBytes);
            return;
        }

        // In chat mode, voice and file items are not processed. The user only gets a hint to send
        // text or an image.
        if (IsChatMode(modeForMedia))
        {
            await TryReplyAsync(from, "当前是聊天模式，请发文字或图片；发「记录模式」可切换回记账。", message.ContextToken, ct);
            return;
        }

        // Only a voice item that carries transcript text is handled. A voice item without text
        // falls through to the file check below.
        var voice = items.FirstOrDefault(i => i.Type == MessageItemTypes.Voice || i.VoiceItem is not null);
        if (voice?.VoiceItem is { } voiceItem)
        {
            var voiceText = voiceItem.Text?.Trim();
            if (!string.IsNullOrEmpty(voiceText))
            {
                var classified = await _classifier.ClassifyTextAsync(voiceText, ct);
                var voiceMode = await _sessions.GetModeAsync(from, ct);
                // Uses the same command rule as for text, but draw commands go through
                // HandleCommandAsync and so get no reference image.
                if (classified.IsCommand && (!IsChatMode(voiceMode) || !IsRecordOnlyCommand(classified.Command)))
                {
                    await HandleCommandAsync(from, classified.Command, message.ContextToken, ct);
                    return;
                }

                if (ReminderParser.LooksLikeReminder(voiceText))
                {
                    await HandleReminderAsync(from, voiceText, messageId, message.ContextToken, ct);
                    return;
                }

                if (IsChatMode(voiceMode))
                {
                    await HandleChatAsync(from, voiceText, message.ContextToken,
                        voiceMode == BotMode.ChatOnline, null, ct);
                    return;
                }

                // Copies the classification with a "[语音] " prefix on the content, so the stored
                // record shows that it came from voice. Category and amount stay unchanged.
                var asRecord = classified with { Content = "[语音] " + classified.Content };
                await SaveTextAsync(message, messageId, from, asRecord, ct);
                return;
            }
        }

        var file = items.FirstOrDefault(i => i.Type == MessageItemTypes.File || i.FileItem is not null);
        if (file?.FileItem is { } fileItem)
        {
            // A file with no name is stored under the name "file".
            var name = fileItem.FileName ?? "file";
            // Files are not classified. They always go into DefaultTextCategory with the file name
            // as content, no amount, no due date and the command flag false.
            var classified = new ClassificationResult(_options.Value.DefaultTextCategory, name, null, false, null);
            // Path.GetFileName drops any directory part of the sender's name before the stem is
            // added. For example, id "a/1" and name "x.pdf" give "a_1_x.pdf". The key falls back
            // to null, so only the media's own AesKey can be used.
            var path = await TryDownloadAsync(fileItem.Media, null, SafeFileStem(messageId) + "_" + Path.GetFileName(name), ct);
            // The record is stored even when the download fails; MediaPath is then null.
            await PersistAsync(message, messageId, from, classified, "file", path, ct);
            return;
        }

        // No reply and no record, but the seen mark stays, so a resent copy is ignored as well.
        _logger.LogInformation("Unsupported message types for {Id}", messageId);
    }

    /// <summary>
    /// Prefers the platform id, then the sequence number. As a last resort it generates a new
    /// random id, which matches no earlier record or seen entry, so a message without an id or a
    /// sequence number is never treated as a duplicate.
    /// </summary>
    private static string ResolveMessageId(WeixinMessage message)
    {
        if (!string.IsNullOrWhiteSpace(message.MessageId))
            return message.MessageId.Trim();
        if (message.Seq.HasValue)
            return $"seq-{message.Seq.Value}";
        return $"anon-{Guid.NewGuid():N}";
    }

    /// <summary>
    /// Both chat modes count as chat. BotMode.Record and any other value count as record mode.
    /// </summary>
    private static bool IsChatMode(BotMode mode) =>
        mode is BotMode.Chat or BotMode.ChatOnline;

    private static bool IsRecordOnlyCommand(string command) =>
        command is "list" or "stats" or "todos" or "export_month" or "delete_last"
        || command.StartsWith("list_range:", StringComparison.Ordinal)
        || command.StartsWith("stats_range:", StringComparison.Ordinal)
        || command.StartsWith("delete_record:", StringComparison.Ordinal)
        || command.StartsWith("set_amount:", StringComparison.Ordinal)
        || command.StartsWith("set_category:", StringComparison.Ordinal)
        || command.StartsWith("complete_todo:", StringComparison.Ordinal)
        || command.StartsWith("defer_todo:", StringComparison.Ordinal);

    /// <summary>
    /// Checks configuration first, then sends the text, the history and the optional image to the
    /// _qwen client. The turn is added to history only after a non-blank answer, so a failed call
    /// leaves the history unchanged.
    /// </summary>
    private async Task HandleChatAsync(
        string from,
        string text,
        string? contextToken,
        bool enableSearch,
        byte[]? image,
        CancellationToken ct)
    {
        // Chat is refused when the Llm section is disabled or has no API key, and the user gets a
        // configuration hint instead.
        if (!_llmOptions.Value.Enabled || string.IsNullOrWhiteSpace(_llmOptions.Value.ApiKey))
        {
            _logger.LogWarning("Chat mode but Llm disabled or ApiKey missing");
            await TryReplyAsync(from, "聊天模式需要配置千问 API Key（Llm:ApiKey）。", contextToken, ct);
            return;
        }

        _logger.LogInformation(
            "Chat mode → Qwen search={Search} textLen={Len} image={Image} vision={Vision} model={Model}",
            enableSearch, text.Length, image is { Length: > 0 }, _llmRuntime.CanSeeImages, _llmRuntime.EffectiveModel);

        // History is read before the call and does not yet contain the current message, which is
        // passed separately.
        var history = _sessions.GetChatHistory(from);
        LlmChatResult result;
        try
        {
            result = await _qwen.ChatAsync(text, history, enableSearch, image, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Qwen ChatAsync threw");
            await TryReplyAsync(from, "模型调用异常，请稍后再试。", contextToken, ct);
            return;
        }

        // A blank answer counts as failure. The client's ErrorMessage is sent when present, and a
        // default tip otherwise.
        if (string.IsNullOrWhiteSpace(result.Text))
        {
            var tip = string.IsNullOrWhiteSpace(result.ErrorMessage) ? "刚才没接上模型，请稍后再试。" : result.ErrorMessage;
            _logger.LogWarning("Qwen chat failed: {Tip}", tip);
            await TryReplyAsync(from, tip, contextToken, ct);
            return;
        }

        var reply = result.Text;
        // Replies longer than 1500 characters are cut and end with "…". For example, 1800
        // characters become 1500 plus the ellipsis, and this shortened text is also what goes into
        // history.
        if (reply.Length > 1500)
            reply = reply[..1500] + "…";

        // The image bytes are not kept in history, so an "[图片] " prefix records that an image was
        // sent with this text.
        var userLabel = image is { Length: > 0 } ? "[图片] " + text : text;
        _sessions.AppendChatTurn(from, userLabel, reply);
        await TryReplyAsync(from, reply, contextToken, ct);
    }

    /// <summary>
    /// The media's own AesKey takes precedence over the item-level AesKey. The gateway returns null
    /// on failure, and every caller treats null as a failed download.
    /// </summary>
    private Task<byte[]?> DownloadImageBytesAsync(ImageItem image, CancellationToken ct)
    {
        var aes = image.Media?.AesKey ?? image.AesKey;
        return _gateway.DownloadMediaAsync(
            image.Media?.FullUrl, image.Media?.EncryptQueryParam, aes, "chat.jpg", ct);
    }

    /// <summary>
    /// A plain text record has no media path.
    /// </summary>
    private async Task SaveTextAsync(
        WeixinMessage message, string messageId, string from,
        ClassificationResult classified, CancellationToken ct)
    {
        await PersistAsync(message, messageId, from, classified, "text", null, ct);
    }

    /// <summary>
    /// Downloads the image again into MediaDir under the sanitized id plus ".jpg". If the download
    /// fails, the record is still stored with a null MediaPath.
    /// </summary>
    private async Task SaveImageAsync(
        WeixinMessage message, string messageId, string from,
        ClassificationResult classified, ImageItem image, CancellationToken ct)
    {
        var aes = image.Media?.AesKey ?? image.AesKey;
        var path = await TryDownloadAsync(image.Media, aes, SafeFileStem(messageId) + ".jpg", ct);
        // An image whose classification has no content is stored with the placeholder "[图片]".
        var content = string.IsNullOrWhiteSpace(classified.Content) ? "[图片]" : classified.Content;
        await PersistAsync(message, messageId, from, classified with { Content = content }, "image", path, ct);
    }

    private async Task PersistAsync(
        WeixinMessage message, string messageId, string from,
        ClassificationResult classified, string contentType, string? mediaPath, CancellationToken ct)
    {
        // Uses the sender's timestamp when present, otherwise the time of receipt. ReceivedAt
        // below is always the time of receipt.
        var created = message.CreateTimeMs is { } ms
            ? DateTimeOffset.FromUnixTimeMilliseconds(ms)
            : DateTimeOffset.UtcNow;

        var isTodo = classified.Category == "待办";
        DateTimeOffset? dueAt = null;

        if (isTodo && !string.IsNullOrWhiteSpace(classified.DueDate)
            && DateOnly.TryParse(classified.DueDate, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var due))
        {
            // A due date gets the fixed time 09:00 in the configured zone. For example, a date of
            // the 5th becomes 09:00 on the 5th at that zone's offset.
            dueAt = LocalDateAtHour(due, 9);
        }

        var entity = new RecordEntity
        {
            MessageId = messageId,
            FromUserId = from,
            Category = classified.Category,
            ContentType = contentType,
            Content = classified.Content,
            Amount = classified.Amount,
            MediaPath = mediaPath,
            RawJson = JsonSerializer.Serialize(message, JsonOpts),
            CreatedAt = created,
            ReceivedAt = DateTimeOffset.UtcNow,
            TodoStatus = isTodo ? TodoStatus.Open : TodoStatus.None,
            DueAt = dueAt
        };

        // entity.Id is read only after this call, both for linking the reminder and in the log and
        // reply below.
        await _records.AddAsync(entity, ct);

        if (isTodo && dueAt is not null)
        {
            var reminder = await _reminders.CreateAsync(
                from,
                "待办：" + entity.Content,
                dueAt.Value.ToUniversalTime(),
                message.ContextToken,
                sourceMessageId: messageId,
                ct: ct);
            // Saves the reminder link in the store, then sets it on the local entity too, so both
            // copies agree.
            await _records.UpdateAsync(entity.Id, from, linkedReminderId: reminder.Id, ct: ct);
            entity.LinkedReminderId = reminder.Id;
        }

        _logger.LogInformation(
            "Recorded #{Id} [{Category}] {Content} amount={Amount} todo={Todo}",
            entity.Id, entity.Category, entity.Content, entity.Amount, entity.TodoStatus);

        if (_options.Value.ReplyOnRecord)
        {
            // The amount and the due time are added to the reply only when present. The due time
            // is shown in the configured zone, not in UTC.
            var amt = entity.Amount is { } a ? $" ¥{a}" : "";
            var dueText = entity.DueAt is { } d ? $" 截止 {TimeZoneInfo.ConvertTime(d, ResolveTz()):MM-dd HH:mm}" : "";
            var reply = $"已记录 #{entity.Id} [{entity.Category}] {entity.Content}{amt}{dueText}";
            await TryReplyAsync(from, reply, message.ContextToken, ct);
        }
    }

    /// <summary>
    /// Parses the phrase, rejects times that are not in the future, creates the reminder and
    /// confirms it. Daily reminders get a shorter confirmation that includes the cancel hint.
    /// </summary>
    private async Task HandleReminderAsync(
        string from, string text, string messageId, string? contextToken, CancellationToken ct)
    {
        var parsed = await _reminderParser.ParseAsync(text, ct);
        if (!parsed.Ok)
        {
            // The parser's own error is shown when it gives one, otherwise an example phrase.
            await TryReplyAsync(from, parsed.Error ?? "没听清几点，可以说：提醒我明天8点50打卡", contextToken, ct);
            return;
        }

        var tz = ResolveTz();
        // Only the parsed clock time is kept and it is re-read in the configured zone, ignoring
        // any offset the parser attached. For example, 08:50 in a UTC+8 zone becomes 08:50+08:00,
        // which is stored as 00:50 UTC.
        var fireLocal = new DateTimeOffset(parsed.FireAtLocal.DateTime, tz.GetUtcOffset(parsed.FireAtLocal.DateTime));
        var nowLocal = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, tz);
        // Times equal to now count as past. Both sides are compared in the same zone.
        if (fireLocal <= nowLocal)
        {
            await TryReplyAsync(from, "这个时间已经过了，请换一个更晚的时间。", contextToken, ct);
            return;
        }

        var entity = await _reminders.CreateAsync(
            from, parsed.Content, fireLocal.ToUniversalTime(), contextToken, messageId,
            parsed.Recurrence, ct);

        // The confirmation is built from the stored entity, so it shows the fire time and content
        // as the reminder service saved them.
        var fireDisplay = TimeZoneInfo.ConvertTime(entity.FireAt, tz);
        var reply = entity.Recurrence == ReminderRecurrence.Daily
            ? $"好的，我会每天 {fireDisplay:HH:mm} 提醒你：{entity.Content}\n（编号 #{entity.Id}，发「我的提醒」可查看 /「取消提醒 {entity.Id}」停止）"
            : $"好的，我会在 {fireDisplay:yyyy-MM-dd HH:mm} 提醒你：{entity.Content}\n（编号 #{entity.Id}，发「我的提醒」可查看）";

        await TryReplyAsync(from, reply, contextToken, ct);
    }

    /// <summary>
    /// Prefix commands with arguments are checked first, in order, then exact names. Any unknown
    /// command gets the help text.
    /// </summary>
    private async Task HandleCommandAsync(
        string from, string command, string? contextToken, CancellationToken ct)
    {
        if (command.StartsWith("cancel_reminder:", StringComparison.Ordinal))
        {
            var idPart = command["cancel_reminder:".Length..];
            // A non-numeric id gets a usage hint instead of an error.
            if (long.TryParse(idPart, out var id))
            {
                var reply = await CancelReminderAsync(from, id, ct);
                await TryReplyAsync(from, reply, contextToken, ct);
            }
            else
                await TryReplyAsync(from, "用法：取消提醒 编号，例如「取消提醒 3」", contextToken, ct);
            return;
        }

        if (command.StartsWith("delete_record:", StringComparison.Ordinal))
        {
            if (long.TryParse(command["delete_record:".Length..], out var id))
            {
                var reply = await DeleteRecordAsync(from, id, ct);
                await TryReplyAsync(from, reply, contextToken, ct);
            }
            else
                await TryReplyAsync(from, "用法：删除 编号，例如「删除 12」", contextToken, ct);
            return;
        }

        if (command.StartsWith("set_amount:", StringComparison.Ordinal))
        {
            var reply = await HandleSetAmountAsync(from, command, ct);
            await TryReplyAsync(from, reply, contextToken, ct);
            return;
        }

        if (command.StartsWith("set_category:", StringComparison.Ordinal))
        {
            var reply = await HandleSetCategoryAsync(from, command, ct);
            await TryReplyAsync(from, reply, contextToken, ct);
            return;
        }

        if (command.StartsWith("complete_todo:", StringComparison.Ordinal))
        {
            if (long.TryParse(command["complete_todo:".Length..], out var id))
            {
                var reply = await CompleteTodoAsync(from, id, ct);
                await TryReplyAsync(from, reply, contextToken, ct);
            }
            else
                await TryReplyAsync(from, "用法：完成待办 编号", contextToken, ct);
            return;
        }

        if (command.StartsWith("defer_todo:", StringComparison.Ordinal))
        {
            var reply = await HandleDeferTodoAsync(from, command, ct);
            await TryReplyAsync(from, reply, contextToken, ct);
            return;
        }

        if (command.StartsWith("list_range:", StringComparison.Ordinal))
        {
            var reply = await FormatRangeListAsync(from, command["list_range:".Length..], ct);
            await TryReplyAsync(from, reply, contextToken, ct);
            return;
        }

        if (command.StartsWith("stats_range:", StringComparison.Ordinal))
        {
            var reply = await FormatRangeStatsAsync(from, command["stats_range:".Length..], ct);
            await TryReplyAsync(from, reply, contextToken, ct);
            return;
        }

        if (command.StartsWith("draw_grok_image:", StringComparison.Ordinal))
        {
            await HandleDrawCommandAsync(from, command["draw_grok_image:".Length..], contextToken, null,
                DrawImageProvider.Grok, ct);
            return;
        }

        if (command.StartsWith("draw_image:", StringComparison.Ordinal))
        {
            await HandleDrawCommandAsync(from, command["draw_image:".Length..], contextToken, null,
                DrawImageProvider.Qwen, ct);
            return;
        }

        // Each branch returns a reply string that is sent once below. Branches that change state
        // do so inside their helper before the reply is sent.
        var commandReply = command switch
        {
            "help" => HelpText(),
            "list" => await FormatListAsync(from, ct),
            "stats" => await FormatStatsAsync(from, ct),
            "reminders" => await FormatRemindersAsync(from, ct),
            "todos" => await FormatTodosAsync(from, ct),
            "export_month" => await FormatExportMonthAsync(from, ct),
            "delete_last" => await DeleteLastAsync(from, ct),
            "mode_chat" => await SwitchModeAsync(from, BotMode.Chat),
            "mode_chat_online" => await SwitchModeAsync(from, BotMode.ChatOnline),
            "mode_record" => await SwitchModeAsync(from, BotMode.Record),
            "mode_status" => await StatusModeAsync(from, ct),
            _ => HelpText()
        };

        await TryReplyAsync(from, commandReply, contextToken, ct);
    }

    /// <summary>处理「画图」/「绘图」命令：可带参考图，先回复提示，再交给后台生图。</summary>
    private async Task HandleDrawCommandAsync(
        string from,
        string prompt,
        string? contextToken,
        ImageItem? image,
        DrawImageProvider provider,
        CancellationToken ct)
    {
        // A reference image that cannot be downloaded stops the draw before anything is scheduled.
        byte[]? refImage = null;
        if (image is not null)
        {
            refImage = await DownloadImageBytesAsync(image, ct);
            if (refImage is null)
            {
                await TryReplyAsync(from, "参考图下载失败，请再发一次。", contextToken, ct);
                return;
            }
        }

        // The user sees the waiting tip before the job is queued. ScheduleDraw is not awaited, so
        // the result arrives later in a separate message.
        var tip = provider == DrawImageProvider.Grok
            ? "正在用 Grok 绘图，请稍等…"
            : "正在画图，请稍等…";
        await TryReplyAsync(from, tip, contextToken, ct);
        _drawScheduler.ScheduleDraw(from, prompt, contextToken, refImage, provider);
    }

    /// <summary>后台执行生图（画图 / 绘图），结果发出后写入记录。</summary>
    public async Task ExecuteDrawImageAsync(
        string from,
        string? prompt,
        string? contextToken,
        byte[]? referenceImage,
        DrawImageProvider provider,
        CancellationToken ct)
    {
        // Grok requests take their own path with separate configuration checks. Only the Qwen path
        // checks the settings below.
        if (provider == DrawImageProvider.Grok)
        {
            await ExecuteGrokDrawAsync(from, prompt, contextToken, referenceImage, ct);
            return;
        }

        var llmCfg = _llmOptions.Value;
        // Checked in order: provider enabled with a key, then an image model, then a prompt. The
        // first missing item is the one reported.
        if (!llmCfg.Enabled || string.IsNullOrWhiteSpace(llmCfg.ApiKey))
        {
            await TryReplyAsync(from, "生图需要配置千问 API Key（Llm:ApiKey）。", contextToken, ct);
            return;
        }

        if (string.IsNullOrWhiteSpace(llmCfg.ImageModel))
        {
            await TryReplyAsync(from, "未配置文生图模型（Llm:ImageModel）。", contextToken, ct);
            return;
        }

        if (string.IsNullOrWhiteSpace(prompt))
        {
            await TryReplyAsync(from, "请说明要画什么，例如：画图 一只橘猫坐在窗台上", contextToken, ct);
            return;
        }

        _logger.LogInformation(
            "Execute draw user={User} promptLen={Len} hasRef={HasRef} model={Model}",
            from, prompt.Length, referenceImage is { Length: > 0 }, llmCfg.ImageModel);

        LlmImageResult result;
        try
        {
            // Exceptions become a generic reply. Errors that the client reports in the result are
            // handled in FinishDrawAsync.
            result = await _qwen.GenerateImageAsync(prompt, referenceImage, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "GenerateImageAsync threw");
            await TryReplyAsync(from, "生图异常，请稍后再试。", contextToken, ct);
            return;
        }

        await FinishDrawAsync(from, prompt, result, contextToken, DrawImageProvider.Qwen, ct);
    }

    /// <summary>
    /// Same sequence as the Qwen path, but with Grok settings and the _grokImage client.
    /// </summary>
    private async Task ExecuteGrokDrawAsync(
        string from,
        string? prompt,
        string? contextToken,
        byte[]? referenceImage,
        CancellationToken ct)
    {
        // A missing GrokImage section is replaced by a default-built GrokImageOptions, so the
        // checks below run against its defaults instead of failing on null.
        var grok = _llmOptions.Value.GrokImage ?? new GrokImageOptions();
        if (!grok.Enabled || string.IsNullOrWhiteSpace(grok.ApiKey))
        {
            await TryReplyAsync(from, "绘图需要配置 Grok API Key（Llm:GrokImage:ApiKey）。", contextToken, ct);
            return;
        }

        if (string.IsNullOrWhiteSpace(grok.ImageModel))
        {
            await TryReplyAsync(from, "未配置 Grok 绘图模型（Llm:GrokImage:ImageModel）。", contextToken, ct);
            return;
        }

        if (string.IsNullOrWhiteSpace(prompt))
        {
            await TryReplyAsync(from, "请说明要画什么，例如：绘图 一只橘猫坐在窗台上", contextToken, ct);
            return;
        }

        _logger.LogInformation(
            "Execute Grok draw user={User} promptLen={Len} hasRef={HasRef} model={Model}",
            from, prompt.Length, referenceImage is { Length: > 0 }, grok.ImageModel);

        LlmImageResult result;
        try
        {
            result = await _grokImage.GenerateImageAsync(prompt, referenceImage, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Grok GenerateImageAsync threw");
            await TryReplyAsync(from, "Grok 生图异常，请稍后再试。", contextToken, ct);
            return;
        }

        await FinishDrawAsync(from, prompt, result, contextToken, DrawImageProvider.Grok, ct);
    }

    /// <summary>
    /// Steps run in a fixed order: report a provider error, send the image, add a history turn,
    /// store a record. If sending fails, the method stops, so no history turn or record is made for
    /// an image the user never received.
    /// </summary>
    private async Task FinishDrawAsync(
        string from,
        string? prompt,
        LlmImageResult result,
        string? contextToken,
        DrawImageProvider provider,
        CancellationToken ct)
    {
        // A non-blank ErrorMessage counts as failure even if the result also holds an image.
        if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
        {
            await TryReplyAsync(from, result.ErrorMessage, contextToken, ct);
            return;
        }

        try
        {
            await SendGeneratedImageAsync(from, result, contextToken, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Send generated image failed provider={Provider}", provider);
            // The exception text is cut to 180 characters on one line before it is shown to the
            // user.
            var detail = TruncateForWeChat(ex.Message, 180);
            await TryReplyAsync(
                from,
                string.IsNullOrWhiteSpace(detail)
                    ? "图片生成了，但发送到微信失败，请稍后再试。"
                    : "图片生成了，但发送到微信失败：" + detail,
                contextToken,
                ct);
            return;
        }

        var label = provider == DrawImageProvider.Grok ? "绘图" : "画图";
        // History keeps only a marker for the sent image and the prompt with its label, not the
        // image itself.
        _sessions.AppendChatTurn(from, "[" + label + "] " + prompt, "[已发送图片]");

        // Saving runs after the image has been sent, so a storage failure is reported to the user
        // as a separate message and is not rethrown.
        try
        {
            await SaveGeneratedImageRecordAsync(from, prompt, result, contextToken, provider, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Save generated image record failed");
            await TryReplyAsync(from, "图片已发送，但写入记录失败。", contextToken, ct);
        }
    }

    /// <summary>
    /// Handles a bare image that no pending draw took. The mode is the one read when the image
    /// arrived.
    /// </summary>
    public async Task ExecuteUnpairedImageAsync(
        string from,
        string messageId,
        string? contextToken,
        BotMode mode,
        WeixinMessage message,
        ImageItem image,
        byte[] imageBytes,
        CancellationToken ct)
    {
        // In chat mode a fixed request to look at the picture is sent with the bytes already
        // downloaded.
        if (IsChatMode(mode))
        {
            await HandleChatAsync(from, "请看看这张图片。", contextToken,
                mode == BotMode.ChatOnline, imageBytes, ct);
            return;
        }

        // In record mode the image is classified with no text and stored through SaveImageAsync,
        // which fetches the file through its own download.
        var classified = await _classifier.ClassifyImageAsync(null, ct);
        await SaveImageAsync(message, messageId, from, classified, image, ct);
    }

    /// <summary>
    /// Prefers sending by URL. If that throws and bytes exist, it uploads the bytes instead. If no
    /// path works, it throws, and FinishDrawAsync reports that to the user.
    /// </summary>
    private async Task SendGeneratedImageAsync(
        string from,
        LlmImageResult result,
        string? contextToken,
        CancellationToken ct)
    {
        // A result with neither a URL nor bytes throws at once, before any send is tried.
        if (string.IsNullOrWhiteSpace(result.ImageUrl)
            && (result.ImageBytes is null || result.ImageBytes.Length <= 0))
            throw new InvalidOperationException("生图成功但没有拿到图片地址或内容。");

        // The URL error is kept so it can be rethrown when there are no bytes to fall back on.
        Exception? urlSendError = null;
        if (!string.IsNullOrWhiteSpace(result.ImageUrl))
        {
            try
            {
                await _gateway.SendImageUrlAsync(from, result.ImageUrl, contextToken, ct);
                return;
            }
            catch (Exception ex)
            {
                urlSendError = ex;
                _logger.LogWarning(ex, "SendImageUrlAsync failed, will try upload bytes if available");
            }
        }

        if (result.ImageBytes is { Length: > 0 } bytes)
        {
            // Bytes are uploaded under the fixed name "gen.png" whatever their real format.
            await _gateway.SendImageAsync(from, bytes, "gen.png", contextToken, ct);
            return;
        }

        // Reached only when the URL send failed or there was no URL, and there were no bytes.
        throw urlSendError ?? new InvalidOperationException("无法发送图片。");
    }

    /// <summary>
    /// Gets the image bytes, from the result or by downloading its URL, writes them to MediaDir and
    /// adds an image record whose RawJson describes the generation instead of an incoming message.
    /// </summary>
    private async Task SaveGeneratedImageRecordAsync(
        string from,
        string? prompt,
        LlmImageResult result,
        string? contextToken,
        DrawImageProvider provider,
        CancellationToken ct)
    {
        byte[]? bytes = result.ImageBytes;
        // Downloads only when the result has no bytes of its own. A download exception goes to
        // FinishDrawAsync's handler.
        if ((bytes is null || bytes.Length <= 0) && !string.IsNullOrWhiteSpace(result.ImageUrl))
            bytes = await DownloadHttpBytesAsync(result.ImageUrl, ct);

        if (bytes is null || bytes.Length <= 0)
        {
            _logger.LogWarning("Skip saving generated image: no bytes available");
            await TryReplyAsync(from, "图片已发送，但未能保存到本地记录（下载失败）。", contextToken, ct);
            return;
        }

        // The extension comes from the file's leading bytes, not from the URL or the provider.
        var ext = GuessImageExtension(bytes);
        // A fresh "gen-" id gives each generated image its own record id, which no incoming
        // message id can match.
        var messageId = $"gen-{Guid.NewGuid():N}";
        var fileName = SafeFileStem(messageId) + ext;
        var mediaDir = _options.Value.MediaDir;
        Directory.CreateDirectory(mediaDir);
        // Only the relative file name is stored in MediaPath, the same form that TryDownloadAsync
        // returns.
        var fullPath = Path.GetFullPath(Path.Combine(mediaDir, fileName));
        await File.WriteAllBytesAsync(fullPath, bytes, ct);

        var label = provider == DrawImageProvider.Grok ? "绘图" : "画图";
        var toolName = provider == DrawImageProvider.Grok ? "draw_grok_image" : "draw_image";

        // A blank prompt gives just the bracketed label. Otherwise the label and the trimmed
        // prompt are joined and cut to 200 characters on one line, for example "画图：a cat".
        var content = string.IsNullOrWhiteSpace(prompt)
            ? "[" + label + "]"
            : TruncateForWeChat(label + "：" + prompt.Trim(), 200);

        var entity = new RecordEntity
        {
            MessageId = messageId,
            FromUserId = from,
            Category = _options.Value.DefaultImageCategory,
            ContentType = "image",
            Content = content,
            Amount = null,
            MediaPath = fileName,
            RawJson = JsonSerializer.Serialize(new
            {
                tool = toolName,
                provider = provider.ToString().ToLowerInvariant(),
                prompt,
                sourceUrl = result.ImageUrl
            }, JsonOpts),
            CreatedAt = DateTimeOffset.UtcNow,
            ReceivedAt = DateTimeOffset.UtcNow,
            TodoStatus = TodoStatus.None
        };

        await _records.AddAsync(entity, ct);
        _logger.LogInformation("Recorded generated image #{Id} file={File} bytes={Bytes}",
            entity.Id, fileName, bytes.Length);

        if (_options.Value.ReplyOnRecord)
            await TryReplyAsync(from, $"已记录 #{entity.Id} [{entity.Category}] {entity.Content}", contextToken, ct);
    }

    /// <summary>
    /// Returns null for a URL that is not absolute, a non-success status or an empty body. Timeouts
    /// and network errors are thrown, not turned into null.
    /// </summary>
    private static async Task<byte[]?> DownloadHttpBytesAsync(string url, CancellationToken ct)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return null;

        // A new client is created for each call, with a two-minute timeout, and disposed when the
        // method ends.
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        using var req = new HttpRequestMessage(HttpMethod.Get, uri);
        req.Headers.TryAddWithoutValidation("User-Agent", "RecordBot/1.0");
        using var res = await http.SendAsync(req, ct);
        if (!res.IsSuccessStatusCode)
            return null;
        var data = await res.Content.ReadAsByteArrayAsync(ct);
        return data.Length is 0 ? null : data;
    }

    /// <summary>
    /// Compares the leading signature bytes against a few image formats. The length checks come
    /// first so short arrays are never indexed out of range, and any unmatched data falls back to
    /// ".png".
    /// </summary>
    private static string GuessImageExtension(byte[] bytes)
    {
        if (bytes.Length >= 8 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47)
            return ".png";
        if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8)
            return ".jpg";
        if (bytes.Length >= 12 && bytes[0] == 'R' && bytes[1] == 'I' && bytes[2] == 'F' && bytes[3] == 'F'
            && bytes[8] == 'W' && bytes[9] == 'E' && bytes[10] == 'B' && bytes[11] == 'P')
            return ".webp";
        if (bytes.Length >= 4 && bytes[0] == 'G' && bytes[1] == 'I' && bytes[2] == 'F')
            return ".gif";
        return ".png";
    }

    /// <summary>
    /// Blank or null input gives an empty string. CR and LF become spaces so the text stays on one
    /// line, and longer text is cut with "…". For example, "abcdefg" with max 5 gives "abcde…".
    /// </summary>
    private static string TruncateForWeChat(string? text, int max)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "";

        var s = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return s.Length <= max ? s : s[..max] + "…";
    }

    /// <summary>
    /// Expects "id:amount", for example "12:35" gives record 12 and amount 35. A payload that does
    /// not split into exactly two parts, such as "12:3:5", gets the usage hint.
    /// </summary>
    private async Task<string> HandleSetAmountAsync(string from, string command, CancellationToken ct)
    {
        var payload = command["set_amount:".Length..];
        var parts = payload.Split(':');
        if (parts.Length != 2 || !long.TryParse(parts[0], out var id)
            || !decimal.TryParse(parts[1], System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var amount))
        {
            return "用法：改金额 编号 金额，例如「改金额 12 35」";
        }

        // The update is scoped to the sender, so another user's id gives the same "not found"
        // reply as a missing id.
        var row = await _records.UpdateAsync(id, from, amount: amount, ct: ct);
        return row is null
            ? $"找不到记录 #{id}"
            : $"已改金额 #{id} [{row.Category}] {row.Content} → ¥{amount}";
    }

    private async Task<string> HandleSetCategoryAsync(string from, string command, CancellationToken ct)
    {
        var payload = command["set_category:".Length..];
        // Only the first colon splits id from category, so the category may itself contain colons.
        // A colon at position 0, or no colon at all, gets the usage hint.
        var sep = payload.IndexOf(':');
        if (sep <= 0 || !long.TryParse(payload[..sep], out var id))
            return "用法：改分类 编号 分类，例如「改分类 12 支出」";

        var category = payload[(sep + 1)..].Trim();
        var resolved = ResolveCategoryName(category);
        var row = await _records.UpdateAsync(id, from, category: resolved, ct: ct);
        return row is null
            ? $"找不到记录 #{id}"
            : $"已改分类 #{id} → [{row.Category}] {row.Content}";
    }

    /// <summary>
    /// Maps the typed name to a configured category by name or keyword, ignoring case, and the
    /// first matching rule wins. A name that matches no rule is kept as typed, so users can create
    /// new categories.
    /// </summary>
    private string ResolveCategoryName(string name)
    {
        var rule = _options.Value.Categories.FirstOrDefault(c =>
            c.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
            || c.Keywords.Any(k => k.Equals(name, StringComparison.OrdinalIgnoreCase)));
        return rule?.Name ?? name;
    }

    /// <summary>
    /// Looks the record up by id, then checks that the sender owns it, so other users' records look
    /// missing. Any linked reminder is cancelled before the record is deleted.
    /// </summary>
    private async Task<string> DeleteRecordAsync(string from, long id, CancellationToken ct)
    {
        var row = await _records.FindByIdAsync(id, ct);
        if (row is null || !string.Equals(row.FromUserId, from, StringComparison.Ordinal))
            return $"找不到记录 #{id}";

        if (row.LinkedReminderId is { } rid)
            await _reminders.CancelAsync(from, rid, ct);

        var ok = await _records.DeleteAsync(id, from, ct);
        return ok ? $"已删除 #{id} [{row.Category}] {row.Content}" : $"删除失败 #{id}";
    }

    /// <summary>
    /// Fetches one recent row for the sender and deletes it through DeleteRecordAsync, so the same
    /// ownership and reminder rules apply.
    /// </summary>
    private async Task<string> DeleteLastAsync(string from, CancellationToken ct)
    {
        var rows = await _records.ListRecentAsync(from, 1, ct);
        if (rows.Count == 0)
            return "暂无记录可删。";
        return await DeleteRecordAsync(from, rows[0].Id, ct);
    }

    private async Task<string> CompleteTodoAsync(string from, long id, CancellationToken ct)
    {
        var row = await _records.FindByIdAsync(id, ct);
        if (row is null || !string.Equals(row.FromUserId, from, StringComparison.Ordinal))
            return $"找不到待办 #{id}";
        if (row.Category != "待办" && row.TodoStatus == TodoStatus.None)
            return $"#{id} 不是待办";

        if (row.LinkedReminderId is { } rid)
            await _reminders.CancelAsync(from, rid, ct);

        var updated = await _records.UpdateAsync(id, from, todoStatus: TodoStatus.Done,
            clearLinkedReminderId: true, ct: ct);
        return updated is null
            ? $"完成失败 #{id}"
            : $"已完成待办 #{id} {updated.Content}";
    }

    private async Task<string> HandleDeferTodoAsync(string from, string command, CancellationToken ct)
    {
        var payload = command["defer_todo:".Length..];
        var sep = payload.IndexOf(':');
        if (sep <= 0 || !long.TryParse(payload[..sep], out var id))
            return "用法：延期待办 编号 时间，例如「延期 3 明天」或「延期 3 3天」";

        var whenPhrase = payload[(sep + 1)..].Trim();
        var row = await _records.FindByIdAsync(id, ct);
        if (row is null || !string.Equals(row.FromUserId, from, StringComparison.Ordinal))
            return $"找不到待办 #{id}";
        if (row.Category != "待办" && row.TodoStatus == TodoStatus.None)
            return $"#{id} 不是待办";

        // The phrase is placed after the "提醒我" prefix and before the content, so the parser reads
        // the time the same way as for a typed reminder.
        var parsed = await _reminderParser.ParseAsync("提醒我" + whenPhrase + " " + row.Content, ct);
        if (!parsed.Ok)
            return parsed.Error ?? "没听清延期到何时，可以说：延期 3 明天 / 延期 3 后天9点";

        var tz = ResolveTz();
        // As in HandleReminderAsync, the parsed clock time is re-read in the configured zone, and
        // a time at or before now is rejected.
        var fireLocal = new DateTimeOffset(parsed.FireAtLocal.DateTime, tz.GetUtcOffset(parsed.FireAtLocal.DateTime));
        var nowLocal = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, tz);
        if (fireLocal <= nowLocal)
            return "延期时间已过，请换一个更晚的时间。";

        if (row.LinkedReminderId is { } oldId)
            await _reminders.CancelAsync(from, oldId, ct);

        // The new reminder has no context token or source message id, unlike reminders created
        // from an incoming message.
        var reminder = await _reminders.CreateAsync(
            from, "待办：" + row.Content, fireLocal.ToUniversalTime(), null, null, ct: ct);

        await _records.UpdateAsync(id, from,
            dueAt: fireLocal.ToUniversalTime(),
            todoStatus: TodoStatus.Open,
            linkedReminderId: reminder.Id,
            ct: ct);

        // The confirmation shows the new time in the configured zone and the new reminder's id.
        return $"已延期待办 #{id} → {fireLocal:yyyy-MM-dd HH:mm}（提醒 #{reminder.Id}）";
    }

    /// <summary>
    /// Lists up to 10 pending reminders. Daily ones show only the time of day, one-off ones show
    /// month and day.
    /// </summary>
    private async Task<string> FormatRemindersAsync(string from, CancellationToken ct)
    {
        var items = await _reminders.ListPendingAsync(from, 10, ct);
        if (items.Count == 0)
            return "暂无待发送的提醒。\n可以说：提醒我明天8点50打卡 / 每天早上八点五十打卡";

        var tz = ResolveTz();
        var lines = items.Select(r =>
        {
            var local = TimeZoneInfo.ConvertTime(r.FireAt, tz);
            var when = r.Recurrence == ReminderRecurrence.Daily
                ? $"每天 {local:HH:mm}"
                : local.ToString("MM-dd HH:mm");
            return $"#{r.Id} {when} {r.Content}";
        });
        return "待发送提醒：\n" + string.Join("\n", lines) + "\n取消：取消提醒 编号";
    }

    private async Task<string> CancelReminderAsync(string from, long id, CancellationToken ct)
    {
        var ok = await _reminders.CancelAsync(from, id, ct);
        return ok ? $"已取消提醒 #{id}" : $"找不到待发送的提醒 #{id}";
    }

    /// <summary>
    /// Saves the mode, then returns the confirmation that matches it. Any mode other than the two
    /// chat modes gets the record-mode text.
    /// </summary>
    private async Task<string> SwitchModeAsync(string from, BotMode mode)
    {
        await _sessions.SetModeAsync(from, mode);
        return mode switch
        {
            BotMode.Chat => "已切换到【聊天模式】（不联网）。发「联网聊天模式」可查实时信息，发「记录模式」可记账。",
            BotMode.ChatOnline => "已切换到【联网聊天模式】（会调用联网搜索，可能产生费用）。发「聊天模式」可关闭联网。",
            _ => "已切换到【记录模式】，发送内容会归类入库。发「聊天模式」可闲聊。"
        };
    }

    /// <summary>
    /// Any mode value other than the two chat modes is reported as record mode.
    /// </summary>
    private async Task<string> StatusModeAsync(string from, CancellationToken ct)
    {
        var mode = await _sessions.GetModeAsync(from, ct);
        return mode switch
        {
            BotMode.Chat => "当前是【聊天模式】（不联网）。可发「联网聊天模式」或「记录模式」。",
            BotMode.ChatOnline => "当前是【联网聊天模式】。可发「聊天模式」或「记录模式」。",
            _ => "当前是【记录模式】。可发「聊天模式」或「联网聊天模式」。"
        };
    }

    private async Task<string> FormatListAsync(string from, CancellationToken ct)
    {
        // Shows the sender's 8 most recent records, each formatted by FormatRecordLine, followed
        // by hints for editing and deleting.
        var rows = await _records.ListRecentAsync(from, 8, ct);
        if (rows.Count == 0)
            return "暂无记录。";

        var lines = rows.Select(FormatRecordLine);
        return "最近记录：\n" + string.Join("\n", lines)
               + "\n改：改金额 编号 金额 / 改分类 编号 分类\n删：删除 编号 / 删除上一条";
    }

    private async Task<string> FormatTodosAsync(string from, CancellationToken ct)
    {
        // Lists only records in the "待办" category that are Open, up to 20. A due time is shown in
        // the configured zone.
        var rows = await _records.ListAsync(from, 20, category: "待办",
            todoStatus: TodoStatus.Open, ct: ct);
        if (rows.Count == 0)
            return "暂无未完成待办。\n可以说：待办 明天交房租 / 完成 3 / 延期 3 明天";

        var tz = ResolveTz();
        var lines = rows.Select(r =>
        {
            var due = r.DueAt is { } d ? $" 截止{TimeZoneInfo.ConvertTime(d, tz):MM-dd HH:mm}" : "";
            return $"#{r.Id} {r.Content}{due}";
        });
        return "未完成待办：\n" + string.Join("\n", lines) + "\n完成：完成 编号 / 延期：延期 编号 明天";
    }

    /// <summary>
    /// Always covers the current calendar month: ResolvePeriod("month") falls to its default case.
    /// </summary>
    private async Task<string> FormatStatsAsync(string from, CancellationToken ct)
    {
        var (fromUtc, toUtc, label) = ResolvePeriod("month");
        var stats = await _records.StatsInRangeAsync(from, fromUtc, toUtc, ct);
        return $"{label}：共 {stats.Count} 条\n支出 ¥{stats.Expense}\n收入 ¥{stats.Income}";
    }

    /// <summary>
    /// The payload is "period" or "period:keyword", for example "last_week:午餐". Text after the
    /// first colon filters records by content.
    /// </summary>
    private async Task<string> FormatRangeListAsync(string from, string payload, CancellationToken ct)
    {
        string? keyword = null;
        var periodPart = payload;
        var sep = payload.IndexOf(':');
        if (sep >= 0)
        {
            periodPart = payload[..sep];
            keyword = payload[(sep + 1)..];
        }

        var (fromUtc, toUtc, label) = ResolvePeriod(periodPart);
        // Fetches at most 30 rows but shows only the first 15, so the total shown is capped at 30.
        var rows = await _records.ListAsync(from, 30,
            fromInclusive: fromUtc, toExclusive: toUtc, contentContains: keyword, ct: ct);

        if (rows.Count == 0)
            return string.IsNullOrWhiteSpace(keyword)
                ? label + "暂无记录。"
                : label + "没有匹配「" + keyword + "」的记录。";

        var title = string.IsNullOrWhiteSpace(keyword)
            ? label + "记录"
            : label + "「" + keyword + "」";

        var lines = rows.Take(15).Select(FormatRecordLine);
        var more = rows.Count > 15 ? $"\n…共 {rows.Count} 条" : "";
        return $"{title}（{rows.Count}）：\n{string.Join("\n", lines)}{more}";
    }

    /// <summary>
    /// Uses the same period keys as the range list. An unknown key gives the current month.
    /// </summary>
    private async Task<string> FormatRangeStatsAsync(string from, string period, CancellationToken ct)
    {
        var (fromUtc, toUtc, label) = ResolvePeriod(period);
        var stats = await _records.StatsInRangeAsync(from, fromUtc, toUtc, ct);
        return $"{label}统计：共 {stats.Count} 条\n支出 ¥{stats.Expense}\n收入 ¥{stats.Income}";
    }

    /// <summary>
    /// Totals cover the whole month, but only up to 40 rows are fetched and 20 are shown as CSV
    /// lines. The text is cut at 1200 characters, so the full export is available only elsewhere.
    /// </summary>
    private async Task<string> FormatExportMonthAsync(string from, CancellationToken ct)
    {
        var (fromUtc, toUtc, label) = ResolvePeriod("month");
        var stats = await _records.StatsInRangeAsync(from, fromUtc, toUtc, ct);
        var rows = await _records.ListAsync(from, 40, fromInclusive: fromUtc, toExclusive: toUtc, ct: ct);

        var lines = rows.Take(20).Select(r =>
        {
            var amt = r.Amount?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
            var d = TimeZoneInfo.ConvertTime(r.CreatedAt, ResolveTz()).ToString("MM-dd");
            return $"{d},{r.Category},{EscapeCsvCell(r.Content)},{amt}";
        });

        var body = "日期,分类,内容,金额\n" + string.Join("\n", lines);
        if (body.Length > 1200)
            body = body[..1200] + "\n…";

        return $"{label}导出预览：共 {stats.Count} 条，支出 ¥{stats.Expense}，收入 ¥{stats.Income}\n"
               + "完整 CSV 请在管理页点「导出本月」。\n\n" + body;
    }

    /// <summary>
    /// Wraps a cell in quotes and doubles any inner quotes when it contains a comma or a quote. For
    /// example, a,"b becomes "a,""b".
    /// </summary>
    private static string EscapeCsvCell(string value) =>
        value.Contains(',') || value.Contains('"')
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;

    private string FormatRecordLine(RecordEntity r)
    {
        var amt = r.Amount is { } a ? $" ¥{a}" : "";
        var time = TimeZoneInfo.ConvertTime(r.CreatedAt, ResolveTz()).ToString("MM-dd HH:mm");
        var done = r.TodoStatus == TodoStatus.Done ? " ✓" : "";
        return $"#{r.Id} {time} [{r.Category}] {r.Content}{amt}{done}";
    }

    /// <summary>
    /// Returns a half-open range [From, To) of local calendar boundaries in the configured zone,
    /// converted to UTC, plus a label for display. Any unrecognised key, including "month", falls
    /// to the current month.
    /// </summary>
    private (DateTimeOffset From, DateTimeOffset To, string Label) ResolvePeriod(string period)
    {
        var tz = ResolveTz();
        var localNow = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, tz);
        var today = localNow.Date;

        DateTime fromLocal, toLocal;
        string label;

        switch (period)
        {
            case "yesterday":
                fromLocal = today.AddDays(-1);
                toLocal = today;
                label = "昨天";
                break;
            case "today":
                fromLocal = today;
                toLocal = today.AddDays(1);
                label = "今天";
                break;
            case "this_week":
            {
                // Weeks start on Monday. DayOfWeek runs from Sunday 0 to Saturday 6, so (d + 6) %
                // 7 is the number of days back to Monday. For example, Sunday gives 6 and Monday
                // gives 0.
                var diff = ((int)today.DayOfWeek + 6) % 7;
                fromLocal = today.AddDays(-diff);
                toLocal = fromLocal.AddDays(7);
                label = "本周";
                break;
            }
            case "last_week":
            {
                var diff = ((int)today.DayOfWeek + 6) % 7;
                // Last week ends at this week's Monday, exclusive, and starts seven days earlier.
                toLocal = today.AddDays(-diff);
                fromLocal = toLocal.AddDays(-7);
                label = "上周";
                break;
            }
            default:
            {
                // The first day of the current local month. The upper bound is the first day of
                // the next month.
                fromLocal = new DateTime(localNow.Year, localNow.Month, 1);
                toLocal = fromLocal.AddMonths(1);
                label = $"{localNow:yyyy年M月}";
                break;
            }
        }

        // Boundaries are built as unspecified local times and converted with the zone's offset on
        // each date, so a DST change inside the range is taken into account.
        return (ToUtc(fromLocal, tz), ToUtc(toLocal, tz), label);
    }

    /// <summary>
    /// Builds a wall-clock time on the given date at the given hour in the configured zone, with
    /// the offset that applies on that date.
    /// </summary>
    private DateTimeOffset LocalDateAtHour(DateOnly date, int hour)
    {
        var tz = ResolveTz();
        var local = date.ToDateTime(new TimeOnly(hour, 0));
        var offset = tz.GetUtcOffset(local);
        return new DateTimeOffset(local, offset);
    }

    /// <summary>
    /// The DateTime is meant to be Unspecified, so GetUtcOffset reads it as a time in tz. The
    /// result is that moment in UTC.
    /// </summary>
    private static DateTimeOffset ToUtc(DateTime localUnspecified, TimeZoneInfo tz)
    {
        var offset = tz.GetUtcOffset(localUnspecified);
        return new DateTimeOffset(localUnspecified, offset).ToUniversalTime();
    }

    /// <summary>
    /// Resolved again on every call from the configured zone id, through the same helper the
    /// reminder parser uses.
    /// </summary>
    private TimeZoneInfo ResolveTz() => ReminderParser.ResolveTimeZone(_options.Value.TimeZoneId);

    /// <summary>
    /// A raw string literal: the indentation in front of the closing quotes is removed from each
    /// line, and Trim drops any leading or trailing whitespace that remains.
    /// </summary>
    private static string HelpText() =>
        """
        模式：
        聊天模式 / 联网聊天模式 / 记录模式 / 当前模式

        画图（千问）：
        画图 一只橘猫坐在窗台上
        画一张赛博朋克城市夜景
        生成图片 水彩风景

        绘图（Grok）：
        绘图 一只橘猫坐在窗台上

        记账：
        #支出 午餐 35
        查询 / 统计 / 今天 / 昨天 / 本周 / 上周
        上周花了多少 / 昨天午餐
        改金额 12 35 / 改分类 12 支出
        删除 12 / 删除上一条
        导出本月

        待办：
        待办 明天交房租
        我的待办 / 完成 3 / 延期 3 明天

        定时提醒：
        提醒我明天8点50打卡
        我的提醒 / 取消提醒 编号
        """.Trim();

    /// <summary>
    /// Send failures are logged and swallowed, so a reply that cannot be sent never aborts the
    /// caller's work. The log records whether a context token was present and the text length, not
    /// the text itself.
    /// </summary>
    private async Task TryReplyAsync(string to, string text, string? contextToken, CancellationToken ct)
    {
        try
        {
            await _gateway.SendTextAsync(to, text, contextToken, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Reply failed to={User} token={HasToken} textLen={Len}",
                to, !string.IsNullOrWhiteSpace(contextToken), text.Length);
        }
    }

    /// <summary>
    /// Returns the file name relative to MediaDir, or null when the name would resolve outside that
    /// directory or when the gateway returns no data.
    /// </summary>
    private async Task<string?> TryDownloadAsync(CdnMedia? media, string? fallbackAes,
        string fileName, CancellationToken ct)
    {
        Directory.CreateDirectory(_options.Value.MediaDir);
        var baseDir = Path.GetFullPath(_options.Value.MediaDir);
        var full = Path.GetFullPath(Path.Combine(baseDir, fileName));
        // The resolved path must start with the base directory plus a separator. For example, a
        // name such as "../x" that resolves outside MediaDir is refused before any download.
        if (!full.StartsWith(Path.TrimEndingDirectorySeparator(baseDir) + Path.DirectorySeparatorChar,
                StringComparison.Ordinal))
        {
            _logger.LogWarning("Ignore media file name outside media dir: {File}", fileName);
            return null;
        }

        var data = await _gateway.DownloadMediaAsync(
            media?.FullUrl, media?.EncryptQueryParam, media?.AesKey ?? fallbackAes, fileName, ct);
        if (data is null || data.Length == 0) return null;

        await File.WriteAllBytesAsync(full, data, ct);
        return fileName;
    }

    /// <summary>
    /// Replaces every character other than letters, digits, '-' and '_' with '_', then keeps the
    /// first 64 characters. For example, "a/b.c" becomes "a_b_c" and "seq-42" stays as it is.
    /// Unicode letters are kept.
    /// </summary>
    private static string SafeFileStem(string id)
    {
        var safe = new string(id.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray());
        return safe.Length > 64 ? safe[..64] : safe;
    }
}
