/*
 * Serves the organization settings area of the MVC app: business options, blocked states, reply-to
 * email, logo, payment credentials, API keys and outbound webhooks. Each action resolves the
 * signed-in user and scopes every read and write to that user's OrganizationId. Settings actions
 * share one rule: when the organization has no settings row yet, they create a default row, unless
 * a sync-enabled device has not finished its first pull, in which case they redirect away. Logo
 * upload is a two-step flow: UploadLogo stores a temporary file and proposes a centered 3:1 crop,
 * then CropAndSaveLogo turns it into a main JPEG and a thumbnail. API keys and webhook signing
 * secrets are shown exactly once, passed from the POST action to a display action through
 * TempData.
 */
using Flex.Models;
using Flex.Data;
using Flex.ViewModels;
using Flex.ViewModels.Settings;
using Flex.Extensions;
using Flex.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.ComponentModel.DataAnnotations;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;

namespace Flex.Controllers
{
    /// <summary>
    /// Because the policy sits on the class, it applies to every action below, including the JSON
    /// Square test and the one-time key and secret pages. Each action then narrows its work to the
    /// current user's organization.
    /// </summary>
    [Authorize(Policy = "ManageOrganizations")] // organization settings
    public class SettingsController : Controller
    {
        /// <summary>
        /// The EF Core context is shared by all actions. Each action makes its changes on tracked
        /// entities and commits them with a single SaveChangesAsync call.
        /// </summary>
        private readonly ApplicationDbContext _context;
        private readonly UserManager<ApplicationUser> _userManager;
        private readonly IWebHostEnvironment _environment;
        private readonly ILogger<SettingsController> _logger;
        private readonly ICredentialEncryptionService _encryptionService;
        private readonly IPaymentService _paymentService;
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Only IsFirstPullPending reads this tracker. A null last-sync time for an organization is
        /// treated as meaning that no first sync has finished yet.
        /// </summary>
        private readonly IOrganizationSyncTracker _syncTracker;
        private readonly IApiKeyService _apiKeyService;

        /// <summary>Minimum allowed device lease length, in days.</summary>
        public const int MinDeviceLeaseDays = 7;
        /// <summary>Maximum allowed device lease length, in days.</summary>
        public const int MaxDeviceLeaseDays = 90;
        /// <summary>Validation message shown when the lease length is outside the allowed range.</summary>
        public const string DeviceLeaseRangeError = "Device lease must be between 7 and 90 days.";

        /// <summary>
        /// Used in UploadLogo to pick the crop box. The 600x200 and 150x50 resize boxes in
        /// CropAndSaveLogo keep the same 3:1 shape.
        /// </summary>
        private const double LogoAspectRatio = 3.0; // Width:Height = 3:1
        private const int LogoTargetWidth = 600;
        private const int LogoThumbnailWidth = 150;
        /// <summary>
        /// 5 * 1024 * 1024 = 5,242,880 bytes. It is compared with IFormFile.Length using
        /// greater-than, so a file of exactly that size is accepted.
        /// </summary>
        private readonly long _maxFileSize = 5 * 1024 * 1024; // 5MB
        /// <summary>
        /// Checked against the lower-cased extension of the uploaded file name, so ".PNG" is
        /// accepted. Of these types, only ".svg" skips the crop step.
        /// </summary>
        private readonly string[] _allowedExtensions = { ".jpg", ".jpeg", ".png", ".gif", ".svg" };

        /// <summary>TempData key carrying the one-time plaintext API key from <see cref="CreateApiKey(ViewModels.Settings.CreateApiKeyViewModel)"/>
        /// to <see cref="ApiKeyCreated"/>.</summary>
        public const string ApiKeyPlaintextTempDataKey = "ApiKeyPlaintext";
        /// <summary>
        /// Private because only CreateApiKey writes this key and only ApiKeyCreated reads it,
        /// alongside the public plaintext key.
        /// </summary>
        private const string ApiKeyNameTempDataKey = "ApiKeyName";

        /// <summary>TempData key carrying the one-time webhook signing secret from
        /// <see cref="CreateWebhook(ViewModels.Settings.CreateWebhookViewModel)"/> to <see cref="WebhookCreated"/>.</summary>
        public const string WebhookSecretTempDataKey = "WebhookSecret";
        /// <summary>
        /// Paired with WebhookSecretTempDataKey so that WebhookCreated can show which URL the
        /// one-time secret belongs to.
        /// </summary>
        private const string WebhookUrlTempDataKey = "WebhookUrl";

        /// <summary>
        /// All dependencies come from dependency injection. The constructor only stores them and
        /// does no other work.
        /// </summary>
        public SettingsController(
            ApplicationDbContext context,
            UserManager<ApplicationUser> userManager,
            IWebHostEnvironment environment,
            ILogger<SettingsController> logger,
            ICredentialEncryptionService encryptionService,
            IPaymentService paymentService,
            IConfiguration configuration,
            IOrganizationSyncTracker syncTracker,
            IApiKeyService apiKeyService)
        {
            _context = context;
            _userManager = userManager;
            _environment = environment;
            _logger = logger;
            _encryptionService = encryptionService;
            _paymentService = paymentService;
            _configuration = configuration;
            _syncTracker = syncTracker;
            _apiKeyService = apiKeyService;
        }

        /// <summary>
        /// True when this is a companion device (sync on) that has never completed
        /// its first sync for <paramref name="organizationId"/>. Settings are
        /// synced entities, so a fresh device has no settings row yet — the tenant
        /// baseline row is downloaded by the first pull instead of created here.
        /// </summary>
        private bool IsFirstPullPending(int organizationId)
        {
            // GetValue<bool> returns false when "Sync:Enabled" is missing. Without that setting
            // this method is false, and callers create a default settings row immediately.
            return _configuration.GetValue<bool>("Sync:Enabled")
                && _syncTracker.GetLastSyncTime(organizationId) == null;
        }

        /// <summary>
        /// Shared by every action that would otherwise insert a default settings row. It sends the
        /// user to Home rather than to Index, because Index would hit the same pending-pull check
        /// again.
        /// </summary>
        private IActionResult StillDownloadingRedirect()
        {
            TempData["Error"] = "Your organization's data is still downloading. Please try again in a moment.";
            return RedirectToAction("Index", "Home");
        }

        // GET: Settings
        public async Task<IActionResult> Index()
        {
            // GetUserAsync returns null when the principal no longer maps to a stored user.
            // Challenge then sends the request through the authentication scheme instead of
            // failing on user.OrganizationId.
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Challenge();
            }

            // At most one settings row per organization is expected. If several exist,
            // FirstOrDefaultAsync picks one without any defined ordering.
            var settings = await _context.OrganizationSettings
                .FirstOrDefaultAsync(s => s.OrganizationId == user.OrganizationId);

