namespace RecordBot.Services;

/// <summary>
/// Chat 返回结果
/// </summary>
public sealed record LlmChatResult(string? Text, string? ErrorMessage);

/// <summary>
/// Image 返回结果
/// </summary>
public sealed record LlmImageResult(
    string? ImageUrl,          // 图片URL
    byte[]? ImageBytes,        // 图片字节 (base64返回时使用)
    string? ErrorMessage
);
