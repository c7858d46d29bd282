namespace Flex.ViewModels;

/// <summary>What a report quick-filter chip lists: invoices or jobs.</summary>
public enum ReportQuickFilterKind
{
    Invoice,
    Job
}
