using System.Text.RegularExpressions;

namespace Flex.Services;

/// <summary>
/// Masks the recipient email addresses in scheduled-export configuration
/// for anyone who is not the person who entered them.
///
/// The displayed value has the form <c>a•••@domain</c>: enough for the
/// person who added the address to recognise it, and for an admin to see
/// which domains the export is being sent to, without reproducing the
/// address itself.
///
/// The stored value is never masked. Delivery genuinely needs the real
/// address, so masking must happen only at the display boundary.
/// </summary>
public static class ExportRecipientMask
{
    /// <summary>
    /// What the middle of a masked address is replaced with.
    ///
    /// Kept identical for every address regardless of how long the local
    /// part is, because tracking length would itself be a signal: two
    /// masked values of different apparent length would no longer be
    /// guaranteed to be different addresses.
    /// </summary>
    public const string Dots = "•••";

    /// <summary><c>a•••@domain</c>, or null for a blank input.</summary>
    public static string? Mask(string? email)
    {
        if (string.IsNullOrWhiteSpace(email)) return null;

        var trimmed = email.Trim();
        var at = trimmed.LastIndexOf('@');
        // This covers no '@' at all, a leading '@' (empty local part) and a trailing '@' (empty
        // domain).
        if (at <= 0 || at == trimmed.Length - 1)
        {
            // Not recognisably an address. Fail to a fixed mask rather
            // than handing the input back out unredacted.
            return Dots;
        }

        var local = trimmed[..at];
        var domain = trimmed[(at + 1)..];
        var head = local.Length == 1 ? Dots : local[0] + Dots;

        return head + "@" + domain;
    }

    /// <summary>
    /// True when the stored value is the caller's own address. The one
    /// case where echoing the value back is correct: enough for someone
    /// to notice the address is wrong and fix it, without ever showing
    /// another person's address. Compares ignoring case and surrounding
    /// whitespace.
    /// </summary>
    public static bool IsViewersOwn(string? stored, string? viewerEmail)
        => !string.IsNullOrWhiteSpace(stored) &&
           !string.IsNullOrWhiteSpace(viewerEmail) &&
           string.Equals(stored.Trim(), viewerEmail.Trim(),
               StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// <paramref name="text"/> with <paramref name="email"/> replaced by
    /// its mask, case-insensitively. Masks only that address, nothing
    /// else; see <see cref="MaskAll"/> for scrubbing text that may
    /// contain other addresses of whose existence we are unsure.
    /// </summary>
    public static string? MaskIn(string? text, string? email)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrWhiteSpace(email))
        {
            return text;
        }

        var target = email.Trim();
        return text.Replace(target, Mask(target),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Masks every email-like address in <paramref name="text"/>,
    /// optionally keeping one (normally the viewer's own) intact.
    ///
    /// This is for run diagnostics, which must surface a real failure
    /// ("Recipient address failure") while ensuring the failing address
    /// is not published to everyone who can open the history. The
    /// configured address is often unknown to whoever reads the row,
    /// so masking by exact match would miss it; pattern-matching catches
    /// it regardless.
    ///
    /// Deliberately simple and deterministic rather than RFC 5322 exact:
    /// the only job here is "don't publish addresses", and over-masking
    /// a non-address string is harmless where under-masking is not.
    /// Bounded with a timeout so a pathological input cannot stall a
    /// report render.
    /// </summary>
    public static string? MaskAll(string? text, string? keep = null)
    {
        if (string.IsNullOrEmpty(text)) return text;

        // The kept address is trimmed and must match an entire matched address, ignoring case. A
        // partial match is still masked.
        string? kept = string.IsNullOrWhiteSpace(keep) ? null : keep.Trim();
        try
        {
            // A match always has an '@' with characters on both sides and no whitespace, so Mask
            // never returns null here.
            return EmailShaped.Replace(text, m =>
                kept is not null &&
                string.Equals(m.Value, kept, StringComparison.OrdinalIgnoreCase)
                    ? m.Value
                    : Mask(m.Value)!);
        }
        catch (RegexMatchTimeoutException)
        {
            // Fail closed: if scrubbing cannot complete, show nothing
            // rather than the unscrubbed original.
            return "(details hidden)";
        }
    }

    // @ preceded and followed by characters that cannot form an address
    // segment; deliberately not a full RFC 5322 parser. The last
    // character may not be "." so a sentence-ending period does not get
    // swallowed into the address ("…@example.com."). 250ms bounds the
    // work.
    private static readonly Regex EmailShaped = new(
        @"[^\s@<>""'(),;:\[\]]+@[^\s@<>""'(),;:\[\]]+\.[^\s@<>""'(),;:\[\]]*[^\s@<>""'(),;:\[\].]",
        RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));
}
