/*
 * Declares an immutable record that pairs a Stored and a Derived decimal for one named column of
 * one row.
 */
namespace Flex.Services.Payments;

/// <summary>
/// Being a positional record, two instances are equal only when all seven values match.
/// </summary>
public sealed record LedgerDifference(
    int OrganizationId,
    string Subject,
    int RowId,
    Guid SyncId,
    string Column,
    decimal Stored,
    decimal Derived);
