const test = require('node:test');
const assert = require('node:assert/strict');
const { open } = require('./page');

const list = () => open('followed-cams.html', 'https://chaturbate.com/followed-cams/?page=2', 'list');
const performer = () => open('performer.html', 'https://chaturbate.com/alice_a/', 'performer');
const shadow = window => window.document.querySelector('body > div:last-of-type').shadowRoot;

test.describe('list', () => {
    test('a slot click posts openPerformer with the performer URL and slot', async () => {
        const page = await list();
        page.invoke('setGridLayout', 2, 2);
        const row = [...shadow(page.window).querySelectorAll('nav li')].find(li => li.textContent.startsWith('bob_b'));
        row.querySelectorAll('.slots button')[3].click();
        const message = page.posted.at(-1);
        assert.deepEqual({ ...message, documentToken: undefined },
            { version: 1, type: 'openPerformer', payload: { url: 'https://chaturbate.com/bob_b/', slot: 3 }, documentToken: undefined });
        assert.equal(message.documentToken, page.window.__babeWindowsToken);
    });

    test('setGridLayout(3, 2) gives every row six slot buttons', async () => {
        const page = await list();
        page.invoke('setGridLayout', 3, 2);
        const rows = shadow(page.window).querySelectorAll('nav[aria-label="Performers"] li');
        assert.equal(rows.length, 2);
        for (const row of rows) assert.equal(row.querySelectorAll('.slots button').length, 6);
    });

    test('the page links post openListPage with the page URL', async () => {
        const page = await list();
        const buttons = [...shadow(page.window).querySelectorAll('.pages button')];
        assert.deepEqual(buttons.map(button => button.textContent), ['Previous', 'Next']);
        buttons[1].click();
        assert.deepEqual(page.posted.at(-1).payload, 'https://chaturbate.com/followed-cams/?page=3');
        assert.equal(page.posted.at(-1).type, 'openListPage');
    });

    test('performers the site adds later get rows, each once', async () => {
        const page = await list();
        const cards = page.window.document.querySelector('ul.list');
        cards.insertAdjacentHTML('beforeend', '<li class="room_list_room"><a href="/carol_c/" data-room="carol_c"><img src="x.jpg"></a></li>' +
            '<li class="room_list_room"><a href="https://other.example/dave/"></a></li>');
        await new Promise(resolve => setTimeout(resolve));
        const names = [...shadow(page.window).querySelectorAll('nav li span')].map(span => span.textContent);
        assert.deepEqual(names, ['alice_a', 'bob_b', 'carol_c']);
    });
});

test.describe('readiness', () => {
    test('babeLayoutReady is posted once the layout is ready, and again on reportLayoutReady', async () => {
        const page = await list();
        assert.deepEqual(page.types(), ['babeLayoutReady']);
        assert.equal(page.posted[0].payload, null);
        page.invoke('reportLayoutReady');
        assert.deepEqual(page.types(), ['babeLayoutReady', 'babeLayoutReady']);
    });

    test('a page that is not ready stays hidden and reports nothing', async () => {
        const page = await list();
        page.window.babeSetLayoutReady(false);
        page.invoke('reportLayoutReady');
        assert.equal(page.posted.length, 1);
        const hiding = [...page.window.document.querySelectorAll('style')].find(style => style.textContent.includes('opacity: 0'));
        assert.equal(hiding.media, '');
    });
});

test.describe('performer', () => {
    test('each control posts its message', async () => {
        const page = await performer();
        const expected = {
            'Expand': ['babeExpand', true], 'Full Screen': ['babeFullscreen', null], 'Unmute': ['babeUnmute', null],
            'Swap': ['babeSwap', null], 'Recordings': ['babeRecordings', null],
            'Unfollow': ['babeConfirmUnfollow', 'https://chaturbate.com/alice_a/'], 'Close': ['babeClose', null],
        };
        for (const [label, [type, payload]] of Object.entries(expected)) {
            shadow(page.window).querySelector(`button[aria-label="${label}"]`).click();
            assert.deepEqual([page.posted.at(-1).type, page.posted.at(-1).payload], [type, payload], label);
        }
        assert.equal(page.window.document.querySelector('video').muted, false);
    });

    test('setExpanded shows the state and offers swap only with several panes', async () => {
        const page = await performer();
        page.invoke('setExpanded', true, false);
        const expand = shadow(page.window).querySelector('button[aria-pressed]');
        assert.equal(expand.getAttribute('aria-label'), 'Collapse');
        assert.equal(shadow(page.window).querySelector('button[title="Swap"]').hidden, true);
        expand.click();
        assert.deepEqual([page.posted.at(-1).type, page.posted.at(-1).payload], ['babeExpand', false]);
        page.invoke('setExpanded', false, true);
        assert.equal(expand.getAttribute('aria-label'), 'Expand');
        assert.equal(shadow(page.window).querySelector('button[title="Swap"]').hidden, false);
    });

    test('muteAudio mutes the video and confirmUnfollow unfollows on the site', async () => {
        const page = await performer();
        const video = page.window.document.querySelector('video');
        video.muted = false;
        page.invoke('muteAudio');
        assert.equal(video.muted, true);
        page.invoke('confirmUnfollow');
        assert.equal(page.window.document.querySelector('#VideoPanel + button').dataset.testid, 'follow-button');
    });

    test('magnify zooms the video around the point and back', async () => {
        const page = await performer();
        const video = page.window.document.querySelector('video');
        page.invoke('magnify', 1, 100, 50);
        assert.equal(video.style.transform, 'translate(-100px, -50px) scale(2)');
        page.invoke('magnify', 0.5, 0, 0);
        assert.equal(video.style.transform, 'translate(-150px, -75px) scale(3)');
        page.invoke('magnify', -0.9, 10, 10);
        assert.equal(video.style.transform, 'translate(0px, 0px) scale(1)');
    });
});
