/*
 * Packages one organization's data as a zip archive written to a caller's stream. WriteZipAsync
 * first asks Plan to turn the EF model and the tenant query filters into a list of table plans and
 * a list of skipped tables. For each plan, the rows are streamed twice through a query built by
 * reflection (Rows, then QueryTyped): once into a JSON entry and once into a CSV entry. Attachment
 * files, the manifest, the data dictionary and the README are then added in that order. Each
 * entry's stream is closed before the next entry is created, and every query runs on the one
 * shared DbContext, one after another.
 */
using System.Globalization;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Flex.Attachments;
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Flex.Services;

/// <summary>
/// Builds a zip with one JSON and one CSV file per table that holds organization data, a manifest,
/// the data dictionary and a README, so the package is self-describing.
///
/// The plan is read off the EF model rather than hand-maintained: a table comes out scoped to an
/// organization exactly when the tenant query filter scopes it (the organization's own row is matched
/// by its Id). Tables that no filter reaches are skipped and listed in the manifest. Tables that are
/// deliberately left out are listed, and why, in <see cref="ExcludedTables"/>; the columns in
/// <see cref="ExcludedColumns"/> stay out of an otherwise-exported table's SELECT and are listed per
/// table in the manifest.
/// </summary>
public sealed class OrganizationExportService : IOrganizationExportService
{
    /// <summary>
    /// Written into manifest.json as formatVersion, so readers of an export can tell which layout
    /// they are reading.
    /// </summary>
    public const int FormatVersion = 1;

    /// <summary>
    /// Copied unchanged into README.txt. The text stays the same whether or not an attachment
    /// reader is configured; the manifest's "files" note is what reflects the actual case.
    /// </summary>
    private const string Readme = """
        Flex organization export
        ========================

        Everything your organization has in Flex, one table per file:

          json/<Table>.json   the rows as a JSON array of objects (column name -> value)
          csv/<Table>.csv     the same rows as CSV (UTF-8, header row, RFC 4180 quoting)
          manifest.json       row counts, how each table was scoped to your organization,
                              and what was deliberately left out
          data-dictionary.json  every table and column: type, nullable, max length, which
                              table.column it points at, enum value names, a description
                              (also published at https://fieldwork.example/data-dictionary)

        Conventions
        - Ids: every row has its numeric Id and a SyncId (a GUID that stays the same across
          devices). Columns ending in Id / SyncId point at rows in other tables.
        - Times are ISO-8601. Columns named *Utc and CreatedAt/UpdatedAt are UTC.
        - Enums are written by name (e.g. Status = Delivered).
        - Soft-deleted rows are included; IsDeleted = true marks them.
        - Left out on purpose: passwords, sign-in and API credentials, payment-processor
          tokens, webhook secrets, request logs. See manifest.json.
        - Photos and signatures: files under attachments/<SyncId>.<ext> when available; see manifest.json "files".

        The same data is available live through the API: https://app.fieldwork.example/docs

        """;

    /// <summary>
    /// Source of both the EF model used for planning and every query. Rows are only read one query
    /// at a time, which keeps this single context free of overlapping operations.
    /// </summary>
    private readonly ApplicationDbContext _db;
    /// <summary>
    /// When this is null, no attachments/ entries are written and the manifest tells the reader to
    /// fetch the files through the API instead.
    /// </summary>
    private readonly IExportAttachmentReader? _attachments;

    public OrganizationExportService(ApplicationDbContext db, IExportAttachmentReader? attachments = null)
    {
        _db = db;
        _attachments = attachments;
    }

    public async Task<OrganizationExportSummary> WriteZipAsync(
        int organizationId, Stream output, CancellationToken ct = default)
    {
        // A null stream throws here, before any planning or database work is done.
        ArgumentNullException.ThrowIfNull(output);

        // The real organization id is built into every plan's filter at this point. DescribeTables
        // passes 0 instead and uses only the table and column lists.
        var (plans, skipped) = Plan(_db.Model, organizationId);
        // One entry per exported table, in plan order. It feeds both the manifest's table list and
        // the returned summary.
        var counts = new List<(string Table, long Rows, string[] Columns, string ScopedBy)>();
        long total = 0;

        // leaveOpen keeps the caller's stream usable after the archive is disposed. Disposing the
        // archive at the end of this block is what finishes the zip, so the output is complete
        // only once the block has been left.
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var plan in plans)
            {
                // The JSON and CSV passes each run their own query. The row count reported in the
                // manifest comes from the JSON pass only.
                var rows = await WriteJsonAsync(zip, plan, organizationId, ct);
                await WriteCsvAsync(zip, plan, organizationId, ct);
                counts.Add((plan.Table, rows, plan.Columns.Select(c => c.Name).ToArray(), plan.ScopedBy));
                total += rows;
            }

