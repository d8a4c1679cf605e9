/*
 * Holds one batch's output: a summary marked required and limited to 2000 characters, plus
 * influencer and publication lists that start empty.
 */
using System.ComponentModel.DataAnnotations;

namespace RenviLix.Client.Angels;

public sealed class AngelBatchResult
{
    [Required, StringLength(2000)]
    public string Summary { get; set; } = "";
    public List<InfluencerRecord> Influencers { get; set; } = new();
    public List<AngelPublication> Messages { get; set; } = new();
}
