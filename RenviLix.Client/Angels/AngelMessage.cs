/*
 * Immutable publication records, where the language defaults to "en" and a null source is left out
 * when written as JSON.
 */
using System.Text.Json.Serialization;

namespace RenviLix.Client.Angels;

public sealed record AngelPublication(
    string Text,
    string Language = "en",
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] PublicationSource? Source = null);

public sealed record PublicationSource(
    string Platform,
    string Url,
    string Author,
    string? AuthorHandle = null,
    DateTime? PublishedAtUtc = null);
