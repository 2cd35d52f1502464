/*
 * Request payload records: nullable fields for a patch, a list of ids for batch deletion, and a
 * model name marked required.
 */
using System.ComponentModel.DataAnnotations;

internal sealed record RecordPatchRequest(
    string? UserId,
    string? Category,
    decimal? Amount,
    bool? ClearAmount,
    string? Content,
    string? TodoStatus);

internal sealed record BatchDeleteRequest(
    List<long> Ids,
    string? UserId);

internal sealed record LlmModelUpdateRequest([Required] string Model);
