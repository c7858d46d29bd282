/*
 * Exposes sales orders to API-key callers, reading through the EF Core context and writing through
 * two injected services: ISalesOrderService for creation, header and line edits and the change to
 * Complete, and ISalesOrderFulfillmentService for picking, shipping, delivery, cancellation,
 * transfers, scans and returns. Every write action resolves the calling actor before it calls a
 * service, returns any resolution failure unchanged, and passes the organization id and actor on.
 * Shared mappers turn each service result into a problem response or, on success, mostly into a
 * fresh read of the order. Reads use untracked queries filtered by the caller's organization, so
 * an order of another organization looks the same as a missing one.
 */
using System.Linq.Expressions;
using Flex.Api;
using Flex.Api.Csv;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.Api.V1;
using Flex.ViewModels.Api.V1.Common;
using Flex.ViewModels.Api.V1.SalesOrders;
using Flex.ViewModels.SalesOrders;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers.Api.V1;

/// <summary>
/// Sales-order endpoints for API keys: a paged list and a detail read, header and line edits, the fulfillment
/// steps (reserve, pick, ship, deliver, complete, cancel), barcode scans, transfers and returns. Every call is
/// scoped to the key's organization, and writes pass the key's actor and <c>AuditSuffix</c> to the engines.
/// </summary>
[Route("api/v1/sales-orders")]
public sealed class SalesOrdersController(ApplicationDbContext db, ISalesOrderService salesOrders, ISalesOrderFulfillmentService fulfillment) : ApiV1ControllerBase
{
    /// <summary>
    /// The context serves only reads: the list, the detail, existence checks and status re-reads.
    /// Every write goes through the two services.
    /// </summary>
    private readonly ApplicationDbContext _db = db;

    /// <summary>The status values the list filter accepts: the rule set's statuses plus "Confirmed".</summary>
    private static readonly string[] FilterStatuses = [.. SalesOrderStatusRules.All, "Confirmed"];

    /// <summary>Detail message for a missing order — callers branch on the status code, never this text.</summary>
    private const string SalesOrderNotFoundDetail = "The requested sales order does not exist.";

    /// <summary>Detail message for a line that is not on the named order.</summary>
    private const string LineNotFoundDetail = "The requested line does not exist on this sales order.";

