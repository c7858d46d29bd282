using System.IO.Compression;
using System.Net;
using System.Text.RegularExpressions;
using Flex.Services;
using Flex.Services.ScheduledExport;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Flex.Tests;

/// <summary>
/// A fact that needs an export target on this machine, named by an environment variable:
/// FLEX_TEST_SFTP = sftp://user:password@127.0.0.1:port/directory (Debian's openssh-server),
/// FLEX_TEST_S3 = https://accessKey:secret@localhost:port/bucket (s3rver with TLS; the test process trusts its certificate
/// through SSL_CERT_FILE). Skipped when the variable is not set.
/// </summary>
public sealed class TargetFactAttribute : FactAttribute
{
    public TargetFactAttribute(string variable)
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(variable))) Skip = variable + " is not set: no such server on this machine";
    }
}

/// <summary>Scheduled data export: the schedule screen, the background run to each destination, the download link.</summary>
[Collection(nameof(AppCollection))]
public class ScheduledExportTests(FlexApp app)
{
    private static async Task<string> SaveAsync(HttpClient client, Dictionary<string, string> fields)
    {
        var defaults = new Dictionary<string, string> { ["IsEnabled"] = "false", ["Frequency"] = "0", ["WeeklyDay"] = "1", ["HourUtc"] = "3", ["SftpPort"] = "22", ["SftpAuth"] = "0" };
        foreach (var (key, value) in fields) defaults[key] = value;
        var response = await FlexApp.PostFormAsync(client, "/ScheduledExport", "/ScheduledExport/Save", defaults);
        return response.StatusCode == HttpStatusCode.Redirect ? await client.GetStringAsync("/ScheduledExport") : await response.Content.ReadAsStringAsync();
    }

    /// <summary>Run now on the screen, then one tick of the background service, then the screen again.</summary>
    private async Task<string> RunNowAsync(HttpClient client)
    {
        await FlexApp.PostFormAsync(client, "/ScheduledExport", "/ScheduledExport/RunNow", new());
        var service = app.Services.GetServices<IHostedService>().OfType<ScheduledExportBackgroundService>().Single();
        string page;
        // The service's own timer may have taken the run; then wait for it to finish.
        for (var i = 0; (page = await client.GetStringAsync("/ScheduledExport")).Contains("An export is") && i < 60; i++)
        {
            await service.TickAsync(CancellationToken.None);
            await Task.Delay(i == 0 ? 0 : 500);
        }
        return WebUtility.HtmlDecode(page);
    }

    /// <summary>Runs with the code's own private-destination switch on (its setting, ScheduledExport:AllowPrivateDestinations).</summary>
    private async Task<T> AllowingPrivateDestinationsAsync<T>(Func<Task<T>> run)
    {
        var options = app.Services.GetRequiredService<ScheduledExportOptions>();
        options.AllowPrivateDestinations = true;
        try { return await run(); }
        finally { options.AllowPrivateDestinations = false; }
    }

    [Fact]
    public async Task A_schedule_is_saved_run_now_and_its_archive_downloaded_by_link()
    {
        var client = await app.SignInAsync();

        Assert.Contains("Scheduled export saved. Next run:", await SaveAsync(client, new() { ["IsEnabled"] = "true", ["Destination"] = "2", ["EmailTo"] = FlexApp.AdminEmail }));
        var page = await RunNowAsync(client);

        Assert.Matches(@"succeeded — \d+ tables, [\d,]+ rows \(\d+ KB\), download link emailed to a•••@flex\.test", page);
        using var scope = app.Services.CreateScope();
        var archive = new MemoryStream();
        await scope.ServiceProvider.GetRequiredService<IOrganizationExportService>().WriteZipAsync(1, archive);
        archive.Position = 0;
        var links = scope.ServiceProvider.GetRequiredService<IExportDownloadLinkService>();
        var (token, _) = await links.StoreAsync(1, archive, "export.zip", DateTime.UtcNow);
        var download = await app.CreateClient().GetAsync("/export-download/" + token);
        Assert.Equal("application/zip", download.Content.Headers.ContentType?.MediaType);
        using var zip = new ZipArchive(await download.Content.ReadAsStreamAsync());
        Assert.Contains(zip.Entries, e => e.FullName == "csv/ImportJobs.csv");
        Assert.Contains("\"scopedBy\": \"e.OrganizationId == org\"", await new StreamReader(zip.GetEntry("manifest.json")!.Open()).ReadToEndAsync());
        Assert.Contains("\"enumValues\"", await new StreamReader(zip.GetEntry("data-dictionary.json")!.Open()).ReadToEndAsync());
    }

