using System.Data;
using System.Globalization;
using System.Text;
using ExcelDataReader;

namespace Flex.Services.Imports;

/// <summary>
/// Turns an uploaded file into the normalized CSV the import pipeline understands.
///
/// A workbook (.xlsx) is converted in memory into CSV text (values of the first sheet only);
/// a text upload is read as CSV. Either way the text then goes through <see cref="NormalizeCsv"/>,
/// which picks the header row, drops blank columns and renames repeated headers.
///
/// Rejects empty or oversized files, the legacy binary .xls format, unknown extensions and
/// tab-delimited text. Pure logic - no UI or database dependencies.
/// </summary>
public static class ImportFileReader
{
    /// <summary>The value for a file input's <c>accept</c> attribute.</summary>
    public const string AcceptAttribute = ".csv,.xlsx,text/csv,application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

    /// <summary>The upload size limit.</summary>
    public const int MaxUploadBytes = 25 * 1024 * 1024;

    /// <summary>The matching request size limit: the upload limit plus headroom for the request envelope around the file.</summary>
    public const int MaxUploadRequestBytes = MaxUploadBytes + (1024 * 1024);

    /// <summary>Hard stops for an uploaded workbook.</summary>
    public const int MaxXlsxRows = 100000;
    public const int MaxXlsxColumns = 500;

    /// <summary>
    /// Total uncompressed size of all zip entries allowed for one workbook. A workbook under <see cref="MaxUploadBytes"/>
    /// could otherwise expand into a large amount of memory.
    /// </summary>
    public const long MaxXlsxUncompressedBytes = 100L * 1024 * 1024;

    /// <summary>Ratio guardrail against a tiny compressed zip entry that expands wildly.</summary>
    public const long MaxXlsxEntryCompressionRatio = 200;

    /// <summary>A .xlsx file is a zip archive, so it begins with the zip local-file-header signature.</summary>
    private static readonly byte[] ZipMagic = [0x50, 0x4B, 0x03, 0x04];

    /// <summary>The legacy binary .xls container, which the spreadsheet engine here cannot open.</summary>
    private static readonly byte[] OleMagic = [0xD0, 0xCF, 0x11, 0xE0];

