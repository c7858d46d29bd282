// Stand-in for the Square payments API, for local runs and tests. It is NOT a payment processor:
// no card is charged and no money moves. It answers the calls Flex's SquarePaymentService makes
// (payments, refunds, locations, payment links) and keeps what it is sent in memory only.
// It never reports a payment as made on its own: a card payment is declined unless a test's own
// call to POST /_standin/sources/{sourceId}/approve has approved that source first.
using System.Text.Json;
using System.Text.Json.Serialization;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(options =>
{
    options.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower;
    options.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
});
var app = builder.Build();
var state = new StandInState();

// Every Square call carries an access token; each token is its own account with its own data.
app.Use(async (context, next) =>
{
    if (context.Request.Path.StartsWithSegments("/v2"))
    {
        var authorization = context.Request.Headers.Authorization.ToString();
        var token = authorization.StartsWith("Bearer ", StringComparison.Ordinal) ? authorization[7..].Trim() : "";
        if (token.Length == 0)
        {
            await Error(401, "AUTHENTICATION_ERROR", "UNAUTHORIZED", "A bearer access token is required.").ExecuteAsync(context);
            return;
        }
        // Any non-empty token is accepted here and gets a new account of its own, while Square
        // answers a token it did not issue with an authentication error.
        context.Items["account"] = state.AccountFor(token);
    }
    await next();
});

app.MapGet("/v2/locations", (HttpContext context) =>
{
    var account = AccountOf(context);
    lock (state) return Results.Json(new { locations = account.Locations.Values.ToList() });
});

app.MapGet("/v2/locations/{locationId}", (HttpContext context, string locationId) =>
{
    var account = AccountOf(context);
    lock (state)
    {
        return account.Locations.TryGetValue(locationId, out var location)
            ? Results.Json(new { location })
            : Error(404, "INVALID_REQUEST_ERROR", "NOT_FOUND", $"Location {locationId} not found.");
    }
});

app.MapPost("/v2/payments", (HttpContext context, CreatePaymentBody body) =>
{
    var account = AccountOf(context);
    lock (state)
    {
        // The idempotency key is only checked for presence and is never stored. A repeated key
        // therefore makes a second payment here, while Square returns the result of the first
        // request for the same key. The same holds for the refund and payment-link calls below.
        if (string.IsNullOrEmpty(body.IdempotencyKey))
            return Missing("idempotency_key");
        if (string.IsNullOrEmpty(body.SourceId))
            return Missing("source_id");
        if (body.AmountMoney is not { Amount: > 0 })
            return Error(400, "INVALID_REQUEST_ERROR", "INVALID_VALUE", "amount_money.amount must be greater than 0.");
        if (!account.Locations.TryGetValue(body.LocationId ?? "", out var location))
            return Error(404, "INVALID_REQUEST_ERROR", "NOT_FOUND", $"Location {body.LocationId} not found.");
        if (body.AmountMoney.Currency != location.Currency)
            return Error(400, "INVALID_REQUEST_ERROR", "INVALID_VALUE", $"Currency must be {location.Currency} for location {location.Id}.");

        // Only a source a test approved goes through, and only once; anything else is declined.
        var approved = state.ApprovedSources.Remove(body.SourceId);
        var now = DateTime.UtcNow.ToString("o");
        var payment = new Payment
        {
            Id = StandInState.NewId(),
            Status = !approved ? "FAILED" : body.Autocomplete == false ? "APPROVED" : "COMPLETED",
            AmountMoney = body.AmountMoney,
            SourceId = body.SourceId,
            LocationId = location.Id,
            Note = body.Note,
            CreatedAt = now,
            UpdatedAt = now,
            Token = account.Token
        };
        state.Payments[payment.Id] = payment;

        if (!approved)
        {
            return Results.Json(new
            {
                errors = new[] { new ErrorItem("PAYMENT_METHOD_ERROR", "CARD_DECLINED", $"Declined by the Square stand-in: no test approved source {body.SourceId}.") },
                payment
            }, statusCode: 402);
        }
        return Results.Json(new { payment });
    }
});

