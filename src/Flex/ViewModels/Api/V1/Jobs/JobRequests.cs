/*
 * Holds the validated request bodies for the V1 job endpoints. Add requests set defaults for
 * omitted fields, while update requests mostly use nullable fields. Range and StringLength pass
 * null, so only values that are actually sent are checked.
 */
using System.ComponentModel.DataAnnotations;

namespace Flex.ViewModels.Api.V1.Jobs;

/// <summary>
/// Patch-style job update. JobType / Description / Notes / ScheduledDate are nullable.
/// <para>
/// Customer + address: <see cref="CustomerId"/> / <see cref="CustomerAddressId"/> are optional.
/// <see cref="Tags"/> is the whole list of tags on a job and is null by default.
/// </para>
/// </summary>
public sealed class UpdateJobApiRequest
{
    /// <summary>
    /// StringLength passes null, so a field left out of the update skips the check.
    /// </summary>
    [StringLength(100)]
    public string? JobType { get; set; }

    [StringLength(4000)]
    public string? Description { get; set; }

    [StringLength(4000)]
    public string? Notes { get; set; }

    public DateTime? ScheduledDate { get; set; }
    public int? CustomerId { get; set; }
    public int? CustomerAddressId { get; set; }
    public List<string>? Tags { get; set; }
}

public sealed class AddJobItemApiRequest
{
    /// <summary>
    /// Range starts at 1, so an omitted id, which binds as 0, fails validation.
    /// </summary>
    [Range(1, int.MaxValue)] public int ItemTemplateId { get; set; }
    /// <summary>
    /// Quantity defaults to 1 when omitted. For example, 0 or 10001 is rejected.
    /// </summary>
    [Range(1,10000)] public int Quantity { get; set; } = 1;
    /// <summary>
    /// RangeAttribute compares this decimal against double bounds: null passes, 0 passes, and -0.01
    /// fails.
    /// </summary>
    [Range(0d, double.MaxValue)] public decimal? UnitCost { get; set; }
    [Range(0d, double.MaxValue)] public decimal? UnitPrice { get; set; }
    [StringLength(500)]          public string? Notes     { get; set; }
}

public sealed class UpdateJobItemApiRequest
{
    /// <summary>
    /// A null Quantity skips the 1 to 10000 range check, which applies only when a value is sent.
    /// </summary>
    [Range(1,10000)]              public int?      Quantity           { get; set; }
    [Range(0d, double.MaxValue)]  public decimal?  UnitPrice          { get; set; }
    /// <summary>
    /// The flag has no validation and is false when omitted.
    /// </summary>
    public bool                                    ClearPriceOverride { get; set; }
    [StringLength(500)]           public string?   Notes              { get; set; }
}

public sealed class AddJobLaborApiRequest
{
    [Range(1, int.MaxValue)]         public int      LaborRateId    { get; set; }
    public int?                                      TaskTemplateId { get; set; }
    /// <summary>
    /// Required also rejects an empty or whitespace-only description, and StringLength limits it to
    /// 200 characters.
    /// </summary>
    [StringLength(200)] [Required]   public string   Description    { get; set; } = string.Empty;
    /// <summary>
    /// EstimatedHours is not nullable, so omitting it binds 0, which the range allows.
    /// </summary>
    [Range(0d, double.MaxValue)]     public decimal  EstimatedHours { get; set; }
    /// <summary>
    /// Multiplier defaults to 1.0 when omitted, and 0 is still accepted by the range.
    /// </summary>
    [Range(0d, double.MaxValue)]     public decimal  Multiplier     { get; set; } = 1.0m;
    [Range(0d, double.MaxValue)]     public decimal? CustomerPrice  { get; set; }
    [StringLength(500)]              public string?  Notes          { get; set; }
}

public sealed class UpdateJobLaborApiRequest
{
    /// <summary>
    /// Unlike the add request, this LaborRateId has no range check, so 0 or a negative value passes
    /// validation.
    /// </summary>
    public int?                                     LaborRateId    { get; set; }
    [Range(0d, double.MaxValue)]    public decimal? EstimatedHours { get; set; }
    [Range(0d, double.MaxValue)]    public decimal? ActualHours    { get; set; }
    [StringLength(500)]             public string?  Notes          { get; set; }
}

public sealed class AddJobChargeApiRequest
{
    /// <summary>
    /// Required rejects an empty name, so a charge must send at least one non-whitespace character.
    /// </summary>
    [StringLength(200)] [Required]   public string  Name        { get; set; } = string.Empty;
    [Range(0d, double.MaxValue)]     public decimal Price       { get; set; }
    [StringLength(500)]              public string? Description { get; set; }
}

public sealed class UpdateJobChargeApiRequest
{
    [StringLength(200)]                        public string?  Name        { get; set; }
    /// <summary>
    /// A null Price passes validation, and a sent price must be 0 or more.
    /// </summary>
    [Range(0d, double.MaxValue)]               public decimal? Price       { get; set; }
    [StringLength(500)]                        public string?  Description { get; set; }
}
