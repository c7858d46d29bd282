namespace Flex.ViewModels.Api.V1.LaborRates;

/// <summary>
/// One labour rate. <c>MemberRate</c> is optional and defaults to null.
/// </summary>
public sealed record LaborRateDto(
    int Id,
    Guid SyncId,
    string Name,
    string Description,
    decimal HourlyRate,
    string RateType,
    bool IsActive,
    DateTime CreatedAt,
    DateTime? UpdatedAt,
    decimal? MemberRate = null);
