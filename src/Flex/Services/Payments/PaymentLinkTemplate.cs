namespace Flex.Services.Payments;

using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Flex.Models;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// The "Pay Now" link an organization puts on its invoices: an https URL with
/// {placeholders} for the values of the invoice it is attached to.
/// </summary>
/// <remarks>
/// The placeholder set is a deliberate whitelist: values Flex has for every
/// invoice (the balance, the two invoice identifiers and the billed
/// customer's display fields).
/// </remarks>
public static class PaymentLinkTemplate
{
    /// <summary>Bounds an admin paste without truncating a real pay page.</summary>
    public const int MaxLength = 1000;

    /// <summary>
    /// This order is the order the unknown-placeholder message lists them in.
    /// </summary>
    public static readonly IReadOnlyList<string> Placeholders =
        new[] { BalanceDue, InvoiceNumber, InvoiceId, CustomerName, CustomerEmail };

    public const string BalanceDue = "balanceDue";
    public const string InvoiceNumber = "invoiceNumber";
    public const string InvoiceId = "invoiceId";
    public const string CustomerName = "customerName";
    public const string CustomerEmail = "customerEmail";

    /// <summary>
    /// Matches only brace pairs with no brace inside, so "{{balanceDue}}" matches the inner token
    /// and leaves stray braces for the brace check below.
    /// </summary>
    private static readonly Regex Token = new(@"\{([^{}]*)\}", RegexOptions.CultureInvariant);

    /// <summary>Message shown by editors that may not change the link.</summary>
    public const string EditOnWebMessage =
        "The Pay Now link is set in the Flex web app (Invoices > Settings) by an organization "
        + "admin. It is shared by every Flex app, so it cannot be changed from this installation.";

