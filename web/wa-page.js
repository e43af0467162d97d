// Agent on WA-JS (window.WPP, from wppconnect-wa.js): reports the WhatsApp state, carries out the
// host's commands and gathers new incoming messages. wa-shim.js relays it to the host.
(() => {
  if (window.__pnxAgent) return;
  const W = () => window.WPP;
  let ready = false, code = null, last = '', lastAt = 0, batch = [], timer = 0, out = () => {};

  // "5511987654321" or "+55 11 98765-4321" becomes "5511987654321@c.us"; full ids pass unchanged.
  const jid = s => (s = String(s == null ? '' : s)).includes('@') ? s : s.replace(/\D/g, '') + '@c.us';

  const state = () => {
    if (!ready) return null;
    const on = W().conn.isAuthenticated(), me = on && W().conn.getMyUserId();
    return { waState: on ? 'connected' : code ? 'qr' : 'loading', number: me && me.user ? '+' + me.user : null };
  };

  // Sends the state when it changed, and every 50 s anyway (MainForm reloads after 4 silent minutes).
  const tick = () => {
    const s = state();
    if (!s) return;
    const k = JSON.stringify(s);
    if (k === last && Date.now() - lastAt < 50000) return;
    last = k; lastAt = Date.now();
    out('state', s);
  };

  const b64 = blob => new Promise((ok, no) => {
    const r = new FileReader();
    r.onload = () => ok(String(r.result).replace(/^[^,]*,/, ''));
    r.onerror = () => no(r.error);
    r.readAsDataURL(blob);
  });

  const onMessage = async m => {
    try {
      const from = m.from && m.from._serialized;
      // Own messages, groups, status, broadcasts and channels are left out; only text and images.
      if (m.id.fromMe || !/@(c\.us|lid)$/.test(from || '') || (m.type !== 'chat' && m.type !== 'image')) return;
      const e = {
        type: 'message', id: m.id._serialized, from, name: m.notifyName || '',
        text: (m.type === 'image' ? m.caption : m.body) || '', time: m.t
      };
      if (m.type === 'image') {
        try {
          const blob = await W().chat.downloadMedia(e.id);
          e.image = { mime: blob.type || m.mimetype || 'image/jpeg', base64: await b64(blob) };
        } catch (x) { console.warn('pelnenex: imagem', x); }
      }
      batch.push(e);
      // Messages arriving within a second go out together.
      if (!timer) timer = setTimeout(() => { timer = 0; out('events', batch.splice(0)); }, 1000);
    } catch (x) { console.warn('pelnenex: mensagem', x); }
  };

  const run = async c => {
    const id = c && c.id;
    try {
      if (!ready) throw new Error('o WhatsApp Web ainda está carregando');
      let data;
      if (c.type === 'send') {
        data = (await W().chat.sendTextMessage(jid(c.to), c.text)).id;
      } else if (c.type === 'avatar') {
        const url = await W().contact.getProfilePictureUrl(jid(c.contact), true);
        data = url ? { url } : null;
      } else throw new Error('comando desconhecido: ' + c.type);
      return { id, ok: true, data };
    } catch (x) {
      return { id, ok: false, error: String((x && x.message) || x) };
    }
  };

  const start = () => {
    ready = true;
    const ev = W().ev;
    ev.on('conn.auth_code_change', c => { code = c; tick(); });
    ev.on('conn.authenticated', tick);
    ev.on('conn.logout', tick);
    ev.on('chat.new_message', onMessage);
    W().conn.getAuthCode().then(c => { code = c; tick(); }, () => tick());
    setInterval(tick, 5000);
  };

  // Nothing is reported before WA-JS is ready, so MainForm can tell a page that never gets there.
  const wait = () => W() && W().isReady ? start() : setTimeout(wait, 1000);
  wait();

  window.__pnxAgent = {
    state, run,
    listen(fn) { out = fn; last = ''; tick(); }
  };
})();
