using Microsoft.AspNetCore.Mvc;

namespace Flex.Api.Csv;

public static class CsvMvcOptionsExtensions
{
    /// <summary>
    /// Registers the CSV output formatter alongside the default JSON one.
    ///
    /// Additive on purpose: JSON is the first formatter and so remains the default for any
    /// request that does not ask for CSV, which means <c>Accept: application/json</c> and a
    /// missing <c>Accept</c> header both still answer exactly as they did before this formatter
    /// existed.
    /// </summary>
    public static MvcOptions AddCsvListFormat(this MvcOptions options)
    {
        // Add appends after the formatters already registered, so the JSON formatter keeps its
        // place ahead of this one.
        options.OutputFormatters.Add(new CsvOutputFormatter());
        return options;
    }
}
