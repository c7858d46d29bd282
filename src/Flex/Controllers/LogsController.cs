/*
 * Lists, shows, downloads and prunes the application's log files, which sit in a Logs folder under
 * the content root and match the flex-*.log pattern. Index builds a list of the newest files for
 * the page. View and Download take a file name from that list and apply the same name and path
 * checks before touching disk. Clear deletes files not written in 30 days. Each action catches its
 * own exceptions, logs them and redirects with a TempData message instead of failing the request.
 * Both authorization attributes apply, so a caller needs the ManageLogs policy and the SystemAdmin
 * role.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;

namespace Flex.Controllers
{
    /// <summary>
    /// System logs controller - allows viewing application logs
    /// </summary>
    [Authorize(Policy = "ManageLogs")]
    [Authorize(Roles = "SystemAdmin")]
    public class LogsController : Controller
    {
        private readonly IWebHostEnvironment _environment;
        private readonly ILogger<LogsController> _logger;

        /// <summary>
        /// Wires the controller to the environment, logger.
        /// </summary>
        public LogsController(IWebHostEnvironment environment, ILogger<LogsController> logger)
        {
            _environment = environment;
            _logger = logger;
        }

        /// <summary>
        /// Returns logs page.
        /// </summary>
        public IActionResult Index()
        {
            try
            {
                // The folder path is rebuilt from the content root in every action, so each
                // request resolves the Logs folder the same way.
                var logsPath = Path.Combine(_environment.ContentRootPath, "Logs");
                var logFiles = new List<LogFileViewModel>();

                // A missing folder is not an error: the page renders with an empty list.
                if (Directory.Exists(logsPath))
                {
                    var dirInfo = new DirectoryInfo(logsPath);
                    // Files are sorted newest first by last write time and capped at 30, so older
                    // matching files stay on disk but are not listed.
                    var files = dirInfo.GetFiles("flex-*.log")
                        .OrderByDescending(f => f.LastWriteTime)
                        .Take(30); // Show last 30 log files

                    foreach (var file in files)
                    {
                        // SizeInKB uses integer division, so a 1,500-byte file shows as 1 and
                        // anything under 1,024 bytes shows as 0.
                        logFiles.Add(new LogFileViewModel
                        {
                            FileName = file.Name,
                            FilePath = file.FullName,
                            LastModified = file.LastWriteTime,
                            SizeInKB = file.Length / 1024
                        });
                    }
                }

                return View(logFiles);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading log files");
                TempData["Error"] = "Unable to load log files.";
                // Failures go to the home page rather than back to Index, because Index is the
                // action that failed.
                return RedirectToAction("Index", "Home");
            }
        }

        /// <summary>
        /// Returns the rendered contents of log file.
        /// </summary>
        /// <param name="fileName">File name.</param>
        [HttpGet]
        public IActionResult View(string fileName)
        {
            // This first check runs on the raw name, so null, empty or any name containing ".." is
            // refused before a path is built.
            if (string.IsNullOrEmpty(fileName) || fileName.Contains(".."))
            {
                return BadRequest("Invalid file name");
            }

            try
            {
                var logsPath = Path.Combine(_environment.ContentRootPath, "Logs");
                // Path.Combine returns fileName alone when it is a rooted path, so the StartsWith
                // test that follows rejects such names by requiring the result to still begin with
                // the Logs folder path.
                var filePath = Path.Combine(logsPath, fileName);

                // Security check to prevent directory traversal
                if (!filePath.StartsWith(logsPath))
                {
                    return BadRequest("Invalid file path");
                }

                if (!System.IO.File.Exists(filePath))
                {
                    return NotFound();
                }

                // Read last 1000 lines to avoid loading huge files
                var lines = ReadLastLines(filePath, 1000);
                // Only the last 1,000 lines reach the view, joined with the platform newline into
                // one string.
                ViewBag.FileName = fileName;
                ViewBag.LogContent = string.Join(Environment.NewLine, lines);

                return View();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error viewing log file: {FileName}", fileName);
                TempData["Error"] = "Unable to read log file.";
                // Read errors return to the list page with the message carried in TempData.
                return RedirectToAction("Index");
            }
        }

        /// <summary>
        /// Returns the rendered contents of download.
        /// </summary>
        /// <param name="fileName">File name.</param>
        [HttpGet]
        public IActionResult Download(string fileName)
        {
            if (string.IsNullOrEmpty(fileName) || fileName.Contains(".."))
            {
                return BadRequest("Invalid file name");
            }

            try
            {
                var logsPath = Path.Combine(_environment.ContentRootPath, "Logs");
                // The download path goes through the same name and prefix checks as View.
                var filePath = Path.Combine(logsPath, fileName);

                // Security check to prevent directory traversal
                if (!filePath.StartsWith(logsPath))
                {
                    return BadRequest("Invalid file path");
                }

                if (!System.IO.File.Exists(filePath))
                {
                    return NotFound();
                }

                // Unlike View, this reads the whole file into memory and sends it as text/plain,
                // using the requested name as the download file name.
                var fileBytes = System.IO.File.ReadAllBytes(filePath);
                return File(fileBytes, "text/plain", fileName);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error downloading log file: {FileName}", fileName);
                TempData["Error"] = "Unable to download log file.";
                return RedirectToAction("Index");
            }
        }

        /// <summary>
        /// Clear old logs
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult Clear()
        {
            try
            {
                var logsPath = Path.Combine(_environment.ContentRootPath, "Logs");
                if (Directory.Exists(logsPath))
                {
                    var dirInfo = new DirectoryInfo(logsPath);
                    // The cutoff is 30 days before the local current time, compared with each
                    // file's local last write time, and only flex-*.log files are considered.
                    var oldFiles = dirInfo.GetFiles("flex-*.log")
                        .Where(f => f.LastWriteTime < DateTime.Now.AddDays(-30));

                    foreach (var file in oldFiles)
                    {
                        try
                        {
                            // A file that cannot be deleted is skipped, so the remaining files are
                            // still processed.
                            file.Delete();
                        }
                        catch { /* Ignore errors on individual files */ }
                    }
                }

                // The success message is set even when no files matched or some deletions were
                // skipped.
                TempData["Success"] = "Old log files cleared successfully.";
                
                // User.Identity?.Name may be null, and it is then logged as null.
                _logger.LogInformation("Log files older than 30 days were cleared by user {User}", 
                    User.Identity?.Name);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error clearing old log files");
                TempData["Error"] = "Unable to clear old log files.";
            }

            return RedirectToAction("Index");
        }

        private List<string> ReadLastLines(string filePath, int lineCount)
        {
            var lines = new List<string>();
            
            // FileShare.ReadWrite allows opening a file that another handle still has open for
            // writing, such as a log that is still being written.
            using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(fileStream, System.Text.Encoding.UTF8))
            {
                // Read all lines, then keep only the last ones
                var allLines = new List<string>();
                string? line;
                while ((line = reader.ReadLine()) != null)
                {
                    allLines.Add(line);
                }

                var startIndex = Math.Max(0, allLines.Count - lineCount);
                for (int i = startIndex; i < allLines.Count; i++)
                {
                    lines.Add(allLines[i]);
                }
            }

            return lines;
        }
    }

    /// <summary>
    /// View model for logFile.
    /// </summary>
    public class LogFileViewModel
    {
        /// <summary>
        /// FileName is the value that View and Download accept, while FilePath holds the full
        /// server path.
        /// </summary>
        public string FileName { get; set; } = string.Empty;
        public string FilePath { get; set; } = string.Empty;
        public DateTime LastModified { get; set; }
        public long SizeInKB { get; set; }
    }
}
