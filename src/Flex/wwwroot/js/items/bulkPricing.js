// Bulk pricing on the catalog page (Items/Index), for its two dialogs:
// - Bulk Edit Pricing (_BulkEditPricingModal): a cost and/or price for the selected catalog items
//   (checkboxes of class bulk-item-select, or every item matching the page's filter), optionally
//   pushed to their stock items: Items/GetFilteredItemIds, GetBulkEditPricingInfo, BulkUpdatePricing.
// - Bulk Pricing (_BulkPricingModal): tier groups, items sharing quantity breakpoints with a price
//   per item and tier, or a shared calculation per tier: BulkPricing/Data, Builders, BrowseItems,
//   SaveGroup, DeleteGroup.
(function () {
    'use strict';
    var byId = function (id) { return document.getElementById(id); };
    var show = function (el, on) { el.classList.toggle('d-none', !on); };
    var esc = function (v) { var d = document.createElement('div'); d.textContent = v == null ? '' : String(v); return d.innerHTML; };
    var money = function (v) { return v == null ? '—' : '$' + Number(v).toFixed(2); };

    // JSON in and out; a reply that isn't OK rejects with the server's message when it has one.
    function request(url, body) {
        var token = document.querySelector('input[name="__RequestVerificationToken"]');
        var options = body === undefined ? {} : {
            method: 'POST',
            headers: { 'Content-Type': 'application/json', 'RequestVerificationToken': token ? token.value : '' },
            body: JSON.stringify(body)
        };
        return fetch(url, options).then(function (r) {
            return r.json().catch(function () { return {}; }).then(function (data) {
                if (!r.ok) throw new Error(data.message || 'Request failed (' + r.status + ').');
                return data;
            });
        });
    }

    // ===== Selection =====
    var matchingIds = null; // every item matching the filter, once "Select all matching" ran

    function selectedItemIds() {
        if (matchingIds) return matchingIds;
        return Array.prototype.map.call(document.querySelectorAll('.bulk-item-select:checked'), function (cb) { return parseInt(cb.value, 10); });
    }

    document.addEventListener('change', function (e) {
        if (e.target.classList && e.target.classList.contains('bulk-item-select')) matchingIds = null;
    });

    // data-* of the element holding the page's filter: search, template-builder-id, show-unassigned.
    window.selectAllMatchingItems = function (filterEl) {
        var f = filterEl.dataset;
        return request('/Items/GetFilteredItemIds', {
            searchTerm: f.search || null,
            templateBuilderId: f.templateBuilderId ? parseInt(f.templateBuilderId, 10) : null,
            showUnassigned: f.showUnassigned === 'true'
        }).then(function (ids) {
            document.querySelectorAll('.bulk-item-select').forEach(function (cb) { cb.checked = ids.indexOf(parseInt(cb.value, 10)) >= 0; });
            matchingIds = ids;
            var count = byId('bulkSelectionCount');
            if (count) count.textContent = ids.length + ' item(s) selected';
        });
    };

    // ===== Bulk Edit Pricing =====
    var bulkIds = [], pricingInfo = null, pricingUpdated = false;

    window.openBulkEditPricingModal = function () {
        bulkIds = selectedItemIds();
        if (bulkIds.length === 0) { alert('Select at least one item first.'); return; }
        byId('bulkPricingSelectedCount').textContent = bulkIds.length;
        byId('bulkCostInput').value = '';
        byId('bulkPriceInput').value = '';
        byId('bulkPushToExistingCheckbox').checked = false;
        byId('bulkOverwriteCustomCheckbox').checked = false;
        show(byId('bulkPushCardBody'), false);
        show(byId('bulkOverwriteSection'), false);
        show(byId('bulkPricingValidation'), false);
        show(byId('bulkPricingResult'), false);
        byId('bulkUpdatePricingBtn').disabled = false;
        show(byId('bulkPricingLoading'), true);
        show(byId('bulkPricingForm'), false);
        bootstrap.Modal.getOrCreateInstance(byId('bulkEditPricingModal')).show();
        pricingInfo = null;
        request('/Items/GetBulkEditPricingInfo', { itemTemplateIds: bulkIds }).then(function (info) {
            pricingInfo = info;
            byId('bulkPricingSelectedCount').textContent = info.selectedItemCount;
            byId('bulkInventoryCount').textContent = info.totalInventoryItemCount;
            updateOverwriteCount();
        }).catch(function (err) {
            showValidation('Could not load pricing info: ' + err.message);
        }).finally(function () {
            show(byId('bulkPricingLoading'), false);
            show(byId('bulkPricingForm'), true);
        });
    };

    // Custom-priced stock items counted for the fields being changed (both while none is entered).
    function updateOverwriteCount() {
        if (!pricingInfo) return;
        var cost = byId('bulkCostInput').value.trim() !== '', price = byId('bulkPriceInput').value.trim() !== '';
        var count = Math.max(cost || !price ? pricingInfo.overwrittenCostCount : 0, price || !cost ? pricingInfo.overwrittenPriceCount : 0);
        byId('bulkOverwrittenCount').textContent = count;
        show(byId('bulkOverwriteSection'), count > 0);
    }

    // Called by both the push card's header and its checkbox; the checkbox stops its click from
    // reaching the header, so each click toggles once.
    window.toggleBulkPushOptions = function () {
        var body = byId('bulkPushCardBody');
        var open = body.classList.contains('d-none');
        show(body, open);
        byId('bulkPushToExistingCheckbox').checked = open;
    };

    function showValidation(message) {
        byId('bulkPricingValidation').textContent = message;
        show(byId('bulkPricingValidation'), true);
    }

    // Blank means no change (null); anything else must be a number of 0 or more (else undefined).
    function readAmount(id) {
        var raw = byId(id).value.trim();
        if (raw === '') return null;
        var n = Number(raw);
        return isNaN(n) || n < 0 ? undefined : n;
    }

    window.executeBulkPricingUpdate = function () {
        var cost = readAmount('bulkCostInput'), price = readAmount('bulkPriceInput');
        show(byId('bulkPricingResult'), false);
        if (cost === undefined || price === undefined) { showValidation('Cost and price must be numbers of 0 or more.'); return; }
        if (cost === null && price === null) { showValidation('Enter a cost or a price; a blank field is left unchanged.'); return; }
        show(byId('bulkPricingValidation'), false);
        var btn = byId('bulkUpdatePricingBtn');
        btn.disabled = true;
        request('/Items/BulkUpdatePricing', {
            itemTemplateIds: bulkIds,
            cost: cost,
            price: price,
            pushToExistingInventory: byId('bulkPushToExistingCheckbox').checked,
            overwriteCustomPricing: byId('bulkOverwriteCustomCheckbox').checked
        }).then(function (result) {
            pricingUpdated = true;
            showResult(true, result.message || ('Updated ' + result.updatedTemplateCount + ' item(s).'));
        }).catch(function (err) {
            showResult(false, err.message);
        }).finally(function () { btn.disabled = false; });
    };

    function showResult(ok, message) {
        var box = byId('bulkPricingResult');
        box.classList.remove('alert-success', 'alert-danger');
        box.classList.add(ok ? 'alert-success' : 'alert-danger');
        box.textContent = message;
        show(box, true);
    }

    // ===== Bulk Pricing: tier groups =====
    var groups = [], editing = null, calcTier = null, browseTimer = null;

    window.openBulkPricingModal = function () {
        editing = null;
        showMessage(null);
        renderEditor();
        bootstrap.Modal.getOrCreateInstance(byId('bulkPricingModal')).show();
        loadGroups();
        request('/BulkPricing/Builders').then(function (r) {
            var html = '<div class="bp-list-item" data-browse="">All items <span class="badge bg-secondary">' + r.totalCount + '</span></div>';
            r.builders.forEach(function (b) {
                html += '<div class="bp-list-item" data-browse="templateBuilderId=' + b.id + '"><span class="bp-item-name">' + esc(b.name) + '</span> <span class="badge bg-secondary">' + b.count + '</span></div>';
            });
            html += '<div class="bp-list-item" data-browse="unassigned=true">No template builder <span class="badge bg-secondary">' + r.unbuilderedCount + '</span></div>';
            byId('bpBuilderList').innerHTML = html;
        }).catch(function (err) { showMessage(false, err.message); });
    };

    function showMessage(ok, message) {
        show(byId('bpError'), ok === false);
        show(byId('bpSuccess'), ok === true);
        if (ok !== null) byId(ok ? 'bpSuccess' : 'bpError').textContent = message;
    }

    function loadGroups(selectId) {
        return request('/BulkPricing/Data').then(function (r) {
            groups = r.groups;
            var picked = groups.filter(function (g) { return g.id === selectId; })[0];
            if (picked) editGroup(picked); else renderGroupList();
        }).catch(function (err) { showMessage(false, err.message); });
    }

    function renderGroupList() {
        byId('bpGroupList').innerHTML = groups.length === 0 ? '<p class="text-muted small">No tier groups yet.</p>' : groups.map(function (g) {
            return '<div class="bp-list-item' + (editing && editing.id === g.id ? ' active' : '') + '" data-group-id="' + g.id + '"><span class="bp-item-name">' +
                esc(g.name) + '</span> <span class="badge bg-secondary">' + g.members.length + '</span></div>';
        }).join('');
    }

    function editGroup(g) {
        editing = {
            id: g.id, name: g.name, breakpoints: g.breakpoints.slice(), calcs: Object.assign({}, g.calcsByBreakpoint),
            members: g.members.map(function (m) { return { itemTemplateId: m.itemTemplateId, name: m.name, basePrice: m.basePrice, prices: m.prices.slice() }; })
        };
        renderEditor();
    }

    function newGroup() {
        editing = { id: null, name: '', breakpoints: [10], calcs: {}, members: [] };
        showMessage(null);
        renderEditor();
    }

    function renderEditor() {
        renderGroupList();
        show(byId('bpEditorEmpty'), !editing);
        show(byId('bpEditorContent'), !!editing);
        show(byId('bpSaveBtn'), !!editing);
        show(byId('bpDeleteBtn'), !!(editing && editing.id));
        byId('bpBrowseResults').classList.toggle('bp-below-editor', !!editing);
        byId('bpFooterHint').textContent = editing ? editing.members.length + ' item(s), ' + (editing.breakpoints.length + 1) + ' tiers' : '';
        if (!editing) { byId('bpEditorContent').innerHTML = ''; return; }
        var head = '<th>Item</th><th>Base (1+)</th>' + editing.breakpoints.map(function (bp, i) {
            var tier = String(i + 2);
            return '<th><input type="number" min="2" class="form-control form-control-sm bp-qty-input" data-bp="' + i + '" value="' + bp + '" aria-label="Tier ' + tier + ' quantity">+ ' +
                '<button type="button" class="bp-calc-btn' + (editing.calcs[tier] ? ' has-calc' : '') + '" data-calc-tier="' + tier + '" title="Tier ' + tier + ' calculation"><i class="fas fa-calculator"></i>calc</button>' +
                '<button type="button" class="btn btn-sm btn-link text-danger" data-remove-bp="' + i + '" title="Remove tier">×</button></th>';
        }).join('') + '<th><button type="button" class="btn btn-sm btn-outline-secondary" data-add-bp>+ Tier</button></th>';
        var rows = editing.members.map(function (m, mi) {
            return '<tr><td class="bp-name-cell">' + esc(m.name) + '</td><td>' + money(m.basePrice) + '</td>' + editing.breakpoints.map(function (bp, i) {
                var formula = editing.calcs[String(i + 2)];
                return formula
                    ? '<td class="bp-calc-cell" title="= ' + esc(formula) + '">' + money(m.prices[i]) + '</td>'
                    : '<td><input type="number" step="0.01" min="0" class="form-control form-control-sm bp-price-input" data-member="' + mi + '" data-bp="' + i + '" value="' + (m.prices[i] == null ? '' : m.prices[i]) + '"></td>';
            }).join('') + '<td><button type="button" class="btn btn-sm btn-link text-danger" data-remove-member="' + mi + '" title="Remove item">×</button></td></tr>';
        }).join('');
        byId('bpEditorContent').innerHTML =
            '<div class="mb-2"><label class="form-label small mb-1" for="bpGroupName">Group name</label>' +
            '<input type="text" class="form-control form-control-sm" id="bpGroupName" maxlength="200" value="' + esc(editing.name) + '"></div>' +
            '<table class="table table-sm bp-grid"><thead><tr>' + head + '</tr></thead><tbody>' +
            (rows || '<tr><td colspan="' + (editing.breakpoints.length + 3) + '" class="text-muted">Add items from the left panel.</td></tr>') + '</tbody></table>';
        markBrowseCards();
    }

    function markBrowseCards() {
        document.querySelectorAll('#bpBrowseResults .bp-card').forEach(function (card) {
            var id = parseInt(card.dataset.itemId, 10);
            card.classList.toggle('selected', !!editing && editing.members.some(function (m) { return m.itemTemplateId === id; }));
        });
    }

    var browseItems = [];
    function browse(query) {
        request('/BulkPricing/BrowseItems?' + query).then(function (r) {
            browseItems = r.items;
            var box = byId('bpBrowseResults');
            box.innerHTML = r.items.length === 0 ? '<p class="bp-empty">No items found.</p>' : '<div class="bp-cards">' + r.items.map(function (item) {
                return '<div class="bp-card" data-item-id="' + item.id + '"><div class="bp-card-name">' + esc(item.name) + '</div><div class="bp-card-price">' + money(item.basePrice) + '</div></div>';
            }).join('') + '</div>';
            show(box, true);
            markBrowseCards();
        }).catch(function (err) { showMessage(false, err.message); });
    }

    // A card adds its item to the group being edited (a new group when none is), or takes it out.
    function toggleMember(itemId) {
        if (!editing) newGroup();
        var at = editing.members.findIndex(function (m) { return m.itemTemplateId === itemId; });
        if (at >= 0) editing.members.splice(at, 1);
        else {
            var item = browseItems.filter(function (i) { return i.id === itemId; })[0];
            editing.members.push({ itemTemplateId: item.id, name: item.name, basePrice: item.basePrice, prices: editing.breakpoints.map(function () { return null; }) });
        }
        renderEditor();
    }

    function removeBreakpoint(index) {
        editing.breakpoints.splice(index, 1);
        editing.members.forEach(function (m) { m.prices.splice(index, 1); });
        // Tier numbers above the removed one move down by one.
        var calcs = {};
        Object.keys(editing.calcs).forEach(function (t) {
            var n = parseInt(t, 10);
            if (n < index + 2) calcs[t] = editing.calcs[t]; else if (n > index + 2) calcs[String(n - 1)] = editing.calcs[t];
        });
        editing.calcs = calcs;
        renderEditor();
    }

    function saveGroup() {
        var name = editing.name.trim();
        if (!name) { showMessage(false, 'Group name is required.'); byId('bpGroupName').focus(); return; }
        var btn = byId('bpSaveBtn');
        btn.disabled = true;
        request('/BulkPricing/SaveGroup', {
            id: editing.id, name: name, breakpoints: editing.breakpoints, calculations: editing.calcs,
            members: editing.members.map(function (m) {
                return { itemTemplateId: m.itemTemplateId, prices: m.prices.map(function (p, i) { return editing.calcs[String(i + 2)] ? null : p; }) };
            })
        }).then(function (r) {
            if (!r.success) { showMessage(false, r.message); return; }
            showMessage(true, 'Tier group "' + name + '" saved.');
            return loadGroups(r.groupId);
        }).catch(function (err) { showMessage(false, err.message); }).finally(function () { btn.disabled = false; });
    }

    function deleteGroup() {
        if (!confirm('Delete the tier group "' + editing.name + '"? Its items go back to their regular price.')) return;
        request('/BulkPricing/DeleteGroup', { id: editing.id }).then(function (r) {
            if (!r.success) { showMessage(false, r.message); return; }
            showMessage(true, 'Tier group deleted.');
            editing = null;
            renderEditor();
            loadGroups();
        }).catch(function (err) { showMessage(false, err.message); });
    }

    function openCalc(tier) {
        calcTier = tier;
        byId('bpCalcModalTitle').textContent = 'Tier ' + tier + ' calculation (' + editing.breakpoints[tier - 2] + '+)';
        byId('bpCalcInput').value = editing.calcs[tier] || '';
        show(byId('bpCalcError'), false);
        show(byId('bpCalcRemoveBtn'), !!editing.calcs[tier]);
        bootstrap.Modal.getOrCreateInstance(byId('bpCalcModal')).show();
    }

    function applyCalc(remove) {
        var formula = byId('bpCalcInput').value.trim();
        if (!remove) {
            var error = !formula ? 'Enter a calculation.' : formula.indexOf('{' + calcTier + '}') >= 0 ? "A calculation can't reference its own tier." : null;
            if (error) { byId('bpCalcError').textContent = error; show(byId('bpCalcError'), true); return; }
            editing.calcs[calcTier] = formula;
        } else {
            delete editing.calcs[calcTier];
        }
        bootstrap.Modal.getOrCreateInstance(byId('bpCalcModal')).hide();
        renderEditor();
    }

    document.addEventListener('DOMContentLoaded', function () {
        var modal = byId('bulkPricingModal');
        if (byId('bulkEditPricingModal')) {
            byId('bulkCostInput').addEventListener('input', updateOverwriteCount);
            byId('bulkPriceInput').addEventListener('input', updateOverwriteCount);
            byId('bulkEditPricingModal').addEventListener('hidden.bs.modal', function () { if (pricingUpdated) location.reload(); });
        }
        if (!modal) return;
        byId('bpNewGroupBtn').addEventListener('click', newGroup);
        byId('bpSaveBtn').addEventListener('click', saveGroup);
        byId('bpDeleteBtn').addEventListener('click', deleteGroup);
        byId('bpCalcApplyBtn').addEventListener('click', function () { applyCalc(false); });
        byId('bpCalcRemoveBtn').addEventListener('click', function () { applyCalc(true); });
        byId('bpBrowseSearch').addEventListener('input', function () {
            clearTimeout(browseTimer);
            var term = this.value.trim();
            browseTimer = setTimeout(function () { browse('term=' + encodeURIComponent(term)); }, 300);
        });
        byId('bpBuilderList').addEventListener('click', function (e) {
            var item = e.target.closest('[data-browse]');
            if (!item) return;
            byId('bpBuilderList').querySelectorAll('.bp-list-item').forEach(function (el) { el.classList.toggle('active', el === item); });
            browse(item.dataset.browse);
        });
        byId('bpGroupList').addEventListener('click', function (e) {
            var item = e.target.closest('[data-group-id]');
            if (!item) return;
            showMessage(null);
            editGroup(groups.filter(function (g) { return g.id === parseInt(item.dataset.groupId, 10); })[0]);
        });
        byId('bpBrowseResults').addEventListener('click', function (e) {
            var card = e.target.closest('.bp-card');
            if (card) toggleMember(parseInt(card.dataset.itemId, 10));
        });
        var editor = byId('bpEditorContent');
        editor.addEventListener('input', function (e) {
            var t = e.target, d = t.dataset;
            if (t.id === 'bpGroupName') editing.name = t.value;
            else if (t.classList.contains('bp-qty-input')) editing.breakpoints[d.bp] = parseInt(t.value, 10) || 0;
            else if (t.classList.contains('bp-price-input')) editing.members[d.member].prices[d.bp] = t.value.trim() === '' ? null : Number(t.value);
        });
        editor.addEventListener('click', function (e) {
            var b = e.target.closest('button');
            if (!b) return;
            if (b.dataset.calcTier) openCalc(parseInt(b.dataset.calcTier, 10));
            else if (b.dataset.removeBp !== undefined) removeBreakpoint(parseInt(b.dataset.removeBp, 10));
            else if (b.dataset.removeMember !== undefined) { editing.members.splice(parseInt(b.dataset.removeMember, 10), 1); renderEditor(); }
            else if (b.hasAttribute('data-add-bp')) {
                var last = editing.breakpoints[editing.breakpoints.length - 1];
                editing.breakpoints.push(last ? last * 2 : 10);
                editing.members.forEach(function (m) { m.prices.push(null); });
                renderEditor();
            }
        });
    });
})();
