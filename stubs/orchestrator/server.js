// Stand-in for the HTTP orchestrator that src/Engine/OrchestratorClient.cs calls under
// <RPA_ORCHESTRATOR_URL>/api: job logs, e-mail, screenshots and assets. Assets come from the JSON
// file named on the command line; every call received is printed as one JSON line on stdout.
// Usage: node stubs/orchestrator/server.js <assets.json> [--port N] [--token T]
'use strict';
const http = require('http');
const fs = require('fs');

const argv = process.argv.slice(2);
const opt = (name) => { const i = argv.indexOf(name); return i >= 0 ? argv[i + 1] : undefined; };
const assetsFile = argv.find((a, i) => !a.startsWith('--') && !(i > 0 && argv[i - 1].startsWith('--')));
if (!assetsFile) {
  console.error('usage: node server.js <assets.json> [--port N] [--token T]');
  process.exit(2);
}
const assets = JSON.parse(fs.readFileSync(assetsFile, 'utf8'));
const port = Number(opt('--port') || 3999);
const token = opt('--token');

const log = (o) => console.log(JSON.stringify(o));

function reply(res, status, obj) {
  res.writeHead(status, { 'Content-Type': 'application/json; charset=utf-8' });
  res.end(JSON.stringify(obj));
}

function readJson(req) {
  return new Promise((resolve) => {
    const chunks = [];
    req.on('data', (c) => chunks.push(c));
    req.on('end', () => {
      const text = Buffer.concat(chunks).toString('utf8');
      try { resolve(text ? JSON.parse(text) : null); } catch { resolve(text); }
    });
  });
}

const server = http.createServer(async (req, res) => {
  const url = new URL(req.url, 'http://127.0.0.1');
  const path = url.pathname;
  const seg = path.split('/').filter(Boolean).map(decodeURIComponent);
  const call = { method: req.method, path };

  if (token && req.headers.authorization !== `Bearer ${token}`) {
    log({ ...call, status: 401 });
    return reply(res, 401, { error: 'unauthorized' });
  }

  if (req.method === 'GET' && seg.length === 3 && seg[0] === 'api' && seg[1] === 'assets') {
    const name = seg[2];
    const field = url.searchParams.get('field') || undefined;
    let value = Object.prototype.hasOwnProperty.call(assets, name) ? assets[name] : undefined;
    if (value !== undefined && field !== undefined)
      value = value !== null && typeof value === 'object' && Object.prototype.hasOwnProperty.call(value, field) ? value[field] : undefined;
    log({ ...call, name, field, status: value === undefined ? 404 : 200 });
    return value === undefined ? reply(res, 404, { error: 'asset not found' }) : reply(res, 200, { value });
  }

  if (req.method === 'POST') {
    const body = await readJson(req);
    if (seg.length === 2 && seg[0] === 'api' && seg[1] === 'email') {
      log({ ...call, body });
      return reply(res, 200, { ok: true });
    }
    if (seg.length === 4 && seg[0] === 'api' && seg[1] === 'jobs' && (seg[3] === 'logs' || seg[3] === 'screenshots')) {
      const jobId = seg[2];
      if (seg[3] === 'screenshots' && body && typeof body === 'object' && typeof body.dataBase64 === 'string') {
        const { dataBase64, ...rest } = body;
        log({ ...call, jobId, body: { ...rest, dataBase64Length: dataBase64.length } });
      } else {
        log({ ...call, jobId, body });
      }
      return reply(res, 200, { ok: true });
    }
  }

  log({ ...call, status: 404 });
  reply(res, 404, { error: 'not found' });
});

server.listen(port, '127.0.0.1', () => log({ listening: `http://127.0.0.1:${port}/api`, assets: assetsFile, token: !!token }));
