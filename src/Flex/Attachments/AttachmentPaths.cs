namespace Flex.Attachments;

/// <summary>
/// The single source of truth for the <c>attachments/{syncId}.{ext}</c> contract shared by the
/// JobAttachment family, the presentation attachment categories (Parts / Details /
/// Pressure_Pots), Customer photos, Signature Capture, and the cloud <c>/api/sync/attachments/{syncId}</c>
/// download route. The path is exactly what is stored in <c>AttachmentUrl</c>/<c>PhotoUrl</c> and
/// resolved via <c>AttachmentFileStore</c> (no leading root folder). It is also a cross-app
/// contract mirrored by the Phone Responder's
/// <c>PhotoOps.PhotoPath</c>; the constants here are the Flex side of that shared name.
/// </summary>
public static class AttachmentPaths
{
    /// <summary>The prefix carried by every synced attachment URL.</summary>
    public const string Prefix = "attachments/";

    /// <summary>The cloud attachment download route template (the desktop builds the per-row path).</summary>
    public const string SyncApiRouteTemplate = "/api/sync/attachments/{syncId}";

    /// <summary>Extensions the desktop captures, the sync download serves, and the cloud write path accepts.</summary>
    public static readonly IReadOnlyList<string> AllowedExtensions = new[] { "jpg", "png" };

    /// <summary>
    /// The decoded byte ceiling applied to image imports and uploads: 10 MiB
    /// (<c>10 × 1024 × 1024</c> bytes). One constant so the import, backend, and attachment
    /// contract cannot drift, keeping all sibling image-upload surfaces on the same limit.
    /// </summary>
    public const long MaxSizeBytes = 10L * 1024L * 1024L;

    /// <summary>
    /// The cloud backgrounds endpoint's request size limit: 10 MiB image plus base64 inflation
    /// plus envelope skew, about 13.8 MiB.
    /// </summary>
    public const long MaxUploadRequestBytes = (MaxSizeBytes + 2L) / 3L * 4L + 512L * 1024L;

    /// <summary>Builds the path/URL for a synced attachment.</summary>
    public static string BuildUrl(Guid syncId, string ext)
    {
        // Rejected here and in TryParse alike, so every URL built here has a non-empty id and
        // parses back.
        if (syncId == Guid.Empty)
        {
            throw new ArgumentException("SyncId must not be empty.", nameof(syncId));
        }

        // Accepts variants such as ".JPG" or " png ", which become "jpg" and "png".
        var normalised = NormaliseExtension(ext);
        if (normalised is null)
        {
            throw new ArgumentException($"Extension '{ext}' is not allowed; use jpg or png.", nameof(ext));
        }

        // "D" writes 36 lower-case hex characters with hyphens. That is the only guid form
        // TryParse accepts, so this output always parses back to the same id and extension.
        return $"{Prefix}{syncId:D}.{normalised}";
    }

    /// <summary>
    /// True when the URL has the canonical <c>attachments/{guid}.(jpg|png)</c> SHAPE, whatever its id.
    /// It is NOT an ownership check; use <see cref="TryParseOwn"/> for that.
    /// </summary>
    public static bool IsSyncedAttachment(string url) => TryParse(url, out _, out _);

    /// <summary>
    /// True when the URL is a canonical <c>attachments/{guid}.(jpg|png)</c> whose guid equals
    /// <paramref name="rowSyncId"/> and <paramref name="rowSyncId"/> is not empty. On success
    /// <paramref name="extension"/> carries the normalised extension; otherwise it is empty.
    /// </summary>
    public static bool TryParseOwn(string? url, Guid rowSyncId, out string extension)
    {
        // TryParse never yields an empty id, so an empty rowSyncId can never match.
        if (TryParse(url, out var urlId, out extension)
            && urlId == rowSyncId
            && rowSyncId != Guid.Empty)
        {
            return true;
        }

        // TryParse may have filled extension before the id comparison failed, so it is reset to
        // keep the "empty on false" rule.
        extension = string.Empty;
        return false;
    }

    /// <summary>
    /// Parses a synced attachment URL into its guid and normalised extension. Accepts only the
    /// fixed <see cref="Prefix"/>, a 36-char <c>"D"</c>-format non-empty guid, one literal <c>.</c>,
    /// and an allow-listed extension, with no further path separators. Anything else returns false.
    /// </summary>
    public static bool TryParse(string? url, out Guid syncId, out string extension)
    {
        // Both outs start at their empty values, so every false return leaves them unset.
        syncId = Guid.Empty;
        extension = string.Empty;

        // Ordinal and case-sensitive, so "Attachments/..." or a leading "/" fails.
        if (string.IsNullOrEmpty(url) || !url.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return false;
        }

        // The filename part is everything after the prefix. Reject any remaining path structure.
        var filename = url[Prefix.Length..];
        // Both separators are rejected, so the name cannot reach into a subfolder under either
        // path convention.
        if (filename.IndexOfAny(new[] { '/', '\\' }) >= 0)
        {
            return false;
        }

        // Exactly one '.' survives: the guid carries none and the allow-listed ext carries none.
        var dot = filename.LastIndexOf('.');
        // dot is -1 when there is no dot and 0 for a leading dot; both fail. A trailing dot leaves
        // no extension and also fails.
        if (dot <= 0 || dot == filename.Length - 1)
        {
            return false;
        }

        // Upper-case extensions pass: a name ending ".PNG" parses and reports "png".
        var normalisedExt = NormaliseExtension(filename[(dot + 1)..]);
        if (normalisedExt is null)
        {
            return false;
        }

        // TryParseExact is case-insensitive on hex digits. Two URL strings that differ only in
        // guid case parse to the same id, so compare ids, not strings.
        var guidPart = filename[..dot];

        // Require the 36-char "D" form (8-4-4-4-12); other guid formats are rejected.
        if (guidPart.Length != 36 || !Guid.TryParseExact(guidPart, "D", out var id) || id == Guid.Empty)
        {
            return false;
        }

        // Outputs are written only after every check has passed.
        syncId = id;
        extension = normalisedExt;
        return true;
    }

    /// <summary>
    /// Trims the input, strips any leading dots, lower-cases it, and returns it when it is in
    /// <see cref="AllowedExtensions"/>. Returns null for a null, blank, or disallowed extension.
    /// </summary>
    public static string? NormaliseExtension(string? ext)
    {
        // Null, empty and whitespace-only input all return null.
        if (string.IsNullOrWhiteSpace(ext))
        {
            return null;
        }

        var trimmed = ext.Trim();
        // Every leading dot is stripped, so "..png" becomes "png". The invariant lower-casing does
        // not depend on the current culture.
        var candidate = trimmed.TrimStart('.').ToLowerInvariant();

        // Exact, case-sensitive comparison against the already-lowered candidate.
        return AllowedExtensions.Contains(candidate) ? candidate : null;
    }

    /// <summary>
    /// The allowed extension for image content, read from its signature bytes: "jpg" for JPEG
    /// (FF D8 FF), "png" for PNG (89 'PNG' 0D 0A 1A 0A). Null for anything else.
    /// </summary>
    public static string? DetectImageExtension(byte[]? bytes)
    {
        if (bytes is { Length: >= 3 } && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
        {
            return "jpg";
        }
        ReadOnlySpan<byte> png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
        return bytes is not null && bytes.AsSpan().StartsWith(png) ? "png" : null;
    }
}
