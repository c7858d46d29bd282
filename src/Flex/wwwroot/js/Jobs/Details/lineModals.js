// The job page's Remove Line and Line Note dialogs (deleteLineConfirmModal, lineNoteModal in _JobModals).
// confirmDeleteLine(type, id, name) is what the line rows call; a [data-line-note] button opens the note.
// Each dialog posts its form on the page (removeLineForm, lineNoteForm) and the job page comes back with its message.
(function () {
    function submit(formId, fields) {
        var form = document.getElementById(formId);
        Object.keys(fields).forEach(function (name) { form.elements[name].value = fields[name]; });
        form.submit();
    }
    function show(id) { bootstrap.Modal.getOrCreateInstance(document.getElementById(id)).show(); }

    var removing = null, noting = null;
    window.confirmDeleteLine = function (lineType, lineId, name) {
        removing = { lineType: lineType, lineId: lineId };
        document.getElementById('deleteLineConfirmBody').textContent = 'Remove ' + name + ' from this job?';
        show('deleteLineConfirmModal');
    };
    document.getElementById('deleteLineConfirmBtn').addEventListener('click', function () {
        if (removing) submit('removeLineForm', removing);
    });

    document.addEventListener('click', function (e) {
        var button = e.target.closest('[data-line-note]');
        if (!button) return;
        noting = { lineType: button.getAttribute('data-line-note'), lineId: button.getAttribute('data-line-id') };
        document.getElementById('lineNoteTitle').textContent = 'Note: ' + (button.getAttribute('data-line-name') || 'line');
        document.getElementById('lineNoteText').value = button.getAttribute('data-note') || '';
        show('lineNoteModal');
    });
    document.getElementById('lineNoteSaveBtn').addEventListener('click', function () {
        if (noting) submit('lineNoteForm', Object.assign({ note: document.getElementById('lineNoteText').value }, noting));
    });
})();
