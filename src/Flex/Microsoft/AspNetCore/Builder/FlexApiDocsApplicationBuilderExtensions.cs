using Flex.Api.Docs;
using Scalar.AspNetCore;

namespace Microsoft.AspNetCore.Builder;

/// <summary>
/// Pipeline side of <see cref="FlexApiDocsExtensions"/>: serves the raw
/// OpenAPI document, the Scalar UI at <c>/docs</c>, and the LLM context files.
/// </summary>
public static class FlexApiDocsApplicationBuilderExtensions
{
    /// <summary>
    /// Call after routing is set up so the minimal-API endpoints and the Scalar route are
    /// registered alongside the controllers.
    /// </summary>
    public static WebApplication UseFlexApiDocs(this WebApplication app)
    {
        // The document the UI renders and agents fetch: generated at runtime
        // from the same attributes and XML comments that drive the routes.
        app.UseSwagger(options => options.RouteTemplate = FlexApiDocsExtensions.OpenApiRouteTemplate);

        // The spec, the interactive reference and the LLM files are
        // documentation, not account data.
        app.MapScalarApiReference(FlexApiDocsExtensions.DocsPath, options =>
            options
                .WithTitle(FlexApiDocsExtensions.ApiTitle)
                .WithOpenApiRoutePattern("/" + FlexApiDocsExtensions.OpenApiRouteTemplate)
                .AddDocument(FlexApiDocsExtensions.DocumentName, "Flex API " + FlexApiDocsExtensions.DocumentName)
                .AddPreferredSecuritySchemes(new[] { FlexApiDocsExtensions.SecuritySchemeName }))
            .AllowAnonymous();

        // llms.txt: a curated map for LLMs/agents. Plain text rather than
        // JSON, which is why it is a minimal-API endpoint and not an MVC
        // controller — it carries no response schema for Swagger to describe.
        app.MapGet(FlexApiDocsExtensions.LlmsPath, (HttpContext http, LlmsTextCache cache, Swashbuckle.AspNetCore.Swagger.ISwaggerProvider swagger) =>
                LlmsResult(http, cache.GetOrBuild(() => LlmsTextGenerator.Build(swagger.GetSwagger(FlexApiDocsExtensions.DocumentName)!)).Short))
            .AllowAnonymous()
            .ExcludeFromDescription();

        // Both files come from one cached build, so the first request to either pays for
        // generating the document and later requests reuse it.
        app.MapGet(FlexApiDocsExtensions.LlmsFullPath, (HttpContext http, LlmsTextCache cache, Swashbuckle.AspNetCore.Swagger.ISwaggerProvider swagger) =>
                LlmsResult(http, cache.GetOrBuild(() => LlmsTextGenerator.Build(swagger.GetSwagger(FlexApiDocsExtensions.DocumentName)!)).Full))
            .AllowAnonymous()
            .ExcludeFromDescription();

        return app;
    }

    /// <summary>
    /// The snapshot is built once from the OpenAPI document and holds a
    /// placeholder for the server URL: people and agents need the deployment
    /// they read it from, so it is filled in per request.
    /// </summary>
    private static Microsoft.AspNetCore.Http.IResult LlmsResult(HttpContext http, string cachedText)
    {
        // Host and PathBase come from the request, so behind a proxy the URL is only correct when
        // forwarded headers have been applied first.
        var baseUrl = $"{http.Request.Scheme}://{http.Request.Host}{http.Request.PathBase}";
        var text = cachedText.Replace("{BASE_URL}", baseUrl, StringComparison.Ordinal);
        return Results.Text(text, "text/plain", System.Text.Encoding.UTF8);
    }
}
