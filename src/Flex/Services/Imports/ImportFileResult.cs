namespace Flex.Services.Imports;

/// <summary>
/// One file read for import: either the CSV text it carries, or a reason
/// there is none.
/// </summary>
public sealed class ImportFileResult
{
    public string? CsvContent { get; init; }
    public List<string> Errors { get; init; } = new();
    public List<string> Notes { get; init; } = new();
    public bool WasExcel { get; init; }
    /// <summary>
    /// Content that is present but empty still counts as success, as long as there are no errors.
    /// </summary>
    public bool Success => Errors.Count == 0 && CsvContent != null;
}
