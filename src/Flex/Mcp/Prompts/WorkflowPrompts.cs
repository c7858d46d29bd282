/*
 * Turns each MCP prompt call into a plain-text instruction script for the model. Each public
 * method first parses its optional string arguments with the Optional helpers, which throw
 * McpException on bad input before any text is built. It then feeds a goal, the permission lists
 * and ordered steps into a PromptBuilder and returns the built string. PromptBuilder owns one
 * StringBuilder and a running step counter, and Confirm is just a Step with fixed wording, so
 * steps are numbered in the order the calls are made. Pasted free text is trimmed, length-capped
 * and cleared of triple quotes before a step fences it between triple quotes.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace Flex.Mcp.Prompts;

/// <summary>
/// Workflow prompts the user can invoke from the client's prompt picker (a slash command). Each one
/// returns a message for the model that names the tools to call, the order to call them in, and
/// where a write needs the user's confirmation.
///
/// A prompt only ever steers the model — it never fetches Flex data or runs a tool, and a command
/// cannot do that on its account either. Every listed tool is used with the key's own permissions,
/// so a prompt cannot gain access a key lacks: each one states the permissions it needs and asks the
/// model to check them with <c>get_org_capabilities</c> and stop when something is missing. The
/// out-of-the-box tools stay as they are; these are opt-in from the client.
///
/// Every prompt follows the same shape: goal, required permissions, rules, numbered steps, confirm
/// before writing.
/// </summary>
[McpServerPromptType]
public static class WorkflowPrompts
{
    // Most free text a prompt accepts (counts, par levels, price lists, customer details), so a
    // follow-up prompt cannot embed an arbitrarily large block in the call.
    private const int MaxFreeTextLength = 4000;
    /// <summary>
    /// Always emits eight numbered steps: the arguments only choose which wording a step uses,
    /// never how many steps there are. Low-stock lines come first and the flat-minimum sweep
    /// second, because the sweep must exclude items the first step already covered. The
    /// confirmation gate is step 5, after every quantity, vendor and location is known and before
    /// any purchase order is created.
    /// </summary>
    [McpServerPrompt(Name = "reorder_below_minimum", Title = "Reorder low-stock items")]
    [Description("Find items below their reorder points (Reorder > Thresholds), plus items with no reorder point below a flat minimum, and draft one purchase order per vendor after the user confirms. Needs ViewInventory, ViewPurchaseOrders and ManagePurchaseOrders; saving a chosen vendor on an item also needs ManageInventory and ManageTemplates.")]
    public static string ReorderBelowMinimum(
        [Description("Flat minimum for items that have no reorder point: anything with fewer units on hand than this whole number (default 5) is ordered back up to it.")]
        string? minimum = null,
        [Description("Optional vendor id (list_vendors): only reorder that vendor's items and put every line on it; omit to use each item's own vendor.")]
        string? vendorId = null,
        [Description("Optional receiving location id (an active top-level, non-job-site location); omit to choose one.")]
        string? receivingLocationId = null)
    {
        // A blank minimum falls back to 5. Because OptionalInt defaults to a minimum of 1, "0" or
        // "-2" throws instead of producing a sweep that matches nothing. For example, with minimum
        // "8" an item with 3 on hand is ordered back up by 5.
        var fallback = OptionalInt(minimum, nameof(minimum)) ?? 5;
        // Parsed before the builder is created, so a malformed id fails the prompt call itself and
        // no half-written text is returned.
        var onlyVendor = OptionalInt(vendorId, nameof(vendorId));
        var location = OptionalInt(receivingLocationId, nameof(receivingLocationId));

        // The optional permissions only feed the builder's "Some steps also need" sentence, so a
        // key without them can still run every step except saving a preferred vendor or setting a
        // reorder point.
        var prompt = new PromptBuilder(
            "Reorder every Flex item that is low on stock, as draft purchase orders (one per vendor).",
            ["ViewInventory", "ViewPurchaseOrders", "ManagePurchaseOrders"],
            optional: ["ManageInventory", "ManageTemplates"]);

        // The `is { } v` pattern binds only when a vendor id was given; otherwise it adds an empty
        // string, so the call is named with no arguments.
        prompt.Step($"Call `list_low_stock`{(onlyVendor is { } v ? $" with vendorId {v}" : "")}. Each line is an item below a reorder point set in the app (Reorder > Thresholds): order its suggestedOrderQuantity. An item watched at several locations has one line per location; add them into one quantity per item. Keep each line's cost, vendorId and vendorPartNumber.");
        // The fallback appears twice, once as the filter and once in the quantity rule. For
        // example, with fallback 5 and onHand 2.5, the order is 5 minus 2.5, or 2.5, which rounds
        // up to 3 units.
        prompt.Step($"Items without a reorder point: call `list_items` and follow nextCursor to the end. Keep items with isMiscItem false, isParentTemplate false, onHand below {fallback} and no line from the step above. The quantity to order is {fallback} minus onHand, rounded up to a whole unit (onHand counts stock at every location except job sites).{(onlyVendor is { } ov ? $" Keep only those whose preferredVendorId is {ov}." : " Their vendor is preferredVendorId (with vendorPartNumber) when set.")} Show these apart from the reorder-point lines so the user can drop them.");
        // With a fixed vendor this branch replaces the whole grouping step, so the
        // purchase-history search and the questions to the user for vendorless items are not part
        // of that prompt.
        prompt.Step(
            onlyVendor is { } only
                ? $"Put every line on vendor {only}. Check with `list_vendors` that it exists and is active. Use each item's cost as the unit price."
                : "Group the lines by vendor: vendorId from `list_low_stock` (the item's preferred vendor, else the vendor of the import that created it) or preferredVendorId from `list_items`. For items with no vendor, find the usual one from purchase history: call `list_purchase_orders` (oldest first, so the newest orders are on the last pages) and `get_purchase_order` for recent orders; the most recent order with a line for the item's itemId gives the vendorId and unitPrice. For items with no history, ask the user, offering `list_vendors`. Leave out any item the user does not assign. Otherwise use each item's cost as the unit price.");
        // A given location is only stated and is never checked here. Without one, the model is
        // pointed at the top-level location list and asked to consult the user when there is a
        // choice.
        prompt.Step(
            location is { } l
                ? $"Receive every order at location {l}."
                : "Pick the receiving location: `list_locations` with parentLocationId 0 lists the active top-level locations (job sites are excluded). If there is more than one, ask the user.");
        // The text passed in completes the sentence that Confirm opens with "Show the user", so it
        // has to read as a noun phrase ending in a full stop.
        prompt.Confirm("one table per vendor: item, onHand, reorder point (or the flat minimum), quantity to order, unit price, line total, order total.");
        // One create call per vendor, which matches the one-table-per-vendor layout shown at the
        // gate.
        prompt.Step("For each vendor, call `create_purchase_order` once with vendorId, receivingLocationId and lines [{ itemId, quantityOrdered, unitPrice, vendorPartNumber }]. The orders are created as Draft. Report each order number and total.");
        prompt.Step("If the user picked a vendor for an item that had none, offer to save it as the item's preferred vendor with `update_item` (itemId, preferredVendorId) so the next run finds it; this needs ManageInventory and ManageTemplates. If an item should be watched from now on, offer `set_reorder_point` (itemId, minimumStock, optional locationId and reorderQuantity; needs ManageInventory). Confirm each change before making it.");
        // Leaves the orders as drafts. Moving one to ordered is tied to an explicit statement from
        // the user, not to the earlier confirmation.
        prompt.Step("Stop there. Only call `advance_purchase_order` with step MarkOrdered if the user says the order has been sent to the vendor.");
        // Build trims the newline left after the last step.
        return prompt.Build();
    }

    /// <summary>
    /// Emits five steps whether or not an order id is given. The gate is step 4, so any status
    /// advances from step 2 are shown to the user before they run, together with the quantities.
    /// </summary>
    [McpServerPrompt(Name = "receive_delivery", Title = "Receive a vendor delivery")]
    [Description("Book a purchase-order delivery into stock: confirm what arrived line by line, then receive it in one all-or-nothing call. Needs ViewPurchaseOrders and ManagePurchaseOrders.")]
    public static string ReceiveDelivery(
        [Description("Optional purchase-order id; omit to pick from the orders waiting to be received.")]
        string? purchaseOrderId = null,
        [Description("Optional vendor name to narrow the search when no id is given.")]
        string? vendorName = null)
    {
        // Uses the default minimum of 1, so an id of 0 or below is rejected here rather than
        // passed to the model.
        var orderId = OptionalInt(purchaseOrderId, nameof(purchaseOrderId));
        // The vendor name is capped at 200 characters, well under the free-text limit. It is only
        // spliced inside plain double quotes as a filter hint.
        var vendor = OptionalText(vendorName, nameof(vendorName), 200);

        var prompt = new PromptBuilder(
            "Receive a vendor delivery into Flex stock against its purchase order.",
            ["ViewPurchaseOrders", "ManagePurchaseOrders"]);

        // A known id skips the three status searches and the user's choice and goes straight to
        // the single order fetch.
        prompt.Step(orderId is { } id
            ? $"Call `get_purchase_order` with id {id}."
            : "Find the order. Call `list_purchase_orders` with status Delivered, then PartialReceived, then Shipped"
              + (vendor is not null ? $", and keep orders whose vendorName matches \"{vendor}\"" : "")
              + ". Show the candidates (order number, vendor, order date, units ordered and received) and let the user choose. Then call `get_purchase_order` for it.");
        // Ordered needs two advances and Shipped one before receiving, and these have to run
        // before the receive call in step 5.
        prompt.Step("Check the status. Delivered and PartialReceived can be received as they are. For Shipped, call `advance_purchase_order` with step MarkDelivered first. For Ordered, call it with MarkShipped and then MarkDelivered. Include these steps in the confirmation below. For any other status (Draft, PartialShipped, Received, Cancelled), stop and say why.");
        prompt.Step("Ask the user what actually arrived: a quantity for each line, defaulting to quantityRemaining. Never enter more than quantityRemaining, and never enter goods that did not arrive. The location defaults to the order's receiving location; only pass locationId when the user wants another one.");
        // Lists the status steps alongside the quantities so that a single yes covers both kinds
        // of write.
        prompt.Confirm("a table: line, item, ordered, already received, receiving now, location, and any status steps you will run first.");
        // Describes the receive tool as validating every line before writing anything, which is
        // why the step asks for one call rather than one per line.
        prompt.Step("Call `receive_purchase_order` once with lines [{ lineId, quantity, locationId? }]. Every line is checked first, so one bad line means nothing is received and the error names lines[i]. Report the new status (Received or PartialReceived) and any shortfall the user should raise with the vendor.");
        return prompt.Build();
    }

    /// <summary>
    /// Emits seven steps, with the variance table as the gate at step 4. The counts either arrive
    /// pasted, fenced in the prompt, or are collected from the user in step 2.
    /// </summary>
    [McpServerPrompt(Name = "cycle_count", Title = "Cycle count a location")]
    [Description("Compare counted quantities at one location with Flex's stock and apply every correction as one all-or-nothing batch, after the user confirms. Needs ViewInventory and ManageInventory.")]
    public static string CycleCount(
        [Description("Optional location id that was counted; omit to choose one.")]
        string? locationId = null,
        [Description("Optional counts, free text such as 'Air filter 16x25: 12, Copper 3/8: 4'. Omit to collect them from the user.")]
        string? counts = null)
    {
        // A location id of 0 or below throws; a blank one leaves the choice to step 1.
        var location = OptionalInt(locationId, nameof(locationId));
        // The counts may be up to MaxFreeTextLength characters after trimming; anything longer
        // throws instead of being cut.
        var taken = OptionalText(counts, nameof(counts), MaxFreeTextLength);

        var prompt = new PromptBuilder(
            "Apply a cycle count: make Flex's stock at one location match what was physically counted.",
            ["ViewInventory", "ManageInventory"]);

        prompt.Step(location is { } id
            ? $"The counted location is {id}. Confirm its name with `list_locations`."
            : "Ask which location was counted. `list_locations` lists them (job sites cannot be counted: their stock is already delivered).");
        // The pasted counts sit between triple-quote fences. OptionalText has already collapsed
        // every run of three quotes, so the text cannot close its own fence early.
        prompt.Step(taken is null
            ? "Ask the user for their counts (item and quantity). Match each name to an item with `list_items` (search). If a name matches several items or none, ask the user."
            : $"The user's counts are:\n\"\"\"\n{taken}\n\"\"\"\nMatch each name to an item with `list_items` (search). If a name matches several items or none, ask the user.");
        // Items missing from stockByLocation count as 0, so a counted item never stocked at the
        // location yields a positive delta equal to the count.
        prompt.Step("For each counted item, call `get_item`. Its stockByLocation entry for the location is the system quantity (0 when the location is missing from the list). Leave out misc items, parent groups and sub-unit items, which hold no stock of their own. Ask whether items stocked at the location but not counted should be set to 0 or left alone (default: left alone).");
        prompt.Confirm("a variance table: item, system quantity, counted, delta. Say that removals write off the oldest units (restorable in the app).");
        // Only non-zero deltas become operations. For example, 150 items with differences need at
        // least two calls, as would 80 items whose deltas add up to more than 1000 units.
        prompt.Step("Call `apply_stock_batch` with one operation per non-zero delta: { action: \"Adjust\", itemId, locationId, delta, reason: \"Cycle count\" }. The batch is all or nothing and the error names operations[i]. It takes at most 100 operations and 1000 units in total. For a bigger count, split it into batches and tell the user each batch applies on its own.");
        prompt.Step("Report the batch message and the new quantity of each item at the location.");
        return prompt.Build();
    }

    /// <summary>
    /// Emits six steps and gates at step 4. The need per van is clamped at zero, so a van above par
    /// is never drawn down to feed another van.
    /// </summary>
    [McpServerPrompt(Name = "restock_vans", Title = "Restock vans to par")]
    [Description("Top up each vehicle's stock to its par levels from a warehouse, as one all-or-nothing batch of moves, after the user confirms. Needs ViewInventory and ManageInventory.")]
    public static string RestockVans(
        [Description("Optional source (warehouse) location id; omit to choose one.")]
        string? sourceLocationId = null,
        [Description("Optional par levels, free text such as 'Van 1: filter 16x25 x6, capacitor 45/5 x2; Van 2: ...' or 'every van: ...'. Omit to collect them from the user.")]
        string? parLevels = null)
    {
        // The source id is only stated to the model; whether it is a warehouse is left to the
        // location list in step 1.
        var source = OptionalInt(sourceLocationId, nameof(sourceLocationId));
        // Par levels share the same length cap and quote collapsing as the other pasted text.
        var pars = OptionalText(parLevels, nameof(parLevels), MaxFreeTextLength);

        var prompt = new PromptBuilder(
            "Restock the vans: move stock from a warehouse so each vehicle is back at its par level for each item.",
            ["ViewInventory", "ManageInventory"]);

        // Plain concatenation joins the vehicle rule and the source sentence, so both end up in
        // step 1.
        prompt.Step("Call `list_locations`. Vehicles have isTransportVehicle true. " + (source is { } id ? $"The source is location {id}." : "Ask which location is the source warehouse."));
        prompt.Step(pars is null
            ? "Ask the user for the par levels (per van, or one list for every van). Match the item names with `list_items` (search). If anything is ambiguous, ask the user."
            : $"The par levels are:\n\"\"\"\n{pars}\n\"\"\"\nMatch the item names with `list_items` (search) and the vans with the vehicle list. If anything is ambiguous, ask the user.");
        // For example, a par of 6 with 4 on the van needs 2. A van holding 8 needs 0, not -2, so
        // it is neither a source nor a destination.
        prompt.Step("For each par item, call `get_item` and read stockByLocation. The need for a van is the par level minus the van's quantity, and never less than 0. Share the source's quantity among the vans. When it runs short, say which vans come up short and by how much.");
        prompt.Confirm("a table: van, item, on van, par, moving now, shortfall.");
        // One Move per van and item pair. The same 100-operation and 1000-unit caps as the cycle
        // count apply, and splitting gives up the all-or-nothing guarantee across batches.
        prompt.Step("Call `apply_stock_batch` with one operation per van and item: { action: \"Move\", itemId, fromLocationId: source, toLocationId: van, quantity, reason: \"Van restock\" }. It is all or nothing, with at most 100 operations and 1000 units per call. Split it if needed and say so.");
        prompt.Step("Report what moved. List any shortfalls and suggest the reorder_below_minimum prompt for them.");
        return prompt.Build();
    }

    /// <summary>
    /// Emits six steps and gates at step 3, before any invoice exists. Finalizing in step 6 has its
    /// own confirmation, because drafts and sent invoices differ in what can still change.
    /// </summary>
    [McpServerPrompt(Name = "invoice_completed_jobs", Title = "Invoice completed jobs")]
    [Description("Create draft invoices for completed jobs that have not been billed yet, after the user confirms the list, and finalize (mark sent) the drafts the user approves. Needs ViewJobs, ViewInvoices and ManageInvoices.")]
    public static string InvoiceCompletedJobs(
        [Description("Optional ISO-8601 UTC instant (e.g. 2026-09-01T00:00:00Z): only jobs changed at or after it. Omit to consider every completed job.")]
        string? completedSince = null)
    {
        // Normalised to a UTC string ending in Z, so the model receives one canonical form
        // whatever offset the user typed.
        var since = OptionalInstant(completedSince, nameof(completedSince));

        var prompt = new PromptBuilder(
            "Invoice every completed job that has not been billed yet, as draft invoices for review.",
            ["ViewJobs", "ViewInvoices", "ManageInvoices"]);

        // Without a since value every completed job is paged. Zero-price jobs are dropped before
        // the duplicate check in step 2.
        prompt.Step($"Call `list_jobs` with status Completed{(since is not null ? " and updatedSince " + since : "")}, following nextCursor to the end. Leave out jobs whose totalPrice is 0.");
        // Only a Cancelled invoice leaves a job billable again. A draft counts as already
        // invoiced, so a second run does not create duplicates.
        prompt.Step("For each job, call `list_invoices` with its jobId. If the job has any invoice that is not Cancelled (a draft waiting for review, or one already sent or paid), leave the job out and list it separately as already invoiced.");
        prompt.Confirm("a table: job number, customer, completed date, total price. Let the user remove jobs.");
        prompt.Step("For each confirmed job, call `create_invoice_from_job` with just the jobId. Every other field defaults exactly as the Generate Invoice page does, including tax from the job's customer. Only override a field when the user asks.");
        prompt.Step("Report each draft's invoice number and total, and show each draft's lines with `get_invoice`. The invoices are Drafts until finalized.");
        prompt.Step("Ask the user which drafts to finalize now. Finalizing freezes the lines and marks the invoice Sent; Flex does not email the customer from here, so the user sends it through their own channel (or with Finalize & Email in the app). Confirm the list, then call `mark_invoice_sent` once per invoice and report its new status. Leave the rest as drafts for review in the app. Payments can only be recorded once an invoice has been finalized.");
        return prompt.Build();
    }

    /// <summary>
    /// Read-only by default: the builder swaps the first rule for the read-only one and names the
    /// scheduling module as a requirement next to ViewJobs.
    /// </summary>
    [McpServerPrompt(Name = "morning_dispatch_summary", Title = "Morning dispatch summary")]
    [Description("Summarize one day's scheduled jobs by crew and flag problems (no crew, materials not sent, carry-overs). Read-only unless the user asks for a fix. Needs ViewJobs and the Scheduling module.")]
    public static string MorningDispatchSummary(
        [Description("Optional day to summarize, an organization-local date yyyy-MM-dd; omit for today.")]
        string? date = null)
    {
        // Returns the date re-formatted as yyyy-MM-dd, or null for today. A value in any other
        // shape throws.
        var day = OptionalDate(date, nameof(date));

        // When no date is given, the goal line itself tells the model to resolve today in the
        // organization's time zone and to ask the user when unsure.
        var prompt = new PromptBuilder(
            "Prepare the morning dispatch summary for " + (day is not null ? day : "today (the organization's local date; ask the user if you are unsure which day that is)") + ".",
            ["ViewJobs"], module: "scheduling", readOnlyByDefault: true,
            optional: ["ManageTransfers", "ManageJobs"]);

        // No Z, unlike the UTC instants elsewhere in this file: the schedule range is given in
        // organization-local wall-clock time.
        prompt.Step("Call `get_schedule` with from = the day at 00:00:00 and to = the day at 23:59:59 (organization-local wall clock, no Z).");
        prompt.Step("For each event, call `get_job` for the site address, crew (assignees) and material lines. Flag a job with no assignees. Flag material lines still Planned, which means the stock has not been sent to the site. When the key holds ManageTransfers, call `list_transfers` with the jobId to see whether a transfer is already Pending or on its way.");
        // Carry-overs are in-progress jobs scheduled to end the day before, which is why the bound
        // is 23:59:59 of the previous day.
        prompt.Step("Find carry-overs: call `list_jobs` with status InProgress and scheduledTo set to the day before at 23:59:59.");
        prompt.Step("Write the summary grouped by crew: time, job number, customer, address, job type, total, materials status and flags. Then list the unassigned jobs and the carry-overs.");
        prompt.Step("Change nothing unless the user asks. For a fix they request, confirm the exact change first, then use `assign_job` (crew), `reschedule_job` (time) or `create_job_transfer` (send the planned materials to the job site). These need ManageJobs, or ManageTransfers for the transfer.");
        return prompt.Build();
    }

    /// <summary>
    /// Emits six steps. Steps 1 to 4 only read and draft text. Finalizing old drafts and recording
    /// payments each need ManageInvoices and a yes from the user.
    /// </summary>
    [McpServerPrompt(Name = "customer_balance_followup", Title = "Customer balance follow-up")]
    [Description("List customers with overdue unpaid invoices (and overdue drafts never sent), draft a reminder for each, and finalize drafts or record payments the user reports. Needs ViewInvoices and ViewCustomers; finalizing or recording a payment also needs ManageInvoices.")]
    public static string CustomerBalanceFollowup(
        [Description("Optional: only invoices whose balance due is above this amount in the organization's currency (default 0).")]
        string? minimumBalance = null,
        [Description("Optional: only invoices at least this many days past their due date (default 0 = anything past due).")]
        string? daysOverdue = null)
    {
        // A blank minimum means 0, and a negative amount throws in OptionalDecimal.
        var minBalance = OptionalDecimal(minimumBalance, nameof(minimumBalance)) ?? 0;
        // A minimum of 0 is passed explicitly here, so "0" is accepted for this argument only,
        // whereas every other integer argument needs at least 1.
        var threshold = OptionalInt(daysOverdue, nameof(daysOverdue), 0) ?? 0;

        var prompt = new PromptBuilder(
            "Follow up on unpaid customer balances: find the overdue invoices, group them by customer and draft a reminder for each customer.",
            ["ViewInvoices", "ViewCustomers"], optional: ["ManageInvoices"]);

        // One list call per open status, each paged to the end, since a single call takes one
        // status.
        prompt.Step("Call `list_invoices` once for each open status: Sent, Viewed, PartiallyPaid, Overdue and Outstanding. Follow nextCursor to the end of each.");
        // The "0.##" format with the invariant culture always writes a point as separator and
        // drops trailing zeros: 99.50 prints as 99.5 and 250 as 250.
        prompt.Step($"Keep invoices whose balanceDue is above {minBalance.ToString("0.##", CultureInfo.InvariantCulture)} and whose dueDate is at least {threshold} day(s) before today. Group them by customerId.");
        prompt.Step("For each customer, call `get_customer` for the contact name, email, phone and storeCreditBalance.");
        prompt.Step("Write a table sorted by amount owed: customer, invoices (number, due date, balance due), total owed, oldest due date. Under it, draft a short, polite reminder for each customer that names the invoices and amounts. Flex does not send these; the user does.");
        // Past-due drafts are looked up only for the customers already kept, so a draft for a
        // customer with no overdue sent invoice is not listed.
        prompt.Step("Also call `list_invoices` with status Draft and keep drafts for these customers whose dueDate has passed: they were never sent, so the customer may not know they owe. List them separately and offer to finalize them with `mark_invoice_sent` (needs ManageInvoices; confirm first). Finalizing marks them Sent without emailing; the user sends them.");
        // A draft must be finalized before a payment can be recorded on it, so the order of those
        // two calls matters.
        prompt.Step("If the user says a payment has come in, show exactly what you will record: invoice, amount, method, reference. It may not be more than the balance due, and a draft must be finalized with `mark_invoice_sent` first. If the customer has store credit, offer to apply it with applyStoreCredit. Wait for a yes, then call `record_payment` once and report the new balance due.");
        return prompt.Build();
    }

    /// <summary>
    /// Takes no arguments, so nothing can fail validation. It emits four steps with the decision
    /// gate at step 3.
    /// </summary>
    [McpServerPrompt(Name = "review_pending_transfers", Title = "Review transfers awaiting approval")]
    [Description("Walk the approval queue of inventory transfers and approve or reject each one as the user decides. Needs ManageTransfers.")]
    public static string ReviewPendingTransfers()
    {
        var prompt = new PromptBuilder(
            "Review the inventory transfers waiting for approval and act on each one as the user decides.",
            ["ManageTransfers"]);

        // Both filters are set, so only transfers still pending in both approval and movement are
        // reviewed.
        prompt.Step("Call `list_transfers` with approvalStatus Pending and status Pending, following nextCursor to the end.");
        prompt.Step("For each transfer, call `get_transfer` for its lines. Summarize it: source, destination, date, lines (item, quantity) and notes.");
        prompt.Confirm("each decision: approve, or reject with a reason (a reason is required to reject). Do not decide for the user.");
        // A rejection must carry the reason the user gave at the gate. Undecided transfers are
        // reported, not acted on.
        prompt.Step("Call `approve_transfer` or `reject_transfer` (with the reason) once for each decided transfer. Approving moves the transfer to InTransit; rejecting cancels it. The requester is emailed either way. Report each result, and say which transfers were left undecided.");
        return prompt.Build();
    }

    /// <summary>
    /// Emits seven steps that walk each order through a fixed state order: pick transfer, pick,
    /// complete picking, ship, deliver. The gate at step 3 sets how far each order may go.
    /// </summary>
    [McpServerPrompt(Name = "fulfill_ready_sales_orders", Title = "Fulfil ready sales orders")]
    [Description("Walk the sales orders that are ready to fulfil (Pending or Picking) and move each one — create the pick transfer, pick, pack, ship and deliver — pausing for the user before each shipment. Needs ViewSalesOrders and ManageSalesOrders.")]
    public static string FulfillReadySalesOrders(
        [Description("Optional customer id (list_customers): only that customer's orders. Omit for all.")]
        string? customerId = null)
    {
        // The customer id only filters the listed orders; it is not checked against the customer
        // list.
        var customer = OptionalInt(customerId, nameof(customerId));

        var prompt = new PromptBuilder(
            "Fulfil the sales orders that are ready to ship: for each, create the pick transfer, pick the stock, then pack, ship and deliver it.",
            ["ViewSalesOrders", "ManageSalesOrders"]);

        // Pending and Picking are listed in two passes, because an order may already be part-way
        // through picking.
        prompt.Step($"Call `list_sales_orders` with status Pending, then Picking, following nextCursor to the end.{(customer is { } c ? $" Keep only customerId {c}." : "")}");
        prompt.Step("For each order, call `get_sales_order` for its lines, customer, source location and status. Skip orders with no live lines. Summarize: order number, customer, lines (item, quantity, picked), status.");
        prompt.Confirm("the orders you will fulfil and how far each should go (pick only, or all the way to delivered). Let the user drop any.");
        // The step tells the model to read the status each advance returns before choosing the
        // next step, since a partial pick leaves the order short of CompletePicking.
        prompt.Step("If an order is still Pending, call `fulfill_sales_order` to create its pick transfer. Then pick it: `pick_sales_order_lines` with action PickAll (or SetPicked per line for a partial pick), then `advance_sales_order` step Pick to mark the transfer picked. Read the returned status — never assume it.");
        prompt.Step("When the order is Picking and fully picked, call `advance_sales_order` step CompletePicking (the transfer leaves the warehouse; the order becomes Packed).");
        prompt.Step("To ship, confirm the carrier and tracking number with the user, then `advance_sales_order` step Ship with carrier and trackingNumber — or ShipWithoutTracking when there is none. The order becomes Shipped.");
        // Delivery has its own user confirmation on top of the gate. Orders the user did not clear
        // stay at whatever status they reached.
        prompt.Step("Only once the user confirms the goods reached the customer, call `advance_sales_order` step Deliver: the stock is consumed at the customer's location and the order becomes Delivered (or Complete if its invoices are already paid). Report each order's final status and leave any the user did not clear where they are.");
        return prompt.Build();
    }

    /// <summary>
    /// Read-only report with four steps and no confirmation gate. Both filters narrow the data
    /// gathered in steps 1 and 2.
    /// </summary>
    [McpServerPrompt(Name = "stock_valuation_report", Title = "Stock on-hand valuation")]
    [Description("Report the value of stock on hand, broken down by category and by location. Read-only. Needs ViewInventory.")]
    public static string StockValuationReport(
        [Description("Optional category id (list_categories): only items in it. Omit for the whole catalog.")]
        string? categoryId = null,
        [Description("Optional location id (list_locations): value stock at this location only. Omit for all locations.")]
        string? locationId = null)
    {
        // A category id of 0 or below throws; a blank one values the whole catalog.
        var category = OptionalInt(categoryId, nameof(categoryId));
        // With a location id, only that location's stock entry is valued; without one, stock is
        // summed across all locations except job sites.
        var location = OptionalInt(locationId, nameof(locationId));

        var prompt = new PromptBuilder(
            "Report the current value of stock on hand, grouped by category and by location.",
            ["ViewInventory"], readOnlyByDefault: true);

        // Misc items and parent templates are excluded, matching the items the other prompts treat
        // as holding no stock of their own.
        prompt.Step($"Call `list_items`{(category is { } c ? $" with categoryId {c}" : "")}, following nextCursor to the end. Keep items with isMiscItem false and isParentTemplate false.");
        // The location clause is chosen per call; the base sentence about cost and stockByLocation
        // is always present.
        prompt.Step("For each item, call `get_item` for its cost, unitPrice and stockByLocation." + (location is { } l ? $" Use only the stockByLocation entry for location {l}." : " Sum stock across every location except job sites."));
        // For example, 10 on hand at a cost of 4 and a unit price of 7 give an inventory value of
        // 40 and a retail value of 70.
        prompt.Step("Value each item two ways: on-hand times cost (inventory value) and on-hand times unitPrice (retail value). Total these by the item's category and, separately, by location.");
        prompt.Step("Write two tables — one by category, one by location — each with units on hand, cost value and retail value, plus a grand total. This report only reads; write nothing.");
        return prompt.Build();
    }

    /// <summary>
    /// Read-only and needs only ViewJobs. The invoice and low-stock sections are marked optional,
    /// so the builder's text tells the model to skip them when the key lacks those permissions.
    /// </summary>
    [McpServerPrompt(Name = "end_of_day_summary", Title = "End-of-day summary")]
    [Description("Summarize the day's work — jobs completed, invoices raised and paid, transfers delivered, new low-stock alerts. Read-only. Needs ViewJobs; more detail with ViewInvoices and ViewInventory.")]
    public static string EndOfDaySummary(
        [Description("Optional day to summarize, an organization-local date yyyy-MM-dd; omit for today.")]
        string? date = null)
    {
        var day = OptionalDate(date, nameof(date));

        // The same today fallback as the dispatch summary, plus the two optional permissions.
        var prompt = new PromptBuilder(
            "Prepare an end-of-day summary for " + (day is not null ? day : "today (the organization's local date; ask the user if you are unsure which day that is)") + ".",
            ["ViewJobs"], optional: ["ViewInvoices", "ViewInventory"], readOnlyByDefault: true);

        // The UTC query starts a day early, and the local-date filter then narrows it. A later
        // edit moves updatedSince but not the completed date, which is why the filter uses the
        // latter.
        prompt.Step("Jobs done: call `list_jobs` with status Completed and updatedSince the day before at 00:00:00Z, to the end. Keep only jobs whose completed date, in the organization's local time, falls on the day (a later edit does not count). Count them and total their value.");
        // The same local wall-clock range as the dispatch summary, used here to compare scheduled
        // jobs with completed ones.
        prompt.Step("Scheduled vs done: call `get_schedule` for the day (from the day at 00:00:00 to 23:59:59, organization-local wall clock, no Z) and note which scheduled jobs are not yet Completed.");
        prompt.Step("Invoices (only if the key has ViewInvoices): call `list_invoices`, following nextCursor, and keep those created or paid on the day (createdAt or a payment today); split into raised and paid with totals.");
        prompt.Step("Transfers delivered: call `list_transfers` with status Completed and keep those completed on the day.");
        prompt.Step("Low stock (only if the key has ViewInventory): call `list_low_stock` for what is below its reorder point now.");
        prompt.Step("Write a one-screen summary: jobs completed and their value, still-open scheduled jobs, invoices raised and paid, transfers delivered, and low-stock items to reorder tomorrow. Read-only; write nothing.");
        return prompt.Build();
    }

    /// <summary>
    /// Emits five steps: gather details, look for duplicates, confirm at step 3, create, and then
    /// optionally book a job.
    /// </summary>
    [McpServerPrompt(Name = "onboard_customer", Title = "Onboard a new customer")]
    [Description("Create a customer from a few details and, if the user wants, book their first job — confirming before each write. Needs ManageCustomers; booking a job also needs ManageJobs.")]
    public static string OnboardCustomer(
        [Description("Optional free text with the customer's details (name, company, contact, email, phone, address). Omit to collect them from the user.")]
        string? details = null)
    {
        // Customer details share the free-text cap and the fencing of the other pasted arguments.
        var taken = OptionalText(details, nameof(details), MaxFreeTextLength);

        var prompt = new PromptBuilder(
            "Onboard a new customer: create the customer record and, if the user wants, book their first job.",
            ["ManageCustomers"], optional: ["ManageJobs"]);

        prompt.Step(taken is null
            ? "Ask the user for the customer's name and any contact details (company, contact, email, phone, address)."
            : $"The details are:\n\"\"\"\n{taken}\n\"\"\"\nPull out name, company, contact, email, phone and address.");
        // The duplicate search runs before the gate, so the user can pick an existing record
        // instead of confirming a new one.
        prompt.Step("Check for a duplicate first: call `list_customers` with search on the name (and the email if given). If a close match already exists, show it and ask whether to use it instead of creating a new one.");
        prompt.Confirm("the exact fields you will save for the new customer.");
        prompt.Step("Call `create_customer` once with the confirmed fields. Report the new customer id and name.");
        // A missing ManageJobs only ends the run after the customer is created; it does not undo
        // the create.
        prompt.Step("Ask whether to book a first job. If yes and the key holds ManageJobs, collect the job details (title, description, site address, schedule), confirm them, then call `create_job` with the new customerId and report the job number. If the key lacks ManageJobs, say so and stop after the customer.");
        return prompt.Build();
    }

    /// <summary>
    /// Emits four steps and gates at step 3. Unit prices change only when the user asks for them.
    /// </summary>
    [McpServerPrompt(Name = "update_costs_from_vendor", Title = "Update item costs from a vendor list")]
    [Description("Update item costs (and optionally unit prices) from a vendor price list, matching names to items and confirming every change first. Needs ViewInventory and ManageInventory.")]
    public static string UpdateCostsFromVendor(
        [Description("Optional price list, free text such as 'Air filter 16x25: 4.20, Capacitor 45/5: 8.10'. Omit to collect it from the user.")]
        string? priceList = null,
        [Description("Optional vendor id (list_vendors) the list is from; used only to narrow the item search.")]
        string? vendorId = null)
    {
        // The price list is capped and fenced like the other pasted text.
        var list = OptionalText(priceList, nameof(priceList), MaxFreeTextLength);
        // The vendor id only biases name matching toward items with that preferred vendor; it
        // never filters items out.
        var vendor = OptionalInt(vendorId, nameof(vendorId));

        var prompt = new PromptBuilder(
            "Update item costs from a vendor's price list.",
            ["ViewInventory", "ManageInventory"]);

        prompt.Step(list is null
            ? "Ask the user for the price list: item names and their new costs."
            : $"The price list is:\n\"\"\"\n{list}\n\"\"\"\nEach entry is an item name and its new cost.");
        // The current cost and unitPrice are read per match so the gate can show old and new
        // values side by side.
        prompt.Step("Match each name to an item with `list_items` (search)" + (vendor is { } v ? $"; prefer items whose preferredVendorId is {v}" : "") + ". If a name matches several items or none, ask the user. Call `get_item` for each match to read its current cost and unitPrice.");
        // States that a cost change applies to the item and future stock, not to units already on
        // hand.
        prompt.Confirm("a table: item, current cost, new cost, and — if the user also wants prices updated — current and new unit price. Note that a cost change applies to the item and future stock, not to units already on hand.");
        // Sends unitPrice only when the user asked, so prices stay unchanged on a costs-only run.
        prompt.Step("For each confirmed item, call `update_item` with itemId and cost (and unitPrice only when the user asked). Report each change and skip anything the user dropped.");
        return prompt.Build();
    }

    /// Parses a whole number of at least min, or null when it is absent.
    private static int? OptionalInt(string? value, string name, int min = 1)
    {
        // Blank or whitespace returns null, so the caller's `??` default, or the "omit" branch of
        // a step, takes over.
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        // Input is trimmed and parsed with the invariant culture. For example, " 7 " gives 7,
        // while "2.5", "0" (with the default minimum) or a value beyond the int range all fail.
        if (!int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) || parsed < min)
        {
            // The McpException names the argument, so the client sees which input was wrong.
            throw new McpException($"{name} must be a whole number of at least {min}.");
        }
        return parsed;
    }

    /// Parses a decimal amount of 0 or more, or null when it is absent.
    private static decimal? OptionalDecimal(string? value, string name)
    {
        // Blank returns null, so the caller's default applies.
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        // NumberStyles.Number allows a point and thousands commas, so "1,250.50" parses to
        // 1250.50. Negatives and exponents are rejected.
        if (!decimal.TryParse(value.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed) || parsed < 0)
        {
            throw new McpException($"{name} must be a number of 0 or more (e.g. 250 or 99.50).");
        }
        return parsed;
    }

    /// Parses a yyyy-MM-dd day, or returns null when it is absent.
    private static string? OptionalDate(string? value, string name)
    {
        // Blank means the caller falls back to today.
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        // The exact format rejects any time part or other date order, so only a bare calendar day
        // passes.
        if (!DateTime.TryParseExact(value.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
        {
            throw new McpException($"{name} must be a date in the form yyyy-MM-dd (e.g. 2026-09-24).");
        }
        // Re-formatted with the invariant culture, so the text spliced into the prompt always has
        // the canonical form.
        return day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// Parses an ISO-8601 instant and returns it as a UTC instant, or returns null when absent.
    private static string? OptionalInstant(string? value, string name)
    {
        // Blank means no lower bound on the job list.
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        // AssumeUniversal reads an input without an offset as UTC, and AdjustToUniversal converts
        // one with an offset. For example, 10:00 at +02:00 becomes 08:00 Z.
        if (!DateTime.TryParse(value.Trim(), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var instant))
        {
            throw new McpException($"{name} must be an ISO-8601 instant (e.g. 2026-09-01T00:00:00Z).");
        }
        // The format has no fraction digits, so sub-second precision is dropped from the returned
        // instant.
        return instant.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
    }

    /// Validates free text the user pasted into a prompt argument and fences it safely: no triple
    /// quote is left inside it to close its fence. Returns null when the argument is blank.
    private static string? OptionalText(string? value, string name, int maxLength)
    {
        // Blank returns null, so each step takes its "ask the user" branch.
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        // Trimming happens first, so leading and trailing whitespace does not count toward the
        // cap.
        var trimmed = value.Trim();
        // Too-long text is rejected rather than cut, so the model never works from a silently
        // shortened list.
        if (trimmed.Length > maxLength)
        {
            throw new McpException($"{name} may be at most {maxLength} characters.");
        }
        // Loops because one pass can leave a new run of three quotes. For example, four quotes
        // become three after the first pass and two after the second. Each pass shortens the text,
        // so the loop ends.
        while (trimmed.Contains("\"\"\""))
        {
            trimmed = trimmed.Replace("\"\"\"", "\"\"");
        }
        // The returned text has no run of three quotes, so it cannot end the surrounding fence
        // early.
        return trimmed;
    }

    /// Builds one prompt: a goal line, the permissions it needs (so the model can check
    /// get_org_capabilities), rules, numbered steps and a confirmation gate.
    private sealed class PromptBuilder
    {
        /// <summary>
        /// Accumulates the whole prompt: the header from the constructor, then each step in call
        /// order.
        /// </summary>
        private readonly StringBuilder _sb = new();
        /// <summary>
        /// Starts at 0; the pre-increment in Step makes the first step number 1.
        /// </summary>
        private int _step;

        /// <summary>
        /// Writes the full header (goal, permission check, rules and the "Steps:" heading) at
        /// construction, so every Step call lands under that heading.
        /// </summary>
        public PromptBuilder(string goal, IReadOnlyList<string> required,
            IReadOnlyList<string>? optional = null, string? module = null, bool readOnlyByDefault = false)
        {
            // The blank line after the goal separates it from the permission paragraph.
            _sb.Append("Task: ").AppendLine(goal).AppendLine();
            // Required permissions are joined with commas into a single sentence telling the model
            // to check capabilities before anything else.
            _sb.Append("Before you start, call `get_org_capabilities`. This task needs the permission(s) ").Append(string.Join(", ", required));
            // Only the dispatch summary passes a module; elsewhere the sentence ends straight
            // after the permission list.
            if (module is not null)
            {
                _sb.Append(" and the ").Append(module).Append(" module");
            }
            _sb.AppendLine(".");
            // The property pattern rules out both null and an empty list, so no dangling "Some
            // steps also need" sentence is written.
            if (optional is { Count: > 0 })
            {
                _sb.Append("Some steps also need ").Append(string.Join(", ", optional)).AppendLine(". If the key lacks one of these, skip those steps and say so.");
            }
            // Always written, even with nothing optional, so the model knows what to tell the user
            // when a requirement is missing.
            _sb.AppendLine("If something required is missing, stop. Tell the user which permission to add to the API key (Settings > Integrations > API Keys) or which module to turn on.");
            _sb.AppendLine();
            _sb.AppendLine("Rules:");
            // Read-only prompts still allow a change the user asks for, but keep the same
            // confirm-first rule as write prompts.
            _sb.AppendLine(readOnlyByDefault
                ? "- This task only reads. Make no change unless the user asks for one, and confirm it first."
                : "- Nothing is written until the user says yes. Show the exact changes first, then wait for an explicit confirmation.");
            // Applies to every prompt, which is why the individual steps only mention nextCursor
            // where paging matters most.
            _sb.AppendLine("- Use only ids returned by the tools; never guess one. List tools return one page at a time: follow nextCursor until it is null.");
            // Forbids silent retries with changed values, so a refused write goes back to the user
            // instead.
            _sb.AppendLine("- Make each write once. If a tool refuses, its message says why: report it to the user. Do not retry with different values the user has not approved.");
            _sb.AppendLine();
            _sb.AppendLine("Steps:");
        }

        /// <summary>
        /// For example, the third call writes "3. " followed by the text and a newline.
        /// </summary>
        public void Step(string text) => _sb.Append(++_step).Append(". ").AppendLine(text);

        /// The write gate every write prompt ends with: show the change, then wait.
        public void Confirm(string whatToShow) =>
            Step("Show the user " + whatToShow + " Ask for confirmation and wait. Change nothing without a yes.");

        /// <summary>
        /// TrimEnd removes the newline after the last step, along with any trailing whitespace in
        /// that step's text.
        /// </summary>
        public string Build() => _sb.ToString().TrimEnd();
    }
}
