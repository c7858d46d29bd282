using Flex.Models;

namespace Flex.ViewModels.Jobs;

/// <summary>
/// One category bucket of tags for the batch-assign tag palette.
/// </summary>
public sealed record JobProgressTagGroup(string GroupName, IReadOnlyList<JobProgressTag> Tags);