    [Fact]
    public async Task An_unknown_or_expired_link_an_incomplete_destination_and_a_private_address_are_refused()
    {
        var client = await app.SignInAsync();
        using (var scope = app.Services.CreateScope())
        {
            var (expired, _) = await scope.ServiceProvider.GetRequiredService<IExportDownloadLinkService>()
                .StoreAsync(1, new MemoryStream([1, 2, 3]), "old.zip", DateTime.UtcNow.AddDays(-60));
            foreach (var token in new[] { expired, "no-such-token" })
            {
                var response = await app.CreateClient().GetAsync("/export-download/" + token);
                Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
                Assert.Contains("This download link has expired", await response.Content.ReadAsStringAsync());
            }
        }

        var incomplete = WebUtility.HtmlDecode(await SaveAsync(client, new() { ["IsEnabled"] = "true", ["Destination"] = "0", ["SftpUsername"] = "backup" }));
        Assert.Contains("Enter the SFTP server's host name (no sftp:// prefix).", incomplete);

        await SaveAsync(client, new() { ["Destination"] = "0", ["SftpHost"] = "127.0.0.1", ["SftpPort"] = "2", ["SftpUsername"] = "backup", ["SftpPassword"] = "secret-pass" });
        Assert.Contains("failed — 127.0.0.1 resolves to a private or local network address; exports are only sent to public servers.", await RunNowAsync(client));
    }

    [TargetFact("FLEX_TEST_SFTP")]
    public async Task An_export_is_uploaded_to_the_sftp_server_and_its_host_key_pinned()
    {
        var target = new Uri(Environment.GetEnvironmentVariable("FLEX_TEST_SFTP")!);
        var user = target.UserInfo.Split(':');
        var client = await app.SignInAsync();
        await SaveAsync(client, new()
        {
            ["Destination"] = "0", ["SftpHost"] = target.Host, ["SftpPort"] = target.Port.ToString(), ["SftpUsername"] = Uri.UnescapeDataString(user[0]),
            ["SftpPassword"] = Uri.UnescapeDataString(user[1]), ["SftpRemoteDirectory"] = target.AbsolutePath.Trim('/'), ["ResetSftpHostKey"] = "true",
        });

        var page = await AllowingPrivateDestinationsAsync(() => RunNowAsync(client));

        Assert.Matches($@"succeeded — .*uploaded to sftp://{Regex.Escape(target.Host)}:{target.Port}/{Regex.Escape(target.AbsolutePath.Trim('/'))}/flex-export-", page);
        Assert.Contains("Trusted SFTP host key: SHA256:", page);
        await SaveAsync(client, new()
        {
            ["Destination"] = "0", ["SftpHost"] = target.Host, ["SftpPort"] = target.Port.ToString(), ["SftpUsername"] = Uri.UnescapeDataString(user[0]), ["SftpPassword"] = "wrong-password",
        });
        Assert.Contains("failed — The SFTP server rejected the user name, password or key.", await AllowingPrivateDestinationsAsync(() => RunNowAsync(client)));
    }

    [TargetFact("FLEX_TEST_S3")]
    public async Task An_export_is_uploaded_to_the_s3_bucket_and_a_missing_bucket_is_reported()
    {
        var target = new Uri(Environment.GetEnvironmentVariable("FLEX_TEST_S3")!);
        var keys = target.UserInfo.Split(':');
        var bucket = target.AbsolutePath.Trim('/');
        var client = await app.SignInAsync();
        Task<string> Save(string bucketName) => SaveAsync(client, new()
        {
            ["Destination"] = "1", ["S3EndpointUrl"] = $"https://{target.Host}:{target.Port}", ["S3Region"] = "us-east-1", ["S3Bucket"] = bucketName,
            ["S3Prefix"] = "nightly", ["S3AccessKeyId"] = keys[0], ["S3SecretAccessKey"] = keys[1],
        });

        await Save(bucket);
        Assert.Contains($"uploaded to s3://{bucket}/nightly/flex-export-", await AllowingPrivateDestinationsAsync(() => RunNowAsync(client)));
        await Save("no-such-bucket-" + Guid.NewGuid().ToString("N")[..6]);
        Assert.Contains("failed — The upload to bucket no-such-bucket-", await AllowingPrivateDestinationsAsync(() => RunNowAsync(client)));
        Assert.Contains("the bucket does not exist", await client.GetStringAsync("/ScheduledExport"));
    }
}
