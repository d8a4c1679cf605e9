#nullable enable
namespace RenviLix.Client.Marketplace;

/// <summary>One store in the catalogue.</summary>
public sealed record MarketStoreCard(Guid Id, string Name, string Description, bool Adviser, bool Open,
    DateTime? OpenUntilUtc, bool AcceptsQuestions = false);

/// <summary>A page of the catalogue.</summary>
public sealed record MarketCatalogue(IReadOnlyList<MarketStoreCard> Stores, bool HasMore, int Page);
