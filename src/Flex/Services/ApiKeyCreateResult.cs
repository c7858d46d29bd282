using Flex.Models;

namespace Flex.Services;

/// <summary>
/// Result of an API key creation attempt.
/// </summary>
public sealed record ApiKeyCreateResult(bool Succeeded, ApiKey? Key, string? Plaintext, string? Error);
