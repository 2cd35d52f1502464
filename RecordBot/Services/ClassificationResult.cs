/*
 * Immutable result of classifying a message as a category or command.
 */
namespace RecordBot.Services;

public sealed record ClassificationResult(
    string Category,
    string? Content,
    decimal? Amount,
    bool IsCommand,
    string? Command,
    string? DueDate = null);
