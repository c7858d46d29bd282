using System.ComponentModel.DataAnnotations;
using System.Reflection;

namespace Flex.Extensions;

public static class EnumExtensions
{
    /// <summary>
    /// The member's [Display(Name = ...)] text, or the member name when it has none
    /// (e.g. JobStatus.InProgress gives "In Progress").
    /// </summary>
    public static string GetDisplayName(this Enum value)
    {
        var member = value.GetType().GetMember(value.ToString()).FirstOrDefault();
        return member?.GetCustomAttribute<DisplayAttribute>()?.GetName() ?? value.ToString();
    }
}
