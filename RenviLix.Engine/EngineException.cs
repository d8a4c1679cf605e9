/*
 * Single exception type for engine validation and file failures, carrying a message.
 */
namespace RenviLix.Engine;

public sealed class EngineException(string message) : Exception(message);
