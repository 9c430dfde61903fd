// Rosub licence page, loaded by the Jellyfin dashboard as __plugin/rosublicensejs.
const ro = () => /^(ro|)$/i.test((document.documentElement.lang || '').trim().slice(0, 2));
const t = (r, e) => (ro() ? r : e);
const v = (o, k) => (o == null ? undefined : o[k] !== undefined ? o[k] : o[k[0].toLowerCase() + k.slice(1)]);
const esc = s => String(s ?? '').replace(/[&<>"']/g, c => '&#' + c.charCodeAt(0) + ';');
const link = u => (/^https?:\/\//i.test(u) ? '<a href="' + esc(u) + '" target="_blank" rel="noopener">' + esc(u) + '</a>' : esc(u));

// [property, Romanian, English, d = date / b = yes-no / u = link]
const ROWS = [
    ['Mode', 'Mod', 'Mode'], ['AllowsFull', 'Toate funcțiile', 'All features', 'b'], ['Reason', 'Motiv', 'Reason'], ['Cause', 'Cauză', 'Cause'],
    ['KeyMasked', 'Cheie', 'Key'], ['Kind', 'Tip', 'Kind'], ['Status', 'Stare la emitent', 'Issuer status'], ['Products', 'Produse', 'Products'],
    ['ExpiresAt', 'Expiră', 'Expires', 'd'], ['GraceUntil', 'Grație până la', 'Grace until', 'd'], ['UpdatesUntil', 'Actualizări până la', 'Updates until', 'd'],
    ['LastCheckAt', 'Ultima verificare', 'Last check', 'd'], ['LastCheckOkAt', 'Ultima verificare reușită', 'Last successful check', 'd'],
    ['LastError', 'Ultima eroare', 'Last error'], ['LastAction', 'Ultima acțiune', 'Last action'], ['ActionError', 'Eroarea acțiunii', 'Action error'],
    ['ClaimPending', 'Revendicare în așteptare', 'Claim pending', 'b'], ['PluginVersion', 'Versiunea instalată', 'Installed version'],
    ['LatestVersion', 'Ultima versiune', 'Latest version'], ['UpdateAvailable', 'Actualizare disponibilă', 'Update available', 'b'],
    ['LatestDownloadAllowed', 'Descărcare permisă', 'Download allowed', 'b'], ['LatestReason', 'Despre versiune', 'About the version'],
    ['LockedRunning', 'Versiune blocată', 'Locked version'], ['RollbackVersion', 'Versiunea anterioară', 'Previous version'],
    ['RollbackAllowed', 'Revenire permisă', 'Rollback allowed', 'b'], ['AutoUpdate', 'Actualizare automată', 'Automatic update', 'b'],
    ['AutoSendLogs', 'Trimite jurnalele automat', 'Send logs automatically', 'b'], ['LastLogUploadAt', 'Ultima trimitere a jurnalelor', 'Last log upload', 'd'],
    ['ServerId', 'Server', 'Server'], ['CheckoutUrl', 'Plată', 'Checkout', 'u'], ['UpgradeUrl', 'Upgrade', 'Upgrade', 'u'],
    ['AccountUrl', 'Cont', 'Account', 'u'], ['PricingUrl', 'Prețuri', 'Pricing', 'u']
];

function show(x, kind) {
    if (kind === 'b') return x ? t('da', 'yes') : t('nu', 'no');
    if (kind === 'u') return link(x);
    if (kind === 'd') {
        try { return esc(new Date(x).toLocaleString(document.documentElement.lang || 'ro')); } catch { return esc(x); }
    }
    return esc(Array.isArray(x) ? x.join(', ') : x);
}

const api = (path, body) => ApiClient.ajax({
    type: body ? 'POST' : 'GET',
    url: ApiClient.getUrl('Rosub/License/' + path),
    data: body ? JSON.stringify(body) : undefined,
    contentType: 'application/json',
    dataType: 'json'
});

// The text of an error: the body of a failed response (plain text or JSON), else the exception's message.
async function errText(e) {
    if (e && typeof e.text === 'function') {
        let s = '';
        try { s = await e.text(); } catch { /* body already read */ }
        try { const j = JSON.parse(s); s = v(j, 'Message') || v(j, 'Detail') || v(j, 'Title') || s; } catch { /* plain text */ }
        return s || e.status + ' ' + (e.statusText || '');
    }
    return (e && e.message) || String(e);
}

export default function (view) {
    const $ = s => view.querySelector(s);

    if (!ro()) view.querySelectorAll('[data-en]').forEach(e => { e.textContent = e.dataset.en; });

    function fail(e) {
        Dashboard.hideLoadingMsg();
        return errText(e).then(m => Dashboard.alert(t('Eroare: ', 'Error: ') + m));
    }

    function render(s) {
        $('#rlStatus').innerHTML = '<table>' + ROWS
            .filter(([k]) => v(s, k) != null && v(s, k) !== '')
            .map(([k, r, e, kind]) => '<tr><td>' + t(r, e) + '</td><td>' + show(v(s, k), kind) + '</td></tr>').join('') + '</table>';
    }

    function run(path, body, done) {
        Dashboard.showLoadingMsg();
        return api(path, body).then(r => { Dashboard.hideLoadingMsg(); done(r); }).catch(fail);
    }

    const load = () => run('Status', null, render);

    // Status actions answer the licence state with LastAction and, when refused or failed, ActionError.
    function action(name, body) {
        return run(name, body || {}, s => {
            render(s);
            $('#rlOut').textContent = t('Rezultat: ', 'Result: ') + (v(s, 'LastAction') || v(s, 'Mode'))
                + (v(s, 'ActionError') ? ' — ' + v(s, 'ActionError') : '');
        });
    }

    // Trial and checkout answer a flow result: status, message, field errors and a payment link.
    function flow(name, form) {
        const body = Object.fromEntries(new FormData(form));
        body.Locale = ro() ? 'ro' : 'en';
        return run(name, body, r => {
            const errors = v(r, 'Errors') || {};
            $('#rlOut').innerHTML = esc(t('Rezultat: ', 'Result: ') + (v(r, 'Status') || ''))
                + (v(r, 'Message') ? '<br>' + esc(v(r, 'Message')) : '')
                + Object.keys(errors).map(f => '<br>' + esc(f + ': ' + [].concat(errors[f]).join(' '))).join('')
                + (v(r, 'CheckoutUrl') ? '<br>' + t('Plata: ', 'Payment: ') + link(v(r, 'CheckoutUrl')) : '');
            load();
        });
    }

    $('#rlBack').addEventListener('click', () => Dashboard.navigate('configurationpage?name=rosub'));
    view.querySelectorAll('button[data-a]').forEach(b => b.addEventListener('click', () => {
        const a = b.dataset.a;
        if ((a === 'Deactivate' || a === 'Forget') && !window.confirm(t('Sigur?', 'Are you sure?'))) return;
        action(a);
    }));
    $('#rlActivate').addEventListener('submit', e => { e.preventDefault(); action('Activate', { Key: $('#rlKey').value.trim() }); });
    $('#rlTrial').addEventListener('submit', e => { e.preventDefault(); flow('Trial', e.target); });
    $('#rlCheckout').addEventListener('submit', e => { e.preventDefault(); flow('Checkout', e.target); });

    view.addEventListener('viewshow', load);
}
