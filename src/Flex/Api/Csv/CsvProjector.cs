using System.Collections;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;
using Flex.ViewModels.Api.V1.Common;

namespace Flex.Api.Csv;

/// <summary>
/// One output column: the CSV <c>Header</c> for a flattened projection column. The header text is
/// the JSON property path joined with <c>.</c>; <see cref="Path"/> carries the underlying property
/// walk so the projector can read the value back out of a serialized element in the
/// <see cref="CsvProjector.Write"/> step.
/// </summary>
public sealed record CsvColumn(string Header, IReadOnlyList<string> Path);

/// <summary>
/// The contract-driven projection that turns a serialized list of v1 response rows into an RFC 4180
/// CSV body. This is <b>not</b> a second serializer: each row is serialized with the same JSON
/// options the endpoint's <see cref="System.Text.Json" /> output formatter uses
/// (<see cref="ProjectionOptions"/> falls back to the <c>Web</c> defaults), and the projector turns
/// that JSON element into cells by walking its <b>own</b> <see cref="JsonTypeInfo"/> — the top-level
/// properties, plus nested objects expanded into their own columns. The schema and the
/// output therefore cannot drift apart the way a hand-maintained header block would: the contract's
/// <see cref="Columns(Type, JsonSerializerOptions?)"/> is the single source for both the header
/// row and the per-row cell values.
/// </summary>
public static class CsvProjector
{
    public const string ContractNamespace = "Flex.ViewModels.Api.V1";
    public const string ListSeparator = ";";

    // RFC 4180 row terminator: the final CRLF is optional, but emitting one is the conforming
    // default.
    public const string RowTerminator = "\r\n";
    public const char Bom = '\uFEFF';

    const string Delimiter = ",";
    // The most property names one header may join; a nested object reached at that depth is
    // carried as a single cell rather than expanded further.
    const int MaxDepth = 4;

    /// <summary>
    /// Weak keys let a source options instance and its derived copy be collected once nothing else
    /// holds the source.
    /// </summary>
    static readonly ConditionalWeakTable<JsonSerializerOptions, JsonSerializerOptions> Derived = new();
    /// <summary>
    /// This is built once from fresh Web options and serves every caller that passes no options.
    /// </summary>
    static readonly JsonSerializerOptions Fallback = ProjectionOptions(new JsonSerializerOptions(JsonSerializerDefaults.Web));
    /// <summary>
    /// A cell containing any of these characters is quoted per RFC 4180.
    /// </summary>
    static readonly char[] NeedsQuoting = [',', '"', '\r', '\n'];

    /// <summary>
    /// Whether <paramref name="type"/> is a v1 list shape this projection understands, and the
    /// element type of its rows.
    ///
    /// Recognised are the <c>PagedResponse</c> envelopes and enumerables whose element is a
    /// record/class DTO in a v1 contract namespace.
    ///
    /// Any other type — including the actions' anonymous <c>{ count, data }</c> endpoints and every
    /// scalar or non-contract body — has no element this can name, so the formatter leaves the
    /// response to JSON untouched.
    /// </summary>
    public static bool TryGetElementType(Type? type, out Type elementType)
    {
        elementType = null!;
        // String implements IEnumerable<char>, so it is refused here rather than probed as a list.
        if (type is null || type == typeof(string))
        {
            return false;
        }

        Type? rowType = null;
        // The envelope's row type is its generic argument. An enumerable uses its IEnumerable<T>
        // element, and a non-generic enumerable names none.
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(PagedResponse<>))
        {
            rowType = type.GetGenericArguments()[0];
        }
        else if (typeof(IEnumerable).IsAssignableFrom(type))
        {
            rowType = EnumerableElementType(type);
        }

        // Rows must be non-scalar types in ContractNamespace or a namespace under it.
        // "Flex.ViewModels.Api.V1Extra" does not qualify.
        if (rowType is null || !IsContractType(rowType))
        {
            return false;
        }

