using System.Collections.Generic;

namespace Flex.Services
{
    /// <summary>
    /// Cache of the active module key sets used by <see cref="IModuleService"/>.
    /// </summary>
    public interface IModuleCache
    {
        /// <summary>
        /// Returns false on a miss; the caller then loads the set and calls Set.
        /// </summary>
        bool TryGet(string key, out IReadOnlySet<string> value);
        /// <summary>
        /// Stores a read-only set, so cached entries are not changed in place.
        /// </summary>
        void Set(string key, IReadOnlySet<string> value);
        /// <summary>
        /// Call after activation or deactivation so the next read reloads the set.
        /// </summary>
        void Remove(string key);
    }
}
