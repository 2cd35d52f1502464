using RecordBot.Data;

namespace RecordBot.Services;

/// <summary>
/// FireAtLocal is the user's local wall time; Error carries the reply when Ok is false.
/// </summary>
public sealed record ReminderParseResult(
    bool Ok,
    string Content,
    DateTimeOffset FireAtLocal,
    string? Error,
    ReminderRecurrence Recurrence);
