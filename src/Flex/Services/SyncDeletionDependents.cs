/*
 * Builds the SQL text that clears a row's dependents before the row itself is deleted, with no
 * state kept between calls. For picks a case by table name and composes each statement from nested
 * subselects rooted at the caller's predicate. The statements are ordered so that, going by the
 * key columns each subselect uses, rows that point at another row are removed before the row they
 * point at. KitLineTree supplies the recursive walk over the KitItems parent chain for the
 * KitItems and Kits cases. The target rows themselves are never deleted by these statements.
 */
namespace Flex.Services
{
    /// <summary>
    /// The foreign-key dependents a row carries that must be removed or detached before the row
    /// itself is deleted.
    /// </summary>
    internal static class SyncDeletionDependents
    {
        /// <summary>Maximum KitItems self-reference depth walked by the line tree.</summary>
        public const int MaxKitLineDepth = 10;

        /// <summary>
        /// Dependent statements to run when rows of <paramref name="tableName"/> matching
        /// <paramref name="targetPredicate"/> are deleted. Empty for unknown entities.
        /// </summary>
        /// <returns>
        /// Ready-to-execute SQL with no host parameters, one statement per entry, in execution order.
        /// </returns>
        public static IReadOnlyList<string> For(string tableName, string targetPredicate)
        {
            // The switch on a string is ordinal and case-sensitive, so "invoices" falls through to
            // the default and yields no statements.
            switch (tableName)
            {
                case "Invoices":
                    // The subselect is embedded as text in each statement, so the database
                    // re-evaluates it on every run; because no statement here deletes Invoices
                    // rows, all three see the same invoice set.
                    var ofInvoice = $"SELECT \"Id\" FROM \"Invoices\" WHERE {targetPredicate}";
                    return new[]
                    {
                        $"DELETE FROM \"InvoiceLineItems\" WHERE \"InvoiceId\" IN ({ofInvoice})",
                        $"DELETE FROM \"InvoicePayments\" WHERE \"InvoiceId\" IN ({ofInvoice})",
                        $"DELETE FROM \"InvoiceNotes\" WHERE \"InvoiceId\" IN ({ofInvoice})"
                    };

                case "JobEstimatePreInspections":
                    // Both child tables key on JobInspectionId, so that column, not one named
                    // after the parent table, carries the link.
                    var ofInspection = $"SELECT \"Id\" FROM \"JobEstimatePreInspections\" WHERE {targetPredicate}";
                    return new[]
                    {
                        $"DELETE FROM \"JobEstimatePreInspectionItems\" WHERE \"JobInspectionId\" IN ({ofInspection})",
                        $"DELETE FROM \"JobEstimatePreInspectionSnapshots\" WHERE \"JobInspectionId\" IN ({ofInspection})"
                    };

                case "TransferTemplates":
                    return new[]
                    {
                        $"DELETE FROM \"TransferTemplateWaypoints\" WHERE \"TransferTemplateId\" IN (SELECT \"Id\" FROM \"TransferTemplates\" WHERE {targetPredicate})"
                    };

                // With a null depth the tree holds every line at depths 0 to 10, and depth 0 is
                // the target rows themselves, so their own properties are cleared along with those
                // of every descendant.
                case "KitItems":
                    // The property side of every line in the doomed line trees goes first; then the
                    // child lines are deleted leaf-first, deepest level down to level 1.
                    var kitLineTree = KitLineTree(targetPredicate, null);
                    var ofItemProperty = $"SELECT \"Id\" FROM \"ItemProperties\" WHERE \"KitItemId\" IN ({kitLineTree})";
                    var ofPropertyCalculation = $"SELECT \"Id\" FROM \"PropertyCalculations\" WHERE \"ItemPropertyId\" IN ({ofItemProperty})";
                    // A reference is caught if it names a doomed property directly or belongs to a
                    // calculation of one.
                    var ofPropertyReference =
                        $"SELECT \"Id\" FROM \"CalculationPropertyReferences\" WHERE \"ReferencedPropertyId\" IN ({ofItemProperty}) OR \"PropertyCalculationId\" IN ({ofPropertyCalculation})";
                    // The Concat adds depths 10, 9, and so on down to 1; depth 0 is left out so
                    // the target lines remain for the caller. For a line with a child and a
                    // grandchild, the grandchild at depth 2 goes first, then the child at depth 1.
                    // Each pass rebuilds the tree from the targets, and removing the deepest rows
                    // never breaks the path down to the shallower ones.
                    return new[]
                    {
                        $"DELETE FROM \"CalculationDependencies\" WHERE \"PropertyReferenceId\" IN ({ofPropertyReference})",
                        $"DELETE FROM \"CalculationPropertyReferences\" WHERE \"Id\" IN ({ofPropertyReference})",
                        $"DELETE FROM \"PropertyCalculations\" WHERE \"Id\" IN ({ofPropertyCalculation})",
                        $"DELETE FROM \"ItemProperties\" WHERE \"Id\" IN ({ofItemProperty})"
                    }
                    .Concat(Enumerable.Range(1, MaxKitLineDepth)
                        .Reverse()
                        .Select(depth => $"DELETE FROM \"KitItems\" WHERE \"Id\" IN ({KitLineTree(targetPredicate, depth)})"))
                    .ToList();

                case "Kits":
                    var ofTemplateKit = $"SELECT \"Id\" FROM \"Kits\" WHERE {targetPredicate}";
                    // This is a bare predicate, not a SELECT, so it can be reused in the UPDATE,
                    // in the root-line filter and in the final KitItems delete.
                    var ofKitByParent = $"\"KitId\" IN ({ofTemplateKit})";
                    // Lines are matched by KitId alone, so the property side covers lines of every
                    // depth in the kits, reachable from a root or not.
                    var ofTemplateKitItem = $"SELECT \"Id\" FROM \"KitItems\" WHERE {ofKitByParent}";
                    var ofTemplateItemProperty = $"SELECT \"Id\" FROM \"ItemProperties\" WHERE \"KitItemId\" IN ({ofTemplateKitItem})";
                    var ofTemplatePropertyCalculation = $"SELECT \"Id\" FROM \"PropertyCalculations\" WHERE \"ItemPropertyId\" IN ({ofTemplateItemProperty})";
                    var ofTemplatePropertyReference =
                        $"SELECT \"Id\" FROM \"CalculationPropertyReferences\" WHERE \"ReferencedPropertyId\" IN ({ofTemplateItemProperty}) OR \"PropertyCalculationId\" IN ({ofTemplatePropertyCalculation})";
                    // KitItems.ParentKitItemId is a self-reference and
                    // ItemProperties/PropertyCalculations point at KitItems, so delete from the
                    // leaf upward. Eleven passes cover levels ten down to the roots at zero.
                    var rootLinePredicate = $"{ofKitByParent} AND \"ParentKitItemId\" IS NULL";
                    // Range(0, 11) reversed yields depths 10 down to 0; unlike the KitItems case,
                    // depth 0 is included because the root lines belong to the doomed kits.
                    var deleteKitLineTree = Enumerable.Range(0, MaxKitLineDepth + 1)
                        .Reverse()
                        .Select(depth => $"DELETE FROM \"KitItems\" WHERE \"Id\" IN ({KitLineTree(rootLinePredicate, depth)})");

                    // The final appended delete removes any line of these kits that the depth
                    // passes missed, such as one deeper than level 10 or one whose parent has a
                    // different KitId, which the tree's join does not follow.
                    return new[]
                    {
                        // Clear the transfer templates' kit references first.
                        $"UPDATE \"TransferTemplates\" SET \"KitId\" = NULL, \"KitSyncId\" = NULL WHERE {ofKitByParent}",
                        // Property side before line tree.
                        $"DELETE FROM \"CalculationDependencies\" WHERE \"PropertyReferenceId\" IN ({ofTemplatePropertyReference})",
                        $"DELETE FROM \"CalculationPropertyReferences\" WHERE \"Id\" IN ({ofTemplatePropertyReference})",
                        $"DELETE FROM \"PropertyCalculations\" WHERE \"Id\" IN ({ofTemplatePropertyCalculation})",
                        $"DELETE FROM \"ItemProperties\" WHERE \"Id\" IN ({ofTemplateItemProperty})"
                    }
                    .Concat(deleteKitLineTree)
                    .Append($"DELETE FROM \"KitItems\" WHERE {ofKitByParent}")
                    .ToList();

                case "BundleTemplateItems":
                    var ofBundleItem = $"SELECT \"Id\" FROM \"BundleTemplateItems\" WHERE {targetPredicate}";
                    // Bundle items reach properties through BundleTemplateItemId; no line tree is
                    // walked in this case.
                    var ofBundleItemProperty = $"SELECT \"Id\" FROM \"ItemProperties\" WHERE \"BundleTemplateItemId\" IN ({ofBundleItem})";
                    var ofBundlePropertyCalculation = $"SELECT \"Id\" FROM \"PropertyCalculations\" WHERE \"ItemPropertyId\" IN ({ofBundleItemProperty})";
                    var ofBundlePropertyReference =
                        $"SELECT \"Id\" FROM \"CalculationPropertyReferences\" WHERE \"ReferencedPropertyId\" IN ({ofBundleItemProperty}) OR \"PropertyCalculationId\" IN ({ofBundlePropertyCalculation})";
                    return new[]
                    {
                        $"DELETE FROM \"CalculationDependencies\" WHERE \"PropertyReferenceId\" IN ({ofBundlePropertyReference})",
                        $"DELETE FROM \"CalculationPropertyReferences\" WHERE \"Id\" IN ({ofBundlePropertyReference})",
                        $"DELETE FROM \"PropertyCalculations\" WHERE \"Id\" IN ({ofBundlePropertyCalculation})",
                        $"DELETE FROM \"ItemProperties\" WHERE \"Id\" IN ({ofBundleItemProperty})"
                    };

                case "ItemTemplateProperties":
                    var ofTemplateItemProp = $"SELECT \"Id\" FROM \"ItemTemplateProperties\" WHERE {targetPredicate}";
                    // Template properties link through ItemTemplatePropertyId and
                    // ReferencedTemplatePropertyId, a separate pair of columns from those used by
                    // item properties.
                    var ofTemplPropertyCalc = $"SELECT \"Id\" FROM \"PropertyCalculations\" WHERE \"ItemTemplatePropertyId\" IN ({ofTemplateItemProp})";
                    var ofTemplPropertyRef =
                        $"SELECT \"Id\" FROM \"CalculationPropertyReferences\" WHERE \"ReferencedTemplatePropertyId\" IN ({ofTemplateItemProp}) OR \"PropertyCalculationId\" IN ({ofTemplPropertyCalc})";
                    // Only the calculation side is cleared here; the ItemTemplateProperties rows
                    // are left for the caller.
                    return new[]
                    {
                        $"DELETE FROM \"CalculationDependencies\" WHERE \"PropertyReferenceId\" IN ({ofTemplPropertyRef})",
                        $"DELETE FROM \"CalculationPropertyReferences\" WHERE \"Id\" IN ({ofTemplPropertyRef})",
                        $"DELETE FROM \"PropertyCalculations\" WHERE \"Id\" IN ({ofTemplPropertyCalc})"
                    };

                case "ItemProperties":
                    var ofItemProp = $"SELECT \"Id\" FROM \"ItemProperties\" WHERE {targetPredicate}";
                    var ofPropCalc = $"SELECT \"Id\" FROM \"PropertyCalculations\" WHERE \"ItemPropertyId\" IN ({ofItemProp})";
                    var ofPropRef =
                        $"SELECT \"Id\" FROM \"CalculationPropertyReferences\" WHERE \"ReferencedPropertyId\" IN ({ofItemProp}) OR \"PropertyCalculationId\" IN ({ofPropCalc})";
                    // The ItemProperties rows are the target, so the list stops after the
                    // calculations instead of deleting properties as the parent-level cases do.
                    return new[]
                    {
                        $"DELETE FROM \"CalculationDependencies\" WHERE \"PropertyReferenceId\" IN ({ofPropRef})",
                        $"DELETE FROM \"CalculationPropertyReferences\" WHERE \"Id\" IN ({ofPropRef})",
                        $"DELETE FROM \"PropertyCalculations\" WHERE \"Id\" IN ({ofPropCalc})"
                    };

                case "PropertyCalculations":
                    var ofCalc = $"SELECT \"Id\" FROM \"PropertyCalculations\" WHERE {targetPredicate}";
                    // Only references owned by a doomed calculation are matched, through
                    // PropertyCalculationId.
                    var ofCalcRef = $"SELECT \"Id\" FROM \"CalculationPropertyReferences\" WHERE \"PropertyCalculationId\" IN ({ofCalc})";
                    return new[]
                    {
                        $"DELETE FROM \"CalculationDependencies\" WHERE \"PropertyReferenceId\" IN ({ofCalcRef})",
                        $"DELETE FROM \"CalculationPropertyReferences\" WHERE \"Id\" IN ({ofCalcRef})"
                    };

                default:
                    // Any table without a case has no dependent work, and an empty list is
                    // returned rather than null.
                    return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Returns a complete statement meant to be nested inside IN (...). It seeds depth 0 with
        /// the rows matching the predicate, then adds children whose ParentKitItemId is a tree row
        /// and whose KitId matches that row's KitId. Rows at depth 10 add no children, so depths
        /// run from 0 to 10.
        /// </summary>
        private static string KitLineTree(string targetPredicate, int? depth)
        {
            // The filter applies only to the outer SELECT, so the full tree is built each time and
            // narrowed to one level afterward; a null depth returns every level.
            var depthFilter = depth.HasValue
                ? $" WHERE \"Depth\" = {depth.Value}"
                : "";

            // Bounded at MaxKitLineDepth so an accidental cycle cannot recurse forever.
            return "WITH RECURSIVE \"KitLineTree\" (\"Id\", \"KitId\", \"Depth\") AS ("
                + $"SELECT \"Id\", \"KitId\", 0 FROM \"KitItems\" WHERE {targetPredicate} "
                + "UNION ALL SELECT c.\"Id\", c.\"KitId\", t.\"Depth\" + 1 FROM \"KitItems\" c "
                + "JOIN \"KitLineTree\" t ON c.\"ParentKitItemId\" = t.\"Id\" AND c.\"KitId\" = t.\"KitId\""
                + $" WHERE t.\"Depth\" < {MaxKitLineDepth})"
                + $" SELECT \"Id\" FROM \"KitLineTree\"{depthFilter}";
        }
    }
}
