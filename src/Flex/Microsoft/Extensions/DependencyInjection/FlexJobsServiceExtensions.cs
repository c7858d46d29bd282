using Flex.Services;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Registration extensions for Core's Jobs + scheduling services
/// (<see cref="IJobWorkflowService"/>/<see cref="IJobLineService"/>/<see cref="IJobLineSearchService"/> and
/// related services), registered as scoped.
/// </summary>
public static class FlexJobsServiceExtensions
{
    /// <summary>
    /// Registers Core's Jobs + scheduling services — the work-order lifecycle service
    /// (<see cref="IJobWorkflowService"/>), work-order edits
    /// (<see cref="IJobEditService"/>), job-line CRUD (<see cref="IJobLineService"/>),
    /// job-line search (<see cref="IJobLineSearchService"/>),
    /// job checklists (<see cref="IJobChecklistService"/>), outbound texts
    /// (<see cref="IOutboundTextService"/>), schedule-group CRUD (<see cref="IScheduleGroupService"/>),
    /// the job-type catalog (<see cref="IJobTypeService"/>), the job-progress tags
    /// (<see cref="IJobProgressTagService"/>), reminder tasks
    /// (<see cref="IReminderTaskService"/>) and job photos (<see cref="IJobPhotoService"/>),
    /// registered as scoped.
    /// </summary>
    public static IServiceCollection AddFlexJobsServices(this IServiceCollection services)
    {
        // These use AddScoped, not TryAdd. Calling the method twice appends duplicate descriptors,
        // and a single resolve returns the last one. Any job binding the host wired beforehand is
        // therefore shadowed.
        services.AddScoped<IJobWorkflowService, JobWorkflowService>();
        services.AddScoped<IJobEditService, JobEditService>();
        services.AddScoped<IJobLineService, JobLineService>();
        services.AddScoped<IJobLineSearchService, JobLineSearchService>();
        services.AddScoped<IJobChecklistService, JobChecklistService>();
        services.AddScoped<IOutboundTextService, OutboundTextService>();
        services.AddScoped<IScheduleGroupService, ScheduleGroupService>();
        services.AddScoped<IJobTypeService, JobTypeService>();
        services.AddScoped<IJobProgressTagService, JobProgressTagService>();
        services.AddScoped<IReminderTaskService, ReminderTaskService>();
        services.AddScoped<IJobPhotoService, JobPhotoService>();

        return services;
    }
}
