/*
 * One influencer's display name and X handle, with a biography defaulting to empty.
 */
namespace RenviLix.Client.Angels;

public sealed record InfluencerRecord(string DisplayName, string XHandle, string Biography = "");
