/*
 * Answers Assistant chat requests with scripted text and calls no model. CompleteAsync takes the
 * newest user message that has text, and AnswerFor tokenizes it and strips "PO box" runs.
 * ClassifyTokens then scores each entry of Intents by which single-word or phrase terms occur in
 * it. A term at weight Defining or above picks its intent at once; otherwise the highest total of
 * at least MinScore wins. The chosen body, or a fallback naming the scripted and unsupported
 * topics, is returned after SandboxLabel, with a note added when the question contains a write
 * verb.
 */
namespace Flex.Services.Assistant;

public sealed class SandboxAssistantProvider : IAssistantProvider
{
    /// <summary>
    /// Prefixed to every reply AnswerFor builds; the trailing blank line separates it from the
    /// body.
    /// </summary>
    public const string SandboxLabel = "Demo sandbox — scripted example, not a live AI answer. No AI model was called and nothing in your data was read or changed.\n\n";

    /// <summary>
    /// Lowest summed weight that lets an intent win without a defining term: one weight-2 term such
    /// as "po" or "job" reaches it, one weight-1 term such as "vendor" does not.
    /// </summary>
    public const int MinScore = 2;

    /// <summary>
    /// A term at this weight or above ends classification as soon as its intent is scanned.
    /// </summary>
    private const int Defining = 3;

