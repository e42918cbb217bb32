(() => {
    const host = window.babeHost;
    const hiding = host.style('readiness.css');
    let ready = false;
    window.babeSetLayoutReady = value => {
        ready = value === true;
        hiding.media = ready ? 'not all' : '';
        if (ready) host.post('babeLayoutReady');
    };
    host.register('reportLayoutReady', () => { if (ready) host.post('babeLayoutReady'); });
})();
