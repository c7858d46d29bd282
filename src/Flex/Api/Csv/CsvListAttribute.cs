using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Flex.Api.Csv;

/// <summary>
/// Declares an action CSV-capable for the OpenAPI document and, when the request opts in,
/// renders it as CSV.
///
/// With this attribute the action advertises <c>text/csv</c> next to <c>application/json</c>.
///
/// A request carrying <c>?format=csv</c> has its result narrowed to <c>text/csv</c>, but only
/// when the result is a list shape the CSV formatter can write; any other result (an anonymous
/// envelope, a scalar) keeps its JSON negotiation untouched.
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
public sealed class CsvListAttribute : ProducesAttribute
{
    /// <summary>
    /// Query keys match case-insensitively. A repeated "format=csv&amp;format=csv" reads as
    /// "csv,csv", so it answers JSON.
    /// </summary>
    public const string FormatParameter = "format";

    public CsvListAttribute()
        : base("application/json", CsvOutputFormatter.MediaType)
    {
    }

    public override void OnResultExecuting(Microsoft.AspNetCore.Mvc.Filters.ResultExecutingContext context)
    {
        // The base call sets both declared media types on the result, so it must run before the
        // narrowing below.
        base.OnResultExecuting(context);

        // Only an object result with a non-null value can be narrowed. Every other result passes
        // through unchanged.
        if (context.Result is not ObjectResult { Value: { } value } result)
        {
            return;
        }

        if (!WantsCsv(context.HttpContext.Request))
        {
            // JSON was negotiated: leave the declared types alone so the JSON formatter that
            // is about to write the response sees exactly what it always did.
            return;
        }

        // Only when the formatter can honour it either: a collection of records, declared
        // typed, or a paged envelope around one. Any other shape keeps the JSON negotiation.
        if (!CsvProjector.TryGetElementType(result.DeclaredType ?? value.GetType(), out _))
        {
            return;
        }

        // Clearing first drops the application/json that the base call just set, which leaves
        // text/csv as the only type a formatter can be picked for.
        result.ContentTypes.Clear();
        result.ContentTypes.Add(CsvOutputFormatter.MediaType);
    }

    /// <summary>
    /// The <c>?format=csv</c> escape hatch. Case-insensitive, and anything other than
    /// <c>format=csv</c> is JSON — the parameter asks for a representation, it never
    /// announces one.
    /// </summary>
    public static bool WantsCsv(HttpRequest request)
        => request.Query.TryGetValue(FormatParameter, out var format)
        && string.Equals(format.ToString(), CsvOutputFormatter.FormatName, StringComparison.OrdinalIgnoreCase);
}
