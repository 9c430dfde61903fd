// Rosub settings page, loaded by the Jellyfin dashboard as __plugin/rosubjs.
const ID = '0fdaaf9c-95a4-432f-9eac-803b2b368b5c';
const SECRETS = ['ApiKey', 'OpenSubtitlesApiKey', 'OpenSubtitlesPassword'];

// Romanian unless the dashboard's language is another one, as L.cs does.
const ro = () => /^(ro|)$/i.test((document.documentElement.lang || '').trim().slice(0, 2));
const t = (r, e) => (ro() ? r : e);
// Reads a property whether it came PascalCase (plugin configuration) or camelCase (Rosub/*).
const v = (o, k) => (o == null ? undefined : o[k] !== undefined ? o[k] : o[k[0].toLowerCase() + k.slice(1)]);
const esc = s => String(s ?? '').replace(/[&<>"']/g, c => '&#' + c.charCodeAt(0) + ';');
const when = d => {
    if (!d) return '—';
    try { return new Date(d).toLocaleString(document.documentElement.lang || 'ro'); } catch { return String(d); }
};
const table = (rows, head) => '<table>' + (head ? '<tr><th>' + head.join('</th><th>') + '</th></tr>' : '')
    + rows.map(r => '<tr><td>' + r.join('</td><td>') + '</td></tr>').join('') + '</table>';

const api = (type, path, params) => ApiClient.ajax({
    type,
    url: ApiClient.getUrl(path, type === 'GET' ? params : undefined),
    data: type === 'POST' ? JSON.stringify(params || {}) : undefined,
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

function fail(e) {
    Dashboard.hideLoadingMsg();
    return errText(e).then(m => Dashboard.alert(t('Eroare: ', 'Error: ') + m));
}

export default function (view) {
    const $ = s => view.querySelector(s);
    let config = {};
    let missing = '—';

    if (!ro()) view.querySelectorAll('[data-en]').forEach(e => { e.textContent = e.dataset.en; });

    function addLang(code, on) {
        const row = document.createElement('div');
        row.className = 'rsLang';
        row.innerHTML = '<input is="emby-input" type="text" class="rsCode" maxlength="8">'
            + '<label class="emby-checkbox-label"><input is="emby-checkbox" type="checkbox" class="rsOn"><span>' + t('activă', 'enabled') + '</span></label>'
            + '<button is="emby-button" type="button" class="raised rsDel"><span>' + t('Elimină', 'Remove') + '</span></button>';
        row.querySelector('.rsCode').value = code || '';
        row.querySelector('.rsOn').checked = on !== false;
        row.querySelector('.rsDel').addEventListener('click', () => row.remove());
        $('#Languages').appendChild(row);
    }

    function fill(c) {
        config = c || {};
        view.querySelectorAll('[data-k]').forEach(el => {
            const x = v(config, el.id);
            if (el.type === 'checkbox') {
                el.checked = !!x;
            } else if (el.id === 'LibraryIds') {
                el.value = (x || []).join(', ');
            } else {
                if (el.tagName === 'SELECT' && x && ![...el.options].some(o => o.value === x)) el.add(new Option(x, x));
                el.value = x ?? '';
            }
        });
        const stored = (v(config, 'SecretsSet') || '').split(',').map(s => s.trim());
        SECRETS.forEach(k => {
            const has = stored.includes(k);
            $('#' + k).value = '';
            $('#' + k).placeholder = has ? t('salvată — gol o păstrează', 'stored — blank keeps it') : '';
            $('#' + k + 'Clear').checked = false;
            $('#' + k + 'Clear').disabled = !has;
        });
        $('#Languages').innerHTML = '';
        (v(config, 'Languages') || []).forEach(l => addLang(v(l, 'Code'), v(l, 'Enabled')));
    }

    function load() {
        Dashboard.showLoadingMsg();
        return ApiClient.getPluginConfiguration(ID).then(fill).then(() => Dashboard.hideLoadingMsg()).catch(fail);
    }

    // Writes a property in the case the configuration already uses (PascalCase when new).
    function put(k, x) {
        const c = k[0].toLowerCase() + k.slice(1);
        config[k in config || !(c in config) ? k : c] = x;
    }

    function save(e) {
        e.preventDefault();
        Dashboard.showLoadingMsg();
        view.querySelectorAll('[data-k]').forEach(el => {
            let x = el.value;
            if (el.type === 'checkbox') x = el.checked;
            else if (el.type === 'number') x = isNaN(parseInt(x, 10)) ? v(config, el.id) : parseInt(x, 10);
            else if (el.id === 'LibraryIds') x = x.split(',').map(s => s.trim()).filter(Boolean);
            put(el.id, x);
        });
        SECRETS.forEach(k => put(k, $('#' + k).value.trim()));
        put('SecretsClear', SECRETS.filter(k => $('#' + k + 'Clear').checked).join(','));
        put('Languages', [...view.querySelectorAll('.rsLang')]
            .map(r => ({ Code: r.querySelector('.rsCode').value.trim(), Enabled: r.querySelector('.rsOn').checked }))
            .filter(l => l.Code));
        ApiClient.updatePluginConfiguration(ID, config)
            .then(r => { Dashboard.processPluginConfigurationUpdateResult(r); return load().then(status); })
            .catch(fail);
        return false;
    }

    function showStatus(s, m) {
        const f = (o, str) => str.replace(/\{(@?)(\w+)\}/g, (_, d, k) => (d ? when(v(o, k)) : esc(v(o, k) ?? '—')));
        const p = v(s, 'BackfillProgress');
        $('#rsStatus').innerHTML = table([
            [t('Cheia subs.ro', 'subs.ro key'), v(s, 'ApiKeySet') ? t('salvată', 'stored') : t('lipsește', 'missing')],
            [t('Cereri azi', 'Requests today'), f(s, '{RequestsToday} / {DailyBudget}, ' + t('rezervă pentru noi', 'kept for new') + ' {ReserveForNew}')],
            [t('Limita subs.ro', 'subs.ro limit'), v(s, 'ServerQuota') ? f(v(s, 'ServerQuota'), '{Remaining} / {Total} ' + t('rămase', 'left') + ' ({Type}, ') + f(s, '{@ServerQuotaAt})') : '—'],
            [t('Pauză până la', 'Paused until'), when(v(s, 'RateLimitedUntil'))],
            [t('Amânate / prioritare', 'Deferred / priority'), f(s, '{Pending} / {PriorityWaiting}')],
            [t('Motor', 'Engine'), (v(s, 'Running') ? t('lucrează', 'working') : t('liber', 'idle')) + (p != null ? '; ' + t('căutare în bibliotecă', 'library search') + ' ' + Math.round(p) + '%' : '')],
            [t('Ultima căutare în bibliotecă', 'Last library search'), f(s, '{@LastBackfill} ') + esc(v(s, 'LastBackfillSummary'))],
            [t('Subtitrări', 'Subtitles'), f(s, t('{Downloaded} descărcate din {Tracked}; provizorii {Provisional}, verificate {Verified}, de îmbunătățit {Upgradable}',
                '{Downloaded} downloaded of {Tracked}; provisional {Provisional}, verified {Verified}, upgradable {Upgradable}'))],
            ['OpenSubtitles', !v(s, 'OpenSubtitlesEnabled') ? t('oprit', 'off') : f(s, t('{OsDownloadsToday} / {OsBudget} azi; rămase {OsRemaining} până la {@OsResetAt}',
                '{OsDownloadsToday} / {OsBudget} today; {OsRemaining} left until {@OsResetAt}'))],
            [t('Fără subtitrare', 'Without subtitles'), typeof m === 'string' ? esc(m) : f(m, t('{Movies} filme, {Episodes} episoade ({@ComputedAt})', '{Movies} movies, {Episodes} episodes ({@ComputedAt})'))]
        ]);
    }

    function status() {
        return Promise.all([api('GET', 'Rosub/Status'), api('GET', 'Rosub/Missing').catch(errText)])
            .then(([s, m]) => showStatus(s, missing = m))
            .catch(fail);
    }

    function journal() {
        return api('GET', 'Rosub/Journal', { Limit: 200 })
            .then(list => {
                $('#rsJournal').innerHTML = table((list || []).map(j => [when(v(j, 'When')), esc(v(j, 'Kind')), esc(v(j, 'Name')), esc(v(j, 'Message'))]),
                    [t('Când', 'When'), t('Tip', 'Kind'), t('Element', 'Item'), t('Mesaj', 'Message')]);
            })
            .catch(fail);
    }

    function items() {
        return api('GET', 'Rosub/Items', { Status: $('#rsItemStatus').value, Limit: 500 })
            .then(list => {
                $('#rsItems').innerHTML = table((list || []).map(i => [esc(v(i, 'Name')), esc(v(i, 'Kind')), esc(v(i, 'Language')), esc(v(i, 'Status')),
                    v(i, 'Attempts'), when(v(i, 'LastAttempt')), when(v(i, 'NextAttempt')), esc(v(i, 'Detail') || v(i, 'DownloadMessage')),
                    '<button is="emby-button" type="button" class="raised" data-id="' + esc(v(i, 'InternalId')) + '"><span>' + t('Reîncearcă', 'Retry') + '</span></button>']),
                [t('Nume', 'Name'), t('Tip', 'Kind'), t('Limba', 'Language'), t('Stare', 'Status'), t('Încercări', 'Attempts'),
                    t('Ultima', 'Last'), t('Următoarea', 'Next'), t('Detalii', 'Details'), '']);
            })
            .catch(fail);
    }

    // Runs a POST action and shows its result in the given element.
    function act(path, out, body, show) {
        Dashboard.showLoadingMsg();
        $(out).textContent = '';
        return api('POST', path, body)
            .then(r => { Dashboard.hideLoadingMsg(); $(out).textContent = show(r); })
            .catch(fail);
    }

    $('#rsForm').addEventListener('submit', save);
    $('#rsLangAdd').addEventListener('click', () => addLang('', true));
    $('#rsLicense').addEventListener('click', () => Dashboard.navigate('configurationpage?name=rosublicense'));
    $('#rsRefresh').addEventListener('click', status);
    $('#rsJournalLoad').addEventListener('click', journal);
    $('#rsItemStatus').addEventListener('change', items);
    $('#rsTestKey').addEventListener('click', () => act('Rosub/TestKey', '#rsKeyOut', { ApiKey: $('#ApiKey').value.trim() },
        q => t('Cheia e valabilă: ', 'The key is valid: ') + v(q, 'Remaining') + ' / ' + v(q, 'Total') + ' ' + t('rămase', 'left')
            + ', ' + t('folosite', 'used') + ' ' + v(q, 'Used') + ' (' + (v(q, 'Type') || '') + ')'));
    $('#rsRun').addEventListener('click', () => act('Rosub/Run', '#rsOut', null,
        s => { showStatus(s, missing); return t('Căutarea în bibliotecă a pornit.', 'The library search has started.'); }));
    $('#rsPending').addEventListener('click', () => act('Rosub/ProcessPending', '#rsOut', null,
        s => { showStatus(s, missing); return t('Elementele amânate se procesează.', 'The deferred items are being processed.'); }));
    $('#rsItems').addEventListener('click', e => {
        const b = e.target.closest('button[data-id]');
        if (b) {
            act('Rosub/Retry/' + encodeURIComponent(b.dataset.id), '#rsOut', null,
                i => v(i, 'Name') + ': ' + v(i, 'Status') + (v(i, 'Detail') ? ' — ' + v(i, 'Detail') : '')).then(items);
        }
    });

    view.addEventListener('viewshow', () => {
        load();
        status();
        journal();
        items();
    });
}
