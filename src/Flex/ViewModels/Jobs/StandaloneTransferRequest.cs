using System.Collections.Generic;

namespace Flex.ViewModels.Jobs;

/// <summary>
/// Payload for creating a standalone tool-transfer between two inventory locations, with no linked job.
/// </summary>
public sealed class StandaloneTransferRequest
{
    public int SourceLocationId { get; set; }
    public int DestinationLocationId { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Defaults to empty when omitted. Nothing in this type rejects an empty list, repeated
    /// ItemIds, or equal source and destination locations.
    /// </summary>
    public List<StandaloneTransferLine> Lines { get; set; } = new();
}

/// <summary>
/// One line in a standalone transfer: item + quantity.
/// </summary>
public sealed class StandaloneTransferLine
{
    public int ItemId { get; set; }
    public int Quantity { get; set; }
}
