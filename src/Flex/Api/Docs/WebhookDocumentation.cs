/*
 * Adds the outbound webhook deliveries to the Swashbuckle-generated OpenAPI document, even though
 * no route serves them. WebhookDocs holds the fixed event catalog and the prose delivery contract.
 * During generation, WebhooksDocumentFilter asks the schema generator for each event's data
 * schema, wraps it in a per-event envelope and a documentation-only POST operation, and stores the
 * results as the x-webhooks extension along with a Webhooks tag. When the document is written,
 * WebhooksExtension serializes those entries as one object keyed by event name, in catalog order.
 * WebhookDocs.From reads the extension back from a finished document.
 */
using System.Diagnostics.CodeAnalysis;
using Flex.Services;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.OpenApi;
using Microsoft.OpenApi.Any;
using Microsoft.OpenApi.Interfaces;
using Microsoft.OpenApi.Models;
using Microsoft.OpenApi.Writers;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Flex.Api.Docs;

/// <summary>One webhook event a subscription can ask for: its name (the <c>event</c> value sent on the wire), a one-line
/// summary, and the CLR type whose JSON shape is that event's <c>data</c>.</summary>
public sealed record WebhookEventDoc(string Name, string Summary, Type DataType);

/// <summary>One event's row in the generated <c>x-webhooks</c> extension: the doc entry, its documented path item, and the
/// schema generated for its data.</summary>
public sealed record WebhookDocEntry(WebhookEventDoc Event, OpenApiPathItem Item, OpenApiSchema DataSchema);

/// <summary>
/// Static catalog that the filter reads during generation. Each event Name is used twice: as the
/// property key under x-webhooks, and, with dots turned into underscores, in the operation id. For
/// example, job.status_changed becomes webhook_job_status_changed. The order of Events is the order
/// written to the document.
/// </summary>
public static class WebhookDocs
{
    /// <summary>Extension key under which the outbound webhooks are documented.</summary>
    public const string ExtensionName = "x-webhooks";

    /// <summary>Tag of the webhook deliveries' operations.</summary>
    public const string TagName = "Webhooks";

    /// <summary>The delivery contract in prose — on the Webhooks tag and on every webhook operation, so every
    /// delivery-related surface says the same thing.</summary>
    public static string DeliveryDescription =>
        "Subscriptions are created in Flex under Settings → Integrations → Webhooks: a public https URL, the events to receive, " +
        "and a signing secret shown once. Every delivery is an HTTP POST with `Content-Type: application/json` and the envelope " +
        "`{ \"event\", \"occurredAt\", \"organizationId\", \"data\" }` (`occurredAt` is ISO-8601 UTC; `data` is the compact summary documented " +
        "per event, camelCase, nulls omitted). Headers on every attempt: `X-Flex-Timestamp` (unix seconds when this attempt was " +
        "signed), `X-Flex-Signature-V2: t=<same unix seconds>,v1=<lowercase hex>` (HMAC-SHA256, keyed with the subscription secret, " +
        "of the string `<t>.<raw request body>`), `X-Flex-Delivery` (an opaque delivery id, identical on every retry of the same " +
        "delivery), `X-Flex-Event` (the event name), and the legacy `X-Flex-Signature: sha256=<lowercase hex>` (HMAC-SHA256 of the " +
        "raw body only, kept unchanged for existing integrations). Recommended verification (replay-safe): recompute the " +
        "`X-Flex-Signature-V2` HMAC over the received bytes before parsing, compare in constant time, " +
        $"reject the request if `t` is more than 300 s (5 minutes) away from your clock, and ignore a `{"X-Flex-Delivery"}` " +
        "you have already processed. Retries are re-signed with a fresh timestamp but keep the same `X-Flex-Delivery`. " +
        $"Any 2xx acknowledges the delivery; anything else, or no answer within {WebhookDeliveryService.HttpTimeout.TotalSeconds:0} s, is retried " +
        "with exponential backoff up to 5 attempts. After 20 " +
        "consecutive failed deliveries the subscription is paused (shown inactive) until it is re-enabled. Redirects are never followed and " +
        "private or link-local addresses are refused. Every attempt (status, timing, response) is listed in the delivery log in Settings.";

    /// <summary>The one-line delivery contract.</summary>
    public static string DeliverySummary =>
        $"Signed with `{"X-Flex-Signature-V2"}: t=<unix seconds>,v1=<hex>` (HMAC-SHA256 of `<t>.<raw body>`, keyed with the subscription secret; " +
        $"reject `t` older/newer than 300 s and dedupe on `{"X-Flex-Delivery"}`) " +
        $"plus the legacy `{"X-Flex-Signature"}: sha256=<hex>` (HMAC-SHA256 of the raw body only); " +
        "any 2xx acknowledges, otherwise retried up to 5 times; https endpoints only.";

