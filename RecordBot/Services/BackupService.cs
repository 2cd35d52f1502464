/*
 * Runs as a hosted background service that periodically snapshots the SQLite database and copies
 * the media directory into a timestamped folder under the backup root. ExecuteAsync waits briefly
 * after start, then calls RunBackupAsync in a loop separated by the configured interval, logging
 * failures without stopping. Each run flushes the write-ahead log, copies the database through
 * SQLite's online backup, mirrors the media tree, and then prunes older snapshot folders. Options
 * are read on every run.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using RecordBot.Data;
using RecordBot.Options;

namespace RecordBot.Services;

/// <summary>定期备份 SQLite 与媒体目录。</summary>
public sealed class BackupService : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IOptions<RecordBotOptions> _options;
    private readonly ILogger<BackupService> _logger;

    public BackupService(
        IServiceScopeFactory scopeFactory,
        IOptions<RecordBotOptions> options,
        ILogger<BackupService> logger)
    {
        _scopeFactory = scopeFactory;
        _options = options;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Negative values become 0, which disables the service, and values above 720 are capped at
        // 720 hours.
        var hours = Math.Clamp(_options.Value.BackupIntervalHours, 0, 720);
        if (hours <= 0)
        {
            _logger.LogInformation("BackupService disabled (BackupIntervalHours=0)");
            return;
        }

        try
        {
            // The first backup runs 20 seconds after start, and a shutdown during this wait exits
            // without backing up.
            await Task.Delay(TimeSpan.FromSeconds(20), stoppingToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await RunBackupAsync(stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Backup failed");
            }

            try
            {
                await Task.Delay(TimeSpan.FromHours(hours), stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    public async Task<string?> RunBackupAsync(CancellationToken ct = default)
    {
        var opts = _options.Value;
        var backupRoot = Path.GetFullPath(opts.BackupDir);
        Directory.CreateDirectory(backupRoot);
        // This stamp sorts lexically in time order, which PruneOldBackups relies on; two runs
        // within the same second share one folder.
        var stamp = DateTimeOffset.Now.ToString("yyyyMMdd-HHmmss");
        var destDir = Path.Combine(backupRoot, stamp);
        Directory.CreateDirectory(destDir);

        await using var scope = _scopeFactory.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        // TRUNCATE moves pending WAL pages into the main database file and empties the log before
        // the file is copied.
        await db.Database.ExecuteSqlRawAsync("PRAGMA wal_checkpoint(TRUNCATE)", ct);

        var sourceDbPath = ExtractSqlitePath(opts.ConnectionString);
        if (sourceDbPath is null || !File.Exists(sourceDbPath))
        {
            _logger.LogWarning("Backup skipped: DB file not found");
            return null;
        }

        var dbDest = Path.Combine(destDir, "records.db");
        await using (var source = new SqliteConnection($"Data Source={sourceDbPath}"))
        await using (var dest = new SqliteConnection($"Data Source={dbDest}"))
        {
            await source.OpenAsync(ct);
            await dest.OpenAsync(ct);
            // The SQLite online backup API copies the open database page by page into the new
            // file.
            source.BackupDatabase(dest);
        }

        var media = Path.GetFullPath(opts.MediaDir);
        if (Directory.Exists(media))
        {
            var mediaDest = Path.Combine(destDir, "media");
            CopyDirectory(media, mediaDest);
        }

        // The lower bound of 1 keeps the snapshot just written from being pruned.
        var keep = Math.Clamp(opts.BackupKeepCount, 1, 100);
        PruneOldBackups(backupRoot, keep);

        _logger.LogInformation("Backup completed: {Dir}", destDir);
        return destDir;
    }

    private static void PruneOldBackups(string backupRoot, int keep)
    {
        // Every subfolder of the root is counted, not only stamped ones; for example, with keep 3
        // and five stamped folders, the two oldest are deleted.
        var dirs = Directory.GetDirectories(backupRoot)
            .Select(d => new DirectoryInfo(d))
            .OrderByDescending(d => d.Name, StringComparer.Ordinal)
            .Skip(keep)
            .ToList();
        foreach (var d in dirs)
        {
            // A folder that cannot be deleted stays, and a later run tries it again.
            try { d.Delete(recursive: true); } catch { /* ignore */ }
        }
    }

    private static void CopyDirectory(string source, string dest)
    {
        Directory.CreateDirectory(dest);
        foreach (var file in Directory.GetFiles(source))
        {
            var name = Path.GetFileName(file);
            File.Copy(file, Path.Combine(dest, name), overwrite: true);
        }
        foreach (var sub in Directory.GetDirectories(source))
        {
            var name = Path.GetFileName(sub);
            CopyDirectory(sub, Path.Combine(dest, name));
        }
    }

    private static string? ExtractSqlitePath(string connectionString)
    {
        const string key = "Data Source=";
        // Only the exact "Data Source=" keyword is matched, ignoring case, so a string such as
        // "Data Source=\"data/records.db\";Cache=Shared" yields data/records.db, resolved against
        // the current directory.
        var idx = connectionString.IndexOf(key, StringComparison.OrdinalIgnoreCase);
        if (idx < 0)
            return null;
        var start = idx + key.Length;
        var semi = connectionString.IndexOf(';', start);
        var path = (semi >= 0 ? connectionString[start..semi] : connectionString[start..]).Trim().Trim('"');
        return Path.GetFullPath(path);
    }
}
