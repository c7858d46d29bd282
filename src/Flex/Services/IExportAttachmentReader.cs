namespace Flex.Services;

// Turns an export item's ATTACH:{guid} value into file bytes, resolved by SyncId within
// the given organization.
public interface IExportAttachmentReader
{
    /// <summary>
    /// The organization is part of the lookup alongside syncId.
    /// </summary>
    Task<byte[]> ReadAsync(int organizationId, Guid syncId, string extension, CancellationToken ct = default);
}