    /// <summary>The <c>x-webhooks</c> member of the document, or null when it has none.</summary>
    public static WebhooksExtension? From(OpenApiDocument document) =>
        document.Extensions is not null && document.Extensions.TryGetValue(ExtensionName, out var extension)
            ? extension as WebhooksExtension
            : null;

    /// <summary>Every event, in the order it is listed and documented.</summary>
    public static readonly IReadOnlyList<WebhookEventDoc> Events =
    [
        new("job.created", "A job or estimate is created — from the API, the web app or a synced device.", typeof(JobWebhookData)),
        new("job.status_changed", "A job moves to another status; `data.previousStatus` is the status it left.", typeof(JobWebhookData)),
        new("job.scheduled", "A job gets a start time or is rescheduled.", typeof(JobWebhookData)),
        new("job.assigned", "The crew assigned to a job changes; `data.assigneeUserIds` is the new crew.", typeof(JobWebhookData)),
        new("job.completed", "A job reaches a completed status (sent in addition to `job.status_changed`).", typeof(JobWebhookData)),
        new("job.progress_changed", "A job's progress tag (an organization-defined label such as `On The Way` or `Awaiting Parts`, separate from the workflow status) is set, changed or cleared — by hand, through `PUT /api/v1/jobs/{id}/progress-tag`, or applied automatically when the job is scheduled, started, completed or cancelled. `data.tagName` is the new tag (null when cleared) and `data.previousTagName` the one it replaced; the workflow status never changes with it.", typeof(JobProgressWebhookData)),
        new("invoice.created", "An invoice is created.", typeof(InvoiceWebhookData)),
        new("invoice.sent", "An invoice leaves Draft (finalized or marked sent), or is created already finalized.", typeof(InvoiceWebhookData)),
        new("invoice.paid", "An invoice is paid in full.", typeof(InvoiceWebhookData)),
        new("invoice.deleted", "A draft invoice is deleted — from the web app, `DELETE /api/v1/invoices/{id}`, MCP `delete_draft_invoice`, or a synced device regenerating its draft. `data` is the invoice as it was (status `Draft`); its id no longer resolves. Finalized invoices are never deleted (they are voided).", typeof(InvoiceWebhookData)),
        new("customer.created", "A customer is created.", typeof(CustomerWebhookData)),
        new("transfer.completed", "An inventory transfer is delivered — to a location, a job site, or as a direct/counter sale; `data.lines` lists item ids and quantities.", typeof(TransferWebhookData)),
        new("transfer.created", "An inventory transfer is created — a job-site transfer (API, MCP, app or synced device), a standalone transfer, or a direct/counter sale (which also sends `transfer.completed`). Sent once its lines are saved; `data.lines` lists the reserved item ids and quantities.", typeof(TransferWebhookData)),
        new("transfer.cancelled", "An inventory transfer is cancelled — from a job, the Transfers pages or the API, or because its approval was rejected.", typeof(TransferWebhookData)),
        new("inventory.low_stock", "Stock for an item drops below its configured minimum and a new low-stock alert is raised (once per alert, not per unit).", typeof(StockLowWebhookData)),
        new("item.updated", "An existing item's name, description, category, preferred vendor or vendor part number, unit price, cost or custom fields change (on the item or on its inventory units), or it is deleted/restored; `data.changedFields` says which, `data.changedProperties` / `data.changedUnitProperties` name the custom fields. One event per item per save.", typeof(ItemWebhookData)),
        new("purchase_order.created", "A purchase order is created (any status, including one entered already received).", typeof(PurchaseOrderWebhookData)),
        new("purchase_order.status_changed", "A purchase order moves to another status (Draft → Ordered → Shipped → Received, or Cancelled); `data.previousStatus` is the status it left.", typeof(PurchaseOrderWebhookData)),
        new("sales_order.created", "A sales order is created.", typeof(SalesOrderWebhookData)),
        new("sales_order.status_changed", "A sales order moves to another status (Pending → Picking → Packed → Shipped → Delivered, Complete or Cancelled); `data.previousStatus` is the status it left.", typeof(SalesOrderWebhookData)),
        new("vendor.created", "A vendor is created.", typeof(VendorWebhookData)),
        new("vendor.updated", "A vendor's details change — name, contact, website, default shipping company, or active/inactive.", typeof(VendorWebhookData)),
    ];
}

