/*
 * Keeps an optional model override that takes precedence over the configured LLM model. The
 * override is loaded once at construction from a JSON file beside the SQLite database and
 * rewritten whenever SetModelAsync changes it. Reads of the override go through a lock, while
 * setting and saving are serialized by a semaphore. The image and streaming flags are derived from
 * whichever model is currently effective.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;
using RecordBot.Options;

namespace RecordBot.Services;

/// <summary>
/// 运行期 LLM 设置，支持从网页修改并持久化到数据库同目录的 llm-settings.json。
/// </summary>
public sealed class LlmRuntimeSettings : ILlmRuntimeSettings
{
    /// <summary>
    /// These choices are returned in every snapshot, but SetModelAsync does not check a requested
    /// name against them.
    /// </summary>
    public static readonly string[] DefaultPresets =
    [
        "qwen3.8-max",
        "qwen-plus",
        "qwen-turbo",
        "qwen3.5-omni-plus",
        "qwen3-omni-flash",
        "qwen-vl-max",
    ];

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    private readonly IOptionsMonitor<LlmOptions> _options;
    private readonly IOptions<RecordBotOptions> _recordOptions;
    private readonly ILogger<LlmRuntimeSettings> _logger;
    /// <summary>
    /// Guards only _overrideModel; _saveGate exists separately because a lock cannot be held across
    /// the await in SetModelAsync.
    /// </summary>
    private readonly object _gate = new();
    private readonly SemaphoreSlim _saveGate = new(1, 1);
    /// <summary>
    /// Null or whitespace means fall back to the configured model.
    /// </summary>
    private string? _overrideModel;

    public LlmRuntimeSettings(
        IOptionsMonitor<LlmOptions> options,
        IOptions<RecordBotOptions> recordOptions,
        ILogger<LlmRuntimeSettings> logger)
    {
        _options = options;
        _recordOptions = recordOptions;
        _logger = logger;
        TryLoad();
    }

    public string EffectiveModel
    {
        get
        {
            // For example, an override of " qwen-plus " yields "qwen-plus". With no override, the
            // trimmed configured Model is read through the monitor, so config reloads take effect.
            lock (_gate)
                return string.IsNullOrWhiteSpace(_overrideModel)
                    ? _options.CurrentValue.Model.Trim()
                    : _overrideModel.Trim();
        }
    }

    public bool CanSeeImages => LlmOptions.ModelCanSeeImages(EffectiveModel);

    /// <summary>
    /// True for any name containing "omni" in any case, such as "qwen3-omni-flash".
    /// </summary>
    public bool RequiresStream => EffectiveModel.Contains("omni", StringComparison.OrdinalIgnoreCase);

    public LlmSettingsDto GetSnapshot()
    {
        var llm = _options.CurrentValue;
        // EffectiveModel is read once so that the model name and both flags in the snapshot agree.
        var model = EffectiveModel;
        return new LlmSettingsDto(
            model,
            llm.Model,
            LlmOptions.ModelCanSeeImages(model),
            model.Contains("omni", StringComparison.OrdinalIgnoreCase),
            llm.Enabled,
            !string.IsNullOrWhiteSpace(llm.ApiKey),
            DefaultPresets);
    }

    public async Task SetModelAsync(string model, CancellationToken ct = default)
    {
        var trimmed = model.Trim();
        // The length check runs on the trimmed name, so a whitespace-only name is rejected.
        if (trimmed.Length == 0 || trimmed.Length > 128)
            throw new ArgumentException("模型名无效。");

        // The override is set before the file is written, so if PersistAsync throws, the new model
        // stays active until restart but is not saved. One change at a time sets and saves, so the
        // saved model is the active one.
        await _saveGate.WaitAsync(ct);
        try
        {
            lock (_gate)
                _overrideModel = trimmed;

            await PersistAsync(trimmed, ct);
        }
        finally
        {
            _saveGate.Release();
        }
        _logger.LogInformation("LLM model switched to {Model}", trimmed);
    }

    /// <summary>
    /// Falls back to MediaDir only when GetDirectoryName returns null.
    /// </summary>
    private string SettingsPath => Path.Combine(
        Path.GetDirectoryName(ExtractSqlitePath(_recordOptions.Value.ConnectionString)) ?? _recordOptions.Value.MediaDir,
        "llm-settings.json");

    /// <summary>
    /// Any failure is logged and swallowed, so startup continues with the configured model.
    /// </summary>
    private void TryLoad()
    {
        try
        {
            var path = SettingsPath;
            if (!File.Exists(path)) return;
            var json = File.ReadAllText(path);
            var data = JsonSerializer.Deserialize<PersistedLlmSettings>(json, JsonOpts);
            if (!string.IsNullOrWhiteSpace(data?.Model))
            {
                lock (_gate) _overrideModel = data.Model.Trim();
                _logger.LogInformation("Loaded LLM model override: {Model}", _overrideModel);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load llm-settings.json");
        }
    }

    private async Task PersistAsync(string model, CancellationToken ct)
    {
        var path = SettingsPath;
        var dir = Path.GetDirectoryName(path);
        // Empty when the path has no directory part, in which case nothing needs creating.
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        var json = JsonSerializer.Serialize(new PersistedLlmSettings(model), JsonOpts);
        await File.WriteAllTextAsync(path, json, ct);
    }

    /// <summary>
    /// For example, "Data Source=\"/data/bot.db\";Cache=Shared" cuts at the first ';' and strips
    /// the quotes, giving /data/bot.db. Without the prefix, the whole string is returned.
    /// </summary>
    private static string ExtractSqlitePath(string connectionString)
    {
        const string prefix = "Data Source=";
        var idx = connectionString.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return connectionString;
        var start = idx + prefix.Length;
        var end = connectionString.IndexOf(';', start);
        var path = end >= 0 ? connectionString[start..end] : connectionString[start..];
        return path.Trim().Trim('"');
    }

    /// <summary>
    /// Serialized as an indented object with a single Model property.
    /// </summary>
    private sealed record PersistedLlmSettings(string Model);
}
