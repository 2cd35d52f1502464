/*
 * Configuration classes with a default on every property. RecordBotOptions, LlmOptions and
 * GatewayOptions each carry the section name they bind from, while GrokImageOptions and
 * CategoryRule are nested inside them. Besides holding data, LlmOptions decides from the model
 * name alone whether the model is sent attached images and whether requests must be streamed.
 */
using System.Text.Json.Serialization;

namespace RecordBot.Options;

/// <summary>
/// Settings for a separate image-generation endpoint, nested under LlmOptions.GrokImage. It has its
/// own key, address and model, and the same 180-second image timeout as LlmOptions.
/// </summary>
public sealed class GrokImageOptions
{
    public bool Enabled { get; set; } = true;
    public string ApiKey { get; set; } = "";
    public string BaseUrl { get; set; } = "https://image-relay.example/v1";
    public string ImageModel { get; set; } = "grok-imagine-image-2.0";
    public string ImageSize { get; set; } = "";
    public string AspectRatio { get; set; } = "auto";
    public string Resolution { get; set; } = "1k";
    public int ImageTimeoutSeconds { get; set; } = 180;
}

public sealed class LlmOptions
{
    public const string SectionName = "Llm";

    public bool Enabled { get; set; } = true;
    public string ApiKey { get; set; } = "";
    public string BaseUrl { get; set; } = "https://dashscope.aliyuncs.com/compatible-mode/v1";
    public string Model { get; set; } = "qwen3.8-max";
    public string ImageModel { get; set; } = "qwen-image-plus";
    public string ImageSize { get; set; } = "1328*1328";
    /// <summary>
    /// Timeout for text calls in seconds; image generation uses the separate, longer
    /// ImageTimeoutSeconds.
    /// </summary>
    public int TimeoutSeconds { get; set; } = 45;
    public int ImageTimeoutSeconds { get; set; } = 180;
    public GrokImageOptions GrokImage { get; set; } = new();

    public bool EnableSearch { get; set; }
    /// <summary>启用时「必查清单」类别在 CompleteWithSearchAsync 中强制联网。</summary>
    public bool ForcedSearch { get; set; }
    /// <summary>搜索策略：turbo | max。turbo 只搜网页，max 加搜视频/搜图并可翻页，更费 token。</summary>
    public string SearchStrategy { get; set; } = "turbo";

    /// <summary>
    /// 模型是否能直接看到附图。很多厂商的「纯文本/推理型」模型会静默忽略 image_url 块，
    /// 然后编一段剧情去回答。这里把已知的视觉能力根据模型名归类。
    /// </summary>
    public static bool ModelCanSeeImages(string model)
    {
        if (string.IsNullOrWhiteSpace(model)) return false;
        var m = model.Trim();
        // This is a case-insensitive substring test on the trimmed name. Any name containing omni,
        // vision, -vl or vl- counts as vision-capable; none of these occur in the default Model,
        // so it reports false.
        return m.Contains("omni", StringComparison.OrdinalIgnoreCase)
            || m.Contains("vision", StringComparison.OrdinalIgnoreCase)
            || m.Contains("-vl", StringComparison.OrdinalIgnoreCase)
            || m.Contains("vl-", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Evaluated on every read, so a changed Model takes effect without rebuilding the options
    /// object.
    /// </summary>
    public bool CanSeeImages => ModelCanSeeImages(Model);

    /// <summary>
    /// qwen3.8-omni 这类多模态流式模型，DashScope 兼容端目前只能走 stream=true，
    /// 否则会返回 parameter.enable_thinking 报错。其它模型保持默认（非流式更省事）。
    /// </summary>
    public bool RequiresStream =>
        !string.IsNullOrWhiteSpace(Model) &&
        Model.Contains("omni", StringComparison.OrdinalIgnoreCase);
}

public sealed class RecordBotOptions
{
    public const string SectionName = "RecordBot";

    /// <summary>
    /// Every member has a built-in default, so a key left out of the configuration still gets a
    /// working value. A list given in configuration is appended to the built-in one.
    /// </summary>
    public string WebhookToken { get; set; } = "";
    public List<string> AllowedUserIds { get; set; } = [];
    public bool ReplyOnRecord { get; set; } = true;
    public string MediaDir { get; set; } = "data/media";

    /// <summary>SQLite 连接串；相对路径相对进程工作目录。</summary>
    public string ConnectionString { get; set; } = "Data Source=data/recordbot.db";

    /// <summary>每日备份目录；相对路径相对仓库根；空则不备份。</summary>
    public string BackupDir { get; set; } = "data/backups";

    /// <summary>两次自动备份的最小间隔（小时）。</summary>
    public int BackupIntervalHours { get; set; } = 24;

    /// <summary>备份最多保留份数，超出删老的。</summary>
    public int BackupKeepCount { get; set; } = 7;

    /// <summary>按顺序匹配，先命中的关键词决定分类。</summary>
    public List<CategoryRule> Categories { get; set; } =
    [
        new() { Name = "支出", Keywords = ["支出", "买了", "花了", "消费", "付款"] },
        new() { Name = "收入", Keywords = ["收入", "工资", "到账", "收款"] },
        new() { Name = "待办", Keywords = ["待办", "提醒", "todo"] },
        new() { Name = "笔记", Keywords = ["笔记", "备忘"] },
    ];
    /// <summary>
    /// Fallback categories for messages that no rule claims. The text default matches a built-in
    /// rule name, but the image default is not one of the rules.
    /// </summary>
    public string DefaultTextCategory { get; set; } = "笔记";
    public string DefaultImageCategory { get; set; } = "图片";

    /// <summary>
    /// Read by ReminderParser.ResolveTimeZone, which falls back to fixed identifiers and then the
    /// machine zone when this id is blank or unknown.
    /// </summary>
    public string TimeZoneId { get; set; } = "Asia/Shanghai";
}

/// <summary>
/// One entry of the ordered keyword table. Name is the category assigned and Keywords are the words
/// that select it.
/// </summary>
public sealed class CategoryRule
{
    public string Name { get; set; } = "";
    public List<string> Keywords { get; set; } = [];
}

/// <summary>
/// Address and key for a gateway service; by default it points at the loopback interface.
/// </summary>
public sealed class GatewayOptions
{
    public const string SectionName = "Gateway";

    public string BaseUrl { get; set; } = "http://127.0.0.1:3456";
    public string ApiKey { get; set; } = "";
}
