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
