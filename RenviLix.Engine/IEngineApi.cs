namespace RenviLix.Engine;

/// <summary>The run mechanics uses this seam; tests and offline smoke checks can provide no credentials or network.</summary>
public interface IEngineApi
{
    /// <summary>
    /// Running totals that TeamRunner reads on every save and copies into the run record.
    /// </summary>
    int Calls { get; }
    int InputTokens { get; }
    int OutputTokens { get; }
    Task<ModelReply> Respond(string model, string instructions, string input, int maxOutputTokens, CancellationToken ct);
    Task<IReadOnlyList<float[]>> Embed(IReadOnlyList<string> input, string model, int dimensions, CancellationToken ct);
}
