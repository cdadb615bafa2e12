// Stand-in for the club's backend (REST + Socket.IO), used to run and test the station
// client without the real server. Not the real backend: in-memory state seeded from
// seed.json, lost on exit.
//
//   PORT=3000 node stubs/backend/server.js   (PORT=0 picks a free port)
//   → prints "backend stand-in listening on 127.0.0.1:<port>"
//
// The station reaches it through its ServerUrl setting (http://127.0.0.1:<port>).
// Operator console (plays the club operator; the only way to make stations, agent keys and balances):
//   POST /stub/stations {label?, number?, iBronLocationId?} → {stationId, agentKey, label, number} (agentKey is a UUID)
//   GET  /stub/stations                              → stations with heartbeat, assists, log uploads, ...
//   POST /stub/enroll-tokens                         → {enrollToken}
//   POST /stub/enrollments/approve {id?|machineId?, label?, number?, iBronLocationId?}
//                                                    → {enrollmentId, stationId, agentKey} (oldest PENDING when none named)
//   POST /stub/enrollments/reject  {id?|machineId?}
//   POST /stub/topup {customer (id, login or phone), amount} → {customerId, balance}
//   POST /stub/sessions {customer, stationId?, packageId?} → the session's billing + the unlock push's commandId
//                                                    (a walk-in the operator opens: per minute, or the package)
//   POST /stub/emit {event, payload?, stationId?}    → {delivered, commandId?} (Socket.IO event to the station(s))
//   GET  /stub/received[?event=&stationId=]          → what stations emitted over Socket.IO (incl. command:ack)
//   POST /stub/operator-pin {pin}                    → sets the operator panel PIN
//   GET  /stub/sms                                   → OTP codes "sent" by SMS
//   POST /stub/reservations {customer, durationMin, stationId?} → {bookingId, code, ...}
//   POST /stub/agent-version {version, url, sha256, ...} → publishes an agent release
//
// Pushes the station waits for: when a session starts (any start route) the station gets `unlock`
// {sessionId, reason, billingType, tariff, customer, endTime, customerToken (operator starts only)};
// when one ends (package over, balance used up, the agent's session/end) it gets `lock` {reason: 'ended'}.
// A package that runs out goes on per minute (PER_MINUTE, endTime null) when the customer's balance
// covers a minute of the pay-as-you-go tariff; otherwise it ends. Sessions are settled every second.
'use strict';
const crypto = require('crypto');
const http = require('http');
const { Server } = require('socket.io');
const S = require('./state');
const { state, HttpError, uuid, iso } = S;

// ── Tokens: HS256 JWTs signed with a per-process secret ─────────────────────
const SECRET = crypto.randomBytes(32);
const TOKEN_TTL_SECONDS = 3600;
const hmac = (data) => crypto.createHmac('sha256', SECRET).update(data).digest('base64url');
const tokens = {
  sign(claims) {
    const now = Math.floor(Date.now() / 1000);
    const head = Buffer.from(JSON.stringify({ alg: 'HS256', typ: 'JWT' })).toString('base64url');
    const body = Buffer.from(JSON.stringify({ ...claims, iat: now, exp: now + TOKEN_TTL_SECONDS, jti: uuid() })).toString('base64url');
    return `${head}.${body}.${hmac(head + '.' + body)}`;
  },
  verify(token, typ) {
    const parts = String(token ?? '').split('.');
    if (parts.length !== 3) return null;
    const want = Buffer.from(hmac(parts[0] + '.' + parts[1]));
    const got = Buffer.from(parts[2]);
    if (want.length !== got.length || !crypto.timingSafeEqual(want, got)) return null;
    try {
      const claims = JSON.parse(Buffer.from(parts[1], 'base64url').toString('utf8'));
      return claims.typ === typ && claims.exp > Date.now() / 1000 ? claims : null;
    } catch { return null; }
  },
};
const stationOfToken = (token) => {
  const c = tokens.verify(token, 'agent');
  return c && state.stations.find((s) => s.id === c.sub);
};

// ── Router ───────────────────────────────────────────────────────────────────
const routes = [];
function route(method, pattern, auth, handler) {
  const keys = [];
  const rx = new RegExp('^' + pattern.replace(/:(\w+)/g, (_, k) => { keys.push(k); return '([^/]+)'; }) + '$');
  routes.push({ method, rx, keys, auth, handler });
}

function send(res, status, body) {
  if (Buffer.isBuffer(body)) {
    res.writeHead(status, { 'Content-Type': 'application/octet-stream', 'Content-Length': body.length });
    return res.end(body);
  }
  const text = JSON.stringify(body);
  res.writeHead(status, { 'Content-Type': 'application/json; charset=utf-8', 'Content-Length': Buffer.byteLength(text) });
  res.end(text);
}

