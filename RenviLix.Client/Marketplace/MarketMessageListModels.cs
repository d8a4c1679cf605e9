/*
 * Immutable records for a document card, whose vitrine link may be null, and for a question-answer
 * pair.
 */
namespace RenviLix.Client.Marketplace;

public sealed record MarketDocumentCard(
    string Path,
    string Type,
    string Title,
    string Description,
    string Body,
    int? VitrineId,
    Guid Version);

public sealed record MarketExchange(string Question, string Answer);
