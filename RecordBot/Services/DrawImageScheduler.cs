/*
 * Schedules image-generation jobs on background tasks so the inbound message path returns at once,
 * and picks the reference image for each job. A draw uses the image attached to the command.
 * Failing that, it uses a recent image taken from PendingDrawCoordinator. Failing that, it
 * registers a wait and gives a follow-up image up to DefaultWait to arrive before drawing without
 * one. Each job runs in its own async DI scope and calls MessageIngestService, with failures only
 * logged. A separate fallback competes for the same recent-image bucket and treats an unclaimed
 * image as an ordinary one.
 */
using RecordBot.Data;
using RecordBot.Models;

namespace RecordBot.Services;

/// <summary>
/// 后台画图任务调度：把 Qwen 画图及随后图片发送放到异步线程执行。
/// 本地 Ingest 线程立即返回，避免 Qwen 调用耗时阻塞入站消息。
///
/// 绘图场景：若本条消息自带图片则直接使用；否则等待 <see cref="PendingDrawCoordinator.DefaultWait"/>
/// 捕获用户紧接着发送的参考图，超时则不带参考图继续绘图。
/// </summary>
public sealed class DrawImageScheduler
{
    /// <summary>
    /// Background jobs outlive the caller, so each job creates its own scope from this factory and
    /// resolves and disposes its scoped services there.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly PendingDrawCoordinator _pendingDraw;
    private readonly ILogger<DrawImageScheduler> _logger;

    public DrawImageScheduler(
        IServiceScopeFactory scopeFactory,
        PendingDrawCoordinator pendingDraw,
        ILogger<DrawImageScheduler> logger)
    {
        _scopeFactory = scopeFactory;
        _pendingDraw = pendingDraw;
        _logger = logger;
    }