    /// <summary>
    /// Order matters: ClassifyTokens returns the first intent with a matched defining term, so
    /// "estimate for that invoice" gives estimates, and ties on summed score also go to the earlier
    /// entry. AnswerFor tests the keys "help" and "purchase_order" by string. Term text must be
    /// lowercase letters and digits separated by single spaces, because Tokenize drops apostrophes
    /// and splits on everything else; hence "whats low".
    /// </summary>
    private static readonly Intent[] Intents =
    [
        new(
            Key: "purchase_order",
            Label: "drafting a purchase order",
            Terms:
            [
                P("purchase order", Defining),
                K("po", 2),
                P("p o", 2),
                P("order more", Defining),
                P("buy more", Defining),
                P("order from", 2),
                K("vendor", 1),
                K("supplier", 1),
            ],
            Body: "On a connected account I can draft a purchase order for any item: I look the item up (or check what's at or below its reorder point), then propose a draft to the vendor you name or the item's preferred vendor, for the quantity you give (a low-stock item defaults to its shortfall). The proposal appears in the chat as an Approve/Decline card and nothing is saved until you confirm it with Approve, and only if you hold the Manage Purchase Orders permission. The sandbox Assistant never creates or changes records, so no purchase order was drafted here. You can try purchase-order writes yourself in the sandbox app or through the public write API key on /developers.",
            Supported: true),

        new(
            Key: "estimates",
            Label: "estimates and quotes",
            Terms:
            [
                K("estimate", Defining),
                K("quote", Defining),
                K("quotation", Defining),
                K("proposal", 2),
                K("bid", 2),
            ],
            Body: "The Assistant doesn't work with estimates yet. On a connected account it handles customers, jobs, invoices, low stock and purchase orders. Estimates are managed in the app (and via the API) rather than through the Assistant.",
            Supported: false),

        new(
            Key: "invoices",
            Label: "open and overdue invoices",
            Terms:
            [
                K("invoice", Defining),
                K("invoiced", Defining),
                K("invoicing", Defining),
                P("accounts receivable", Defining),
                K("receivable", Defining),
                K("unpaid", 2),
                K("overdue", 2),
                P("who owes", Defining),
                K("owe", 1),
                K("owed", 1),
                K("owing", 1),
                K("outstanding", 1),
                K("balance", 1),
                K("bill", 1),
                K("billing", 1),
                K("payment", 1),
            ],
            Body: "I'd list invoices that still have a balance due, most overdue first, with customer, total, balance and due date, optionally for one customer. I can also mark a draft invoice as sent or create a draft invoice from a job's unbilled work, and both of those ask you to confirm first.",
            Supported: true),

        new(
            Key: "low_stock",
            Label: "low stock and reorder points",
            Terms:
            [
                P("low stock", Defining),
                P("low on", Defining),
                P("running low", Defining),
                P("out of stock", Defining),
                P("reorder point", Defining),
                K("reorder", Defining),
                K("restock", Defining),
                K("restocking", Defining),
                K("shortage", Defining),
                P("whats low", Defining),
                P("what is low", Defining),
                K("stock", 1),
                K("inventory", 1),
                K("low", 1),
            ],
            Body: "I'd list the items flagged at or below their reorder point, with current stock, threshold and location, up to 20, and I can offer to draft a purchase order for any of them. I can also show how many of an item are at each warehouse, shelf or truck with its unit cost, or list what is stocked at one location (stock value totals only for roles that can see reports).",
            Supported: true),

        new(
            Key: "transfers",
            Label: "stock transfers between locations",
            Terms:
            [
                K("transfer", Defining),
                P("move stock", Defining),
                P("between locations", Defining),
                K("warehouse", 1),
                K("truck", 1),
            ],
            Body: "The Assistant doesn't have a transfer tool yet. Transfers are tracked in the app's Transfers pages and the /api/v1 transfers endpoints. On a connected account I can still help with the stock side, by showing what is on hand at each location and listing items that are low.",
            Supported: false),

        new(
            Key: "schedule",
            Label: "today's schedule and dispatch",
            Terms:
            [
                K("schedule", Defining),
                K("scheduled", Defining),
                K("dispatch", Defining),
                K("dispatched", Defining),
                K("calendar", Defining),
                K("appointment", Defining),
                P("todays jobs", Defining),
                K("today", 1),
                K("tomorrow", 1),
                K("technician", 1),
                K("tech", 1),
                P("this week", 2),
            ],
            Body: "I'd search your jobs and summarise what's open or scheduled. I look jobs up by number, description or customer rather than by a calendar day, so for a day's full schedule the Dispatch/Schedule view in the app is the source of truth.",
            Supported: true),

        new(
            Key: "jobs",
            Label: "finding a job or work order",
            Terms:
            [
                K("job", 2),
                P("work order", Defining),
                P("service call", Defining),
                K("jobsite", 1),
            ],
            Body: "I'd search your jobs by job number, description or customer name and summarise their status, and I can create a draft invoice from a job's unbilled work once you confirm.",
            Supported: true),

        new(
            Key: "customers",
            Label: "looking up a customer",
            Terms:
            [
                K("customer", Defining),
                K("client", Defining),
                K("contact", 1),
                K("phone", 1),
                K("email", 1),
            ],
            Body: "I'd search your customers by name, email or phone and return the matches with their contact details, then pull their open invoices or jobs if you ask.",
            Supported: true),

        new(
            Key: "help",
            Label: "what I can do",
            Terms:
            [
                P("what can you do", Defining),
                P("how do you work", Defining),
                P("who are you", Defining),
                P("what do you do", Defining),
                K("capabilities", Defining),
                K("help", 2),
            ],
            Body: "On a connected account I answer questions about your customers, jobs, invoices, items, vendors, low stock and stock by location (with unit cost) by reading your real data, and I remember the conversation so you can ask follow-ups. I can propose three kinds of change (mark an invoice sent, create an invoice from a job, draft a purchase order for any item), each shown as an Approve/Decline card that you click before anything is saved.",
            Supported: true),
    ];

    /// <summary>
    /// Static initializers run in declaration order, so Intents must stay above this field and
    /// TopicsSentence below both lists, or they would read null.
    /// </summary>
    private static readonly string ScriptedTopics = string.Join(", ",
        Intents.Where(i => i.Key != "help" && i.Supported).Select(i => i.Label));

    private static readonly string UnsupportedTopics = string.Join(", ",
        Intents.Where(i => !i.Supported).Select(i => i.Label));