/// <summary>Documents the outbound webhook deliveries in the generated document as the <c>x-webhooks</c> extension: one
/// documentation-only <c>post</c> operation per event, whose request body is the signed envelope carrying that event's
/// data schema, plus the <c>Webhooks</c> tag.</summary>
public sealed class WebhooksDocumentFilter : IDocumentFilter
{
    /// <summary>
    /// Runs as part of Swashbuckle document generation. It first builds every entry, then installs
    /// the extension and the tag, so the extension is never stored half-filled.
    /// </summary>
    public void Apply(OpenApiDocument document, DocumentFilterContext context)
    {
        // Presized to the catalog. Entries are appended in Events order, and WebhooksExtension
        // writes them in exactly this order.
        var entries = new List<WebhookDocEntry>(WebhookDocs.Events.Count);
        foreach (var doc in WebhookDocs.Events)
        {
            // Passing the document's own SchemaRepository lets the generator record the data
            // type's definition among the document's schemas. Events sharing a data type, such as
            // the five job events on JobWebhookData, can then reuse that definition instead of
            // each carrying its own.
            var dataSchema = context.SchemaGenerator.GenerateSchema(doc.DataType, context.SchemaRepository);
            // The same dataSchema instance becomes both the envelope's data property inside the
            // path item and the entry's DataSchema, so both views of an event describe one object.
            entries.Add(new WebhookDocEntry(doc, BuildPathItem(doc, dataSchema), dataSchema));
        }

        // A freshly built document may have no extension dictionary. The ??= creates one only in
        // that case, keeping any extensions another filter has already added.
        document.Extensions ??= new Dictionary<string, IOpenApiExtension>();
        // Assigning through the indexer replaces any earlier x-webhooks value rather than failing
        // on a duplicate key, as Add would. A second run over the same document therefore leaves a
        // single extension.
        document.Extensions[WebhookDocs.ExtensionName] = new WebhooksExtension(entries);
        // Tags may be null as well; an empty list is created only when it is.
        document.Tags ??= [];
        // The Webhooks tag is added only when no tag of that exact name exists, using a
        // case-sensitive comparison. A tag declared elsewhere keeps its own description, and
        // repeated runs do not add a second copy.
        if (document.Tags.All(t => t.Name != WebhookDocs.TagName))
            document.Tags.Add(new OpenApiTag { Name = WebhookDocs.TagName, Description = WebhookDocs.DeliveryDescription });
    }

