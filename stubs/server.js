// Stand-in for the Pelnenex server: the bridge API the program's Bridge calls (/api/v1/bridge/...) and the
// store's web panel (/app), for one store. Plus a control API (/control/...) for tests and people.
// Usage: node stubs/server.js PORT TOKEN "STORE NAME" [EVENTS_LIMIT_BYTES]
'use strict';
const http = require('http');
const [port, token, store, lim] = process.argv.slice(2);
if (!store) {
  console.error('uso: node stubs/server.js PORTA TOKEN "NOME DA LOJA" [LIMITE_DOS_EVENTOS_EM_BYTES]');
  process.exit(2);
}
const limit = +lim || 5e6;
let active = true, seq = 0;
const queue = [], waiters = [], got = { hellos: [], results: [], events: [] };

// A new command goes to the oldest waiting poll; a change of `active` answers them all.
const wake = all => (all ? waiters.slice() : waiters.slice(0, 1)).forEach(w => w());

function poll(res, reply, wait) {
  let timer;
  const done = () => {
    clearTimeout(timer);
    if (waiters.includes(answer)) waiters.splice(waiters.indexOf(answer), 1);
  };
  const answer = () => { done(); reply(200, { active, commands: queue.splice(0) }); };
  if (queue.length || !wait) return answer();
  timer = setTimeout(answer, wait * 1000);
  waiters.push(answer);
  res.on('close', done);
}

function list(b, name) {
  if (!Array.isArray(b[name])) throw 'Falta a lista "' + name + '"';
  got[name].push(...b[name]);
  return { ok: true };
}

const post = {
  '/api/v1/bridge/hello': b => (got.hellos.push(b),
    { active, store, message: active ? null : 'O WhatsApp desta loja está rodando no servidor.' }),
  '/api/v1/bridge/results': b => list(b, 'results'),
  '/api/v1/bridge/events': b => list(b, 'events'),
  '/control/commands': b => {
    const id = 'cmd-' + ++seq;
    queue.push({ ...b, id });
    wake(false);
    return { id };
  },
  '/control/active': b => {
    if (typeof b.active !== 'boolean') throw 'Informe "active": true ou false';
    if (b.active !== active) { active = b.active; wake(true); }
    return { active };
  }
};

const page = () => `<!doctype html><html lang="pt-BR"><meta charset="utf-8"><title>Painel · Pelnenex</title>
<style>body{color-scheme:dark;background:#17191d;color:#e6e6e6;font:15px sans-serif;margin:0 auto;padding:20px 32px;max-width:640px}
a{color:#8ab4f8;margin-right:18px}button{background:#2f6fd6;color:#fff;border:0;border-radius:6px;padding:9px 16px;font:inherit;margin-right:8px}
code{display:block;background:#24272d;padding:8px;word-break:break-all}.m{color:#9aa0a6}label{display:block;margin:8px 0}</style>
<nav><a href="#/">Início</a><a href="#/config">Configuração</a></nav><h1 id="store"></h1>
<section id="home"><h2>Este computador</h2>
<p id="desk" class="m">Abra esta página pela aba Painel do programa Pelnenex para conectar o computador da loja.</p>
<p id="btns" hidden><button id="pair">Conectar este computador</button><button id="wa">Abrir o WhatsApp</button></p>
<p id="out"></p><h2>Código da loja</h2><p class="m">Ou copie este código e cole na tela Início do programa:</p><code id="tok"></code></section>
<section id="config" hidden><h2>Onde o WhatsApp roda</h2>
<label><input type="radio" name="where" value="1"> No navegador da loja</label>
<label><input type="radio" name="where" value="0"> No servidor</label><p id="saved" class="m"></p></section>
<script>
const S = ${JSON.stringify({ token, store }).replace(/</g, '\\u003c')};
const d = window.pelnenexDesktop, $ = id => document.getElementById(id), radios = document.getElementsByName('where');
$('store').textContent = S.store;
$('tok').textContent = S.token;
if (d) {
  $('desk').textContent = 'Programa Pelnenex ' + d.version + ' neste computador.';
  $('btns').hidden = false;
}
$('pair').onclick = async () => {
  $('pair').disabled = true;
  $('out').textContent = 'Conectando…';
  $('out').textContent = await d.pair(S.token) ? 'Pronto: este computador está conectado à loja ' + S.store + '.'
    : 'Não foi possível conectar. Tente de novo.';
  $('pair').disabled = false;
};
$('wa').onclick = () => d.openWhatsApp();
async function where(body) {
  try {
    const r = await fetch('/control/active', body && { method: 'POST', body });
    if (!r.ok) throw 0;
    const a = (await r.json()).active;
    for (const x of radios) x.checked = (x.value === '1') === a;
    $('saved').textContent = body ? 'Salvo.' : '';
  } catch (e) { $('saved').textContent = 'Não foi possível falar com o servidor.'; }
}
for (const x of radios) x.onchange = () => where(JSON.stringify({ active: x.value === '1' }));
function route() {
  const c = location.hash === '#/config';
  $('home').hidden = c;
  $('config').hidden = !c;
  if (c) where();
}
onhashchange = route;
route();
</script></html>`;

function route(req, res, body, reply) {
  const u = new URL(req.url, 'http://x'), p = u.pathname, m = req.method;
  if (m === 'GET' && p === '/app') return reply(200, page(), 'text/html');
  if (p.startsWith('/api/v1/') && req.headers.authorization !== 'Bearer ' + token)
    return reply(401, 'Token desconhecido');
  if (m === 'GET' && p === '/api/v1/bridge/commands')
    return poll(res, reply, Math.min(25, Math.max(0, +u.searchParams.get('wait') || 0)));
  if (m === 'GET' && p === '/control/received') return reply(200, got);
  if (m === 'GET' && p === '/control/active') return reply(200, { active });
  const handler = m === 'POST' && post[p];
  if (!handler) return reply(404, 'Não encontrado');
  if (body === null) return reply(413, 'Conteúdo grande demais');
  let b;
  try { b = JSON.parse(body); } catch (e) { }
  if (!b || typeof b !== 'object' || Array.isArray(b)) return reply(400, 'JSON inválido');
  try { reply(200, handler(b)); } catch (e) { reply(400, e); }
}

http.createServer((req, res) => {
  // The body is always read to the end, so a 413 reaches the client instead of a reset connection.
  const max = req.url.startsWith('/api/v1/bridge/events') ? limit : 64 << 20, chunks = [];
  let size = 0;
  // A string is an error message; objects go out as JSON.
  const reply = (status, o, type) => {
    console.log(new Date().toISOString().slice(11, 19), req.method, req.url, status);
    res.writeHead(status, { 'Content-Type': (type || 'application/json') + '; charset=utf-8', 'Cache-Control': 'no-store' });
    res.end(type ? o : JSON.stringify(typeof o === 'string' ? { error: { message: o } } : o));
  };
  req.on('data', c => { size += c.length; if (size <= max) chunks.push(c); });
  req.on('end', () => route(req, res, size > max ? null : Buffer.concat(chunks).toString(), reply));
}).listen(+port, '127.0.0.1', () => console.log(`Pelnenex (substituto) em http://127.0.0.1:${port}/app · loja ${store}`))
  // Longer than the client's idle time, so a reused keep-alive connection is not closed under it.
  .keepAliveTimeout = 120000;