    static ImportFileReader()
    {
        // Register the full code-page provider once so encodings beyond the .NET defaults are available.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>True when the bytes carry the zip signature, i.e. they are a spreadsheet and not text.</summary>
    public static bool LooksLikeXlsx(ReadOnlySpan<byte> bytes) => bytes.Length >= 4 && bytes[..4].SequenceEqual(ZipMagic);

    /// <summary>
    /// Buffers an upload and routes it through <see cref="Read"/>, refusing - <b>without reading any
    /// more of the stream</b> - the moment it passes <see cref="MaxUploadBytes"/>.
    /// </summary>
    public static async Task<ImportFileResult> ReadAsync(Stream stream, string fileName, CancellationToken ct = default)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(new Memory<byte>(chunk, 0, chunk.Length), ct)) > 0)
        {
            // This check runs before the write, so a file of exactly MaxUploadBytes is accepted
            // and one byte more is refused. The rest of the stream is left unread.
            if (buffer.Length + read > MaxUploadBytes) return Fail(TooLargeMessage);
            buffer.Write(chunk, 0, read);
        }
        // Read repeats the empty and size checks, so an empty stream comes back as "The file is
        // empty."
        return Read(buffer.ToArray(), fileName);
    }

    /// <summary>
    /// Reads an uploaded file and normalizes it to the CSV the import pipeline expects.
    /// Errors come back on <see cref="ImportFileResult.Errors"/> ready to render in the wizard;
    /// non-blocking observations (a title row skipped, blank columns ignored) come back on
    /// <see cref="ImportFileResult.Notes"/>.
    /// </summary>
    public static ImportFileResult Read(byte[] bytes, string fileName)
    {
        if (bytes == null || bytes.Length == 0)
        {
            return Fail("The file is empty.");
        }
        // Read is public and takes bytes directly, so the limit is enforced here as well as while
        // streaming.
        if (bytes.Length > MaxUploadBytes)
        {
            return Fail(TooLargeMessage);
        }

        // A null file name yields an empty extension, which the check below accepts as text.
        var extension = Path.GetExtension(fileName ?? "").ToLowerInvariant();

        // Content sniffing beats the file name: a workbook may be uploaded under any extension.
        string raw;
        // Sniffing comes first, so a workbook renamed to .csv or .txt is still read as a workbook.
        // The extension checks below only ever see non-zip content.
        if (LooksLikeXlsx(bytes))
        {
            try
            {
                raw = XlsxToCsv(bytes);
            }
            catch (ImportFileLimitException ex)
            {
                // Limit messages are already worded for the user, so they pass through. Any other
                // failure, including content the zip reader rejects, gets the generic message.
                return Fail(ex.Message);
            }
            catch (Exception)
            {
                return Fail("The file looks like an Excel workbook but could not be read. Open it in Excel and save it again as .xlsx or CSV.");
            }
            // Workbook output still goes through NormalizeCsv, so header detection, column
            // dropping and renaming work the same way as for an uploaded CSV.
            var fromWorkbook = NormalizeCsv(raw);
            return new ImportFileResult
            {
                CsvContent = fromWorkbook.CsvContent,
                Errors = fromWorkbook.Errors,
                Notes = fromWorkbook.Notes,
                WasExcel = true
            };
        }

        var isOlderExcel = bytes.Length >= 4 && bytes.AsSpan(0, 4).SequenceEqual(OleMagic);
        // Either the legacy signature or the .xls extension is enough, so a text file named .xls
        // is refused too.
        if (isOlderExcel || extension == ".xls")
        {
            return Fail("Old Excel 97-2003 (.xls) files are not supported. Open the file in Excel and save it as .xlsx or CSV.");
        }
        // An empty extension is allowed, so an upload with no extension is still parsed as CSV.
        if (extension is not ".csv" and not ".txt" and not "")
        {
            return Fail("Please upload a CSV or Excel (.xlsx) file.");
        }

        // UTF-8 unless the file starts with a byte order mark naming another Unicode encoding.
        using var reader = new StreamReader(new MemoryStream(bytes), Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        // Bytes that are not valid UTF-8 decode to replacement characters instead of failing.
        raw = reader.ReadToEnd();
        return NormalizeCsv(raw);
    }

    private static ImportFileResult Fail(string message) => new ImportFileResult { Errors = [message] };

    /// <summary>
    /// With the current limit this reads "the limit is 25 MB". The integer division drops any
    /// fraction of a megabyte.
    /// </summary>
    public static string TooLargeMessage => $"The file is too large to import (the limit is {MaxUploadBytes / (1024 * 1024)} MB). Split it into smaller files and import them one at a time.";

    /// <summary>
    /// The rows of the workbook's first sheet as CSV text: cell values only, formatted by <see cref="FormatCell"/>.
    /// </summary>
    public static string XlsxToCsv(byte[] bytes)
    {
        // Check the zip container BEFORE the spreadsheet engine decompresses anything: a workbook is
        // small as uploaded, but a highly compressed entry can expand into hundreds of megabytes.
        CheckArchiveLimits(bytes);

        using var stream = new MemoryStream(bytes);
        using var excelReader = ExcelReaderFactory.CreateOpenXmlReader(stream);

        var rows = new List<List<string>>();
        // Read walks the rows of the first sheet only; later sheets are never reached.
        while (excelReader.Read())
        {
            // The cap is checked before adding, so exactly MaxXlsxRows rows pass and one more
            // throws. Blank rows count toward the cap.
            if (rows.Count >= MaxXlsxRows)
            {
                throw new ImportFileLimitException($"The worksheet has more than {MaxXlsxRows:N0} rows. Split it into smaller files and import them one at a time.");
            }

            var fieldCount = excelReader.FieldCount;
            if (fieldCount > MaxXlsxColumns)
            {
                throw new ImportFileLimitException($"The worksheet has more than {MaxXlsxColumns} columns. Delete the unused columns (or copy just the data you need into a new workbook) and try again.");
            }

            // Every row gets fieldCount cells, with empty ones as "". Widths therefore match
            // before NormalizeCsv drops blank columns.
            var cells = new List<string>(fieldCount);
            for (var i = 0; i < fieldCount; i++) cells.Add(FormatCell(excelReader.GetValue(i)));
            rows.Add(cells);
        }
        // NormalizeCsv parses this text again, so it must use the quoting that ParseRecords reads.
        return WriteCsv(rows);
    }

    /// <summary>
    /// Walks the zip central directory without extracting anything and enforces the workbook-size
    /// hard stops.
    /// </summary>
    internal static void CheckArchiveLimits(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes, writable: false);
        // Read mode loads the central directory. Content that is not a valid zip throws here, and
        // Read reports it as an unreadable workbook.
        using var zip = new System.IO.Compression.ZipArchive(stream, System.IO.Compression.ZipArchiveMode.Read);
        // Entry.Length is the declared uncompressed size from the central directory.
        long totalDeclared = 0;
        foreach (var entry in zip.Entries)
        {
            // These are the sizes the archive declares, summed across entries. The entry that
            // takes the running total past the limit is the one that fails; a total of exactly the
            // limit passes.
            totalDeclared += entry.Length;
            if (totalDeclared > MaxXlsxUncompressedBytes)
            {
                throw new ImportFileLimitException($"The workbook is too large to import (over {MaxXlsxUncompressedBytes / (1024 * 1024)} MB once unpacked). Split it into smaller files, or save it as CSV, and try again.");
            }
            // An extreme expansion ratio on an entry over 1 MB signals a decompression bomb.
            if (entry.Length > 1 * 1024 * 1024 && entry.Length / Math.Max(entry.CompressedLength, 1) > MaxXlsxEntryCompressionRatio)
            {
                throw new ImportFileLimitException("The workbook could not be imported because part of it is abnormally compressed. Open it in Excel, save it again as .xlsx or CSV, and try again.");
            }
        }
    }

    /// <summary>
    /// One workbook cell as import text. Numbers use invariant, culture-neutral formatting
    /// ("12.5", never "12,5") so a comma can never masquerade as the CSV field separator.
    /// </summary>
    internal static string FormatCell(object? value) => value switch
    {
        null or DBNull => "",
        string s => s,
        DateTime d => d.TimeOfDay == TimeSpan.Zero
            ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        TimeSpan t => string.Create(CultureInfo.InvariantCulture, $"{(t < TimeSpan.Zero ? "-" : "")}{(long)Math.Abs(t.TotalHours):00}:{Math.Abs(t.Minutes):00}:{Math.Abs(t.Seconds):00}"),
        bool b => b ? "TRUE" : "FALSE",
        double d => FormatNumber(d),
        float f => FormatNumber(f),
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? ""
    };

    private static string FormatNumber(double d)
    {
        // NaN and infinities have no decimal form, so they become empty cells.
        if (double.IsNaN(d) || double.IsInfinity(d)) return "";
        // Rounded to 15 significant digits, the most a double reliably holds. The round trip
        // through decimal removes exponent notation ("1E-05" -> "0.00001").
        var text = d.ToString("G15", CultureInfo.InvariantCulture);
        // For example, 0.1 + 0.2 prints as "0.3" under G15, and 1E+20 becomes
        // "100000000000000000000". A value outside decimal's range fails TryParse and keeps its
        // G15 text, exponent included.
        return decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var asDecimal)
            ? asDecimal.ToString(CultureInfo.InvariantCulture)
            : text;
    }

    /// <summary>
    /// Parses CSV text into records of fields in one pass, including line terminators inside
    /// quoted fields (RFC 4180). Doubled quotes inside a quoted field produce a literal quote;
    /// all three terminator styles (CRLF, CR, LF) split records. A BOM is stripped.
    /// </summary>
    public static List<List<string>> ParseRecords(string text)
    {
        return ParseRecords(text, out _);
    }

    /// <summary>
    /// As <see cref="ParseRecords(string)"/>; <paramref name="unterminatedQuote"/> reports a quote
    /// that opens a field but never closes it.
    /// </summary>
    public static List<List<string>> ParseRecords(string? text, out bool unterminatedQuote)
    {
        unterminatedQuote = false;
        var records = new List<List<string>>();
        if (string.IsNullOrEmpty(text)) return records;
        // Only a quote at the START of a field opens a quoted section; a quote later in a field
        // (an inch mark, 5" monitor) is plain text.
        var current = new List<string>();
        var field = new StringBuilder();
        bool inQuotes = false, hasRecordData = false;
        // Text can arrive here without passing through a StreamReader, so a leading BOM is removed
        // here too. Only the first character is checked.
        if (text[0] == '\uFEFF') text = text[1..];
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (inQuotes)
            {
                if (c == '"')
                {
                    // Inside quotes, a doubled quote yields one literal quote, and the second
                    // quote is skipped.
                    if (i + 1 < text.Length && text[i + 1] == '"')
                    {
                        field.Append('"');
                        i++;
                    }
                    else
                    {
                        // Characters after the closing quote and before the next comma are
                        // appended as plain text, so "ab"cd reads as abcd.
                        inQuotes = false;
                    }
                }
                else
                {
                    field.Append(c);
                }
                continue;
            }
            switch (c)
            {
                case '"':
                    // An opening quote is accepted only after whitespace or nothing. The
                    // whitespace is discarded, so   "x" reads as x.
                    if (field.Length == 0 || string.IsNullOrWhiteSpace(field.ToString()))
                    {
                        field.Clear(); // Leading whitespace before an opening quote is not field content.
                        inQuotes = true;
                    }
                    else
                    {
                        field.Append(c); // A quote mid-field is literal text.
                    }
                    // This is set even for an empty quoted field, so a trailing "" with no newline
                    // after it still produces a record.
                    hasRecordData = true;
                    break;
                case ',':
                    current.Add(field.ToString());
                    field.Clear();
                    hasRecordData = true;
                    break;
                case '\r':
                case '\n':
                    // CRLF is consumed as one terminator; a lone CR or LF also ends the record.
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    current.Add(field.ToString());
                    field.Clear();
                    // A blank line becomes a record with one empty field, which is the shape
                    // NormalizeCsv checks for to recognise a plain empty line.
                    records.Add(current);
                    current = [];
                    hasRecordData = false;
                    break;
                default:
                    field.Append(c);
                    hasRecordData = true;
                    break;
            }
        }
        unterminatedQuote = inQuotes;
        // This flushes a final record that has no terminator. Text ending in a newline adds no
        // extra empty record, while "a," still yields two fields.
        if (hasRecordData || field.Length > 0 || current.Count > 0)
        {
            current.Add(field.ToString());
            records.Add(current);
        }
        return records;
    }

    /// <summary>Writes rows as CSV text with CRLF line endings, quoting fields the way <see cref="ParseRecords(string)"/> reads them back.</summary>
    public static string WriteCsv(IEnumerable<IReadOnlyList<string>> rows)
    {
        var sb = new StringBuilder();
        foreach (var row in rows)
        {
            for (var i = 0; i < row.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(Quote(row[i]));
            }
            // Every row, including the last, ends with CRLF; an empty row list gives "".
            sb.Append("\r\n");
        }
        return sb.ToString();
    }

    private static string WriteCsv(List<List<string>> rows) => WriteCsv(rows.Cast<IReadOnlyList<string>>());

    internal static string Quote(string? value)
    {
        value ??= "";
        // Only commas, quotes and line breaks force quoting. Leading and trailing spaces are
        // written bare, and ParseRecords keeps them because it never trims.
        return value.IndexOfAny([',', '"', '\r', '\n']) >= 0
            ? $"\"{value.Replace("\"", "\"\"")}\""
            : value;
    }

    /// <summary>
    /// Cleans an import file so the wizard's CSV pipeline reads exactly the columns that exist:
    ///
    /// - Records are parsed across newlines inside quoted fields (RFC 4180); a quote that is never
    ///   closed fails the file.
    /// - Entirely blank rows are dropped.
    /// - Tab-separated content is rejected.
    /// - The header row is chosen by <see cref="FindHeaderRow"/>, so title rows above the real
    ///   header are skipped; the skip is reported as a note.
    /// - A data row with non-empty values beyond the header's width fails the file.
    /// - Header cells are trimmed and flattened to one line. A blank header over an empty column
    ///   drops the column; a blank header over data becomes "Column N".
    /// - A header that occurs more than once is renamed "Name (2)", "Name (3)", ...
    /// - Line breaks inside data cells are replaced with spaces.
    ///
    /// When nothing had to change the original text is returned as it was.
    /// </summary>
    public static ImportFileResult NormalizeCsv(string csvText)
    {
        if (string.IsNullOrWhiteSpace(csvText)) return Fail("The file is empty.");

        var records = ParseRecords(csvText, out var unterminatedQuote);
        if (unterminatedQuote)
        {
            return Fail("The file has a quote (\") that is never closed, so its rows cannot be read reliably. Check for a stray quote character and save the file again.");
        }
        var changed = false;
        var gaps = new List<string>();
        var significant = new List<(int Line, List<string> Cells)>();
        for (var r = 0; r < records.Count; r++)
        {
            if (records[r].All(string.IsNullOrWhiteSpace))
            {
                // Dropping a blank row changes the text, except for a plain empty line after data has started.
                if (significant.Count == 0 || records[r].Count != 1 || records[r][0].Length != 0) changed = true;
                continue;
            }
            // Line is the 1-based record number and counts blank records. A quoted cell spanning
            // lines makes it differ from the line number an editor shows.
            significant.Add((r + 1, records[r]));
        }
        if (significant.Count == 0) return Fail("The file is empty.");
        // The file is rejected when at least half the rows are a single field containing a tab;
        // with 10 rows, 5 such rows are enough.
        if (significant.Count(r => r.Cells.Count == 1 && r.Cells[0].Contains('\t')) * 2 >= significant.Count)
        {
            return Fail("This file looks tab-delimited. Please save it as a comma-separated CSV or as an Excel (.xlsx) workbook.");
        }

        // Only non-blank rows are considered, so headerIndex counts skipped title rows, not blank
        // lines.
        var headerIndex = FindHeaderRow(significant.Select(r => r.Cells).ToList());
        var headerRaw = significant[headerIndex].Cells;
        if (headerIndex > 0)
        {
            changed = true; // A title/banner row above the header was dropped from the imported file.
            gaps.Add($"Skipped {headerIndex} title row{(headerIndex == 1 ? "" : "s")} above the header row.");
        }

        var body = significant.Skip(headerIndex + 1).ToList();
        if (body.Count == 0) return Fail("The file must contain a header row and at least one data row.");

        // A data row with more values than the header has columns is rejected, with the
        // offending row numbers (1-based within the file). Surplus cells that are all empty
        // (trailing commas) are tolerated.
        var overlong = body.Where(r => r.Cells.Skip(headerRaw.Count).Any(c => !string.IsNullOrWhiteSpace(c)))
            .Select(r => r.Line).ToList();
        // Width is measured against the raw header, including blank header columns that are
        // dropped later.
        if (overlong.Count > 0)
        {
            // At most ten row numbers are listed; 13 offending rows show the first ten and "(and 3
            // more)".
            var shown = string.Join(", ", overlong.Take(10)) + (overlong.Count > 10 ? $" (and {overlong.Count - 10} more)" : "");
            return Fail($"Some rows have more values than the header row has columns (rows {shown}). This usually means a value contains a comma but is not wrapped in quotes.");
        }

        var keep = new List<int>();
        var cleanHeader = new List<string>();
        // Names are compared case-insensitively, so "Name" and "name" collide and the second one
        // becomes "name (2)".
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var blankRenamedNotes = new List<string>();
        var dropped = 0;
        for (var c = 0; c < headerRaw.Count; c++)
        {
            var name = headerRaw[c].Trim();
            if (name.Length == 0)
            {
                // Only the data rows are checked. A blank header over a column that is empty in
                // every data row is dropped.
                var hasData = body.Any(r => c < r.Cells.Count && !string.IsNullOrWhiteSpace(r.Cells[c]));
                if (!hasData)
                {
                    dropped++;
                    changed = true;
                    continue;
                }
                // Header blank but data present: name the column so its data is not lost.
                name = $"Column {c + 1}";
                // N is the 1-based position in the raw header, counted before any blank columns
                // are dropped.
                changed = true;
                blankRenamedNotes.Add($"blank header in column {c + 1} named \"{name}\"");
            }
            else if (name != headerRaw[c] || name.Contains('\n') || name.Contains('\r'))
            {
                // Trimming or a line break in a header forces a rewrite; the flattening itself
                // happens just below.
                changed = true;
            }
            // Flattening runs before the duplicate check, so "A\nB" and "A B" count as the same
            // header.
            name = FlattenLineBreaks(name); // Headers are always single-line.
            if (!seen.Add(name))
            {
                // Make every occurrence unique: "Name", "Name (2)", "Name (3)" in the order they
                // appear, skipping a generated name that would itself collide.
                var baseName = name;
                // Generated names are checked too. Headers Name, Name (2), Name give the third one
                // "Name (3)", because "Name (2)" is already taken.
                var copy = 2;
                while (!seen.Add(name = $"{baseName} ({copy})")) copy++;
                changed = true;
                blankRenamedNotes.Add($"repeated \"{baseName}\" renamed to \"{name}\"");
            }
            // keep holds the raw column indexes in order and is used below to pick cells from each
            // data row.
            keep.Add(c);
            cleanHeader.Add(name);
        }
        if (dropped > 0) gaps.Add($"Ignored {dropped} empty column{(dropped == 1 ? "" : "s")}.");
        if (blankRenamedNotes.Count > 0)
        {
            gaps.Add("Column headers adjusted: " + string.Join("; ", blankRenamedNotes) + ".");
        }

        var rows = new List<IReadOnlyList<string>> { cleanHeader };
        var lineBreaksFlattened = false;
        foreach (var (_, cells) in body)
        {
            // Short rows are padded with "" and surplus empty cells are dropped, so any width
            // mismatch forces a rewrite.
            if (cells.Count != headerRaw.Count) changed = true;
            var kept = new List<string>(keep.Count);
            foreach (var i in keep)
            {
                // Line breaks inside a cell are flattened to single spaces.
                var raw = i < cells.Count ? cells[i] : "";
                if (raw.IndexOf('\n') >= 0 || raw.IndexOf('\r') >= 0)
                {
                    raw = FlattenLineBreaks(raw);
                    lineBreaksFlattened = true;
                }
                kept.Add(raw);
            }
            rows.Add(kept);
        }
        if (lineBreaksFlattened)
        {
            changed = true;
            gaps.Add("Line breaks inside cells were replaced with spaces.");
        }

        // When nothing changed, the original text is returned character for character, with its
        // own line endings and quoting. Any change rewrites everything with CRLF. Notes are only
        // ever added alongside a change.
        return new ImportFileResult { CsvContent = changed ? WriteCsv(rows) : csvText, Notes = gaps };
    }

    /// <summary>
    /// Index of the row to treat as the header: the first row whose filled cell count is more
    /// than half that of the fullest row (and at least two when the fullest row has two or more),
    /// so sparse title or banner rows above the real header are passed over.
    /// </summary>
    public static int FindHeaderRow(IReadOnlyList<IReadOnlyList<string>> rows)
    {
        var maxWidth = rows.Count == 0 ? 0 : rows.Max(GetFilledCellCount);
        // A fullest row of 6 needs 4 filled cells, 3 needs 2, and 1 needs 1. When no cell is
        // filled (0 needs 1), nothing qualifies and row 0 is returned.
        var minWidth = Math.Max(Math.Min(2, maxWidth), (maxWidth / 2) + 1);
        for (var i = 0; i < rows.Count; i++)
        {
            if (GetFilledCellCount(rows[i]) >= minWidth) return i;
        }
        // This is also the result for an empty list.
        return 0;
    }

    private static int FindHeaderRow(List<List<string>> rows) => FindHeaderRow(rows.Cast<IReadOnlyList<string>>().ToList());

    /// <summary>
    /// Collapses a value to one line: CRLF/CR/LF split it, the pieces are trimmed, empty pieces
    /// dropped and the rest rejoined with a space ("a\r\nb" -> "a b").
    /// </summary>
    private static string FlattenLineBreaks(string value) =>
        string.Join(" ", value.Split(["\r\n", "\n", "\r"], StringSplitOptions.None)
            .Select(p => p.Trim()).Where(p => p.Length > 0));

    /// <summary>How many cells of a row carry data.</summary>
    internal static int GetFilledCellCount(IReadOnlyList<string> r) => r.Count(c => !string.IsNullOrWhiteSpace(c));

    /// <summary>Raised for workbook hard stops (row/column/size caps).</summary>
    public sealed class ImportFileLimitException(string message) : Exception(message);
}
