/*
 * Renders an OpenAPI document as two plain-text references. The short index lists operations under
 * each tag. The full reference covers each operation's parameters, request body and responses,
 * plus the fields of every component schema. Both builders share OperationsByTag for ordering, and
 * use TypeName, Resolve and AppendFields to describe schemas. No state is shared and no call order
 * is needed. Absolute URLs are written with the base-URL token in place of the origin.
 */
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.OpenApi.Any;
using Microsoft.OpenApi.Models;

namespace Flex.Api.Docs;

/// <summary>
/// Turns the OpenAPI document into the LLM-facing artifacts:
/// <c>llms.txt</c> — a short index, and
/// <c>llms-full.txt</c> — every operation, parameter and schema field in plain text. Both carry
/// the literal <see cref="BaseUrlToken"/> in place of the absolute origin.
/// </summary>
/// <remarks>
/// The prose framing is fixed; the operation lists are complete because they build from the document.
/// Deterministic by construction — ordinal sorts and no clocks.
/// </remarks>
public static class LlmsTextGenerator
{
    /// <summary>Placeholder for the absolute origin.</summary>
    public const string BaseUrlToken = "{BASE_URL}";

    /// <summary>
    /// Appended to the token only on the short index's Base URL line. The full reference writes
    /// /api/v1 inline instead.
    /// </summary>
    private const string ApiPrefix = "/api/v1";

    /// <summary>
    /// The two texts are built separately, so OperationsByTag runs once for each text and once more
    /// inside ResourceSentence.
    /// </summary>
    public static LlmsTexts Build(OpenApiDocument document) =>
        new(BuildShort(document), BuildFull(document));

    public static string BuildShort(OpenApiDocument document)
    {
        var sb = new StringBuilder();
        // A missing Info or Title falls back to "Flex API" in both texts.
        sb.AppendLine($"# {document.Info?.Title ?? "Flex API"}");
        sb.AppendLine();
        // ResourceSentence turns the tag names into a prose list, so this sentence follows the
        // document's tags.
        sb.AppendLine(
            $"> Flex's tenant API for integrations and AI agents: {ResourceSentence(document)} of " +
            "one organization, addressed with an API key.");
        sb.AppendLine();
        sb.AppendLine("- Base URL: " + BaseUrlToken + ApiPrefix);
        sb.AppendLine(
            "- Authentication: `Authorization: Bearer flx_live_…` (an API key an organization " +
            "administrator creates in Flex; one organization per key; permissions are granted per key)");
        sb.AppendLine("- Responses: JSON; errors are RFC 7807 application/problem+json");
        sb.AppendLine(
            "- Rate limit: 120 requests/min per key (configurable), 600/min per organization; " +
            "429 + Retry-After when exceeded");
        sb.AppendLine(
            "- Pagination: `?after=<nextCursor>&limit=<n>` on list endpoints; ETags on single " +
            "resources; `Idempotency-Key` header on writes");
        sb.AppendLine();
        sb.AppendLine("## Documentation");
        sb.AppendLine();
        sb.AppendLine("- [Interactive reference](" + BaseUrlToken + "/docs): browse and try every endpoint");
        sb.AppendLine(
            "- [OpenAPI document](" + BaseUrlToken + "/openapi/v1.json): machine-readable contract");
        sb.AppendLine(
            "- [Full endpoint reference for LLMs](" + BaseUrlToken +
            "/llms-full.txt): every operation, parameter and schema field in plain text");
        sb.AppendLine(
            "- [Discover capabilities](" + BaseUrlToken +
            "/api/v1/modules): GET with your key to see which modules are active and which " +
            "permissions the key holds");
        sb.AppendLine();
        sb.AppendLine("## Resources");
        sb.AppendLine();
        // Each tag group becomes a heading with one line per operation, for example "- GET
        // /api/v1/items — List items".
        foreach (var group in OperationsByTag(document))
        {
            sb.AppendLine($"### {group.Key}");
            foreach (var (path, method, operation) in group)
            {
                sb.AppendLine($"- {method} {path}" + Summary(operation));
            }
            sb.AppendLine();
        }
        return sb.ToString();
    }

