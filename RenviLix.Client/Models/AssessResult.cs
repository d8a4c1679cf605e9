namespace RenviLix.Client.Models;

/// <summary>
/// One assessed measurement row; the handle appears only as its SHA-256 hash.
/// </summary>
public sealed class AssessResult
{
    public string HandleHash { get; set; } = "";
    public string Region { get; set; } = "";
    public string Label { get; set; } = "";
    public decimal Predicted { get; set; }
    public MarketValuation? Valuation { get; set; }
    public DateTime GeneratedAt { get; set; }
    public string AssessmentVersion { get; set; } = "";
    public string ContractVersion { get; set; } = "";
}