app.MapPost("/v2/refunds", (HttpContext context, RefundBody body) =>
{
    var account = AccountOf(context);
    lock (state)
    {
        if (string.IsNullOrEmpty(body.IdempotencyKey))
            return Missing("idempotency_key");
        if (!state.Payments.TryGetValue(body.PaymentId ?? "", out var payment) || payment.Token != account.Token)
            return Error(404, "INVALID_REQUEST_ERROR", "NOT_FOUND", $"Payment {body.PaymentId} not found.");
        if (payment.Status != "COMPLETED")
            return Error(400, "INVALID_REQUEST_ERROR", "BAD_REQUEST", $"Payment {payment.Id} is {payment.Status}; only a completed payment can be refunded.");
        if (body.AmountMoney is not { Amount: > 0 } || body.AmountMoney.Currency != payment.AmountMoney.Currency)
            return Error(400, "INVALID_REQUEST_ERROR", "INVALID_VALUE", $"amount_money must be greater than 0 in {payment.AmountMoney.Currency}.");

        var refunded = payment.RefundedMoney?.Amount ?? 0;
        if (refunded + body.AmountMoney.Amount > payment.AmountMoney.Amount)
            return Error(400, "INVALID_REQUEST_ERROR", "INVALID_VALUE", $"Refund exceeds the {payment.AmountMoney.Amount - refunded} left on payment {payment.Id}.");

        var now = DateTime.UtcNow.ToString("o");
        var refund = new Refund(StandInState.NewId(), "COMPLETED", body.AmountMoney, payment.Id, body.Reason, now);
        payment.RefundedMoney = new Money(refunded + body.AmountMoney.Amount, payment.AmountMoney.Currency);
        payment.RefundIds.Add(refund.Id);
        payment.UpdatedAt = now;
        return Results.Json(new { refund });
    }
});

app.MapPost("/v2/online-checkout/payment-links", (HttpContext context, PaymentLinkBody body) =>
{
    var account = AccountOf(context);
    lock (state)
    {
        if (string.IsNullOrEmpty(body.IdempotencyKey))
            return Missing("idempotency_key");
        if (!account.Locations.TryGetValue(body.Order?.LocationId ?? "", out var location))
            return Error(404, "INVALID_REQUEST_ERROR", "NOT_FOUND", $"Location {body.Order?.LocationId} not found.");
        var lineItems = body.Order!.LineItems ?? [];
        if (lineItems.Count == 0)
            return Missing("order.line_items");
        if (lineItems.Any(item => !int.TryParse(item.Quantity, out var quantity) || quantity <= 0
                || item.BasePriceMoney is not { Amount: > 0 } || item.BasePriceMoney.Currency != location.Currency))
            return Error(400, "INVALID_REQUEST_ERROR", "INVALID_VALUE", $"Each line item needs a positive quantity and a positive price in {location.Currency}.");

        var total = lineItems.Sum(item => int.Parse(item.Quantity!) * item.BasePriceMoney!.Amount);
        var order = new Order(StandInState.NewId(), location.Id, body.Order.ReferenceId, lineItems, new Money(total, location.Currency), "OPEN");
        var linkId = StandInState.NewId();
        var link = new PaymentLink(linkId, 1, order.Id, $"{context.Request.Scheme}://{context.Request.Host}/pay/{linkId}",
            body.PaymentNote, body.CheckoutOptions, body.PrePopulatedData, DateTime.UtcNow.ToString("o"));
        state.Orders[order.Id] = order;
        state.PaymentLinks[link.Id] = link;
        return Results.Json(new { payment_link = link, related_resources = new { orders = new[] { order } } });
    }
});

// The page a payment link opens. It shows what the link asks for; nothing can be paid here.
app.MapGet("/pay/{linkId}", (string linkId) =>
{
    lock (state)
    {
        if (!state.PaymentLinks.TryGetValue(linkId, out var link))
            return Results.NotFound();
        var order = state.Orders[link.OrderId];
        var lines = order.LineItems.Select(item => $"{item.Name} x {item.Quantity}: {item.BasePriceMoney!.Amount / 100m:0.00} {item.BasePriceMoney.Currency}");
        return Results.Text($"Square stand-in checkout (local runs and tests): no payment can be made here.\n{string.Join("\n", lines)}\n"
            + $"Total: {order.TotalMoney.Amount / 100m:0.00} {order.TotalMoney.Currency}\nOrder {order.Id}: {order.State}\n"
            + $"Support: {link.CheckoutOptions?.MerchantSupportEmail}\n");
    }
});

