/*
 * Serves purchase orders over the v1 API: filtered, cursor-paged lists, single-order reads,
 * creation, adding lines, receiving and lifecycle steps. Reads are confined to the caller's
 * organization and to orders not soft-deleted, through Scoped for lists and LoadDetailAsync for
 * single orders. Each write first resolves the acting user and maps the API request onto the
 * shared request models. It then calls the purchase order service (receive) or the write service
 * (everything else). On success it reloads the order with its catalogue targets so the response
 * shows the stored state. Write-service failures become 404, 409 or 422 problem responses through
 * one translator.
 */
using System.Linq;
using Flex.Api;
using Flex.Api.Csv;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.PurchaseOrders;
using Flex.ViewModels.Api.V1.Common;
using Flex.ViewModels.Api.V1.PurchaseOrders;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers.Api.V1
{
    /// <summary>v1 screen for purchase orders. Lines resolve to the shared catalogue
    /// (itemId and/or bundleId) so a receive updates real stock at the chosen
    /// location; free-text lines stay valid. Reads are org-scoped under the
    /// ViewPurchaseOrders policy; writes are org-scoped under ManagePurchaseOrders,
    /// idempotent, and delegate to the shared write/lifecycle services.</summary>
    [Route("api/v1/purchase-orders")]
    public sealed class PurchaseOrdersController : ApiV1ControllerBase
    {
        /// <summary>
        /// Shared by every not-found response here (reads, receive and write failures), so a
        /// missing order and an order in another organization get the same message.
        /// </summary>
        private const string PurchaseOrderNotFoundDetail = "The requested purchase order does not exist.";

        /// <summary>
        /// Used only for read queries; every change goes through the two services below.
        /// </summary>
        private readonly ApplicationDbContext _db;
        /// <summary>
        /// Used only by Receive, which maps its result itself instead of through FromWriteFailure.
        /// </summary>
        private readonly IPurchaseOrderService _purchaseOrders;
        /// <summary>
        /// Handles create, add-line and lifecycle steps, whose PurchaseOrderWriteResult feeds
        /// AfterWriteAsync or FromWriteFailure.
        /// </summary>
        private readonly IPurchaseOrderWriteService _writes;

        public PurchaseOrdersController(
            ApplicationDbContext db,
            IPurchaseOrderService purchaseOrders,
            IPurchaseOrderWriteService writes)
        {
            _db = db;
            _purchaseOrders = purchaseOrders;
            _writes = writes;
        }

        [HttpGet]
        [Authorize(AuthenticationSchemes = "ApiKey", Policy = "ViewPurchaseOrders")]
        [CsvList]
        [ProducesResponseType(typeof(PagedResponse<PurchaseOrderSummaryDto>), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status304NotModified)]
        [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
        public async Task<ActionResult<PagedResponse<PurchaseOrderSummaryDto>>> List(
            [FromQuery] string? status, [FromQuery] int? vendorId,
            [FromQuery] DateTime? updatedSince, [FromQuery] string? after,
            [FromQuery] int? limit, CancellationToken ct)
        {
            // Each filter below narrows this organization-scoped, non-deleted query, so no filter
            // can reach another organization's orders.
            var query = Scoped();

            if (!string.IsNullOrWhiteSpace(status))
            {
                // TryParse with ignoreCase plus Trim lets " received " match a member regardless
                // of case. TryParse also accepts numeric strings, and IsDefined then rejects any
                // number that names no member instead of filtering on it.
                if (!Enum.TryParse<PurchaseOrderStatus>(status.Trim(), ignoreCase: true, out var parsed)
                    || !Enum.IsDefined(typeof(PurchaseOrderStatus), parsed))
                {
                    // The message lists every enum name so the caller can see the accepted values.
                    return FieldValidationProblem("status",
                        "Unknown status. Expected one of: " + string.Join(", ", Enum.GetNames(typeof(PurchaseOrderStatus))) + ".");
                }

                query = query.Where(p => p.Status == parsed);
            }

            // Exact match on the stored vendor id; orders that only carry a free-text vendor name
            // have no id to match.
            if (vendorId.HasValue) query = query.Where(p => p.VendorId == vendorId.Value);

            if (updatedSince.HasValue)
            {
                // The bound is normalized through AsUtc before comparing with stored timestamps.
                var since = ApiQueryHelpers.AsUtc(updatedSince.Value);
                // Orders never updated fall back to CreatedAt. An order created after the bound
                // and never edited is therefore still returned as changed.
                query = query.Where(p => (p.UpdatedAt ?? p.CreatedAt) >= since);
            }

            // Pages by SyncId using the after cursor and limit, mapping each row with ToSummary.
            return await Paged<PurchaseOrder, PurchaseOrderSummaryDto>(query, after, limit, p => p.SyncId, ToSummary, ct);
        }

        [HttpGet("{id:int}")]
        [Authorize(AuthenticationSchemes = "ApiKey", Policy = "ViewPurchaseOrders")]
        [ProducesResponseType(typeof(PurchaseOrderDetailDto), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status304NotModified)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
        public async Task<ActionResult<PurchaseOrderDetailDto>> Get(int id, CancellationToken ct)
        {
            // LoadDetailAsync returns null for other organizations and deleted orders as well as
            // missing ids, so all three answer 404.
            var order = await LoadDetailAsync(id, ct);
            if (order is null) return NotFoundProblem(PurchaseOrderNotFoundDetail);

            // The detail goes out through WithETag rather than plain Ok.
            return WithETag(ToDetail(order));
        }

        /// <summary>Receives received-quantity across lines in one idempotent request
        /// through the shared purchase order service, then returns the reloaded
        /// order.</summary>
        [HttpPost("{id:int}/receive")]
        [Idempotent]
        [Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManagePurchaseOrders")]
        [ProducesResponseType(typeof(PurchaseOrderDetailDto), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
        [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status422UnprocessableEntity)]
        public async Task<ActionResult<PurchaseOrderDetailDto>> Receive(
            int id, [FromBody] ReceivePurchaseOrderApiRequest request, CancellationToken ct)
        {
            // The actor is resolved before any work; actor is only dereferenced after actorError
            // is null, hence the null-forgiving operator later.
            var (actor, actorError) = await ResolveActorAsync();
            if (actorError is not null) return actorError;

            var viewModelRequest = new ReceivePurchaseOrderRequest();
            // A null body or null Lines becomes an empty request, so whether zero lines is
            // acceptable is left to ReceiveAsync. Each line copies only LineId, Quantity and
            // LocationId.
            foreach (var line in request?.Lines ?? new()) viewModelRequest.Lines.Add(new ReceivePurchaseOrderLineRequest
            {
                LineId = line.LineId, Quantity = line.Quantity, LocationId = line.LocationId
            });

            var result = await _purchaseOrders.ReceiveAsync(id, viewModelRequest, actor!, ct);
            // Checked in order not-found, status conflict, then any other failure. The last
            // becomes a 422 on the reported field, defaulting to "lines".
            if (result.NotFound) return NotFoundProblem(PurchaseOrderNotFoundDetail);
            if (result.StatusConflict) return ConflictProblem(result.Error ?? "The purchase order cannot be received in its current status.");
            if (!result.Success) return FieldValidationProblem(result.ErrorField ?? "lines", result.Error ?? "The lines cannot be received.", StatusCodes.Status422UnprocessableEntity);

            // Reload so nested catalogue and location details are current.
            var order = await LoadDetailAsync(id, ct);
            // A successful receive whose order cannot be reloaded answers as a server error rather
            // than 404.
            return order is null ? ServerErrorProblem() : Ok(ToDetail(order));
        }

        [HttpPost]
        [Idempotent]
        [Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManagePurchaseOrders")]
        [ProducesResponseType(typeof(PurchaseOrderDetailDto), StatusCodes.Status201Created)]
        [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
        [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status422UnprocessableEntity)]
        public async Task<ActionResult<PurchaseOrderDetailDto>> Create(
            [FromBody] CreatePurchaseOrderApiRequest request, CancellationToken ct)
        {
            var (actor, actorError) = await ResolveActorAsync();
            if (actorError is not null) return actorError;

            // OrderDate defaults to the server's current date, and both dates drop any time of
            // day, so a value sent with a time keeps only its date part. Null Lines becomes an
            // empty list, and every line goes through ToLine.
            var result = await _writes.CreateAsync(new CreatePurchaseOrderRequest
            {
                OrderNumber = request.OrderNumber,
                ExternalOrderNumber = request.ExternalOrderNumber,
                VendorId = request.VendorId,
                VendorName = request.VendorName,
                VendorContactEmail = request.VendorContactEmail,
                VendorContactPhone = request.VendorContactPhone,
                OrderDate = (request.OrderDate ?? DateTime.Today).Date,
                ExpectedDeliveryDate = request.ExpectedDeliveryDate?.Date,
                TotalCost = request.TotalCost,
                Currency = request.Currency,
                ReceivingLocationId = request.ReceivingLocationId,
                Notes = request.Notes,
                Lines = (request.Lines ?? new()).Select(ToLine).ToList()
            }, actor!, ct);

            // Create handles failure and reload itself, not through AfterWriteAsync, because
            // success answers 201 with a location instead of 200.
            if (!result.Success) return FromWriteFailure(result);
            var order = await LoadDetailAsync(result.PurchaseOrderId, ct);
            // The location header is built from the reloaded order's id.
            return order is null ? ServerErrorProblem() : Created($"/api/v1/purchase-orders/{order.Id}", ToDetail(order));
        }

        [HttpPost("{id:int}/lines")]
        [Idempotent]
        [Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManagePurchaseOrders")]
        [ProducesResponseType(typeof(PurchaseOrderDetailDto), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
        [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status422UnprocessableEntity)]
        public async Task<ActionResult<PurchaseOrderDetailDto>> AddLine(
            int id, [FromBody] PurchaseOrderLineApiRequest request, CancellationToken ct)
        {
            var (actor, actorError) = await ResolveActorAsync();
            if (actorError is not null) return actorError;

            // The single line is mapped with ToLine, so a null body reaches the write service as
            // an empty line with quantity 0.
            var result = await _writes.AddLineAsync(id, ToLine(request), actor!, ct);
            return await AfterWriteAsync(result, ct);
        }

        /// <summary>
        /// The four step endpoints differ only in the PurchaseOrderStep passed. Whether a step is
        /// allowed from the current status is decided by ApplyStepAsync and comes back in its
        /// result.
        /// </summary>
        [HttpPost("{id:int}/mark-ordered")]
        [Idempotent]
        [Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManagePurchaseOrders")]
        [ProducesResponseType(typeof(PurchaseOrderDetailDto), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
        public Task<ActionResult<PurchaseOrderDetailDto>> MarkOrdered(int id, CancellationToken ct) =>
            StepAsync(id, PurchaseOrderStep.MarkOrdered, ct);

        [HttpPost("{id:int}/mark-shipped")]
        [Idempotent]
        [Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManagePurchaseOrders")]
        [ProducesResponseType(typeof(PurchaseOrderDetailDto), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
        public Task<ActionResult<PurchaseOrderDetailDto>> MarkShipped(int id, CancellationToken ct) =>
            StepAsync(id, PurchaseOrderStep.MarkShipped, ct);

        [HttpPost("{id:int}/mark-delivered")]
        [Idempotent]
        [Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManagePurchaseOrders")]
        [ProducesResponseType(typeof(PurchaseOrderDetailDto), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
        public Task<ActionResult<PurchaseOrderDetailDto>> MarkDelivered(int id, CancellationToken ct) =>
            StepAsync(id, PurchaseOrderStep.MarkDelivered, ct);

        [HttpPost("{id:int}/cancel")]
        [Idempotent]
        [Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManagePurchaseOrders")]
        [ProducesResponseType(typeof(PurchaseOrderDetailDto), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
        public Task<ActionResult<PurchaseOrderDetailDto>> Cancel(int id, CancellationToken ct) =>
            StepAsync(id, PurchaseOrderStep.Cancel, ct);

        /// <summary>
        /// Resolves the actor, applies the step and reuses the shared success/failure tail.
        /// </summary>
        private async Task<ActionResult<PurchaseOrderDetailDto>> StepAsync(int id, PurchaseOrderStep step, CancellationToken ct)
        {
            var (actor, actorError) = await ResolveActorAsync();
            if (actorError is not null) return actorError;

            return await AfterWriteAsync(await _writes.ApplyStepAsync(id, step, actor!, ct), ct);
        }

        /// <summary>
        /// Shared tail for AddLine and the step endpoints: failures go to FromWriteFailure, success
        /// reloads and returns 200. A missing reload becomes a server error.
        /// </summary>
        private async Task<ActionResult<PurchaseOrderDetailDto>> AfterWriteAsync(PurchaseOrderWriteResult result, CancellationToken ct)
        {
            if (!result.Success) return FromWriteFailure(result);

            var order = await LoadDetailAsync(result.PurchaseOrderId, ct);
            return order is null ? ServerErrorProblem() : Ok(ToDetail(order));
        }

        /// <summary>The API names the catalogue reference "itemId" instead of
        /// "itemTemplateId" and drops a leading "line." from the error field, so
        /// error pointers read itemId, quantityOrdered, and so on.</summary>
        private ActionResult FromWriteFailure(PurchaseOrderWriteResult result)
        {
            if (result.NotFound) return NotFoundProblem(PurchaseOrderNotFoundDetail);
            if (result.StatusConflict) return ConflictProblem(result.Error ?? "The purchase order cannot be changed in its current status.");

            // A null field falls back to "request". Replace acts anywhere in the string, so
            // "line.itemTemplateId" becomes "line.itemId" and then "itemId" below.
            var field = (result.ErrorField ?? "request").Replace("itemTemplateId", "itemId");
            // Only a leading "line." is stripped, compared ordinally, so "Line.quantityOrdered"
            // stays as it is.
            if (field.StartsWith("line.", StringComparison.Ordinal)) field = field["line.".Length..];
            return FieldValidationProblem(field, result.Error ?? "The purchase order is not valid.", StatusCodes.Status422UnprocessableEntity);
        }

        /// <summary>Converts the API line model to the shared line request.</summary>
        private static AddPurchaseOrderLineRequest ToLine(PurchaseOrderLineApiRequest? line) => new()
        {
            ItemTemplateId = line?.ItemId,
            BundleTemplateId = line?.BundleTemplateId,
            Description = line?.Description,
            VendorPartNumber = line?.VendorPartNumber,
            QuantityOrdered = line?.QuantityOrdered ?? 0,
            UnitPrice = line?.UnitPrice,
            Notes = line?.Notes
        };

        /// <summary>Org-scoped, not-deleted query including the vendor, receiving
        /// location and lines the summary mapping reads.</summary>
        private IQueryable<PurchaseOrder> Scoped()
        {
            // Copied into a local so the query expression holds a plain value read once, instead
            // of referring to the controller property.
            var organizationId = OrganizationId;
            // AsNoTracking because results are only mapped to DTOs, never saved. Unlike
            // LoadDetailAsync, lines are included without their catalogue targets, since the
            // summary only counts and sums them.
            return _db.PurchaseOrders.AsNoTracking()
                .Include(p => p.Vendor)
                .Include(p => p.ReceivingLocation)
                .Include(p => p.Items)
                .Where(p => p.OrganizationId == organizationId && !p.IsDeleted);
        }

        /// <summary>Detail load with both catalogue targets (both navigations are
        /// queried so a line without an item still resolves its bundle).</summary>
        private Task<PurchaseOrder?> LoadDetailAsync(int id, CancellationToken ct)
        {
            // Copied into a local for the same reason as in Scoped; the organization and deletion
            // checks are repeated here because this load does not start from Scoped.
            var organizationId = OrganizationId;
            return _db.PurchaseOrders.AsNoTracking()
                .Include(p => p.Vendor)
                .Include(p => p.ReceivingLocation)
                .Include(p => p.Items).ThenInclude(i => i.ItemTemplate)
                .Include(p => p.Items).ThenInclude(i => i.BundleTemplate)
                .AsSplitQuery()
                .FirstOrDefaultAsync(p => p.Id == id && p.OrganizationId == organizationId && !p.IsDeleted, ct);
        }

        /// <summary>
        /// Takes the summary type so the same code also fills a PurchaseOrderDetailDto. Null Items
        /// gives LineCount and both quantity totals of 0.
        /// </summary>
        private static void Fill(PurchaseOrderSummaryDto dto, PurchaseOrder p)
        {
            var items = p.Items ?? new List<PurchaseOrderItem>();
            dto.Id = p.Id;
            dto.SyncId = p.SyncId;
            dto.OrderNumber = p.OrderNumber;
            dto.ExternalOrderNumber = p.ExternalOrderNumber;
            dto.Status = p.Status.ToString();
            dto.VendorId = p.VendorId;
            // A linked vendor's current name replaces the stored VendorName; an order with no
            // linked vendor keeps its stored text.
            dto.VendorName = p.Vendor?.Name ?? p.VendorName;     // linked vendor wins, snapshot otherwise
            dto.OrderDate = p.OrderDate;
            dto.ExpectedDeliveryDate = p.ExpectedDeliveryDate;
            dto.ReceivedDate = p.ReceivedDate;
            dto.TotalCost = p.TotalCost;
            dto.Currency = p.Currency;
            dto.ReceivingLocationId = p.ReceivingLocationId;
            dto.ReceivingLocationName = p.ReceivingLocation?.Name;
            dto.LineCount = items.Count;
            // Totals across lines: lines ordered 5 and 3, received 2 and 3, give QuantityOrdered 8
            // and QuantityReceived 5.
            dto.QuantityOrdered = items.Sum(i => i.QuantityOrdered);
            dto.QuantityReceived = items.Sum(i => i.QuantityReceived);
            dto.CreatedAt = p.CreatedAt;
            dto.UpdatedAt = p.UpdatedAt;
        }

        private static PurchaseOrderSummaryDto ToSummary(PurchaseOrder p)
        {
            var dto = new PurchaseOrderSummaryDto();
            Fill(dto, p);
            return dto;
        }

        private static PurchaseOrderDetailDto ToDetail(PurchaseOrder p)
        {
            // Notes appear only on the detail; Fill sets the fields it shares with the summary.
            var dto = new PurchaseOrderDetailDto { Notes = p.Notes };
            Fill(dto, p);
            dto.Lines = (p.Items ?? new List<PurchaseOrderItem>())
                .OrderBy(i => i.Id)
                .Select(i => new PurchaseOrderLineDto
                {
                    Id = i.Id,
                    ItemId = i.ItemTemplateId,
                    BundleTemplateId = i.BundleTemplateId,
                    Name = i.ItemTemplate?.Name ?? i.BundleTemplate?.Name ?? i.Description,
                    Description = i.Description,
                    VendorPartNumber = i.VendorPartNumber,
                    QuantityOrdered = i.QuantityOrdered,
                    QuantityShipped = i.QuantityShipped,
                    QuantityReceived = i.QuantityReceived,
                    QuantityRemaining = Math.Max(0, i.QuantityOrdered - i.QuantityReceived),
                    UnitPrice = i.UnitPrice,
                    LineTotal = i.LineTotal,
                    ShipmentId = i.ShipmentId
                }).ToList();
            return dto;
        }
    }
}
