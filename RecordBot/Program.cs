/*
 * Hosts a web service that keeps chat messages as records and reminders in a SQLite database and
 * exposes query, admin, export and media endpoints over them. Main layers the configuration files,
 * binds the option sections, and resolves relative paths against the application base directory.
 * It then creates the data folders and registers the database, three typed HTTP clients, the
 * classification, record, reminder and ingest services, and two background services. Before
 * serving, it creates the schema and adds any missing columns and indexes to older databases. One
 * middleware token check guards the admin, record, export and reminder routes, and the webhook
 * endpoint repeats the same check itself before passing parsed messages to the ingest service.
 */
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using RecordBot.Data;
using System.Text.Encodings.Web;
using RecordBot.Models;
using RecordBot.Options;
using RecordBot.Services;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace RecordBot;

public class Program
{
    public static async Task Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);

        // Optional local overrides
        builder.Configuration.AddJsonFile("appsettings.local.json", optional: true, reloadOnChange: true);
        // The environment-specific file is added after the generic one, so its keys win over it.
        // Both are added after the sources CreateBuilder sets up, so their keys also win over
        // appsettings.json, environment variables and command-line arguments.
        builder.Configuration.AddJsonFile($"appsettings.{builder.Environment.EnvironmentName}.local.json", optional: true, reloadOnChange: true);

        builder.Services.Configure<RecordBotOptions>(builder.Configuration.GetSection(RecordBotOptions.SectionName));
        builder.Services.Configure<GatewayOptions>(builder.Configuration.GetSection(GatewayOptions.SectionName));
        builder.Services.Configure<LlmOptions>(builder.Configuration.GetSection(LlmOptions.SectionName));

        // This is a one-time startup snapshot that feeds directory creation, the DbContext
        // connection string and the ready log. It does not follow later reloads, and it needs its
        // own path resolution because PostConfigure only affects options resolved from the
        // container.
        var recordOpts = builder.Configuration.GetSection(RecordBotOptions.SectionName).Get<RecordBotOptions>() ?? new RecordBotOptions();
        recordOpts.MediaDir = ResolveAppPath(recordOpts.MediaDir);
        recordOpts.BackupDir = ResolveAppPath(recordOpts.BackupDir);
        recordOpts.ConnectionString = ReplaceDataSourcePath(recordOpts.ConnectionString, ResolveAppPath);

        // Container-resolved options get the same absolute paths as the snapshot. Running
        // ResolveAppPath on a path that is already absolute only normalizes it, so applying it
        // twice changes nothing.
        builder.Services.PostConfigure<RecordBotOptions>(o =>
        {
            o.MediaDir = ResolveAppPath(o.MediaDir);
            o.BackupDir = ResolveAppPath(o.BackupDir);
            o.ConnectionString = ReplaceDataSourcePath(o.ConnectionString, ResolveAppPath);
        });

        // The folders must exist before the database is first opened, because SQLite will not
        // create a missing parent directory for its file.
        EnsureDataDirectories(recordOpts);

        // The connection string is captured from the snapshot here, so a later change to that
        // setting has no effect on contexts until the process restarts.
        builder.Services.AddDbContext<AppDbContext>(o => o.UseSqlite(recordOpts.ConnectionString),
            contextLifetime: ServiceLifetime.Scoped, optionsLifetime: ServiceLifetime.Scoped);

        builder.Services.AddHttpClient<IGatewayClient, GatewayClient>((sp, client) =>
        {
            var gw = sp.GetRequiredService<IOptions<GatewayOptions>>().Value;
            client.BaseAddress = new Uri(gw.BaseUrl.TrimEnd('/') + "/");
            client.Timeout = TimeSpan.FromMinutes(2);
        });
        builder.Services.AddHttpClient<IQwenIntentClient, QwenIntentClient>((sp, client) =>
        {
            var llm = sp.GetRequiredService<IOptions<LlmOptions>>().Value;
            client.BaseAddress = new Uri(llm.BaseUrl.TrimEnd('/') + "/");
            // One timeout covers both text and image calls, so the longer of the two settings is
            // used and clamped to 5–300 seconds. For example, TimeoutSeconds 30 and
            // ImageTimeoutSeconds 600 give 600, which is clamped to 300.
            var secs = Math.Max(llm.TimeoutSeconds, llm.ImageTimeoutSeconds);
            client.Timeout = TimeSpan.FromSeconds(Math.Clamp(secs, 5, 300));
        });
        builder.Services.AddHttpClient<IGrokImageClient, GrokImageClient>((sp, client) =>
        {
            var llm = sp.GetRequiredService<IOptions<LlmOptions>>().Value;
            // A missing image section falls back to default options, and a blank BaseUrl falls
            // back to the built-in address. The timeout is clamped to 30–300 seconds, so a setting
            // of 10 becomes 30.
            var grok = llm.GrokImage ?? new GrokImageOptions();
            var baseUrl = string.IsNullOrWhiteSpace(grok.BaseUrl) ? "https://image-proxy.example/v1" : grok.BaseUrl.Trim();
            client.BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/");
            client.Timeout = TimeSpan.FromSeconds(Math.Clamp(grok.ImageTimeoutSeconds, 30, 300));
        });
        builder.Services.AddSingleton<KeywordClassifier>();
        builder.Services.AddSingleton<ILlmRuntimeSettings, LlmRuntimeSettings>();
        builder.Services.AddSingleton<PendingDrawCoordinator>();
        builder.Services.AddSingleton<DrawImageScheduler>();
        builder.Services.AddScoped<IClassifier, HybridClassifier>();
        builder.Services.AddScoped<IRecordService, RecordService>();
        builder.Services.AddScoped<IUserSessionService, UserSessionService>();
        builder.Services.AddScoped<IReminderService, ReminderService>();
        builder.Services.AddScoped<IReminderParser, ReminderParser>();
        builder.Services.AddScoped<IMessageIngestService, MessageIngestService>();
        builder.Services.AddHostedService<ReminderDispatcher>();
        // The hosted service is resolved from this singleton, so the /admin/backup endpoint and
        // the background loop work on one shared instance.
        builder.Services.AddSingleton<BackupService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<BackupService>());

        builder.Services.AddCors(options =>
        {
            options.AddDefaultPolicy(policy =>
            {
                // Paired with UseCors below, this default policy lets browser pages from any
                // origin call every endpoint with any method and header.
                policy.AllowAnyHeader().AllowAnyMethod().AllowAnyOrigin();
            });
        });
        builder.Services.AddEndpointsApiExplorer();
        builder.Services.AddSwaggerGen();

        var app = builder.Build();

        // A scope is needed because AppDbContext is registered as scoped. The context and its
        // connection are disposed when this block ends.
        using (var scope = app.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            // EnsureCreatedAsync builds the full model only when the database does not exist yet
            // (for SQLite, when it has no tables). It never alters an existing schema, which is
            // why the IF NOT EXISTS statements and column checks follow.
            await db.Database.EnsureCreatedAsync();
            // Each CREATE uses IF NOT EXISTS, so repeating it on every startup leaves existing
            // tables and their data untouched.
            await db.Database.ExecuteSqlRawAsync("""
                CREATE TABLE IF NOT EXISTS user_sessions (
                  UserId TEXT NOT NULL CONSTRAINT PK_user_sessions PRIMARY KEY,
                  Mode INTEGER NOT NULL,
                  UpdatedAt TEXT NOT NULL
                )
                """);
            await db.Database.ExecuteSqlRawAsync("""
                CREATE TABLE IF NOT EXISTS seen_messages (
                  MessageId TEXT NOT NULL CONSTRAINT PK_seen_messages PRIMARY KEY,
                  SeenAt TEXT NOT NULL
                )
                """);
            // New databases get Recurrence here directly. Existing reminders tables that lack it
            // receive it from MigrateReminderColumns.
            await db.Database.ExecuteSqlRawAsync("""
                CREATE TABLE IF NOT EXISTS reminders (
                  Id INTEGER NOT NULL CONSTRAINT PK_reminders PRIMARY KEY AUTOINCREMENT,
                  FromUserId TEXT NOT NULL,
                  Content TEXT NOT NULL,
                  FireAt TEXT NOT NULL,
                  Status INTEGER NOT NULL,
                  Recurrence INTEGER NOT NULL DEFAULT 0,
                  ContextToken TEXT NULL,
                  SourceMessageId TEXT NULL,
                  CreatedAt TEXT NOT NULL,
                  SentAt TEXT NULL,
                  LastError TEXT NULL
                )
                """);
            await MigrateReminderColumns(db);
            await MigrateRecordColumns(db);
            // Column order Status then FireAt serves queries that filter on a status and range
            // over fire times.
            await db.Database.ExecuteSqlRawAsync("""
                CREATE INDEX IF NOT EXISTS IX_reminders_Status_FireAt ON reminders (Status, FireAt)
                """);
            await db.Database.ExecuteSqlRawAsync("""
                CREATE INDEX IF NOT EXISTS IX_reminders_FromUserId ON reminders (FromUserId)
                """);
            await db.Database.ExecuteSqlRawAsync("""
                CREATE INDEX IF NOT EXISTS IX_records_TodoStatus ON records (TodoStatus)
                """);

            var llm = scope.ServiceProvider.GetRequiredService<IOptions<LlmOptions>>().Value;
            var gw = scope.ServiceProvider.GetRequiredService<IOptions<GatewayOptions>>().Value;
            var logger = scope.ServiceProvider.GetRequiredService<ILoggerFactory>().CreateLogger("init");
            // Only whether each key is set is logged, as a boolean, never the key values.
            logger.LogInformation("Record-bot ready. Llm={Llm} LlmKey={LlmKey} Gateway={Gateway} GwKey={GwKey} Db={Db}",
                llm.Enabled, !string.IsNullOrWhiteSpace(llm.ApiKey), gw.BaseUrl, !string.IsNullOrWhiteSpace(gw.ApiKey), recordOpts.ConnectionString);
        }

        if (app.Environment.IsDevelopment())
        {
            // Swagger UI and the JSON document are served only in the Development environment.
            app.UseSwagger();
            app.UseSwaggerUI();
        }
        app.UseCors();
        // UseDefaultFiles must come before UseStaticFiles: it rewrites "/" to the default
        // document, which UseStaticFiles then serves.
        app.UseDefaultFiles();
        app.UseStaticFiles();

        // When a webhook token is set, the admin API wants it too, in the same header or query.
        app.Use(async (context, next) =>
        {
            // The token is read on every request, and a blank token turns the check off.
            // StartsWithSegments matches whole segments, so "/records/5" is guarded but
            // "/recordsx" is not. Either the header or the query value must match exactly,
            // compared ordinally and case-sensitively. /health and /webhook are not in this list.
            var expected = context.RequestServices
                .GetRequiredService<IOptions<RecordBotOptions>>().Value.WebhookToken;
            if (!string.IsNullOrWhiteSpace(expected)
                && new[] { "/admin", "/records", "/export", "/reminders" }.Any(p => context.Request.Path.StartsWithSegments(p))
                && !string.Equals(context.Request.Headers["X-Record-Token"].FirstOrDefault(), expected, StringComparison.Ordinal)
                && !string.Equals(context.Request.Query["token"].FirstOrDefault(), expected, StringComparison.Ordinal))
            {
                // The pipeline stops here with an empty 401 response, and next is never called.
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            await next();
        });

        // The model and image capability come from the runtime settings service, so they reflect
        // changes made through PUT /admin/llm.
        app.MapGet("/health", (ILlmRuntimeSettings llm) =>
            Results.Ok(new { ok = true, service = "record-bot", llm = llm.EffectiveModel, canSeeImages = llm.CanSeeImages }));

        app.MapGet("/admin/llm", (ILlmRuntimeSettings llm) => Results.Ok(llm.GetSnapshot()));
        app.MapPut("/admin/llm", async (LlmModelUpdateRequest body, ILlmRuntimeSettings llm) =>
        {
            // A blank model is rejected before the settings are touched. An ArgumentException from
            // SetModelAsync becomes a 400 carrying its message, while any other exception
            // propagates.
            if (string.IsNullOrWhiteSpace(body.Model))
                return Results.BadRequest(new { ok = false, error = "model required" });
            try
            {
                await llm.SetModelAsync(body.Model);
                return Results.Ok(llm.GetSnapshot());
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { ok = false, error = ex.Message });
            }
        });

        app.MapPost("/webhook/weixin", async (
            HttpRequest request,
            IOptions<RecordBotOptions> opts,
            ILoggerFactory loggerFactory) =>
        {
            var logger = loggerFactory.CreateLogger("Webhook");
            var expected = opts.Value.WebhookToken;
            // This repeats the middleware's rule, header or query with ordinal comparison, because
            // the webhook path is not in the middleware's guarded list.
            if (!string.IsNullOrWhiteSpace(expected))
            {
                var h = request.Headers["X-Record-Token"].FirstOrDefault();
                var q = request.Query["token"].FirstOrDefault();
                if (!string.Equals(h, expected, StringComparison.Ordinal) && !string.Equals(q, expected, StringComparison.Ordinal))
                    return Results.Unauthorized();
            }

            WeixinMessage? message;
            try
            {
                // Property names match case-insensitively, and numeric fields also accept values
                // sent as JSON strings.
                var readOpts = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    NumberHandling = JsonNumberHandling.AllowReadingFromString
                };
                // Malformed JSON and a non-JSON content type both throw from ReadFromJsonAsync,
                // and the catch below maps either to a 400 "invalid json".
                message = await request.ReadFromJsonAsync<WeixinMessage>(readOpts);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Invalid webhook JSON");
                return Results.BadRequest(new { ok = false, error = "invalid json" });
            }

            // A body consisting of the JSON literal null deserializes to null and is rejected
            // here.
            if (message == null) return Results.BadRequest(new { ok = false, error = "empty body" });

            logger.LogInformation(
                "Webhook received from={From} message_id={Id} items={Items}",
                message.FromUserId, message.MessageId, message.ItemList?.Count ?? 0);

            try
            {
                // The ingest service comes from the request's scoped provider, so it shares that
                // request's scoped instances.
                var ingest = request.HttpContext.RequestServices.GetRequiredService<IMessageIngestService>();
                await ingest.HandleAsync(message);
                return Results.Ok(new { ok = true });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Ingest failed");
                // An ingest failure returns 500 with the exception message in the body.
                return Results.Json(new { ok = false, error = ex.Message }, statusCode: 500);
            }
        });

        app.MapGet("/records", async (
            IRecordService records,
            string? userId,
            string? category,
            string? from,
            string? to,
            string? q,
            string? todoStatus,
            int take = 50) =>
        {
            // Out-of-range values are pinned rather than rejected: take=0 becomes 1, and take=500
            // becomes 200.
            take = Math.Clamp(take, 1, 200);
            // A missing or unparseable from/to becomes null instead of failing the request.
            DateTimeOffset? fromDt = DateTimeOffset.TryParse(from, out var f) ? f : null;
            DateTimeOffset? toDt = DateTimeOffset.TryParse(to, out var t) ? t : null;
            // Matching is case-insensitive through ToLowerInvariant, and any unrecognized value
            // means no status filter.
            TodoStatus? todoFilter = todoStatus?.ToLowerInvariant() switch
            {
                "open" => TodoStatus.Open,
                "done" => TodoStatus.Done,
                "none" => TodoStatus.None,
                _ => null
            };
            var list = await records.ListAsync(userId, take, category, fromDt, toDt, q, todoFilter);
            return Results.Ok(list.Select(ToRecordView));
        });

        app.MapPatch("/records/{id:long}", async (
            long id,
            RecordPatchRequest body,
            IRecordService records,
            IReminderService reminders) =>
        {
            // Only the capitalized or all-lowercase spellings match here, so "OPEN" yields null,
            // unlike GET /records, which lowercases its input first.
            TodoStatus? todoStatus = body.TodoStatus switch
            {
                "Open" or "open" => TodoStatus.Open,
                "Done" or "done" => TodoStatus.Done,
                "None" or "none" => TodoStatus.None,
                _ => null
            };
            // Marking a record Done first cancels its linked reminder. The cancel result is
            // ignored, and a missing record simply skips the cancel.
            if (todoStatus == TodoStatus.Done)
            {
                var existing = await records.FindByIdAsync(id);
                var linkedId = existing?.LinkedReminderId;
                if (linkedId.HasValue)
                    await reminders.CancelByIdAsync(linkedId.Value);
            }

            // ClearAmount counts as true only when explicitly true, and the final argument is true
            // exactly when the new status is Done.
            var updated = await records.UpdateAsync(
                id,
                body.UserId,
                body.Category,
                body.Amount,
                body.ClearAmount == true,
                body.Content,
                null,
                false,
                todoStatus,
                null,
                todoStatus == TodoStatus.Done);
            return updated is null ? Results.NotFound() : Results.Ok(ToRecordView(updated));
        });

        app.MapDelete("/records/{id:long}", async (long id, IRecordService records, IReminderService reminders, string? userId) =>
        {
            // The row is loaded before deleting so its LinkedReminderId can be cancelled. A
            // missing id returns 404 without touching any reminders.
            var row = await records.FindByIdAsync(id);
            if (row is null) return Results.NotFound();
            if (row.LinkedReminderId is { } reminderId)
                await reminders.CancelByIdAsync(reminderId);
            // The delete is given the optional userId, and a false result, for example from a
            // non-matching user, becomes 404 even after the reminder was cancelled.
            var ok = await records.DeleteAsync(id, userId);
            return ok ? Results.Ok(new { ok = true }) : Results.NotFound();
        });

        app.MapPost("/records/batch-delete", async (BatchDeleteRequest body, IRecordService records, IReminderService reminders) =>
        {
            // A null Ids list is treated as empty. Each id is looked up one at a time to cancel
            // its reminder, ids with no row are skipped, and the reported count comes from
            // DeleteManyAsync.
            var ids = body.Ids ?? [];
            foreach (var id in ids)
            {
                var row = await records.FindByIdAsync(id);
                if (row?.LinkedReminderId is { } reminderId)
                    await reminders.CancelByIdAsync(reminderId);
            }

            var count = await records.DeleteManyAsync(ids, body.UserId);
            return Results.Ok(new { ok = true, deleted = count });
        });

        app.MapGet("/records/{id:long}/media", async (
            long id,
            IRecordService records,
            IOptions<RecordBotOptions> opts) =>
        {
            var row = await records.FindByIdAsync(id);
            if (row is null || string.IsNullOrWhiteSpace(row.MediaPath))
                return Results.NotFound();
            // FindMediaFile returns a path only for an existing file inside MediaDir, so a stored
            // path pointing elsewhere yields 404.
            var fullPath = FindMediaFile(opts.Value.MediaDir, row.MediaPath);
            if (fullPath is null)
                return Results.NotFound();
            var ext = Path.GetExtension(fullPath).ToLowerInvariant();
            // The content type comes only from the file extension, compared in lowercase, and
            // unknown extensions are served as application/octet-stream.
            var contentType = ext switch
            {
                ".png" => "image/png",
                ".gif" => "image/gif",
                ".webp" => "image/webp",
                ".jpg" or ".jpeg" => "image/jpeg",
                _ => "application/octet-stream"
            };
            return Results.File(fullPath, contentType);
        });

        app.MapGet("/records/stats", async (
            IRecordService records,
            IOptions<RecordBotOptions> opts,
            string? userId,
            string? period) =>
        {
            // Period boundaries are computed in the configured time zone and then converted to UTC
            // for the query.
            var zone = ReminderParser.ResolveTimeZone(opts.Value.TimeZoneId);
            var nowLocal = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, zone);
            // Any unrecognized period gets the current-month range, while periodKey echoes the raw
            // input and shows "month" only when period is absent.
            var (fromUtc, toUtc, label) = GetPeriodRange(period, nowLocal, zone);
            var s = await records.StatsInRangeAsync(userId, fromUtc, toUtc);
            return Results.Ok(new
            {
                count = s.Count,
                expense = s.Expense,
                income = s.Income,
                period = label,
                periodKey = period ?? "month",
                fromUtc,
                toUtc
            });
        });

        app.MapGet("/records/stats/daily", async (
            IRecordService records,
            IOptions<RecordBotOptions> opts,
            string? userId,
            int days = 14) =>
        {
            // With the default days=14 and a local date D, the range runs from D−13 at midnight to
            // D+1 at midnight, which is fourteen whole local days including today.
            days = Math.Clamp(days, 1, 90);
            var zone = ReminderParser.ResolveTimeZone(opts.Value.TimeZoneId);
            var nowLocal = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, zone);
            var endLocal = nowLocal.Date.AddDays(1);
            var startLocal = nowLocal.Date.AddDays(1 - days);
            // The date from nowLocal.Date has an unspecified kind, so GetUtcOffset reads it as
            // zone-local time. Each boundary takes its own offset, which keeps ranges correct
            // across daylight-saving changes.
            var fromUtc = new DateTimeOffset(startLocal, zone.GetUtcOffset(startLocal)).ToUniversalTime();
            var toUtc = new DateTimeOffset(endLocal, zone.GetUtcOffset(endLocal)).ToUniversalTime();
            var list = await records.DailyStatsAsync(userId, fromUtc, toUtc, zone);
            return Results.Ok(list);
        });

        app.MapGet("/export/records", async (
            IRecordService records,
            string? userId,
            string? category,
            string? from,
            string? to,
            string format = "csv") =>
        {
            // As with /records, bad dates turn into null filters rather than errors.
            DateTimeOffset? fromDt = DateTimeOffset.TryParse(from, out var f) ? f : null;
            DateTimeOffset? toDt = DateTimeOffset.TryParse(to, out var t) ? t : null;
            var csv = await records.ExportCsvAsync(userId, fromDt, toDt, category);
            // A UTF-8 byte order mark is prepended, so readers that look for one detect the
            // encoding of non-ASCII text.
            var bytes = System.Text.Encoding.UTF8.GetPreamble().Concat(System.Text.Encoding.UTF8.GetBytes(csv)).ToArray();
            // The file name uses the server's local clock, not the configured TimeZoneId.
            var fileName = $"records-{DateTimeOffset.Now:yyyyMMdd-HHmmss}.csv";
            return Results.File(bytes, "text/csv; charset=utf-8", fileName);
        });

        app.MapPost("/admin/backup", async (BackupService backup) =>
        {
            // A null path from RunBackupAsync means failure. On success, only the file name is
            // returned, not the backup directory.
            var path = await backup.RunBackupAsync();
            return path is null
                ? Results.Json(new { ok = false, error = "backup failed" }, statusCode: 500)
                : Results.Ok(new { ok = true, path = Path.GetFileName(path) });
        });

        app.MapGet("/reminders", async (IReminderService reminders, string? userId, int take = 50) =>
        {
            take = Math.Clamp(take, 1, 200);
            var list = await reminders.ListRecentAsync(userId, take);
            // Status and Recurrence are sent as enum names rather than numbers.
            return Results.Ok(list.Select(r => new
            {
                r.Id,
                r.FromUserId,
                r.Content,
                r.FireAt,
                Status = r.Status.ToString(),
                Recurrence = r.Recurrence.ToString(),
                r.CreatedAt,
                r.SentAt,
                r.LastError
            }));
        });

        app.MapDelete("/reminders/{id:long}", async (long id, IReminderService reminders) =>
        {
            // A false cancel result, meaning no matching reminder, becomes 404.
            var ok = await reminders.CancelByIdAsync(id);
            return ok ? Results.Ok(new { ok = true }) : Results.NotFound();
        });

        // SPA falls back to index.html; missing static assets get real 404s.
        app.MapFallbackToFile("index.html");

        app.Run();
    }

    /// <summary>
    /// A blank path maps to the base directory, a rooted path is only normalized, and a relative
    /// path is resolved against AppContext.BaseDirectory rather than the current directory. For
    /// example, with base "/app/", "data/media" becomes "/app/data/media".
    /// </summary>
    private static string ResolveAppPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return Path.GetFullPath(AppContext.BaseDirectory);
        if (Path.IsPathRooted(path))
            return Path.GetFullPath(path);
        return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, path));
    }

    private static object ToRecordView(RecordEntity r) => new
    {
        r.Id,
        r.MessageId,
        r.FromUserId,
        r.Category,
        r.ContentType,
        r.Content,
        r.Amount,
        r.MediaPath,
        r.CreatedAt,
        r.ReceivedAt,
        r.DueAt,
        TodoStatus = r.TodoStatus.ToString(),
        r.LinkedReminderId
    };

    private static (DateTimeOffset FromUtc, DateTimeOffset ToUtc, string Label) GetPeriodRange(
        string? period,
        DateTimeOffset nowLocal,
        TimeZoneInfo tz)
    {
        // today is midnight of the local date, and every case below builds half-open [start, end)
        // ranges from it.
        var today = nowLocal.Date;
        DateTime start;
        DateTime end;
        string label;
        switch (period?.ToLowerInvariant())
        {
            case "day":
            case "today":
            {
                start = today;
                end = today.AddDays(1);
                label = today.ToString("yyyy-MM-dd");
                break;
            }
            case "yesterday":
            {
                start = today.AddDays(-1);
                end = today;
                label = start.ToString("yyyy-MM-dd");
                break;
            }
            case "week":
            case "this_week":
            {
                // This shifts DayOfWeek so that Monday is 0 and Sunday is 6. For example,
                // Wednesday (3) gives 2, so start is two days back, on Monday; Sunday (0) gives 6.
                var dow = ((int)today.DayOfWeek + 6) % 7;
                start = today.AddDays(-dow);
                end = start.AddDays(7);
                // The label shows only the Monday, because the week is still in progress.
                label = $"{start:yyyy-MM-dd}~";
                break;
            }
            case "last_week":
            {
                var dow = ((int)today.DayOfWeek + 6) % 7;
                var thisWeekStart = today.AddDays(-dow);
                start = thisWeekStart.AddDays(-7);
                end = thisWeekStart;
                // end is the exclusive Monday, so the label shows end minus one day, the last
                // Sunday, as an inclusive date.
                label = $"{start:yyyy-MM-dd}~{end.AddDays(-1):yyyy-MM-dd}";
                break;
            }
            default:
            {
                // Null, "month" and every unrecognized value land here, giving the first day of
                // this month up to the first day of the next.
                start = new DateTime(nowLocal.Year, nowLocal.Month, 1);
                end = start.AddMonths(1);
                label = $"{nowLocal:yyyy-MM}";
                break;
            }
        }

        // Each boundary uses the zone offset in effect at that local time, so a month spanning a
        // daylight-saving change still starts and ends at local midnight.
        var from = new DateTimeOffset(start, tz.GetUtcOffset(start)).ToUniversalTime();
        var to = new DateTimeOffset(end, tz.GetUtcOffset(end)).ToUniversalTime();
        return (from, to, label);
    }

    private static void EnsureDataDirectories(RecordBotOptions opts)
    {
        // CreateDirectory does nothing for folders that already exist, so this is safe to run on
        // every startup.
        Directory.CreateDirectory(opts.MediaDir);
        Directory.CreateDirectory(opts.BackupDir);
        var cs = opts.ConnectionString;
        // The SQLite file's folder is created from the text after the Data Source= key, found
        // case-insensitively. A connection string without that key creates nothing further.
        var idx = cs.IndexOf("Data Source=", StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return;
        var rest = cs[(idx + "Data Source=".Length)..];
        var pathPart = rest.Trim().Trim('"');
        var fullPath = Path.GetFullPath(pathPart);
        var dir = Path.GetDirectoryName(fullPath);
        // GetDirectoryName returns null or empty for a root path, so nothing is created in that
        // case.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
    }

    /// <summary>
    /// Only the Data Source value is rewritten, and everything before it and from the next ';'
    /// onward is kept. For example, "Data Source=data/app.db;Cache=Shared" with base "/app/"
    /// becomes "Data Source=/app/data/app.db;Cache=Shared". Surrounding quotes are stripped and are
    /// not added back.
    /// </summary>
    private static string ReplaceDataSourcePath(string connectionString, Func<string, string> resolvePath)
    {
        const string token = "Data Source=";
        var idx = connectionString.IndexOf(token, StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return connectionString;
        var start = idx + token.Length;
        var end = connectionString.IndexOf(';', start);
        var rawPath = end < 0 ? connectionString[start..] : connectionString[start..end];
        rawPath = rawPath.Trim().Trim('"');
        var resolved = resolvePath(rawPath);
        var suffix = end < 0 ? "" : connectionString[end..];
        return connectionString[..start] + resolved + suffix;
    }

    /// <summary>Resolve feed image path; DB may store absolute paths from another bind mount.</summary>
    private static string? FindMediaFile(string mediaDir, string storedPath)
    {
        // Candidates are tried in order: the stored file name inside MediaDir first, then the
        // stored path itself if absolute, otherwise resolved against the base directory and then
        // the current directory. For example, "/old/mount/media/a.jpg" is first tried as
        // MediaDir/a.jpg.
        var baseDir = Path.GetFullPath(mediaDir);
        var normalized = storedPath.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar).Trim();
        var fileName = Path.GetFileName(normalized);
        var candidates = new List<string>();
        if (!string.IsNullOrEmpty(fileName))
            candidates.Add(Path.Combine(baseDir, fileName));
        if (Path.IsPathRooted(normalized))
            candidates.Add(Path.GetFullPath(normalized));
        else
        {
            candidates.Add(ResolveAppPath(normalized));
            candidates.Add(Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(), normalized)));
        }

        // Duplicates are dropped case-insensitively. The first existing candidate that lies inside
        // MediaDir wins, and existing files outside it are skipped.
        foreach (var candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!File.Exists(candidate)) continue;
            var full = Path.GetFullPath(candidate);
            if (IsPathUnderDirectory(full, baseDir))
                return full;
        }

        return null;
    }

    private static bool IsPathUnderDirectory(string fullPath, string directory)
    {
        // Appending a separator stops a sibling folder from matching by prefix, so
        // "/data/media2/x" is not treated as inside "/data/media". The comparison ignores case.
        var dir = directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return fullPath.StartsWith(dir, StringComparison.OrdinalIgnoreCase);
    }

    private static async Task MigrateReminderColumns(AppDbContext db)
    {
        var hasRecurrence = await ColumnExistsAsync(db, "reminders", "Recurrence");
        if (!hasRecurrence)
            await db.Database.ExecuteSqlRawAsync("ALTER TABLE reminders ADD COLUMN Recurrence INTEGER NOT NULL DEFAULT 0");
    }

    private static async Task MigrateRecordColumns(AppDbContext db)
    {
        var hasDueAt = await ColumnExistsAsync(db, "records", "DueAt");
        if (!hasDueAt)
            await db.Database.ExecuteSqlRawAsync("ALTER TABLE records ADD COLUMN DueAt TEXT NULL");
        var hasTodoStatus = await ColumnExistsAsync(db, "records", "TodoStatus");
        if (!hasTodoStatus)
            await db.Database.ExecuteSqlRawAsync("ALTER TABLE records ADD COLUMN TodoStatus INTEGER NOT NULL DEFAULT 0");
        var hasLinkedReminderId = await ColumnExistsAsync(db, "records", "LinkedReminderId");
        if (!hasLinkedReminderId)
            await db.Database.ExecuteSqlRawAsync("ALTER TABLE records ADD COLUMN LinkedReminderId INTEGER NULL");
        await db.Database.ExecuteSqlRawAsync(
            "UPDATE records SET TodoStatus = 1 WHERE Category = '待办' AND TodoStatus = 0");
    }

    private static async Task<bool> ColumnExistsAsync(AppDbContext db, string table, string column)
    {
        // The connection is opened explicitly so the raw command runs on EF's own connection, and
        // the finally block closes it again even when the method returns early.
        await db.Database.OpenConnectionAsync();
        try
        {
            await using var cmd = db.Database.GetDbConnection().CreateCommand();
            cmd.CommandText = $"PRAGMA table_info({table})";
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Rows without a name column are skipped instead of throwing on GetString(1).
                if (reader.FieldCount <= 1) continue;
                var name = reader.GetString(1);
                if (string.Equals(name, column, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }
        finally
        {
            await db.Database.CloseConnectionAsync();
        }
    }
}
