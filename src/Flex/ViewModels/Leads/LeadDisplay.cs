namespace Flex.ViewModels.Leads;

/// <summary>
/// Formatting helpers shared by the leads inbox and the thread view: source
/// labels/icons, status badge colors, caller numbers, the LSA "Account ID" that
/// shows up as caller ID. Pure functions, no state.
/// </summary>
public static class LeadDisplay
{
    /// <summary>Human label for a source id ("google-lsa" → "Google LSA", else the id as-is).</summary>
    public static string SourceLabel(string source) => source switch
    {
        "google-lsa" => "Google LSA",
        "manual" => "Manual",
        _ => source
    };

    /// <summary>
    /// Everything except "google-lsa", including null and unknown ids, gets the manual icon,
    /// whereas SourceLabel echoes an unknown id.
    /// </summary>
    public static string SourceIcon(string source) =>
        source == "google-lsa" ? "fab fa-google" : "fas fa-user-edit";

    /// <summary>
    /// Lead types not listed fall back to the inbox icon.
    /// </summary>
    public static string TypeIcon(Flex.Models.LeadType type) => type switch
    {
        Flex.Models.LeadType.PhoneCall => "fas fa-phone",
        Flex.Models.LeadType.Message => "fas fa-comment",
        Flex.Models.LeadType.Booking => "fas fa-calendar-check",
        Flex.Models.LeadType.Dispute => "fas fa-ticket-alt",
        Flex.Models.LeadType.WalkIn => "fas fa-walking",
        _ => "fas fa-inbox"
    };

    /// <summary>
    /// text-dark keeps the text readable on Bootstrap's light backgrounds (info, light). Statuses
    /// not listed get the light badge.
    /// </summary>
    public static string StatusBadge(Flex.Models.LeadStatus status) => status switch
    {
        Flex.Models.LeadStatus.New => "bg-primary",
        Flex.Models.LeadStatus.Contacted => "bg-info text-dark",
        Flex.Models.LeadStatus.Converted => "bg-success",
        Flex.Models.LeadStatus.Lost => "bg-secondary",
        Flex.Models.LeadStatus.Spam => "bg-dark",
        _ => "bg-light text-dark"
    };

    /// <summary>
    /// Readable label for a lead's original LSA request state (the raw
    /// `local_services_lead_status` value was shown in lower case). Null/blank in,
    /// null out — callers hide the row.
    /// </summary>
    public static string ExternalStatusLabel(string status)
    {
        if (string.IsNullOrWhiteSpace(status)) return null;
        // For example, " SOME_VALUE " becomes "some value" here and "Some value" below.
        var s = status.Trim().ToLowerInvariant().Replace('_', ' ');
        // Indexing is safe because the whitespace check above leaves at least one character after
        // trimming. Only the first letter is raised.
        return char.ToUpperInvariant(s[0]) + s[1..];
    }

    /// <summary>
    /// The LSA displays <c>lead_id</c> everywhere as its "Account ID". Google
    /// doesn't document the format, but the ids observed so far are ten digits —
    /// so render those as 123-456-7890 (what Google and LSA bridges show).
    /// Anything else passes through unchanged. Display only; the value is stored
    /// and compared without the dashes.
    /// </summary>
    public static string AccountId(string id) =>
        id != null && id.Length == 10 && id.All(char.IsAsciiDigit)
            ? $"{id[..3]}-{id[3..6]}-{id[6..]}"
            : id;

    /// <summary>The service line a lead is about — its label, else the catalog label for its category id.</summary>
    public static string Service(Flex.Models.Lead lead) =>
        lead.ServiceLabel ?? Flex.Models.LeadCategories.Label(lead.CategoryId);

    /// <summary>
    /// System messages share the calendar-check icon with booking leads. Channels not listed get
    /// the generic bubble.
    /// </summary>
    public static string ChannelIcon(Flex.Models.LeadMessageChannel channel) => channel switch
    {
        Flex.Models.LeadMessageChannel.PhoneCall => "fas fa-phone",
        Flex.Models.LeadMessageChannel.Message => "fas fa-comment",
        Flex.Models.LeadMessageChannel.Email => "fas fa-envelope",
        Flex.Models.LeadMessageChannel.Sms => "fas fa-sms",
        Flex.Models.LeadMessageChannel.WhatsApp => "fab fa-whatsapp",
        Flex.Models.LeadMessageChannel.System => "fas fa-calendar-check",
        _ => "fas fa-comment-dots"
    };

    /// <summary>m:ss for a call's duration, h:mm:ss when it's an hour or more; blank when unknown.</summary>
    public static string Duration(int? seconds)
    {
        // Zero and negative counts are treated as unknown, like null.
        if (seconds is null or <= 0) return "";
        var t = TimeSpan.FromSeconds(seconds.Value);
        // For example, 95 gives "1:35" and 3725 gives "1:02:05". Below an hour the minutes get no
        // leading zero.
        return t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"m\:ss");
    }

    /// <summary>
    /// The http(s) URL to render as a caller's profile photo, or null to fall back
    /// to the generic user icon. LSA bridges hand it over clean (a `photo_url` to
    /// download; the raw Pub/Sub field is a `gs://` object to sign), but they
    /// vary — so treat the value as untrusted and accept only an https URL that
    /// browsers load fine as an `<img src>`. Strict because the value flows into
    /// markup: anything that isn't a plain absolute https URL is dropped.
    /// </summary>
    public static string SafeUrl(string url) =>
        Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps
            ? u.AbsoluteUri
            : null;

    /// <summary>Best human name for a lead: the name if known, else the number or email.</summary>
    public static string DisplayName(Flex.Models.Lead lead) =>
        lead.ContactName ?? lead.ContactPhone ?? lead.ContactEmail ?? "Unknown caller";
}
