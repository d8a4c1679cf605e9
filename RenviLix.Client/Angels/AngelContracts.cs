/*
 * Request and response shapes for angel operations: the two request classes carry DataAnnotations
 * validation limits and JSON options, while the immutable records hold a batch receipt, a saved
 * message, an identity and a mission response.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using RenviLix.Client.Influencers;

namespace RenviLix.Client.Angels;

public sealed record AngelBatchReceipt(
    long BatchId,
    InfluencerImportResult Influencers,
    IReadOnlyList<long> PublishedMessageIds,
    string Summary,
    DateTime CompletedAtUtc);

public sealed class AngelPublishRequest
{
    /// <summary>
    /// When Source is null it is left out of the serialized JSON entirely rather than written as
    /// null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PublicationSource? Source { get; set; }
    public Guid SubmissionId { get; set; }
    /// <summary>
    /// Required rejects the default empty string, so Text must be set to non-empty content of at
    /// most 20000 characters.
    /// </summary>
    [Required, StringLength(20000)]
    public string Text { get; set; } = "";
    /// <summary>
    /// The "en" default already satisfies Required when a caller never sets Language.
    /// </summary>
    [Required]
    public string Language { get; set; } = "en";
}

public sealed class AngelReplyRequest { [Required, StringLength(20000)] public string Text { get; set; } = ""; }

public sealed record AngelSavedMessage(long Id, bool IsPublic, string Url);

public sealed record AngelIdentity(string Name, string Sponsor, string Access, bool CanPublish, string NextMission, string Lessons, string Instructions);

public sealed record AngelMissionResponse(AngelMission Mission);
