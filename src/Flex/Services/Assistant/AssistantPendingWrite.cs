/*
 * Declares an immutable record pairing an Id with a Confirmation string, compared by value.
 */
namespace Flex.Services.Assistant;

public sealed record AssistantPendingWrite(string Id, string Confirmation);
