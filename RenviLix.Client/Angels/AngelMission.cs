/*
 * Carries one mission's instructions and context as an immutable record with a UTC creation time.
 */
namespace RenviLix.Client.Angels;

public sealed record AngelMission(
    long Id,
    string Kind,
    string Instructions,
    string Text,
    string FieldOfInterest,
    string Context,
    DateTime CreatedAtUtc);
