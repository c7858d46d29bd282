using Flex.Models;
using Flex.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Flex.Controllers;

/// <summary>
/// The authenticator-app enrolment page the two-factor gate sends members to
/// (<see cref="Flex.Middleware.TwoFactorEnrollmentMiddleware.SetupPath"/>): the key to scan or type,
/// then the first code, which turns two-factor on and shows the recovery codes once. Local Identity
/// holds the key on a web-hosted server.
/// </summary>
public partial class AccountController
{
    [HttpGet]
    [Authorize]
    public async Task<IActionResult> EnableAuthenticator()
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return NotFound();
        return View(await WithAuthenticatorKeyAsync(user, new EnableAuthenticatorViewModel()));
    }

    [HttpPost]
    [Authorize]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> EnableAuthenticator(EnableAuthenticatorViewModel model)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return NotFound();

        if (ModelState.IsValid)
        {
            var code = AuthenticatorSetup.NormalizeAuthenticatorCode(model.Code);
            var valid = await _userManager.VerifyTwoFactorTokenAsync(
                user, _userManager.Options.Tokens.AuthenticatorTokenProvider, code);
            if (valid)
            {
                await _userManager.SetTwoFactorEnabledAsync(user, true);
                var recoveryCodes = await _userManager.GenerateNewTwoFactorRecoveryCodesAsync(user, AuthenticatorSetup.RecoveryCodeCount);
                _logger.LogInformation("User {Email} turned on two-factor sign-in", user.Email);
                return View("ShowRecoveryCodes", recoveryCodes!.ToList());
            }
            ModelState.AddModelError(nameof(model.Code), "The verification code is not valid.");
        }

        return View(await WithAuthenticatorKeyAsync(user, model));
    }

    /// <summary>The account's authenticator key (a new one when it has none), for manual entry and the QR code.</summary>
    private async Task<EnableAuthenticatorViewModel> WithAuthenticatorKeyAsync(ApplicationUser user, EnableAuthenticatorViewModel model)
    {
        var key = await _userManager.GetAuthenticatorKeyAsync(user);
        if (string.IsNullOrEmpty(key))
        {
            await _userManager.ResetAuthenticatorKeyAsync(user);
            key = await _userManager.GetAuthenticatorKeyAsync(user);
        }
        model.SharedKey = AuthenticatorSetup.FormatKey(key);
        model.AuthenticatorUri = AuthenticatorSetup.BuildOtpAuthUri(user.Email, key!);
        return model;
    }
}
