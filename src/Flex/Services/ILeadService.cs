using Flex.Models;
using Flex.ViewModels.Leads;

namespace Flex.Services;

/// <summary>
/// The lead workflow — triage, manual capture, conversion, and the reply and
/// feedback halves of the bot loop.
///
/// Core, and returns <c>LeadWriteResult</c> rather than an HTTP status.
/// </summary>
public interface ILeadService
{
    Task<LeadListResult> ListAsync(int orgId, LeadListQuery query, CancellationToken ct = default);

    /// <summary>
    /// Both arguments are int and orgId comes first, so a call with them swapped still compiles.
    /// </summary>
    Task<Lead?> GetAsync(int orgId, int leadId, CancellationToken ct = default);

    Task<int> CountNewAsync(int orgId, CancellationToken ct = default);

    Task<LeadWriteResult> CreateManualAsync(CreateLeadRequest request, int orgId, ApplicationUser actor, CancellationToken ct = default);

    /// <summary>
    /// Writes take orgId after the lead and the request, the reverse of the reads above.
    /// </summary>
    Task<LeadWriteResult> UpdateTriageAsync(int leadId, UpdateLeadTriageRequest request, int orgId, ApplicationUser actor, CancellationToken ct = default);

    /// <summary>
    /// Existing customers that look like the same person — by email, this phone, and the
    /// lead's own address. The convert dialog asks this BEFORE it creates anything, which
    /// is the only place the prompt can still do its job.
    /// </summary>
    Task<IReadOnlyList<LeadCustomerMatch>> FindCustomerMatchesAsync(int orgId, int leadId, CancellationToken ct = default);

    /// <summary>
    /// Call FindCustomerMatchesAsync first. Once this has created a customer, a duplicate can no
    /// longer be headed off.
    /// </summary>
    Task<LeadConvertResult> ConvertAsync(int leadId, ConvertLeadRequest request, int orgId, ApplicationUser actor, CancellationToken ct = default);

    Task<LeadWriteResult> QueueReplyAsync(int leadId, string text, int orgId, ApplicationUser actor, CancellationToken ct = default);

    Task<LeadWriteResult> QueueFeedbackAsync(int leadId, LeadFeedbackRequest request, int orgId, ApplicationUser actor, CancellationToken ct = default);
}
