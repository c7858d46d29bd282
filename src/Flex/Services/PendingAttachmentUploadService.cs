using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

/// <summary>
/// The other half of background job attachments: an upload that settles as
/// pending is retried here on a timer instead of surfacing as an error. The
/// first pass runs shortly after start so rows left pending at shutdown clear
/// without waiting an interval.
/// </summary>
public sealed class PendingAttachmentUploadService : BackgroundService
{
    private static readonly TimeSpan FirstDelay = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(10);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<PendingAttachmentUploadService> _logger;

    public PendingAttachmentUploadService(
        IServiceScopeFactory scopeFactory,
        ILogger<PendingAttachmentUploadService> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // The first pass runs two minutes after start, not a full interval later.
            await Task.Delay(FirstDelay, stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                // A failed pass is logged and the loop continues. Cancellation passes through to
                // end the service.
                try
                {
                    using var scope = _scopeFactory.CreateScope();
                    var store = scope.ServiceProvider.GetRequiredService<IJobAttachmentStore>();
                    // At most 50 uploads settle per pass, and the rest wait for the next one: 120
                    // pending take three passes, about twenty minutes after the first.
                    var settled = await store.UploadPendingAsync(50, stoppingToken);
                    if (settled > 0)
                    {
                        _logger.LogInformation(
                            "Pending attachment uploads: {Count} settled", settled);
                    }
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    _logger.LogWarning(exception,
                        "Pending attachment upload pass failed; retrying later");
                }
                // The wait starts when a pass ends, so passes never overlap and the gap is ten
                // minutes between passes, not a fixed schedule.
                await Task.Delay(Interval, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }
}
