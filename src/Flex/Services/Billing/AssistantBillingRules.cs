namespace Flex.Services.Billing;

/// <summary>
/// The assistant's monthly budget model, as pure business rules: no database, no payment provider, no clock.
/// <para/>
/// Every tenant gets an included usage amount per calendar month, which can be topped up. Top-ups
/// are charged with a markup on the credit they add. This class is the single place the numbers live.
/// </summary>
public static class AssistantBillingRules
{
    /// <summary>What the Flex module costs a month, in USD.</summary>
    public const decimal ModuleMonthlyPriceUsd = 70m;

    /// <summary>
    /// USD of model usage that is included each month.
    /// </summary>
    public const decimal MonthlyIncludedUsageUsd = 35m;

    /// <summary>
    /// USD of model usage a tenant still in its trial may spend.
    /// </summary>
    public const decimal TrialIncludedUsageUsd = 1m;

    /// <summary>Smallest top-up payment a tenant may make, in USD.</summary>
    public const decimal MinTopUpUsd = 10m;

    /// <summary>Markup on a top-up: the charge is the credit times one plus this fraction.</summary>
    public const decimal TopUpMarkup = 0.30m;

    /// <summary>
    /// The top-up amount used when nothing else has been chosen, in USD.
    /// </summary>
    public const decimal DefaultTopUpUsd = 10m;

    /// <summary>
    /// True when an amount paid for a top-up is at least <see cref="MinTopUpUsd"/>.
    /// </summary>
    public static bool IsValidTopUp(decimal amountPaidUsd) => amountPaidUsd >= MinTopUpUsd;

    /// <summary>
    /// Model-spend USD a given top-up payment credits to the tenant's wallet: the payment without
    /// the markup, ROUNDED DOWN to the cent, so the platform never credits more than was paid for.
    /// This differs from <see cref="PriceForCredit"/>, which rounds away from zero when charging.
    /// Returns 0 for a zero or negative amount (nothing paid, nothing credited).
    /// </summary>
    public static decimal CreditFromTopUp(decimal amountPaidUsd)
    {
        // A zero or negative payment credits nothing, never a negative amount.
        if (amountPaidUsd <= 0m) return 0m;
        // Paying $10 gives 10 / 1.30 = 7.6923..., truncated to 7.69, and PriceForCredit(7.69) =
        // 9.997 rounds to 10.00, so the two agree here. Paying $13 credits exactly 10.00.
        return Math.Round(amountPaidUsd / (1m + TopUpMarkup), 2, MidpointRounding.ToZero);
    }

    /// <summary>
    /// How much a top-up of a given model-USD credit costs the tenant, in dollars: the credit plus
    /// <see cref="TopUpMarkup"/>, rounded to the cent away from zero so a tenant is never charged
    /// less than the marked-up cost of the credit bought. Returns 0 for a zero or negative credit.
    /// </summary>
    public static decimal PriceForCredit(decimal creditUsd) =>
        creditUsd <= 0m ? 0m : Math.Round(creditUsd * (1m + TopUpMarkup), 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// What remains of a tenant's assistant budget this period, in USD: the included amount plus any
    /// top-up credit, minus what has already been used. Never negative.
    /// </summary>
    public static decimal Remaining(
        decimal includedUsd, decimal toppedUpCreditUsd, decimal usedUsd) =>
        Math.Max(0m, includedUsd + toppedUpCreditUsd - usedUsd);

    /// <summary>
    /// True when the budget is fully spent.
    /// </summary>
    public static bool IsExhausted(
        decimal includedUsd, decimal toppedUpCreditUsd, decimal usedUsd) =>
        Remaining(includedUsd, toppedUpCreditUsd, usedUsd) <= 0m;

    /// <summary>
    /// Whether an assistant turn may go ahead: a turn is refused when the budget is fully spent.
    /// </summary>
    public static bool CanStartTurn(decimal includedUsd, decimal toppedUpCreditUsd, decimal usedUsd) =>
        !IsExhausted(includedUsd, toppedUpCreditUsd, usedUsd);

    /// <summary>
    /// What the usage bar should show, as a 0..1 share of the period allowance still left:
    /// 1.0 with nothing used, down to 0.0 when the budget is gone (or there is no allowance).
    /// </summary>
    public static double UsageBarFraction(
        decimal includedUsd,
        decimal toppedUpCreditUsd,
        decimal usedUsd)
    {
        var allowance = includedUsd + toppedUpCreditUsd;
        // No allowance shows an empty bar and also avoids dividing by zero.
        if (allowance <= 0m) return 0;

        // Overspending clamps at 0 instead of going negative.
        var left = Math.Max(0m, allowance - usedUsd);
        // Zero or negative usage shows a full bar, which keeps the result at most 1.
        if (left >= allowance) return 1;
        // With an allowance of 35 + 7.69 = 42.69 and 10 used, the result is 32.69 / 42.69 ≈ 0.766.
        // The division runs in decimal before the cast.
        return (double)(left / allowance);
    }

    /// <summary>
    /// True when a new period has begun since the row's period started. Compared on the calendar
    /// month rather than a 30-day window.
    /// </summary>
    public static bool IsNewPeriod(DateTime periodStartUtc, DateTime nowUtc)
    {
        // Only year and month are compared. A period started late on a month's last day ends at
        // the first of the next month, December to January rolls over through the year test, and a
        // now earlier than the start returns false. Kind is neither checked nor converted, so both
        // values must already be UTC.
        return nowUtc.Year > periodStartUtc.Year
            || (nowUtc.Year == periodStartUtc.Year && nowUtc.Month > periodStartUtc.Month);
    }

    /// <summary>The start of the calendar month <paramref name="nowUtc"/> falls in, in UTC.</summary>
    public static DateTime PeriodStartFor(DateTime nowUtc) =>
        new(nowUtc.Year, nowUtc.Month, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// What should happen when the budget is exhausted: stop when auto top-up is off, otherwise
    /// charge automatically or ask for approval first.
    /// </summary>
    public static AssistantTopUpAction DecideExhaustedAction(
            bool autoTopUpEnabled,
            bool requireApproval) =>
        !autoTopUpEnabled ? AssistantTopUpAction.HardStop :
            !requireApproval ? AssistantTopUpAction.AutoCharge : AssistantTopUpAction.RequestApproval;

    /// <summary>
    /// Ceiling on automatic top-ups per tenant per period.
    /// </summary>
    public const int MaxAutoTopUpsPerPeriod = 20;
}
