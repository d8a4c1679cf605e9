namespace RenviLix.Client.Models;

/// <summary>
/// The model provider, and optionally the model, that the service uses for a request.
/// </summary>
public sealed class ProviderRuntime
{
    public string Provider { get; set; } = "";
    public string? Model { get; set; }
}
