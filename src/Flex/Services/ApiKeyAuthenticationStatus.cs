/*
 * Outcomes of an API key check; the zero default is Valid.
 */
namespace Flex.Services;

public enum ApiKeyAuthenticationStatus
{
    Valid = 0,
    Invalid = 1,
    Expired = 2,
    IpNotAllowed = 3
}