    /// <summary>
    /// Returns a human-readable reason the template is unacceptable, or null.
    /// </summary>
    public static string? Validate(string? template)
    {
        if (string.IsNullOrWhiteSpace(template))
        {
            return "Enter the pay-page URL.";
        }
        if (template.Length > MaxLength)
        {
            return $"The URL template can be at most {MaxLength} characters.";
        }
        if (template.Any(char.IsWhiteSpace) || template.Any(char.IsControl))
        {
            return "The URL template cannot contain spaces or line breaks.";
        }
        // Format characters, such as zero-width ones, do not show when pasted but would still end
        // up in the link.
        if (template.Any(c => char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.Format))
        {
            return "The URL template contains an invisible formatting character. Retype it.";
        }
        if (!template.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return "The pay-page URL must start with https://.";
        }
        // A whitelist of NAMES, not any {...}: nothing here may silently become
        // a different link than the admin authored.
        foreach (Match match in Token.Matches(template))
        {
            var name = match.Groups[1].Value;
            if (!Placeholders.Contains(name, StringComparer.Ordinal))
            {
                return $"Unknown placeholder {{{name}}}. Use {string.Join(", ", Placeholders.Select(p => "{" + p + "}"))}.";
            }
        }
        // Once the tokens are stripped, any brace that is left is not part of
        // a whole token.
        if (Token.Replace(template, string.Empty).IndexOfAny(['{', '}']) >= 0)
        {
            return "A { or } in the URL template is not part of a placeholder.";
        }
        // The host is the admin's literal part: no placeholder and no user info.
        var schemeEnd = "https://".Length;
        var firstPathCharAfterScheme = template.IndexOfAny(['/', '?', '#'], schemeEnd);
        var host = firstPathCharAfterScheme >= 0
            ? template[schemeEnd..firstPathCharAfterScheme]
            : template[schemeEnd..];
        if (host.Length == 0)
        {
            return "The pay-page URL needs a host, e.g. https://pay.example.com/...";
        }
        if (host.Contains('{'))
        {
            return "Placeholders can only go after the host (in the path or query), not in the domain.";
        }
        if (host.Contains('@'))
        {
            return "The pay-page URL cannot contain a user name or password.";
        }
        // Render a sample so the check agrees with what a real invoice produces.
        var rendered = Render(template, new Values(
            BalanceDue          : 1234.56m,
            InvoiceNumber       : "INV-1001",
            InvoiceId           : 1001,
            CustomerName        : "Sample Customer",
            CustomerEmail       : "sample@example.com"), validate: false);
        // The sample values are escaped as in Render, so a URL that only breaks once real values
        // are inserted fails here rather than on an invoice.
        if (rendered == null
            || !Uri.TryCreate(rendered, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || string.IsNullOrEmpty(uri.Host)
            || !string.IsNullOrEmpty(uri.UserInfo))
        {
            return "That is not a valid https:// URL.";
        }
        return null;
    }

    /// <summary>
    /// Renders the template for one set of invoice values, or null when the
    /// template is missing or invalid. Every value is escaped as URL data.
    /// </summary>
    public static string? Render(string? template, Values values) =>
        Render(template, values, validate: true);

    private static string? Render(string? template, Values values, bool validate)
    {
        // Validate calls the private overload with validate false; otherwise the two would call
        // each other without end.
        if (template == null || (validate && Validate(template) != null))
        {
            return null;
        }
        var builder = new StringBuilder(template.Length + 64);
        var position = 0;
        foreach (Match match in Token.Matches(template))
        {
            builder.Append(template, position, match.Index - position);
            // EscapeDataString also escapes '/', '?', '&' and '#', so a value such as "A&B Co"
            // becomes "A%26B%20Co" and cannot add path segments or query parameters. An unknown
            // name yields an empty value, which only happens when validation was skipped.
            builder.Append(Uri.EscapeDataString(ValueOf(match.Groups[1].Value, values) ?? string.Empty));
            position = match.Index + match.Length;
        }
        builder.Append(template, position, template.Length - position);
        return builder.ToString();
    }

    private static string? ValueOf(string name, Values values) =>
        name switch
        {
            BalanceDue => decimal.Round(values.BalanceDue, 2, MidpointRounding.AwayFromZero)
                .ToString("0.00", CultureInfo.InvariantCulture),
            InvoiceNumber => values.InvoiceNumber,
            InvoiceId => values.InvoiceId.ToString(CultureInfo.InvariantCulture),
            CustomerName => values.CustomerName,
            CustomerEmail => values.CustomerEmail,
            _ => null,
        };

    /// <summary>
    /// Whether an invoice can still be paid: not a draft, paid, cancelled or
    /// consolidated, with at least one cent due.
    /// </summary>
    public static bool IsPayable(Invoice invoice) =>
        invoice.Status is not (InvoiceStatus.Draft or InvoiceStatus.Paid
            or InvoiceStatus.Cancelled or InvoiceStatus.Consolidated)
        && invoice.BalanceDue >= 0.01m;

    /// <summary>
    /// The organization's Pay Now link for one invoice, or null when the link is
    /// disabled, the invoice is not payable, or the template needs an invoice id
    /// that is not yet authoritative.
    /// </summary>
    public static string? ForInvoice(OrganizationSettings? settings, Invoice invoice, bool idsAreAuthoritative = true)
    {
        // Null settings, such as an organization with no settings row, means no link.
        if (settings == null || !settings.PaymentLinkEnabled || !IsPayable(invoice))
        {
            return null;
        }
        // The placeholder name is matched exactly and ordinally, as Validate does. The link is
        // withheld rather than built with an id that may still change.
        if (!idsAreAuthoritative
            && (settings.PaymentLinkTemplate?.Contains("{invoiceId}", StringComparison.Ordinal) ?? false))
        {
            return null;
        }
        var customer = invoice.DisplayCustomer;
        return Render(settings.PaymentLinkTemplate, new Values(
            invoice.BalanceDue,
            invoice.InvoiceNumber,
            invoice.Id,
            customer?.Name,
            customer?.Email));
    }

    /// <summary>
    /// A null CustomerName or CustomerEmail renders as an empty value.
    /// </summary>
    public sealed record Values(
        decimal BalanceDue,
        string InvoiceNumber,
        int InvoiceId,
        string? CustomerName,
        string? CustomerEmail);

    /// <summary>The organization's canonical settings row, read without tracking.</summary>
    public static Task<OrganizationSettings?> SettingsForAsync(
        IQueryable<OrganizationSettings> settings,
        int organizationId,
        CancellationToken ct = default) =>
        OrgTwoFactorPolicy.CanonicalSettings(settings, organizationId)
            .AsNoTracking()
            .FirstOrDefaultAsync(ct);

    /// <summary>
    /// Whether this process may edit the Pay Now link: false when
    /// <see cref="TwoFactorServerClient.IsServerHeld"/> reports a server-held
    /// installation.
    /// </summary>
    public static bool CanEditOnThisHost(Microsoft.Extensions.Configuration.IConfiguration? configuration) =>
        !TwoFactorServerClient.IsServerHeld(configuration);
}
