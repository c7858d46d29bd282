/*
 * Serves two anonymous pages: an about page filled with runtime details through ViewBag, and a
 * user manual rendered from a Markdown file into HTML. Both resolve their files against the
 * process's current working directory, so the results depend on where the app was started from.
 */
using System.Reflection;
using Markdig;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Flex.Controllers
{
    [AllowAnonymous]
    public class AboutController : Controller
    {
        private readonly IWebHostEnvironment _environment;

        public AboutController(IWebHostEnvironment environment)
        {
            _environment = environment;
        }

        public IActionResult Index()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            var version = assembly.GetName().Version?.ToString() ?? "1.0.0";
            // The build date is the last-write time of the executing assembly's file in local
            // time, so copying or redeploying that file changes it.
            var buildTime = System.IO.File.GetLastWriteTime(assembly.Location);

            ViewBag.Version = "1.0.0-beta";
            ViewBag.BuildDate = buildTime;
            ViewBag.Environment = _environment.EnvironmentName;
            ViewBag.DotNetVersion = Environment.Version.ToString();
            // These paths are only displayed and never opened; they come from the working
            // directory, not the content root.
            ViewBag.DatabasePath = Path.Combine(Directory.GetCurrentDirectory(), "FlexDB.db");
            ViewBag.LogPath = Path.Combine(Directory.GetCurrentDirectory(), "Logs");

            return View();
        }

        public IActionResult Manual()
        {
            var manualPath = Path.Combine(Directory.GetCurrentDirectory(), "USER_MANUAL.md");

            if (!System.IO.File.Exists(manualPath))
            {
                // A missing file gives a 404 with a plain-text message instead of the view.
                return NotFound("User manual not found.");
            }

            var markdownContent = System.IO.File.ReadAllText(manualPath);

            var pipeline = new MarkdownPipelineBuilder()
                .UseAdvancedExtensions()
                .UseAutoIdentifiers() // This will add id="..." to headers
                .Build();

            // The view receives the converted Markdown as a ready HTML string through
            // ViewBag.ManualContent.
            var htmlContent = Markdown.ToHtml(markdownContent, pipeline);

            ViewBag.ManualContent = htmlContent;
            return View();
        }
    }
}
