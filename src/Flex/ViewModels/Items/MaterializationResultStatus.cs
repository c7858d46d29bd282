/*
 * Status codes for a materialization request: ok, not found or bad request.
 */
using Flex.Models;

namespace Flex.ViewModels.Items;

public enum MaterializationResultStatus
{
    Ok,
    NotFound,
    BadRequest
}
