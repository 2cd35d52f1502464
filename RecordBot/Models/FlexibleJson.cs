/*
 * JSON converters that let string, int and long properties accept a value sent either as a JSON
 * string or as a JSON number, so one model field reads either form. Reading maps null tokens to
 * null, and for the numeric converters blank strings too; any other token kind raises
 * JsonException. Writing emits the property's own type: strings as JSON strings, numbers as JSON
 * numbers, null as null.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RecordBot.Models;

/// <summary>message_id 在部分实现里是数字，统一转成字符串。</summary>
public sealed class FlexibleStringConverter : JsonConverter<string?>
{
    /// <summary>
    /// Integral numbers keep every digit, e.g. 12345 becomes "12345". Fractional, exponent or
    /// out-of-long-range numbers go through double and its invariant text, e.g. 1.5 becomes "1.5",
    /// and very large values may lose digits. Objects, arrays and booleans throw.
    /// </summary>
    public override string? Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options) =>
        reader.TokenType switch
        {
            JsonTokenType.String => reader.GetString(),
            JsonTokenType.Number => reader.TryGetInt64(out var l)
                ? l.ToString(CultureInfo.InvariantCulture)
                : reader.GetDouble().ToString(CultureInfo.InvariantCulture),
            JsonTokenType.Null => null,
            _ => throw new JsonException($"Unexpected token {reader.TokenType} for string"),
        };

    public override void Write(
        Utf8JsonWriter writer,
        string? value,
        JsonSerializerOptions options)
    {
        if (value is null) writer.WriteNullValue();
        else writer.WriteStringValue(value);
    }
}

public sealed class FlexibleNullableIntConverter : JsonConverter<int?>
{
    public override int? Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null) return null;
        // GetInt32 throws FormatException rather than JsonException when the number has a fraction
        // or lies outside int range.
        if (reader.TokenType == JsonTokenType.Number) return reader.GetInt32();
        if (reader.TokenType == JsonTokenType.String)
        {
            var s = reader.GetString();
            // Blank text reads as null, not as an error. Strings such as " 42 " or "-7" parse,
            // because NumberStyles.Integer allows surrounding white space and a leading sign.
            if (string.IsNullOrWhiteSpace(s)) return null;
            if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v))
                return v;
        }

        // Unparsable strings such as "12a" also end here, so the message then names String as the
        // token.
        throw new JsonException($"Unexpected token {reader.TokenType} for int");
    }

    public override void Write(
        Utf8JsonWriter writer,
        int? value,
        JsonSerializerOptions options)
    {
        if (value is null) writer.WriteNullValue();
        else writer.WriteNumberValue(value.Value);
    }
}

public sealed class FlexibleLongConverter : JsonConverter<long?>
{
    public override long? Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null) return null;
        if (reader.TokenType == JsonTokenType.Number) return reader.GetInt64();
        if (reader.TokenType == JsonTokenType.String)
        {
            var s = reader.GetString();
            if (string.IsNullOrWhiteSpace(s)) return null;
            if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v))
                return v;
        }

        throw new JsonException($"Unexpected token {reader.TokenType} for long");
    }

    public override void Write(
        Utf8JsonWriter writer,
        long? value,
        JsonSerializerOptions options)
    {
        if (value is null) writer.WriteNullValue();
        else writer.WriteNumberValue(value.Value);
    }
}
