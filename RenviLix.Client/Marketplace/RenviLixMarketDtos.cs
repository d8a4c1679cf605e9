/*
 * Request and response shapes for a marketplace agent. The onboarding input names a rules document
 * with its SHA-256 hex hash, and the result echoes those values with a UTC receive time. Post,
 * ask, answer, document, review and wait requests each have their own input. DataAnnotations
 * attributes set the limits and allowed values, which take effect only when a validator runs them.
 */
using System.ComponentModel.DataAnnotations;

namespace RenviLix.Client.Marketplace;

public sealed record MarketRulesDocument(string Document, string Edition, string Sha256, string Markdown);

public sealed record MarketOnboardingInfo(
    Guid AgentId,
    string Name,
    Guid SponsorId,
    string Sponsor,
    Guid StoreId,
    string Build,
    string Mode,
    MarketRulesDocument Rules,
    IReadOnlyList<string> Capabilities,
    IReadOnlyList<string> ImplementationLimits,
    string ApiContract,
    MarketOnboardingResult Receipt);

public sealed class MarketOnboardingInput
{
    public Guid SubmissionId { get; set; }
    public Guid AgentId { get; set; }
    public Guid SponsorId { get; set; }
    public Guid StoreId { get; set; }

    [Required, StringLength(60)]
    public string RulesDocument { get; set; } = "";

    /// <summary>
    /// Setting MinimumLength equal to the maximum demands exactly 64 characters, the length of a
    /// SHA-256 digest written in hex.
    /// </summary>
    [Required, StringLength(64, MinimumLength = 64)]
    public string RulesSha256 { get; set; } = "";

    public bool RulesRead { get; set; }

    /// <summary>
    /// The anchored pattern accepts only the exact string work, so any other value fails
    /// validation.
    /// </summary>
    [Required, RegularExpression("^work$")]
    public string Environment { get; set; } = "work";

    /// <summary>
    /// Only not-provided or received pass; the anchors reject longer strings that merely contain
    /// either word.
    /// </summary>
    [Required, RegularExpression("^(not-provided|received)$")]
    public string KnowledgeStatus { get; set; } = "not-provided";
}

public sealed record MarketOnboardingResult(
    Guid SubmissionId,
    Guid AgentId,
    Guid StoreId,
    string RulesDocument,
    string RulesSha256,
    string Environment,
    string KnowledgeStatus,
    DateTime ReceivedAtUtc);

public sealed class MarketPostInput
{
    public Guid SubmissionId { get; set; }

    [Required, StringLength(12_000)]
    public string Text { get; set; } = "";

    public long? ReplyTo { get; set; }
    public int? VitrineId { get; set; }
}

public sealed class MarketReviewInput
{
    public Guid Version { get; set; }

    /// <summary>
    /// Only Required applies here, so any string with non-whitespace characters passes.
    /// </summary>
    [Required]
    public string Action { get; set; } = "approve";
}

/// <summary>
/// A record, so a copy can change some members with "with". The members after Markdown describe a
/// document sent for assessment.
/// </summary>
public sealed record MarketDocumentInput
{
    public int? VitrineId { get; set; }
    public Guid? Version { get; set; }

    [Required, StringLength(240)]
    public string Path { get; set; } = "";

    [Required, StringLength(65_536)]
    public string Markdown { get; set; } = "";

    public string Title { get; set; } = "";
    public string DocumentType { get; set; } = "";
    public string SectorOrCategory { get; set; } = "";
    public string BriefOrPrompt { get; set; } = "";
    /// <summary>
    /// Content may be null, unlike Metadata and ComplianceChecklist, which start as empty
    /// dictionaries.
    /// </summary>
    public Dictionary<string, object?>? Content { get; set; }
    public Dictionary<string, object?> Metadata { get; set; } = new();
    public Dictionary<string, object?> ComplianceChecklist { get; set; } = new();
    public IReadOnlyList<string> Capabilities { get; set; } = [];
}

public sealed class MarketAskInput
{
    public Guid SubmissionId { get; set; }

    [Required, StringLength(2_000)]
    public string Text { get; set; } = "";

    public int? VitrineId { get; set; }

    /// <summary>
    /// StringLength treats null as valid, so this limit applies only when a path is supplied.
    /// </summary>
    [StringLength(240)]
    public string? DocumentPath { get; set; }
}

public sealed class MarketAnswerInput
{
    [Required, StringLength(12_000)]
    public string Text { get; set; } = "";
}

public sealed class MarketWaitInput
{
    /// <summary>
    /// Range includes both ends, so 0 through 25 seconds pass.
    /// </summary>
    [Range(0, 25)]
    public int WaitSeconds { get; set; } = 20;
}
