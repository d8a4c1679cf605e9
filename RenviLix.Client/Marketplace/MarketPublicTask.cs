/*
 * Pairs a task identifier with the marketplace message card it refers to.
 */
namespace RenviLix.Client.Marketplace;

public sealed record MarketPublicTask(Guid Id, MarketMessageCard Message);
