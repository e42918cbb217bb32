// Composed into every recipe, so it runs several times in one page: the first run makes the host object.
window.babeHost ??= (() => {
    const commands = new Map();
    return {
        register: (name, command) => commands.set(name, command),
        invoke: (name, args) => commands.get(name)?.(...args),
        style(file, parent) {
            const style = document.createElement('style');
            style.textContent = window.babeShared.styles[file];
            const target = parent ?? document.head ?? document.documentElement;
            if (target) target.append(style);
            else new MutationObserver((_, observer) => {
                if (!document.documentElement) return;
                observer.disconnect();
                document.documentElement.append(style);
            }).observe(document, { childList: true });
            return style;
        },
    };
})();