    /// <summary>
    /// One page of the organization's sales orders. Every filter is optional and combines with AND; an unknown
    /// <c>status</c> is a field-keyed 400.
    /// </summary>
    [HttpGet, Authorize(AuthenticationSchemes = "ApiKey", Policy = "ViewSalesOrders"), CsvList]
    [ProducesResponseType(typeof(PagedResponse<SalesOrderSummaryDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status304NotModified)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    public async Task<ActionResult<PagedResponse<SalesOrderSummaryDto>>> List(
        [FromQuery] string? status,
        [FromQuery] int? customerId,
        [FromQuery] DateTime? updatedSince,
        [FromQuery] string? after,
        [FromQuery] int? limit,
        CancellationToken ct)
    {
        // Starts from Scoped(), so the organization filter and the customer and line includes
        // apply before any optional filter. ToSummary relies on those includes for CustomerName
        // and LineCount.
        var q = Scoped();

        // A recognised status matches case-insensitively and is filtered on its canonical spelling.
        if (!string.IsNullOrWhiteSpace(status))
        {
            // The caller's value is trimmed and compared to each accepted status ignoring case.
            // For example " confirmed " matches "Confirmed", and the query then compares Status to
            // that canonical value with plain equality.
            var canonical = FilterStatuses.FirstOrDefault(s => string.Equals(s, status.Trim(), StringComparison.OrdinalIgnoreCase));

            // Reached for any value not in FilterStatuses after trimming and ignoring case. The
            // query has not run yet, so the rejection makes no database call.
            if (canonical is null)
            {
                // The message lists every accepted value, so a caller can correct the request.
                return FieldValidationProblem("status", $"Unknown status. Expected one of: {string.Join(", ", FilterStatuses)}.", StatusCodes.Status400BadRequest);
            }

            // Reassigning q keeps the earlier Where clauses, so each later filter stacks on this
            // one.
            q = q.Where(so => so.Status == canonical);
        }

        if (customerId is { } cid)
        {
            // Only narrows by customer id. An id naming no customer, or a customer outside the
            // organization, gives an empty page rather than an error.
            q = q.Where(so => so.CustomerId == cid);
        }

        if (updatedSince is { } since)
        {
            // Orders updated on or after this instant — never-updated orders count by their creation date.
            var at = ApiQueryHelpers.AsUtc(since);
            // EF Core translates the coalesce into the SQL query, so the fallback to CreatedDate
            // happens in the database rather than after loading. The bound is the AsUtc result,
            // compared directly with the stored dates.
            q = q.Where(so => (so.UpdatedDate ?? so.CreatedDate) >= at);
        }

        // Paging goes to the base class's Paged helper with SyncId as the key selector and
        // ToSummary as the projection. The after cursor and limit are passed through as received.
        return await Paged(q, after, limit, so => so.SyncId, ToSummary, ct);
    }

    /// <summary>One sales order, header plus every active line.</summary>
    [HttpGet("{id:int}"), Authorize(AuthenticationSchemes = "ApiKey", Policy = "ViewSalesOrders")]
    [ProducesResponseType(typeof(SalesOrderDetailDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status304NotModified)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    public async Task<ActionResult<SalesOrderDetailDto>> Get(int id, CancellationToken ct)
    {
        // LoadAsync applies the organization filter, so an id from another organization comes back
        // null and is reported as the same 404 as a missing id.
        var order = await LoadAsync(id, ct);

        // On a hit, the detail, holding only lines that are not soft-deleted, goes through the
        // base class's WithETag helper rather than a plain Ok.
        return order is null
            ? NotFoundProblem(SalesOrderNotFoundDetail)
            : WithETag(ToDetail(order));
    }

    /// <summary>Create a sales order with its initial lines.</summary>
    /// <remarks>
    /// The order is created by <see cref="ISalesOrderService.CreateAsync"/> with the form defaults switched on;
    /// an omitted tax rate is sent as 0. The response is the created order as read back from the database.
    /// </remarks>
    [HttpPost, Idempotent, Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManageSalesOrders")]
    [ProducesResponseType(typeof(SalesOrderDetailDto), StatusCodes.Status201Created)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status422UnprocessableEntity)]
    public async Task<ActionResult<SalesOrderDetailDto>> Create([FromBody] CreateSalesOrderApiRequest request, CancellationToken ct)
    {
        // Actor resolution comes first. A failure is returned as is, and actor is used only when
        // no failure was produced, hence the null-forgiving actor! below.
        var (actor, actorFailure) = await ResolveActorAsync();

        if (actorFailure is not null)
        {
            return actorFailure;
        }

        // UseFormDefaults is forced on for every API create. AuditSuffix comes from the key's
        // actor, so audit entries written for this create carry that actor's suffix.
        var create = new CreateSalesOrderRequest
        {
            CustomerId = request.CustomerId,
            CustomerPONumber = request.CustomerPONumber,
            DeliveryAddressId = request.DeliveryAddressId,
            OrderDate = request.OrderDate,
            RequestedDeliveryDate = request.RequestedDeliveryDate,
            PaymentTerms = request.PaymentTerms,
            UseFormDefaults = true,
            TaxRate = request.TaxRate ?? 0,
            Notes = request.Notes,
            AuditSuffix = Actor.AuditSuffix
        };

        // A null Lines list adds nothing, so an order may arrive with no lines and CreateAsync
        // decides whether that is allowed. A null entry inside the list becomes a line of zeros
        // (item 0, quantity 0, prices 0) that CreateAsync receives as such.
        foreach (var line in request.Lines ?? [])
        {
            create.Lines.Add(new CreateSalesOrderLineRequest
            {
                ItemTemplateId = line?.ItemId ?? 0,
                Quantity = line?.Quantity ?? 0,
                UnitPrice = line?.UnitPrice ?? 0,
                UnitCost = line?.UnitCost ?? 0,
                Notes = line?.Notes
            });
        }

        // The result is checked by FromSalesOrderFailure before result.SalesOrder is dereferenced,
        // so the null-forgiving access below runs only on success.
        var result = await salesOrders.CreateAsync(create, OrganizationId, actor!, ct);

        if (FromSalesOrderFailure(result) is { } failure)
        {
            return failure;
        }

        // Re-reads the saved order with its customer and lines, so the 201 body is built the same
        // way as a later GET. If that read finds nothing, the client gets a 500 even though the
        // create returned success.
        var order = await LoadAsync(result.SalesOrder!.Id, ct);

        // The Location value is built from the reloaded order's id, the same id the detail route
        // takes.
        return order is null
            ? ServerErrorProblem()
            : Created($"/api/v1/sales-orders/{order.Id}", ToDetail(order));
    }

    /// <summary>
    /// Begin fulfillment of the order through <see cref="ISalesOrderService.BeginFulfillmentAsync"/>.
    /// </summary>
    /// <remarks>
    /// The response carries the order's new status, the transfer the engine created (if any) and its message.
    /// </remarks>
    [HttpPost("{id:int}/fulfill"), Idempotent, Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManageSalesOrders")]
    [ProducesResponseType(typeof(SalesOrderFulfillmentResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    public async Task<ActionResult<SalesOrderFulfillmentResponse>> Fulfill(int id, CancellationToken ct)
    {
        // Same actor gate as every write. BeginFulfillmentAsync takes the audit suffix as its own
        // argument rather than inside a request object.
        var (actor, actorFailure) = await ResolveActorAsync();

        if (actorFailure is not null)
        {
            return actorFailure;
        }

        var result = await salesOrders.BeginFulfillmentAsync(id, OrganizationId, actor!, Actor.AuditSuffix, ct);

        // Failures reuse the sales-order write mapping (404, field-keyed 422, 409 or 500). Only
        // success builds the fulfillment response.
        if (FromSalesOrderFailure(result) is { } failure)
        {
            return failure;
        }

        // This response is built from the service result alone, without re-reading the order. A
        // null NewStatus goes out as an empty string so Status is never null, while TransferId may
        // be null.
        return Ok(new SalesOrderFulfillmentResponse
        {
            SalesOrderId = id,
            Status = result.NewStatus ?? "",
            TransferId = result.TransferId,
            Message = result.Message
        });
    }

    /// <summary>
    /// Pick stock for the order: per transfer-item quantities, or — with none — the engine's default pick.
    /// </summary>
    /// <remarks>
    /// The optional <c>transferId</c> pins the transfer to pick from; omitted, the engine resolves it.
    /// </remarks>
    [HttpPost("{id:int}/pick"), Idempotent, Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManageSalesOrders")]
    [ProducesResponseType(typeof(SalesOrderStepResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status422UnprocessableEntity)]
    public async Task<ActionResult<SalesOrderStepResponse>> Pick(int id, [FromBody(EmptyBodyBehavior = EmptyBodyBehavior.Allow)] PickSalesOrderApiRequest? request, CancellationToken ct)
    {
        // Actor resolution runs before the body is mapped, so an actor failure wins over anything
        // in the body.
        var (actor, actorFailure) = await ResolveActorAsync();

        if (actorFailure is not null)
        {
            return actorFailure;
        }

        // No lines in the body is the "pick what's there" form (a null body, or no lines member).
        var pick = request?.Lines?.Select(l => new SalesOrderPickLine
        {
            TransferItemId = l?.TransferItemId ?? 0,
            Quantity = l?.Quantity ?? 0
        }).ToList();

        // request?.TransferId is null for a null body or an omitted transferId, and pick is null
        // unless lines were sent. An empty lines array yields an empty list, not null, and is
        // passed on as that empty list.
        var result = await fulfillment.PickAsync(id, request?.TransferId, pick, OrganizationId, actor!, ct);

        // On success FromStepAsync re-reads the order, so the response shows its status after the
        // pick together with the engine's UnitsPicked count.
        return await FromStepAsync(id, result, ct);
    }

    /// <summary>
    /// Complete picking on the order's transfer.
    /// </summary>
    /// <remarks>
    /// The optional <c>transferId</c> pins the transfer; omitted, the engine resolves it. A transfer this order
    /// does not own is a 404.
    /// </remarks>
    [HttpPost("{id:int}/complete-pick"), Idempotent, Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManageSalesOrders")]
    [ProducesResponseType(typeof(SalesOrderStepResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status422UnprocessableEntity)]
    public async Task<ActionResult<SalesOrderStepResponse>> CompletePick(int id, [FromBody(EmptyBodyBehavior = EmptyBodyBehavior.Allow)] SalesOrderTransferStepApiRequest? request, CancellationToken ct)
    {
        var (actor, actorFailure) = await ResolveActorAsync();

        if (actorFailure is not null)
        {
            return actorFailure;
        }

        // A null body and a body without transferId both pass null, leaving the choice of transfer
        // to the engine. Whether a named transfer belongs to this order is decided by the engine,
        // and its NotFound becomes the transfer 404 in FromStepAsync.
        var result = await fulfillment.CompletePickingAsync(id, request?.TransferId, OrganizationId, actor!, Actor.AuditSuffix, ct);

        return await FromStepAsync(id, result, ct);
    }

    /// <summary>
    /// Ship the order — optionally with shipment detail, or flagged withoutTracking with no shipment fields at all.
    /// </summary>
    [HttpPost("{id:int}/ship"), Idempotent, Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManageSalesOrders")]
    [ProducesResponseType(typeof(SalesOrderStepResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status422UnprocessableEntity)]
    public async Task<ActionResult<SalesOrderStepResponse>> Ship(int id, [FromBody] ShipSalesOrderApiRequest request, CancellationToken ct)
    {
        // Checked before the actor is resolved: with withoutTracking true, any non-null shipment
        // field is a 400 keyed on withoutTracking. For example, withoutTracking true plus a
        // carrier is rejected, while withoutTracking false with every field null passes and
        // reaches ShipAsync with nulls.
        if (request.WithoutTracking && (request.Carrier is not null || request.TrackingNumber is not null || request.ShippingMethod is not null || request.ShipDate is not null || request.EstimatedDeliveryDate is not null || request.Weight is not null || request.Notes is not null))
        {
            return FieldValidationProblem("withoutTracking", "Omit carrier, trackingNumber and the other shipment fields when withoutTracking is true.", StatusCodes.Status400BadRequest);
        }

        var (actor, actorFailure) = await ResolveActorAsync();

        if (actorFailure is not null)
        {
            return actorFailure;
        }

        // WithoutTracking takes the engine's tracking-less ship; otherwise the shipment detail is forwarded as
        // sent, whatever it names. Both forms pass the request's optional transferId.
        var result = request.WithoutTracking
            ? await fulfillment.ShipWithoutTrackingAsync(id, request.TransferId, OrganizationId, actor!, Actor.AuditSuffix, ct)
            : await fulfillment.ShipAsync(new ShipSalesOrderTransferRequest
            {
                SalesOrderId = id,
                TransferId = request.TransferId,
                Carrier = request.Carrier,
                TrackingNumber = request.TrackingNumber,
                ShippingMethod = request.ShippingMethod,
                ShipDate = request.ShipDate,
                EstimatedDeliveryDate = request.EstimatedDeliveryDate,
                Weight = request.Weight,
                Notes = request.Notes,
                AuditSuffix = Actor.AuditSuffix
            }, OrganizationId, actor!, ct);

        // Both ship forms share FromStepAsync, so their success and failure responses have the
        // same shape.
        return await FromStepAsync(id, result, ct);
    }

    /// <summary>Mark the order delivered.</summary>
    /// <remarks>
    /// Optional <c>transferId</c>, as on ship; a transfer this order does not own is a 404.
    /// </remarks>
    [HttpPost("{id:int}/deliver"), Idempotent, Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManageSalesOrders")]
    [ProducesResponseType(typeof(SalesOrderStepResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status422UnprocessableEntity)]
    public async Task<ActionResult<SalesOrderStepResponse>> Deliver(int id, [FromBody(EmptyBodyBehavior = EmptyBodyBehavior.Allow)] SalesOrderTransferStepApiRequest? request, CancellationToken ct)
    {
        var (actor, actorFailure) = await ResolveActorAsync();

        if (actorFailure is not null)
        {
            return actorFailure;
        }

        // Like CompletePick: an empty body or an omitted transferId passes null, and the engine
        // picks the transfer.
        var result = await fulfillment.DeliverAsync(id, request?.TransferId, OrganizationId, actor!, Actor.AuditSuffix, ct);

        return await FromStepAsync(id, result, ct);
    }

    /// <summary>
    /// Complete the order — an explicit status change to Complete.
    /// </summary>
    [HttpPost("{id:int}/complete"), Idempotent, Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManageSalesOrders")]
    [ProducesResponseType(typeof(SalesOrderStepResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    public async Task<ActionResult<SalesOrderStepResponse>> Complete(int id, CancellationToken ct)
    {
        var (actor, actorFailure) = await ResolveActorAsync();

        if (actorFailure is not null)
        {
            return actorFailure;
        }

        // Complete goes through the sales-order service's SetStatusAsync with the literal
        // "Complete", not through the fulfillment engine. Its failures therefore use the
        // write-result mapping instead of FromStepAsync.
        var result = await salesOrders.SetStatusAsync(id, "Complete", OrganizationId, actor!, Actor.AuditSuffix, ct);

        if (FromSalesOrderFailure(result) is { } failure)
        {
            return failure;
        }

        // No transfer id and no engine result are passed, so TransferId is null and UnitsPicked,
        // ItemsReturned and TransfersCancelled are all 0. Status and FulfillmentStatus are read
        // fresh from the database.
        return await StepResponseAsync(id, null, result.Message, ct);
    }

    /// <summary>
    /// Cancel the order, with an optional reason.
    /// </summary>
    [HttpPost("{id:int}/cancel"), Idempotent, Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManageSalesOrders")]
    [ProducesResponseType(typeof(SalesOrderStepResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
    public async Task<ActionResult<SalesOrderStepResponse>> Cancel(int id, [FromBody(EmptyBodyBehavior = EmptyBodyBehavior.Allow)] CancelSalesOrderApiRequest? request, CancellationToken ct)
    {
        var (actor, actorFailure) = await ResolveActorAsync();

        if (actorFailure is not null)
        {
            return actorFailure;
        }

        // A null body or an omitted reason passes a null reason to CancelAsync.
        var result = await fulfillment.CancelAsync(id, request?.Reason, OrganizationId, actor!, Actor.AuditSuffix, ct);

        // The engine's TransfersCancelled and ItemsReturned counts reach the client through
        // FromStepAsync's success path.
        return await FromStepAsync(id, result, ct);
    }

    /// <summary>
    /// Maps a fulfillment step's result to the wire form: the order's fresh state on success, otherwise a 404,
    /// a field-keyed 422, a 500 or a 409.
    /// </summary>
    private async Task<ActionResult<SalesOrderStepResponse>> FromStepAsync(int id, SalesOrderFulfillmentResult result, CancellationToken ct) =>
        result.Outcome switch
        {
            SalesOrderFulfillmentOutcome.Success => await StepResponseAsync(id, result.TransferId, result.Message, ct, result),
            SalesOrderFulfillmentOutcome.NotFound => NotFoundProblem(result.Message == "Sales order not found" ? SalesOrderNotFoundDetail : "The requested transfer does not exist or does not belong to this sales order."),
            SalesOrderFulfillmentOutcome.ValidationFailed => ValidationFailure(result.ValidationErrors, result.Message),
            SalesOrderFulfillmentOutcome.SaveFailed => ServerErrorProblem("The order could not be cancelled; nothing was changed. Retry with the same Idempotency-Key."),
            _ => ConflictProblem(result.Message)
        };

    /// <summary>The fulfillment step's response: the order's fresh state, the message, and the engine's counts.</summary>
    private async Task<ActionResult<SalesOrderStepResponse>> StepResponseAsync(int id, int? transferId, string? message, CancellationToken ct, SalesOrderFulfillmentResult? result = null)
    {
        // Copied to a local so the query expression captures a plain value instead of reading the
        // controller property inside the lambda. Every query method below does the same.
        var organizationId = OrganizationId;

        // Projects only Status and FulfillmentStatus, so this re-read loads no lines or customer.
        // The filter repeats the organization check.
        var state = await _db.SalesOrders.AsNoTracking()
            .Where(so => so.Id == id && so.OrganizationId == organizationId)
            .Select(so => new { so.Status, so.FulfillmentStatus })
            .FirstOrDefaultAsync(ct);

        // A missing row after a successful step becomes a 500. The three counts default to 0 when
        // no engine result is given, as from Complete.
        return state is null
            ? ServerErrorProblem()
            : Ok(new SalesOrderStepResponse
            {
                SalesOrderId = id,
                Status = state.Status,
                FulfillmentStatus = state.FulfillmentStatus,
                TransferId = transferId,
                Message = message,
                UnitsPicked = result?.UnitsPicked ?? 0,
                ItemsReturned = result?.ItemsReturned ?? 0,
                TransfersCancelled = result?.TransfersCancelled ?? 0
            });
    }

    /// <summary>
    /// The organization's sales orders, untracked, with their customer and lines.
    /// </summary>
    private IQueryable<SalesOrder> Scoped()
    {
        // Same local-capture pattern. AsNoTracking fits because nothing loaded here is modified by
        // this controller.
        var organizationId = OrganizationId;

        // Fill needs both includes: Customer for CustomerName and Items for LineCount. LiveLines
        // treats a null Items as empty, so without the Items include LineCount would read 0
        // instead of failing.
        return _db.SalesOrders.AsNoTracking()
            .Include(so => so.Customer)
            .Include(so => so.Items)
            .Where(so => so.OrganizationId == organizationId);
    }

    /// <summary>Loads one same-organization sales order for the detail read with its customer and every line row.</summary>
    private Task<SalesOrder?> LoadAsync(int id, CancellationToken ct)
    {
        var organizationId = OrganizationId;

        // Matches on both id and organization, so an id alone never reaches another organization's
        // order. A miss returns null, which callers map to a 404, or to a 500 after a successful
        // write.
        return _db.SalesOrders.AsNoTracking()
            .Include(so => so.Customer)
            .Include(so => so.Items)
            .Where(so => so.Id == id && so.OrganizationId == organizationId)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>The order's lines that are not soft-deleted.</summary>
    private static IEnumerable<SalesOrderItem> LiveLines(SalesOrder so) =>
        (so.Items ?? []).Where(i => !i.IsDeleted);

    // The header fields shared by the summary and the detail.
    private static void Fill(SalesOrderSummaryDto dto, SalesOrder so)
    {
        // Both Id and SyncId are exposed: List pages on SyncId, while the routes take Id.
        dto.Id = so.Id;
        dto.SyncId = so.SyncId;
        dto.OrderNumber = so.OrderNumber;
        dto.Status = so.Status;
        dto.PaymentStatus = so.PaymentStatus;
        dto.FulfillmentStatus = so.FulfillmentStatus;
        dto.CustomerId = so.CustomerId;
        dto.CustomerName = so.Customer?.Name;
        dto.CustomerPONumber = so.CustomerPONumber;
        // SpecifyKind relabels the value as Unspecified without shifting it, so OrderDate and
        // RequestedDeliveryDate keep their stored clock values. CreatedAt and UpdatedAt keep
        // whatever kind they were read with.
        dto.OrderDate = DateTime.SpecifyKind(so.OrderDate, DateTimeKind.Unspecified);
        dto.RequestedDeliveryDate = so.RequestedDeliveryDate is { } r
            ? DateTime.SpecifyKind(r, DateTimeKind.Unspecified)
            : null;
        // Money fields are copied as stored. Nothing here recomputes SubTotal, TaxAmount,
        // TotalAmount or BalanceDue from the lines.
        dto.SubTotal = so.SubTotal;
        dto.TaxRate = so.TaxRate;
        dto.TaxAmount = so.TaxAmount;
        dto.ShippingCost = so.ShippingCost;
        dto.TotalAmount = so.TotalAmount;
        dto.AmountPaid = so.AmountPaid;
        dto.BalanceDue = so.BalanceDue;
        // Counts only lines that are not soft-deleted, so LineCount matches the number of entries
        // in a detail's Lines list.
        dto.LineCount = LiveLines(so).Count();
        dto.CreatedAt = so.CreatedDate;
        dto.UpdatedAt = so.UpdatedDate;
    }

    /// <summary>
    /// The summary projection used by List through Paged: Fill's header fields only, with no lines.
    /// </summary>
    private static SalesOrderSummaryDto ToSummary(SalesOrder so)
    {
        var dto = new SalesOrderSummaryDto();
        Fill(dto, so);

        return dto;
    }

    /// <summary>
    /// The detail projection used by Get, Create and DetailOrFailureAsync. It adds the delivery
    /// address, payment terms and notes to the header, then the live lines.
    /// </summary>
    private static SalesOrderDetailDto ToDetail(SalesOrder so)
    {
        var dto = new SalesOrderDetailDto
        {
            DeliveryAddressId = so.DeliveryAddressId,
            PaymentTerms = so.PaymentTerms,
            Notes = so.Notes
        };

        // Called after the initializer. Fill sets none of the three detail-only fields, so neither
        // step overwrites the other.
        Fill(dto, so);

        // Never null (an empty list when there are none); soft-deleted lines are left out, ordered by id.
        dto.Lines = LiveLines(so).OrderBy(i => i.Id).Select(i => new SalesOrderLineDto
        {
            Id = i.Id,
            ItemId = i.ItemTemplateId,
            Description = i.Description,
            QuantityOrdered = i.QuantityOrdered,
            QuantityPicked = i.QuantityPicked,
            QuantityShipped = i.QuantityShipped,
            UnitPrice = i.UnitPrice,
            UnitCost = i.UnitCost,
            LineTotal = i.LineTotal,
            Notes = i.Notes
        }).ToList();

        return dto;
    }

    /// <summary>
    /// Change header fields only — never lines and never the status. Omitted fields stay as they are;
    /// <c>clearRequestedDeliveryDate</c> clears the requested delivery date.
    /// </summary>
    [HttpPatch("{id:int}"), Idempotent, Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManageSalesOrders")]
    [ProducesResponseType(typeof(SalesOrderDetailDto), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status422UnprocessableEntity)]
    public async Task<ActionResult<SalesOrderDetailDto>> Update(int id, [FromBody] UpdateSalesOrderApiRequest request, CancellationToken ct)
    {
        // Rejected before anything else: clearing the requested delivery date while also sending
        // one is contradictory, and the 400 is keyed on clearRequestedDeliveryDate.
        if (request.ClearRequestedDeliveryDate && request.RequestedDeliveryDate is not null)
        {
            return FieldValidationProblem("clearRequestedDeliveryDate", "Omit requestedDeliveryDate when clearRequestedDeliveryDate is true.", StatusCodes.Status400BadRequest);
        }

        // SetRequestedDeliveryDate separates leaving the date alone from setting it to null. Clear
        // true gives Set true with a null date, a sent date gives Set true with that date, and
        // neither gives Set false, so the stored date is untouched. The other fields pass through
        // as sent.
        var changes = new UpdateSalesOrderHeaderRequest
        {
            OrderNumber = request.OrderNumber,
            CustomerPONumber = request.CustomerPONumber,
            PaymentTerms = request.PaymentTerms,
            SetRequestedDeliveryDate = request.ClearRequestedDeliveryDate || request.RequestedDeliveryDate is not null,
            RequestedDeliveryDate = request.ClearRequestedDeliveryDate ? null : request.RequestedDeliveryDate,
            Notes = request.Notes,
            TaxRate = request.TaxRate,
            ShippingCost = request.ShippingCost
        };

        // HasChanges is read from the built request, so an empty body is a 400 with an empty field
        // key before the actor is resolved.
        if (!changes.HasChanges)
        {
            return FieldValidationProblem(string.Empty, "Send at least one field to change.", StatusCodes.Status400BadRequest);
        }

        var (actor, actorFailure) = await ResolveActorAsync();

        if (actorFailure is not null)
        {
            return actorFailure;
        }

        // UpdateHeaderAsync receives the change set and actor. DetailOrFailureAsync then returns
        // the re-read order or maps the failure.
        var result = await salesOrders.UpdateHeaderAsync(id, changes, OrganizationId, actor!, ct);

        return await DetailOrFailureAsync(id, result, ct);
    }

    /// <summary>
    /// Append one or more lines to a sales order.
    /// </summary>
    [HttpPost("{id:int}/lines"), Idempotent, Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManageSalesOrders")]
    [ProducesResponseType(typeof(SalesOrderDetailDto), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status422UnprocessableEntity)]
    public async Task<ActionResult<SalesOrderDetailDto>> AddLines(int id, [FromBody] AddSalesOrderLinesApiRequest request, CancellationToken ct)
    {
        var (actor, actorFailure) = await ResolveActorAsync();

        if (actorFailure is not null)
        {
            return actorFailure;
        }

        // Same null-to-zero mapping as Create: a null entry becomes a zero line that AddLinesAsync
        // receives unchanged.
        var lines = request.Lines.Select(line => new CreateSalesOrderLineRequest
        {
            ItemTemplateId = line?.ItemId ?? 0,
            Quantity = line?.Quantity ?? 0,
            UnitPrice = line?.UnitPrice ?? 0,
            UnitCost = line?.UnitCost ?? 0,
            Notes = line?.Notes
        }).ToList();

        // The whole list goes to the service in one call, and the response is the full re-read
        // detail, not only the added lines.
        var result = await salesOrders.AddLinesAsync(id, lines, OrganizationId, actor!, Actor.AuditSuffix, ct);

        return await DetailOrFailureAsync(id, result, ct);
    }

    /// <summary>Change a line's money fields — a PATCH; naming neither unitPrice nor unitCost is a 400.</summary>
    [HttpPatch("{id:int}/lines/{lineId:int}"), Idempotent, Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManageSalesOrders")]
    [ProducesResponseType(typeof(SalesOrderDetailDto), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    public async Task<ActionResult<SalesOrderDetailDto>> UpdateLine(int id, int lineId, [FromBody] UpdateSalesOrderLineApiRequest request, CancellationToken ct)
    {
        // A PATCH naming neither money field has nothing to change.
        if (request.UnitPrice is null && request.UnitCost is null)
        {
            return FieldValidationProblem(string.Empty, "Send unitPrice and/or unitCost.", StatusCodes.Status400BadRequest);
        }

        var (actor, actorFailure) = await ResolveActorAsync();

        if (actorFailure is not null)
        {
            return actorFailure;
        }

        // Each money field is forwarded as sent, null included. The check above ensures at least
        // one of them is non-null.
        var result = await salesOrders.UpdateLineAsync(id, lineId, new UpdateSalesOrderLineRequest
        {
            UnitPrice = request.UnitPrice,
            UnitCost = request.UnitCost,
            AuditSuffix = Actor.AuditSuffix
        }, OrganizationId, actor!, ct);

        // A line id that is not on this order comes back as the line-specific 404 through the
        // "Item not found" check in DetailOrFailureAsync.
        return await DetailOrFailureAsync(id, result, ct);
    }

    /// <summary>
    /// Remove a line from the order.
    /// </summary>
    [HttpDelete("{id:int}/lines/{lineId:int}"), Idempotent, Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManageSalesOrders")]
    [ProducesResponseType(typeof(SalesOrderDetailDto), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    public async Task<ActionResult<SalesOrderDetailDto>> RemoveLine(int id, int lineId, CancellationToken ct)
    {
        var (actor, actorFailure) = await ResolveActorAsync();

        if (actorFailure is not null)
        {
            return actorFailure;
        }

        // RemoveLineAsync takes the audit suffix as an argument. The response is the re-read
        // detail, whose Lines hold only lines that are not soft-deleted.
        var result = await salesOrders.RemoveLineAsync(id, lineId, OrganizationId, actor!, Actor.AuditSuffix, ct);

        return await DetailOrFailureAsync(id, result, ct);
    }

    /// <summary>
    /// Set how many units of this line are picked; an omitted quantity is sent as 0.
    /// </summary>
    [HttpPut("{id:int}/lines/{lineId:int}/picked-quantity"), Idempotent, Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManageSalesOrders")]
    [ProducesResponseType(typeof(SalesOrderLinePickResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    public async Task<ActionResult<SalesOrderLinePickResponse>> SetLinePicked(int id, int lineId, [FromBody] SetSalesOrderLinePickedApiRequest request, CancellationToken ct)
    {
        // The existence check runs before actor resolution, so a missing or other-organization
        // order is a 404 whatever the actor outcome would be. The engine call below can still
        // return NotFound for the line.
        if (!await OrderExistsAsync(id, ct))
        {
            return NotFoundProblem(SalesOrderNotFoundDetail);
        }

        var (actor, actorFailure) = await ResolveActorAsync();

        if (actorFailure is not null)
        {
            return actorFailure;
        }

        // An omitted quantityPicked is sent as 0. Whether 0, or a value above the ordered
        // quantity, is accepted is left to SetLinePickedQuantityAsync.
        var result = await fulfillment.SetLinePickedQuantityAsync(id, lineId, request.QuantityPicked ?? 0, OrganizationId, actor!, ct);

        return await FromLinePickAsync(id, result, ct);
    }

    /// <summary>
    /// Pick one more unit of this line.
    /// </summary>
    [HttpPost("{id:int}/lines/{lineId:int}/pick"), Idempotent, Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManageSalesOrders")]
    [ProducesResponseType(typeof(SalesOrderLinePickResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    public async Task<ActionResult<SalesOrderLinePickResponse>> PickLine(int id, int lineId, CancellationToken ct)
    {
        if (!await OrderExistsAsync(id, ct))
        {
            return NotFoundProblem(SalesOrderNotFoundDetail);
        }

        var (actor, actorFailure) = await ResolveActorAsync();

        if (actorFailure is not null)
        {
            return actorFailure;
        }

        // Picks a single unit. On success the response carries the line's picked and ordered
        // quantities and the engine's OrderComplete flag.
        var result = await fulfillment.PickLineUnitAsync(id, lineId, OrganizationId, actor!, ct);

        return await FromLinePickAsync(id, result, ct);
    }

    /// <summary>
    /// Pick all — pick every line of the order.
    /// </summary>
    [HttpPost("{id:int}/lines/pick-all"), Idempotent, Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManageSalesOrders")]
    [ProducesResponseType(typeof(SalesOrderLinePickResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    public async Task<ActionResult<SalesOrderLinePickResponse>> PickAllLines(int id, CancellationToken ct)
    {
        var (actor, actorFailure) = await ResolveActorAsync();

        if (actorFailure is not null)
        {
            return actorFailure;
        }

        // There is no existence pre-check here, so a missing order is reported by the engine. It
        // becomes the order 404 only if the engine's message is exactly "Sales order not found".
        var result = await fulfillment.PickAllLinesAsync(id, OrganizationId, actor!, ct);

        return await FromLinePickAsync(id, result, ct);
    }

    /// <summary>
    /// Pick by barcode. An unknown barcode is a 422 keyed on <c>barcode</c>; other refusals map as for any line pick.
    /// </summary>
    [HttpPost("{id:int}/scan"), Idempotent, Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManageSalesOrders")]
    [ProducesResponseType(typeof(SalesOrderLinePickResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status422UnprocessableEntity)]
    public async Task<ActionResult<SalesOrderLinePickResponse>> Scan(int id, [FromBody] ScanSalesOrderBarcodeApiRequest request, CancellationToken ct)
    {
        if (!await OrderExistsAsync(id, ct))
        {
            return NotFoundProblem(SalesOrderNotFoundDetail);
        }

        var (actor, actorFailure) = await ResolveActorAsync();

        if (actorFailure is not null)
        {
            return actorFailure;
        }

        // The barcode is trimmed before it reaches the engine, so surrounding whitespace does not
        // affect the lookup.
        var result = await fulfillment.ScanBarcodeAsync(id, request.Barcode.Trim(), OrganizationId, actor!, ct);

        // The order is already known to exist, so a NotFound here is read as an unknown barcode
        // and becomes a 422 on the barcode field instead of a 404.
        if (result.Outcome == SalesOrderFulfillmentOutcome.NotFound)
        {
            return FieldValidationProblem("barcode", result.Message ?? "Unknown barcode.", StatusCodes.Status422UnprocessableEntity);
        }

        // Every other outcome uses the shared line-pick mapping.
        return await FromLinePickAsync(id, result, ct);
    }

    /// <summary>
    /// Create a transfer for the sales order.
    /// </summary>
    [HttpPost("{id:int}/transfers"), Idempotent, Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManageSalesOrders")]
    [ProducesResponseType(typeof(SalesOrderStepResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    public async Task<ActionResult<SalesOrderStepResponse>> CreateTransfer(int id, CancellationToken ct)
    {
        var (actor, actorFailure) = await ResolveActorAsync();

        if (actorFailure is not null)
        {
            return actorFailure;
        }

        // CreateTransferAsync's result carries the transfer id, which FromStepAsync puts in the
        // response.
        var result = await fulfillment.CreateTransferAsync(id, OrganizationId, actor!, Actor.AuditSuffix, ct);

        return await FromStepAsync(id, result, ct);
    }

    /// <summary>
    /// What can be returned from the order: its transfers with their units and untracked lines, and the locations
    /// a return may go to. Requires both the sales-order read policy and the returns policy.
    /// </summary>
    [HttpGet("{id:int}/returnable-items"), Authorize(AuthenticationSchemes = "ApiKey", Policy = "ViewSalesOrders"), Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManageReturns")]
    [ProducesResponseType(typeof(SalesOrderReturnableItemsDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status304NotModified)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    public async Task<ActionResult<SalesOrderReturnableItemsDto>> GetReturnableItems(int id, CancellationToken ct)
    {
        // GetReturnableItemsAsync returns null for an order it cannot find in this organization,
        // which is this action's only 404. The service, not _db, does all the reading here.
        var data = await fulfillment.GetReturnableItemsAsync(id, OrganizationId, ct);

        // Engine names are remapped for the wire. The engine's ItemId is the stock unit and
        // becomes StockUnitId, its TemplateId becomes ItemId to match the ItemId on order lines,
        // and HasDeletedSourceLocations is exposed as NeedsReturnLocation.
        return data is null
            ? NotFoundProblem(SalesOrderNotFoundDetail)
            : WithETag(new SalesOrderReturnableItemsDto
            {
                SalesOrderId = id,
                NeedsReturnLocation = data.HasDeletedSourceLocations,
                ReturnLocations = data.ReturnLocations.Select(l => new SalesOrderReturnLocationDto { LocationId = l.LocationId, Name = l.Name, Path = l.Path }).ToList(),
                Transfers = data.Transfers.Select(t => new SalesOrderReturnableTransferDto
                {
                    TransferId = t.TransferId,
                    SourceLocationId = t.SourceLocationId,
                    SourceLocationName = t.SourceLocationName,
                    SourceLocationDeleted = t.SourceLocationDeleted,
                    DestinationLocationName = t.DestinationLocationName,
                    TransferDate = t.TransferDate,
                    Items = t.Items.Select(i => new SalesOrderReturnableUnitDto
                    {
                        StockUnitId = i.ItemId,
                        ItemId = i.TemplateId,
                        Name = i.ItemName,
                        TransferItemId = i.TransferItemId,
                        UnitPrice = i.UnitPrice,
                        DiscountPercent = i.DiscountPercent,
                        IsUnique = i.IsUnique
                    }).ToList(),
                    UntrackedLines = t.UntrackedLines.Select(u => new SalesOrderReturnableUntrackedLineDto
                    {
                        // The transfer-item id a return request names for this line.
                        TransferItemId = u.TransferItemId,
                        ItemId = u.TemplateId,
                        Name = u.ItemName,
                        AvailableQuantity = u.AvailableQuantity,
                        UnitPrice = u.UnitPrice
                    }).ToList()
                }).ToList()
            });
    }

    /// <summary>
    /// Return items from the order — all of them, one transfer, or chosen units and untracked lines; exactly one
    /// mode per request, 400 otherwise.
    /// </summary>
    [HttpPost("{id:int}/returns"), Idempotent, Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManageSalesOrders"), Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManageReturns")]
    [ProducesResponseType(typeof(SalesOrderReturnResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status422UnprocessableEntity)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
    public async Task<ActionResult<SalesOrderReturnResponse>> Return(int id, [FromBody] ReturnSalesOrderItemsApiRequest request, CancellationToken ct)
    {
        // A body with two modes is ambiguous and one with none returns nothing. Untracked lines count as units,
        // so a request carrying them is the unit-ids mode.
        var unitsMode = (request.StockUnitIds?.Count ?? 0) > 0 || (request.UntrackedLines?.Count ?? 0) > 0;
        // All is used as a plain bool below, so "is not false" counts it only when it is true. For
        // example, all true with transferId 5 gives modes 2 and a 400, an empty body gives 0 and a
        // 400, and only stockUnitIds [3] gives 1.
        var modes = (request.All is not false ? 1 : 0) + (request.TransferId is not null ? 1 : 0) + (unitsMode ? 1 : 0);

        if (modes != 1)
        {
            // The 400 is keyed on all for any mode count other than one, including zero.
            return FieldValidationProblem("all", "Send exactly one of: all, transferId, or stockUnitIds / untrackedLines.", StatusCodes.Status400BadRequest);
        }

        // The actor is resolved only after the body has passed the mode check.
        var (actor, actorFailure) = await ResolveActorAsync();

        if (actorFailure is not null)
        {
            return actorFailure;
        }

        // With exactly one mode set, the branches are tried in a fixed order (all, then
        // transferId, then units), and exactly one applies. In units mode each stock-unit id is
        // sent once with quantity 1: [7, 7, 9] sends two entries. Null untracked entries are
        // dropped.
        var result = request.All
            ? await fulfillment.ReturnAllItemsAsync(id, new ReturnAllRequest { Reason = request.Reason, OverrideLocationId = request.OverrideLocationId }, OrganizationId, actor!, Actor.AuditSuffix, ct)
            : request.TransferId is { } transferId
                ? await fulfillment.QuickReturnTransferAsync(id, transferId, request.Reason, request.OverrideLocationId, OrganizationId, actor!, Actor.AuditSuffix, ct)
                : await fulfillment.ReturnItemsAsync(id, new ReturnItemsRequest
                {
                    Reason = request.Reason,
                    OverrideLocationId = request.OverrideLocationId,
                    // Distinct, so a duplicate id does not return a unit twice.
                    Items = [.. (request.StockUnitIds ?? []).Distinct().Select(u => new ReturnItemEntry { ItemId = u, Quantity = 1 })],
                    UntrackedLines = (request.UntrackedLines ?? []).Where(u => u is not null).Select(u => new UntrackedReturnEntry { TransferItemId = u!.TransferItemId, Quantity = u.Quantity }).ToList()
                }, OrganizationId, actor!, Actor.AuditSuffix, ct);

        switch (result.Outcome)
        {
            case SalesOrderFulfillmentOutcome.Success:
                // Re-reads the status after the return. Unlike StepResponseAsync, a missing row
                // here still gives a 200, with an empty Status and a null FulfillmentStatus.
                var state = await CurrentStateAsync(id, ct);

                // result.Return is dereferenced only on success. The returned, cancelled,
                // store-credit and overpayment figures are copied from it unchanged.
                return Ok(new SalesOrderReturnResponse
                {
                    SalesOrderId = id,
                    Status = state?.Status ?? "",
                    FulfillmentStatus = state?.FulfillmentStatus,
                    Message = result.Message,
                    ItemsReturned = result.Return!.ItemsReturned,
                    TransfersCancelled = result.Return.TransfersCancelled,
                    StoreCreditIssued = result.Return.StoreCreditIssued,
                    OverpaymentAmount = result.Return.OverpaymentAmount
                });

            case SalesOrderFulfillmentOutcome.NotFound:
                // Same exact-message test as FromStepAsync: only "Sales order not found" gives the
                // order 404, and every other NotFound message is reported as a transfer 404.
                return NotFoundProblem(result.Message == "Sales order not found" ? SalesOrderNotFoundDetail : "The requested transfer does not exist or does not belong to this sales order.");

            case SalesOrderFulfillmentOutcome.ValidationFailed:
                // Engine field errors become a field-keyed 422 through ValidationFailure.
                return ValidationFailure(result.ValidationErrors, result.Message);

            // An unexpected failure changed nothing, so the 500 tells the caller it may retry.
            case SalesOrderFulfillmentOutcome.SaveFailed:
                return ServerErrorProblem("The return could not be completed; nothing was changed. Retry with the same Idempotency-Key.");

            default:
                // Any remaining outcome is a 409 carrying the engine's message.
                return ConflictProblem(result.Message);
        }
    }

    private Task<bool> OrderExistsAsync(int id, CancellationToken ct)
    {
        var organizationId = OrganizationId;

        // AnyAsync with no includes, so each line-pick pre-check costs a single existence query.
        return _db.SalesOrders.AsNoTracking().AnyAsync(so => so.Id == id && so.OrganizationId == organizationId, ct);
    }

    /// <summary>The order's fresh status/fulfillment pair, or null when the order is not found.</summary>
    private async Task<(string Status, string FulfillmentStatus)?> CurrentStateAsync(int id, CancellationToken ct)
    {
        var organizationId = OrganizationId;

        // Same two-column projection as StepResponseAsync, scoped to the organization.
        var state = await _db.SalesOrders.AsNoTracking()
            .Where(so => so.Id == id && so.OrganizationId == organizationId)
            .Select(so => new { so.Status, so.FulfillmentStatus })
            .FirstOrDefaultAsync(ct);

        // The nullable tuple lets callers tell a missing order apart from one with empty values.
        return state is null ? null : (state.Status, state.FulfillmentStatus);
    }

    /// <summary>Maps a sales-order write to the detail wire form, re-reading the order on success.</summary>
    private async Task<ActionResult<SalesOrderDetailDto>> DetailOrFailureAsync(int id, SalesOrderWriteResult result, CancellationToken ct)
    {
        // Checked before the general mapping, because FromSalesOrderFailure turns every NotFound
        // into the order 404. The exact message "Item not found" marks a missing line; any other
        // NotFound message falls through to the order 404.
        if (result.Outcome == SalesOrderWriteOutcome.NotFound && result.Message == "Item not found")
        {
            return NotFoundProblem(LineNotFoundDetail);
        }

        if (FromSalesOrderFailure(result) is { } failure)
        {
            return failure;
        }

        // Success re-reads through LoadAsync, the same path Get uses, so the body reflects the
        // order as stored after the write.
        var order = await LoadAsync(id, ct);

        return order is null ? ServerErrorProblem() : Ok(ToDetail(order));
    }

    /// <summary>Maps a line-pick write to the wire form, with the order's current status on success.</summary>
    private async Task<ActionResult<SalesOrderLinePickResponse>> FromLinePickAsync(int id, SalesOrderLinePickResult result, CancellationToken ct)
    {
        switch (result.Outcome)
        {
            case SalesOrderFulfillmentOutcome.Success:
                // The status is read after the pick. A missing row gives an empty Status rather
                // than an error.
                var state = await CurrentStateAsync(id, ct);

                return Ok(new SalesOrderLinePickResponse
                {
                    SalesOrderId = id,
                    LineId = result.SalesOrderItemId,
                    ItemName = result.ItemName,
                    QuantityPicked = result.QuantityPicked,
                    QuantityOrdered = result.QuantityOrdered,
                    OrderComplete = result.OrderComplete,
                    Status = state?.Status ?? "",
                    LinesUpdated = result.LinesUpdated,
                    UnitsAdded = result.UnitsAdded,
                    Message = result.Message
                });

            case SalesOrderFulfillmentOutcome.NotFound:
                // The exact "Sales order not found" message means the order. Any other NotFound is
                // reported as a missing line.
                return NotFoundProblem(result.Message == "Sales order not found" ? SalesOrderNotFoundDetail : LineNotFoundDetail);

            case SalesOrderFulfillmentOutcome.ValidationFailed:
                return ValidationFailure(result.ValidationErrors, result.Message);

            default:
                // Every outcome without its own case, whatever it is, becomes a 409. A null engine
                // message is replaced with a fixed text.
                return ConflictProblem(result.Message ?? "The line cannot be picked.");
        }
    }

    /// <summary>
    /// Maps a failed sales-order write to the wire form (404, field-keyed 422, 409 or 500); null when the write
    /// succeeded.
    /// </summary>
    private ActionResult? FromSalesOrderFailure(SalesOrderWriteResult result) =>
        result.Outcome switch
        {
            SalesOrderWriteOutcome.Success => null,
            SalesOrderWriteOutcome.NotFound => NotFoundProblem(SalesOrderNotFoundDetail),
            SalesOrderWriteOutcome.ValidationFailed => ValidationFailure(result.ValidationErrors, result.Message),
            SalesOrderWriteOutcome.SaveFailed => ServerErrorProblem(),
            _ => ConflictProblem(result.Message ?? "The sales order cannot be changed.")
        };

    /// <summary>A field-keyed 422 from the engine's validation errors — field names stay as the engine emits them.</summary>
    private ActionResult ValidationFailure(IEnumerable<(string Field, string Message)> errors, string? message)
    {
        // Builds a fresh ModelStateDictionary instead of using the request's ModelState, so only
        // the engine's errors appear.
        var modelState = new ModelStateDictionary();

        foreach (var (field, detail) in errors)
        {
            // Field keys are used verbatim. Two errors on one field are both kept under that key.
            modelState.AddModelError(field, detail);
        }

        if (modelState.ErrorCount == 0)
        {
            // Keeps the errors map from ever being empty. With no engine errors, the message, or a
            // fixed text if it is null, is added under the empty key: no errors and message "Out
            // of stock" yields one error under "".
            modelState.AddModelError(string.Empty, message ?? "The request is not valid.");
        }

        // The explicit 422 replaces the 400 that ControllerBase.ValidationProblem uses by default.
        return ValidationProblem(statusCode: StatusCodes.Status422UnprocessableEntity, modelStateDictionary: modelState);
    }
}