            if (settings == null)
            {
                // On a companion device mid-first-pull the baseline row may not have arrived
                // yet; creating one here would race the pull (SaveChanges is per entity).
                if (IsFirstPullPending(user.OrganizationId))
                    return StillDownloadingRedirect();

                // Create default settings if they don't exist
                settings = OrganizationSettings.CreateDefault(user.OrganizationId, user.Email, _configuration.GetValue<bool>("Sync:Enabled"));

                _context.OrganizationSettings.Add(settings);
                // The default row is saved before rendering. This guarantees the row exists for
                // later posts such as UpdateBlockedStates and the payment POST, which return
                // NotFound rather than creating one.
                await _context.SaveChangesAsync();
            }

            // Load blocked states into ViewBag
            ViewBag.BlockedStates = string.IsNullOrEmpty(settings.BlockedStates)
                ? new List<string>()
                : settings.BlockedStates.Split(',').ToList();

            // Load organization logo info
            var organization = await _context.Organizations
                .FirstOrDefaultAsync(o => o.Id == user.OrganizationId);

            // If the organization row is missing, the page shows the name "Organization" and no
            // logo instead of failing.
            ViewBag.OrganizationName = organization?.Name ?? "Organization";
            ViewBag.LogoPath = organization?.LogoPath;
            // HasLogo comes from the same LogoPath, so both null and an empty string count as
            // having no logo.
            ViewBag.HasLogo = !string.IsNullOrEmpty(organization?.LogoPath);

            return View(settings);
        }

        // POST: Settings/UpdateBusinessOperations
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> UpdateBusinessOperations(string jobsDisplayName, bool allowNegativeInventory = false, bool counterSalesMode = false, int? deviceLeaseDays = null)
        {
            // Every update action starts the same way: resolve the user, or issue a Challenge when
            // the user cannot be found.
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Challenge();
            }

            // Validate the lease length before any persistence, so an out-of-range value
            // is rejected without leaving the settings row tracked by the context.
            if (deviceLeaseDays.HasValue && (deviceLeaseDays.Value < MinDeviceLeaseDays || deviceLeaseDays.Value > MaxDeviceLeaseDays))
            {
                // Worked range: 7 and 90 are accepted, while 6 or 91 are rejected with this
                // message. A null value skips the check and leaves the stored lease unchanged.
                TempData["Error"] = DeviceLeaseRangeError;
                return RedirectToAction(nameof(Index));
            }

            var settings = await _context.OrganizationSettings
                .FirstOrDefaultAsync(s => s.OrganizationId == user.OrganizationId);

            if (settings == null)
            {
                if (IsFirstPullPending(user.OrganizationId))
                    return StillDownloadingRedirect();
                // The new row is only added here, not saved. The single SaveChangesAsync below
                // inserts it together with the values set after this block.
                settings = OrganizationSettings.CreateDefault(user.OrganizationId, user.Email, _configuration.GetValue<bool>("Sync:Enabled"));
                _context.OrganizationSettings.Add(settings);
            }

            // Update business operations settings (operation mode is fixed to Hybrid, the all-in-one mode)
            settings.OperationMode = BusinessOperationMode.Hybrid;
            // These menu flags are forced on every save: jobs shown and sales orders hidden,
            // whatever the form sends.
            settings.ShowJobsMenu = true;
            settings.ShowSalesOrdersMenu = false;
            // Both flags default to false. An unchecked checkbox is absent from the posted form,
            // so leaving it unchecked switches the feature off.
            settings.AllowNegativeInventory = allowNegativeInventory;
            settings.CounterSalesMode = counterSalesMode;
            if (deviceLeaseDays.HasValue)
            {
                // Written only when the form supplied a value that passed the range check above.
                settings.DeviceLeaseDays = deviceLeaseDays.Value;
            }
            // Update jobs display name
            settings.JobsDisplayName = !string.IsNullOrWhiteSpace(jobsDisplayName)
                ? jobsDisplayName.Trim()
                : "Jobs";
            // Every settings update in this controller writes the same audit pair: the UTC time
            // and the editing user's email.
            settings.UpdatedDate = DateTime.UtcNow;
            settings.UpdatedBy = user.Email;

            // One save commits both a newly added default row, if any, and the field changes
            // above.
            await _context.SaveChangesAsync();

