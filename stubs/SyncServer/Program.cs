// Plain stand-in for the remote sync server, for local runs and tests: not the real server.
// It answers the calls Flex makes to its sync server (sign-in, platform and organization
// administration, device registration, sync push/pull, attachments, updates, billing links,
// assistant wallet, two-factor) and keeps what it is sent in memory only. Billing links lead
// to a page that takes no payment; nothing here marks an organization or a wallet paid.
// Start: dotnet run --project stubs/SyncServer (listens on http://127.0.0.1:5080, see appsettings.json).
using Microsoft.AspNetCore.Http.Features;
using SyncServer;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSingleton<Store>();
builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = 200_000_000);
builder.Services.Configure<FormOptions>(o => o.MultipartBodyLengthLimit = 200_000_000);

var app = builder.Build();
app.MapAuth();
app.MapSync();
app.MapAdmin();
app.Run();
