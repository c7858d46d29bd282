using Flex.Api.Docs;
using Microsoft.OpenApi.Any;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Wires the tenant API reference: the Swashbuckle OpenAPI document + Scalar
/// UI at <c>/docs</c>, and the <c>/llms.txt</c> and <c>/llms-full.txt</c>
/// agent files. The spec, the interactive reference and the LLM files share
/// one XML-doc + attribute source, so they cannot drift apart.
/// </summary>
public static class FlexApiDocsExtensions
{
    /// <summary>
    /// Used as the Swagger document key, the version and the {documentName} in the route, so it
    /// must match OpenApiPath.
    /// </summary>
    public const string DocumentName = "v1";
    public const string ApiTitle = "Flex API";

    public const string SecuritySchemeName = "ApiKey";

    public const string OpenApiRouteTemplate = "openapi/{documentName}.json";
    /// <summary>
    /// Must equal OpenApiRouteTemplate with DocumentName substituted.
    /// </summary>
    public const string OpenApiPath = "/openapi/v1.json";

    /// <summary>
    /// The interactive reference (Scalar), where people browse the contract.
    /// </summary>
    public const string DocsPath = "/docs";

    /// <summary>
    /// The curated "map" for LLMs/agents. Plain text, so it is a minimal-API
    /// endpoint rather than an MVC controller — it carries no response schema
    /// to describe.
    /// </summary>
    public const string LlmsPath = "/llms.txt";

    /// <summary>
    /// Everything: the map plus the full detail per endpoint.
    /// </summary>
    public const string LlmsFullPath = "/llms-full.txt";

    // All tenant controller routes are /api/v1-prefixed.
    public const string ApiRoutePrefix = "api/v1";

    public const string ApiDescription =
        "Flex's tenant API for integrations and AI agents. Every response is scoped to the organization " +
        "that owns the presented key.\n\n" +

        "**Authentication.** Send `Authorization: Bearer flx_live_…` on every request. Keys are created " +
        "by an organization administrator inside Flex; the secret is shown once and stored hashed. A key " +
        "belongs to exactly one organization.\n\n" +

        "**Permissions.** A key is granted a subset of Flex permissions when it is created. Each endpoint " +
        "states the permission it needs; a key without it receives 403. `GET /api/v1/modules` lists the " +
        "permissions of the presented key.\n\n" +

        "**Modules.** Endpoints that belong to an optional Flex module (scheduling, invoicing, …) answer 403 " +
        "with a problem detail when the organization has not activated that module. `GET /api/v1/modules` " +
        "shows which modules are active.\n\n" +

        "**Rate limits.** Fixed one-minute windows, per key (default 120 requests/min, configurable per key) " +
        "and per organization (600/min). Exceeding either returns 429 with a `Retry-After` header (seconds).\n\n" +

        "**Pagination.** List endpoints return `{ \"items\": [...], \"nextCursor\": \"…\" }`. Pass " +
        "`after=<nextCursor>` to fetch the next page and `limit` to size it (1–200, default 50). " +
        "`nextCursor` is null on the last page; cursors are opaque and stable.\n\n" +

        "**ETags.** Single-resource GETs return a weak `ETag`. Send it back as `If-None-Match` to receive " +
        "304 Not Modified with no body when nothing changed.\n\n" +

        "**Idempotency.** Send an `Idempotency-Key` header (any unique string, up to 128 characters) on " +
        "POST, PUT, PATCH and DELETE. Replaying the same key with the same body returns the original " +
        "response instead of repeating the write; the same key with a different body is rejected with 422. " +
        "Keys are remembered for 24 hours per organization.\n\n" +

        "**Errors.** Failures are RFC 7807 `application/problem+json`: 400 validation errors list " +
        "per-field messages under `errors`; 401/403/404/409/422/429/500 carry `title`, `detail` and a " +
        "`traceId` to quote in support requests.";

    /// <summary>
    /// Registers the OpenAPI document behind <c>/openapi/v1.json</c>. The
    /// document is generated from the same XML comments and attributes that
    /// drive every route, so it cannot drift from the endpoints.
    /// </summary>
    public static IServiceCollection AddFlexApiDocs(this IServiceCollection services)
    {
        // Options are set through a public method so the same configuration can be reused outside
        // this registration.
        services.AddSwaggerGen(ConfigureSwaggerGen);

        // Holds the LLM texts once they have been built from the document.
        services.AddSingleton<LlmsTextCache>();
        return services;
    }

