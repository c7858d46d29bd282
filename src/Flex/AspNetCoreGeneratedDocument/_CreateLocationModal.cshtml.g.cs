#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
#nullable restore
#line 1 "/Users/devuser/SampleApp-main/Views/_ViewImports.cshtml"
using Flex;

#line default
#line hidden
#nullable disable
#nullable restore
#line 2 "/Users/devuser/SampleApp-main/Views/_ViewImports.cshtml"
using Flex.Models;

#line default
#line hidden
#nullable disable
#nullable restore
#line 3 "/Users/devuser/SampleApp-main/Views/_ViewImports.cshtml"
using Flex.Helpers;

#line default
#line hidden
#nullable disable
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Shared/_CreateLocationModal.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Shared__CreateLocationModal : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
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
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper;
        #pragma warning disable 1998
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral(@"
<!-- Create Location Modal -->
<div class=""modal fade"" id=""createLocationModal"" tabindex=""-1"" aria-labelledby=""createLocationModalLabel"" aria-hidden=""true"">
    <div class=""modal-dialog modal-lg"">
        <div class=""modal-content"">
            <div class=""modal-header bg-primary text-white"">
                <h5 class=""modal-title"" id=""createLocationModalLabel"">
                    <i class=""fas fa-map-marker-alt""></i> Create New Location
                </h5>
                <button type=""button"" class=""btn-close btn-close-white"" data-bs-dismiss=""modal"" aria-label=""Close""></button>
            </div>
            <div class=""modal-body"">
                ");
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "986d80d6de90f81577238c9c15a988b289cfc2f07d3d6248599fe6f7cb4cef515134", async() => {
                WriteLiteral(@"
                    <div class=""row"">
                        <div class=""col-md-6"">
                            <div class=""mb-3"">
                                <label for=""modalLocationName"" class=""form-label"">Location Name <span class=""text-danger"">*</span></label>
                                <input type=""text"" class=""form-control"" id=""modalLocationName"" required placeholder=""Enter location name"">
                            </div>
                        </div>
                        <div class=""col-md-6"">
                            <div class=""mb-3"">
                                <label for=""modalLocationTypeId"" class=""form-label"">Location Type <span class=""text-danger"">*</span></label>
                                <select class=""form-select"" id=""modalLocationTypeId"" required>
                                    ");
                __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "986d80d6de90f81577238c9c15a988b289cfc2f07d3d6248599fe6f7cb4cef516290", async() => {
                    WriteLiteral("-- Select Type --");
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
                WriteLiteral(@"
                                </select>
                                <div class=""form-text text-muted"" id=""modalLocationTypeHelp""></div>
                            </div>
                        </div>
                    </div>
                    <div class=""row"" id=""modalParentLocationRow"" style=""display: none;"">
                        <div class=""col-md-12"">
                            <div class=""mb-3"">
                                <label for=""modalParentLocationId"" class=""form-label"">Parent Location (Optional)</label>
                                <select class=""form-select"" id=""modalParentLocationId"">
                                    ");
                __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "986d80d6de90f81577238c9c15a988b289cfc2f07d3d6248599fe6f7cb4cef518232", async() => {
                    WriteLiteral("-- No Parent (Top Level) --");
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
                WriteLiteral(@"
                                </select>
                                <div class=""form-text text-muted"">Only Fixed Company Locations can have parent locations. Select a parent to create a sub-location (e.g., a shelf inside a warehouse).</div>
                            </div>
                        </div>
                    </div>
                    <div class=""row"">
                        <div class=""col-md-12"">
                            <div class=""mb-3"">
                                <label for=""modalLocationAddress"" class=""form-label"">Address (Optional)</label>
                                <input type=""text"" class=""form-control"" id=""modalLocationAddress"" placeholder=""Enter address"">
                            </div>
                        </div>
                    </div>
                    <div class=""alert alert-danger d-none"" id=""createLocationModalError""></div>
                ");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_1);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral(@"
            </div>
            <div class=""modal-footer"">
                <button type=""button"" class=""btn btn-secondary"" data-bs-dismiss=""modal"">Cancel</button>
                <button type=""button"" class=""btn btn-primary"" id=""saveLocationModalBtn"">
                    <i class=""fas fa-save""></i> Create Location
                </button>
            </div>
        </div>
    </div>
</div>

<script>
    // Store location types for the modal
    var _locationModalTypes = [];
    var _locationModalTargetSelector = null;
    var _locationModalCallback = null;
    var _locationModalOptions = {};   // per-opening options, e.g. { excludeJobSites: true }
    var _locationModalInstance = null;
    var _locationModalInitialized = false;

    // (Re)build the location type select from the cached types, honouring the current
    // opening's options. Types are cached once; filtering happens here at show/reset time so
    // an exclusion requested by one caller never leaks into another caller on the same page.
    function renderLocationModalTypes() {
        var excludeJobSites = !!(_locationModalOptions && _locationModalOptions.excludeJobSites);
        var $select = $('#modalLocationTypeId');
        $select.empty().append('<option value="""">-- Select Type --</option>');
        (_locationModalTypes || []).forEach(function(type) {
            if (excludeJobSites && type.isJobSite) return;
            $select.append(
                $('<option></option>')
                    .val(type.id)
                    .text(type.name)
                    .data('description', type.description)
                    .data('is-vehicle', type.isTransportVehicle)
                    .data('is-jobsite', type.isJobSite)
            );
        });
    }

    // Initialize the create location modal
    function initCreateLocationModal() {
        if (_locationModalInitialized) return;
        _locationModalInitialized = true;

        // Get location types via AJAX
        $.ajax({
            url: '/Locations/GetLocationTypes',
            method: 'GET',
            success: function(types) {
                _locationModalTypes = types || [];
                renderLocationModalTypes();
            },
            error: function() {
                console.error('Failed to load location types');
            }
        });

        // Show help text when location type changes and handle parent location visibility
        $('#modalLocationTypeId').on('change', function() {
            var selectedOption = $(this).find('option:selected');
            var description = selectedOption.data('description');
            if (description) {
                $('#modalLocationTypeHelp').text(description);
            } else {
                $('#modalLocationTypeHelp').text('');
            }

            // Check if this is a Fixed Company Location (type ID 1, not vehicle or jobsite)
            var isVehicle = selectedOption.data('is-vehicle');
            var isJobSite = selectedOption.data('is-jobsite');
            var isFixedCompanyLocation = !isVehicle && !isJobSite && selectedOption.val();

            if (isFixedCompanyLocation) {
                // Show parent location row and load available parents
                $('#modalParentLocationRow').show();
                loadParentLocations();
            } else {
                // Hide parent location row and clear selection
                $('#modalParentLocationRow').hide();
                $('#modalParentLocationId').val('').empty().append('<option value="""">-- No Parent (Top Level) --</option>');
            }
        });

        // Load Fixed Company Locations for parent dropdown
        function loadParentLocations() {
            $.ajax({
                url: '/Locations/GetFixedCompanyLocations',
                method: 'GET',
                success: function(locations) {
                    var $select = $('#modalParentLocationId');
                    $select.empty().append('<option value="""">-- No Parent (Top Level) --</option>');
                    locations.forEach(function(location) {
                        $select.append(
                            $('<option></option>')
                                .val(location.id)
                                .text(location.fullPath || location.name)
                        );
                    });
                },
                error: function() {
                    console.error('Failed to load parent locations');
                }
            });
        }

        // Handle save button click
        $('#saveLocationModalBtn').on('click', function() {
            saveLocationFromModal();
        });

        // Handle Enter key in the form
        $('#createLocationModalForm').on('keypress', function(e) {
            if (e.which === 13) {
                e.preventDefault();
                saveLocationFromModal();
            }
        });

        // Clear form when modal is hidden
        $('#createLocationModal').on('hidden.bs.modal', function() {
            resetCreateLocationModal();
        });

        // Get modal instance
        var modalElement = document.getElementById('createLocationModal');
        if (modalElement) {
            _locationModalInstance = new bootstrap.Modal(modalElement);
        }
    }

    // Show the create location modal
    // targetSelector: jQuery selector for the dropdown to update (e.g., '#LocationId', '#sourceLocationSelect')
    // callback: optional function to call after location is created, receives location data
    // options: optional { excludeJobSites: true } - hide Job Site types for this opening only
    function showCreateLocationModal(targetSelector, callback, options) {
        // Ensure modal is initialized (in case it wasn't on page load)
        if (!_locationModalInitialized && typeof $ !== 'undefined') {
            initCreateLocationModal();
        }

        _locationModalTargetSelector = targetSelector;
        _locationModalCallback = callback;
        _locationModalOptions = options || {};

        // Reset the form (also rebuilds the type list for this opening's options)
        resetCreateLocationModal();

        // Show modal
        if (_locationModalInstance) {
            _locationModalInstance.show();
        } else {
            $('#createLocationModal').modal('show');
        }

        // Focus on name field
        setTimeout(function() {
            $('#modalLocationName').focus();
        }, 500);
    }

    // Reset the modal form
    function resetCreateLocationModal() {
        $('#modalLocationName').val('');
        // Rebuild the type list from the cache (applies/removes the excludeJobSites filter); no-op
        // until the types have loaded, in which case the AJAX success handler renders them.
        renderLocationModalTypes();
        $('#modalLocationTypeId').val('');
        $('#modalLocationAddress').val('');
        $('#modalLocationTypeHelp').text('');
        $('#createLocationModalError').addClass('d-none').text('');
        $('#saveLocationModalBtn').prop('disabled', false).html('<i class=""fas fa-save""></i> Create Location');
        // Reset parent location
        $('#modalParentLocationRow').hide();
        $('#modalParentLocationId').val('').empty().append('<option value="""">-- No Parent (Top Level) --</option>');
    }

    // Save location from modal
    function saveLocationFromModal() {
        var name = $('#modalLocationName').val().trim();
        var locationTypeId = parseInt($('#modalLocationTypeId').val());
        var address = $('#modalLocationAddress').val().trim();
        var parentLocationId = $('#modalParentLocationId').val() ? parseInt($('#modalParentLocationId').val()) : null;

        // Validation
        if (!name) {
            $('#createLocationModalError').removeClass('d-none').text('Location name is required.');
            $('#modalLocationName').focus();
            return;
        }

        if (!locationTypeId) {
            $('#createLocationModalError').removeClass('d-none').text('Location type is required.');
            $('#modalLocationTypeId').focus();
            return;
        }

        // Validate that only Fixed Company Locations can have parent locations
        var selectedOption = $('#modalLocationTypeId').find('option:selected');
        var isVehicle = selectedOption.data('is-vehicle');
        var isJobSite = selectedOption.data('is-jobsite');
        if (parentLocationId && (isVehicle || isJobSite)) {
            $('#createLocationModalError').removeClass('d-none').text('Only Fixed Company Locations can have parent locations.');
            return;
        }

        // Hide error and disable button
        $('#createLocationModalError').addClass('d-none');
        $('#saveLocationModalBtn').prop('disabled', true).html('<i class=""fas fa-spinner fa-spin""></i> Creating...');

        // Send AJAX request
        $.ajax({
            url: '/Locations/CreateQuick',
            method: 'POST',
            contentType: 'application/json',
            data: JSON.stringify({
                name: name,
                locationTypeId: locationTypeId,
                address: address || null,
                parentLocationId: parentLocationId
            }),
            success: function(response) {
                if (response.success) {
                    // Add new option to the target dropdown and select it
                    if (_locationModalTargetSelector) {
                        addLocationToDropdown(_locationModalTargetSelector, response);
                    }

                    // Call the callback if provided
                    if (_locationModalCallback && typeof _locationModalCallback === 'function') {
                        _locationModalCallback(response);
                    }

                    // Close modal
                    if (_locationModalInstance) {
                        _locationModalInstance.hide();
                    } else {
                        $('#createLocationModal').modal('hide');
                    }

                    // Show success message (optional - can use toastr if available)
                    if (typeof toastr !== 'undefined') {
                        toastr.success('Location ""' + response.name + '"" created successfully!');
                    }
                } else {
                    $('#createLocationModalError').removeClass('d-none').text(response.message || 'An error occurred.');
                    $('#saveLocationModalBtn').prop('disabled', false).html('<i class=""fas fa-save""></i> Create Location');
                }
            },
            error: function(xhr) {
                var errorMsg = 'An error occurred while creating the location.';
                if (xhr.responseJSON && xhr.responseJSON.message) {
                    errorMsg = xhr.responseJSON.message;
                }
                $('#createLocationModalError').removeClass('d-none').text(errorMsg);
                $('#saveLocationModalBtn').prop('disabled', false).html('<i class=""fas fa-save""></i> Create Location');
            }
        });
    }

    // Add the new location to a dropdown and select it
    function addLocationToDropdown(selector, locationData) {
        var $dropdown = $(selector);

        if ($dropdown.length === 0) {
            console.warn('Dropdown not found: ' + selector);
            return;
        }

        // Determine the display text (use fullPath if available, otherwise name)
        var displayText = locationData.fullPath || locationData.name;

        // Check if using Select2
        if ($dropdown.hasClass('select2-hidden-accessible')) {
            // Create new option for Select2
            var newOption = new Option(displayText, locationData.id, true, true);
            $(newOption).data('location-id', locationData.id);
            $(newOption).data('is-vehicle', locationData.isTransportVehicle);
            $(newOption).data('is-jobsite', locationData.isJobSite);
            $dropdown.append(newOption).trigger('change');
        } else {
            // Regular select dropdown
            var $option = $('<option></option>')
                .val(locationData.id)
                .text(displayText)
                .attr('selected', 'selected')
                .data('location-id', locationData.id)
                .data('is-vehicle', locationData.isTransportVehicle)
                .data('is-jobsite', locationData.isJobSite);

            $dropdown.append($option);
            $dropdown.val(locationData.id).trigger('change');
        }
    }

    // Initialize when jQuery is ready - wait for it if needed
    (function() {
        function tryInit() {
            if (typeof $ !== 'undefined' && typeof $.fn !== 'undefined') {
                $(document).ready(function() {
                    if ($('#createLocationModal').length > 0) {
                        initCreateLocationModal();
                    }
                });
            } else {
                // jQuery not loaded yet, try again in 100ms
                setTimeout(tryInit, 100);
            }
        }
        tryInit();
    })();
</script>
");
        }
        #pragma warning restore 1998
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IHtmlHelper<dynamic> Html { get; private set; } = default!;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("id", new global::Microsoft.AspNetCore.Html.HtmlString("createLocationModalForm"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
    }
}
#pragma warning restore 1591
