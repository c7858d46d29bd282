/*
 * Creates location transfer logs through two entry points, each of which returns a
 * TransferWorkflowResult instead of throwing. The job path checks the job's organization, status
 * and counter-sales mode, hands creation to _jobTransfers, then writes a history entry. The
 * standalone path first validates the request shape, then the locations, then the items. It
 * creates the transfer under the organization's stock-claim write lock and sends approval emails
 * only after its own transaction has committed. Both paths rethrow cancellation and turn any other
 * exception into SaveFailed.
 */
using System.Linq.Expressions;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.Jobs;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

/// <summary>
/// Creates a <see cref="LocationTransferLog"/>. Two entry points: attached to a non-terminal
/// job (<see cref="CreateForJobAsync"/>), or buyer-level
/// (<see cref="CreateStandaloneAsync"/> — both locations chosen by the caller).
/// </summary>
public sealed partial class TransferWorkflowService : ITransferWorkflowService
{
    /// <summary>
    /// Creates a transfer tied to one job, with the job's status and the organization's mode
    /// checked before anything is written.
    /// </summary>
    public async Task<TransferWorkflowResult> CreateForJobAsync(
        int jobId, int organizationId, ApplicationUser actor, string? auditNote, CancellationToken ct)
    {
        try
        {
            // Filtering on both id and organization means a job from another organization looks
            // the same as a missing one, and only Status is loaded.
            var job = await _db.Jobs
                .Where(j => j.Id == jobId && j.OrganizationId == organizationId)
                .Select(j => new { j.Status })
                .FirstOrDefaultAsync(ct);
            if (job == null)
            {
                return TransferWorkflowResult.Fail(
                    TransferWorkflowOutcome.JobNotFound, JobNotFoundMessage);
            }
            // Any status outside TransferableJobStatuses is rejected, and the message names the
            // job's current status.
            if (!TransferableJobStatuses.Contains(job.Status))
            {
                return TransferWorkflowResult.Fail(
                    TransferWorkflowOutcome.Rejected,
                    $"Transfers can only be created for Estimated, Scheduled or In Progress " +
                    $"jobs; this job is {job.Status}.");
            }
            if (await _jobWorkflow.IsCounterSalesModeAsync(organizationId))
            {
                return TransferWorkflowResult.Fail(
                    TransferWorkflowOutcome.Rejected, CounterSalesModeMessage);
            }

            // A null log means the create was refused and error holds the reason. A non-null log
            // may still carry a message in error, which is passed on to Ok as the result's
            // message.
            var (log, error) = await _jobTransfers.CreateTransferForJobAsync(jobId, actor.Id);
            if (log == null)
                return TransferWorkflowResult.Fail(TransferWorkflowOutcome.Rejected, error!);

            // History is written only after the transfer exists, so the entry can carry log.Id.
            await TryWriteHistoryAsync(
                jobId, WithNote("Transfer created", auditNote), actor, log.Id);
            return TransferWorkflowResult.Ok(log.Id, error);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so that it reaches the caller instead of being reported as
            // SaveFailed by the general handler below.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating job transfer for job {JobId}", jobId);
            return TransferWorkflowResult.Fail(
                TransferWorkflowOutcome.SaveFailed,
                "An error occurred while creating the transfer.");
        }
    }

