using Flex.Services.Scheduling;

namespace Flex.ViewModels.Jobs.Details;

/// <summary>
/// Renders the Job view's Start / End schedule window row. One panel, two jobs:
///
/// 1. On page entry, fresh or after a reload, it shows the window already scheduled for the
///    job — a required job whose window was lost reopens at the position it holds.
/// 2. <c>data-default-min</c>/<c>data-default-max</c> on the Start fields are the bounds for
///    completion — replanning outside them needs a confirmation, which
///    <c>jobDetail.js</c>' beforeunload window check owns.
///
/// The <c>Schedule*Name</c> properties are the real MVC model-binding names of
/// <c>JobDetailsInputModel</c>'s three schedule properties; the other input models use the
/// same names. See <see cref="HandlersModel"/>.
/// </summary>
/// <param name="IdPrefix">
/// Prefix for the security box ids, so two instances on one page don't collide.
/// </param>
/// <param name="Start">
/// The job's scheduled start. The row renders from this, not from one of the posting form's
/// inputs — a <c>&lt;script type="text/html"&gt;</c> template cannot be cloned by a jQuery
/// <c>.html()</c> / <c>.append()</c>, so the panel is only ever a Razor partial.
/// </param>
/// <param name="DurationMinutes">
/// The job's definite predicted duration — only when every attempt has one. It is what
/// <see cref="EndValue"/> adds to <see cref="Start"/> for the page-entry render.
///
/// Not the submitted End *values*: the submit model's EndDate/EndTime/Duration are a
/// buffered pipeline of input fields the script serialises, and feeding them to it later
/// would turn a rebind into a second schedule change and a second confirm box. Not bound —
/// passed explicitly by both callers.
/// </param>
/// <param name="Slots">
/// The shift's half-hour slots for the start date drop-down, and the slot the picked date's
/// <c>&lt;datalist id="scheduleSlots"&gt;</c> completes for the End date field. Empty when
/// unknown — the panel still renders, it just offers no slot values.
/// </param>
/// <param name="DefaultWindowMinutes">
/// The window the End cell is prefilled with when no predicted duration gives one — no
/// attempt has a predicted run, or an opted-out attempt's stretch makes the sum indefinite.
/// Service-configured (<c>ConfigureScheduleWindow</c>); this is the fallback the service
/// applies to a scheduled job lacking a window.
/// </param>
public sealed record ScheduleWindowFieldsModel(
    string IdPrefix,
    DateTime? Start,
    int? DurationMinutes,
    IReadOnlyList<ScheduleTimeSlot> Slots,
    int DefaultWindowMinutes)
{
    /// <summary>
    /// Form names — the Bind attributes on <c>JobDetailsInputModel</c>. Razor's tag-helper
    /// name inference only infers <c>asp-for</c> names (and the <c>id</c> it derives from
    /// them) from <see cref="Microsoft.AspNetCore.Mvc.ModelBinding.ModelExpression"/> text
    /// that is a member access on the page model, so the panel cannot fall back to them —
    /// <c>asp-for="@Model.Schedule.Start"</c> silently binds
    /// nothing.
    /// </summary>
    public string DayName { get; init; } = "scheduleDay";

    /// <summary>
    /// The name defaults are init-only, so a caller can set them per instance. Otherwise the inputs
    /// post under the JobDetailsInputModel names.
    /// </summary>
    public string StartName { get; init; } = "startTime";

    /// <summary>The End row's <c>Day</c> / <c>Time</c>.</summary>
    public string EndDayName { get; init; } = "scheduleEndDay";

    public string EndName { get; init; } = "endTime";

    /// <summary>
    /// Job View ticks the row with an <c>&lt;asp-input check-required /&gt;</c> overlay next to
    /// it, so it must not render a pre-ticked checkbox. Flow View, where every row is
    /// editable, leaves it true.
    /// </summary>
    public bool Required { get; init; } = true;

    /// <summary>
    /// A null Start gives empty DayValue and StartValue, so the fields render blank rather than
    /// failing.
    /// </summary>
    public string DayValue => Start?.ToString("yyyy-MM-dd") ?? "";

    /// <summary>
    /// HH is the 24-hour clock, so a 14:05 start renders as "14:05", not "02:05".
    /// </summary>
    public string StartValue => Start?.ToString("HH:mm") ?? "";

    /// <remarks>
    /// The earliest date the row's date picker allows, last checked for. A completed job's
    /// attempt must fall *inside* the definite shift recorded for it, so once the latest
    /// attempt has finished the Start date can't be re-dated to anywhere else — the pick
    /// would just fail at submission. (The async service still rejects a stale page.)
    ///
    /// Deliberately not <c>min=</c>: the date field is a <c>type="text"</c> picker
    /// (<c>js-datepicker_with-today</c>), where HTML date-range attributes do nothing.
    /// </remarks>
    public string MinDay { get; init; } = DateTime.Today.ToString("yyyy-MM-dd");

    /// <summary>
    /// The job's expected end. <see cref="DurationMinutes"/> — the job's predicted duration
    /// is definite, so it is the truth rather than a prefill estimate: the page is reloaded
    /// after a completion, so <see cref="Start"/> is never the still-open batch. From it:
    /// <c>effective_duration</c> is measured wall-clock, so the machine idles and the young
    /// actual undershoots the prediction, and a Job times up the job's window the live one.
    /// <c>DefaultWindowMinutes</c> is only the fallback for a job with no predicted
    /// duration, or one whose predictions run opted-out (<c>NULL</c>).
    /// </summary>
    private DateTime? End =>
        Start is not null
            ? ScheduleWindow.EndOf(Start.Value, DurationMinutes ?? DefaultWindowMinutes)
            : null;

    /// <summary>
    /// End is null whenever Start is null, so both End values are then empty. A null
    /// DurationMinutes falls back to DefaultWindowMinutes. A DurationMinutes of 0 is a value, not
    /// null, so it is kept and does not fall back. With a plain addition, a 09:30 start and 90
    /// minutes end at 11:00 the same day. A 23:30 start with a 60-minute default moves EndDayValue
    /// to the next day.
    /// </summary>
    public string EndDayValue => End?.ToString("yyyy-MM-dd") ?? "";

    /// <summary>
    /// EndValue is a time only, and it can be earlier than StartValue when the window crosses
    /// midnight. EndDayValue is what places it on the right day.
    /// </summary>
    public string EndValue => End?.ToString("HH:mm") ?? "";
}
