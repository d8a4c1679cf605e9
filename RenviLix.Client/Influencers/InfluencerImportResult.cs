/*
 * Tallies of one import's outcome for a field of interest, including a total for that field.
 */
namespace RenviLix.Client.Influencers;

public sealed record InfluencerImportResult(
    string FieldOfInterest,
    int MembersRead,
    int Added,
    int Updated,
    int Unchanged,
    int DuplicatesInFile,
    int TotalInField);
