/*
 * Lowercase, hyphenated string keys for the scheduling and text-messaging modules.
 */
namespace Flex.Modules;

public static class ModuleKeys
{
    public const string Scheduling = "scheduling";
    public const string TextMessaging = "text-messaging";
}
