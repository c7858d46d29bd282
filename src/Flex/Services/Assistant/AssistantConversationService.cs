using System.Text;
using System.Text.Json;

namespace Flex.Services.Assistant;

/// <summary>
/// The tool-use loop behind one question. The model is called with the conversation and the
/// tools; read tools it calls answer at once and the model is called again with their results.
/// A write tool is never run here: its preview is held as a pending action and the turn ends with
/// an Approve/Decline card; <see cref="ConfirmAsync"/> runs it once the user approves.
/// </summary>
public sealed class AssistantConversationService
{
    /// <summary>Model calls one question may take; bounds a turn's latency and cost.</summary>
    public const int MaxToolRounds = 5;

    /// <summary>From this round on the model is asked to escalate: the request needed a chain of tool calls.</summary>
    public const int EscalateFromRound = 2;

    public const string SystemPrompt =
        "You are the assistant inside Flex, a business app for field-service and inventory work. " +
        "Answer questions about the organization's customers, jobs, invoices, items, stock, locations and vendors " +
        "by calling the tools; never invent ids, numbers or amounts. Changes go through the write tools, which " +
        "show the user an Approve/Decline card — nothing changes until they approve. Answer briefly in plain markdown.";

    private readonly IAssistantProvider _provider;
    private readonly Dictionary<string, IAssistantTool> _tools;
    private readonly IAssistantConversationStore _conversations;
    private readonly IAssistantPendingActionStore _pending;
    private readonly AssistantOptions _options;

    public AssistantConversationService(IAssistantProvider provider, IEnumerable<IAssistantTool> tools,
        IAssistantConversationStore conversations, IAssistantPendingActionStore pending, AssistantOptions options)
    {
        _provider = provider;
        _tools = tools.ToDictionary(t => t.Name, StringComparer.Ordinal);
        _conversations = conversations;
        _pending = pending;
        _options = options;
    }

    /// <summary>
    /// Answers one question in the conversation <paramref name="conversationId"/> (a new one when
    /// null, unknown or not the caller's). What each model call spends is added to <paramref name="usage"/>.
    /// </summary>
    public async Task<AssistantAnswer> AskAsync(string question, string? conversationId,
        AssistantToolContext context, AssistantTurnUsage usage, CancellationToken ct = default)
    {
        var userId = context.Actor.Id;
        var orgId = context.OrganizationId;
        var conversation = (conversationId is null ? null : _conversations.Get(conversationId, userId, orgId))
                           ?? _conversations.Start(userId, orgId);

        // A new question moves the conversation on: a change still waiting from an earlier turn is withdrawn.
        if (conversation.OpenPendingId is { } open)
        {
            _pending.Take(open, userId, orgId);
            conversation.OpenPendingId = null;
        }

        var history = AssistantCostRules.TrimHistory(conversation.Messages);
        var turn = new List<AssistantMessage> { AssistantMessage.UserText(question) };
        var definitions = _tools.Values.Select(t => new AssistantToolDefinition(t.Name, t.Description, t.InputSchema)).ToList();
        var digest = new StringBuilder();
        string answer = string.Empty;
        AssistantPendingWrite? pending = null;
        var truncated = false;

        for (var round = 0; ; round++)
        {
            if (round == MaxToolRounds)
            {
                answer = "I couldn't finish that in the steps one question may take. Please ask something narrower.";
                break;
            }

            var completion = await _provider.CompleteAsync(new AssistantCompletionRequest
            {
                System = SystemPrompt,
                Messages = history.Concat(turn).ToList(),
                Tools = definitions,
                PreferEscalation = round >= EscalateFromRound,
                MaxTokens = _options.MaxTokens,
            }, ct);
            usage.Add(completion.Model, completion.Usage);

            if (completion.StopReason != "tool_use" || completion.ToolCalls.Count == 0)
            {
                answer = completion.Text;
                truncated = completion.StopReason == "max_tokens";
                break;
            }

            var said = new List<AssistantContentBlock>();
            if (!string.IsNullOrWhiteSpace(completion.Text)) said.Add(AssistantContentBlock.TextBlock(completion.Text));
            var results = new List<AssistantContentBlock>();
            foreach (var call in completion.ToolCalls)
            {
                said.Add(AssistantContentBlock.ToolUseBlock(call.Id, call.Name, call.Input));
                var (result, isError, preview) = await RunToolAsync(call, context, pending is not null, ct);
                results.Add(AssistantContentBlock.ToolResultBlock(call.Id, result, isError));
                digest.Append(call.Name).Append(' ').Append(call.Input.ValueKind == JsonValueKind.Undefined ? "{}" : call.Input.GetRawText())
                    .Append(" → ").AppendLine(result);

                if (preview is not null)
                {
                    var action = new AssistantPendingAction(Guid.NewGuid().ToString("N"), call.Name,
                        (preview.ResolvedInput ?? call.Input).GetRawText(), preview.Message, userId, orgId,
                        DateTime.UtcNow, conversation.Id);
                    _pending.Stash(action);
                    conversation.OpenPendingId = action.Id;
                    pending = new AssistantPendingWrite(action.Id, preview.Message);
                }
            }
            turn.Add(new AssistantMessage("assistant", said));
            turn.Add(new AssistantMessage("user", results));

            // A drafted change ends the turn: the card is the answer until the user decides.
            if (pending is not null)
            {
                answer = string.IsNullOrWhiteSpace(completion.Text) ? pending.Confirmation : completion.Text;
                break;
            }
        }

        // History keeps the question, the answer and a short digest of what the tools returned,
        // so follow-ups can refer to earlier results without carrying their full text.
        conversation.Messages.Add(AssistantMessage.UserText(Cap(question, AssistantCostRules.MaxHistoryMessageChars)));
        var kept = new List<AssistantContentBlock> { AssistantContentBlock.TextBlock(Cap(answer, AssistantCostRules.MaxHistoryMessageChars)) };
        if (digest.Length > 0)
            kept.Add(AssistantContentBlock.TextBlock("Tool results used: " + Cap(digest.ToString(), AssistantCostRules.MaxToolDigestChars)));
        conversation.Messages.Add(new AssistantMessage("assistant", kept));
        _conversations.Save(conversation);

        return new AssistantAnswer(answer, conversation.Id, pending, usage.CostUsd, truncated ? true : null);
    }

