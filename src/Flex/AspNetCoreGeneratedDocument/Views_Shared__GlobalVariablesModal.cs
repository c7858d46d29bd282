/*
 * Renders a Bootstrap dialog for managing named numeric global variables, plus a nested edit
 * dialog, and emits a browser script that reads and changes them through jQuery AJAX calls to
 * /api/GlobalVariables. ExecuteAsync writes the markup strictly in order and routes each of the
 * two forms through the tag helper pipeline: open a scope, add helpers and attributes, run them,
 * write the output, close the scope. The script keeps page-level state shared by its functions:
 * the two modal instances, an init flag, and a cache of the last fetched variable list that the
 * edit dialog and getGlobalVariables read. Start-up polls every 100 ms until jQuery exists, then
 * wires form, button and modal events once.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;

    /// <summary>
    /// The Identifier metadata ties this class to the shared view path, which is how the view
    /// engine finds it when a page renders the partial by name; the model type is dynamic and
    /// ExecuteAsync never reads Model.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Shared/_GlobalVariablesModal.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Shared__GlobalVariablesModal : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        /// <summary>
        /// Static, so one instance serves every render; the id "addGlobalVariableForm" is the hook
        /// the script uses for its submit handler and for resetAddForm.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("id", new global::Microsoft.AspNetCore.Html.HtmlString("addGlobalVariableForm"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// The grid row classes make the add form's col-md-3/3/4/2 children sit side by side,
        /// filling the 12 Bootstrap columns exactly.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("class", new global::Microsoft.AspNetCore.Html.HtmlString("row g-2 align-items-end"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Only an id here: the edit form stacks its fields vertically, and the script binds its
        /// Enter-key handler through this id.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_2 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("id", new global::Microsoft.AspNetCore.Html.HtmlString("editVariableForm"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Holds the context of the element being built; Begin replaces it and End restores the
        /// enclosing one, so both forms reuse this one field.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        private string __tagHelperStringValueBuffer;
        /// <summary>
        /// Runs the Init and Process steps of every helper added to the current context; one runner
        /// serves both forms.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// Created lazily on first use so a render that opens no tag helper scope never allocates
        /// it.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                if (__backed__tagHelperScopeManager == null)
                {
                    // Passing the page's writing-scope methods lets the manager redirect a form's
                    // inner content into a buffer instead of the response.
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }
        /// <summary>
        /// Reassigned for each form, so the second form gets new helper instances rather than
        /// reusing the first form's state.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper;
        /// <summary>
        /// Lets content registered against the form be written just before its closing tag.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper;
        #pragma warning disable 1998
        /// <summary>
        /// Writes the whole partial top to bottom; the order of the calls is the order of the HTML,
        /// so moving one moves markup in the page.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // The outer div id "globalVariablesModal" is what the script's init, show and
            // shown/hidden handlers look up; the help text states the $Name reference syntax.
            WriteLiteral("\n<!-- Global Variables Modal -->\n<div class=\"modal fade\" id=\"globalVariablesModal\" tabindex=\"-1\" aria-labelledby=\"globalVariablesModalLabel\" aria-hidden=\"true\">\n    <div class=\"modal-dialog modal-lg\">\n        <div class=\"modal-content\">\n            <div class=\"modal-header bg-secondary text-white\">\n                <h5 class=\"modal-title\" id=\"globalVariablesModalLabel\">\n                    <i class=\"fas fa-globe\"></i> Global Variables\n                </h5>\n                <button type=\"button\" class=\"btn-close btn-close-white\" data-bs-dismiss=\"modal\" aria-label=\"Close\"></button>\n            </div>\n            <div class=\"modal-body\">\n                <p class=\"text-muted mb-3\">\n                    <small>Global variables can be used in calculations across all items and templates.\n                    Reference them using the syntax <code>$VariableName</code> (e.g., <code>$TaxRate</code>).</small>\n                </p>\n\n                <!-- Add New Variable Form -->\n                <div class=\"card mb-3\">\n        ");
            WriteLiteral("            <div class=\"card-header bg-light py-2\">\n                        <strong><i class=\"fas fa-plus-circle\"></i> Add New Variable</strong>\n                    </div>\n                    <div class=\"card-body py-2\">\n                        ");
            // Opens a scope for the add form; the lambda holding its child markup does not run
            // here but only when the content is asked for, later in SetOutputContentAsync or by a
            // helper.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "cd0fe2d767b7bc5f7558b8b1ca5211cc0d1d141b29b2a373d95ca5e1dfc181556082", async() => {
                // The inputs carry ids but no name attributes; the script reads them by id and
                // sends JSON itself. The pattern attribute repeats the regex addGlobalVariable
                // checks, so browser and script validation agree.
                WriteLiteral("\n                            <div class=\"col-md-3\">\n                                <label for=\"newVariableName\" class=\"form-label mb-1 small\">Name <span class=\"text-danger\">*</span></label>\n                                <input type=\"text\" class=\"form-control form-control-sm\" id=\"newVariableName\"\n                                       placeholder=\"e.g., TaxRate\" pattern=\"^[A-Za-z][A-Za-z0-9_]*$\" required\n                                       title=\"Must start with a letter and contain only letters, numbers, and underscores\">\n                            </div>\n                            <div class=\"col-md-3\">\n                                <label for=\"newVariableValue\" class=\"form-label mb-1 small\">Value <span class=\"text-danger\">*</span></label>\n                                <input type=\"number\" class=\"form-control form-control-sm\" id=\"newVariableValue\"\n                                       step=\"any\" placeholder=\"0.00\" required>\n                            </div>\n                            <div clas");
                // A submit-type button, so clicking it or pressing Enter fires the form's submit
                // event, which the script intercepts.
                WriteLiteral("s=\"col-md-4\">\n                                <label for=\"newVariableDescription\" class=\"form-label mb-1 small\">Description</label>\n                                <input type=\"text\" class=\"form-control form-control-sm\" id=\"newVariableDescription\"\n                                       placeholder=\"Optional description\">\n                            </div>\n                            <div class=\"col-md-2\">\n                                <button type=\"submit\" class=\"btn btn-success btn-sm w-100\">\n                                    <i class=\"fas fa-plus\"></i> Add\n                                </button>\n                            </div>\n                        ");
            }
            );
            // Helpers must be added to the context before RunAsync, since the runner only
            // processes what the context already holds.
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
            // Plain attributes copied onto the output <form> element unchanged after the helpers
            // run.
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_0);
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_1);
            // Lets each added helper reshape the form's output element, such as its attributes and
            // any content it adds.
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            // When no helper has replaced the content, this runs the child lambda so the form's
            // inputs are actually written inside it.
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            // Emits the finished <form> element, start tag, content and end tag, into the page.
            Write(__tagHelperExecutionContext.Output);
            // Closes the scope and returns the enclosing context; Begin and End must stay paired
            // or the next form's helpers would attach to the wrong element.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            // The error div starts hidden with d-none and is toggled by showAddError/hideAddError.
            // The list card has three mutually exclusive states, loading, empty and table,
            // switched by adding and removing d-none; only loading is visible at first.
            WriteLiteral("\n                        <div class=\"alert alert-danger d-none mt-2 mb-0 py-1 small\" id=\"addVariableError\"></div>\n                    </div>\n                </div>\n\n                <!-- Variables List -->\n                <div class=\"card\">\n                    <div class=\"card-header bg-light py-2 d-flex justify-content-between align-items-center\">\n                        <strong><i class=\"fas fa-list\"></i> Current Variables</strong>\n                        <span class=\"badge bg-secondary\" id=\"variableCount\">0</span>\n                    </div>\n                    <div class=\"card-body p-0\">\n                        <div id=\"variablesLoading\" class=\"text-center py-4\">\n                            <i class=\"fas fa-spinner fa-spin\"></i> Loading variables...\n                        </div>\n                        <div id=\"variablesEmpty\" class=\"text-center py-4 text-muted d-none\">\n                            <i class=\"fas fa-info-circle\"></i> No global variables defined yet.\n                        </div>\n           ");
            // The five header columns match the five cells renderVariablesTable appends to each
            // row; the tbody id is where those rows go.
            WriteLiteral("             <div class=\"table-responsive\">\n                            <table class=\"table table-sm table-hover mb-0 d-none\" id=\"variablesTable\">\n                                <thead class=\"table-light\">\n                                    <tr>\n                                        <th style=\"width: 25%\">Name</th>\n                                        <th style=\"width: 15%\">Value</th>\n                                        <th style=\"width: 35%\">Description</th>\n                                        <th style=\"width: 10%\" class=\"text-center\">Used</th>\n                                        <th style=\"width: 15%\" class=\"text-end\">Actions</th>\n                                    </tr>\n                                </thead>\n                                <tbody id=\"variablesTableBody\">\n                                </tbody>\n                            </table>\n                        </div>\n                    </div>\n                </div>\n            </div>\n            <div class=\"modal-footer\">");
            // Closes the main dialog and opens the edit dialog, whose static backdrop keeps a
            // click outside it from closing it while an edit is open.
            WriteLiteral(@"
                <button type=""button"" class=""btn btn-secondary"" data-bs-dismiss=""modal"">Close</button>
            </div>
        </div>
    </div>
</div>

<!-- Edit Variable Modal (nested modal) -->
<div class=""modal fade"" id=""editVariableModal"" tabindex=""-1"" aria-labelledby=""editVariableModalLabel"" aria-hidden=""true"" data-bs-backdrop=""static"">
    <div class=""modal-dialog"">
        <div class=""modal-content"">
            <div class=""modal-header bg-primary text-white"">
                <h5 class=""modal-title"" id=""editVariableModalLabel"">
                    <i class=""fas fa-edit""></i> Edit Variable
                </h5>
                <button type=""button"" class=""btn-close btn-close-white"" data-bs-dismiss=""modal"" aria-label=""Close""></button>
            </div>
            <div class=""modal-body"">
                ");
            // Same scope pattern as the add form, with its own unique id string so the two forms'
            // scopes stay distinct.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "cd0fe2d767b7bc5f7558b8b1ca5211cc0d1d141b29b2a373d95ca5e1dfc1815512320", async() => {
                // The hidden editVariableId field carries the row's id from editVariable to
                // saveVariableEdit, which reads it back with parseInt.
                WriteLiteral(@"
                    <input type=""hidden"" id=""editVariableId"">
                    <div class=""mb-3"">
                        <label for=""editVariableName"" class=""form-label"">Name <span class=""text-danger"">*</span></label>
                        <input type=""text"" class=""form-control"" id=""editVariableName""
                               pattern=""^[A-Za-z][A-Za-z0-9_]*$"" required
                               title=""Must start with a letter and contain only letters, numbers, and underscores"">
                    </div>
                    <div class=""mb-3"">
                        <label for=""editVariableValue"" class=""form-label"">Value <span class=""text-danger"">*</span></label>
                        <input type=""number"" class=""form-control"" id=""editVariableValue"" step=""any"" required>
                    </div>
                    <div class=""mb-3"">
                        <label for=""editVariableDescription"" class=""form-label"">Description</label>
                        <input type=""text"" class=""form-contr");
                // The usage warning and error panels start hidden; editVariable shows the warning
                // only when the usage count is above zero.
                WriteLiteral(@"ol"" id=""editVariableDescription""
                               placeholder=""Optional description"">
                    </div>
                    <div class=""alert alert-info small py-2 d-none"" id=""editVariableUsageWarning"">
                        <i class=""fas fa-exclamation-triangle""></i>
                        This variable is used in <span id=""editVariableUsageCount"">0</span> calculation(s).
                        Changing its value will update all dependent calculations.
                    </div>
                    <div class=""alert alert-danger d-none"" id=""editVariableError""></div>
                ");
            }
            );
            // Same helper set as the add form, created fresh for this element.
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
            // Only the id attribute is added here, which is what the script's keypress binding
            // targets.
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_2);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            // As with the add form, this runs the child lambda so the edit inputs appear inside
            // the form.
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            // Restores the enclosing context after the edit form, leaving no scope open for the
            // rest of the page.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            // Save Changes is type button and sits outside the form, so it never submits anything;
            // its click handler does the work. The script's _globalVariablesCache holds the last
            // list returned by the GET, and the init flag is set before any wiring so a second
            // call returns at once. Each Modal instance is created only if its element exists.
            WriteLiteral(@"
            </div>
            <div class=""modal-footer"">
                <button type=""button"" class=""btn btn-secondary"" data-bs-dismiss=""modal"">Cancel</button>
                <button type=""button"" class=""btn btn-primary"" id=""saveVariableBtn"">
                    <i class=""fas fa-save""></i> Save Changes
                </button>
            </div>
        </div>
    </div>
</div>

<script>
    var _globalVariablesModalInstance = null;
    var _editVariableModalInstance = null;
    var _globalVariablesInitialized = false;
    var _globalVariablesCache = [];

    // Initialize the global variables modal
    function initGlobalVariablesModal() {
        if (_globalVariablesInitialized) return;
        _globalVariablesInitialized = true;

        var mainModalElement = document.getElementById('globalVariablesModal');
        var editModalElement = document.getElementById('editVariableModal');

        if (mainModalElement) {
            _globalVariablesModalInstance = new bootstrap.Modal(mainModalElement);
   ");
            // Handlers are bound with .on, so running this twice would bind them twice; the flag
            // prevents that. Submit calls preventDefault so the page stays put, and Enter (key 13)
            // in the edit form saves instead. The list reloads each time the dialog is shown, and
            // the add form is cleared when it hides.
            WriteLiteral(@"     }
        if (editModalElement) {
            _editVariableModalInstance = new bootstrap.Modal(editModalElement);
        }

        // Handle add form submission
        $('#addGlobalVariableForm').on('submit', function(e) {
            e.preventDefault();
            addGlobalVariable();
        });

        // Handle save edit button
        $('#saveVariableBtn').on('click', function() {
            saveVariableEdit();
        });

        // Handle edit form Enter key
        $('#editVariableForm').on('keypress', function(e) {
            if (e.which === 13) {
                e.preventDefault();
                saveVariableEdit();
            }
        });

        // Load variables when modal is shown
        $('#globalVariablesModal').on('shown.bs.modal', function() {
            loadGlobalVariables();
        });

        // Clear add form when modal is hidden
        $('#globalVariablesModal').on('hidden.bs.modal', function() {
            resetAddForm();
        });
    }

    // Show the global");
            // showGlobalVariablesModal initialises on demand when jQuery is present and falls back
            // to the jQuery .modal('show') plugin when no instance exists. loadGlobalVariables
            // first returns the card to its loading state, then on success replaces the cache
            // before rendering so edits look up fresh data. On failure it hides the spinner and
            // writes an error message into the empty-state div.
            WriteLiteral(" variables modal\n    function showGlobalVariablesModal() {\n        if (!_globalVariablesInitialized && typeof $ !== \'undefined\') {\n            initGlobalVariablesModal();\n        }\n\n        if (_globalVariablesModalInstance) {\n            _globalVariablesModalInstance.show();\n        } else {\n            $(\'#globalVariablesModal\').modal(\'show\');\n        }\n    }\n\n    // Load all global variables\n    function loadGlobalVariables() {\n        $(\'#variablesLoading\').removeClass(\'d-none\');\n        $(\'#variablesEmpty\').addClass(\'d-none\');\n        $(\'#variablesTable\').addClass(\'d-none\');\n\n        $.ajax({\n            url: \'/api/GlobalVariables\',\n            method: \'GET\',\n            success: function(variables) {\n                _globalVariablesCache = variables;\n                renderVariablesTable(variables);\n            },\n            error: function(xhr) {\n                console.error(\'Failed to load global variables:\', xhr);\n                $(\'#variablesLoading\').addClass(\'d-none\');\n                $(\'#variabl");
            // The count badge is set from the array length before the empty check, so an empty
            // list shows 0. Otherwise the tbody is emptied and rebuilt in full, so rows never
            // accumulate across reloads.
            WriteLiteral(@"esEmpty').removeClass('d-none').html(
                    '<i class=""fas fa-exclamation-triangle text-danger""></i> Failed to load variables.'
                );
            }
        });
    }

    // Render the variables table
    function renderVariablesTable(variables) {
        $('#variablesLoading').addClass('d-none');
        $('#variableCount').text(variables.length);

        if (variables.length === 0) {
            $('#variablesEmpty').removeClass('d-none');
            $('#variablesTable').addClass('d-none');
            return;
        }

        $('#variablesEmpty').addClass('d-none');
        $('#variablesTable').removeClass('d-none');

        var $tbody = $('#variablesTableBody');
        $tbody.empty();

        variables.forEach(function(variable) {
            var $row = $('<tr></tr>').attr('data-id', variable.id);

            // Name column with $ prefix
            $row.append($('<td></td>').html('<code>$' + escapeHtml(variable.name) + '</code>'));

            // Value column
          ");
            // The value goes through formatNumber and the description through .text, so it is
            // written as text; a missing description shows "-". The usage badge starts as "..."
            // and carries data-id so the later usage response can find it.
            WriteLiteral(@"  $row.append($('<td></td>').text(formatNumber(variable.value)));

            // Description column
            $row.append($('<td></td>').addClass('text-muted small').text(variable.description || '-'));

            // Usage column (loaded async)
            var $usageCell = $('<td></td>').addClass('text-center').html(
                '<span class=""badge bg-secondary usage-badge"" data-id=""' + variable.id + '"">...</span>'
            );
            $row.append($usageCell);

            // Actions column
            var $actionsCell = $('<td></td>').addClass('text-end');
            $actionsCell.append(
                $('<button></button>')
                    .addClass('btn btn-sm btn-outline-primary me-1')
                    .attr('title', 'Edit')
                    .html('<i class=""fas fa-edit""></i>')
                    .on('click', function() { editVariable(variable.id); })
            );
            $actionsCell.append(
                $('<button></button>')
                    .addClass('btn btn-sm ");
            // The delete button gets the delete-btn class and data-id so loadVariableUsage can
            // locate it. The click handlers capture this row's variable. Each row starts its own
            // usage request, so a list of 3 variables costs 4 GETs: one for the list and one per
            // row.
            WriteLiteral(@"btn-outline-danger delete-btn')
                    .attr('title', 'Delete')
                    .attr('data-id', variable.id)
                    .html('<i class=""fas fa-trash""></i>')
                    .on('click', function() { deleteVariable(variable.id, variable.name); })
            );
            $row.append($actionsCell);

            $tbody.append($row);

            // Load usage count for this variable
            loadVariableUsage(variable.id);
        });
    }

    // Load usage count for a variable
    function loadVariableUsage(variableId) {
        $.ajax({
            url: '/api/GlobalVariables/' + variableId + '/usage',
            method: 'GET',
            success: function(count) {
                var $badge = $('.usage-badge[data-id=""' + variableId + '""]');
                $badge.text(count);
                if (count > 0) {
                    $badge.removeClass('bg-secondary').addClass('bg-info');
                }
                // Disable delete button if in use
                if ");
            // A count above zero turns the badge blue and disables delete, with a title giving the
            // count. There is no error callback, so a failed usage request leaves "...".
            // addGlobalVariable trims the inputs and checks the name regex: "Tax_1" passes, "1Tax"
            // and "Tax-1" fail. parseFloat on an empty field gives NaN, which is rejected.
            WriteLiteral(@"(count > 0) {
                    $('button.delete-btn[data-id=""' + variableId + '""]')
                        .prop('disabled', true)
                        .attr('title', 'Cannot delete: used in ' + count + ' calculation(s)');
                }
            }
        });
    }

    // Add a new global variable
    function addGlobalVariable() {
        var name = $('#newVariableName').val().trim();
        var value = parseFloat($('#newVariableValue').val());
        var description = $('#newVariableDescription').val().trim();

        // Validate name format
        if (!/^[A-Za-z][A-Za-z0-9_]*$/.test(name)) {
            showAddError('Name must start with a letter and contain only letters, numbers, and underscores.');
            return;
        }

        if (isNaN(value)) {
            showAddError('Value must be a valid number.');
            return;
        }

        hideAddError();

        $.ajax({
            url: '/api/GlobalVariables',
            method: 'POST',
            contentType: 'applic");
            // An empty description is sent as null through the || fallback. On success the form is
            // cleared and the whole list reloaded; toastr is used only if loaded. On error the
            // server's responseJSON.error message is shown when present, otherwise a generic one.
            WriteLiteral(@"ation/json',
            data: JSON.stringify({
                name: name,
                value: value,
                description: description || null
            }),
            success: function(variable) {
                resetAddForm();
                loadGlobalVariables();
                if (typeof toastr !== 'undefined') {
                    toastr.success('Variable ""$' + variable.name + '"" created successfully!');
                }
            },
            error: function(xhr) {
                var error = 'Failed to create variable.';
                if (xhr.responseJSON && xhr.responseJSON.error) {
                    error = xhr.responseJSON.error;
                }
                showAddError(error);
            }
        });
    }

    // Edit a variable
    function editVariable(id) {
        var variable = _globalVariablesCache.find(function(v) { return v.id === id; });
        if (!variable) {
            console.error('Variable not found:', id);
            return;
        }

       ");
            // The lookup uses strict ===, and the id comes from the cached row itself, so the
            // types match. Old error and warning panels are hidden before the usage GET starts, so
            // a previous variable's warning cannot linger. The modal opens without waiting for
            // that GET.
            WriteLiteral(@" $('#editVariableId').val(variable.id);
        $('#editVariableName').val(variable.name);
        $('#editVariableValue').val(variable.value);
        $('#editVariableDescription').val(variable.description || '');
        $('#editVariableError').addClass('d-none');
        $('#editVariableUsageWarning').addClass('d-none');

        // Load usage count
        $.ajax({
            url: '/api/GlobalVariables/' + id + '/usage',
            method: 'GET',
            success: function(count) {
                if (count > 0) {
                    $('#editVariableUsageCount').text(count);
                    $('#editVariableUsageWarning').removeClass('d-none');
                }
            }
        });

        if (_editVariableModalInstance) {
            _editVariableModalInstance.show();
        } else {
            $('#editVariableModal').modal('show');
        }
    }

    // Save variable edit
    function saveVariableEdit() {
        var id = parseInt($('#editVariableId').val());
        var name = $('#ed");
            // Validation repeats the add rules but reports errors in the edit dialog. The button
            // is disabled with a spinner during the PUT to block repeat saves; the complete
            // callback restores it whether the request succeeds or fails.
            WriteLiteral(@"itVariableName').val().trim();
        var value = parseFloat($('#editVariableValue').val());
        var description = $('#editVariableDescription').val().trim();

        // Validate name format
        if (!/^[A-Za-z][A-Za-z0-9_]*$/.test(name)) {
            $('#editVariableError').removeClass('d-none').text(
                'Name must start with a letter and contain only letters, numbers, and underscores.'
            );
            return;
        }

        if (isNaN(value)) {
            $('#editVariableError').removeClass('d-none').text('Value must be a valid number.');
            return;
        }

        $('#editVariableError').addClass('d-none');
        $('#saveVariableBtn').prop('disabled', true).html('<i class=""fas fa-spinner fa-spin""></i> Saving...');

        $.ajax({
            url: '/api/GlobalVariables/' + id,
            method: 'PUT',
            contentType: 'application/json',
            data: JSON.stringify({
                name: name,
                value: value,
               ");
            // On success the edit dialog closes and the list reloads, which also refreshes the
            // cache. On error the dialog stays open with the message, so the user can correct the
            // input and retry.
            WriteLiteral(@" description: description || null
            }),
            success: function(variable) {
                if (_editVariableModalInstance) {
                    _editVariableModalInstance.hide();
                } else {
                    $('#editVariableModal').modal('hide');
                }
                loadGlobalVariables();
                if (typeof toastr !== 'undefined') {
                    toastr.success('Variable ""$' + variable.name + '"" updated successfully!');
                }
            },
            error: function(xhr) {
                var error = 'Failed to update variable.';
                if (xhr.responseJSON && xhr.responseJSON.error) {
                    error = xhr.responseJSON.error;
                }
                $('#editVariableError').removeClass('d-none').text(error);
            },
            complete: function() {
                $('#saveVariableBtn').prop('disabled', false).html('<i class=""fas fa-save""></i> Save Changes');
            }
        });
    }

    //");
            // Nothing is sent unless the user confirms. The name used in the prompt and toast
            // comes from the row's closure, not from the server response. Failures are reported
            // with a blocking alert, since this path has no inline error panel.
            WriteLiteral(@" Delete a variable
    function deleteVariable(id, name) {
        if (!confirm('Are you sure you want to delete the variable ""$' + name + '""?')) {
            return;
        }

        $.ajax({
            url: '/api/GlobalVariables/' + id,
            method: 'DELETE',
            success: function() {
                loadGlobalVariables();
                if (typeof toastr !== 'undefined') {
                    toastr.success('Variable ""$' + name + '"" deleted successfully!');
                }
            },
            error: function(xhr) {
                var error = 'Failed to delete variable.';
                if (xhr.responseJSON && xhr.responseJSON.error) {
                    error = xhr.responseJSON.error;
                }
                alert(error);
            }
        });
    }

    // Helper functions
    function showAddError(message) {
        $('#addVariableError').removeClass('d-none').text(message);
    }

    function hideAddError() {
        $('#addVariableError').addClass('d-none'");
            // The reset in resetAddForm uses the native DOM form's reset(), hence the [0].
            // formatNumber keeps up to six decimals and drops trailing zeros: 0.075 becomes
            // "0.075000", then 0.075, then "0.075", and 1/3 gives "0.333333". escapeHtml returns
            // '' for empty or null input and otherwise escapes by writing textContent and reading
            // innerHTML. getGlobalVariables returns the cache array itself, empty until a load
            // succeeds. refreshGlobalVariablesCache updates the cache without touching the table
            // and calls back only on success.
            WriteLiteral(@");
    }

    function resetAddForm() {
        $('#addGlobalVariableForm')[0].reset();
        hideAddError();
    }

    function formatNumber(value) {
        if (value === null || value === undefined) return '-';
        // Format with up to 6 decimal places, removing trailing zeros
        return parseFloat(value.toFixed(6)).toString();
    }

    function escapeHtml(text) {
        if (!text) return '';
        var div = document.createElement('div');
        div.textContent = text;
        return div.innerHTML;
    }

    // Get all global variables (for use by calculation modals)
    function getGlobalVariables() {
        return _globalVariablesCache;
    }

    // Refresh global variables cache
    function refreshGlobalVariablesCache(callback) {
        $.ajax({
            url: '/api/GlobalVariables',
            method: 'GET',
            success: function(variables) {
                _globalVariablesCache = variables;
                if (callback) callback(variables);
            }
        });
 ");
            // Polls every 100 ms for as long as jQuery or $.fn is missing, then waits for document
            // ready. It initialises only if the dialog element is actually in the page.
            WriteLiteral(@"   }

    // Initialize when jQuery is ready
    (function() {
        function tryInit() {
            if (typeof $ !== 'undefined' && typeof $.fn !== 'undefined') {
                $(document).ready(function() {
                    if ($('#globalVariablesModal').length > 0) {
                        initGlobalVariablesModal();
                    }
                });
            } else {
                setTimeout(tryInit, 100);
            }
        }
        tryInit();
    })();
</script>
");
        }
        #pragma warning restore 1998
        /// <summary>
        /// Properties marked RazorInject are filled by the view engine before ExecuteAsync runs;
        /// the default! initialisers only satisfy nullable analysis until then.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
