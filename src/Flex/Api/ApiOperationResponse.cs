using System.ComponentModel.DataAnnotations;

namespace Flex.Api;

/// <summary>
/// Response returned by API v1 write operations: the affected entity's id, an operator-facing message, and
/// an optional advisory warning.
/// </summary>
/// <param name="Id">Id of the created, updated, assigned, or otherwise affected entity.</param>
/// <param name="Message">Operator-facing result text, suffixed with the API-key attribution.</param>
/// <param name="Warning">Advisory warning the operation completed with, or <c>null</c>.</param>
public sealed record ApiOperationResponse(int Id, string Message, string? Warning);
