using System;
using System.Collections.Generic;

namespace Flex.Data;

/// <summary>
/// AspNetUsers columns whose sync name differs from the ApplicationUser property that stores them:
/// a foreign-key sync id the server resolves for a user row is written to the mapped property's
/// column. A column not listed here keeps its own name. ApplicationUser renames none of its
/// columns, so the map is empty; a renamed column gets its entry here.
/// </summary>
public static class AspNetUsersSyncColumnMap
{
    /// <summary>Sync column name → ApplicationUser property name, compared ignoring case.</summary>
    public static readonly IReadOnlyDictionary<string, string> ColumnToPropertyName =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}
