// Opens a stand-in page of the site with the page scripts injected as WebPane injects them.
const fs = require('node:fs');
const path = require('node:path');
const { JSDOM } = require('jsdom');

const sharedWeb = path.join(__dirname, '../../src/Babe/SharedWeb');
const read = name => fs.readFileSync(path.join(sharedWeb, name), 'utf8');
const manifest = read('manifest.json');

// As SharedWeb.Compose.
function compose(name) {
    const recipe = JSON.parse(manifest).recipes[name];
    const styles = Object.fromEntries(recipe.styles.map(file => [file, read(file)]));
    return `window.babeShared ||= {config:${manifest},styles:{}};\n` +
        `Object.assign(window.babeShared.styles,${JSON.stringify(styles)});\n${read('bridge.js')}\n${recipe.scripts.map(read).join('\n')}`;
}

// As WebPane: the start recipes and the host's setup at document creation, the end recipe on DOMContentLoaded.
function open(stub, url, role) {
    const posted = [];
    let loaded;
    const ready = new Promise(resolve => { loaded = resolve; });
    const { window } = new JSDOM(fs.readFileSync(path.join(__dirname, '../../stubs', stub), 'utf8'), {
        url, runScripts: 'dangerously',
        beforeParse(window) {
            window.chrome = { webview: { postMessage: message => posted.push(JSON.parse(JSON.stringify(message))) } };
            window.eval(compose('readinessStart') + (role === 'performer' ? `\n${compose('performerStart')}` : '') +
                '\nwindow.__babeWindowsToken = crypto.randomUUID();\nwindow.babeHost.post = (type, payload = null) =>' +
                ' window.chrome.webview.postMessage({version: 1, type, payload, documentToken: window.__babeWindowsToken});');
            const end = compose(role === 'list' ? 'listEnd' : 'performerEnd');
            window.document.addEventListener('DOMContentLoaded', () => { window.eval(end); loaded(); }, { once: true });
        },
    });
    const invoke = (name, ...args) => window.eval(`window.babeHost?.invoke(${JSON.stringify(name)},${JSON.stringify(args)})`);
    return ready.then(() => ({ window, posted, invoke, types: () => posted.map(message => message.type) }));
}

module.exports = { open };
