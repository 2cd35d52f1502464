/*
 * Runs a polling loop in the host. Every five seconds it opens a fresh DI scope and asks
 * IReminderService for the due Pending reminders. It sends each one's text through IGatewayClient
 * with the reminder's own context token, then records the outcome with MarkSentAsync or
 * MarkFailedAsync. A failed pass is logged and the loop carries on; only cancellation of the
 * stopping token ends it.
 */
using RecordBot.Data;

namespace RecordBot.Services;

/// <summary>每隔几秒领取到期提醒，经网关发给用户。</summary>
public sealed class ReminderDispatcher : BackgroundService
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<ReminderDispatcher> _logger;

    public ReminderDispatcher(
        IServiceScopeFactory scopeFactory,
        ILogger<ReminderDispatcher> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Cancellation is not caught here, so a stop during a pass leaves ExecuteAsync by
                // exception instead of being logged as a dispatch failure.
                await DispatchDueAsync(stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Reminder dispatch failed");
            }

            try
            {
                // Delay throws when the token is cancelled; breaking on that ends the loop at once
                // instead of running one more pass.
                await Task.Delay(PollInterval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task DispatchDueAsync(CancellationToken ct)
    {
        // A new scope per pass gives each pass its own service instances, and the scope disposes
        // them when the pass ends.
        await using var scope = _scopeFactory.CreateAsyncScope();
        var reminders = scope.ServiceProvider.GetRequiredService<IReminderService>();
        var gateway = scope.ServiceProvider.GetRequiredService<IGatewayClient>();

        // ClaimDueAsync returns at most 20 reminders by default; any others stay Pending and come
        // back on the next pass five seconds later.
        foreach (var reminder in await reminders.ClaimDueAsync(DateTimeOffset.UtcNow, ct: ct))
        {
            // A failed send marks only that reminder failed; the rest of the batch still goes out.
            try
            {
                await gateway.SendTextAsync(reminder.FromUserId, "⏰ 提醒：" + reminder.Content, reminder.ContextToken, ct);
                await reminders.MarkSentAsync(reminder.Id, ct);
                _logger.LogInformation("Reminder #{Id} sent to {User} daily={Daily}",
                    reminder.Id, reminder.FromUserId, reminder.Recurrence == ReminderRecurrence.Daily);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Reminder #{Id} send failed", reminder.Id);
                await reminders.MarkFailedAsync(reminder.Id, ex.Message, ct);
            }
        }
    }
}