    public static void ConfigureSwaggerGen(SwaggerGenOptions options)
    {
        options.SwaggerDoc(DocumentName, new OpenApiInfo
        {
            Title = ApiTitle,
            Version = DocumentName,
            Description = ApiDescription
        });

        // Only the tenant API: the routes under api/v1.
        options.DocInclusionPredicate((_, api) => IsTenantApiRoute(api.RelativePath));

        // Tagged by controller name.
        options.TagActionsBy(api => new[]
        {
            api.ActionDescriptor.RouteValues.TryGetValue("controller", out var controller) && controller is not null
                ? controller
                : "Other"
        });

        // Sorting by path then method keeps the document order stable between builds, so the
        // generated text files do not reshuffle.
        options.OrderActionsBy(api => api.RelativePath + "_" + api.HttpMethod);
        options.CustomSchemaIds(SchemaId);

        // Nullable annotations decide required and nullable in schemas, so changing a property's
        // nullability changes the published contract.
        options.SupportNonNullableReferenceTypes();
        options.DescribeAllParametersInCamelCase();
        options.DocumentFilter<LowercasePathsDocumentFilter>();
        options.DocumentFilter<Flex.Api.Docs.WebhooksDocumentFilter>();
        options.SchemaFilter<EnumAsStringSchemaFilter>();
        options.SchemaFilter<ProblemDetailsSchemaFilter>();

        // The web project's and the core library's XML comments, when they
        // are shipped beside the binaries.
        foreach (var fileName in new[] { "Flex.xml", "Flex.Core.xml" })
        {
            // Missing XML files are skipped silently; the document then lacks those descriptions
            // instead of failing startup.
            var path = Path.Combine(AppContext.BaseDirectory, fileName);
            if (File.Exists(path))
            {
                options.IncludeXmlComments(path, includeControllerXmlComments: true);
            }
        }

        // The one scheme every endpoint uses. Declared explicitly so the Scalar
        // "authorize" UI has a useful entry rather than guessing from [Authorize].
        options.AddSecurityDefinition(SecuritySchemeName, new OpenApiSecurityScheme
        {
            Type = SecuritySchemeType.Http,
            Scheme = "bearer",
            BearerFormat = "flx_live_…",
            Description = "API key created in Flex. Send as `Authorization: Bearer flx_live_…`."
        });
        // Applied globally, so every operation is documented as needing the key, including any
        // that allow anonymous access.
        options.AddSecurityRequirement(new OpenApiSecurityRequirement
        {
            {
                new OpenApiSecurityScheme { Reference = new OpenApiReference { Type = ReferenceType.SecurityScheme, Id = SecuritySchemeName } },
                Array.Empty<string>()
            }
        });
    }