            TempData["Success"] = "Business operation settings updated successfully!";
            return RedirectToAction(nameof(Index));
        }

        // POST: Settings/UpdateBlockedStates
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> UpdateBlockedStates(string[] blockedStates)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Challenge();
            }

            var settings = await _context.OrganizationSettings
                .FirstOrDefaultAsync(s => s.OrganizationId == user.OrganizationId);

            if (settings == null)
            {
                // Unlike the other settings updates, a missing row is reported as NotFound here
                // rather than created. Index normally creates the row first.
                return NotFound();
            }

            // The values are joined with "," to match the Split(',') in Index. Example:
            // ["CA","NY"] is stored as "CA,NY". A null or empty array clears the field, which
            // Index then reads back as an empty list. Values are neither trimmed nor
            // de-duplicated.
            settings.BlockedStates = blockedStates != null && blockedStates.Any()
                ? string.Join(",", blockedStates)
                : string.Empty;
            settings.UpdatedDate = DateTime.UtcNow;
            settings.UpdatedBy = user.Email;

            await _context.SaveChangesAsync();

            TempData["Success"] = "Blocked states updated successfully!";
            return RedirectToAction(nameof(Index));
        }

        // POST: Settings/UpdateEmailSettings
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> UpdateEmailSettings(string? emailReplyToAddress)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Challenge();
            }

            // Treat blank input as "not set" so the Reply-To header is simply omitted.
            emailReplyToAddress = string.IsNullOrWhiteSpace(emailReplyToAddress)
                ? null
                : emailReplyToAddress.Trim();

            // A new EmailAddressAttribute checks the format only; nothing is sent. For example,
            // "sales@" fails and returns an error without touching the database.
            if (emailReplyToAddress != null && !new EmailAddressAttribute().IsValid(emailReplyToAddress))
            {
                TempData["Error"] = "Please enter a valid reply-to email address.";
                return RedirectToAction(nameof(Index));
            }

            var settings = await _context.OrganizationSettings
                .FirstOrDefaultAsync(s => s.OrganizationId == user.OrganizationId);

            if (settings == null)
            {
                if (IsFirstPullPending(user.OrganizationId))
                    return StillDownloadingRedirect();
                settings = OrganizationSettings.CreateDefault(user.OrganizationId, user.Email, _configuration.GetValue<bool>("Sync:Enabled"));
                _context.OrganizationSettings.Add(settings);
            }

            // A null value, from blank input, clears any stored reply-to address.
            settings.EmailReplyToAddress = emailReplyToAddress;
            settings.UpdatedDate = DateTime.UtcNow;
            settings.UpdatedBy = user.Email;

            await _context.SaveChangesAsync();

            TempData["Success"] = "Email settings updated successfully!";
            return RedirectToAction(nameof(Index));
        }

        // POST: Settings/UploadLogo
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> UploadLogo(IFormFile logoFile)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Challenge();
            }

            // Both a missing file part and a zero-byte file end here, before the size and type
            // checks.
            if (logoFile == null || logoFile.Length == 0)
            {
                TempData["Error"] = "Please select a file to upload.";
                return RedirectToAction(nameof(Index));
            }

            // Validate file size
            if (logoFile.Length > _maxFileSize)
            {
                TempData["Error"] = "File size must not exceed 5MB.";
                return RedirectToAction(nameof(Index));
            }

            // Validate file extension
            var extension = Path.GetExtension(logoFile.FileName).ToLowerInvariant();
            // The type is judged only from the client-supplied file name's extension. The actual
            // contents are first examined when ImageSharp loads the file.
            if (!_allowedExtensions.Contains(extension))
            {
                TempData["Error"] = "Invalid file type. Allowed types: JPG, JPEG, PNG, GIF, SVG.";
                return RedirectToAction(nameof(Index));
            }

            try
            {
                // For SVG, save directly without cropping
                if (extension == ".svg")
                {
                    // SVG files skip the crop page. SaveLogoDirectly stores them as they are, with
                    // their own extension and content type.
                    return await SaveLogoDirectly(logoFile);
                }

                // Save temporary file for cropping
                var tempFolder = Path.Combine(_environment.WebRootPath, "uploads", "temp");
                Directory.CreateDirectory(tempFolder);

                // The user id and a fresh GUID keep concurrent uploads from overwriting each
                // other's temporary files.
                var tempFileName = $"temp_{user.Id}_{Guid.NewGuid()}{extension}";
                var tempPath = Path.Combine(tempFolder, tempFileName);

                using (var stream = new FileStream(tempPath, FileMode.Create))
                {
                    // The upload is written to disk before it is loaded. This lets the CropLogo
                    // page show it from /uploads/temp and lets CropAndSaveLogo reload it in the
                    // next request.
                    await logoFile.CopyToAsync(stream);
                }

                // Load image to get dimensions
                using var image = await Image.LoadAsync(tempPath);

                // Calculate crop area to maintain 3:1 aspect ratio
                int cropWidth, cropHeight, cropX, cropY;

                // Worked example for a wider image: 1200x300 has a ratio of 4, which is above 3.
                // The crop is 900x300 at x=150, y=0, trimming 150 pixels from each side.
                if ((double)image.Width / image.Height > LogoAspectRatio)
                {
                    // Image is wider than 3:1, crop width
                    cropHeight = image.Height;
                    cropWidth = (int)(cropHeight * LogoAspectRatio);
                    cropX = (image.Width - cropWidth) / 2;
                    cropY = 0;
                }
                else
                {
                    // Image is taller than 3:1, crop height
                    cropWidth = image.Width;
                    // Worked example for a taller image: 600x400 has a ratio of 1.5. The crop is
                    // 600x200 at x=0, y=100. The cast truncates, so 1000 wide gives a height of
                    // 333.
                    cropHeight = (int)(cropWidth / LogoAspectRatio);
                    cropX = 0;
                    cropY = (image.Height - cropHeight) / 2;
                }

                // Redirect to crop page with image info
                var model = new LogoCropViewModel
                {
                    TempImagePath = $"/uploads/temp/{tempFileName}",
                    OriginalFileName = logoFile.FileName,
                    OriginalWidth = image.Width,
                    OriginalHeight = image.Height,
                    CropWidth = cropWidth,
                    CropHeight = cropHeight,
                    CropX = cropX,
                    CropY = cropY
                };

                // The view is rendered directly rather than redirected. Its form posts the
                // LogoCropViewModel, with any adjusted crop values, back to CropAndSaveLogo.
                return View("CropLogo", model);
            }
            catch (Exception ex)
            {
                // Any failure lands here, including a temp-write error or a file ImageSharp cannot
                // decode. The user gets a generic message and the exception is logged.
                _logger.LogError(ex, "Error uploading logo");
                TempData["Error"] = "An error occurred while uploading the logo.";
                return RedirectToAction(nameof(Index));
            }
        }

        // POST: Settings/CropAndSaveLogo
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> CropAndSaveLogo(LogoCropViewModel model)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Challenge();
            }

            try
            {
                var organization = await _context.Organizations
                    .FirstOrDefaultAsync(o => o.Id == user.OrganizationId);

                if (organization == null)
                {
                    return NotFound();
                }

                // Remember old logo so it can be deleted once the new one is saved
                var oldLogoPath = organization.LogoPath;

                // Get temp file path (must resolve inside the uploads/temp folder)
                var tempFolder = Path.GetFullPath(Path.Combine(_environment.WebRootPath, "uploads", "temp"));
                // TempImagePath comes from the posted form. The leading slash is removed,
                // separators are converted, and GetFullPath resolves any ".." segments before the
                // containment check below.
                var tempPath = Path.GetFullPath(Path.Combine(_environment.WebRootPath,
                    model.TempImagePath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar)));

                // The folder path plus a trailing separator means the file must sit inside
                // uploads/temp. A path like "/uploads/temp/../logos/x.jpg" resolves outside that
                // folder and is refused, as is a sibling folder whose name only starts with
                // "temp".
                if (!tempPath.StartsWith(tempFolder + Path.DirectorySeparatorChar, StringComparison.Ordinal)
                    || !System.IO.File.Exists(tempPath))
                {
                    TempData["Error"] = "Temporary file not found. Please upload the logo again.";
                    return RedirectToAction(nameof(Index));
                }

                // Load image
                var fileId = Guid.NewGuid();
                // The main logo and the thumbnail share one fileId, so the thumbnail name is the
                // main name with "_thumb" before ".jpg".
                var uploadsFolder = Path.Combine(_environment.WebRootPath, "uploads", "logos");
                Directory.CreateDirectory(uploadsFolder);

                // The crop rectangle is taken from the posted model as it is. An ImageSharp error
                // for an out-of-bounds rectangle is caught by the handler below.
                using (var image = await Image.LoadAsync(tempPath))
                {
                    // Crop the image
                    image.Mutate(x => x.Crop(new Rectangle(
                        model.CropX,
                        model.CropY,
                        model.CropWidth,
                        model.CropHeight)));

                    // Resize to target dimensions (maintain 3:1 ratio)
                    var mainLogoName = $"org_{organization.Id}_{fileId}.jpg";
                    var mainLogoPath = Path.Combine(uploadsFolder, mainLogoName);

                    // ResizeMode.Max fits the image inside 600x200 while keeping its proportions.
                    // Example: a 900x300 crop becomes 600x200.
                    image.Mutate(x => x.Resize(new ResizeOptions
                    {
                        Size = new Size(LogoTargetWidth, 200),
                        Mode = ResizeMode.Max
                    }));

                    // Save as JPEG with compression
                    await image.SaveAsJpegAsync(mainLogoPath, new SixLabors.ImageSharp.Formats.Jpeg.JpegEncoder
                    {
                        Quality = 85
                    });

                    // Create thumbnail
                    var thumbnailName = $"org_{organization.Id}_{fileId}_thumb.jpg";
                    var thumbnailPath = Path.Combine(uploadsFolder, thumbnailName);

                    // The thumbnail resize runs on the image that was already resized and saved as
                    // the main logo. A 600x200 main logo therefore becomes 150x50. The main logo
                    // must be saved before this step.
                    image.Mutate(x => x.Resize(new ResizeOptions
                    {
                        Size = new Size(LogoThumbnailWidth, 50),
                        Mode = ResizeMode.Max
                    }));

                    // Output is JPEG whatever the source format, so PNG and GIF uploads are
                    // converted. This is why LogoContentType is set to image/jpeg below.
                    await image.SaveAsJpegAsync(thumbnailPath, new SixLabors.ImageSharp.Formats.Jpeg.JpegEncoder
                    {
                        Quality = 90
                    });

                    // Update database
                    organization.LogoPath = $"/uploads/logos/{mainLogoName}";
                    organization.LogoContentType = "image/jpeg";
                    // The database is updated before the old files are deleted. If the save
                    // throws, the old logo is still on disk and still referenced.
                    await _context.SaveChangesAsync();

                    // Delete old logo if exists
                    if (!string.IsNullOrEmpty(oldLogoPath))
                    {
                        // Deletion uses the path captured before LogoPath was overwritten. Reading
                        // organization.LogoPath here would remove the new logo instead.
                        DeleteOldLogo(oldLogoPath);
                    }

                    // Clean up temp file
                    if (System.IO.File.Exists(tempPath))
                    {
                        // The temp file is removed only on this success path. If an earlier step
                        // throws, the file stays in uploads/temp.
                        System.IO.File.Delete(tempPath);
                    }

                    // Runs only after both files, the database update and the cleanup have
                    // succeeded.
                    _logger.LogInformation($"Logo uploaded and optimized for organization {organization.Id}");
                    TempData["Success"] = "Logo uploaded and optimized successfully!";
                }
            }
            catch (Exception ex)
            {
                // Any exception in the steps above is logged. The method still ends with the
                // redirect to Index, now carrying an error message.
                _logger.LogError(ex, "Error processing logo");
                TempData["Error"] = "An error occurred while processing the logo.";
            }

            return RedirectToAction(nameof(Index));
        }

        // Helper method to save SVG files directly
        private async Task<IActionResult> SaveLogoDirectly(IFormFile logoFile)
        {
            // Called only from UploadLogo, after the user and the file have passed its checks. The
            // user is looked up again here rather than passed in.
            var user = await _userManager.GetUserAsync(User);
            var organization = await _context.Organizations
                .FirstOrDefaultAsync(o => o.Id == user.OrganizationId);

            if (organization == null)
            {
                return NotFound();
            }

            // Delete old logo if exists
            if (!string.IsNullOrEmpty(organization.LogoPath))
            {
                // In this flow the old files are deleted before the new file is written and before
                // the database is saved.
                DeleteOldLogo(organization.LogoPath);
            }

            var extension = Path.GetExtension(logoFile.FileName).ToLowerInvariant();
            // The extension is kept, so the stored path ends in ".svg". DeleteOldLogo will
            // therefore not look for a thumbnail later.
            var fileName = $"org_{organization.Id}_{Guid.NewGuid()}{extension}";
            var uploadsFolder = Path.Combine(_environment.WebRootPath, "uploads", "logos");

            if (!Directory.Exists(uploadsFolder))
            {
                Directory.CreateDirectory(uploadsFolder);
            }

            var filePath = Path.Combine(uploadsFolder, fileName);

            using (var fileStream = new FileStream(filePath, FileMode.Create))
            {
                await logoFile.CopyToAsync(fileStream);
            }

            organization.LogoPath = $"/uploads/logos/{fileName}";
            // The content type is taken from the ContentType value the client sent with the
            // upload.
            organization.LogoContentType = logoFile.ContentType;
            await _context.SaveChangesAsync();

            _logger.LogInformation($"SVG logo uploaded for organization {organization.Id}");
            TempData["Success"] = "Logo uploaded successfully!";
            return RedirectToAction(nameof(Index));
        }

        // POST: Settings/RemoveLogo
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> RemoveLogo()
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Challenge();
            }

            try
            {
                var organization = await _context.Organizations
                    .FirstOrDefaultAsync(o => o.Id == user.OrganizationId);

                if (organization == null)
                {
                    return NotFound();
                }

                // Delete logo files
                if (!string.IsNullOrEmpty(organization.LogoPath))
                {
                    DeleteOldLogo(organization.LogoPath);
                }

                // Update database
                organization.LogoPath = null;
                organization.LogoContentType = null;
                await _context.SaveChangesAsync();

                _logger.LogInformation($"Logo removed for organization {organization.Id}");
                TempData["Success"] = "Logo removed successfully!";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error removing logo");
                TempData["Error"] = "An error occurred while removing the logo.";
            }

            return RedirectToAction(nameof(Index));
        }

        // Helper method to delete old logo files
        private void DeleteOldLogo(string logoPath)
        {
            // Returning early on an empty path lets callers pass LogoPath without checking it
            // first.
            if (string.IsNullOrEmpty(logoPath)) return;

            try
            {
                // Delete main logo
                var fullPath = logoPath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
                // The web path "/uploads/logos/x.jpg" becomes a path under WebRootPath, mirroring
                // how CropAndSaveLogo built it.
                var physicalPath = Path.Combine(_environment.WebRootPath, fullPath);

                // A file that is already missing is skipped without logging, so removing a logo
                // whose file is gone still succeeds.
                if (System.IO.File.Exists(physicalPath))
                {
                    System.IO.File.Delete(physicalPath);
                    _logger.LogInformation($"Deleted old logo file: {physicalPath}");
                }

                // Delete thumbnail if it's a JPEG (we also save thumbnails for JPEGs)
                if (logoPath.EndsWith(".jpg"))
                {
                    // Rebuilds the thumbnail name that CropAndSaveLogo used. Example:
                    // "org_5_<id>.jpg" becomes "org_5_<id>_thumb.jpg".
                    var thumbnailPath = physicalPath.Replace(".jpg", "_thumb.jpg");
                    if (System.IO.File.Exists(thumbnailPath))
                    {
                        System.IO.File.Delete(thumbnailPath);
                        _logger.LogInformation($"Deleted old thumbnail file: {thumbnailPath}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so CropAndSaveLogo, SaveLogoDirectly and
                // RemoveLogo carry on after a failed file deletion.
                _logger.LogError(ex, $"Error deleting old logo file: {logoPath}");
            }
        }

        // GET: Settings/PaymentSettings
        public async Task<IActionResult> PaymentSettings()
        {
            // Shows the payment form. It creates and saves a default settings row first if none
            // exists, subject to the first-pull check.
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Challenge();
            }

            var settings = await _context.OrganizationSettings
                .FirstOrDefaultAsync(s => s.OrganizationId == user.OrganizationId);

            if (settings == null)
            {
                if (IsFirstPullPending(user.OrganizationId))
                    return StillDownloadingRedirect();
                // Create default settings if they don't exist
                settings = OrganizationSettings.CreateDefault(user.OrganizationId, user.Email, _configuration.GetValue<bool>("Sync:Enabled"));
                _context.OrganizationSettings.Add(settings);
                // Saved immediately so that the payment POST, which returns NotFound on a missing
                // row, has a row to update.
                await _context.SaveChangesAsync();
            }

            // Mask credentials for display (show only that they're configured)
            var maskedSettings = new OrganizationSettings
            {
                Id = settings.Id,
                OrganizationId = settings.OrganizationId,
                PaymentProcessingEnabled = settings.PaymentProcessingEnabled,
                PaymentProcessor = settings.PaymentProcessor,
                SquareEnvironment = settings.SquareEnvironment,
                AllowPartialPayments = settings.AllowPartialPayments,
                RequireDepositOnOrders = settings.RequireDepositOnOrders,
                DefaultDepositPercentage = settings.DefaultDepositPercentage,
                SendPaymentReceipts = settings.SendPaymentReceipts,
                PaymentReceiptEmailTemplate = settings.PaymentReceiptEmailTemplate,
                RowVersion = settings.RowVersion,
                // Masked credential fields (show only if configured, not actual values)
                SquareAccessToken = string.IsNullOrEmpty(settings.SquareAccessToken) ? null : "***CONFIGURED***",
                SquareApplicationId = string.IsNullOrEmpty(settings.SquareApplicationId) ? null : "***CONFIGURED***",
                SquareLocationId = string.IsNullOrEmpty(settings.SquareLocationId) ? null : "***CONFIGURED***"
            };

            // maskedSettings is a new object that is never attached to the context. The stored,
            // encrypted credentials are left as they are, and the view receives only a marker or
            // null for each credential field.
            return View(maskedSettings);
        }

        // POST: Settings/PaymentSettings
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> PaymentSettings(OrganizationSettings model)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Challenge();
            }

            try
            {
                // The POST updates an existing row only. It never creates one.
                var settings = await _context.OrganizationSettings
                    .FirstOrDefaultAsync(s => s.OrganizationId == user.OrganizationId);

                if (settings == null)
                {
                    return NotFound();
                }

                // Update payment settings
                settings.PaymentProcessingEnabled = model.PaymentProcessingEnabled;
                // Non-credential fields are copied straight from the bound model with no range or
                // value checks here.
                settings.PaymentProcessor = model.PaymentProcessor;
                settings.SquareEnvironment = model.SquareEnvironment;

                // Only update credentials if they're provided and not masked
                if (!string.IsNullOrWhiteSpace(model.SquareAccessToken))
                {
                    // Encrypt if not already encrypted
                    if (!_encryptionService.IsValid(model.SquareAccessToken))
                    {
                        // A value that IsValid rejects is treated as plaintext and encrypted. A
                        // value it accepts is stored as it is. A blank field skips the whole block
                        // and keeps the stored credential.
                        settings.SquareAccessToken = _encryptionService.Encrypt(model.SquareAccessToken);
                    }
                    else
                    {
                        settings.SquareAccessToken = model.SquareAccessToken;
                    }
                }

                if (!string.IsNullOrWhiteSpace(model.SquareApplicationId))
                {
                    // Encrypt if not already encrypted
                    if (!_encryptionService.IsValid(model.SquareApplicationId))
                    {
                        // Same rule as for the access token: blank keeps the stored value,
                        // otherwise the value is either encrypted or stored as it is, depending on
                        // IsValid.
                        settings.SquareApplicationId = _encryptionService.Encrypt(model.SquareApplicationId);
                    }
                    else
                    {
                        settings.SquareApplicationId = model.SquareApplicationId;
                    }
                }

                if (!string.IsNullOrWhiteSpace(model.SquareLocationId))
                {
                    // Encrypt if not already encrypted
                    if (!_encryptionService.IsValid(model.SquareLocationId))
                    {
                        // Same rule as for the other two credentials.
                        settings.SquareLocationId = _encryptionService.Encrypt(model.SquareLocationId);
                    }
                    else
                    {
                        settings.SquareLocationId = model.SquareLocationId;
                    }
                }

                // Deposit and receipt options are taken as bound, with no check on
                // DefaultDepositPercentage.
                settings.AllowPartialPayments = model.AllowPartialPayments;
                settings.RequireDepositOnOrders = model.RequireDepositOnOrders;
                settings.DefaultDepositPercentage = model.DefaultDepositPercentage;
                settings.SendPaymentReceipts = model.SendPaymentReceipts;
                settings.PaymentReceiptEmailTemplate = model.PaymentReceiptEmailTemplate;

                settings.UpdatedDate = DateTime.UtcNow;
                settings.UpdatedBy = user.Email;

                // One save commits the payment fields and the audit pair.
                await _context.SaveChangesAsync();

                _logger.LogInformation($"Payment settings updated for organization {user.OrganizationId}");
                TempData["Success"] = "Payment settings saved successfully!";
                // After a successful save, the action redirects to the GET action, which re-masks
                // the credentials for display.
                return RedirectToAction(nameof(PaymentSettings));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving payment settings");
                TempData["Error"] = "An error occurred while saving payment settings.";
                // On error the posted model is rendered again, including any credential text the
                // user typed into the form.
                return View(model);
            }
        }

        // POST: Settings/TestSquareConnection
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> TestSquareConnection()
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Challenge();
            }

            try
            {
                var settings = await _context.OrganizationSettings
                    .FirstOrDefaultAsync(s => s.OrganizationId == user.OrganizationId);

                // Only the stored access token is checked here. Missing application or location
                // ids are left for the payment service to report.
                if (settings == null || string.IsNullOrWhiteSpace(settings.SquareAccessToken))
                {
                    return Json(new { success = false, message = "Square credentials not configured." });
                }

                // Test connection using PaymentService
                var connected = await _paymentService.TestConnectionAsync(user.OrganizationId);

                // A false result from TestConnectionAsync gives the generic failure message.
                // Exceptions instead return their own message through the catch block.
                if (connected)
                {
                    var locationInfo = await _paymentService.GetLocationDetailsAsync(user.OrganizationId);
                    // A null location result still counts as connected and is shown as "Unknown
                    // Location".
                    var locationName = locationInfo?.Name ?? "Unknown Location";
                    _logger.LogInformation($"Square connection test successful for organization {user.OrganizationId}");
                    return Json(new { success = true, message = $"✓ Connected to Square! Location: {locationName}" });
                }
                else
                {
                    return Json(new { success = false, message = "Failed to connect to Square API. Please check your credentials." });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error testing Square connection");
                // The exception message is placed in the JSON response. Every path in this action
                // returns JSON with a success flag.
                return Json(new { success = false, message = $"Connection test failed: {ex.Message}" });
            }
        }

        // ========== API Key Management ==========

        /// <summary>
        /// Whether this deployment is the hosted server, where API keys and webhooks are managed.
        /// </summary>
        private bool IsWebHosted => _configuration.GetValue<bool>("Hosting:WebHosted");

        /// <summary>
        /// The permission names the current user holds. Used to clamp which permissions a new key
        /// may be granted: a key can never exceed what the operator who created it holds.
        /// </summary>
        private List<string> CreatorPermissions()
            => FlexPermissions.All.Select(p => p.Name).Where(p => User.HasPermission(p)).ToList();

        // GET: Settings/ApiKeys
        public async Task<IActionResult> ApiKeys()
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Challenge();
            }

            // Listing works on every deployment. Only create and revoke check IsWebHosted, and the
            // view receives the flag.
            var keys = await _apiKeyService.ListAsync(user.OrganizationId);

            // Resolve creator display names in one query (ApiKey stores the user id only).
            var creatorIds = keys.Select(k => k.CreatedByUserId).Where(id => !string.IsNullOrEmpty(id)).Distinct().ToList();
            // The Users query is skipped when no key records a creator. A creator id with no
            // matching user leaves CreatedBy null.
            var creators = creatorIds.Count == 0
                ? new Dictionary<string, string>()
                : await _context.Users
                    .Where(u => creatorIds.Contains(u.Id))
                    .ToDictionaryAsync(u => u.Id, u => UserDisplayName(u));

            var viewModel = new ApiKeysIndexViewModel
            {
                IsWebHosted = IsWebHosted,
                Keys = keys.Select(k => new ApiKeyListItemViewModel
                {
                    Id = k.Id,
                    Name = k.Name,
                    Prefix = k.Prefix,
                    Permissions = k.Permissions,
                    CreatedBy = k.CreatedByUserId != null && creators.TryGetValue(k.CreatedByUserId, out var name) ? name : null,
                    CreatedUtc = k.CreatedUtc,
                    LastUsedUtc = k.LastUsedUtc,
                    RevokedUtc = k.RevokedUtc,
                    RateLimitPerMinute = k.RateLimitPerMinute
                }).ToList()
            };

            // The view model has no hash or plaintext field, so the listing exposes at most the
            // stored prefix.
            return View(viewModel);
        }

        // GET: Settings/CreateApiKey
        public async Task<IActionResult> CreateApiKey()
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Challenge();
            }

            // On a deployment that is not web-hosted, both GET and POST redirect to the listing
            // with an error.
            if (!IsWebHosted)
            {
                return NotWebHostedRedirect();
            }

            return View(BuildCreateApiKeyViewModel(new CreateApiKeyViewModel()));
        }

        // POST: Settings/CreateApiKey
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> CreateApiKey(CreateApiKeyViewModel model)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Challenge();
            }

            if (!IsWebHosted)
            {
                return NotWebHostedRedirect();
            }

            // Computed once and used for two purposes: the overreach check below and the creator's
            // permission list passed to CreateAsync.
            var creatorPermissions = CreatorPermissions();

            // Normalize the submitted checkbox list: trimmed, non-empty, distinct.
            var requested = (model.Permissions ?? new List<string>())
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => p.Trim())
                .Distinct(StringComparer.Ordinal)
                .ToList();
            // The cleaned list is written back so that a re-rendered form shows the normalized
            // selection.
            model.Permissions = requested;

            if (requested.Count == 0)
            {
                ModelState.AddModelError(nameof(model.Permissions), "Select at least one permission for the key.");
            }

            // Names are matched with ordinal equality against FlexPermissions.All, so
            // "orders.read" and "Orders.Read" are different names.
            var unknown = requested.Where(p => !FlexPermissions.All.Any(d => d.Name == p)).ToList();
            if (unknown.Count > 0)
            {
                ModelState.AddModelError(nameof(model.Permissions),
                    $"Unknown permission(s): {string.Join(", ", unknown)}.");
            }

            // No escalation: a key can only carry permissions its creator holds themselves.
            var overreach = requested.Except(unknown).Where(p => !creatorPermissions.Contains(p)).ToList();
            // Except(unknown) keeps a name that is not a known permission from also being reported
            // as an overreach.
            if (overreach.Count > 0)
            {
                ModelState.AddModelError(nameof(model.Permissions),
                    $"You cannot grant permissions you do not hold yourself: {string.Join(", ", overreach)}.");
            }

            // All three checks run before this point, so the user sees every problem in a single
            // re-render.
            if (!ModelState.IsValid)
            {
                return View(BuildCreateApiKeyViewModel(model));
            }

            // The name is trimmed here. The requested permissions were already normalized and
            // checked above.
            var result = await _apiKeyService.CreateAsync(user.OrganizationId, model.Name.Trim(), requested,
                creatorPermissions, user.Id, model.RateLimitPerMinute);
            // The result counts as failed unless the service reports success and returns both the
            // key entity and a non-empty plaintext.
            if (!result.Succeeded || result.Key == null || string.IsNullOrEmpty(result.Plaintext))
            {
                ModelState.AddModelError(string.Empty, result.Error ?? "The API key could not be created.");
                return View(BuildCreateApiKeyViewModel(model));
            }

            // Log the prefix only; the plaintext itself is never logged.
            _logger.LogInformation("API key {Prefix} ({Name}) created for organization {OrganizationId} by user {UserId} with permissions {Permissions}",
                result.Key.Prefix, result.Key.Name, user.OrganizationId, user.Id, string.Join(",", requested));

            // The plaintext exists only in TempData for the next request. ApiKeyCreated reads it
            // from there.
            TempData[ApiKeyPlaintextTempDataKey] = result.Plaintext;
            TempData[ApiKeyNameTempDataKey] = result.Key.Name;
            return RedirectToAction(nameof(ApiKeyCreated));
        }

        // GET: Settings/ApiKeyCreated — one-time display of the new key
        public IActionResult ApiKeyCreated()
        {
            // Reading a TempData entry marks it for removal once the request ends. Refreshing this
            // page therefore finds nothing and redirects to the listing, so the key is shown only
            // once.
            if (!(TempData[ApiKeyPlaintextTempDataKey] is string plaintext) || string.IsNullOrEmpty(plaintext))
            {
                return RedirectToAction(nameof(ApiKeys));
            }

            // The prefix is the first 17 characters of the plaintext, or the whole string when it
            // is shorter.
            var viewModel = new ApiKeyCreatedViewModel
            {
                Name = TempData[ApiKeyNameTempDataKey] as string ?? string.Empty,
                Plaintext = plaintext,
                Prefix = plaintext.Length >= 17 ? plaintext.Substring(0, 17) : plaintext
            };
            return View(viewModel);
        }

        // POST: Settings/RevokeApiKey/5
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> RevokeApiKey(int id)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Challenge();
            }

            if (!IsWebHosted)
            {
                return NotWebHostedRedirect();
            }

            // Revocation is scoped by organization, so an id that belongs to another organization
            // counts as not found.
            var revoked = await _apiKeyService.RevokeAsync(user.OrganizationId, id);
            if (revoked)
            {
                _logger.LogInformation("API key {ApiKeyId} revoked for organization {OrganizationId} by user {UserId}",
                    id, user.OrganizationId, user.Id);
                TempData["Success"] = "API key revoked. Requests using it are now rejected.";
            }
            else
            {
                TempData["Error"] = "That API key was not found or is already revoked.";
            }

            return RedirectToAction(nameof(ApiKeys));
        }

        /// <summary>
        /// The target action, ApiKeys, does not check IsWebHosted, so this redirect cannot loop.
        /// </summary>
        private IActionResult NotWebHostedRedirect()
        {
            TempData["Error"] = "API keys are managed on the hosted server.";
            return RedirectToAction(nameof(ApiKeys));
        }

        /// <summary>
        /// Prepares the create key view: the grouped permission options (only permissions the current
        /// user holds — no escalation) with the selection preserved from the model.
        /// </summary>
        private CreateApiKeyViewModel BuildCreateApiKeyViewModel(CreateApiKeyViewModel model)
        {
            // Both sets use ordinal comparison, matching the normalization in CreateApiKey.
            var held = CreatorPermissions().ToHashSet(StringComparer.Ordinal);
            var selected = (model.Permissions ?? new List<string>()).ToHashSet(StringComparer.Ordinal);

            // Only permissions the user holds become options. GroupBy keeps the order in which
            // each category first appears in FlexPermissions.All.
            model.Groups = FlexPermissions.All
                .Where(p => held.Contains(p.Name))
                .GroupBy(p => p.Category)
                .Select(g => new ApiKeyPermissionGroupViewModel
                {
                    Category = g.Key,
                    Permissions = g.Select(p => new ApiKeyPermissionOptionViewModel
                    {
                        Name = p.Name,
                        Description = p.Description,
                        Selected = selected.Contains(p.Name)
                    }).ToList()
                })
                .ToList();

            return model;
        }

        /// <summary>Display name for a user: full name, else email, user name or id.</summary>
        private static string UserDisplayName(ApplicationUser user)
        {
            // Null names concatenate as empty strings. With both names null, " " trims to "" and
            // the email, user name or id is used in that order.
            var full = (user.FirstName + " " + user.LastName).Trim();
            return !string.IsNullOrEmpty(full) ? full : (user.Email ?? user.UserName ?? user.Id);
        }

        // ========== Outbound Webhook Management ==========

        // GET: Settings/Webhooks
        public async Task<IActionResult> Webhooks()
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Challenge();
            }

            // Tenant-scoped; the secret is never returned here (only the creation response shows it once).
            var subs = await _context.WebhookSubscriptions.AsNoTracking()
                .Where(s => s.OrganizationId == user.OrganizationId)
                .OrderByDescending(s => s.CreatedAt)
                .ToListAsync();

            // Resolve creator display names in one query (WebhookSubscription stores the user id only).
            var creatorIds = subs.Select(s => s.CreatedByUserId).Where(id => !string.IsNullOrEmpty(id)).Distinct().ToList();
            // Same single-query creator lookup as ApiKeys, skipped when no subscription records a
            // creator.
            var creators = creatorIds.Count == 0
                ? new Dictionary<string, string>()
                : await _context.Users
                    .Where(u => creatorIds.Contains(u.Id))
                    .ToDictionaryAsync(u => u.Id, u => UserDisplayName(u));

            // The list item has no Secret field, so the signing secret never reaches this view.
            var viewModel = new WebhooksIndexViewModel
            {
                IsWebHosted = IsWebHosted,
                Subscriptions = subs.Select(s => new WebhookListItemViewModel
                {
                    Id = s.Id,
                    Url = s.Url,
                    Events = s.Events,
                    IsActive = s.IsActive,
                    ConsecutiveFailureCount = s.ConsecutiveFailureCount,
                    CreatedBy = s.CreatedByUserId != null && creators.TryGetValue(s.CreatedByUserId, out var name) ? name : null,
                    CreatedAt = s.CreatedAt,
                    LastDeliveryUtc = s.LastDeliveryUtc
                }).ToList()
            };

            return View(viewModel);
        }

        // GET: Settings/CreateWebhook
        public async Task<IActionResult> CreateWebhook()
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Challenge();
            }

            // Webhook actions redirect to the Webhooks listing, not the API key listing, when not
            // web-hosted.
            if (!IsWebHosted)
            {
                return NotWebHostedWebhookRedirect();
            }

            // The create form is seeded with the full event catalog as its checkbox options.
            return View(new CreateWebhookViewModel { AvailableEvents = WebhookEvents.All });
        }

        // POST: Settings/CreateWebhook
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> CreateWebhook(CreateWebhookViewModel model)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Challenge();
            }

            if (!IsWebHosted)
            {
                return NotWebHostedWebhookRedirect();
            }

            // Set again on POST so that a re-rendered form, after a validation error, still has
            // its event options.
            model.AvailableEvents = WebhookEvents.All;

            // Normalize the submitted checkbox list: trimmed, non-empty, distinct.
            var events = (model.Events ?? new List<string>())
                .Where(e => !string.IsNullOrWhiteSpace(e))
                .Select(e => e.Trim())
                .Distinct(StringComparer.Ordinal)
                .ToList();
            // The normalized list replaces the posted one, so the form and the stored subscription
            // use the same values.
            model.Events = events;

            // SSRF guard: only URLs the subscription URL validator accepts.
            if (!WebhookSecurity.IsValidSubscriptionUrl(model.Url?.Trim(), out var urlError))
            {
                // The validator's message is shown when it gives one. Otherwise a generic https
                // message is used.
                ModelState.AddModelError(nameof(model.Url), urlError ?? "Enter a valid https URL.");
            }

            if (events.Count == 0)
            {
                ModelState.AddModelError(nameof(model.Events), "Select at least one event.");
            }

            // Event names are checked with WebhookEvents.IsKnown. Unknown names are listed
            // together in a single error.
            var unknown = events.Where(e => !WebhookEvents.IsKnown(e)).ToList();
            if (unknown.Count > 0)
            {
                ModelState.AddModelError(nameof(model.Events),
                    $"Unknown event(s): {string.Join(", ", unknown)}.");
            }

            // Model.Url.Trim() is used only after this point, once the URL check above has passed.
            if (!ModelState.IsValid)
            {
                return View(model);
            }

            // A fresh random secret is generated per subscription. It is stored on the row and
            // shown to the user once.
            var secret = GenerateWebhookSecret();

            // New subscriptions start active with a zero failure count, the same state
            // EnableWebhook restores.
            var subscription = new WebhookSubscription
            {
                OrganizationId = user.OrganizationId,
                Url = model.Url.Trim(),
                Events = events,
                Secret = secret,
                IsActive = true,
                ConsecutiveFailureCount = 0,
                CreatedByUserId = user.Id,
                CreatedAt = DateTime.UtcNow
            };

            _context.WebhookSubscriptions.Add(subscription);
            // The save assigns subscription.Id, which the log line below uses.
            await _context.SaveChangesAsync();

            // Log the subscription id, org and events — never the secret.
            _logger.LogInformation("Webhook subscription {SubId} created for organization {OrganizationId} by user {UserId} for events {Events}",
                subscription.Id, user.OrganizationId, user.Id, string.Join(",", events));

            // One-time secret display: it surfaces once via TempData and is never rendered
            // with the listing (mirrors the API-key one-time pattern above).
            TempData[WebhookSecretTempDataKey] = secret;
            TempData[WebhookUrlTempDataKey] = subscription.Url;
            return RedirectToAction(nameof(WebhookCreated));
        }

        // GET: Settings/WebhookCreated — one-time display of the new signing secret
        public IActionResult WebhookCreated()
        {
            // Same one-time pattern as ApiKeyCreated. Once the TempData entry has been read, a
            // refresh returns to the listing.
            if (!(TempData[WebhookSecretTempDataKey] is string secret) || string.IsNullOrEmpty(secret))
            {
                return RedirectToAction(nameof(Webhooks));
            }

            var viewModel = new WebhookCreatedViewModel
            {
                Url = TempData[WebhookUrlTempDataKey] as string ?? string.Empty,
                Secret = secret
            };
            return View(viewModel);
        }

        // POST: Settings/DeleteWebhook/5
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> DeleteWebhook(int id)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Challenge();
            }

            if (!IsWebHosted)
            {
                return NotWebHostedWebhookRedirect();
            }

            // The id must also match the user's organization, so another tenant's id gives "not
            // found".
            var sub = await _context.WebhookSubscriptions
                .FirstOrDefaultAsync(s => s.Id == id && s.OrganizationId == user.OrganizationId);
            if (sub != null)
            {
                sub.IsDeleted = true; // tenant soft-delete
                // Deactivation is paired with the soft-delete flag on the same row.
                sub.IsActive = false;
                await _context.SaveChangesAsync();
                _logger.LogInformation("Webhook subscription {SubId} deleted for organization {OrganizationId} by user {UserId}",
                    sub.Id, user.OrganizationId, user.Id);
                TempData["Success"] = "Webhook deleted.";
            }
            else
            {
                TempData["Error"] = "That webhook was not found.";
            }

            return RedirectToAction(nameof(Webhooks));
        }

        // POST: Settings/EnableWebhook/5
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> EnableWebhook(int id)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Challenge();
            }

            if (!IsWebHosted)
            {
                return NotWebHostedWebhookRedirect();
            }

            var sub = await _context.WebhookSubscriptions
                .FirstOrDefaultAsync(s => s.Id == id && s.OrganizationId == user.OrganizationId);
            if (sub != null)
            {
                // The row is matched by id and organization, as in DeleteWebhook. Re-enabling
                // writes no log entry.
                sub.IsActive = true;
                sub.ConsecutiveFailureCount = 0; // re-enabling resets the failure streak
                await _context.SaveChangesAsync();
                TempData["Success"] = "Webhook re-enabled.";
            }
            else
            {
                TempData["Error"] = "That webhook was not found.";
            }

            return RedirectToAction(nameof(Webhooks));
        }

        // GET: Settings/WebhookDeliveries — recent delivery attempts
        public async Task<IActionResult> WebhookDeliveries()
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Challenge();
            }

            // Only the 100 newest deliveries for the organization are loaded, read without
            // tracking.
            var deliveries = await _context.WebhookDeliveries.AsNoTracking()
                .Where(d => d.OrganizationId == user.OrganizationId)
                .OrderByDescending(d => d.CreatedUtc)
                .Take(100)
                .ToListAsync();

            // Resolve subscription URLs in one query (WebhookDelivery stores the id only; include
            // soft-deleted subscriptions so their historical deliveries still show a URL).
            var subIds = deliveries.Select(d => d.SubscriptionId).Distinct().ToList();
            // IgnoreQueryFilters drops every global filter, so the explicit OrganizationId
            // condition is what keeps this lookup within the tenant.
            var subUrls = subIds.Count == 0
                ? new Dictionary<int, string>()
                : await _context.WebhookSubscriptions.IgnoreQueryFilters()
                    .Where(s => subIds.Contains(s.Id) && s.OrganizationId == user.OrganizationId)
                    .ToDictionaryAsync(s => s.Id, s => s.Url);

            // A delivery whose subscription was not found is shown with a null URL.
            var viewModel = new WebhookDeliveriesViewModel
            {
                IsWebHosted = IsWebHosted,
                Deliveries = deliveries.Select(d => new WebhookDeliveryItemViewModel
                {
                    Id = d.Id,
                    SubscriptionId = d.SubscriptionId,
                    SubscriptionUrl = subUrls.TryGetValue(d.SubscriptionId, out var url) ? url : null,
                    EventType = d.EventType,
                    Success = d.Success,
                    ResponseStatus = d.ResponseStatus,
                    AttemptCount = d.AttemptCount,
                    Error = d.Error,
                    CreatedUtc = d.CreatedUtc,
                    DeliveredUtc = d.DeliveredUtc
                }).ToList()
            };

            return View(viewModel);
        }

        /// <summary>
        /// The Webhooks listing does not check IsWebHosted, so this redirect cannot loop.
        /// </summary>
        private IActionResult NotWebHostedWebhookRedirect()
        {
            TempData["Error"] = "Webhooks are managed on the hosted server.";
            return RedirectToAction(nameof(Webhooks));
        }

        private static string GenerateWebhookSecret()
        {
            // 32 random bytes encode to 44 Base64 characters ending in one "=". After trimming and
            // swapping "+" and "/" this gives a 43-character URL-safe string.
            var bytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
