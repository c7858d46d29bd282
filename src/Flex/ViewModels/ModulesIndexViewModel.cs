using Flex.Modules;
using Flex.Services;

namespace Flex.ViewModels;

/// <summary>
/// View model for the /modules page, organized by industry.
/// </summary>
public class ModulesIndexViewModel
{
    /// <summary>The user's current industry.</summary>
    public string? CurrentIndustry { get; set; }

    /// <summary>Industries in display order.</summary>
    public IReadOnlyList<FlexIndustry> Industries { get; set; } = Array.Empty<FlexIndustry>();

    /// <summary>Flat list of module status views.</summary>
    public IReadOnlyList<ModuleStatusView> Modules { get; set; } = Array.Empty<ModuleStatusView>();

    /// <summary>Active billing provider key.</summary>
    public string BillingProviderKey { get; set; } = "sandbox";

    /// <summary>Pre-expanded module key.</summary>
    public string? HighlightModuleKey { get; set; }

    /// <summary>True if the user has permission to manage modules.</summary>
    public bool CanManage { get; set; }
}
