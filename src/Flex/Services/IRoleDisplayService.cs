namespace Flex.Services;

/// <summary>
/// Org-scoped role read queries. Stays in Flex.Core: Models/Identity types only, no request-context session reads.
/// </summary>
public interface IRoleDisplayService
{
    /// <summary>
    /// Wire name → display name for possibly-deduped built-in names: a generic label is used only when the bare wire name is unique among all active built-ins, else the wire name is disambiguated by its business title.
    /// </summary>
    Task<string> GetRoleDisplayNameAsync(string roleName);

    /// <summary>
    /// Built-in wire names → their present generic title, else custom role name, written
    /// through badge transforms, else the first highlight.
    /// </summary>
    Task<Dictionary<string, string>> GetRoleDisplayNamesAsync(IEnumerable<string> roleNames);
}
