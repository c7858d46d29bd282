/*
 * This service runs the outstanding-status update for every organization: once at startup if it
 * has not yet run today, then daily at 2am local time. The date of the last completed pass is
 * stored as a "yyyy-MM-dd" string in a SystemSettings row; CheckAndRunIfNeeded reads it and
 * RunStatusUpdate writes it. Timer ticks go through RunDailyCheck, whose semaphore skips a tick
 * while the previous one is still running. StopAsync stops the timer, cancels the shared linked
 * token and waits up to five seconds for the latest timer-started task.
 */
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;

namespace Flex.Services;

public class OutstandingStatusBackgroundService : BackgroundService
{
    private readonly ILogger<OutstandingStatusBackgroundService> _logger;
    private readonly IServiceProvider _serviceProvider;
    private System.Threading.Timer? _timer;
    /// <summary>
    /// This offset is added to local midnight to get each day's run time.
    /// </summary>
    private readonly TimeSpan _runTime = new TimeSpan(2, 0, 0); // 2am
    private readonly SemaphoreSlim _semaphore = new(1, 1);
    private const string LAST_RUN_SETTING_KEY = "OutstandingStatus_LastRunDate";
    /// <summary>
    /// This holds only the most recent timer-started run; the startup run is awaited directly and
    /// is not tracked here.
    /// </summary>
    private Task? _currentTask;
    private CancellationTokenSource? _cts;

    public OutstandingStatusBackgroundService(
        ILogger<OutstandingStatusBackgroundService> logger,
        IServiceProvider serviceProvider)
    {
        _logger = logger;
        _serviceProvider = serviceProvider;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Outstanding Status Background Service is starting.");
        _cts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);

        // Check if we need to run the update immediately
        await CheckAndRunIfNeeded(_cts.Token);

        // Calculate time until next scheduled run
        var now = DateTime.Now;
        // Example: started at 14:30, today's 02:00 has already passed, so the next run moves to
        // tomorrow at 02:00, 11h30m away. Started at 01:15, the first tick comes in 45 minutes.
        var nextRun = now.Date.Add(_runTime);
        // Starting at exactly 02:00 is not later than nextRun, so the due time is zero and a tick
        // fires at once.
        if (now > nextRun)
        {
            nextRun = nextRun.AddDays(1);
        }

        var timeUntilNextRun = nextRun - now;
        _logger.LogInformation($"Next outstanding status check scheduled for {nextRun:yyyy-MM-dd HH:mm:ss}");

        // Set up timer to run daily at 2am
        _timer = new System.Threading.Timer(_ =>
        {
            if (!_cts.Token.IsCancellationRequested)
            {
                // Timer ticks do not check the stored last-run date. A startup run before 2am is
                // therefore followed by another run at 2am the same day.
                _currentTask = Task.Run(() => RunDailyCheck(_cts.Token), _cts.Token);
            }
        }, null, timeUntilNextRun, TimeSpan.FromDays(1));

