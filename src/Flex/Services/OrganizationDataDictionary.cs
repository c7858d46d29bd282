/*
 * Builds the data dictionary for an organization export from the EF Core model. Build takes the
 * table plans from OrganizationExportService.DescribeTables, adds the summaries read from the XML
 * documentation file beside the assembly, and describes each planned column through Column. The
 * format version and both exclusion lists are copied from the export service, so the dictionary
 * matches what the export writes. ToJson turns the finished Document into the indented camelCase
 * text.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Flex.Services;

/// <summary>
/// The data dictionary shipped in every organization export (data-dictionary.json): each exported table and column with
/// its type, nullability, length, the table it points at, enum names and the summary documented on the model.
/// </summary>
public static class OrganizationDataDictionary
{
    public sealed record Document(
        int FormatVersion,
        IReadOnlyList<DataDictionaryTable> Tables,
        IReadOnlyList<DataDictionaryExclusion> ExcludedTables,
        IReadOnlyList<DataDictionaryExcludedColumns> ExcludedColumns);

    public static Document Build(IModel model)
    {
        // The documentation file is looked for next to the compiled assembly, with the same name
        // and an .xml extension.
        var docs = XmlDocSummaries.Load(Path.ChangeExtension(typeof(OrganizationDataDictionary).Assembly.Location, ".xml"));
        // Only the table plans are used; the second element of the tuple is discarded.
        var (plans, _) = OrganizationExportService.DescribeTables(model);
        // Each plan becomes one table entry. The null-forgiving FindPrimaryKey requires every
        // planned entity type to have a primary key, because a keyless one would throw here.
        var tables = plans.Select(plan => new DataDictionaryTable(
            plan.Table,
            plan.EntityType.ClrType.Name,
            docs.ForType(plan.EntityType.ClrType),
            plan.ScopedBy,
            plan.EntityType.FindPrimaryKey()!.Properties.Select(p => p.GetColumnName()).ToList(),
            plan.Columns.Select(c => Column(c.Name, c.Property, docs)).ToList())).ToList();

        return new Document(
            OrganizationExportService.FormatVersion,
            tables,
            OrganizationExportService.ExcludedTables.Select(kv => new DataDictionaryExclusion(kv.Key, kv.Value)).ToList(),
            OrganizationExportService.ExcludedColumns.Select(kv => new DataDictionaryExcludedColumns(kv.Key, kv.Value)).ToList());
    }

    /// <summary>
    /// WhenWritingNull leaves out the enum names, the flags marker, the reference and the summary
    /// on columns that have none, rather than writing them as nulls.
    /// </summary>
    public static string ToJson(Document document) => JsonSerializer.Serialize(document, new JsonSerializerOptions
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    });

    private static DataDictionaryColumn Column(string name, IProperty property, XmlDocSummaries docs)
    {
        // Unwraps Nullable<T>, so an int? column is reported as Int32. Whether it may be null
        // comes from property.IsNullable instead.
        var type = Nullable.GetUnderlyingType(property.ClrType) ?? property.ClrType;
        // Only the first foreign key that contains the property is reported. A column in several
        // foreign keys names just that first principal.
        var references = property.GetContainingForeignKeys().FirstOrDefault()?.PrincipalEntityType;
        // The reference uses the principal's table name and falls back to its CLR type name when
        // it has none. Enum columns report the type as "enum", list their names and say whether
        // they are flags; other columns get null for both. Shadow properties have no PropertyInfo,
        // so they get no summary.
        return new DataDictionaryColumn(
            name,
            type.IsEnum ? "enum" : type.Name,
            property.IsNullable,
            property.GetMaxLength(),
            references?.GetTableName() ?? references?.ClrType.Name,
            type.IsEnum ? Enum.GetNames(type) : null,
            type.IsEnum ? type.IsDefined(typeof(FlagsAttribute), false) : null,
            property.PropertyInfo is null ? null : docs.ForMember(property.PropertyInfo));
    }
}