    /// <summary>
    /// True for the controllers that make up the customer-facing API — those
    /// carrying the <c>api/v1</c> route prefix.
    /// </summary>
    public static bool IsTenantApiRoute(string? relativePath) =>
        relativePath is not null &&
        (relativePath.Equals(ApiRoutePrefix, StringComparison.OrdinalIgnoreCase) ||
         relativePath.StartsWith("api/v1/", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Distinct per contract type. Plain class names collide, and Swashbuckle
    /// throws at generation time on a collision instead of renaming, which
    /// would take down the whole document.
    /// </summary>
    public static string SchemaId(Type type)
    {
        // e.g. Page<Job> becomes "PageOfJob", Dictionary<string,int> becomes
        // "DictionaryOfStringAndInt32".
        if (type.IsGenericType)
        {
            // Each type argument goes through here too, so a nested or
            // namespaced argument is disambiguated exactly like a bare one.
            var definitionName = type.GetGenericTypeDefinition().Name;
            // Generic definition names end in a backtick and arity, such as "Page`1".
            var tick = definitionName.IndexOf('`');
            var entity = tick < 0 ? definitionName : definitionName[..tick];
            return entity + "Of" + string.Join("And", type.GetGenericArguments().Select(SchemaId));
        }

        // A nested type carries its declaring type along, so it does not
        // collide with types of the same name elsewhere.
        var name = type.IsNested && type.DeclaringType is not null
            ? SchemaId(type.DeclaringType) + "." + type.Name
            : type.Name;
        // A type with no namespace falls through to the plain name at the end.
        var ns = type.Namespace ?? string.Empty;

        // The API's own contracts (Flex.Api.*, any .Api.V1 or .Contracts
        // namespace) keep their plain names.
        if (IsContractNamespace(ns))
        {
            // Contract types in different contract namespaces with the same name would still
            // collide here.
            return name;
        }

        // Platform built-ins keep their plain names — the well-known schema
        // ids ProblemDetails, HttpValidationProblemDetails, DateOnly and
        // TimeSpan must stay exactly those.
        if (ns.StartsWith("System", StringComparison.Ordinal) || ns.StartsWith("Microsoft.", StringComparison.Ordinal))
        {
            return name;
        }

        // Domain enums in Flex.Models keep their plain names.
        if (type.IsEnum && ns == FlexModelsNamespace)
        {
            return name;
        }

        // Flex's own types show their namespace, minus the "Flex." prefix, as
        // the prefix of the schema id.
        var module = ns.StartsWith(FlexPrefix, StringComparison.Ordinal) ? ns[FlexPrefix.Length..] : ns;
        return string.IsNullOrEmpty(module) ? name : module + "." + name;
    }

    private const string FlexModelsNamespace = "Flex.Models";

    private const string FlexPrefix = "Flex.";

    private static bool IsContractNamespace(string ns) =>
        ns.StartsWith("Flex.Api", StringComparison.Ordinal) ||
        ns.Contains(".Api.V1", StringComparison.Ordinal) ||
        ns.Contains(".Contracts", StringComparison.Ordinal);

    /// <summary>
    /// The OpenAPI identity of a path: ASP.NET route matching is
    /// case-insensitive, so <c>/api/v1/Organization/Members/{...}</c> and its
    /// lowercase twin are one endpoint. Segments starting with "{" are route
    /// parameters and stay intact.
    /// </summary>
    public static string CanonicalPath(string path) =>
        string.Join('/', path.Split('/').Select(s => s.StartsWith('{') ? s : s.ToLowerInvariant()));

    /// <summary>
    /// Collapses the casing duplicates controller-style endpoints produce,
    /// merging their operations under one canonical path.
    /// </summary>
    public sealed class LowercasePathsDocumentFilter : IDocumentFilter
    {
        /// <summary>
        /// When two paths differ only in case, the first one's path item wins and later operations
        /// overwrite same-method ones; other path-level data from later items is dropped.
        /// </summary>
        public void Apply(OpenApiDocument document, DocumentFilterContext context)
        {
            var canonical = new OpenApiPaths();
            foreach (var (path, pathItem) in document.Paths)
            {
                // e.g. "/api/v1/Jobs/{jobId}" becomes "/api/v1/jobs/{jobId}"; parameter names keep
                // their casing.
                var key = FlexApiDocsExtensions.CanonicalPath(path);
                if (canonical.TryGetValue(key, out var existing))
                {
                    foreach (var (method, operation) in pathItem.Operations)
                    {
                        existing.Operations[method] = operation;
                    }
                    continue;
                }
                canonical[key] = pathItem;
            }
            document.Paths = canonical;
        }
    }

    /// <summary>
    /// Emits every enum as its member names. Otherwise the schema describes
    /// these <c>int</c> enums as integers (format <c>int32</c>), while the
    /// wire value is always a string.
    ///
    /// Nullable enums are unwrapped from <c>Nullable&lt;T&gt;</c> first, so
    /// they are retyped too.
    /// </summary>
    public sealed class EnumAsStringSchemaFilter : ISchemaFilter
    {
        public void Apply(OpenApiSchema schema, SchemaFilterContext context)
        {
            // Without unwrapping, int? enums would still show as integers.
            var type = Nullable.GetUnderlyingType(context.Type) ?? context.Type;
            if (!type.IsEnum)
            {
                return;
            }

            schema.Type = "string";
            schema.Format = null;
            // Names are listed in declaration order; assigned numeric values are not shown.
            schema.Enum = Enum.GetNames(type).Select(name => (IOpenApiAny)new OpenApiString(name)).ToList();
        }
    }

    /// <summary>
    /// Spells out what each problem-details field means. Field names are fixed
    /// framework contract, so this never drifts.
    /// </summary>
    public sealed class ProblemDetailsSchemaFilter : ISchemaFilter
    {
        /// <summary>
        /// Case-insensitive so both "Title" and "title" property names match.
        /// </summary>
        private static readonly Dictionary<string, string> FieldDescriptions = new(StringComparer.OrdinalIgnoreCase)
        {
            ["type"] = "URI identifying the problem type (RFC 7807). Currently the generic reference for the HTTP status.",
            ["title"] = "Short human-readable summary of the status, e.g. \"Not Found\".",
            ["status"] = "HTTP status code, repeated from the response line.",
            ["detail"] = "Explanation specific to this occurrence, e.g. \"Job 42 was not found in this organization.\"",
            ["instance"] = "Request path the problem occurred on, when known.",
            ["errors"] = "Validation failures keyed by JSON field name in camelCase (an empty key holds body-level errors); each value is an array of messages, e.g. { \"name\": [\"The Name field is required.\"] }."
        };

        public void Apply(OpenApiSchema schema, SchemaFilterContext context)
        {
            // Covers both problem-details schemas: the general document shape
            // and the validation one that endpoints reference via 400/422.
            if (!typeof(Microsoft.AspNetCore.Mvc.ProblemDetails).IsAssignableFrom(context.Type))
            {
                return;
            }

            schema.Description = context.Type == typeof(Microsoft.AspNetCore.Mvc.ProblemDetails)
                ? "RFC 7807 problem detail (application/problem+json). Also carries a traceId string to quote in support requests."
                : "RFC 7807 problem detail for 400 (malformed/invalid body) and 422 (semantically invalid) responses: the per-field messages are under errors. Also carries a traceId string to quote in support requests.";

            // Only properties present in the schema get descriptions; unknown names are left as
            // generated.
            foreach (var (name, property) in schema.Properties)
            {
                if (FieldDescriptions.TryGetValue(name, out var description))
                {
                    property.Description = description;
                }
            }
        }
    }
}
