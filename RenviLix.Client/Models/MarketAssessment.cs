using RenviLix.Client.Marketplace;

namespace RenviLix.Client.Models;

/// <summary>
/// What is sent to assess or dispatch a market document; Template is sent for work only.
/// </summary>
public sealed record MarketAssessmentRequest(string Provider, string? Model, MarketDocumentInput Input, string? Template = null);

/// <summary>
/// Reasonable is true when the fee reaches the minimum.
/// </summary>
public sealed record MarketValuation(decimal Fee, decimal Minimum, int InputTokens, int OutputTokens, bool Reasonable);

public sealed record MarketMeasurement(MarketValuation Valuation);

public sealed record MarketAssessment(string Provider, string? Model, string Title, MarketMeasurement Measurement, DateTime AssessedAtUtc);

public sealed record MarketWorkDispatch(Guid Id, string Provider, string? Model, string Campaign, string Template, DateTime DispatchedAtUtc);
