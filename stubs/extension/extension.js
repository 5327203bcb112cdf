// Stand-in for the browser extension that src/Engine/ExtensionBrowserEngine.cs drives: it connects to
// the sidecar's WebSocket listener (ws://127.0.0.1:<RPA_EXTENSION_PORT, default 9871>/) and carries out
// each { id, op: "browserCommand", command, args } on a headless Debian Chromium through playwright-core,
// answering { id, ok, output, error }.
// Usage: node --experimental-websocket stubs/extension/extension.js   (env CHROMIUM_PATH, RPA_EXTENSION_PORT)
'use strict';
const { chromium } = require('playwright-core');

const port = Number(process.env.RPA_EXTENSION_PORT || 9871);
const url = `ws://127.0.0.1:${port}/`;
const executablePath = process.env.CHROMIUM_PATH || '/usr/bin/chromium';

let context;
let page;
// The pending dialog of each page; with a 'dialog' listener Playwright leaves it open until
// checkAlert accepts or dismisses it.
const dialogs = new Map();
// A CDP session per page, opened with the page: attaching one later, while an alert is open, may
// hang.
const sessions = new Map();

function watch(p) {
  p.on('dialog', (d) => dialogs.set(p, d));
  const session = context.newCDPSession(p);
  session.catch(() => {});
  sessions.set(p, session);
  p.on('close', () => {
    dialogs.delete(p);
    sessions.delete(p);
    if (p === page) page = context.pages().at(-1);
  });
}

async function currentPage() {
  if (!page || page.isClosed()) page = context.pages().at(-1) || (await context.newPage());
  return page;
}

const prefixes = { css: 'css=', xpath: 'xpath=', text: 'text=' };

function locate(p, a) {
  const prefix = prefixes[a.by || 'css'];
  if (!prefix) throw new Error(`Tipo de seletor desconhecido: '${a.by}' (use css, xpath ou text).`);
  return p.locator(prefix + a.selector);
}

const one = (p, a) => locate(p, a).nth(a.index || 0);
// A command on an element waits timeoutMs for it; the sidecar waits 5 s longer for the reply.
const opts = (a) => (a.timeoutMs > 0 ? { timeout: a.timeoutMs } : {});
const states = { present: 'attached', visible: 'visible', hidden: 'hidden', absent: 'detached' };

// Title and URL come from the browser, not from the page's script, so status still answers while
// an alert blocks the page.
async function pageInfo(p) {
  const { targetInfo } = await (await sessions.get(p)).send('Target.getTargetInfo');
  return { url: targetInfo.url, title: targetInfo.title };
}

const commands = {
  status: async (p) => pageInfo(p),
  navigate: async (p, a) => { await p.goto(a.url); return { url: p.url() }; },
  back: async (p) => { await p.goBack(); return { url: p.url() }; },
  forward: async (p) => { await p.goForward(); return { url: p.url() }; },
  refresh: async (p) => { await p.reload(); return { url: p.url() }; },

  waitFor: async (p, a) => {
    const state = states[a.state || 'present'];
    if (!state) throw new Error(`Estado desconhecido: '${a.state}' (use present, visible, hidden ou absent).`);
    const loc = locate(p, a);
    let ok = true;
    try {
      await loc.first().waitFor({ state, ...opts(a) });
    } catch (e) {
      // Running out of time is an answer here ("not found"), not a failure of the command.
      if (e.name !== 'TimeoutError') throw e;
      ok = false;
    }
    return { ok, count: await loc.count() };
  },

  click: async (p, a) => { await one(p, a).click(opts(a)); return {}; },
  hover: async (p, a) => { await one(p, a).hover(opts(a)); return {}; },
  fill: async (p, a) => {
    const loc = one(p, a);
    const before = a.clearFirst === false ? await loc.inputValue(opts(a)) : '';
    await loc.fill(before + (a.text ?? ''), opts(a));
    return {};
  },
  selectOption: async (p, a) => {
    const by = a.optionBy || 'text';
    const option = by === 'text' ? { label: a.option } : by === 'value' ? { value: a.option }
      : by === 'index' ? { index: Number(a.option) } : null;
    if (!option) throw new Error(`Tipo de opção desconhecido: '${by}' (use text, value ou index).`);
    await one(p, a).selectOption(option, opts(a));
    return {};
  },
  upload: async (p, a) => { await one(p, a).setInputFiles(a.path, opts(a)); return {}; },

  getText: async (p, a) => ({ value: await one(p, a).innerText(opts(a)) }),
  getValue: async (p, a) => ({ value: await one(p, a).inputValue(opts(a)) }),
  getHtml: async (p, a) => {
    const loc = one(p, a);
    return { value: a.kind === 'inner' ? await loc.innerHTML(opts(a)) : await loc.evaluate((el) => el.outerHTML, null, opts(a)) };
  },
  getAttribute: async (p, a) => ({ value: (await one(p, a).getAttribute(a.attribute, opts(a))) ?? '' }),
  getTexts: async (p, a) => ({ value: JSON.stringify(await locate(p, a).allInnerTexts()) }),

  checkAlert: async (p, a) => {
    const d = dialogs.get(p);
    if (!d) return { open: false, text: '' };
    const text = d.message();
    if (a.action === 'accept' || a.action === 'dismiss') {
      dialogs.delete(p);
      await (a.action === 'accept' ? d.accept() : d.dismiss());
    }
    return { open: true, text };
  },
  checkDomModal: async (p, a) => {
    const loc = p.locator(a.selector).filter({ visible: true }).first();
    if ((await loc.count()) === 0) return { open: false, text: '' };
    return { open: true, text: await loc.innerText() };
  },

  switchTab: async (p, a) => {
    const pages = context.pages();
    const which = a.which || 'index';
    let target;
    if (which === 'first') target = pages[0];
    else if (which === 'last') target = pages.at(-1);
    else if (which === 'index') target = pages[a.index || 0];
    else {
      const m = (a.match || '').toLowerCase();
      for (const q of pages) {
        const info = await pageInfo(q);
        if (m && (info.title.toLowerCase().includes(m) || info.url.toLowerCase().includes(m))) { target = q; break; }
      }
    }
    if (!target) throw new Error(`Aba não encontrada (${which}${which === 'index' ? ' ' + (a.index || 0) : a.match ? ' "' + a.match + '"' : ''}; ${pages.length} aberta(s)).`);
    page = target;
    await target.bringToFront();
    return pageInfo(target);
  },

  executeScript: async (p, a) => ({
    // The script may be an expression ("document.title") or a function body ("return ..."): a
    // top-level return is a SyntaxError for eval, and then the script runs as a function.
    value: await p.evaluate(async (s) => {
      let v;
      try { v = (0, eval)(s); } catch (e) { if (!(e instanceof SyntaxError)) throw e; v = new Function(s)(); }
      v = await v;
      return v == null ? '' : typeof v === 'string' ? v : JSON.stringify(v) ?? String(v);
    }, a.script),
  }),
};

