/*
 * Pairs a text-triggered draw request with the next image from the same user, keyed by user id in
 * two concurrent maps. BeginWait registers a job and returns a task that TryCompleteWaitWithImage
 * fulfils with the image bytes. A newer BeginWait or Cancel for the same user cancels the earlier
 * task. Images that arrive with no pending job are kept per user, so a later request can take them
 * through TryTakeRecentImage within a caller-chosen age.
 */
using System.Collections.Concurrent;

namespace RecordBot.Services;

/// <summary>
/// 基于 user 的等待协调器。
///
/// 原理：文本消息触发绘图后，并不立刻生成，而是进入等待；
/// 如果拿到对应 user 的下一张图片，则用这张图片生成并发送；
/// 如果超时，则回退为文本兜底图。
/// </summary>
public sealed class PendingDrawCoordinator
{
    private readonly ConcurrentDictionary<string, WaitState> _waiting = new(StringComparer.Ordinal);

    /// <summary>
    /// 刚收到图片、但当前还没有发起 draw 时缓存该图片。
    /// WeChat 侧可能先收到 image 再收到 "画..."；允许后一条文本直接使用最近缓存。
    /// </summary>
    private readonly ConcurrentDictionary<string, RecentImage> _recentImages = new(StringComparer.Ordinal);

    public static readonly TimeSpan DefaultWait = TimeSpan.FromSeconds(8);

    public sealed record PendingDrawJob(
        string UserId,
        string Prompt,
        string ContextToken,
        DateTimeOffset CreatedAt);

    private sealed class WaitState
    {
        public required PendingDrawJob Job { get; init; }
        /// <summary>
        /// RunContinuationsAsynchronously stops awaiting code from running inline on the thread
        /// that completes or cancels the task, which can be inside the dictionary update.
        /// </summary>
        public TaskCompletionSource<byte[]> ImageTcs { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private sealed class RecentImage
    {
        public required byte[] Bytes { get; init; }
        public required DateTimeOffset At { get; init; }
    }

    public (PendingDrawJob Job, Task<byte[]> Task) BeginWait(
        string userId,
        string prompt,
        string contextToken)
    {
        var job = new PendingDrawJob(userId, prompt, contextToken, DateTimeOffset.UtcNow);
        var state = new WaitState { Job = job };

        // Replacing an existing wait cancels the old task so its awaiter stops; TrySetCanceled
        // tolerates a repeat if the update delegate reruns under contention.
        _waiting.AddOrUpdate(userId, state, (_, old) =>
        {
            old.ImageTcs.TrySetCanceled();
            return state;
        });

        return (job, state.ImageTcs.Task);
    }

    public PendingDrawJob? TryCompleteWaitWithImage(string userId, byte[] imageBytes)
    {
        // Removing before completing means each wait gets at most one image; a second image for
        // the same user goes to the recent-image cache instead.
        if (_waiting.TryRemove(userId, out var state))
        {
            state.ImageTcs.TrySetResult(imageBytes);
            return state.Job;
        }

        // 当前没有待绘图任务，保存该图片。下一条 "画..." 指令可直接消费。
        RememberImage(userId, imageBytes);
        return null;
    }

    public void RememberImage(string userId, byte[] imageBytes)
    {
        _recentImages[userId] = new RecentImage
        {
            Bytes = imageBytes,
            At = DateTimeOffset.UtcNow,
        };
    }

    public byte[]? TryTakeRecentImage(string userId, TimeSpan maxAge)
    {
        // The entry is removed even when it is stale or empty, so a cached image is consumed at
        // most once: cached at 10s with maxAge 5s and taken at 20s gives 10s > 5s, so the call
        // returns null and the entry is gone.
        if (!_recentImages.TryRemove(userId, out var item))
            return null;

        if (DateTimeOffset.UtcNow - item.At > maxAge)
            return null;

        return item.Bytes is { Length: > 0 } ? item.Bytes : null;
    }

    public void Cancel(string userId)
    {
        if (!_waiting.TryRemove(userId, out var state))
            return;

        state.ImageTcs.TrySetCanceled();
    }

    public bool IsWaiting(string userId) => _waiting.ContainsKey(userId);
}
