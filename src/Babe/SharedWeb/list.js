(() => {
    const host = window.babeHost;
    const performerPath = /^\/[A-Za-z0-9_]+\/?$/;
    const element = document.createElement('div');
    const root = element.attachShadow({ mode: 'open' });
    host.style('list.css', root);
    const nav = document.createElement('nav');
    nav.setAttribute('aria-label', 'Performers');
    const rows = document.createElement('ul');
    const pages = document.createElement('div');
    pages.className = 'pages';
    nav.append(rows, pages);
    root.append(nav);
    document.body.append(element);
    let columns = 1, gridRows = 1;
    const seen = new Set();

    function setSlots(row) {
        const group = row.querySelector('.slots');
        group.style.gridTemplateColumns = `repeat(${columns}, 1fr)`;
        group.replaceChildren(...Array.from({ length: columns * gridRows }, (_, slot) => {
            const button = document.createElement('button');
            button.textContent = slot + 1;
            button.setAttribute('aria-label', `Open ${row.dataset.name} in pane ${slot + 1}`);
            button.addEventListener('click', () => host.post('openPerformer', { url: row.dataset.url, slot }));
            return button;
        }));
    }

    function scan() {
        for (const card of document.querySelectorAll('li.room_list_room')) {
            const link = card.querySelector('a[href]');
            if (!link) continue;
            const url = new URL(link.getAttribute('href'), location.href);
            if (url.origin !== location.origin || !performerPath.test(url.pathname) || seen.has(url.href)) continue;
            seen.add(url.href);
            const row = document.createElement('li');
            row.dataset.url = url.href;
            row.dataset.name = link.dataset.room ?? url.pathname.replaceAll('/', '');
            const picture = document.createElement('img');
            picture.src = card.querySelector('img')?.src ?? '';
            picture.alt = '';
            const name = document.createElement('span');
            name.textContent = row.dataset.name;
            const group = document.createElement('div');
            group.className = 'slots';
            group.setAttribute('role', 'group');
            row.append(picture, name, group);
            setSlots(row);
            rows.append(row);
        }
    }

    for (const [selector, text] of [['.paging a.prev', 'Previous'], ['.paging a.next', 'Next']]) {
        const link = document.querySelector(selector);
        if (!link?.getAttribute('href')) continue;
        const button = document.createElement('button');
        button.textContent = text;
        button.addEventListener('click', () => host.post('openListPage', link.href));
        pages.append(button);
    }

    host.register('setGridLayout', (newColumns, newRows) => {
        columns = newColumns;
        gridRows = newRows;
        rows.querySelectorAll('li').forEach(setSlots);
    });
    // The site loads more cards as its page scrolls; the list scrolls instead, so it scrolls the page near its end.
    nav.addEventListener('scroll', () => {
        if (nav.scrollTop + 2 * nav.clientHeight >= nav.scrollHeight) window.scrollTo(0, document.documentElement.scrollHeight);
    }, { passive: true });
    new MutationObserver(scan).observe(document.body, { childList: true, subtree: true });
    scan();
    window.babeSetLayoutReady(true);
})();
