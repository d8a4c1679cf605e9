/*
 * Immutable records carry marketplace data: answered questions, question cards with exchange
 * history, store visits, work bundles and vitrine pages. One mutable input class carries vitrine
 * edits, with data-annotation length limits.
 */
using System.ComponentModel.DataAnnotations;

namespace RenviLix.Client.Marketplace;

/// <summary>
/// The last three parameters have defaults, so callers may omit them; CreatedAtUtc then equals
/// DateTime.MinValue.
/// </summary>
public sealed record MarketQuestionResult(
    Guid Id,
    string Text,
    string Answer,
    DateTime? AnsweredAtUtc,
    string Status,
    DateTime CreatedAtUtc = default,
    int? VitrineId = null,
    string? DocumentPath = null);

public sealed record MarketQuestionCard(
    Guid Id,
    int? VitrineId,
    string Text,
    DateTime CreatedAtUtc,
    IReadOnlyList<MarketExchange> History,
    string? DocumentPath);

public sealed record MarketVisitResult(
    MarketStoreCard Store,
    IReadOnlyList<MarketQuestionResult> Questions);

public sealed record MarketWork(
    MarketStoreCard Store,
    IReadOnlyList<MarketQuestionCard> Questions,
    IReadOnlyList<MarketMessageCard> Messages,
    DateTime? CredentialExpiresAtUtc,
    string Instruction,
    IReadOnlyList<MarketPublicTask>? PublicPosts = null);

public sealed record MarketVitrinePage(
    MarketStoreCard Store,
    MarketVitrineCard Vitrine,
    IReadOnlyList<MarketMessageCard> Messages,
    IReadOnlyList<MarketDocumentCard> Documents,
    long? OlderBefore);

public sealed class MarketVitrineInput
{
    public Guid SubmissionId { get; set; }

    public Guid? Version { get; set; }

    /// <summary>
    /// Required rejects the empty default, so Title fails validation until a value is assigned.
    /// </summary>
    [Required, StringLength(160)]
    public string Title { get; set; } = "";

    [StringLength(2000)]
    public string Description { get; set; } = "";

    [StringLength(40000)]
    public string Body { get; set; } = "";

    /// <summary>
    /// A new input is published unless Published is set to false.
    /// </summary>
    public bool Published { get; set; } = true;
}