function readRaw(req) {
  return new Promise((resolve, reject) => {
    const chunks = [];
    let size = 0;
    req.on('data', (c) => {
      size += c.length;
      if (size > 64 * 1024 * 1024) { reject(new HttpError(413, 'Too large')); req.destroy(); return; }
      chunks.push(c);
    });
    req.on('end', () => resolve(Buffer.concat(chunks)));
    req.on('error', reject);
  });
}

// multipart/form-data: text fields and, for file parts, the name and size.
function parseMultipart(buf, contentType) {
  const m = /boundary=(?:"([^"]+)"|([^;\s]+))/i.exec(contentType);
  if (!m) throw new HttpError(400, 'multipart boundary missing');
  const boundary = Buffer.from('--' + (m[1] || m[2]));
  const out = { fields: {}, files: {} };
  let pos = buf.indexOf(boundary);
  while (pos !== -1) {
    pos += boundary.length;
    if (buf.subarray(pos, pos + 2).toString() === '--') break;
    const headEnd = buf.indexOf('\r\n\r\n', pos);
    const next = headEnd < 0 ? -1 : buf.indexOf(boundary, headEnd + 4);
    if (next < 0) break;
    const head = buf.subarray(pos, headEnd).toString('utf8');
    const data = buf.subarray(headEnd + 4, next - 2);
    const name = /;\s*name="?([^";\r\n]*)"?/i.exec(head)?.[1];
    const filename = /;\s*filename="?([^";\r\n]*)"?/i.exec(head)?.[1];
    if (name != null) {
      if (filename != null) out.files[name] = { filename, size: data.length };
      else out.fields[name] = data.toString('utf8');
    }
    pos = next;
  }
  return out;
}

async function handle(req, res) {
  const url = new URL(req.url, 'http://stand-in');
  const hit = routes.map((r) => r.method === req.method && r.rx.exec(url.pathname) && { r, m: r.rx.exec(url.pathname) }).find(Boolean);
  try {
    if (!hit) throw new HttpError(404, 'Not Found');
    const raw = await readRaw(req);
    const ct = String(req.headers['content-type'] || '');
    const ctx = { req, url, query: url.searchParams, raw, body: {}, multipart: null, params: {} };
    hit.r.keys.forEach((k, i) => { ctx.params[k] = decodeURIComponent(hit.m[i + 1]); });
    if (ct.startsWith('multipart/form-data')) ctx.multipart = parseMultipart(raw, ct);
    else if (raw.length && ct.includes('json')) {
      try { ctx.body = JSON.parse(raw.toString('utf8')); } catch { throw new HttpError(400, 'Invalid JSON'); }
      if (ctx.body === null || typeof ctx.body !== 'object') ctx.body = {};
    }
    S.settle();
    const bearer = /^Bearer\s+(.+)$/i.exec(String(req.headers.authorization || ''))?.[1];
    if (hit.r.auth === 'agent') {
      ctx.station = stationOfToken(bearer);
      if (!ctx.station) throw new HttpError(401, 'Unauthorized');
    } else if (hit.r.auth === 'customer') {
      const c = tokens.verify(bearer, 'customer');
      ctx.customer = c && S.findCustomer(c.sub);
      if (!ctx.customer) throw new HttpError(401, 'Unauthorized');
    }
    const [status, body] = await hit.r.handler(ctx);
    send(res, status, body);
  } catch (e) {
    if (!(e instanceof HttpError)) console.error(e);
    const status = e instanceof HttpError ? e.status : 500;
    send(res, status, { statusCode: status, message: e instanceof HttpError ? e.message : 'Internal error', ...(e.extra || {}) });
  }
}

const api = require('./api')(route, tokens);

// ── Operator console (/stub/*) ───────────────────────────────────────────────
const COMMANDS = new Set(['unlock', 'lock', 'restart', 'shutdown', 'message', 'balance:updated', 'refresh',
  'collect-logs', 'diagnostics:start', 'diagnostics:stop', 'runtime-settings-updated']);
const stationRoom = (id) => 'station:' + id;
const connectedCount = (id) => io.sockets.adapter.rooms.get(stationRoom(id))?.size ?? 0;

