using Flex.Api;

namespace Microsoft.AspNetCore.Builder;

public static class FlexApiRateLimitHeadersExtensions
{
    /// <summary>
    /// Applies the rate-limit headers to every response by delegating to FlexApiRateLimitState
    /// when the response starts.
    /// </summary>
    public static IApplicationBuilder UseFlexApiRateLimitHeaders(this IApplicationBuilder app) => app.Use(async (context, next) =>
    {
        var state = context.RequestServices.GetRequiredService<FlexApiRateLimitState>();

        // OnStarting runs just before the headers are sent, the last point at which they can be
        // added. The static lambda gets its state through the tuple, not a closure.
        context.Response.OnStarting(static s =>
        {
            var (st, ctx) = (ValueTuple<FlexApiRateLimitState, HttpContext>)s;
            st.ApplyHeaders(ctx);
            return Task.CompletedTask;
        }, (state, context));

        await next();
    });
}
