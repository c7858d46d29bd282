namespace Flex.Services.Billing;

/// <summary>
/// Whether the module's billing settlement is recorded, and if so the date it is paid through.
/// </summary>
public sealed record ModuleBillingNotice(bool Recorded, DateTime? PaidThroughUtc = null)
{
    /// <summary>No settlement on record.</summary>
    public static readonly ModuleBillingNotice NotRecorded = new(false, null);
}
