/*
 * Carries a model's reply text with its input and output token counts.
 */
namespace RenviLix.Engine;

public sealed record ModelReply(string Text, int InputTokens, int OutputTokens);
