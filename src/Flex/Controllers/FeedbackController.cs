/*
 * Takes feedback form posts from signed-in users and checks that a subject and message are
 * present. It builds an HTML email in which every user-supplied value is HTML-encoded, and sends
 * it through the email service with the sender's address as reply-to. Each outcome is stored in
 * TempData under FeedbackSuccess or FeedbackError and followed by a redirect to Index, which is
 * where those keys are read back.
 */
using System.Net;
using Flex.Models;
using Flex.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;

namespace Flex.Controllers;

[Authorize]
public class FeedbackController : Controller
{
    private readonly IEmailService _emailService;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly ILogger<FeedbackController> _logger;

    public FeedbackController(
        IEmailService emailService,
        UserManager<ApplicationUser> userManager,
        ILogger<FeedbackController> logger)
    {
        _emailService = emailService;
        _userManager = userManager;
        _logger = logger;
    }

    public IActionResult Index()
    {
        return View();
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Submit(string feedbackType, string subject, string message)
    {
        // Whitespace-only text counts as missing. feedbackType is not checked, so a null type
        // shows as empty text in the subject and the body.
        if (string.IsNullOrWhiteSpace(subject) || string.IsNullOrWhiteSpace(message))
        {
            TempData["FeedbackError"] = "Subject and message are required.";
            return RedirectToAction("Index");
        }

        var user = await _userManager.GetUserAsync(User);
        // The literal "Unknown" stands in when no user record can be loaded for the principal.
        var userEmail = user?.Email ?? "Unknown";
        // Null name parts concatenate as empty strings. With only a first name, "First " trims to
        // "First". With neither part, " " trims to "" and the email is used instead.
        var userName = (user?.FirstName + " " + user?.LastName).Trim();
        if (string.IsNullOrEmpty(userName))
        {
            userName = userEmail;
        }

        var emailSubject = $"[FLEX BETA] {feedbackType}: {subject}";
        // HtmlEncode makes user text show literally rather than be parsed as markup. pre-wrap
        // keeps the message's own line breaks.
        var body = $@"
                <h2>Flex Beta Feedback</h2>
                <table style='border-collapse: collapse; margin-bottom: 20px;'>
                    <tr><td style='padding: 5px 15px 5px 0; font-weight: bold;'>From:</td><td>{WebUtility.HtmlEncode(userName)} ({WebUtility.HtmlEncode(userEmail)})</td></tr>
                    <tr><td style='padding: 5px 15px 5px 0; font-weight: bold;'>Type:</td><td>{WebUtility.HtmlEncode(feedbackType)}</td></tr>
                    <tr><td style='padding: 5px 15px 5px 0; font-weight: bold;'>Subject:</td><td>{WebUtility.HtmlEncode(subject)}</td></tr>
                </table>
                <h3>Message</h3>
                <div style='background-color: #f5f5f5; padding: 15px; border-radius: 5px; white-space: pre-wrap;'>{WebUtility.HtmlEncode(message)}</div>
                <hr>
                <p style='color: #666; font-size: 12px;'>Sent from Flex Beta Feedback Form</p>";

        // The service reports success as a bool. A failure is shown to the user but is not logged
        // here.
        var success = await _emailService.SendEmailAsync(
            "beta-feedback@mail.example",
            emailSubject,
            body,
            replyTo: userEmail
        );

        if (success)
        {
            TempData["FeedbackSuccess"] = "Your feedback has been sent. Thank you!";
            _logger.LogInformation("Beta feedback sent from {User}: {Subject}", userEmail, subject);
        }
        else
        {
            TempData["FeedbackError"] = "Failed to send feedback. Please try again later.";
        }

        return RedirectToAction("Index");
    }
}
