/*
 * Immutable vitrine card record in which ProfileFeed defaults to false when callers omit it.
 */
namespace RenviLix.Client.Marketplace;

public sealed record MarketVitrineCard(
    int Id,
    Guid StoreId,
    string Title,
    string Description,
    string Body,
    bool Published,
    Guid Version,
    bool ProfileFeed = false);
