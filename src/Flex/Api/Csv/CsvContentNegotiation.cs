using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;

namespace Flex.Api.Csv;

public static class CsvContentNegotiation
{
    public const string JsonMediaType = "application/json";

    /// <summary>
    /// The media type the CSV-capable read endpoints should render for this request. The
    /// <c>?format=csv</c> parameter decides first — it needs no media type at all and is the
    /// natural affordance for "download me a file" — and otherwise the client's <c>Accept</c>
    /// header is honoured.
    ///
    /// A missing header, or a <c>*/*</c> anywhere in it, answers with JSON. Otherwise the
    /// accepted types are read in descending quality order (an unstated quality counts as 1, a
    /// quality of 0 is skipped), and the first one that covers CSV or JSON wins. JSON is the
    /// fallback because it is the default representation everywhere else.
    /// </summary>
    public static string NegotiatedMediaType(HttpRequest request)
    {
        // The query flag overrides whatever the Accept header says.
        if (CsvListAttribute.WantsCsv(request))
        {
            return CsvOutputFormatter.MediaType;
        }

        if (!MediaTypeHeaderValue.TryParseList(request.Headers.Accept, out var accepted) || accepted.Count == 0)
        {
            return JsonMediaType;
        }

        if (accepted.Any(type => type.MatchesAllTypes))
        {
            return JsonMediaType;
        }

        foreach (var type in accepted.Where(type => type.Quality is null or > 0).OrderByDescending(type => type.Quality ?? 1))
        {
            if (Csv.IsSubsetOf(type))
            {
                return CsvOutputFormatter.MediaType;
            }

            if (Json.IsSubsetOf(type))
            {
                return JsonMediaType;
            }
        }

        return JsonMediaType;
    }

    static readonly MediaTypeHeaderValue Csv = MediaTypeHeaderValue.Parse(CsvOutputFormatter.MediaType);
    static readonly MediaTypeHeaderValue Json = MediaTypeHeaderValue.Parse("application/json");
}