        try
        {
            await Task.Delay(Timeout.Infinite, stoppingToken);
        }
        catch (TaskCanceledException)
        {
            _logger.LogInformation("Outstanding Status Background Service cancellation requested.");
        }
    }

    private async Task CheckAndRunIfNeeded(CancellationToken cancellationToken)
    {
        try
        {
            // Both sides are local dates: today here, and the stored value, which is also written
            // from DateTime.Today.
            var today = DateTime.Today;

            // Get the last run date from database
            DateTime lastRunDate = DateTime.MinValue;
            
            using (var scope = _serviceProvider.CreateScope())
            {
                var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
                
                var lastRunSetting = await dbContext.SystemSettings
                    .FirstOrDefaultAsync(s => s.SettingKey == LAST_RUN_SETTING_KEY, cancellationToken);

                // A missing or unparseable setting leaves lastRunDate at MinValue, which is
                // earlier than any real date, so the update runs.
                if (lastRunSetting != null && DateTime.TryParse(lastRunSetting.SettingValue, out var parsedDate))
                {
                    lastRunDate = parsedDate.Date;
                }
            }

            // If haven't run today, run immediately
            if (lastRunDate < today)
            {
                _logger.LogInformation("Outstanding status check has not been run today. Running now...");
                // This startup run happens before the timer exists, so it does not take the
                // semaphore.
                await RunStatusUpdate(cancellationToken);
            }
            else
            {
                _logger.LogInformation($"Outstanding status check already completed today at {lastRunDate:yyyy-MM-dd}");
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is swallowed here so that ExecuteAsync can carry on to its own
            // cancellation handling.
            _logger.LogInformation("Outstanding status check cancelled during startup.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking if outstanding status update is needed");
        }
    }

    private async Task RunDailyCheck(CancellationToken cancellationToken)
    {
        // A timeout of zero skips this tick instead of waiting if a previous check still holds the
        // semaphore.
        if (!await _semaphore.WaitAsync(0, cancellationToken))
        {
            _logger.LogWarning("Skipping daily check - previous check still running");
            return;
        }

        try
        {
            _logger.LogInformation("Starting scheduled daily outstanding status check...");
            await RunStatusUpdate(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Daily outstanding status check cancelled.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during scheduled outstanding status check");
        }
        finally
        {
            _semaphore.Release();
        }
    }

    private async Task RunStatusUpdate(CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogInformation("Running outstanding status update...");

            // Create a new scope for each organization
            var orgIds = new List<int>();
            {
                using var scope = _serviceProvider.CreateScope();
                var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
                // The organization ids are loaded in their own short scope, which is disposed
                // before the loop starts.
                orgIds = await dbContext.Organizations.Select(o => o.Id).ToListAsync(cancellationToken);
            }

            foreach (var organizationId in orgIds)
            {
                // Cancellation is checked only between organizations, because
                // UpdateOutstandingStatusesAsync is not given the token.
                cancellationToken.ThrowIfCancellationRequested();
                
                try
                {
                    // Each organization gets a fresh scope, and so its own DbContext and services;
                    // one organization's failure does not affect the next.
                    using var scope = _serviceProvider.CreateScope();
                    var outstandingStatusService = scope.ServiceProvider.GetRequiredService<IOutstandingStatusService>();
                    await outstandingStatusService.UpdateOutstandingStatusesAsync(organizationId);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // Failures are logged and the loop continues. The last-run date is still
                    // recorded afterwards, so the failed organization is not retried at the next
                    // startup.
                    _logger.LogError(ex, "Error running outstanding status update for organization {OrganizationId}", organizationId);
                }
            }

            // Record the last run date in the database
            {
                using var scope = _serviceProvider.CreateScope();
                var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

                var today = DateTime.Today;
                
                var lastRunSetting = await dbContext.SystemSettings
                    .FirstOrDefaultAsync(s => s.SettingKey == LAST_RUN_SETTING_KEY, cancellationToken);

                if (lastRunSetting == null)
                {
                    lastRunSetting = new SystemSetting
                    {
                        SettingKey = LAST_RUN_SETTING_KEY,
                        Description = "Last run date for outstanding status check"
                    };
                    dbContext.SystemSettings.Add(lastRunSetting);
                }

                // This format is what DateTime.TryParse in CheckAndRunIfNeeded reads back.
                lastRunSetting.SettingValue = today.ToString("yyyy-MM-dd");
                lastRunSetting.LastUpdated = DateTime.UtcNow;

                await dbContext.SaveChangesAsync(cancellationToken);
                _logger.LogInformation($"Outstanding status update completed successfully at {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Outstanding status update cancelled.");
            // The rethrow lets RunDailyCheck or CheckAndRunIfNeeded log the cancellation in their
            // own way.
            throw;
        }
        catch (Exception ex)
        {
            // A failure while loading ids or saving the date leaves the stored date unchanged, so
            // the next startup runs the update again.
            _logger.LogError(ex, "Error running outstanding status update");
        }
    }

    public override async Task StopAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Outstanding Status Background Service is stopping.");
        
        _timer?.Change(Timeout.Infinite, 0);
        _cts?.Cancel();

        // The wait is capped at five seconds; Task.WhenAny returns without rethrowing, whether the
        // run faulted or the delay was cancelled.
        if (_currentTask != null && !_currentTask.IsCompleted)
        {
            _logger.LogInformation("Waiting for current outstanding status check to complete...");
            try
            {
                await Task.WhenAny(_currentTask, Task.Delay(TimeSpan.FromSeconds(5), stoppingToken));
                if (_currentTask.IsCompleted)
                {
                    _logger.LogInformation("Outstanding status check completed successfully during shutdown.");
                }
                else
                {
                    _logger.LogWarning("Outstanding status check did not complete within timeout period - forcing shutdown.");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while waiting for outstanding status check to complete.");
            }
        }

        await base.StopAsync(stoppingToken);
    }

    public override void Dispose()
    {
        _timer?.Dispose();
        _cts?.Dispose();
        // The semaphore is disposed even if a cancelled run is still in progress.
        _semaphore?.Dispose();
        base.Dispose();
    }
}