    private static readonly string TopicsSentence =
        $"This sandbox only has scripted examples for: {ScriptedTopics}. The Assistant does not handle these yet: {UnsupportedTopics}.";

    private static readonly string FallbackBody =
        $"I don't have a scripted example that matches that, so I won't guess. {TopicsSentence} On a trial or production account the Assistant answers from your real data.";

    /// <summary>
    /// Compared by exact equality with already-lowercased tokens, without the plural matching used
    /// for intent terms, so "deletes" or "updated" add no note.
    /// </summary>
    private static readonly HashSet<string> WriteVerbs = new(StringComparer.Ordinal)
    {
        "delete", "remove", "erase", "wipe", "cancel", "update", "change", "edit", "rename", "send",
        "mark", "create", "add", "draft", "void",
    };

    private sealed record Term(string[] Words, int Weight);

    private sealed record Intent(string Key, string Label, Term[] Terms, string Body, bool Supported = true);

    private static Term K(string word, int weight) => new([word], weight);

    /// <summary>
    /// Splitting on single spaces makes "p o" two words, so "P.O.", which tokenizes to p and o,
    /// also matches.
    /// </summary>
    private static Term P(string phrase, int weight) => new(phrase.Split(' '), weight);

    /// <summary>
    /// Completes synchronously and does not observe ct; only the last user message with text
    /// affects the reply.
    /// </summary>
    public Task<AssistantCompletion> CompleteAsync(AssistantCompletionRequest request, CancellationToken ct = default)
    {
        var answer = AnswerFor(LastUserText(request.Messages));
        var completion = new AssistantCompletion
        {
            StopReason = "end_turn",
            Text = answer,
            Model = "sandbox",
            Usage = new AssistantUsage(0, 1, 0, 0),
        };
        return Task.FromResult(completion);
    }

    public static string AnswerFor(string question)
    {
        var tokens = Tokenize(question);
        var key = ClassifyTokens(tokens);
        // First cannot fail here because ClassifyTokens only returns keys taken from Intents.
        var intent = key is null ? null : Intents.First(i => i.Key == key);
        var body = intent?.Body ?? FallbackBody;

        // The help body lists capabilities but not the sandbox's scripted topics, so the topic
        // sentence is added.
        if (intent?.Key == "help")
            body += " " + TopicsSentence;

        // The purchase-order body already says nothing was drafted. Any other reply, the fallback
        // included, gets the note when a raw token is a write verb: "delete the customer"
        // classifies as customers and ends with NothingChangedNote.
        if (intent?.Key != "purchase_order"
            && tokens.Any(WriteVerbs.Contains))
            body += NothingChangedNote;

        return SandboxLabel + body;
    }

    /// <summary>
    /// Classifies without building a reply; returns an intent key or null.
    /// </summary>
    public static string? Classify(string question) => ClassifyTokens(Tokenize(question));

    private static string? ClassifyTokens(IReadOnlyList<string> tokens)
    {
        // Removing "po box" first keeps "ship to PO Box 12" from scoring the po term; the tokens
        // left are ship, to and 12.
        tokens = WithoutPoBox(tokens);
        if (tokens.Count == 0)
            return null;

        Intent? best = null;
        var bestScore = 0;

        foreach (var intent in Intents)
        {
            var score = 0;
            var defining = false;

            foreach (var term in intent.Terms)
            {
                if (ContainsRun(tokens, term.Words))
                {
                    score += term.Weight;
                    if (term.Weight >= Defining)
                        defining = true;
                }
            }

            // Returns before later intents are scored, so a defining match beats any higher total
            // further down the array.
            if (defining)
                return intent.Key;

            // Strict greater-than keeps the earlier intent on a tie. "show warehouse and truck"
            // gives transfers 1 + 1 = 2, which meets MinScore, so transfers is chosen unless a
            // later intent scores more.
            if (score >= MinScore && score > bestScore)
            {
                best = intent;
                bestScore = score;
            }
        }

        // Null when no intent reached MinScore, and AnswerFor then uses the fallback; "what do we
        // owe the supplier" scores only 1 for purchase orders and 1 for invoices.
        return best?.Key;
    }