function createStation(label, number, iBronLocationId) {
  const n = Number.isInteger(number) ? number : state.stations.length + 1;
  const st = { id: uuid(), label: label || `PC-${String(n).padStart(2, '0')}`, number: n, iBronLocationId: iBronLocationId ?? null,
    agentKey: uuid(), createdAt: iso(Date.now()), loginStats: [],
    lastHeartbeat: null, assists: [], logUploads: [], contentSource: null, library: {}, reservation: null, qr: null };
  state.stations.push(st);
  return st;
}
const stationView = ({ agentKey, qr, ...st }) => ({ ...st, connected: connectedCount(st.id), status: S.activeSession(st.id) ? 'ACTIVE' : 'IDLE' });
const pickEnrollment = (body) => {
  const e = state.enrollments.find((x) => x.status === 'PENDING' && (body.id ? x.id === body.id : body.machineId ? x.machineId === body.machineId : true));
  if (!e) throw new HttpError(404, 'No pending enrolment');
  return e;
};

route('POST', '/stub/stations', null, ({ body }) => {
  const st = createStation(body.label, body.number, body.iBronLocationId);
  return [201, { stationId: st.id, agentKey: st.agentKey, label: st.label, number: st.number }];
});
route('GET', '/stub/stations', null, () => [200, state.stations.map(stationView)]);
route('POST', '/stub/enroll-tokens', null, () => {
  const t = { token: crypto.randomBytes(12).toString('base64url'), machineId: null };
  state.enrollTokens.set(t.token, t);
  return [201, { enrollToken: t.token }];
});
route('POST', '/stub/enrollments/approve', null, ({ body }) => {
  const e = pickEnrollment(body);
  const st = createStation(body.label || e.hostname, body.number, body.iBronLocationId);
  e.status = 'APPROVED';
  e.stationId = st.id;
  state.enrollTokens.get(e.enrollToken).machineId = e.machineId;
  return [200, { enrollmentId: e.id, machineId: e.machineId, stationId: st.id, agentKey: st.agentKey }];
});
route('POST', '/stub/enrollments/reject', null, ({ body }) => {
  const e = pickEnrollment(body);
  e.status = 'REJECTED';
  return [200, { enrollmentId: e.id, machineId: e.machineId, status: e.status }];
});
route('POST', '/stub/topup', null, ({ body }) => {
  const c = S.findCustomer(body.customer ?? body.customerId ?? body.login);
  if (!c) throw new HttpError(404, 'Customer not found');
  const amount = Number(body.amount);
  if (!Number.isInteger(amount) || amount <= 0) throw new HttpError(400, 'amount must be a positive integer');
  S.addTransaction(c, 'TOPUP', amount, 'Kassa orqali to\'ldirildi');
  S.notify(c, "Balans to'ldirildi", `+${amount} ${state.theme.currency}`);
  return [200, { customerId: c.id, balance: c.balance }];
});
route('POST', '/stub/sessions', null, ({ body }) => {
  const st = body.stationId ? state.stations.find((s) => s.id === body.stationId) : state.stations[0];
  if (!st) throw new HttpError(404, 'Station not found');
  const c = S.findCustomer(body.customer);
  if (!c) throw new HttpError(404, 'Customer not found');
  const s = body.packageId ? api.startPackage(st, c, body.packageId, 'operator') : api.startPayg(st, c, 'operator');
  return [201, { ...S.billingDto(s), commandId: s.unlockCommandId }];
});
route('POST', '/stub/emit', null, ({ body }) => {
  if (!body.event) throw new HttpError(400, 'event required');
  const targets = body.stationId ? [body.stationId] : state.stations.map((s) => s.id);
  const delivered = targets.reduce((n, id) => n + connectedCount(id), 0);
  if (delivered === 0) throw new HttpError(409, 'No station connected');
  let payload = body.payload;
  let commandId;
  if (COMMANDS.has(body.event)) {
    payload = { ...(payload && typeof payload === 'object' ? payload : {}) };
    payload.commandId = commandId = payload.commandId || uuid();
  }
  for (const id of targets) {
    if (payload === undefined) io.to(stationRoom(id)).emit(body.event);
    else io.to(stationRoom(id)).emit(body.event, payload);
  }
  return [200, { delivered, commandId: commandId ?? null }];
});
route('GET', '/stub/received', null, ({ query }) => [200, state.received.filter((r) =>
  (!query.get('event') || r.event === query.get('event')) && (!query.get('stationId') || r.stationId === query.get('stationId')))]);
