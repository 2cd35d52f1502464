/*
 * System.Text.Json shapes for an inbound message. JsonPropertyName maps the snake_case wire
 * fields. The Flexible converters on seq, message_id, create_time_ms and the item type take over
 * reading of those fields. A message holds a list of items, each with a MessageItemTypes code and
 * a sub-object for its kind. Media kinds point to a CdnMedia whose fields line up with the
 * parameters of IGatewayClient.DownloadMediaAsync.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RecordBot.Models;

public sealed class WeixinMessage
{
    [JsonPropertyName("seq")]
    [JsonConverter(typeof(FlexibleLongConverter))]
    public long? Seq { get; set; }

    [JsonPropertyName("message_id")]
    [JsonConverter(typeof(FlexibleStringConverter))]
    public string? MessageId { get; set; }

    [JsonPropertyName("from_user_id")]
    public string? FromUserId { get; set; }

    [JsonPropertyName("to_user_id")]
    public string? ToUserId { get; set; }

    [JsonPropertyName("client_id")]
    public string? ClientId { get; set; }

    [JsonPropertyName("create_time_ms")]
    [JsonConverter(typeof(FlexibleLongConverter))]
    public long? CreateTimeMs { get; set; }

    [JsonPropertyName("session_id")]
    public string? SessionId { get; set; }

    /// <summary>
    /// Unlike the item type, this field has no converter, so it is read with default number
    /// handling.
    /// </summary>
    [JsonPropertyName("message_type")]
    public int? MessageType { get; set; }

    /// <summary>
    /// Matches the contextToken parameter of the gateway send methods; ReminderEntity has a
    /// ContextToken column capped at 512 characters.
    /// </summary>
    [JsonPropertyName("context_token")]
    public string? ContextToken { get; set; }

    /// <summary>
    /// Null when item_list is absent from the JSON.
    /// </summary>
    [JsonPropertyName("item_list")]
    public List<MessageItem>? ItemList { get; set; }
}

/// <summary>
/// One entry of item_list. Type holds a MessageItemTypes value; it may come as a number or a
/// numeric string.
/// </summary>
public sealed class MessageItem
{
    [JsonPropertyName("type")]
    [JsonConverter(typeof(FlexibleNullableIntConverter))]
    public int? Type { get; set; }

    [JsonPropertyName("text_item")]
    public TextItem? TextItem { get; set; }

    [JsonPropertyName("image_item")]
    public ImageItem? ImageItem { get; set; }

    [JsonPropertyName("voice_item")]
    public VoiceItem? VoiceItem { get; set; }

    [JsonPropertyName("file_item")]
    public FileItem? FileItem { get; set; }

    [JsonPropertyName("video_item")]
    public VideoItem? VideoItem { get; set; }
}

public sealed class TextItem
{
    [JsonPropertyName("text")]
    public string? Text { get; set; }
}

public sealed class CdnMedia
{
    [JsonPropertyName("encrypt_query_param")]
    public string? EncryptQueryParam { get; set; }

    [JsonPropertyName("aes_key")]
    public string? AesKey { get; set; }

    [JsonPropertyName("encrypt_type")]
    public int? EncryptType { get; set; }

    [JsonPropertyName("full_url")]
    public string? FullUrl { get; set; }
}

public sealed class ImageItem
{
    [JsonPropertyName("media")]
    public CdnMedia? Media { get; set; }

    /// <summary>
    /// Separate from Media.AesKey: this property reads the aeskey field, while CdnMedia reads
    /// aes_key.
    /// </summary>
    [JsonPropertyName("aeskey")]
    public string? AesKey { get; set; }
}

public sealed class VoiceItem
{
    [JsonPropertyName("media")]
    public CdnMedia? Media { get; set; }

    /// <summary>
    /// Carries text alongside the voice media.
    /// </summary>
    [JsonPropertyName("text")]
    public string? Text { get; set; }
}

public sealed class FileItem
{
    [JsonPropertyName("media")]
    public CdnMedia? Media { get; set; }

    [JsonPropertyName("file_name")]
    public string? FileName { get; set; }
}

public sealed class VideoItem
{
    [JsonPropertyName("media")]
    public CdnMedia? Media { get; set; }
}
