using System.ComponentModel.DataAnnotations;

namespace Flex.ViewModels;

/// <summary>Second-step sign-in with the 6-digit authenticator code.</summary>
public class LoginWith2faViewModel
{
    /// <summary>
    /// The length of 6 to 7 allows one character beyond the six digits, as in "123 456". Digits
    /// themselves are not checked here.
    /// </summary>
    [Required(ErrorMessage = "Enter the code from your authenticator app.")]
    [StringLength(7, MinimumLength = 6, ErrorMessage = "The code is 6 digits.")]
    [DataType(DataType.Text)]
    [Display(Name = "Authenticator code")]
    public string TwoFactorCode { get; set; } = "";

    public bool RememberMe { get; set; }

    [Display(Name = "Remember this machine")]
    public bool RememberMachine { get; set; }
}

/// <summary>Second-step sign-in via a single-use recovery code.</summary>
public class LoginWithRecoveryCodeViewModel
{
    /// <summary>
    /// There is no length or format rule, so any non-empty text passes validation.
    /// </summary>
    [Required(ErrorMessage = "Enter one of your recovery codes.")]
    [DataType(DataType.Text)]
    [Display(Name = "Recovery code")]
    public string RecoveryCode { get; set; } = "";

    public bool RememberMe { get; set; }
}

/// <summary>Enable-authenticator step: the first 6-digit code shown by the new key.</summary>
public class EnableAuthenticatorViewModel
{
    /// <summary>
    /// Uses the same 6 to 7 length window as the sign-in code.
    /// </summary>
    [Required(ErrorMessage = "Enter the 6-digit code your app shows.")]
    [StringLength(7, MinimumLength = 6, ErrorMessage = "The code is 6 digits.")]
    [DataType(DataType.Text)]
    [Display(Name = "Verification code")]
    public string Code { get; set; } = "";

    /// <summary>Current password entered with the verification code.</summary>
    [DataType(DataType.Password)]
    [Display(Name = "Current password")]
    public string? CurrentPassword { get; set; }

    /// <summary>Manual-entry key shown alongside the QR code.</summary>
    public string? SharedKey { get; set; }

    /// <summary>otpauth:// provisioning URI for the QR code.</summary>
    public string? AuthenticatorUri { get; set; }
}
