(() => {
    const host = window.babeHost;
    const videos = () => document.querySelectorAll('video');
    const element = document.createElement('div');
    element.id = 'babe-controls';
    const root = element.attachShadow({ mode: 'open' });
    host.style('controls.css', root);
    const bar = document.createElement('div');
    bar.setAttribute('role', 'toolbar');
    const control = (label, glyph, action) => {
        const button = document.createElement('button');
        button.title = label;
        button.setAttribute('aria-label', label);
        button.textContent = glyph;
        button.addEventListener('click', action);
        bar.append(button);
        return button;
    };
    let expanded = false;
    const expand = control('Expand', '⤢', () => host.post('babeExpand', !expanded));
    control('Full Screen', '⛶', () => host.post('babeFullscreen'));
    control('Unmute', '🔊', () => {
        for (const video of videos()) video.muted = false;
        host.post('babeUnmute');
    });
    const swap = control('Swap', '⇄', () => host.post('babeSwap'));
    control('Recordings', '⏺', () => host.post('babeRecordings'));
    control('Unfollow', '♡', () => host.post('babeConfirmUnfollow', location.href));
    control('Close', '✕', () => host.post('babeClose'));
    root.append(bar);
    document.body.append(element);

    host.register('setExpanded', (value, multiple) => {
        expanded = value === true;
        const label = expanded ? 'Collapse' : 'Expand';
        expand.title = label;
        expand.setAttribute('aria-label', label);
        expand.setAttribute('aria-pressed', expanded);
        expand.textContent = expanded ? '⤡' : '⤢';
        swap.hidden = !multiple;
    });
    host.register('muteAudio', () => { for (const video of videos()) video.muted = true; });
    host.register('confirmUnfollow', () => document.querySelector('[data-testid="unfollow-button"]')?.click());
    let scale = 1, x = 0, y = 0;
    host.register('magnify', (delta, pointX, pointY) => {
        const next = Math.min(8, Math.max(1, scale * (1 + delta)));
        x = next === 1 ? 0 : pointX - (pointX - x) * next / scale;
        y = next === 1 ? 0 : pointY - (pointY - y) * next / scale;
        scale = next;
        for (const video of videos()) {
            video.style.transformOrigin = '0 0';
            video.style.transform = `translate(${x}px, ${y}px) scale(${scale})`;
        }
    });
    window.babeSetLayoutReady(true);
})();