// Stand-in only: a test says that the next payment made with this source goes through.
app.MapPost("/_standin/sources/{sourceId}/approve", (string sourceId) =>
{
    lock (state) state.ApprovedSources.Add(sourceId);
    return Results.Json(new { source_id = sourceId, approved = true });
});

// Stand-in only: lets a test see a payment as the stand-in holds it.
app.MapGet("/_standin/payments/{paymentId}", (string paymentId) =>
{
    lock (state)
    {
        return state.Payments.TryGetValue(paymentId, out var payment) ? Results.Json(new { payment }) : Results.NotFound();
    }
});

app.Run();

static Account AccountOf(HttpContext context) => (Account)context.Items["account"]!;

static IResult Error(int status, string category, string code, string detail)
    => Results.Json(new { errors = new[] { new ErrorItem(category, code, detail) } }, statusCode: status);

static IResult Missing(string field)
    => Error(400, "INVALID_REQUEST_ERROR", "MISSING_REQUIRED_PARAMETER", $"Field must be set: {field}.");

class StandInState
{
    public Dictionary<string, Account> Accounts { get; } = new();
    public HashSet<string> ApprovedSources { get; } = new();
    public Dictionary<string, Payment> Payments { get; } = new();
    public Dictionary<string, Order> Orders { get; } = new();
    public Dictionary<string, PaymentLink> PaymentLinks { get; } = new();

    public static string NewId() => Guid.NewGuid().ToString("N")[..22].ToUpperInvariant();

    // A new account starts with one main location, id MAIN, trading in USD.
    public Account AccountFor(string token)
    {
        lock (this)
        {
            if (!Accounts.TryGetValue(token, out var account))
            {
                account = new Account(token);
                // A new account's only location is made up here with fixed values, while Square
                // returns the locations set up on the seller's account.
                account.Locations["MAIN"] = new Location("MAIN", "Main location", "ACTIVE", "USD", null, null);
                Accounts[token] = account;
            }
            return account;
        }
    }
}

record Account(string Token)
{
    public Dictionary<string, Location> Locations { get; } = new();
}

record Money(long Amount, string? Currency);
record Address([property: JsonPropertyName("address_line_1")] string? AddressLine1);
record Location(string Id, string Name, string Status, string Currency, Address? Address, string? PhoneNumber);
record ErrorItem(string Category, string Code, string Detail);
record Refund(string Id, string Status, Money AmountMoney, string PaymentId, string? Reason, string CreatedAt);
record LineItem(string? Name, string? Quantity, Money? BasePriceMoney);
record Order(string Id, string LocationId, string? ReferenceId, List<LineItem> LineItems, Money TotalMoney, string State);
record CheckoutOptions(bool? AllowTipping, bool? AskForShippingAddress, string? RedirectUrl, string? MerchantSupportEmail);
record PrePopulatedData(string? BuyerEmail);
record PaymentLink(string Id, int Version, string OrderId, string Url, string? PaymentNote,
    CheckoutOptions? CheckoutOptions, PrePopulatedData? PrePopulatedData, string CreatedAt);

record CreatePaymentBody(string? SourceId, string? IdempotencyKey, Money? AmountMoney, string? LocationId, string? Note, bool? Autocomplete);
record RefundBody(string? IdempotencyKey, Money? AmountMoney, string? PaymentId, string? Reason);
record OrderBody(string? LocationId, string? ReferenceId, List<LineItem>? LineItems);
record PaymentLinkBody(string? IdempotencyKey, string? PaymentNote, OrderBody? Order, CheckoutOptions? CheckoutOptions, PrePopulatedData? PrePopulatedData);

class Payment
{
    public string Id { get; set; } = "";
    public string Status { get; set; } = "";
    public Money AmountMoney { get; set; } = new(0, null);
    public Money? RefundedMoney { get; set; }
    public List<string> RefundIds { get; } = new();
    public string SourceType { get; } = "CARD";
    public string SourceId { get; set; } = "";
    public string LocationId { get; set; } = "";
    public string? Note { get; set; }
    public string CreatedAt { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
    [JsonIgnore] public string Token { get; set; } = "";
}
