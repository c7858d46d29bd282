// The job page's merge and estimate-option dialogs (_JobModals). mergeTicketModal lists this customer's other tickets
// from /Jobs/GetMergeCandidates (those the merge refuses under "Can't merge yet", with the reason) and merges the chosen
// one into this job; newOptionModal calls saveNewOption() and moveChargesModal onMoveSourceChangedDetails() and
// moveSelectedChargesDetails(), posting to /Jobs/CreateOption and /Jobs/MoveOptionLines. The job id and the lines of
// each Move source come from the page's #jobOptionsAndMerge. A success reloads the page, which shows the outcome.
const jobOptionsPage = document.getElementById('jobOptionsAndMerge');

function postJobPageForm(url, data) {
    return fetch(url, {
        method: 'POST',
        headers: {
            'Content-Type': 'application/x-www-form-urlencoded',
            'RequestVerificationToken': document.querySelector('input[name="__RequestVerificationToken"]')?.value || ''
        },
        body: data
    })
    .then(r => r.json())
    .then(result => {
        if (result.success) location.reload();
        else alert('Error: ' + (result.message || 'The request failed.'));
    })
    .catch(() => alert('The request failed.'));
}

function saveNewOption() {
    postJobPageForm('/Jobs/CreateOption', new URLSearchParams({
        jobId: document.getElementById('newOptionJobId').value,
        name: document.getElementById('newOptionName').value.trim(),
        description: document.getElementById('newOptionDescription').value.trim(),
        isRecommended: document.getElementById('newOptionIsRecommended').checked
    }));
}

// Fills the three lists with the chosen source's lines as checkboxes; Move To offers every place but the source.
function onMoveSourceChangedDetails() {
    const from = document.getElementById('moveFromSourceSelect').value;
    const to = document.getElementById('moveToOptionSelectDetails');
    const lines = JSON.parse(jobOptionsPage.dataset.moveSources)[from] || { materials: [], labor: [], charges: [] };
    to.disabled = !from;
    Array.from(to.options).forEach(o => { o.disabled = o.value !== '' && o.value === from; });
    if (to.value === from) to.value = '';
    [['moveMaterialsListDetails', 'materialIds', lines.materials], ['moveLaborListDetails', 'laborIds', lines.labor],
     ['moveChargesListDetails', 'chargeIds', lines.charges]].forEach(([listId, name, rows]) => {
        const list = document.getElementById(listId);
        list.replaceChildren(...rows.map(row => {
            const label = document.createElement('label');
            label.className = 'list-group-item';
            const box = document.createElement('input');
            Object.assign(box, { type: 'checkbox', className: 'form-check-input me-2', name: name, value: row.id });
            label.append(box, row.name);
            return label;
        }));
        list.parentElement.style.display = rows.length ? '' : 'none';
    });
    const any = lines.materials.length + lines.labor.length + lines.charges.length > 0;
    document.getElementById('selectSourcePromptDetails').style.display = from ? 'none' : '';
    document.getElementById('moveChargesContentDetails').style.display = from && any ? '' : 'none';
    document.getElementById('noChargesToMoveDetails').style.display = from && !any ? '' : 'none';
    updateMoveButtonDetails();
}

function updateMoveButtonDetails() {
    document.getElementById('moveSelectedChargesBtnDetails').disabled = !document.getElementById('moveToOptionSelectDetails').value
        || !document.querySelector('#moveChargesContentDetails input:checked');
}

function moveSelectedChargesDetails() {
    const data = new URLSearchParams({
        jobId: document.getElementById('moveChargesJobId').value,
        from: document.getElementById('moveFromSourceSelect').value,
        to: document.getElementById('moveToOptionSelectDetails').value
    });
    document.querySelectorAll('#moveChargesContentDetails input:checked').forEach(box => data.append(box.name, box.value));
    postJobPageForm('/Jobs/MoveOptionLines', data);
}

document.getElementById('moveChargesModal')?.addEventListener('change', e => {
    if (e.target.id !== 'moveFromSourceSelect') updateMoveButtonDetails();
});

// Merge: each opening loads the candidates afresh.
(function () {
    const modal = document.getElementById('mergeTicketModal');
    if (!modal || !jobOptionsPage) return;
    const el = id => document.getElementById(id);
    const show = (id, on) => { el(id).style.display = on ? '' : 'none'; };
    const money = n => '$' + n.toLocaleString('en-US', { minimumFractionDigits: 2, maximumFractionDigits: 2 });
    let candidates = [];

    modal.addEventListener('show.bs.modal', () => {
        ['mergeTicketEmpty', 'mergeTicketPicker', 'mergeSourceSummary', 'mergeBlockedList'].forEach(id => show(id, false));
        show('mergeTicketLoading', true);
        el('mergeTicketConfirmBtn').disabled = true;
        fetch('/Jobs/GetMergeCandidates?jobId=' + jobOptionsPage.dataset.jobId)
            .then(r => r.json())
            .then(list => {
                candidates = list;
                const open = list.filter(c => !c.blockReason), blocked = list.filter(c => c.blockReason);
                const placeholder = new Option('-- Choose a ticket --', '');
                el('mergeSourceSelect').replaceChildren(placeholder,
                    ...open.map(c => new Option(c.jobNumber + (c.description ? ' — ' + c.description : '') + ' (' + c.status + ')', c.jobId)));
                el('mergeBlockedRows').replaceChildren(...blocked.map(c => {
                    const row = document.createElement('div');
                    row.className = 'small';
                    row.textContent = c.jobNumber + ': ' + c.blockReason;
                    return row;
                }));
                show('mergeTicketLoading', false);
                show('mergeTicketPicker', open.length > 0);
                show('mergeTicketEmpty', open.length === 0);
                show('mergeBlockedList', blocked.length > 0);
            })
            .catch(() => { el('mergeTicketLoading').textContent = 'The tickets could not be loaded.'; });
    });

    el('mergeSourceSelect').addEventListener('change', () => {
        const c = candidates.find(x => String(x.jobId) === el('mergeSourceSelect').value);
        el('mergeTicketConfirmBtn').disabled = !c;
        show('mergeSourceSummary', !!c);
        if (c) el('mergeSourceSummary').textContent = c.materialCount + ' material, ' + c.laborCount + ' labor, ' + c.chargeCount
            + ' charge line(s), total ' + money(c.totalPrice) + (c.downPaymentAmount > 0 ? ', down payment ' + money(c.downPaymentAmount) : '');
    });

    el('mergeTicketConfirmBtn').addEventListener('click', () => {
        el('mergeTicketConfirmBtn').disabled = true;
        postJobPageForm('/Jobs/MergeTicket', new URLSearchParams({ jobId: jobOptionsPage.dataset.jobId, sourceJobId: el('mergeSourceSelect').value }))
            .finally(() => { el('mergeTicketConfirmBtn').disabled = false; });
    });
})();
