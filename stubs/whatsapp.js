// Stand-in for WhatsApp Web (https://web.whatsapp.com) and its picture host (pps.whatsapp.net).
// Its page defines window.WPP with the WA-JS members that web/wa-page.js calls, so that
// the real wppconnect-wa.js cannot replace it, working against this script's state.
// Usage: node stubs/whatsapp.js HTTPS_PORT CONTROL_PORT; Chromium: --ignore-certificate-errors
// --host-resolver-rules="MAP web.whatsapp.com 127.0.0.1:HTTPS_PORT, MAP pps.whatsapp.net 127.0.0.1:HTTPS_PORT"
// Control (HTTP, JSON): POST /link {number}, POST /unlink, POST /incoming {from, name, text,
// image?:{mime, base64}}, POST /avatar {contact, mime, base64}, GET /sent -> [{id, to, text}].
'use strict';
const fs = require('fs'), os = require('os'), path = require('path'), http = require('http'), https = require('https');
const { execFileSync } = require('child_process'), crypto = require('crypto');

const [httpsPort, controlPort] = process.argv.slice(2).map(Number);
if (!httpsPort || !controlPort) { console.error('uso: node stubs/whatsapp.js HTTPS_PORT CONTROL_PORT'); process.exit(2); }

let number = null, seq = 0;
const msgs = [], files = new Map(), avatars = new Map(), sent = [];
const jid = s => (s = String(s == null ? '' : s)).includes('@') ? s : s.replace(/\D/g, '') + '@c.us';
const hex = () => crypto.randomBytes(10).toString('hex').toUpperCase();
const now = () => Math.floor(Date.now() / 1000);

const reply = (res, status, body, type) => {
  res.writeHead(status, { 'Content-Type': type || 'application/json; charset=utf-8', 'Cache-Control': 'no-store' });
  res.end(type ? body : JSON.stringify(body));
};
const readJson = req => new Promise((ok, no) => {
  let s = '';
  req.setEncoding('utf8');
  req.on('data', d => s += d).on('error', no).on('end', () => { try { ok(s ? JSON.parse(s) : {}); } catch (e) { no(e); } });
});

const PAGE = `<!doctype html><html lang="pt-BR"><meta charset="utf-8"><title>WhatsApp</title>
<style>body{font:15px sans-serif;background:#111b21;color:#e9edef;padding:16px}#st,.in,.out{border-radius:8px;padding:10px;margin:6px 0;max-width:520px;background:#202c33}
#st{border:2px solid #00a884}.qr{width:150px;padding:60px 0;text-align:center;border:2px dashed}.out{background:#005c4b;margin-left:80px}img{display:block;max-width:200px}small{color:#8696a0}</style>
<h2>WhatsApp Web (simulado)</h2><div id="st">Carregando…</div><h3>Mensagens</h3><div id="log"></div>
<script>(() => {
const L = {}, emit = (n, a) => (L[n] || []).forEach(f => { try { f(a); } catch (e) { console.error(e); } });
let num = null, seq = -1;
const j = async (u, o) => { const r = await fetch(u, o), d = await r.json(); if (!r.ok) throw new Error(d.error); return d; };
const code = () => num ? null : { type: 'multidevice', ref: 'simulado', fullCode: 'simulado' };
const media = id => '/m/' + encodeURIComponent(id);
const WPP = {
  isReady: true,
  ev: { on: (n, f) => (L[n] = L[n] || []).push(f) },
  conn: {
    isAuthenticated: () => !!num,
    getMyUserId: () => num ? { user: num } : undefined,
    getAuthCode: async () => code()
  },
  chat: {
    sendTextMessage: async (to, text) => ({ id: (await j('/api/send', { method: 'POST', body: JSON.stringify({ to, text }) })).id }),
    downloadMedia: async id => { const r = await fetch(media(id)); if (!r.ok) throw new Error('mídia não encontrada'); return r.blob(); }
  },
  contact: { getProfilePictureUrl: async c => (await j('/api/avatar?c=' + encodeURIComponent(c))).url }
};
Object.defineProperty(window, 'WPP', { get: () => WPP, set() {} });

const st = document.getElementById('st'), log = document.getElementById('log');
const status = () => st.innerHTML = num ? 'Conectado como +' + num :
  'Para usar o WhatsApp no computador, leia o QR code com o celular (Aparelhos conectados).<div class="qr">QR code</div>';
const show = m => {
  const d = document.createElement('div'), s = document.createElement('small');
  d.className = m.dir;
  s.textContent = (m.dir == 'in' ? 'Recebida de ' + (m.name ? m.name + ' ' : '') + m.from : 'Enviada para ' + m.to) +
    ' às ' + new Date(m.time * 1000).toLocaleTimeString('pt-BR');
  d.append(s, document.createElement('br'), m.text);
  if (m.image) { const i = new Image(); i.src = media(m.id); d.append(i); }
  log.append(d);
};
const poll = async () => {
  try {
    const d = await j('/api/poll?after=' + Math.max(seq, 0));
    if (d.number !== num || seq < 0) {
      const was = num;
      num = d.number; status();
      if (!num != !was) { emit('conn.auth_code_change', code()); emit(num ? 'conn.authenticated' : 'conn.logout'); }
    }
    for (const m of d.msgs) {
      show(m);
      // Messages already there when the page opened are history, not new.
      if (seq >= 0 && m.dir == 'in') emit('chat.new_message', {
        id: { _serialized: m.id, fromMe: false }, from: { _serialized: m.from },
        notifyName: m.name, type: m.image ? 'image' : 'chat', body: m.image ? '' : m.text,
        caption: m.image ? m.text : undefined, mimetype: m.image && m.image.mime, t: m.time
      });
    }
    seq = d.seq;
  } catch (e) { console.warn(e); }
  setTimeout(poll, 1000);
};
poll();
})();</script></html>`;

