/*
 * Kinds of item change passed to the change log, implicitly numbered from zero.
 */
namespace Flex.Models;

public enum ChangeType
{
    Created,
    Updated,
    Deleted,
    LocationChanged,
    ParentChanged,
    PropertyChanged,
}
