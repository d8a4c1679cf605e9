/*
 * Describes one catalogue entry, deserialised from catalogue.json with web naming.
 */
namespace RenviLix.Blocks;

public sealed record CatalogueBlock(
    string Id,
    string Kind,
    string Name,
    string Version,
    string Summary,
    string[] Includes,
    string[] CompatibleTeams);