    public void ScheduleDraw(
        string userId,
        string prompt,
        string contextToken,
        byte[]? referenceImage,
        DrawImageProvider provider = DrawImageProvider.Qwen)
    {
        // Only a non-empty attached image skips the waiting; an empty array is treated like null
        // and falls through to the recent-image and wait paths.
        if (referenceImage is { Length: > 0 })
        {
            ScheduleExecuteDraw(userId, prompt, contextToken, referenceImage, provider);
            return;
        }

        // Prefer an image that just arrived moments BEFORE the draw command — this is the
        // typical case where the user drops a picture and then sends `/画图`. The recent-image
        // bucket is consumed (cleared) on read so it can never be reused by another draw.
        var recentBytes = _pendingDraw.TryTakeRecentImage(userId, PendingDrawCoordinator.DefaultWait);
        if (recentBytes is { Length: > 0 })
        {
            _logger.LogInformation(
                "Draw paired with recent prior image bytes={Bytes}",
                recentBytes.Length);
            ScheduleExecuteDraw(userId, prompt, contextToken, recentBytes, provider);
            return;
        }

        // BeginWait registers this pending draw and returns the task that is raced below; the
        // first tuple element is discarded.
        var (_, imageTask) = _pendingDraw.BeginWait(userId, prompt, contextToken);
        _logger.LogInformation(
            "Draw scheduled provider={Provider} — waiting up to {Seconds}s for reference image user={User}",
            provider,
            PendingDrawCoordinator.DefaultWait.TotalSeconds,
            userId);

        // Fire-and-forget, so ScheduleDraw returns before the wait finishes.
        _ = Task.Run(async () =>
        {
            byte[]? refBytes = null;
            try
            {
                // The image task is raced against a DefaultWait delay; if the delay wins,
                // Cancel(userId) is invoked for the pending wait.
                var timeout = Task.Delay(PendingDrawCoordinator.DefaultWait);
                var winner = await Task.WhenAny(imageTask, timeout);
                // This is checked before the winner, so an image task that has already succeeded
                // is used even when WhenAny returned the delay.
                if (imageTask.IsCompletedSuccessfully)
                    refBytes = await imageTask;
                else if (ReferenceEquals(winner, timeout))
                    _pendingDraw.Cancel(userId);
                else if (imageTask.IsCanceled)
                    _logger.LogInformation("Draw wait canceled user={User}", userId);
                else if (imageTask.IsFaulted)
                    _logger.LogWarning(imageTask.Exception, "Draw wait faulted user={User}", userId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Draw wait failed user={User}", userId);
                _pendingDraw.Cancel(userId);
            }

            // Every outcome without non-empty bytes is logged as a timeout, including cancel,
            // fault, a caught exception or an empty array.
            if (refBytes is { Length: > 0 })
            {
                _logger.LogInformation("Draw wait got follow-up image bytes={Bytes}", refBytes.Length);
            }
            else
            {
                _logger.LogInformation(
                    "Draw wait timed out — generating without reference image user={User}",
                    userId);
            }

            // The draw always runs after the wait, with refBytes possibly null.
            ScheduleExecuteDraw(userId, prompt, contextToken, refBytes, provider);
        });
    }

    /// <summary>
    /// 延迟图片兜底：约 2 秒后检查最近图片是否已被画图任务认领；
    /// 若仍未被 <see cref="PendingDrawCoordinator"/> 配给画图任务，则按普通图片处理。
    /// </summary>
    public void ScheduleDeferredImageFallback(
        string userId,
        string messageId,
        string contextToken,
        BotMode mode,
        WeixinMessage message,
        ImageItem image,
        byte[] imageBytes)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                // The two-second delay gives a draw command sent just after the image the chance
                // to take it first.
                await Task.Delay(TimeSpan.FromSeconds(2));
                // Null means a draw already took the image; non-null bytes are consumed here, so a
                // later draw cannot take them.
                var unclaimedBytes = _pendingDraw.TryTakeRecentImage(userId, PendingDrawCoordinator.DefaultWait);
                if (unclaimedBytes is null)
                {
                    _logger.LogInformation(
                        "Deferred image claimed by draw for {User}",
                        userId);
                    return;
                }

                await using var scope = _scopeFactory.CreateAsyncScope();
                var ingest = scope.ServiceProvider.GetRequiredService<IMessageIngestService>();
                // The execute methods are called on the concrete class, so the resolved interface
                // is cast; any other implementation ends the job with an error log.
                if (ingest is not MessageIngestService svc)
                {
                    _logger.LogError(
                        "IMessageIngestService is not MessageIngestService");
                    return;
                }

                await svc.ExecuteUnpairedImageAsync(
                    userId,
                    messageId,
                    contextToken,
                    mode,
                    message,
                    image,
                    unclaimedBytes,
                    CancellationToken.None);
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    ex,
                    "Deferred image fallback failed user={User}",
                    userId);
            }
        });
    }

    /// <summary>
    /// Shared runner for all three draw paths; it queues the job and returns immediately.
    /// </summary>
    private void ScheduleExecuteDraw(
        string userId,
        string prompt,
        string contextToken,
        byte[]? referenceImage,
        DrawImageProvider provider)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await using var scope = _scopeFactory.CreateAsyncScope();
                var ingest = scope.ServiceProvider.GetRequiredService<IMessageIngestService>();
                if (ingest is not MessageIngestService svc)
                {
                    _logger.LogError("IMessageIngestService is not MessageIngestService — cannot run draw job");
                    return;
                }

                // CancellationToken.None detaches the job from any inbound cancellation, so it
                // runs to completion or failure.
                await svc.ExecuteDrawImageAsync(
                    userId,
                    prompt,
                    contextToken,
                    referenceImage,
                    provider,
                    CancellationToken.None);
            }
            catch (Exception ex)
            {
                // Exceptions stop here; nothing is retried or reported back to the user from this
                // method.
                _logger.LogError(
                    ex,
                    "Background draw job failed user={User} provider={Provider}",
                    userId,
                    provider);
            }
        });
    }
}
