/*
 * Exposes the active LLM model and whether it takes images or needs streaming; SetModelAsync
 * changes the model and GetSnapshot returns an LlmSettingsDto.
 */
namespace RecordBot.Services;

public interface ILlmRuntimeSettings
{
    string EffectiveModel { get; }

    /// <summary>当前生效的模型是否支持视觉输入。</summary>
    bool CanSeeImages { get; }

    /// <summary>当前生效的模型是否强制 stream:true。</summary>
    bool RequiresStream { get; }

    LlmSettingsDto GetSnapshot();

    Task SetModelAsync(string model, CancellationToken ct = default);
}