    /// <summary>
    /// Creates a transfer that belongs to no job, between two locations the caller picks.
    /// </summary>
    public async Task<TransferWorkflowResult> CreateStandaloneAsync(
        StandaloneTransferRequest? request, int organizationId,
        ApplicationUser actor, CancellationToken ct)
    {
        try
        {
            if (request == null)
                return TransferWorkflowResult.Invalid("lines", "A request body is required.");
            // A missing Lines list is treated as empty, so it fails the "at least one line" check
            // below.
            var lines = request.Lines ?? new List<StandaloneTransferLine>();

            if (request.SourceLocationId <= 0)
                return TransferWorkflowResult.Invalid("sourceLocationId",
                    "A source location is required.");
            if (request.DestinationLocationId <= 0)
                return TransferWorkflowResult.Invalid("destinationLocationId",
                    "A destination location is required.");
            if (lines.Count == 0)
                return TransferWorkflowResult.Invalid("lines", "At least one line is required.");
            if (lines.Count > MaxLines)
                return TransferWorkflowResult.Invalid("lines", $"At most {MaxLines} lines per transfer.");
            // Only the first bad line is reported. For example, a quantity of 0 at index 2 yields
            // field "lines[2].quantity".
            for (var i = 0; i < lines.Count; i++)
            {
                if (lines[i] == null)
                    return TransferWorkflowResult.Invalid($"lines[{i}]", "A line is required.");
                if (lines[i].Quantity < 1 || lines[i].Quantity > MaxLineQuantity)
                {
                    return TransferWorkflowResult.Invalid($"lines[{i}].quantity",
                        $"Quantity must be between 1 and {MaxLineQuantity}.");
                }
            }

            var locationErrors = new List<KeyValuePair<string, string>>();
            // ValidateLocations reports each problem through the callback, but only the first
            // collected error is returned to the caller.
            if (!await new TransferValidationRules(_db, _logger).ValidateLocations(
                    request.SourceLocationId, request.DestinationLocationId, organizationId,
                    (field, message) => locationErrors.Add(KeyValuePair.Create(field, message))))
            {
                var error = locationErrors.FirstOrDefault();
                // If nothing was collected, the default pair has a null Value, so the message
                // falls back to "Invalid location.".
                return TransferWorkflowResult.Invalid(ToFieldName(error.Key), error.Value ?? "Invalid location.");
            }

            // Duplicate item ids are looked up once. The dictionary holds only templates from this
            // organization that are not deleted.
            var templateIds = lines.Select(l => l.ItemId).Distinct().ToList();
            var templates = await _db.ItemTemplates
                .Where(t => templateIds.Contains(t.Id)
                    && t.OrganizationId == organizationId
                    && !t.IsDeleted)
                .Select(t => new { t.Id, t.Name })
                .ToDictionaryAsync(t => t.Id, t => t.Name, ct);
            for (var i = 0; i < lines.Count; i++)
            {
                // An item that belongs to another organization or is deleted is reported as not
                // existing.
                if (!templates.ContainsKey(lines[i].ItemId))
                {
                    return TransferWorkflowResult.Invalid($"lines[{i}].itemId",
                        $"Item {lines[i].ItemId} does not exist.");
                }
            }

            // Create under the stock-claim write lock.
            CreateStandaloneTransferResult? created = null;
            // These flags are set inside the locked lambda and read once the lock has been
            // released.
            var committedOwnTransaction = false;   // lint-allow:service-shared-state
            TransferWorkflowResult? early = null;   // lint-allow:service-shared-state
            // The lambda's return value of 0 is ignored, and the results travel back through
            // early, created and committedOwnTransaction.
            await WriteLocks.RunAsync(WriteLocks.StockClaim(organizationId), async () =>
            {
                // Counter-sales mode is checked again inside the lock, so this check and the
                // create happen under the same stock-claim lock.
                if (await _jobWorkflow.IsCounterSalesModeAsync(organizationId))
                {
                    early = TransferWorkflowResult.Fail(
                        TransferWorkflowOutcome.Rejected, CounterSalesModeMessage);
                    return 0;
                }
                created = await CreateStandaloneTransferAsync(
                    organizationId, request, actor.Id, templates, ct);
                committedOwnTransaction = created.CommittedOwnTransaction;
                return 0;
            }, ct);

            if (early != null)
                return early;
            // Here created is expected to be set, because the lambda either sets early, which
            // returns above, or assigns created.
            if (created!.Outcome == StandaloneTransferOutcome.Created && created.Transfer != null)
            {
                // Approval emails go out only once the create has committed its own
                // transaction; a create inside a caller's transaction leaves them unsent.
                if (created.ApprovalNotificationDeferred)
                {
                    // If the create ran inside a caller's transaction, no email is sent and only a
                    // warning is logged.
                    if (committedOwnTransaction)
                    {
                        await NotifyApprovalAfterCommitAsync(created.Transfer, actor);
                    }
                    else
                    {
                        _logger.LogWarning(
                            "Transfer {TransferId} awaits approval, but the create ran inside " +
                            "a caller's transaction; approval emails were not sent.",
                            created.Transfer.Id);
                    }
                }
                // The message depends on whether the transfer's value triggered an approval
                // request.
                return TransferWorkflowResult.Ok(created.Transfer.Id,
                    created.ApprovalRequested
                        ? "Transfer created. Its value reached the approval threshold, so it is awaiting approval."
                        : "Transfer created. Pick its lines, then start it.");
            }

            // Non-Created outcomes carry the per-field reason.
            var field_ = created.Errors.FirstOrDefault(e =>
                e.Key == nameof(StandaloneTransferRequest.SourceLocationId)
                || e.Key == nameof(StandaloneTransferRequest.DestinationLocationId));
            // A source or destination location error is returned as a field error, taking priority
            // over all other errors.
            if (field_.Key != null)
                return TransferWorkflowResult.Invalid(ToFieldName(field_.Key), field_.Value);
            // Any other errors are joined into one message, with duplicate texts removed.
            return TransferWorkflowResult.Fail(TransferWorkflowOutcome.Rejected,
                string.Join(" ", created.Errors.Select(e => e.Value).Distinct()));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Error creating a standalone transfer for organization {OrganizationId}",
                organizationId);
            return TransferWorkflowResult.Fail(
                TransferWorkflowOutcome.SaveFailed,
                "An error occurred while creating the transfer.");
        }
    }
}
