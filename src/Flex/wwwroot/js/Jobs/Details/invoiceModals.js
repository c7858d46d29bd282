// Invoice dialogs: the shared email-invoice dialog (_EmailInvoiceModal). A button carrying
// data-email-invoice-id (with data-invoice-number, data-email and data-draft="true" for a draft)
// fills the dialog for that invoice and opens it; the form posts to Invoices/SendInvoiceModal and
// the page reloads once the email is sent. Pages without the dialog are left alone.
export function initializeInvoiceModals() {
    const modalEl = document.getElementById('emailInvoiceModal');
    const form = document.getElementById('emailInvoiceForm');
    if (!modalEl || !form) return;
    const field = id => document.getElementById('eim-' + id);
    let originalEmail = '';

    document.querySelectorAll('[data-email-invoice-id]').forEach(btn => {
        btn.addEventListener('click', () => {
            const draft = btn.dataset.draft === 'true';
            originalEmail = btn.dataset.email || '';
            field('invoiceId').value = btn.dataset.emailInvoiceId;
            field('invoiceNumber').textContent = btn.dataset.invoiceNumber || '';
            field('emailAddress').value = originalEmail;
            field('finalizeFirst').value = draft ? 'true' : 'false';
            field('draftWarning').classList.toggle('d-none', !draft);
            field('updateEmailWrapper').classList.add('d-none');
            field('updateCustomerEmail').checked = false;
            field('error').classList.add('d-none');
            bootstrap.Modal.getOrCreateInstance(modalEl).show();
        });
    });

    // Offer to save the address on the customer only when it differs from the one on file.
    field('emailAddress').addEventListener('input', () => {
        const entered = field('emailAddress').value.trim().toLowerCase();
        field('updateEmailWrapper').classList.toggle('d-none', !originalEmail || entered === originalEmail.toLowerCase());
    });

    form.addEventListener('submit', async e => {
        e.preventDefault();
        const submit = field('submitBtn');
        submit.disabled = true;
        try {
            // The dialog's form carries no antiforgery token of its own: the page's goes in the header.
            const token = document.querySelector('input[name="__RequestVerificationToken"]');
            const response = await fetch('/Invoices/SendInvoiceModal', {
                method: 'POST', body: new FormData(form), headers: { RequestVerificationToken: token ? token.value : '' }
            });
            const result = await response.json();
            if (result.success) { location.reload(); return; }
            field('error').textContent = result.message || 'The invoice could not be sent.';
        } catch {
            field('error').textContent = 'An error occurred while sending the invoice.';
        }
        field('error').classList.remove('d-none');
        submit.disabled = false;
    });
}
