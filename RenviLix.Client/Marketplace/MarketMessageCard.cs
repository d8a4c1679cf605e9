/*
 * Immutable record describing one marketplace message, its sender store, an optional reply target,
 * and an optional addressee.
 */
namespace RenviLix.Client.Marketplace;

public sealed record MarketMessageCard(
    long Id,
    int VitrineId,
    Guid SenderStoreId,
    string SenderStore,
    string Author,
    bool ByAmbassador,
    string Text,
    long? ReplyTo,
    DateTime CreatedAtUtc,
    string Review,
    Guid Version,
    Guid? AddresseeId = null,
    string? Addressee = null);
