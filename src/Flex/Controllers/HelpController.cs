using Flex.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Flex.Controllers;

/// <summary>
/// Serves the user manual and getting-started guide public, no sign-in, inside
/// the real layout.
/// </summary>
[AllowAnonymous]
[Route("help")]
public class HelpController : Controller
{
    /// <summary>
    /// The single support product: one flat per-address invoice priced at
    /// exactly this, covering up to four hours of remote support.
    /// </summary>
    public const string SupportBlockPrice = "$520";
    /// <summary>
    /// Price and hours reach every help page through the ViewBag, so changing these constants
    /// changes the text the views show.
    /// </summary>
    public const int SupportBlockHours = 4;

    private readonly HelpRenderer _help;

    public HelpController(HelpRenderer help)
    {
        _help = help;
    }

    /// <summary>
    /// The bare /help address lands on the getting-started guide as a permanent
    /// redirect.
    /// </summary>
    [HttpGet("")]
    public IActionResult Index() => RedirectPermanent("/help/getting-started");

    [HttpGet("getting-started")]
    public IActionResult GettingStarted() => Page("getting-started", "GettingStarted");

    /// <summary>
    /// The manual lives at /help/manual.
    /// </summary>
    [HttpGet("manual")]
    public IActionResult Manual() => Page("manual", "Manual");

    /// <summary>
    /// Legacy .html links keep working: the page name becomes the
    /// new page (introduction.html -> /help/introduction).
    /// </summary>
    [HttpGet("{page}.html")]
    public IActionResult LegacyHtml(string page)
        => RedirectPermanent($"/help/{page}");

    /// <summary>
    /// The support offering: one flat $520 per-address invoice covering up to
    /// four hours of remote support (the "support block").
    /// </summary>
    [HttpGet("support")]
    public IActionResult Support()
    {
        // The support page has no rendered document, so its title is fixed here and the view is
        // the one named after the action.
        SetChrome("support", "Support blocks");
        return View();
    }

    /// <summary>True when the request asks for the static export form of this page.</summary>
    private bool IsStaticExport
    {
        get
        {
            // A missing "static" parameter reads as an empty string, so only "1" or any casing of
            // "true" switches the static export on.
            string value = Request.Query["static"].ToString();
            return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// The search index in one shot: every anchored section of both documents as
    /// {page, id, title, level, text}. Small and cached.
    /// </summary>
    [HttpGet("index.json")]
    [ResponseCache(Duration = 300)]
    public IActionResult SearchIndex()
        => Json(_help.Index().Select(s => new { page = s.Page, id = s.Id, title = s.Title, level = s.Level, text = s.Text }));

    private IActionResult Page(string page, string viewName)
    {
        HelpRenderer.Document? document = _help.Get(page);
        // An unknown page name from the renderer gives a 404 with a plain message rather than an
        // empty shell page.
        if (document == null)
        {
            return NotFound($"{page} content not found.");
        }
        SetChrome(page, document.Title);
        return View(viewName, document);
    }

    /// <summary>ViewBag chrome shared by the pages the shell view renders.</summary>
    private void SetChrome(string page, string title)
    {
        ViewBag.Title = title;
        ViewBag.HelpPage = page;
        // An anonymous visitor has no identity, so this is false rather than a null error.
        ViewBag.SignedIn = User.Identity?.IsAuthenticated ?? false;
        ViewBag.Static = IsStaticExport;
        // The canonical address always uses the fixed public host, whatever host served the
        // request.
        ViewBag.Canonical = $"https://www.product.example/help/{page}";
        ViewBag.SupportBlockPrice = SupportBlockPrice;
        ViewBag.SupportBlockHours = SupportBlockHours;
    }
}