    /// <summary>
    /// Builds the documentation for one event. The result is placed only in the extension, never in
    /// document.Paths, so it describes a request the server sends rather than an endpoint it
    /// serves.
    /// </summary>
    private static OpenApiPathItem BuildPathItem(WebhookEventDoc evt, OpenApiSchema dataSchema)
    {
        // The envelope is built per event so its event property can be an enum holding just that
        // event's name. Its four required members match the envelope spelled out in
        // DeliveryDescription. The Properties entries are added to the schema's existing
        // dictionary through the collection initializer.
        var envelope = new OpenApiSchema
        {
            Type = "object",
            Description = $"Signed envelope Flex POSTs to the subscribed URL for `{evt.Name}`.",
            Required = new HashSet<string> { "event", "occurredAt", "organizationId", "data" },
            Properties =
            {
                ["event"] = new OpenApiSchema { Type = "string", Enum = [new OpenApiString(evt.Name)], Description = "Event name." },
                ["occurredAt"] = new OpenApiSchema { Type = "string", Format = "date-time", Description = "When the event occurred (ISO-8601 UTC)." },
                ["organizationId"] = new OpenApiSchema { Type = "integer", Format = "int32", Description = "The organization the subscription belongs to." },
                ["data"] = dataSchema,
            },
        };

        // The operation carries the event summary, the full delivery contract, five required
        // headers, the envelope as its JSON body, and a single 2XX response range. Its tag is a
        // reference by name only; the tag's description lives on the document-level tag added in
        // Apply.
        var operation = new OpenApiOperation
        {
            OperationId = "webhook_" + evt.Name.Replace('.', '_'),
            Tags = { new OpenApiTag { Name = WebhookDocs.TagName } },
            Summary = evt.Summary,
            Description = "Outbound: Flex sends this request to your endpoint; you do not call it. " + WebhookDocs.DeliveryDescription,
            Parameters =
            {
                new OpenApiParameter
                {
                    // The legacy signature header is listed first and the V2 header second. The
                    // X-Flex-Timestamp example uses the same number as the t in the V2 example,
                    // since the two must be equal. The X-Flex-Event example is the event's own
                    // name, so each operation shows its exact header value.
                    Name = "X-Flex-Signature",
                    In = ParameterLocation.Header,
                    Required = true,
                    Schema = new OpenApiSchema { Type = "string", Example = new OpenApiString("sha256=3f7a…c21e") },
                    Description = "`sha256=<lowercase hex>` — HMAC-SHA256 of the raw request body keyed with the subscription secret. Legacy (no replay protection); prefer `X-Flex-Signature-V2`.",
                },
                new OpenApiParameter
                {
                    Name = "X-Flex-Signature-V2",
                    In = ParameterLocation.Header,
                    Required = true,
                    Schema = new OpenApiSchema
                    {
                        Type = "string",
                        Example = new OpenApiString("t=1790000000,v1=9b2e…4d10"),
                    },
                    Description = "`t=<unix seconds>,v1=<lowercase hex>` — HMAC-SHA256, keyed with the subscription secret, of the string `<t>.<raw request body>`. " +
                        "Reject the delivery when `t` is more than 300 s from your clock. Re-signed with a fresh `t` on every retry.",
                },
                new OpenApiParameter
                {
                    Name = "X-Flex-Timestamp",
                    In = ParameterLocation.Header,
                    Required = true,
                    Schema = new OpenApiSchema { Type = "string", Example = new OpenApiString("1790000000") },
                    Description = "Unix time in seconds (UTC) when this attempt was signed; equal to `t` in `X-Flex-Signature-V2`.",
                },
                new OpenApiParameter
                {
                    Name = "X-Flex-Delivery",
                    In = ParameterLocation.Header,
                    Required = true,
                    Schema = new OpenApiSchema { Type = "string", Example = new OpenApiString("48213") },
                    Description = "Opaque delivery id, the same on every retry of one delivery — store it (e.g. 24 h) and ignore repeats. Unique per subscription; do not parse it.",
                },
                new OpenApiParameter
                {
                    Name = "X-Flex-Event",
                    In = ParameterLocation.Header,
                    Required = true,
                    Schema = new OpenApiSchema { Type = "string", Example = new OpenApiString(evt.Name) },
                    Description = "The event name, identical to the envelope's `event` (handy for routing before parsing the body).",
                },
            },
            RequestBody = new OpenApiRequestBody
            {
                Required = true,
                Description = "The signed JSON envelope.",
                Content = { ["application/json"] = new OpenApiMediaType { Schema = envelope } },
            },
            Responses = { ["2XX"] = new OpenApiResponse { Description = "Delivery acknowledged. Any other status, or a timeout, is retried." } },
        };

        // Only a POST operation is set. The path item has no path of its own; the event name
        // becomes its key when WebhooksExtension writes it.
        return new OpenApiPathItem { Operations = { [OperationType.Post] = operation } };
    }
}

/// <summary>The <c>x-webhooks</c> extension: one path item per event, keyed by event name, in
/// <see cref="WebhookDocs.Events"/> order.</summary>
/// <param name="entries">Document entries to serialize in order.</param>
public sealed class WebhooksExtension(IReadOnlyList<WebhookDocEntry> entries) : IOpenApiExtension
{
    /// <summary>
    /// Exposed so code holding a finished document can reach each event's doc entry, path item and
    /// data schema through WebhookDocs.From without regenerating anything.
    /// </summary>
    public IReadOnlyList<WebhookDocEntry> Entries { get; } = entries;

    /// <summary>
    /// The specVersion argument is not consulted. Each path item is written in its OpenAPI 3 form
    /// whichever version the surrounding document is being serialized as.
    /// </summary>
    public void Write(IOpenApiWriter writer, OpenApiSpecVersion specVersion)
    {
        // All events go into one JSON object, which becomes the value of the x-webhooks key in the
        // document.
        writer.WriteStartObject();
        // Iterates in list order, which the filter built in Events order, so the written keys
        // follow the catalog.
        foreach (var entry in Entries)
        {
            // The event name is the property key, for example invoice.paid. Two entries with the
            // same name would therefore write the same key twice.
            writer.WritePropertyName(entry.Event.Name);
            // Writes the path item object: its post operation, headers, and request body with the
            // envelope schema. A data schema that was recorded in the document's schemas is
            // written as a reference to that shared definition.
            entry.Item.SerializeAsV3(writer);
        }
        // Closes the object opened above, after the last event's path item has been written.
        writer.WriteEndObject();
    }
}
