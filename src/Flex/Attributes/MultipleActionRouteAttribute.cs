using Microsoft.AspNetCore.Mvc.ApplicationModels;

namespace Flex.Attributes;

/// <summary>How the extra action names of <see cref="MultipleActionRouteAttribute"/> are called.</summary>
public enum RouteOptionsAttribute
{
    /// <summary>Called from page script (fetch/XHR) rather than by a link or a plain form.</summary>
    Ajax,
}

/// <summary>
/// Lets one action answer under further action names of its controller as well as its own, e.g.
/// <c>LocationTransfers/UpdateStatus</c> also as <c>LocationTransfers/UpdateTransferStatus</c>.
/// The action keeps its own conventional route; each further name gets an attribute route.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class MultipleActionRouteAttribute : Attribute, IActionModelConvention
{
    public MultipleActionRouteAttribute(string[] actionNames, RouteOptionsAttribute options)
    {
        ActionNames = actionNames;
        Options = options;
    }

    public IReadOnlyList<string> ActionNames { get; }
    public RouteOptionsAttribute Options { get; }

    public void Apply(ActionModel action)
    {
        // An action with attribute routes is no longer reached by the conventional route, so its
        // own name is added as one of them.
        var template = action.Controller.ControllerName + "/";
        var existing = action.Selectors[0];
        foreach (var name in ActionNames.Prepend(action.ActionName).Distinct())
        {
            var selector = new SelectorModel(existing) { AttributeRouteModel = new AttributeRouteModel { Template = template + name } };
            action.Selectors.Add(selector);
        }
        action.Selectors.Remove(existing);
    }
}

/// <summary>
/// Marks a POST action that the page may send again before the previous call has finished (e.g. a
/// status strip clicked twice); the action itself must stay correct when two calls overlap.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class AllowParallelPostAttribute : Attribute
{
}