route('POST', '/stub/operator-pin', null, ({ body }) => {
  if (!/^\d{4,8}$/.test(String(body.pin ?? ''))) throw new HttpError(400, 'pin must be 4-8 digits');
  state.operatorPin = String(body.pin);
  return [200, { set: true }];
});
route('GET', '/stub/sms', null, () => [200, state.sms]);
route('POST', '/stub/reservations', null, ({ body }) => {
  const st = body.stationId ? state.stations.find((s) => s.id === body.stationId) : state.stations[0];
  if (!st) throw new HttpError(404, 'Station not found');
  const c = S.findCustomer(body.customer);
  if (!c) throw new HttpError(404, 'Customer not found');
  const minutes = parseInt(body.durationMin, 10);
  if (!(minutes > 0)) throw new HttpError(400, 'durationMin required');
  const startTime = body.startTime ? Date.parse(body.startTime) : Date.now();
  st.reservation = { bookingId: uuid(), code: String(crypto.randomInt(0, 1000000)).padStart(6, '0'), startTime,
    endTime: startTime + minutes * 60000, customer: { id: c.id, name: c.name, phone: c.phone }, source: 'operator' };
  return [201, { ...st.reservation, stationId: st.id, startTime: iso(st.reservation.startTime), endTime: iso(st.reservation.endTime) }];
});
route('POST', '/stub/agent-version', null, ({ body }) => {
  if (!body.version) throw new HttpError(400, 'version required');
  state.agentVersion = { version: body.version, url: body.url ?? null, sha256: body.sha256 ?? null, signature: body.signature ?? null,
    sigAlg: body.sigAlg ?? null, mandatory: body.mandatory === true, allowDowngrade: body.allowDowngrade === true };
  return [200, state.agentVersion];
});

// ── Socket.IO: only a valid agent token connects ────────────────────────────
const server = http.createServer((req, res) => { handle(req, res); });
const io = new Server(server, { serveClient: false });

function manifestsFor() {
  const out = [];
  for (const m of state.manifests.values()) {
    const src = state.stations.find((s) => s.id === m.publishedBy)?.contentSource;
    const g = state.library.find((x) => x.gameId === m.gameId);
    if (!src || !g) continue;
    const sub = m.targetSubpath || g.slug || g.gameId;
    out.push({ gameId: m.gameId, manifestId: m.manifestId, name: g.game.name, slug: g.slug, targetSubpath: sub,
      sourceSmbPath: src.replace(/[\\/]+$/, '') + '\\' + sub.replace(/\//g, '\\'), totalSizeBytes: m.totalBytes,
      checksumMode: m.hashAlgo, files: m.files.map((f) => ({ relativePath: f.relativePath, sha256: f.sha256 ?? null,
        sizeBytes: f.size != null ? String(f.size) : null })) });
  }
  return out;
}

io.use((socket, next) => {
  const st = stationOfToken(socket.handshake.auth && socket.handshake.auth.token);
  if (!st) return next(new Error('unauthorized'));
  socket.data.stationId = st.id;
  next();
});
io.on('connection', (socket) => {
  const stationId = socket.data.stationId;
  socket.join(stationRoom(stationId));
  socket.onAny((event, ...args) => {
    const data = args.filter((a) => typeof a !== 'function');
    state.received.push({ stationId, event, payload: data.length ? data[0] : null, at: iso(Date.now()) });
    const st = state.stations.find((s) => s.id === stationId);
    const p = data[0];
    if (event === 'ReportGameSyncStatus' && st && p && p.gameId)
      st.library[p.gameId] = { state: p.state ?? null, progressPercent: p.progressPercent ?? null, targetPath: p.targetPath ?? null };
  });
  socket.on('GetGameManifests', (...args) => {
    const ack = args.find((a) => typeof a === 'function');
    if (ack) ack({ ok: true, manifests: manifestsFor(), error: null });
  });
});

// ── Session pushes: unlock when a session starts, lock when it ends ─────────
function push(stationId, event, payload) {
  const commandId = uuid();
  io.to(stationRoom(stationId)).emit(event, { ...payload, commandId });
  return commandId;
}
S.events.on('started', (s) => {
  const b = S.billingDto(s);
  const c = S.findCustomer(s.customerId);
  s.unlockCommandId = push(s.stationId, 'unlock', { sessionId: s.id, reason: 'started', billingType: b.billingType,
    tariff: b.tariff, customer: c && { id: c.id, name: c.name, phone: c.phone }, endTime: b.endTime,
    customerToken: s.origin === 'operator' && c ? tokens.sign({ sub: c.id, typ: 'customer' }) : null });
});
S.events.on('ended', (s) => push(s.stationId, 'lock', { reason: 'ended' }));
setInterval(() => S.settle(), 1000).unref();

const port = process.env.PORT === undefined || process.env.PORT === '' ? 3000 : Number(process.env.PORT);
server.listen(port, '127.0.0.1', () => {
  console.log(`backend stand-in listening on 127.0.0.1:${server.address().port}`);
});