        elementType = rowType;
        return true;
    }

    /// <summary>
    /// The options a projection serializes with: the endpoint's own JSON configuration, with the
    /// string enum converter the projector relies on added when the caller left it off, and the
    /// reflection resolver filled in when there is none — so <see cref="Columns"/> and the
    /// serialization of a row always describe the same shape, whether the caller passes a finished
    /// options instance or nothing at all.
    ///
    /// Derived instances are cached per source instance (weakly — a request-scoped instance dies
    /// with the request), because CSV writing serializes every cell through <c>JsonElement</c> and
    /// a per-call copy of the options would dominate a large export.
    /// </summary>
    public static JsonSerializerOptions ProjectionOptions(JsonSerializerOptions? source)
        => source is null ? Fallback : Derived.GetValue(source, static source =>
        {
            // The source is copied because options that have already serialized are read-only, and
            // adding a converter to them would throw. The cache holds one copy per source.
            var options = new JsonSerializerOptions(source);
            if (!options.Converters.Any(c => c is System.Text.Json.Serialization.JsonStringEnumConverter))
            {
                // With this converter enums serialize as their names, so Text treats them as
                // strings.
                options.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());
            }

            options.TypeInfoResolver ??= new DefaultJsonTypeInfoResolver();
            return options;
        });

    /// <summary>
    /// The ordered columns for <paramref name="elementType"/>'s serialized JSON shape, deriving
    /// the projection from the contract's own <see cref="JsonTypeInfo"/> (no hand-maintained
    /// property lists drift from the wire shape) with nested objects carried in their own
    /// columns up to <see cref="MaxDepth"/>. List and scalar properties stay a single cell.
    ///
    /// <c>options</c> picks up the endpoint's naming policy and converters, so the header names are
    /// the wire names the JSON formatter would have written; when omitted the <c>Web</c> defaults
    /// apply.
    /// </summary>
    public static IReadOnlyList<CsvColumn> Columns(Type elementType, JsonSerializerOptions? options = null)
        => ColumnsCore(ProjectionOptions(options), elementType);

    static IReadOnlyList<CsvColumn> ColumnsCore(JsonSerializerOptions json, Type elementType)
    {
        var columns = new List<CsvColumn>();
        AddColumns(json, elementType, [], [], columns);
        return columns;
    }

    /// <summary>
    /// Writes the CSV body for <paramref name="rows"/> to <paramref name="writer"/>: the BOM,
    /// then one header row in the contract's own property order and one cell per row element,
    /// each read back out of that row's serialization through the same <see cref="Columns"/> the
    /// header was built from. A <c>null</c> row writes a row of empty cells, matching CSV import
    /// expectations.
    /// </summary>
    public static void Write(TextWriter writer, Type elementType, IEnumerable rows, JsonSerializerOptions? options = null)
    {
        var json = ProjectionOptions(options);
        var columns = ColumnsCore(json, elementType);

        // Header names go through Escape but not Guard.
        writer.Write(Bom);
        writer.Write(string.Join(Delimiter, columns.Select(c => Escape(c.Header))));
        writer.Write(RowTerminator);

        foreach (var row in rows)
        {
            // A null row becomes the default element, whose kind is Undefined, so every cell comes
            // out empty. A row is serialized as elementType whenever it is one, so extra
            // properties of a derived runtime type never outrun the header. A row of another type
            // serializes as its own type, but its cells are still read through elementType's
            // columns.
            var element = row is null
                ? default
                : JsonSerializer.SerializeToElement(row, elementType.IsInstanceOfType(row) ? elementType : row.GetType(), json);

            writer.Write(string.Join(Delimiter, columns.Select(c => Escape(Cell(element, c.Path)))));
            writer.Write(RowTerminator);
        }
    }

    /// <summary>
    /// The CSV body for <paramref name="rows"/> as one string: the BOM, the header row, and one
    /// row per element. Every character the writer overload produces is kept — the BOM included —
    /// because the string is the whole body, not an append to something that owns its own bytes.
    /// </summary>
    public static string Format(Type elementType, IEnumerable rows, JsonSerializerOptions? options = null)
    {
        using var writer = new StringWriter();
        Write(writer, elementType, rows, options);
        return writer.ToString();
    }

    static void AddColumns(JsonSerializerOptions json, Type type, List<string> path, HashSet<Type> ancestors, List<CsvColumn> columns)
    {
        // A type whose contract is not an object produces one column under the current path. At
        // the top level, with an empty path, it produces no columns at all.
        var info = json.GetTypeInfo(type);
        if (info.Kind != JsonTypeInfoKind.Object)
        {
            if (path.Count > 0)
            {
                // The path is copied because the list is shared across the recursion and trimmed
                // after each property.
                columns.Add(new CsvColumn(string.Join('.', path), [.. path]));
            }

            return;
        }

        // A contract type that appears within itself gets one column (the column holds its
        // serialized form) and no descent into it again. `ancestors` is scoped to the current
        // descent path (the type is added on the way in and removed on the way back out), so a
        // type reachable from two sibling properties stays expandable on every branch.
        ancestors.Add(type);

        foreach (var property in info.Properties)
        {
            // A property without a getter is never serialized, so it gets no column.
            if (property.Get is null)
            {
                continue;
            }

            path.Add(property.Name);
            // Unwrapping lets a nullable struct expand like its underlying type.
            var propertyType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;

            // With MaxDepth 4, an object property d under "a.b.c" becomes the single column
            // "a.b.c.d" holding d's JSON, while objects at depths 1 to 3 are expanded.
            if (property.CustomConverter is null && !IsLeaf(propertyType) && path.Count < MaxDepth && !ancestors.Contains(propertyType))
            {
                AddColumns(json, propertyType, path, ancestors, columns);
            }
            else
            {
                columns.Add(new CsvColumn(string.Join('.', path), [.. path]));
            }

            path.RemoveAt(path.Count - 1);
        }

        ancestors.Remove(type);
    }

    /// <summary>
    /// Collections, object and raw JSON types are never expanded, so each stays one cell.
    /// </summary>
    static bool IsLeaf(Type type)
        => IsScalar(type) || type == typeof(object) || typeof(IEnumerable).IsAssignableFrom(type)
        || typeof(JsonNode).IsAssignableFrom(type)
        || type == typeof(JsonElement) || type == typeof(JsonDocument);

    static bool IsScalar(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        return type.IsPrimitive || type.IsEnum || type == typeof(string)
            || type == typeof(decimal) || type == typeof(Guid)
            || type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(TimeSpan)
            || type == typeof(DateOnly) || type == typeof(TimeOnly) || type == typeof(Uri);
    }

    static bool IsContractType(Type type)
        => !IsScalar(type) && type.Namespace is { } ns
        && (ns == ContractNamespace || ns.StartsWith(ContractNamespace + ".", StringComparison.Ordinal));

    static Type? EnumerableElementType(Type type)
    {
        var enumerable = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>)
            ? type
            : type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
        return enumerable?.GetGenericArguments()[0];
    }

    /// <summary>
    /// The serialized value at <paramref name="path"/>, or an empty cell when the property is
    /// absent (an <c>Omit</c>-conditioned null). Nested objects are walked one property at a time;
    /// anything shallower in the path is an empty cell too, the element having no such member.
    /// </summary>
    static string Cell(JsonElement root, IReadOnlyList<string> path)
    {
        var element = root;
        foreach (var property in path)
        {
            // TryGetProperty matches case-sensitively. That works because the header paths and the
            // row serialization come from the same options.
            if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(property, out var value))
            {
                return string.Empty;
            }

            element = value;
        }

        // Strings, arrays and other JSON text go through Guard. "=SUM(A1)" becomes "'=SUM(A1)" and
        // the string "-5" becomes "'-5", but a JSON number -5 keeps its raw text unguarded.
        return Text(element);
    }

    /// <summary>
    /// A serialized value as CSV cell text: strings and booleans and numbers as themselves (every
    /// other primitive the DTOs carry — enum, guid, date… — already is a string in the JSON),
    /// scalar arrays joined on <see cref="ListSeparator"/>, anything else as its JSON.
    ///
    /// Strings, arrays and any other JSON text pass through <see cref="Guard"/> before they become
    /// a cell; numbers and booleans cannot open with a formula character that matters.
    /// </summary>
    static string Text(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.Undefined or JsonValueKind.Null => string.Empty,
        JsonValueKind.String => Guard(element.GetString() ?? string.Empty),
        JsonValueKind.Number => element.GetRawText(),
        JsonValueKind.True => bool.TrueString.ToLowerInvariant(),
        JsonValueKind.False => bool.FalseString.ToLowerInvariant(),
        JsonValueKind.Array => Guard(ArrayText(element)),
        _ => Guard(element.GetRawText()),
    };

    static string ArrayText(JsonElement array)
    {
        var items = array.EnumerateArray().ToList();
        // [1, "a", null] gives "1;a;" and [] gives an empty cell. Any nested array or object makes
        // the whole cell the array's raw JSON.
        return items.All(i => i.ValueKind is not (JsonValueKind.Array or JsonValueKind.Object))
            ? string.Join(ListSeparator, items.Select(i => i.ValueKind == JsonValueKind.String ? i.GetString() : i.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? string.Empty : i.GetRawText()))
            : array.GetRawText();
    }

    // A cell that opens with a character a spreadsheet reads as a formula (OWASP CSV-injection
    // list: = + - @), with a tab, or with a carriage return gets an apostrophe prefix. That
    // defangs it, which is the de-facto OWASP answer.
    //
    // The apostrophe is a leading prefix, not a wrapping, so Escape, which quotes cells only for
    // commas, quotes and line breaks, never folds a guarded cell back.
    static string Guard(string cell) => cell is ['\t' or '\r' or '+' or '-' or '=' or '@', ..] ? $"'{cell}" : cell;

    /// <summary>
    /// Escape runs on the already guarded text, so a cell a"b,c is written as "a""b,c" and "'=1,2"
    /// is still quoted. Headers are escaped the same way.
    /// </summary>
    static string Escape(string cell) => cell.IndexOfAny(NeedsQuoting) < 0
        ? cell
        : $"\"{cell.Replace("\"", "\"\"")}\"";
}