    /// <summary>
    /// Runs or cancels the change held under <paramref name="pendingId"/>. Only its creator, in the
    /// same organization and within the store's lifetime, can take it, and only once.
    /// </summary>
    public async Task<AssistantAnswer> ConfirmAsync(string pendingId, bool approve,
        AssistantToolContext context, CancellationToken ct = default)
    {
        var userId = context.Actor.Id;
        var orgId = context.OrganizationId;
        var action = _pending.Take(pendingId, userId, orgId);
        if (action is null)
        {
            return new AssistantAnswer(
                "That change is no longer waiting for confirmation: it was already handled, it expired, or a newer question replaced it. Ask again to draft it anew.",
                null);
        }

        string text;
        if (!approve)
        {
            text = "Cancelled — nothing was changed.";
        }
        else if (_tools.TryGetValue(action.ToolName, out var tool) && tool is IAssistantWriteTool)
        {
            using var input = JsonDocument.Parse(action.InputJson);
            text = await tool.ExecuteAsync(input.RootElement.Clone(), context, ct);
        }
        else
        {
            text = "That change can't be made here any more.";
        }

        var conversation = action.ConversationId is null ? null : _conversations.Get(action.ConversationId, userId, orgId);
        if (conversation is not null)
        {
            if (conversation.OpenPendingId == action.Id) conversation.OpenPendingId = null;
            conversation.Messages.Add(AssistantMessage.UserText((approve ? "Approve: " : "Decline: ") + action.Description));
            conversation.Messages.Add(new AssistantMessage("assistant", new[] { AssistantContentBlock.TextBlock(text) }));
            _conversations.Save(conversation);
        }
        return new AssistantAnswer(text, conversation?.Id);
    }

    /// <summary>
    /// One tool call: a read tool's answer, or a write tool's preview (held for confirmation when it
    /// can proceed). Only one change is drafted per turn.
    /// </summary>
    private async Task<(string Result, bool IsError, AssistantWritePreview? Preview)> RunToolAsync(
        AssistantToolCall call, AssistantToolContext context, bool changeDrafted, CancellationToken ct)
    {
        if (!_tools.TryGetValue(call.Name, out var tool))
            return ($"There is no tool named {call.Name}.", true, null);

        if (tool is not IAssistantWriteTool write)
            return (await tool.ExecuteAsync(call.Input, context, ct), false, null);

        if (changeDrafted)
            return ("Only one change can be drafted at a time; it is waiting for the user's approval.", true, null);

        var preview = await write.DescribeAsync(call.Input, context, ct);
        return preview.CanProceed
            ? ($"Shown to the user for approval: {preview.Message} Nothing has changed yet; it runs only if they approve.", false, preview)
            : (preview.Message, true, null);
    }

    private static string Cap(string text, int max) => text.Length <= max ? text : text[..max] + "…";
}
