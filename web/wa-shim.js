// Relay between the host (chrome.webview) and the WhatsApp agent of wa-page.js: host messages in,
// {t, json} out, json being a string.
(() => {
  const w = window.chrome && window.chrome.webview, a = window.__pnxAgent;
  if (!w || !a || a.relayed) return;
  a.relayed = true;
  const post = (t, v) => w.postMessage({ t, json: JSON.stringify(v) });
  a.listen(post);
  w.addEventListener('message', e => {
    const m = e.data || {};
    if (m.type === 'state?') {
      const s = a.state();
      if (s) post('state', s);
    } else if (m.type === 'command' && m.cmd) {
      a.run(m.cmd).then(r => post('result', r));
    }
  });
})();
