// The Viewer's browser side: keyboard reading, shortcuts, repaint after the host window is restored,
// and the probes of the self-test. The document scrolls inside the content element .mdr-content.
window.torlaRex = (() => {
    let dotNetReference = null;
    let registered = false;
    let repaints = 0;

    const content = () => document.querySelector('.mdr-content');
    const lineStep = element => 3 * 1.6 * parseFloat(getComputedStyle(element).fontSize);
    const pageStep = element => Math.max(element.clientHeight - lineStep(element), lineStep(element));
    const scrollTo = top => () => { const element = content(); element.scrollTop = top(element); };
    const callDotNet = method => () => dotNetReference?.invokeMethodAsync(method);

    // Returns what a key does, or null when the reader does not handle it.
    function actionFor(key, withControl) {
        const name = key.length === 1 ? key.toLowerCase() : key;
        const actions = withControl
            ? {
                x: callDotNet('ExportToWordShortcutAsync'),
                i: callDotNet('ToggleTableOfContentsShortcutAsync'),
                PageUp: scrollTo(() => 0),
                PageDown: scrollTo(element => element.scrollHeight),
            }
            : {
                ArrowUp: scrollTo(element => element.scrollTop - lineStep(element)),
                ArrowDown: scrollTo(element => element.scrollTop + lineStep(element)),
                PageUp: scrollTo(element => element.scrollTop - pageStep(element)),
                PageDown: scrollTo(element => element.scrollTop + pageStep(element)),
                Home: scrollTo(() => 0),
                End: scrollTo(element => element.scrollHeight),
                F1: callDotNet('ShowShortcutsAsync'),
            };
        return Object.hasOwn(actions, name) ? actions[name] : null;
    }

    function onKeyDown(event) {
        const action = event.target.closest?.('input, textarea, select') ? null : actionFor(event.key, event.ctrlKey);
        if (action) {
            event.preventDefault();
            action();
        }
    }

    function pressKey(key, withControl) {
        document.dispatchEvent(new KeyboardEvent('keydown', { key, ctrlKey: withControl, bubbles: true, cancelable: true }));
        return content().scrollTop;
    }

    return {
        registerShortcuts(reference) {
            dotNetReference = reference;
            if (!registered) {
                document.addEventListener('keydown', onKeyDown);
                registered = true;
            }
        },
        areShortcutsRegistered: () => registered,
        // Changes the layer of the document for one frame, so the browser paints it anew.
        forceRepaint() {
            const element = content() ?? document.body;
            element.style.transform = 'translateZ(0)';
            requestAnimationFrame(() => {
                element.style.transform = '';
                requestAnimationFrame(() => repaints++);
            });
        },
        repaintCount: () => repaints,
        countElements: selector => document.querySelectorAll(selector).length,
        isContentScrollable: () => content().scrollHeight > content().clientHeight,
        resetScroll() {
            content().scrollTop = 0;
        },
        pressKey,
        probeHandled: (key, withControl) => actionFor(key, withControl) !== null,
        probeInstantPageDown() {
            const before = content().scrollTop;
            return pressKey('PageDown', false) > before;
        },
    };
})();