            var (attached, attachmentsMissing) = await WriteAttachmentsAsync(zip, organizationId, ct);

            // The note differs depending on whether an attachment reader exists. The "could not be
            // retrieved" clause appears only when at least one file was missing, for example "(12
            // included; 2 could not be retrieved)".
            await WriteManifestAsync(zip, organizationId, counts, skipped,
                _attachments is null
                    ? "Photos and signatures are stored as files, not rows: JobUpdates rows of type Photo/Signature reference them by SyncId; download them from the app or GET /api/sync/attachments/{syncId}."
                    : $"Photos and signatures are included as files under attachments/<SyncId>.<ext> ({attached} included{(attachmentsMissing > 0 ? $"; {attachmentsMissing} could not be retrieved" : string.Empty)}); JobUpdates rows of type Photo/Signature reference them by SyncId.",
                ct);

            await WriteTextAsync(zip, "data-dictionary.json",
                OrganizationDataDictionary.ToJson(OrganizationDataDictionary.Build(_db.Model)), ct);
            await WriteTextAsync(zip, "README.txt", Readme, ct);
        }

        // The summary's table count is the number of exported tables only. Skipped tables are
        // returned by name, and the tables in ExcludedTables do not appear in either list.
        return new OrganizationExportSummary(counts.Count, total, skipped.Select(s => s.Name).ToList());
    }

    /// <summary>The tables and columns the export covers, without touching the database.</summary>
    internal static (List<TablePlan> Tables, List<(string Name, string Reason)> Skipped) DescribeTables(IModel model) =>
        Plan(model, organizationId: 0);

    /// <summary>
    /// The branches are checked in order, and the first match decides each entity type. For
    /// example, an owned type with no key is reported as "owned", not as "keyless". Sorting by
    /// table name, or by CLR name when there is no table, keeps both the zip entries and the
    /// manifest in a stable order.
    /// </summary>
    private static (List<TablePlan> Tables, List<(string Name, string Reason)> Skipped) Plan(IModel model, int organizationId)
    {
        var entityTypes = model.GetEntityTypes().OrderBy(e => e.GetTableName() ?? e.ClrType.Name).ToList();
        // The result is used as a lookup from entity type to a pair: Item1 is the predicate and
        // Item2 is its readable description.
        var filterByEntity = TenantQueryFilters.ForOrganization(entityTypes, organizationId);

        var tables = new List<TablePlan>();
        var skipped = new List<(string, string)>();

        foreach (var entityType in entityTypes)
        {
            // A type mapped to no table falls back to its CLR type name, so it still gets a name
            // for the manifest.
            string table = entityType.GetTableName() ?? entityType.ClrType.Name;

            if (entityType.IsOwned())
            {
                skipped.Add((table, "owned type — exported with its owner's table"));
            }
            else if (entityType.BaseType is not null)
            {
                // A derived type shares its base type's table, so it is listed under its display
                // name; the table name would only repeat the base type's.
                skipped.Add((entityType.DisplayName(), "derived type — its rows are in " + table));
            }
            else if (entityType.HasSharedClrType)
            {
                skipped.Add((table, "shared-type join table — not linked to an organization"));
            }
            else if (entityType.FindPrimaryKey() is null)
            {
                skipped.Add((table, "keyless"));
            }
            else if (ExcludedTables.ContainsKey(table))
            {
                // Listed in the manifest from ExcludedTables.
            }
            else
            {
                // Names are matched case-insensitively against property names, not column names.
                // For AspNetUsers, the "*" entry removes RowVersion and the table entry removes
                // PasswordHash, SecurityStamp and ConcurrencyStamp.
                var excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (ExcludedColumns.TryGetValue("*", out var everyTable)) excluded.UnionWith(everyTable);
                if (ExcludedColumns.TryGetValue(table, out var cols)) excluded.UnionWith(cols);

                // Column order follows GetProperties. The same list drives the query's projection,
                // the JSON keys and the CSV header, which keeps all three aligned.
                var columns = entityType.GetProperties()
                    .Where(p => !excluded.Contains(p.Name))
                    .Select(p => new Column(p.GetColumnName() ?? p.Name, p))
                    .ToList();

                // The Organization type is checked before the tenant filter lookup. Its predicate
                // is therefore built here as e => e.Id == organizationId, whatever filter the
                // lookup might hold for it.
                if (entityType.ClrType == typeof(Organization))
                {
                    var p = Expression.Parameter(entityType.ClrType, "e");
                    var filter = Expression.Lambda(
                        Expression.Equal(Expression.Property(p, nameof(Organization.Id)), Expression.Constant(organizationId)), p);
                    tables.Add(new TablePlan(table, entityType, columns, filter, "e.Id == org"));
                }
                else if (filterByEntity.TryGetValue(entityType, out var scoped))
                {
                    tables.Add(new TablePlan(table, entityType, columns, scoped.Item1, scoped.Item2));
                }
                else
                {
                    // A keyed, non-excluded type that no tenant filter covers ends up here.
                    skipped.Add((table, "not linked to an organization (system-wide or device-local)"));
                }
            }
        }

        return (tables, skipped);
    }

    // ---------------------------------------------------------------------------------------------
    // Reading and writing
    // ---------------------------------------------------------------------------------------------

    private IAsyncEnumerable<object?[]> Rows(TablePlan plan) =>
        (IAsyncEnumerable<object?[]>)QueryGeneric
            .MakeGenericMethod(plan.EntityType.ClrType)
            .Invoke(this, [plan])!;

    /// <summary>
    /// Looked up once. Set&lt;T&gt; needs a compile-time type, so Rows closes this private instance
    /// method over each plan's CLR type at run time.
    /// </summary>
    private static readonly MethodInfo QueryGeneric =
        typeof(OrganizationExportService).GetMethod(nameof(QueryTyped), BindingFlags.Instance | BindingFlags.NonPublic)!;

    // EF.Property(e, "Name") per exported column, boxed and packed into one array per row
    private IAsyncEnumerable<object?[]> QueryTyped<T>(TablePlan plan) where T : class
    {
        // The cast only succeeds when Filter is a lambda over exactly T. Its parameter is reused
        // as the parameter of the projection and ordering lambdas built below.
        var filter = (Expression<Func<T, bool>>)plan.Filter;
        var e = filter.Parameters[0];
        // The generic EF.Property<TProperty>(object, string) is closed per column type. EF
        // translates it to a column reference, so shadow properties can be selected by name too.
        var propertyMethod = typeof(EF).GetMethod(nameof(EF.Property))!;

        // Each value is boxed to object so that all columns fit into one object?[] per row.
        var values = plan.Columns.Select(c =>
            Expression.Convert(
                Expression.Call(propertyMethod.MakeGenericMethod(c.Property.ClrType),
                    e, Expression.Constant(c.Property.Name)),
                typeof(object)));

        var selector = Expression.Lambda<Func<T, object?[]>>(Expression.NewArrayInit(typeof(object), values), e);

        // Order by the key so repeated exports diff cleanly
        var key = plan.EntityType.FindPrimaryKey()!.Properties[0];
        var orderBy = Expression.Lambda<Func<T, object>>(
            Expression.Convert(Expression.Call(propertyMethod.MakeGenericMethod(key.ClrType), e, Expression.Constant(key.Name)), typeof(object)), e);

        // All global query filters are dropped, so the plan's own predicate alone decides which
        // rows come back. Entities are not tracked because they are only read.
        return _db.Set<T>()
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Where(filter)
            .OrderBy(orderBy)
            .Select(selector)
            .AsAsyncEnumerable();
    }

    private async Task<long> WriteJsonAsync(ZipArchive zip, TablePlan plan, int organizationId, CancellationToken ct)
    {
        long count = 0;
        // The entry name comes from the table name, for example json/Jobs.json.
        await using var stream = zip.CreateEntry($"json/{plan.Table}.json", CompressionLevel.Optimal).Open();
        await using var writer = new Utf8JsonWriter(stream, JsonOptions);

        writer.WriteStartArray();
        await foreach (var values in Rows(plan).WithCancellation(ct))
        {
            writer.WriteStartObject();
            for (int i = 0; i < plan.Columns.Count; i++)
            {
                writer.WritePropertyName(plan.Columns[i].Name);
                // values[i] belongs to Columns[i] because the projection was built from that same
                // list in the same order.
                WriteJsonValue(writer, values[i]);
            }
            writer.WriteEndObject();
            count++;

            // Flushing once more than 64 KiB is buffered keeps memory bounded on large tables
            // instead of holding the whole array.
            if (writer.BytesPending > 64 * 1024) await writer.FlushAsync(ct);
        }
        writer.WriteEndArray();
        await writer.FlushAsync(ct);
        return count;
    }

    /// <summary>
    /// Only these CLR types become JSON numbers or booleans. Every other type, including byte,
    /// Guid, enums and dates, is written as a string through Text, so an enum comes out as its
    /// name.
    /// </summary>
    private static void WriteJsonValue(Utf8JsonWriter w, object? value)
    {
        switch (value)
        {
            case null: w.WriteNullValue(); break;
            case bool v: w.WriteBooleanValue(v); break;
            case int v: w.WriteNumberValue(v); break;
            case long v: w.WriteNumberValue(v); break;
            case short v: w.WriteNumberValue(v); break;
            case decimal v: w.WriteNumberValue(v); break;
            case double v: w.WriteNumberValue(v); break;
            case float v: w.WriteNumberValue(v); break;
            default: w.WriteStringValue(Text(value)); break;
        }
    }

    private async Task WriteCsvAsync(ZipArchive zip, TablePlan plan, int organizationId, CancellationToken ct)
    {
        await using var stream = zip.CreateEntry($"csv/{plan.Table}.csv", CompressionLevel.Optimal).Open();
        // The UTF-8 encoder here writes a byte-order mark. A null value becomes an empty field, so
        // a null and an empty string look the same in the CSV.
        await using var writer = new StreamWriter(stream, new UTF8Encoding(true));

        // Header names go through the same quoting as the values.
        await writer.WriteLineAsync(string.Join(",", plan.Columns.Select(c => Csv(c.Name))));
        await foreach (var values in Rows(plan).WithCancellation(ct))
        {
            await writer.WriteLineAsync(string.Join(",",
                values.Select(v => v is null ? string.Empty : Csv(Text(v)))));
        }
    }

    /// <summary>
    /// Serialized from anonymous types, so the lower-case property names here are the manifest's
    /// keys. exportedAtUtc is the time the manifest is written, after the tables and attachments.
    /// ExcludedColumns is listed as is, including its "*" entry.
    /// </summary>
    private static async Task WriteManifestAsync(ZipArchive zip, int organizationId,
        List<(string Table, long Rows, string[] Columns, string ScopedBy)> tables,
        List<(string Name, string Reason)> skipped, string filesNote, CancellationToken ct)
    {
        await using var stream = zip.CreateEntry("manifest.json", CompressionLevel.Optimal).Open();
        await JsonSerializer.SerializeAsync(stream, new
        {
            format = "flex-organization-export",
            formatVersion = FormatVersion,
            organizationId,
            exportedAtUtc = DateTime.UtcNow,
            tables = tables.Select(t => new { table = t.Table, rows = t.Rows, scopedBy = t.ScopedBy, columns = t.Columns }),
            excludedTables = ExcludedTables.Select(kv => new { table = kv.Key, reason = kv.Value }),
            excludedColumns = ExcludedColumns.Select(kv => new { table = kv.Key, columns = kv.Value }),
            skipped = skipped.Select(t => new { table = t.Name, reason = t.Reason }),
            files = filesNote,
        }, new JsonSerializerOptions { WriteIndented = true }, ct);
    }

    /// <summary>The organization's photo and signature files, when an attachment store is configured.
    /// A missing file is counted, not fatal — the row and its link are still exported.</summary>
    private async Task<(int Written, int Missing)> WriteAttachmentsAsync(ZipArchive zip, int organizationId, CancellationToken ct)
    {
        // With no attachment store, both counts are zero and nothing is read.
        if (_attachments is null) return (0, 0);

        // A JobUpdate is tied to an organization through its Job, so the join scopes each
        // reference by Job.OrganizationId. Only rows with an AttachmentUrl are fetched, all at
        // once, before any file is read.
        var references = await _db.Set<JobUpdate>().IgnoreQueryFilters().AsNoTracking()
            .Join(_db.Set<Job>().IgnoreQueryFilters().AsNoTracking(),
                  u => u.JobId, j => j.Id, (u, j) => new { u, j })
            .Where(x => x.j.OrganizationId == organizationId && x.u.AttachmentUrl != null)
            .Select(x => new { SyncId = x.u.SyncId, Url = x.u.AttachmentUrl! })
            .ToListAsync(ct);

        int written = 0, missing = 0;
        foreach (var reference in references)
        {
            // A reference that TryParseOwn rejects is skipped without being counted as either
            // written or missing.
            if (!AttachmentPaths.TryParseOwn(reference.Url, reference.SyncId, out var extension)) continue;
            // The "D" format writes the GUID as 32 hex digits with hyphens, followed by the
            // extension taken from the URL.
            var entry = $"attachments/{reference.SyncId:D}.{extension}";

            byte[]? bytes = null;
            // Any exception from the reader is treated the same as a file that is not there.
            try { bytes = await _attachments.ReadAsync(organizationId, reference.SyncId, extension, ct); }
            catch { /* counted as missing below */ }

            // A null or zero-length result counts as missing, and no empty entry is added.
            if (bytes is not { Length: > 0 }) { missing++; continue; }

            await using var stream = zip.CreateEntry(entry, CompressionLevel.Optimal).Open();
            await stream.WriteAsync(bytes, ct);
            written++;
        }

        return (written, missing);
    }

    /// <summary>
    /// Unlike the CSV entries, these text files are written without a byte-order mark.
    /// </summary>
    private static async Task WriteTextAsync(ZipArchive zip, string name, string text, CancellationToken ct)
    {
        await using var stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        await using var writer = new StreamWriter(stream, new UTF8Encoding(false));
        await writer.WriteAsync(text.AsMemory(), ct);
    }

    /// <summary>
    /// The DateTime and DateTimeOffset cases must come before IFormattable, which they also
    /// implement. "o" gives the round-trip ISO-8601 form, and IFormattable with the invariant
    /// culture gives culture-independent numbers and enum names.
    /// </summary>
    private static string Text(object value) => value switch
    {
        DateTime d => d.ToString("o", CultureInfo.InvariantCulture),
        DateTimeOffset d => d.ToString("o", CultureInfo.InvariantCulture),
        byte[] b => Convert.ToBase64String(b),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty,
    };

    /// <summary>
    /// A value is quoted only if it contains a comma, a quote or a line break, and embedded quotes
    /// are doubled. For example, a"b becomes "a""b" while abc stays as it is.
    /// </summary>
    private static string Csv(string value) =>
        value.IndexOfAny([',', '"', '\n', '\r']) < 0
            ? value
            : "\"" + value.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Name is the database column name used in the output files; Property supplies the CLR type
    /// and the property name passed to EF.Property.
    /// </summary>
    internal sealed record Column(string Name, IProperty Property);

    /// <summary>One row set: every exportable property of an entity type, filtered to an organization. <c>ScopedBy</c> is a
    /// human-readable description of the filter; <c>Filter</c> is the predicate itself.</summary>
    internal sealed record TablePlan(string Table, IEntityType EntityType, IReadOnlyList<Column> Columns,
        LambdaExpression Filter, string ScopedBy);


    /// <summary>Tables left out of the export, with the reason listed in the manifest.</summary>
    public static readonly IReadOnlyDictionary<string, string> ExcludedTables =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["ApiKeys"] = "API key hashes (credentials); keys are listed in Settings → Integrations",
            ["ApiIdempotencyRecords"] = "cached API responses kept 24 hours",
            ["ApiRequestLogs"] = "request log",
            ["PlatformAdminApiKeys"] = "platform-admin support key hashes (credentials); server-only, not org data",
            ["AdminImportRecords"] = "platform-admin import audit log; server-only, not org data",
            ["WebhookDeliveries"] = "delivery log",
            ["AutomationRuns"] = "automation run log",
            ["InvoiceLedgerEntries"] = "balance cross-check; the balances and payments themselves are exported",
            ["OrganizationExportSchedules"] = "scheduled-export destination credentials (Settings → Export All Data → Schedule)",
            ["OrganizationExportDownloads"] = "emailed export download links (token hashes)",
            ["LocalAuthTokens"] = "device sign-in tokens (credentials)",
            ["PendingFkResolutions"] = "sync bookkeeping",
            ["SyncDeletionLogs"] = "sync bookkeeping",
            ["AspNetUserTokens"] = "authenticator keys and recovery codes (credentials)",
            ["AspNetUserLogins"] = "external sign-in links (credentials)",
            ["AspNetUserClaims"] = "sign-in claims",
            ["AspNetRoleClaims"] = "role claims (the permission catalog is in the product docs)",
            ["UserReportPreferences"] = "personal report display settings (e.g. Revenue by Tag → Customize), not organization data",
        };

    /// <summary>Columns left out of exported tables, by table; "*" applies to every table.</summary>
    public static readonly IReadOnlyDictionary<string, string[]> ExcludedColumns =
        new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["*"] = new[] { "RowVersion" },
            ["AspNetUsers"] = new[] { "PasswordHash", "SecurityStamp", "ConcurrencyStamp" },
            ["OrganizationSettings"] = new[] { "SquareAccessToken" },
            ["WebhookSubscriptions"] = new[] { "Secret" },
        };
    /// <summary>
    /// Compact output for the per-table JSON files, unlike the manifest, which is indented.
    /// </summary>
    private static readonly JsonWriterOptions JsonOptions = new() { Indented = false };
}
