// Posts each <form data-json> as a JSON body (the purchase-order shipment and redistribution
// actions read [FromBody]) and shows the reply in the form's <output>. A field name such as
// "Items[0].ItemId" becomes a nested value; number inputs and selects marked data-num are sent as numbers.
document.querySelectorAll('form[data-json]').forEach(function (form) {
    form.addEventListener('submit', async function (event) {
        event.preventDefault();
        var body = {};
        new FormData(form).forEach(function (value, name) {
            if (name === '__RequestVerificationToken' || value === '') return;
            var field = form.elements[name];
            if (field && (field.type === 'number' || (field.dataset && field.dataset.num !== undefined))) value = Number(value);
            var path = name.replace(/\]/g, '').split(/[.\[]/), target = body;
            for (var i = 0; i < path.length - 1; i++) {
                var next = /^\d+$/.test(path[i + 1]) ? [] : {};
                target = target[path[i]] = target[path[i]] || next;
            }
            target[path[path.length - 1]] = value;
        });
        if (Array.isArray(body.Items)) body.Items = body.Items.filter(function (x) { return x; });
        var token = form.querySelector('[name=__RequestVerificationToken]');
        var response = await fetch(form.action, {
            method: 'POST',
            headers: { 'Content-Type': 'application/json', 'RequestVerificationToken': token ? token.value : '' },
            body: JSON.stringify(body)
        });
        form.querySelector('output').textContent = await response.text();
    });
});

// Posts each <form data-json-reply> with its fields as they are (form-encoded, antiforgery token included) to an
// action that answers JSON, and shows the reply's message (or error) in the form's <output>. After a success the page
// goes to the reply's redirectUrl, or to the attribute's address with {name} taken from the reply (such as
// "/Items/Details/{newTemplateId}"), or reloads; the message is shown again at the top of the page it lands on.
document.querySelectorAll('form[data-json-reply]').forEach(function (form) {
    form.addEventListener('submit', async function (event) {
        event.preventDefault();
        var response = await fetch(form.action, {
            method: 'POST',
            headers: { 'Content-Type': 'application/x-www-form-urlencoded' },
            body: new URLSearchParams(new FormData(form)).toString()
        });
        if (response.redirected) { location.href = response.url; return; }
        var reply = (response.headers.get('Content-Type') || '').indexOf('json') >= 0 ? await response.json() : {};
        var success = response.ok && reply.success !== false && reply.ok !== false;
        var message = reply.message || reply.error || (success ? 'Done.' : response.status + ' ' + response.statusText);
        (form.querySelector('output') || form.appendChild(document.createElement('output'))).textContent = message;
        if (!success) return;
        sessionStorage.setItem('jsonReply', message);
        var next = reply.redirectUrl || form.dataset.jsonReply.replace(/\{(\w+)\}/g, function (_, name) { return reply[name]; });
        if (next) location.href = next; else location.reload();
    });
});
if (sessionStorage.getItem('jsonReply')) {
    let shown = document.createElement('p');
    shown.setAttribute('role', 'status');
    shown.textContent = sessionStorage.getItem('jsonReply');
    sessionStorage.removeItem('jsonReply');
    document.querySelector('main').prepend(shown);
}
