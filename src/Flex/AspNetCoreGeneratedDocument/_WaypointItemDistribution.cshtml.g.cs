#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Flex.ViewModels;
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Shared/_WaypointItemDistribution.cshtml")]
    #nullable restore
    internal sealed class Views_Shared__WaypointItemDistribution : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<Flex.ViewModels.MultiItemTransferViewModel>
    {
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        private string __tagHelperStringValueBuffer;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                if (__backed__tagHelperScopeManager == null)
                {
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }
        #pragma warning disable 1998
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("\n<div class=\"waypoint-distribution-container\" id=\"waypointDistribution\" style=\"display: none;\">\n    <div class=\"card\">\n        <div class=\"card-header\">\n            <h5><i class=\"fas fa-route\"></i> Item Distribution Across Waypoints</h5>\n            <p class=\"text-muted mb-0\">Assign items to specific waypoints or the final destination</p>\n        </div>\n        <div class=\"card-body\">\n");
             if (Model.Waypoints != null && Model.Waypoints.Any())
            {
            WriteLiteral("                <div class=\"waypoint-summary mb-4\">\n                    <h6>Route Overview:</h6>\n                    <div class=\"d-flex align-items-center flex-wrap\">\n                        <span class=\"badge bg-primary\">Start: ");
                                                       Write(Model.SourceLocationName);
            WriteLiteral("</span>\n");
                         foreach (var waypoint in Model.Waypoints.OrderBy(w => w.WaypointOrder))
                        {
            WriteLiteral("                            <i class=\"fas fa-arrow-right mx-2\"></i>\n                            <span class=\"badge bg-info waypoint-badge\" data-waypoint-order=\"");
                                                                                       Write(waypoint.WaypointOrder);
            WriteLiteral("\">\n                                ");
                           Write(waypoint.LocationName);
            WriteLiteral("\n                                <span class=\"item-count\">(0 items)</span>\n                            </span>\n");
                        }
            WriteLiteral("                        <i class=\"fas fa-arrow-right mx-2\"></i>\n                        <span class=\"badge bg-success destination-badge\">\n                            End: ");
                            Write(Model.DestinationLocationName);
            WriteLiteral("\n                            <span class=\"item-count\">(0 items)</span>\n                        </span>\n                    </div>\n                </div>\n");
            WriteLiteral("                <div class=\"table-responsive\">\n                    <table class=\"table table-hover\">\n                        <thead>\n                            <tr>\n                                <th>Item</th>\n                                <th>Quantity</th>\n                                <th>Delivery Location</th>\n                                <th>Actions</th>\n                            </tr>\n                        </thead>\n                        <tbody id=\"itemDistributionBody\">\n");
            WriteLiteral("                        </tbody>\n                    </table>\n                </div>\n");
            WriteLiteral("                <div class=\"distribution-summary mt-4\" id=\"distributionSummary\" style=\"display: none;\">\n                    <h6>Distribution Summary:</h6>\n                    <div class=\"row\" id=\"summaryCards\">\n");
            WriteLiteral("                    </div>\n                </div>\n");
            }
            else
            {
            WriteLiteral("                <div class=\"alert alert-info\">\n                    <i class=\"fas fa-info-circle\"></i> No waypoints configured. Items will be delivered directly to the destination.\n                </div>\n");
            }
            WriteLiteral("        </div>\n    </div>\n</div>\n\n");
            WriteLiteral("<template id=\"itemDistributionRowTemplate\">\n    <tr class=\"item-distribution-row\" data-item-id=\"\">\n        <td>\n            <div class=\"item-info\">\n                <strong class=\"item-name\"></strong>\n                <small class=\"text-muted d-block item-description\"></small>\n            </div>\n        </td>\n        <td>\n            <span class=\"item-quantity badge bg-secondary\"></span>\n        </td>\n        <td>\n            <select class=\"form-select form-select-sm waypoint-select\"");
            BeginWriteAttribute("name", " name=\"", 3445, "\"", 3452, 0);
            EndWriteAttribute();
            WriteLiteral(">\n                ");
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "6b61405cc4f874d2dababb94c753bad69c9a2d39531d8a6553d10970dc2af4f19433", async() => {
                WriteLiteral("Final Destination");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = (string)__tagHelperAttribute_0.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\n");
                if (Model.Waypoints != null)
                {
                    foreach (var waypoint in Model.Waypoints.OrderBy(w => w.WaypointOrder))
                    {
            WriteLiteral("                        ");
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "6b61405cc4f874d2dababb94c753bad69c9a2d39531d8a6553d10970dc2af4f111166", async() => {
                                         Write(waypoint.LocationName);
                WriteLiteral(" (Stop ");
                                                                    Write(waypoint.WaypointOrder);
                WriteLiteral(")");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
            BeginWriteTagHelperAttribute();
                                                                                    WriteLiteral(waypoint.WaypointOrder);
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = __tagHelperStringValueBuffer;
            __tagHelperExecutionContext.AddTagHelperAttribute("value", __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\n");
                    }
                }
            WriteLiteral("            </select>\n        </td>\n        <td>\n            <button type=\"button\" class=\"btn btn-sm btn-outline-primary split-quantity-btn\" \n                    style=\"display: none;\" title=\"Split quantity across locations\">\n                <i class=\"fas fa-code-branch\"></i> Split\n            </button>\n        </td>\n    </tr>\n</template>\n\n");
            WriteLiteral("<div class=\"modal fade\" id=\"splitQuantityModal\" tabindex=\"-1\">\n    <div class=\"modal-dialog\">\n        <div class=\"modal-content\">\n            <div class=\"modal-header\">\n                <h5 class=\"modal-title\">Split Item Quantity</h5>\n                <button type=\"button\" class=\"btn-close\" data-bs-dismiss=\"modal\"></button>\n            </div>\n            <div class=\"modal-body\">\n                <p>Split <strong id=\"splitItemName\"></strong> across multiple locations:</p>\n                <div id=\"splitQuantityForm\">\n");
            WriteLiteral("                </div>\n                <div class=\"alert alert-warning mt-3\">\n                    <small>Total must equal <span id=\"totalQuantityNeeded\"></span></small>\n                </div>\n            </div>\n            <div class=\"modal-footer\">\n                <button type=\"button\" class=\"btn btn-secondary\" data-bs-dismiss=\"modal\">Cancel</button>\n                <button type=\"button\" class=\"btn btn-primary\" id=\"applySplitBtn\">Apply Split</button>\n            </div>\n        </div>\n    </div>\n</div>\n\n<style>\n    .waypoint-distribution-container {\n        margin-top: 20px;\n    }\n    \n    .waypoint-badge, .destination-badge {\n        position: relative;\n    }\n    \n    .item-count {\n        font-weight: normal;\n        margin-left: 5px;\n    }\n    \n    .distribution-summary .card {\n        margin-bottom: 15px;\n    }\n    \n    .distribution-summary .card-body {\n        padding: 10px 15px;\n    }\n    \n    .split-quantity-input {\n        width: 80px;\n        display: inline-block;\n    }\n    \n    .location-split-row {\n        margin-bottom: 10px;\n    }\n</style>\n\n<script>\n    // Waypoint item distribution functionality\n    var waypointDistribution = {\n        items: [],\n        waypoints: ");
              Write(Html.Raw(System.Text.Json.JsonSerializer.Serialize(Model.Waypoints ?? new List<TransferWaypointViewModel>()))); // the script reads the members by their C# names
            WriteLiteral(",\n        \n        init: function() {\n            // Show/hide distribution panel based on waypoint checkbox\n            $('#UseWaypoints').change(function() {\n                if ($(this).is(':checked') && waypointDistribution.waypoints.length > 0) {\n                    $('#waypointDistribution').show();\n                    waypointDistribution.refreshItemList();\n                } else {\n                    $('#waypointDistribution').hide();\n                }\n            });\n            \n            // Handle waypoint selection changes\n            $(document).on('change', '.waypoint-select', function() {\n                var itemId = $(this).closest('tr').data('item-id');\n                var waypointId = $(this).val();\n                waypointDistribution.updateItemDistribution(itemId, waypointId);\n            });\n            \n            // Handle split button clicks\n            $(document).on('click', '.split-quantity-btn', function() {\n                var $row = $(this).closest('tr');\n                var itemId = $row.data('item-id');\n ");
            WriteLiteral("               var itemName = $row.find('.item-name').text();\n                var quantity = parseInt($row.find('.item-quantity').text());\n                waypointDistribution.showSplitModal(itemId, itemName, quantity);\n            });\n        },\n        \n        refreshItemList: function() {\n            // Get current selected items\n            var selectedItems = [];\n            $('.item-checkbox:checked').each(function() {\n                var $itemRow = $(this).closest('tr');\n                var itemId = $(this).val();\n                var quantity = parseInt($('input[name=\"RawQuantities[' + itemId + ']\"]').val()) || 1;\n                \n                selectedItems.push({\n                    id: itemId,\n                    name: $itemRow.find('.item-name').text(),\n                    description: $itemRow.find('.item-description').text(),\n                    quantity: quantity\n                });\n            });\n            \n            this.items = selectedItems;\n            this.renderItemDistribution();\n        },\n ");
            WriteLiteral("       \n        renderItemDistribution: function() {\n            var $tbody = $('#itemDistributionBody');\n            $tbody.empty();\n            \n            var template = document.getElementById('itemDistributionRowTemplate');\n            \n            this.items.forEach(function(item) {\n                var $row = $(template.content.cloneNode(true));\n                $row.find('.item-distribution-row').attr('data-item-id', item.id);\n                $row.find('.item-name').text(item.name);\n                $row.find('.item-description').text(item.description);\n                $row.find('.item-quantity').text(item.quantity);\n                $row.find('.waypoint-select').attr('name', 'Items[' + item.id + '].DestinationWaypointId');\n                \n                // Show split button for quantities > 1\n                if (item.quantity > 1) {\n                    $row.find('.split-quantity-btn').show();\n                }\n                \n                $tbody.append($row);\n            });\n            \n            this.updateSummary();\n      ");
            WriteLiteral("  },\n        \n        updateItemDistribution: function(itemId, waypointOrder) {\n            // Find the item index in the main form\n            var itemIndex = -1;\n            $('#itemsTableBody tr').each(function(index) {\n                if ($(this).find('.item-checkbox').val() == itemId) {\n                    itemIndex = index;\n                    return false;\n                }\n            });\n            \n            if (itemIndex >= 0) {\n                // Update hidden inputs for form submission under the item's line (the form keys lines by item id, as the select is named)\n                var inputName = 'Items[' + itemId + '].DestinationWaypointId';\n                var $hiddenInput = $('input[name=\"' + inputName + '\"]');\n                if ($hiddenInput.length === 0) {\n                    $hiddenInput = $('<input type=\"hidden\" name=\"' + inputName + '\">');\n                    $('form').append($hiddenInput);\n                }\n                $hiddenInput.val(waypointOrder || '');\n                \n                console.log('Updated item ' + it");
            WriteLiteral(@"emId + ' at index ' + itemIndex + ' to waypoint order ' + waypointOrder);
            }
            
            this.updateSummary();
        },
        
        updateSummary: function() {
            var summary = {};
            var finalDestCount = 0;
            
            // Initialize waypoint counts by order
            this.waypoints.forEach(function(wp) {
                summary[wp.WaypointOrder] = { name: wp.LocationName, count: 0, items: [] };
            });
            
            // Count items per location
            $('.item-distribution-row').each(function() {
                var itemName = $(this).find('.item-name').text();
                var quantity = parseInt($(this).find('.item-quantity').text());
                var waypointOrder = $(this).find('.waypoint-select').val();
                
                if (waypointOrder) {
                    if (summary[waypointOrder]) {
                        summary[waypointOrder].count += quantity;
     ");
            WriteLiteral("                   summary[waypointOrder].items.push({ name: itemName, quantity: quantity });\n                    }\n                } else {\n                    finalDestCount += quantity;\n                }\n            });\n            \n            // Update badges\n            this.waypoints.forEach(function(wp) {\n                $('.waypoint-badge[data-waypoint-order=\"' + wp.WaypointOrder + '\"] .item-count').text('(' + summary[wp.WaypointOrder].count + ' items)');\n            });\n            $('.destination-badge .item-count').text('(' + finalDestCount + ' items)');\n            \n            // Update summary cards\n            this.renderSummaryCards(summary, finalDestCount);\n        },\n        \n        renderSummaryCards: function(summary, finalDestCount) {\n            var $container = $('#summaryCards');\n            $container.empty();\n            \n            var hasItems = false;\n            \n            // Add cards for waypoints with items\n            for (var waypointOrder in summary) {\n                if (summ");
            WriteLiteral(@"ary[waypointOrder].count > 0) {
                    hasItems = true;
                    var card = this.createSummaryCard('Stop ' + waypointOrder + ': ' + summary[waypointOrder].name, summary[waypointOrder].items, 'info');
                    $container.append(card);
                }
            }
            
            // Add card for final destination if it has items
            if (finalDestCount > 0) {
                hasItems = true;
                var finalItems = [];
                $('.item-distribution-row').each(function() {
                    if (!$(this).find('.waypoint-select').val()) {
                        finalItems.push({
                            name: $(this).find('.item-name').text(),
                            quantity: parseInt($(this).find('.item-quantity').text())
                        });
                    }
                });
                var card = this.createSummaryCard(");
                                                  Write(Html.Raw(Json.Serialize(Model.DestinationLocationName)));
            WriteLiteral(", finalItems, 'success');\n                $container.append(card);\n            }\n            \n            $('#distributionSummary').toggle(hasItems);\n        },\n        \n        escapeHtml: function(value) {\n            return String(value == null ? '' : value)\n                .replace(/&/g, '&amp;')\n                .replace(/</g, '&lt;')\n                .replace(/>/g, '&gt;')\n                .replace(/\"/g, '&quot;')\n                .replace(/'/g, '&#39;');\n        },\n        \n        createSummaryCard: function(locationName, items, colorClass) {\n            var itemList = items.map(function(item) {\n                return '<li>' + waypointDistribution.escapeHtml(item.quantity) + 'x ' + waypointDistribution.escapeHtml(item.name) + '</li>';\n            }).join('');\n            \n            return '<div class=\"col-md-4\">' +\n                '<div class=\"card border-' + colorClass + '\">' +\n                '<div class=\"card-header bg-' + colorClass + ' text-white py-2\">' +\n                '<h6 class=\"mb-0\">' + waypointDistribution.escapeHtml(locationName) + '</h6>' +\n                '</div>' +\n                '<div class=\"card-body\">' +\n                '<ul class=\"mb-0 small\">' + itemList + '</ul>' +\n                '</div>' +\n                '</div>' +\n                '</div>';\n        },\n        \n        showSplitModal: function(itemId, itemName, quantity) {\n            $('#splitItemName').text(itemName);\n            $('#totalQuant");
            WriteLiteral(@"ityNeeded').text(quantity);
            
            var $form = $('#splitQuantityForm');
            $form.empty();
            
            // Add input for each waypoint
            this.waypoints.forEach(function(wp) {
                $form.append(
                    '<div class=""location-split-row"">' +
                    '<label>' + waypointDistribution.escapeHtml(wp.LocationName) + ':</label> ' +
                    '<input type=""number"" class=""form-control split-quantity-input"" ' +
                    'data-waypoint-id=""' + wp.Id + '"" min=""0"" max=""' + quantity + '"" value=""0"">' +
                    '</div>'
                );
            });
            
            // Add input for final destination
            $form.append(
                '<div class=""location-split-row"">' +
                '<label>' + waypointDistribution.escapeHtml(");
                                                     Write(Html.Raw(Json.Serialize(Model.DestinationLocationName)));
            WriteLiteral(") + ':</label> ' +\n                '<input type=\"number\" class=\"form-control split-quantity-input\" ' +\n                'data-waypoint-id=\"\" min=\"0\" max=\"' + quantity + '\" value=\"' + quantity + '\">' +\n                '</div>'\n            );\n            \n            $('#splitQuantityModal').modal('show');\n        }\n    };\n    \n    // Initialize on document ready\n    $(document).ready(function() {\n        waypointDistribution.init();\n    });\n</script>");
        }
        #pragma warning restore 1998
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<Flex.ViewModels.MultiItemTransferViewModel> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
