/*
 * Declares result codes for user administration, custom role writes and deletes, and admin
 * removal; each enum lists Success first, so it is the default value.
 */
namespace Flex.ViewModels.Users;

public enum UserAdminOutcome
{
    Success,
    NotFound,
    Forbidden,
    ValidationFailed,
    RemoteUnavailable,
    RemoteFailed,
    Conflict,
}

public enum CustomRoleWriteOutcome
{
    Success,
    NotFound,
    ValidationFailed,
    Forbidden,
    DuplicateName,
}

public enum CustomRoleDeleteOutcome
{
    Success,
    NotFound,
    InUse,
    Failed,
}

public enum AdminRemovalOutcome
{
    Success,
    NotFound,
    Forbidden,
    Conflict,
    ValidationFailed,
    RemoteUnavailable,
    RemoteFailed,
}
