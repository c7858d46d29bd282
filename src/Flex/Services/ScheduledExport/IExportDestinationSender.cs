using Flex.Models;

namespace Flex.Services.ScheduledExport;

/// <summary>Delivers a scheduled export to one kind of destination.</summary>
public interface IExportDestinationSender
{
    /// <summary>
    /// Kind tells which destination kind this sender delivers to.
    /// </summary>
    ExportDestinationKind Kind { get; }

    Task<ExportDeliveryResult> SendAsync(ExportDelivery delivery, CancellationToken ct);
}
