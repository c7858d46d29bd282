// The people picker of the job page's Schedule and Assign dialogs (Views/Jobs/Details/_JobModals):
// FlexAssignmentPicker.mount(el, { url, jobId, name }) fetches GET /Jobs/GetAssignmentPicker?jobId=…
// and writes one checkbox per active user into el, posted under name as "userId" or "userId|groupId"
// (the person's primary schedule group), the job's current assignees ticked.
var FlexAssignmentPicker = {
    mount: function (el, options) {
        var url = options.url + (options.jobId ? (options.url.indexOf('?') < 0 ? '?' : '&') + 'jobId=' + encodeURIComponent(options.jobId) : '');
        return fetch(url, { credentials: 'same-origin', headers: { 'Accept': 'application/json' } })
            .then(function (r) { if (!r.ok) throw new Error('status ' + r.status); return r.json(); })
            .then(function (data) {
                var selected = (data.selected || []).map(function (token) { return String(token).split('|')[0]; });
                el.innerHTML = '';
                (data.users || []).forEach(function (user) {
                    var label = document.createElement('label');
                    label.className = 'fap-person';
                    var box = document.createElement('input');
                    box.type = 'checkbox';
                    box.name = options.name || 'assignees';
                    box.value = user.groupId ? user.id + '|' + user.groupId : user.id;
                    box.checked = selected.indexOf(user.id) >= 0;
                    label.appendChild(box);
                    label.appendChild(document.createTextNode(' ' + user.name));
                    el.appendChild(label);
                });
                if (!el.children.length) el.textContent = 'No active people.';
            });
    }
};
