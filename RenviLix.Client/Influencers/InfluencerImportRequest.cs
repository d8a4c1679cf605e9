/*
 * Holds a field of interest, defaulting to AI, and import text; data annotation attributes bound
 * both lengths, the text to 2,097,152 characters.
 */
using System.ComponentModel.DataAnnotations;

namespace RenviLix.Client.Influencers;

public sealed class InfluencerImportRequest
{
    public const int MaxTextLength = 2_097_152;
    public const int MaxFileBytes = 4 * 1024 * 1024;

    [Required, StringLength(80)]
    public string FieldOfInterest { get; set; } = "AI";

    [Required, StringLength(MaxTextLength)]
    public string Text { get; set; } = "";
}