    public static string BuildFull(OpenApiDocument document)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"# {document.Info?.Title ?? "Flex API"} — full reference");
        sb.AppendLine();
        sb.AppendLine(
            "Base URL: " + BaseUrlToken + "/api/v1. OpenAPI: " + BaseUrlToken + "/openapi/v1.json. " +
            "Interactive docs: " + BaseUrlToken + "/docs.");
        sb.AppendLine();
        // The document description is written, trimmed, only when it has non-whitespace content.
        if (!string.IsNullOrWhiteSpace(document.Info?.Description))
        {
            sb.AppendLine(document.Info.Description.Trim());
            sb.AppendLine();
        }
        sb.AppendLine("# Operations");
        sb.AppendLine();
        foreach (var group in OperationsByTag(document))
        {
            sb.AppendLine($"## {group.Key}");
            sb.AppendLine();
            foreach (var (path, method, operation) in group)
            {
                AppendOperation(sb, document, path, method, operation);
            }
        }
        sb.AppendLine("# Schemas");
        sb.AppendLine();
        // Schemas are sorted ordinally by name. A document without components still gets the
        // "Schemas" heading, with nothing under it.
        foreach (var (name, schema) in document.Components?.Schemas?.OrderBy(s => s.Key, StringComparer.Ordinal)
                                         ?? Enumerable.Empty<KeyValuePair<string, OpenApiSchema>>())
        {
            sb.AppendLine($"## {name}");
            if (!string.IsNullOrWhiteSpace(schema.Description))
            {
                sb.AppendLine(schema.Description.Trim());
            }
            // Fields are listed only for schemas that resolve to properties, or to arrays of such
            // schemas. Other schemas keep just their heading and description.
            AppendFields(sb, document, schema, "- ");
            sb.AppendLine();
        }
        return sb.ToString();
    }

    private static void AppendOperation(StringBuilder sb, OpenApiDocument document, string path,
        string method, OpenApiOperation operation)
    {
        sb.AppendLine($"### {method} {path}");
        sb.AppendLine();
        if (!string.IsNullOrWhiteSpace(operation.Summary))
        {
            sb.AppendLine(operation.Summary.Trim());
        }
        if (!string.IsNullOrWhiteSpace(operation.Description))
        {
            sb.AppendLine();
            sb.AppendLine(operation.Description.Trim());
        }
        sb.AppendLine();

        if (operation.Parameters?.Count > 0)
        {
            sb.AppendLine("Parameters:");
            foreach (var p in operation.Parameters)
            {
                // A parameter without a location is reported as query. For example,
                // ParameterLocation.Path prints as "path".
                var location = p.In?.ToString().ToLowerInvariant() ?? "query";
                var required = p.Required ? "required" : "optional";
                sb.AppendLine($"- {p.Name} ({location}, {TypeName(p.Schema)}, {required})" +
                              Describe(p.Description));
            }
            sb.AppendLine();
        }

        if (operation.RequestBody is { } body)
        {
            // Prefers the first content type containing "json" in any case. Deconstructing the
            // default pair gives nulls, so the next two lines fall back to the first entry and
            // then to "application/json".
            var (contentType, media) = body.Content.FirstOrDefault(c =>
                                           c.Key.Contains("json", StringComparison.OrdinalIgnoreCase));
            media ??= body.Content.Values.FirstOrDefault();
            contentType ??= body.Content.Keys.FirstOrDefault() ?? "application/json";
            sb.AppendLine($"Request body ({contentType}{(body.Required ? ", required" : string.Empty)}): " +
                          TypeName(media?.Schema) + Describe(body.Description));
            AppendFields(sb, document, media?.Schema, "- ");
            sb.AppendLine();
        }

        sb.AppendLine("Responses:");
        // Status keys sort ordinally, so "200" precedes "404", and "default" comes after all the
        // numeric codes.
        foreach (var (status, response) in operation.Responses.OrderBy(r => r.Key, StringComparer.Ordinal))
        {
            var media = response.Content?.Values.FirstOrDefault();
            // Only the first content entry is described. A response without content, or without a
            // schema, prints "no body".
            var type = media?.Schema == null ? "no body" : TypeName(media.Schema);
            sb.AppendLine($"- {status}: {response.Description?.Trim()} — {type}");
            // Only success responses, whose status key starts with 2, get their fields listed,
            // indented one level under the status line.
            if (status.StartsWith('2'))
            {
                AppendFields(sb, document, media?.Schema, "  - ");
            }
        }
        sb.AppendLine();
    }

    private static void AppendFields(StringBuilder sb, OpenApiDocument document, OpenApiSchema? schema, string indent)
    {
        // A reference is first replaced by its component schema, so that the schema's properties
        // are visible.
        var resolved = Resolve(document, schema);
        if (resolved is null)
        {
            return;
        }
        // An array descends to its item schema, which is resolved as well, so a list response
        // shows the fields of its element type.
        if (resolved.Type == "array")
        {
            resolved = Resolve(document, resolved.Items);
        }
        if (resolved?.Properties is not { Count: > 0 })
        {
            return;
        }
        foreach (var (name, property) in resolved.Properties)
        {
            // Requiredness comes from the owning schema's Required set, not from the property
            // itself.
            var required = resolved.Required?.Contains(name) == true ? ", required" : string.Empty;
            sb.AppendLine($"{indent}{name} ({TypeName(property)}{required})" + Describe(property.Description));
        }
    }

    /// <summary>
    /// Paths sort ordinally, and operations keep their dictionary order within each path. Groups
    /// are keyed by the first tag's name, or "Other", and are also sorted ordinally.
    /// </summary>
    private static IEnumerable<IGrouping<string, (string Path, string Method, OpenApiOperation Operation)>>
        OperationsByTag(OpenApiDocument document) =>
        document.Paths
        .OrderBy(p => p.Key, StringComparer.Ordinal)
        .SelectMany(p => p.Value.Operations.Select(o => (Path: p.Key, Method: o.Key.ToString().ToUpperInvariant(), Operation: o.Value)))
        .GroupBy(o => o.Operation.Tags?.FirstOrDefault()?.Name ?? "Other", StringComparer.Ordinal)
        .OrderBy(g => g.Key, StringComparer.Ordinal);

    private static OpenApiSchema? Resolve(OpenApiDocument document, OpenApiSchema? schema)
    {
        // Only a reference whose id exists in the components resolves. An unknown id, or a schema
        // that is not a reference, is returned as given.
        var id = schema?.Reference?.Id;
        return id != null && (document.Components?.Schemas?.TryGetValue(id, out var target) ?? false)
            ? target
            : schema;
    }

    private static string TypeName(OpenApiSchema? schema)
    {
        if (schema is null)
        {
            return "unknown";
        }
        // A referenced schema is named by its id alone, so the reference check comes before the
        // array, enum and format handling.
        if (schema.Reference?.Id is { } id)
        {
            return id;
        }
        if (schema.Type == "array")
        {
            // Example: an array of a referenced Item schema gives "Item[]".
            return TypeName(schema.Items) + "[]";
        }
        // A schema with no type is reported as object.
        var type = schema.Type ?? "object";
        if (schema.Enum is { Count: > 0 })
        {
            // Enum values are joined with "|", for example "enum Open|Closed". When an enum is
            // present, the format is not shown.
            type = "enum " + string.Join("|", schema.Enum.Select(e => e is OpenApiString s ? s.Value : e.ToString()));
        }
        else if (!string.IsNullOrEmpty(schema.Format))
        {
            type += " (" + schema.Format + ")";
        }
        if (schema.Nullable)
        {
            type += ", nullable";
        }
        return type;
    }

    private static string ResourceSentence(OpenApiDocument document)
    {
        // The regex inserts a space at each lower-to-upper boundary, and the result is lowercased,
        // so "PurchaseOrders" becomes "purchase orders".
        var tags = OperationsByTag(document)
            .Select(g => Regex.Replace(g.Key, "(?<=[a-z])(?=[A-Z])", " ").ToLowerInvariant())
            .ToList();
        // Example: tags Items, Jobs and Kits give "items, jobs and kits". With no operations, the
        // text reads "the resources".
        return tags.Count switch
        {
            0 => "the resources",
            1 => tags[0],
            _ => string.Join(", ", tags.Take(tags.Count - 1)) + " and " + tags[^1],
        };
    }

    /// <summary>
    /// An empty summary adds nothing, so the index line ends at the path.
    /// </summary>
    private static string Summary(OpenApiOperation operation) =>
        string.IsNullOrWhiteSpace(operation.Summary) ? string.Empty : " — " + operation.Summary.Trim();

    /// <summary>
    /// Line breaks are turned into spaces, so each description stays on the same line as its item.
    /// </summary>
    private static string Describe(string? description) =>
        string.IsNullOrWhiteSpace(description)
            ? string.Empty
            : ": " + description.Trim().Replace("\r\n", " ").Replace('\n', ' ');
}
