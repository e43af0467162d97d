// Runs in the panel view at document creation (MainForm.InitPanel fills in __PANEL__ and __VERSION__).
// On the panel origin only, it tells the panel page that it runs inside the program and lets it pair
// this computer with the store and open the WhatsApp view.
(function () {
  var w = window.chrome && chrome.webview, waiting = [];
  try { if (location.origin !== new URL('__PANEL__').origin) return; } catch (e) { return; }
  if (!w || window.pelnenexDesktop) return;
  // The host answers each pair message once, in order.
  w.addEventListener('message', function (e) {
    var t = e.data && e.data.type;
    if ((t === 'paired' || t === 'pair-failed') && waiting.length) waiting.shift()(t === 'paired');
  });
  window.pelnenexDesktop = Object.freeze({
    version: '__VERSION__',
    pair: function (token) {
      return new Promise(function (done) {
        waiting.push(done);
        w.postMessage({ t: 'pair', json: String(token) });
      });
    },
    openWhatsApp: function () { w.postMessage({ t: 'open-wa' }); }
  });
})();
