/*
 * Tests PendingDrawCoordinator, which pairs a per-user draw request with an image sent later.
 * BeginWait registers a prompt for a user and returns a task that completes with the image bytes.
 * TryCompleteWaitWithImage finishes that task and returns the pending job, or, when nobody is
 * waiting, returns null and keeps the bytes for TryTakeRecentImage.
 */
using RecordBot.Services;
using Xunit;

namespace RecordBot.Tests;

public class PendingDrawCoordinatorTests
{
    /// <summary>
    /// 完成等待时，等待中的任务应先拿到图片结果，而不是被当作超时。
    /// </summary>
    [Fact]
    public async Task CompleteWaitWithImage_UnblocksWaiter_WithoutCancelRace()
    {
        var coordinator = new PendingDrawCoordinator();
        var (_, imageTask) = coordinator.BeginWait("u1", "改成水彩", "ctx-u1");

        var bytes = new byte[] { 1, 2, 3 };
        var job = coordinator.TryCompleteWaitWithImage("u1", bytes);
        Assert.NotNull(job);
        Assert.Equal("改成水彩", job.Prompt);

        // The five-second delay only bounds the race; if the image task does not win, its
        // completion was lost or delayed.
        Task waitTask = Task.Delay(TimeSpan.FromSeconds(5));
        var winner = await Task.WhenAny(imageTask, waitTask);
        Assert.Same(imageTask, winner);
        Assert.True(imageTask.IsCompletedSuccessfully);
        Assert.Equal(bytes, await imageTask);
    }

    /// <summary>
    /// 等待已经开始后才送来图片，等待方仍应拿到图片。
    /// </summary>
    [Fact]
    public async Task CompleteAfterWhenAnyStarted_StillYieldsBytes()
    {
        var coordinator = new PendingDrawCoordinator();
        var (_, imageTask) = coordinator.BeginWait("u2", "一只猫", "ctx-u2");

        // 先开始等待，稍后再送来图片。
        var waiterTask = Task.WhenAny(imageTask, Task.Delay(TimeSpan.FromSeconds(2)));
        // The short pause lets WhenAny start observing before the image arrives, which covers a
        // waiter that is already suspended.
        await Task.Delay(20);

        var job = coordinator.TryCompleteWaitWithImage("u2", new byte[] { 9, 9 });
        Assert.NotNull(job);
        await waiterTask;

        Assert.True(imageTask.IsCompletedSuccessfully);
        Assert.Equal(new byte[] { 9, 9 }, await imageTask);
    }

    [Fact]
    public void CompleteWait_WithoutWait_StashesRecent()
    {
        var coordinator = new PendingDrawCoordinator();
        Assert.Null(coordinator.TryCompleteWaitWithImage("nobody", new byte[] { 1, 2 }));
        var recent = coordinator.TryTakeRecentImage("nobody", TimeSpan.FromSeconds(5));
        Assert.Equal(new byte[] { 1, 2 }, recent);
        // A stashed image is handed out once, so a second take returns null.
        Assert.Null(coordinator.TryTakeRecentImage("nobody", TimeSpan.FromSeconds(5)));
    }
}