    public static IReadOnlyList<string> Tokenize(string? text)
    {
        // Null, empty or whitespace-only text yields no tokens, which classifies as null.
        if (string.IsNullOrWhiteSpace(text))
            return [];

        // Apostrophes, straight and curly, are deleted rather than split on, so "what's" becomes
        // the single token whats; lowercasing first lets NonWord's a-z class keep the letters.
        var normalised = text.ToLowerInvariant()
            .Replace("'", string.Empty)
            .Replace("’", string.Empty);

        // Any run of characters other than a-z and 0-9 separates tokens, so non-ASCII letters act
        // as separators too; empty strings from leading or trailing separators are dropped.
        return NonWord.Split(normalised).Where(t => t.Length > 0).ToArray();
    }

    private static IReadOnlyList<string> WithoutPoBox(IReadOnlyList<string> tokens)
    {
        var kept = new List<string>(tokens.Count);

        // Only the exact runs po box and p o box are recognised, and i is advanced past the whole
        // run.
        for (var i = 0; i < tokens.Count; i++)
        {
            if (tokens[i] == "po" && i + 1 < tokens.Count && tokens[i + 1] == "box")
            {
                i++;
                continue;
            }

            if (tokens[i] == "p" && i + 2 < tokens.Count && tokens[i + 1] == "o" && tokens[i + 2] == "box")
            {
                i += 2;
                continue;
            }

            kept.Add(tokens[i]);
        }

        return kept;
    }

    private static bool ContainsRun(IReadOnlyList<string> tokens, string[] words)
    {
        // Slides a window over the tokens; a term with more words than there are tokens never
        // enters the loop and returns false.
        for (var start = 0; start + words.Length <= tokens.Count; start++)
        {
            var matched = true;
            for (var i = 0; i < words.Length && matched; i++)
                matched = TokenMatches(tokens[start + i], words[i]);

            if (matched)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Exact match, or for terms of three or more characters one trailing s or es: "invoices"
    /// matches invoice and "techs" matches tech, but "pos" does not match the two-letter po.
    /// </summary>
    private static bool TokenMatches(string token, string term) =>
        token == term
        || (term.Length >= 3 && token.Length == term.Length + 1 && token.StartsWith(term, StringComparison.Ordinal) && token.EndsWith('s'))
        || (term.Length >= 3 && token.Length == term.Length + 2 && token.StartsWith(term, StringComparison.Ordinal) && token.EndsWith("es", StringComparison.Ordinal));

    /// <summary>
    /// Walks backward so the newest user turn wins; a user message with no non-empty text blocks is
    /// passed over for an earlier one, and roles compare ignoring case.
    /// </summary>
    private static string LastUserText(IReadOnlyList<AssistantMessage> messages)
    {
        for (var i = messages.Count - 1; i >= 0; i--)
        {
            var message = messages[i];
            if (!string.Equals(message.Role, "user", StringComparison.OrdinalIgnoreCase))
                continue;

            // Non-text blocks are ignored, and several text blocks are joined with a space.
            var text = string.Join(' ', message.Content
                .Where(b => b.Type == "text" && !string.IsNullOrEmpty(b.Text))
                .Select(b => b.Text));

            if (!string.IsNullOrWhiteSpace(text))
                return text;
        }

        // The empty string tokenizes to nothing, which leads to the fallback reply.
        return string.Empty;
    }

    private const string NothingChangedNote = "\n\nNothing was changed: in the sandbox the Assistant can only reply from this script.";

    /// <summary>
    /// The character class assumes Tokenize has already lowercased the input.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex NonWord =
        new("[^a-z0-9]+", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
}
