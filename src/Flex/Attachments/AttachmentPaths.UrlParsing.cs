namespace Flex.Attachments;

/// <summary>
/// Single source of truth for synced-photo attachment URLs. A description
/// <c>&lt;img src="attachments/{SyncId}.{ext}"&gt;</c> is rewritten by the sync
/// loop into a <c>SyncAttachment</c> row keyed by exactly this file stem, and
/// the API serves <see cref="SyncApiRouteTemplate"/> from that row.
///
/// The set is deliberately closed and lower-case: <c>{SyncId:D}.{ext}</c>
/// parsed with a strict check has fixed length and a fixed alphabet, so no
/// path input can ever contain <c>/</c>, <c>..</c>, a query string, or
/// percent-encoding. There is no filesystem path anywhere in the contract.
/// </summary>
public static class AttachmentPaths
{
    /// <summary>
    /// Extensions the capture side may produce: jpg and png only. Kept in one
    /// place so the service, the API binder and the matcher can never disagree
    /// about the alphabet.
    /// </summary>
    public static readonly IReadOnlyList<string> AllowedExtensions =
        new[] { "jpg", "png" };

    /// <summary>
    /// The only url prefix the sync loop rewrites. Anything else in
    /// <c>attachments/</c> is "not ours" and the safety rewrite never touches it.
    /// </summary>
    /// <remarks>
    /// Lower-case ordinal on purpose: case-folding comparisons are how path
    /// normalisation bugs are born.
    /// </remarks>
    public const string Prefix = "attachments/";

    /// <summary>
    /// The API route a cached attachment is served from. The token slot is the
    /// lower-case string form of <c>SyncAttachment.SyncId</c>.
    /// </summary>
    public const string SyncApiRouteTemplate = "/api/sync/attachments/{syncId}";

    /// <summary>
    /// The 10 MB size ceiling. A body larger than this is treated as corrupt
    /// rather than served.
    /// </summary>
    public const long MaxSizeBytes = 10L * 1024 * 1024;

    /// <summary>
    /// Build the url the capture side writes INTO the description for a new
    /// synced photo. The SyncId travels inside the html the server already
    /// round-trips as opaque text, so the server never has to remember which
    /// url "corresponds" to which photo.
    /// </summary>
    public static string BuildUrl(Guid syncId, string ext)
    {
        // An empty Guid would make a url that TryParse rejects, so it is refused here.
        if (syncId == Guid.Empty)
            throw new ArgumentException("SyncId must not be empty.", nameof(syncId));

        // Throws on a bad extension instead of falling back to a default type.
        var normalised = NormaliseExtension(ext)
            ?? throw new ArgumentException(
                $"Extension '{ext}' is not allowed; use jpg or png.", nameof(ext));

        // "D" form, e.g. attachments/0f8fefbd-…-…-…-….jpg, the only form TryParse accepts.
        return $"{Prefix}{syncId:D}.{normalised}";
    }

    /// <summary>
    /// True when this url is one the sync loop owns. Cheap — the sanitizer
    /// calls it once per attribute.
    /// </summary>
    /// <remarks>
    /// False does not mean the url is unsafe; it means "not ours", so the
    /// caller still passes it through untouched rather than stripping it.
    /// </remarks>
    public static bool IsSyncedAttachment(string url)
        => TryParse(url, out _, out _);

    /// <summary>
    /// Strict parse. On success the syncId and (normalised, lower-case)
    /// extension are exact; on failure both outs are empty so a caller cannot
    /// accidentally consume a half-parsed value. A value that fails here never
    /// reaches a lookup, so everything that does is a 36-char D-form Guid and a
    /// closed-set extension.
    /// </summary>
    /// <remarks>
    /// Deliberately NOT <see cref="Guid.TryParse(string,out Guid)"/>: that
    /// accepts braces, parentheses, no-dash and whitespace-wrapped forms, any
    /// of which would mint several cache entries for one photo. This accepts
    /// only the <c>D</c> form, the form <see cref="BuildUrl"/> writes.
    /// </remarks>
    public static bool TryParse(string url, out Guid syncId, out string extension)
    {
        // The outs are reset first so every false return leaves them empty.
        syncId = Guid.Empty;
        extension = string.Empty;

        // Ordinal and case-sensitive: "Attachments/" is not ours.
        if (string.IsNullOrEmpty(url) || !url.StartsWith(Prefix, StringComparison.Ordinal))
            return false;

        var rest = url.Substring(Prefix.Length);
        // Rejects any nested path or backslash before the stem is looked at.
        if (rest.IndexOfAny(new[] { '/', '\\' }) >= 0) return false;

        // LastIndexOf finds the extension; a leading dot (dot 0) or a trailing dot is rejected.
        var dot = rest.LastIndexOf('.');
        if (dot <= 0 || dot == rest.Length - 1) return false;

        // The extension is matched case-insensitively: "PNG" becomes "png", while the prefix stays
        // strict.
        var ext = NormaliseExtension(rest.Substring(dot + 1));
        if (ext is null) return false;

        var stem = rest.Substring(0, dot);
        // The length check reinforces the D form: 32 hex digits plus 4 dashes is 36 characters.
        if (stem.Length != 36
            || !Guid.TryParseExact(stem, "D", out var id)
            || id == Guid.Empty) return false;

        // The outs are set only after every check has passed.
        syncId = id;
        extension = ext;
        return true;
    }

    /// <summary>
    /// Lower-case and dot-strip, validated against the closed set. Returns
    /// null (not a default) for anything outside it so a bad extension can
    /// never be "repaired" into a different file type.
    /// </summary>
    public static string? NormaliseExtension(string? ext)
    {
        // Null, empty and whitespace all count as not allowed.
        if (string.IsNullOrWhiteSpace(ext)) return null;
        // ".JPG " becomes "jpg"; only the leading dots are removed.
        var normalised = ext.Trim().TrimStart('.').ToLowerInvariant();
        // "jpeg" returns null; no aliases are mapped.
        return AllowedExtensions.Contains(normalised) ? normalised : null;
    }
}
