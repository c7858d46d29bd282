using Flex.Api;

namespace Microsoft.AspNetCore.Builder;

/// <summary>
/// Makes the API answer exceptions and empty status codes with RFC 7807
/// problem details. Without it the host returns a bare 500 with no body,
/// which explains nothing. <see cref="ApiProblem"/> writes the error contract.
/// </summary>
public static class FlexApiErrorHandlingExtensions
{
    /// <summary>
    /// Call first in the pipeline; middleware registered before this is not wrapped.
    /// </summary>
    public static IApplicationBuilder UseFlexApiErrorHandling(this IApplicationBuilder app)
    {
        // Must sit outside routing, auth and the handlers (it wraps everything
        // the app adds after itself) so it also catches authorization,
        // rate-limit and body-binding failures.
        app.UseExceptionHandler(new ExceptionHandlerOptions
        {
            AllowStatusCode404Response = true,

            // Owns both logging and the wire format.
            ExceptionHandler = async context =>
            {
                // Null when no exception feature is present; logging then records no exception
                // object.
                var error = context.Features.Get<Microsoft.AspNetCore.Diagnostics.IExceptionHandlerFeature>()?.Error;

                // The caller went away (mid-request disconnect); there is no
                // one to answer, and a 500 would just be noise.
                if (context.RequestAborted.IsCancellationRequested && error is OperationCanceledException)
                {
                    return;
                }

                // Logged under the fixed category "Flex.Api" so filtering by that name catches
                // every unhandled API error.
                var logger = context.RequestServices.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>().CreateLogger("Flex.Api");
                logger.LogError(error, "Unhandled exception on {Method} {Path}", context.Request.Method, context.Request.Path);

                await ApiProblem.WriteAsync(context, StatusCodes.Status500InternalServerError, "Internal Server Error",
                    "An unexpected error occurred. Quote the traceId when reporting it.");
            }
        });

        // Empty 4xx/5xx results (typically from auth or routing) get a
        // problem-detail body too, so the error contract holds for every
        // failure and not just the exception path.
        app.UseStatusCodePages(async statusContext =>
        {
            var http = statusContext.HttpContext;
            // Only runs when the response has no body and has not started, so handlers that write
            // their own problem detail are left alone.
            var status = http.Response.StatusCode;
            var reason = Microsoft.AspNetCore.WebUtilities.ReasonPhrases.GetReasonPhrase(status);
            // Unknown codes have no reason phrase, so "Error" keeps title non-empty.
            await ApiProblem.WriteAsync(http, status, string.IsNullOrEmpty(reason) ? "Error" : reason);
        });

        return app;
    }
}
