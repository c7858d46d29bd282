using System.Collections;
using System.Text;
using System.Text.Json;
using Flex.ViewModels.Api.V1.Common;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;

namespace Flex.Api.Csv;

/// <summary>
/// Renders a v1 read-endpoint response as a spreadsheet-shaped CSV document.
///
/// This is a <b>projection</b>, not a second serializer: the rows are serialized by the same
/// <see cref="JsonSerializerOptions"/> the endpoint's JSON formatter uses — every policy, naming
/// rule and converter is inherited rather than duplicated — and CSV is a different rendering of
/// that one serialization.
///
/// A cursor page is recognised through <see cref="ICursorPage"/>, and its next cursor is lifted
/// out into the <c>X-Next-Cursor</c> header and the RFC 8288 <c>Link</c> header so a consumer
/// that streams the body never loses the continuation.
/// </summary>
public sealed class CsvOutputFormatter : TextOutputFormatter
{
    public const string MediaType = "text/csv";
    public const string FormatName = "csv";
    public const string NextCursorHeader = "X-Next-Cursor";

    const string AfterParameter = "after";

    /// <summary>
    /// The <c>Web</c> profile, used when the request has no JSON options registered.
    /// </summary>
    static readonly JsonSerializerOptions WebDefaults = new(JsonSerializerDefaults.Web);

    public CsvOutputFormatter()
    {
        SupportedMediaTypes.Add(MediaTypeHeaderValue.Parse(MediaType));
        // The encoding emits no preamble because CsvProjector.Write puts U+FEFF first itself, so
        // the body carries exactly one BOM.
        SupportedEncodings.Add(new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
    }

    /// <summary>
    /// This is the same test CsvListAttribute uses, so the attribute narrows to CSV only for types
    /// this formatter accepts.
    /// </summary>
    protected override bool CanWriteType(Type? type) => CsvProjector.TryGetElementType(type, out _);

    public override async Task WriteResponseBodyAsync(OutputFormatterWriteContext context, Encoding selectedEncoding)
    {
        var httpContext = context.HttpContext;
        // ObjectType is tried before the runtime type, so a declared IEnumerable of a DTO is read
        // by its declared row type.
        if (context.Object is not { } value || !CsvProjector.TryGetElementType(context.ObjectType ?? value.GetType(), out var element))
        {
            return;
        }

        // Cursor pagination is the one place JSON wins on completeness — a CSV body is a single
        // rectangle and a next cursor is metadata about it, so it rides out in the headers where
        // a scripted consumer expects it and can never be mistaken for a row.
        IEnumerable rows;
        string? nextCursor;
        if (value is ICursorPage page)
        {
            rows = page.Rows;
            nextCursor = page.NextCursor;
        }
        else
        {
            rows = (IEnumerable)value;
            nextCursor = null;
        }

        // Every header is set before the first body write. Once the writer flushes, the response
        // has started and headers can no longer change.
        var response = httpContext.Response;
        // An attachment named after the resource the request addresses.
        response.Headers.ContentDisposition = $"attachment; filename=\"{ResourceName(httpContext.Request.Path)}.csv\"";
        // A null or empty next cursor sets neither continuation header.
        if (!string.IsNullOrEmpty(nextCursor))
        {
            response.Headers[NextCursorHeader] = nextCursor;
            response.Headers.Link = $"<{CsvOutputFormatter.NextPageUrl(httpContext.Request, nextCursor)}>; rel=\"next\"";
        }

        // RequestServices may be null outside a full pipeline, and then the Web defaults apply.
        // CsvProjector derives its own copy from either.
        var options = httpContext.RequestServices?.GetService(typeof(IOptions<JsonOptions>)) is IOptions<JsonOptions> json
            ? json.Value.JsonSerializerOptions
            : WebDefaults;

        await using var writer = context.WriterFactory(response.Body, selectedEncoding);
        CsvProjector.Write(writer, element, rows, options);
        await writer.FlushAsync();
    }

    /// <summary>
    /// The last non-empty path segment, stripped to Windows-safe characters. A resource that is
    /// not ASCII is rare on a JSON API, but the disposition is a header and has to stay ASCII —
    /// so rather than UTF-8-encode (RFC 6266) the result is filtered, and an empty result falls
    /// back to a neutral name rather than an invalid <c>.csv</c>.
    /// </summary>
    internal static string ResourceName(PathString path)
    {
        // "/api/v1/Work-Orders/" gives "work-orders". "/" gives "export", and so does a last
        // segment with no ASCII letters or digits.
        var segments = (path.Value ?? string.Empty).TrimEnd('/').Split('/');
        var last = segments.LastOrDefault() ?? string.Empty;

        var name = new string([.. last.ToLowerInvariant().Where(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')]);
        return name.Length > 0 ? name : "export";
    }

    /// <summary>
    /// The next URL for a cursor page: the current request with its <c>after</c> parameter
    /// replaced, every other parameter — the filters the caller already applied — left exactly
    /// as they arrived. Absolute, because a <c>Link</c> header is resolved against nothing.
    /// </summary>
    internal static string NextPageUrl(HttpRequest request, string cursor)
    {
        // With "?status=open&after=abc" and cursor "def" this gives "?status=open&after=def". A
        // missing "after" is added, and repeated parameters keep all their values.
        var query = QueryHelpers.ParseQuery(request.QueryString.Value);
        query[AfterParameter] = cursor;
        return UriHelper.BuildAbsolute(
            request.Scheme,
            request.Host,
            request.PathBase,
            request.Path,
            QueryString.Create(query));
    }
}
