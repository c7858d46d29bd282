using Flex.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services
{
    public partial class SalesOrderTransferService
    {
        /// <summary>
        /// Starts a pull of the organization from the sync server in the background and returns at once. The
        /// sync engine pulls an organization's records in one pass, whatever classification is asked for; with
        /// sync off there is nothing to pull.
        /// </summary>
        public Task QueueSyncInvoicesForOrganizationAsync(int organizationId, string? requestedClassification = null)
        {
            if (!_configuration.GetValue<bool>("Sync:Enabled"))
                return Task.CompletedTask;

            _ = Task.Run(async () =>
            {
                try
                {
                    using var scope = _scopeFactory.CreateScope();
                    var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
                    var userId = await db.Users.IgnoreQueryFilters()
                        .Where(u => u.OrganizationId == organizationId && u.IsActive)
                        .Select(u => u.Id)
                        .FirstOrDefaultAsync();
                    if (userId != null)
                        await scope.ServiceProvider.GetRequiredService<ISyncService>().PullChangesAsync(organizationId, userId);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Queued {Classification} pull for organization {OrgId} failed", requestedClassification, organizationId);
                }
            });
            return Task.CompletedTask;
        }
    }
}
