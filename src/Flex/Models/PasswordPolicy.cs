using System.Linq;
using Microsoft.AspNetCore.Identity;

namespace Flex.Models;

/// <summary>
/// The application-wide password rule: at least <see cref="MinLength"/> characters with an uppercase
/// letter, a lowercase letter, a digit and a symbol. It is enforced through Identity's password
/// options, configured by <see cref="Apply"/>, and through the <see cref="StrongPasswordAttribute"/>
/// attribute on request models.
/// </summary>
public static class PasswordPolicy
{
    /// <summary>
    /// Description and ErrorMessage spell "8" as a literal, so change them together with this
    /// value.
    /// </summary>
    public const int MinLength = 8;

    /// <summary>The rule in human terms, for labels and hints.</summary>
    public const string Description = "at least 8 characters with an uppercase letter, a lowercase letter, a digit and a symbol";

    /// <summary>The single shared error message, used by both the Identity validator and the attribute.</summary>
    public const string ErrorMessage = "Password must be at least 8 characters with an uppercase letter, a lowercase letter, a digit and a symbol.";

    /// <summary>Configure an <see cref="IdentityOptions"/> password block to enforce the rule.</summary>
    public static void Apply(PasswordOptions options)
    {
        options.RequiredLength = MinLength;
        options.RequireUppercase = true;
        options.RequireLowercase = true;
        options.RequireDigit = true;
        options.RequireNonAlphanumeric = true;
    }

    /// <summary>True when the password satisfies the rule.</summary>
    public static bool IsValid(string? password) => Validate(password) is null;

    /// <summary>
    /// The reason the password is too weak, or null when it's acceptable.
    /// </summary>
    public static string? Validate(string? password)
    {
        // Length counts UTF-16 characters, so a character outside the Basic Multilingual Plane
        // counts as two.
        if (string.IsNullOrEmpty(password) || password!.Length < MinLength)
        {
            return ErrorMessage;
        }

        // Any character that is not an ASCII letter or digit counts as a symbol, including a space
        // or "é". So "Abcdefg1!" passes, and "Abcdefg1" fails for lack of a symbol.
        bool upper = password.Any(IsUpper), lower = password.Any(IsLower),
             digit = password.Any(IsDigit), symbol = password.Any(c => !IsUpper(c) && !IsLower(c) && !IsDigit(c));
        return upper && lower && digit && symbol ? null : ErrorMessage;
    }

    // Explicit ASCII checks: any other character counts as a symbol.
    private static bool IsUpper(char c) => c is >= 'A' and <= 'Z';
    private static bool IsLower(char c) => c is >= 'a' and <= 'z';
    private static bool IsDigit(char c) => c is >= '0' and <= '9';
}

/// <summary>
/// Data-annotations validation for the app-wide password rule. Applied to the password properties on
/// the request models, so a weak password is rejected at model binding before any handler runs.
/// Empty/null values pass — <c>[Required]</c> already handles an absent field.
/// </summary>
[System.AttributeUsage(System.AttributeTargets.Property | System.AttributeTargets.Field)]
public sealed class StrongPasswordAttribute : System.ComponentModel.DataAnnotations.ValidationAttribute
{
    /// <summary>
    /// The attribute and the validator share one message, so both paths show identical text.
    /// </summary>
    public StrongPasswordAttribute() : base(PasswordPolicy.ErrorMessage)
    {
    }

    /// <summary>
    /// Non-string values and empty strings pass here. An absent or empty password must be rejected
    /// by [Required].
    /// </summary>
    public override bool IsValid(object? value)
        => value is not string s || s.Length == 0 || PasswordPolicy.IsValid(s);
}
