namespace RecordBot.Services;

/// <summary>LLM 设置视图（API Key 不返回，只给出是否已配置）。</summary>
public sealed record LlmSettingsDto(
    string Model,
    string ConfigModel,
    bool CanSeeImages,
    bool RequiresStream,
    bool Enabled,
    bool HasApiKey,
    IReadOnlyList<string> Presets);
