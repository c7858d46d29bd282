namespace Flex.ViewModels.Settings;

public class ApiKeysIndexViewModel
{
    public List<ApiKeyListItemViewModel> Keys { get; set; } = new();
    /// <summary>
    /// Both settings index models carry IsWebHosted, so the views can change their output depending
    /// on how the app is hosted.
    /// </summary>
    public bool IsWebHosted { get; set; }
}

public class ApiKeyPermissionGroupViewModel
{
    public string Category { get; set; } = string.Empty;
    public List<ApiKeyPermissionOptionViewModel> Permissions { get; set; } = new();
}
