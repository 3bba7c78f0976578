'use strict';
// The page talks to the launcher window only through WebView2's web messages: the CSP blocks
// every fetch, so all data arrives as a message and every action leaves as one.
const webview = window.chrome.webview;
const send = message => webview.postMessage(message);
const $ = id => document.getElementById(id);

const phases = { Manifest: 'Leyendo la lista de archivos', Checking: 'Revisando archivos', Downloading: 'Descargando', Done: 'Terminando' };
let resolutions = [];
let accountNames = [];
// The selection is kept by name, so moving or removing accounts doesn't change who plays.
let selectedName = null;

function element(tag, text, className) {
    const node = document.createElement(tag);
    node.textContent = text;
    if (className) {
        node.className = className;
    }
    return node;
}

function button(text, title, onClick) {
    const node = element('button', text);
    node.type = 'button';
    node.title = title;
    node.addEventListener('click', onClick);
    return node;
}

function megabytes(bytes) {
    return (bytes / 1048576).toFixed(1) + ' MB';
}

function showSettings(settings) {
    $('resolution').value = String(resolutions.findIndex(r => r.width === settings.width && r.height === settings.height));
}

const handlers = {
    init(m) {
        document.title = m.serverName;
        $('server-name').textContent = m.serverName;
        $('version').textContent = 'v' + m.version;
        $('links').replaceChildren(...m.links.map(label => button(label, label, () => send({ type: 'openLink', label }))));
        resolutions = m.resolutions;
        $('resolution').replaceChildren(...resolutions.map((r, i) => {
            const option = element('option', `${r.width} × ${r.height}`);
            option.value = String(i);
            return option;
        }));
        showSettings(m.settings);
    },

    settingsSaved(m) {
        showSettings(m.settings);
    },

    accounts(m) {
        accountNames = m.names;
        if (!accountNames.includes(selectedName)) {
            selectedName = null;
        }
        $('account-count').textContent = `(${accountNames.length} de ${m.max})`;
        $('accounts').replaceChildren(...accountNames.map(name => {
            const radio = document.createElement('input');
            radio.type = 'radio';
            radio.name = 'account';
            radio.checked = name === selectedName;
            radio.addEventListener('change', () => selectedName = name);
            const label = element('label', ' ' + name);
            label.prepend(radio);
            const item = element('li', '');
            item.append(label,
                button('▲', 'Subir', () => send({ type: 'moveAccount', name, offset: -1 })),
                button('▼', 'Bajar', () => send({ type: 'moveAccount', name, offset: 1 })),
                button('✕', 'Quitar', () => send({ type: 'removeAccount', name })));
            return item;
        }));
    },

    accountSaved(m) {
        const message = $('account-message');
        message.textContent = m.message;
        message.className = m.ok ? 'ok' : 'error';
        if (m.ok) {
            $('account-form').reset();
        }
    },

    update(m) {
        $('retry').hidden = m.state !== 'failed';
        $('play').disabled = m.state !== 'ready';
        if (m.state === 'working') {
            const file = m.currentFile ? ` ${m.currentFile}` : '';
            const bytes = m.totalBytes > 0 ? ` (${megabytes(m.completedBytes)} de ${megabytes(m.totalBytes)})` : '';
            $('update-text').textContent = `${phases[m.phase] ?? m.phase}${file}${bytes}`;
            $('update-progress').value = m.totalBytes > 0 ? m.completedBytes / m.totalBytes : 0;
        } else if (m.state === 'failed') {
            $('update-text').textContent = m.message;
        } else if (m.state === 'ready') {
            $('update-text').textContent = 'El juego está al día. ¡A jugar!';
            $('update-progress').value = 1;
        }
    },

    status(m) {
        $('status').textContent = m.online ? `En línea: ${m.players} jugadores` : 'Fuera de línea';
        $('status').className = m.online ? 'ok' : 'error';
    },

    news(m) {
        $('news-failed').hidden = !m.failed;
        $('news').replaceChildren(...m.items.map(n => {
            const item = element('li', '');
            item.append(element('h3', n.title), element('small', `${n.date} · ${n.tag}`), element('p', n.text));
            return item;
        }));
    },
};

webview.addEventListener('message', e => handlers[e.data?.type]?.(e.data));

$('account-form').addEventListener('submit', e => {
    e.preventDefault();
    send({ type: 'saveAccount', name: $('account-name').value, password: $('account-password').value });
});

$('settings-form').addEventListener('submit', e => {
    e.preventDefault();
    const resolution = resolutions[Number($('resolution').value)];
    if (resolution) {
        send({ type: 'saveSettings', settings: { width: resolution.width, height: resolution.height } });
    }
});

$('play').addEventListener('click', () => {
    const index = accountNames.indexOf(selectedName);
    send(index >= 0 ? { type: 'play', account: index } : { type: 'play' });
});

for (const type of ['minimize', 'close', 'retry', 'register']) {
    const messageType = { retry: 'retryUpdate', register: 'openRegister' }[type] ?? type;
    $(type).addEventListener('click', () => send({ type: messageType }));
}

// Pressing on the title area, but not on its buttons, lets the window be dragged.
$('titlebar').addEventListener('mousedown', e => {
    if (e.button === 0 && !e.target.closest('button')) {
        send({ type: 'drag' });
    }
});

send({ type: 'ready' });
