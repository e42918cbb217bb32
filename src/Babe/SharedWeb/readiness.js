(() => {
    const host = window.babeHost;
    const hiding = host.style('readiness.css');
    let ready = false;
    const report = () => { if (ready) host.post('babeLayoutReady'); };
    window.babeSetLayoutReady = value => {
        ready = value === true;
        hiding.media = ready ? 'not all' : '';
        report();
    };
    host.register('reportLayoutReady', report);
})();
