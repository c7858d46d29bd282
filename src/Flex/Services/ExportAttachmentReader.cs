namespace Flex.Services;

/// <summary>
/// Concrete <see cref="IExportAttachmentReader"/> backed by the
/// <see cref="IJobAttachmentStore"/>: returns the stored bytes, or null when there are none.
/// </summary>
public sealed class ExportAttachmentReader : IExportAttachmentReader
{
    private readonly IJobAttachmentStore _store;

    public ExportAttachmentReader(IJobAttachmentStore store)
    {
        _store = store;
    }

    public async Task<byte[]?> ReadAsync(
        int organizationId,
        Guid syncId,
        string extension,
        CancellationToken ct = default)
    {
        var result = await _store.GetAsync(organizationId, syncId, extension, ct);
        // A zero-length attachment is reported as null, so callers see an empty attachment and a
        // missing one alike.
        return result.Bytes.Length > 0 ? result.Bytes : null;
    }
}