async function handle(ws, msg) {
  const { id, op, command } = msg;
  const args = msg.args || {};
  let reply;
  try {
    if (op !== 'browserCommand') throw new Error(`Operação desconhecida: '${op}'.`);
    const run = commands[command];
    if (!run) throw new Error(`Comando desconhecido: '${command}'.`);
    const p = await currentPage();
    // An alert opened by the command (a click, a script) blocks it until checkAlert handles the
    // alert, so the command counts as done as soon as one opens.
    let onDialog;
    const opened = new Promise((resolve) => { onDialog = () => resolve({}); p.once('dialog', onDialog); });
    const work = run(p, args);
    work.catch(() => {});
    try {
      reply = { id, ok: true, output: await Promise.race([work, opened]) };
    } finally {
      p.off('dialog', onDialog);
    }
  } catch (e) {
    // Playwright's messages carry terminal colours and the page's stack lines; neither helps the
    // user reading the step error.
    const error = e.message.replace(/\u001b\[[0-9;]*m/g, '').split('\n').filter((l) => !/^\s+at /.test(l)).join('\n').trim();
    reply = { id, ok: false, output: {}, error };
  }
  const target = args.selector !== undefined ? ` ${args.by || ''} ${args.selector}` : args.url ? ` ${args.url}` : '';
  console.log(`${command}${target} -> ${reply.ok ? 'ok ' + JSON.stringify(reply.output).slice(0, 120) : 'erro: ' + reply.error.split('\n')[0]}`);
  if (ws.readyState === WebSocket.OPEN) ws.send(JSON.stringify(reply));
}

function connect() {
  const ws = new WebSocket(url);
  let wasOpen = false;
  ws.addEventListener('open', () => { wasOpen = true; console.log(`conectado ao sidecar em ${url}`); });
  ws.addEventListener('message', (ev) => {
    let msg;
    try { msg = JSON.parse(ev.data); } catch { return console.log('mensagem ignorada (não é JSON)'); }
    handle(ws, msg);
  });
  // Node 20's client ends a failed attempt with 'error' alone and a dropped connection with
  // 'close' (sometimes both), so each schedules the retry, once.
  let retrying = false;
  const retry = () => {
    if (retrying) return;
    retrying = true;
    if (wasOpen) console.log('conexão com o sidecar fechada; reconectando');
    setTimeout(connect, 1000);
  };
  ws.addEventListener('close', retry);
  ws.addEventListener('error', retry);
}

(async () => {
  const browser = await chromium.launch({
    executablePath,
    headless: true,
    args: ['--no-sandbox', '--disable-gpu', '--disable-background-networking', '--disable-component-update', '--disable-sync', '--no-first-run'],
  });
  context = await browser.newContext();
  context.on('page', watch);
  page = await context.newPage();
  console.log(`chromium aberto (${executablePath}); aguardando o sidecar em ${url}`);
  browser.on('disconnected', () => { console.log('chromium fechou'); process.exit(1); });
  connect();
})().catch((e) => { console.error(e.message); process.exit(1); });
