/*
 * Declares one template builder assignment call scoped by organization id, with no acting user or
 * cancellation token.
 */
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.Items;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services
{
    public interface IItemToTBAssignmentService
    {
        Task<AssignToTemplateBuilderResponse> AssignItemToTemplateBuilderAsync(AssignToTemplateBuilderRequest request, int organizationId);
    }
}
