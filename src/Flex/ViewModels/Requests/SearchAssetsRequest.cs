namespace Flex.ViewModels.Requests;

/// <summary>Body of Calculations/SearchAssetProperties: item properties at one location whose item or property name contains SearchTerm.</summary>
public class SearchAssetsRequest
{
    public int? LocationId { get; set; }
    public string? SearchTerm { get; set; }
}