// Files: received images under /m/<message id>, profile pictures under /v/… (pps.whatsapp.net).
async function page(req, res) {
  const u = new URL(req.url, 'https://web.whatsapp.com'), r = req.method + ' ' + u.pathname;
  const file = files.get(decodeURIComponent(u.pathname));
  if (req.method === 'GET' && file) return reply(res, 200, file.buf, file.mime);
  if (r === 'GET /') return reply(res, 200, PAGE, 'text/html; charset=utf-8');
  if (r === 'GET /api/poll') {
    const after = Number(u.searchParams.get('after')) || 0;
    return reply(res, 200, { number, seq, msgs: msgs.filter(m => m.seq > after) });
  }
  if (r === 'GET /api/avatar') {
    const a = avatars.get(jid(u.searchParams.get('c')));
    return reply(res, 200, { url: a ? 'https://pps.whatsapp.net' + a + '?oh=simulado' : null });
  }
  if (r !== 'POST /api/send') return reply(res, 404, { error: 'não encontrado' });
  const b = await readJson(req);
  if (!number) return reply(res, 409, { error: 'WhatsApp não conectado' });
  if (!/^\d{8,15}@c\.us$|^\d+@lid$/.test(b.to || '')) return reply(res, 400, { error: 'número inválido: ' + b.to });
  if (typeof b.text !== 'string' || !b.text) return reply(res, 400, { error: 'mensagem vazia' });
  const m = { seq: ++seq, dir: 'out', id: 'true_' + b.to + '_3EB0' + hex(), to: b.to, text: b.text, time: now() };
  msgs.push(m); sent.push({ id: m.id, to: m.to, text: m.text });
  reply(res, 200, { id: m.id });
}

async function control(req, res) {
  const r = req.method + ' ' + new URL(req.url, 'http://x').pathname;
  const b = req.method === 'POST' ? await readJson(req) : {};
  if (r === 'GET /sent') return reply(res, 200, sent);
  if (r === 'POST /link') {
    number = String(b.number || '').replace(/\D/g, '') || null;
    if (!number) return reply(res, 400, { error: 'number' });
  } else if (r === 'POST /unlink') {
    number = null;
  } else if (r === 'POST /incoming') {
    if (!b.from || typeof b.text !== 'string') return reply(res, 400, { error: 'from, text' });
    const from = jid(b.from);
    const m = { seq: ++seq, dir: 'in', id: 'false_' + from + '_3A' + hex(), from, name: b.name || '', text: b.text, time: now() };
    if (b.image) {
      m.image = { mime: b.image.mime || 'image/jpeg' };
      files.set('/m/' + m.id, { mime: m.image.mime, buf: Buffer.from(b.image.base64 || '', 'base64') });
    }
    msgs.push(m);
  } else if (r === 'POST /avatar') {
    if (!b.contact || !b.base64) return reply(res, 400, { error: 'contact, mime, base64' });
    const key = '/v/t61.24694-24/' + hex() + '_n.jpg';
    files.set(key, { mime: b.mime || 'image/jpeg', buf: Buffer.from(b.base64, 'base64') });
    avatars.set(jid(b.contact), key);
  } else return reply(res, 404, { error: 'não encontrado' });
  reply(res, 200, { ok: true });
}

const guard = f => (req, res) => f(req, res).catch(e => reply(res, 400, { error: String(e.message || e) }));

// A fresh self-signed certificate for both host names, made in a temp folder and removed again.
const dir = fs.mkdtempSync(path.join(os.tmpdir(), 'wa-stub-')), f = n => path.join(dir, n);
execFileSync('openssl', ['req', '-x509', '-newkey', 'ec', '-pkeyopt', 'ec_paramgen_curve:prime256v1', '-nodes', '-keyout', f('k'),
  '-out', f('c'), '-days', '30', '-subj', '/CN=web.whatsapp.com', '-addext', 'subjectAltName=DNS:web.whatsapp.com,DNS:pps.whatsapp.net'], { stdio: 'ignore' });
const tls = { key: fs.readFileSync(f('k')), cert: fs.readFileSync(f('c')) };
fs.rmSync(dir, { recursive: true, force: true });

https.createServer(tls, guard(page)).listen(httpsPort, '127.0.0.1', () =>
  http.createServer(guard(control)).listen(controlPort, '127.0.0.1', () =>
    console.log(`whatsapp stand-in: https://127.0.0.1:${httpsPort} (web.whatsapp.com, pps.whatsapp.net), controle http://127.0.0.1:${controlPort}`)));
