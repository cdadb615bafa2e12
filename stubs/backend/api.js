// Stand-in for the club's backend: the /api/agent/* and /api/customer/* endpoints the
// station client calls, answered from the in-memory state in state.js.
// route(method, path, auth, handler): auth is 'agent' (Bearer agent JWT), 'customer'
// (Bearer customer JWT) or null; a handler returns [status, body] or throws HttpError.
// Returns { startPayg, startPackage }, the session starts that the operator's route shares.
'use strict';
const crypto = require('crypto');
const S = require('./state');
const { state, HttpError, uuid, iso } = S;

module.exports = function register(route, tokens) {
  const ok = (data, status = 200) => [status, { data }];
  const need = (v, msg) => { if (v == null || v === '') throw new HttpError(400, msg); return v; };
  const customerOf = (id) => S.findCustomer(id) || (() => { throw new HttpError(400, 'Mijoz topilmadi'); })();
  const issueCustomerTokens = (c) => {
    const refreshToken = crypto.randomBytes(32).toString('base64url');
    state.refreshTokens.set(refreshToken, c.id);
    return { accessToken: tokens.sign({ sub: c.id, typ: 'customer' }), refreshToken };
  };

  // ── Agent token ─────────────────────────────────────────────────────────────
  route('POST', '/api/agent/auth', null, ({ body }) => {
    const st = state.stations.find((s) => s.agentKey === String(body.agentKey ?? ''));
    if (!body.agentKey || !st) throw new HttpError(401, 'Agent key yaroqsiz');
    return ok({ accessToken: tokens.sign({ sub: st.id, typ: 'agent' }) });
  });
  route('POST', '/api/agent/refresh', 'agent', ({ station }) =>
    ok({ accessToken: tokens.sign({ sub: station.id, typ: 'agent' }) }));

  // ── Enrolment (no auth): PENDING until the operator approves it ────────────
  route('POST', '/api/agent/enroll', null, ({ body }) => {
    const t = state.enrollTokens.get(String(body.enrollToken ?? ''));
    if (!t) throw new HttpError(403, "Enroll token yaroqsiz");
    need(body.machineId, 'machineId kerak');
    if (t.machineId && t.machineId !== body.machineId) throw new HttpError(409, 'Enroll token allaqachon ishlatilgan');
    let e = state.enrollments.find((x) => x.enrollToken === t.token && x.machineId === body.machineId);
    if (!e) {
      e = { id: uuid(), enrollToken: t.token, machineId: body.machineId, hostname: body.hostname ?? null, mac: body.mac ?? null,
        ip: body.ip ?? null, os: body.os ?? null, agentVersion: body.agentVersion ?? null, status: 'PENDING',
        stationId: null, createdAt: iso(Date.now()) };
      state.enrollments.push(e);
    }
    e.lastPollAt = iso(Date.now());
    const st = e.stationId && state.stations.find((s) => s.id === e.stationId);
    return ok({ status: e.status, agentKey: st ? st.agentKey : null, stationId: e.stationId });
  });

  // ── Station ─────────────────────────────────────────────────────────────────
  route('GET', '/api/agent/station', 'agent', ({ station }) => ok(S.stationDto(station)));
  route('POST', '/api/agent/qr/rotate', 'agent', ({ station }) => {
    const ttlSeconds = 60;
    station.qr = { nonce: crypto.randomBytes(16).toString('base64url'), expiresAt: Date.now() + ttlSeconds * 1000 };
    return ok({ nonce: station.qr.nonce, expiresAt: iso(station.qr.expiresAt), ttlSeconds });
  });
  route('POST', '/api/agent/heartbeat', 'agent', ({ station, body }) => {
    station.lastHeartbeat = { at: iso(Date.now()), body };
    return ok({ receivedAt: station.lastHeartbeat.at });
  });
  route('POST', '/api/agent/login-stats', 'agent', ({ station, body }) => {
    if (!Array.isArray(body.clientStats)) throw new HttpError(400, 'clientStats kerak');
    station.loginStats = body.clientStats.map((s) => ({ label: s.label ?? null, value: s.value ?? null }));
    return ok({ saved: station.loginStats.length });
  });
  route('POST', '/api/agent/assist', 'agent', ({ station, body }) => {
    need(body.type, 'type kerak');
    const a = { id: uuid(), type: body.type, message: body.message ?? null, at: iso(Date.now()) };
    station.assists.push(a);
    return ok(a, 201);
  });
  route('POST', '/api/agent/logs', 'agent', ({ station, multipart }) => {
    if (!multipart || !multipart.files.file) throw new HttpError(400, 'file kerak');
    const f = multipart.fields;
    const upload = { reason: f.reason ?? null, agentVersion: f.agentVersion ?? null, dirtyShutdownAt: f.dirtyShutdownAt ?? null,
      faultCode: f.faultCode ?? null, faultModule: f.faultModule ?? null, faultAddress: f.faultAddress ?? null,
      faultTimeUtc: f.faultTimeUtc ?? null, fileName: multipart.files.file.filename, fileSize: multipart.files.file.size, at: iso(Date.now()) };
    station.logUploads.push(upload);
    return ok(upload, 201);
  });
  route('POST', '/api/agent/content-source/ready', 'agent', ({ station, body }) => {
    station.contentSource = need(body.gameShareUnc, 'gameShareUnc kerak');
    return ok({ gameShareUnc: station.contentSource });
  });
  route('POST', '/api/agent/games/:id/manifest', 'agent', ({ station, body, params }) => {
    if (!state.library.some((g) => g.gameId === params.id)) throw new HttpError(404, "O'yin topilmadi");
    if (!Array.isArray(body.files)) throw new HttpError(400, 'files kerak');
    const m = { manifestId: uuid(), gameId: params.id, version: body.version ?? null, targetSubpath: body.targetSubpath ?? null,
      totalBytes: body.totalBytes != null ? String(body.totalBytes) : null, hashAlgo: body.hashAlgo ?? null,
      files: body.files, publishedBy: station.id, publishedAt: iso(Date.now()) };
    state.manifests.set(params.id, m);
    return ok({ manifestId: m.manifestId, gameId: m.gameId }, 201);
  });

  // ── Content ─────────────────────────────────────────────────────────────────
  const packageAsTariff = (p) => ({ id: p.id, name: p.name, billingType: 'PACKAGE', sortOrder: p.sortOrder ?? null,
    dayType: 'EVERYDAY', windowFrom: null, windowTo: null, packageDuration: p.packageDuration, effPackage: p.packagePrice });
  route('GET', '/api/agent/tariffs', 'agent', () => ok([...state.tariffs, ...state.packages.map(packageAsTariff)]));
  route('GET', '/api/agent/packages', 'agent', ({ query }) => {
    const id = query.get('customerId');
    const c = id ? S.findCustomer(id) : null;
    if (id && !c) throw new HttpError(400, 'Mijoz topilmadi');
    return ok({ packages: state.packages.map((p) => ({ id: p.id, name: p.name, packageDuration: p.packageDuration,
      packagePrice: p.packagePrice, affordable: c ? c.balance >= p.packagePrice : null })) });
  });
  route('GET', '/api/agent/customer/balance', 'agent', ({ query }) => {
    const c = S.findCustomer(query.get('customerId'));
    if (!c) throw new HttpError(404, 'Mijoz topilmadi');
    return ok({ customerId: c.id, balance: c.balance });
  });
  route('GET', '/api/agent/library', 'agent', ({ station }) => ok(state.library.map((g) => {
    const local = station.library[g.gameId] || {};
    return { gameId: g.gameId, state: local.state || 'NOT_SYNCED', progressPercent: local.progressPercent ?? null,
      targetPath: local.targetPath ?? null, game: g.game };
  })));
  route('GET', '/api/agent/apps', 'agent', () => ok(state.apps));
  route('GET', '/api/agent/tournaments', 'agent', ({ query }) => {
    const wanted = (query.get('status') || '').split(',').map((s) => s.trim().toUpperCase()).filter(Boolean);
    return ok(state.tournaments.filter((t) => !wanted.length || wanted.includes(t.status)).map((t) => ({
      id: t.id, title: t.title, game: t.game, status: t.status, startAt: t.startAt, prizePool: t.prizePool,
      slotsTotal: t.slotsTotal, slotsTaken: t.registered.length })));
  });
  route('GET', '/api/agent/leaderboard', 'agent', ({ station, query }) => {
    const metric = (query.get('metric') || 'SPENT').toUpperCase();
    const period = (query.get('period') || 'WEEK').toUpperCase();
    const lb = state.leaderboard;
    if (!lb.metrics.includes(metric) || !(period in lb.periods)) throw new HttpError(400, "metric yoki period noto'g'ri");
    const since = lb.periods[period] == null ? 0 : Date.now() - lb.periods[period] * 86400000;
    const limit = Math.min(100, Math.max(1, parseInt(query.get('limit'), 10) || 20));
    const value = (c) => metric === 'SPENT' ? S.totalSpent(c.id, since) : metric === 'PLAYTIME' ? S.playSeconds(c.id, since) : c.loyaltyPoints;
    const all = state.customers.map((c) => ({ customerId: c.id, displayName: c.username, value: value(c) }))
      .filter((r) => r.value > 0).sort((a, b) => b.value - a.value).map((r, i) => ({ rank: i + 1, ...r }));
    const s = S.activeSession(station.id);
    const me = s ? all.find((r) => r.customerId === s.customerId) || null : null;
    return ok({ metric, period, rows: all.slice(0, limit), me });
  });
  route('GET', '/api/agent/restrictions', 'agent', () => ok(state.restrictions));
  route('GET', '/api/agent/overlay-config', 'agent', () => ok(state.overlayConfig));
  route('GET', '/api/agent/i18n', 'agent', () => ok(state.i18n));
  route('GET', '/api/agent/config-sets', 'agent', () => ok(state.configSets));
  route('GET', '/api/agent/cleanup-policy', 'agent', () => ok(state.cleanupPolicy));
  route('GET', '/api/agent/version', 'agent', () => ok(state.agentVersion));
  route('GET', '/api/agent/rewards', 'agent', () => ok(state.rewards.map((r) => ({ id: r.id, title: r.title,
    description: r.description, costPoints: r.costPoints, imageUrl: r.imageUrl, available: r.stock > 0 }))));
  route('GET', '/api/agent/menu', 'agent', () => ok(state.menu));
  route('GET', '/api/agent/promos', 'agent', () => {
    const now = Date.now();
    return ok(state.promos.filter((p) => Date.parse(p.startsAt) <= now && now < Date.parse(p.endsAt))
      .map(({ id, title, description, ctaText, ctaUrl }) => ({ id, title, description, ctaText, ctaUrl })));
  });
  route('GET', '/api/agent/announcements', 'agent', ({ query }) => {
    const lang = (query.get('lang') || '').toLowerCase();
    return ok(state.announcements.filter((a) => !lang || a.lang === lang)
      .sort((a, b) => Number(b.pinned) - Number(a.pinned))
      .map(({ id, title, body, pinned }) => ({ id, title, body, pinned })));
  });
  route('GET', '/api/agent/top-games', 'agent', ({ query }) => {
    const limit = Math.min(50, Math.max(1, parseInt(query.get('limit'), 10) || 5));
    const byGame = new Map();
    for (const r of state.gameSessions.values()) {
      const g = state.library.find((x) => (x.game.processNames || []).some((p) => p.toLowerCase() === String(r.processName).toLowerCase()));
      if (!g) continue;
      const row = byGame.get(g.gameId) || { gameId: g.gameId, name: g.game.name, slug: g.slug, iconUrl: g.game.iconUrl, playCount: 0, totalSeconds: 0 };
      row.playCount += 1;
      row.totalSeconds += r.durationSeconds || 0;
      byGame.set(g.gameId, row);
    }
    return ok([...byGame.values()].sort((a, b) => b.playCount - a.playCount || b.totalSeconds - a.totalSeconds).slice(0, limit));
  });
  route('GET', '/api/agent/customer/stats', 'agent', ({ station }) => {
    const s = S.activeSession(station.id);
    const c = s && S.findCustomer(s.customerId);
    if (!c) return ok({ hasData: false, totalHours: null, sessionCount: null, loyaltyPoints: null, totalSpent: null });
    return ok({ hasData: true, totalHours: Math.round(S.playSeconds(c.id) / 360) / 10,
      sessionCount: state.sessions.filter((x) => x.customerId === c.id).length,
      loyaltyPoints: c.loyaltyPoints, totalSpent: S.totalSpent(c.id) });
  });

  // ── Billing sessions ────────────────────────────────────────────────────────
  function guardStart(station, customer) {
    const mine = S.activeSession(station.id);
    if (mine) throw new HttpError(409, 'Stansiyada sessiya allaqachon ochiq', { code: 'STATION_BUSY', sessionId: mine.id });
    if (S.customerSession(customer.id)) throw new HttpError(409, 'Mijozning boshqa stansiyada sessiyasi bor', { code: 'ACTIVE_SESSION_ELSEWHERE' });
  }
  const short = (c, required) => new HttpError(402, 'Balans yetarli emas', { balance: c.balance, required });

  route('GET', '/api/agent/session/current/billing', 'agent', ({ station }) => {
    const s = S.activeSession(station.id);
    return ok(s ? S.billingDto(s) : null);
  });
  function startPayg(station, c, origin) {
    guardStart(station, c);
    const t = S.paygTariff();
    if (!t) throw new HttpError(409, 'Daqiqali tarif yo\'q', { code: 'STATION_UNAVAILABLE' });
    const required = Math.max(state.theme.paygMinBalance ?? 0, S.perMinute(t));
    if (c.balance < required) throw short(c, required);
    return S.startSession(station, c, t, 'PER_MINUTE', 0, null, origin);
  }
  function startPackage(station, c, packageId, origin) {
    const p = state.packages.find((x) => x.id === packageId);
    if (!p) throw new HttpError(400, 'Paket topilmadi');
    guardStart(station, c);
    if (c.balance < p.packagePrice) throw short(c, p.packagePrice);
    S.addTransaction(c, 'PACKAGE', -p.packagePrice, p.name);
    const t = { ...p, effPackage: p.packagePrice };
    return S.startSession(station, c, t, 'PACKAGE', p.packagePrice, Date.now() + p.packageDuration * 60000, origin);
  }
  route('POST', '/api/agent/session/start', 'agent', ({ station, body }) =>
    ok(S.billingDto(startPayg(station, customerOf(need(body.customerId, 'customerId kerak')))), 201));
  route('POST', '/api/agent/session/start-package', 'agent', ({ station, body }) =>
    ok(S.billingDto(startPackage(station, customerOf(need(body.customerId, 'customerId kerak')), body.tariffId)), 201));
  route('POST', '/api/agent/session/extend', 'agent', ({ station, body }) => {
    const minutes = parseInt(body.minutes, 10);
    if (!(minutes > 0)) throw new HttpError(400, "minutes noto'g'ri");
    const s = S.activeSession(station.id);
    if (!s) throw new HttpError(409, "Faol sessiya yo'q");
    if (s.endTime == null) throw new HttpError(400, "Ochiq sessiyani uzaytirib bo'lmaydi");
    const c = S.findCustomer(s.customerId);
    const cost = Math.ceil(minutes * s.tariff.packagePrice / s.tariff.packageDuration);
    if (c.balance < cost) throw short(c, cost);
    S.addTransaction(c, 'EXTEND', -cost, `+${minutes} min`);
    s.prepaid += cost;
    s.endTime += minutes * 60000;
    return ok(S.billingDto(s));
  });
  route('POST', '/api/agent/session/end', 'agent', ({ station, body, req }) => {
    const requestId = req.headers['x-end-request-id'] || null;
    const sessionId = req.headers['x-session-id'] || null;
    const done = (s) => ok({ sessionId: s.id, endedAt: iso(s.endedAt), reason: s.endReason, totalAmount: s.totalAmount,
      balance: (S.findCustomer(s.customerId) || {}).balance ?? null });
    const repeat = state.sessions.find((s) => s.stationId === station.id && s.status === 'ENDED'
      && ((requestId && s.endRequestId === requestId) || (sessionId && s.id === sessionId)));
    if (repeat) return done(repeat);
    const s = S.activeSession(station.id);
    if (!s) throw new HttpError(404, "Faol sessiya yo'q");
    if (sessionId && sessionId !== s.id) throw new HttpError(409, 'Sessiya mos kelmadi', { code: 'SESSION_MISMATCH' });
    return done(S.endSession(s, Date.now(), String(body.reason || 'unspecified'), requestId));
  });

  // ── Game sessions (refused without a billing session) ──────────────────────
  const gameRecord = (r, station) => ({ clientSessionUuid: r.clientSessionUuid, stationId: station.id, processName: r.processName ?? null,
    startedAt: r.startedAt ?? null, endedAt: r.endedAt ?? null, durationSeconds: r.durationSeconds ?? null,
    pcSessionId: r.pcSessionId ?? null, customerId: r.customerId ?? null });
  route('POST', '/api/agent/game-session/start', 'agent', ({ station, body }) => {
    need(body.clientSessionUuid, 'clientSessionUuid kerak');
    const s = S.activeSession(station.id);
    if (!s) throw new HttpError(403, 'no_billing_session', { code: 'no_billing_session' });
    const rec = gameRecord({ ...body, pcSessionId: body.pcSessionId || s.id }, station);
    state.gameSessions.set(rec.clientSessionUuid, rec);
    return ok(rec, 201);
  });
  route('POST', '/api/agent/game-session/end', 'agent', ({ body }) => {
    const rec = state.gameSessions.get(String(body.clientSessionUuid ?? ''));
    if (!rec) throw new HttpError(404, "O'yin sessiyasi topilmadi");
    rec.endedAt = body.endedAt ?? iso(Date.now());
    rec.durationSeconds = body.durationSeconds ?? rec.durationSeconds;
    return ok(rec);
  });
  route('POST', '/api/agent/game-session/batch', 'agent', ({ station, body }) => {
    const list = Array.isArray(body) ? body : body.sessions || body.items || body.records;
    if (!Array.isArray(list)) throw new HttpError(400, 'sessions kerak');
    let processed = 0, skipped = 0;
    for (const r of list) {
      const covered = r && r.clientSessionUuid && state.sessions.some((s) => s.stationId === station.id && s.id === r.pcSessionId);
      if (!covered) { skipped += 1; continue; }
      state.gameSessions.set(r.clientSessionUuid, gameRecord(r, station));
      processed += 1;
    }
    return ok({ received: list.length, processed, skipped });
  });

  // ── Orders ──────────────────────────────────────────────────────────────────
  route('POST', '/api/agent/order', 'agent', ({ station, body }) => {
    const s = S.activeSession(station.id);
    if (!s) throw new HttpError(409, "Faol sessiya yo'q");
    const c = S.findCustomer(s.customerId);
    const raw = Array.isArray(body.items) ? body.items : [];
    const items = raw.map((i) => ({ productId: i.productId ?? i.id, quantity: parseInt(i.quantity ?? i.qty, 10) }));
    if (!items.length || items.some((i) => !i.productId || !(i.quantity > 0))) throw new HttpError(400, "Buyurtma bo'sh yoki noto'g'ri");
    const lines = items.map((i) => {
      const m = state.menu.find((x) => x.id === i.productId);
      if (!m) throw new HttpError(400, `Mahsulot topilmadi: ${i.productId}`);
      if (m.stock != null && m.stock < i.quantity) throw new HttpError(409, `Qoldiq yetarli emas: ${m.name}`);
      return { productId: m.id, name: m.name, quantity: i.quantity, price: m.price };
    });
    const code = body.promoCode ?? body.promo ?? null;
    const promo = code ? state.promoCodes.find((p) => p.code.toLowerCase() === String(code).trim().toLowerCase()) : null;
    if (code && !promo) throw new HttpError(400, 'Promokod topilmadi');
    const gross = lines.reduce((sum, l) => sum + l.price * l.quantity, 0);
    const total = promo ? Math.round(gross * (100 - promo.percent) / 100) : gross;
    if (c.balance < total) throw short(c, total);
    for (const l of lines) { const m = state.menu.find((x) => x.id === l.productId); if (m.stock != null) m.stock -= l.quantity; }
    S.addTransaction(c, 'ORDER', -total, lines.map((l) => `${l.name} x${l.quantity}`).join(', '));
    const order = { id: uuid(), customerId: c.id, stationId: station.id, status: 'PENDING', total, promoCode: promo ? promo.code : null,
      items: lines, createdAt: iso(Date.now()) };
    state.orders.push(order);
    S.notify(c, 'Buyurtma qabul qilindi', `${lines.length} ta mahsulot, ${total} ${state.theme.currency}`);
    return ok(order, 201);
  });

  // ── PINs and check-in ───────────────────────────────────────────────────────
  route('POST', '/api/agent/operator/verify-pin', 'agent', ({ station, body }) => {
    const key = 'op:' + station.id;
    if (S.throttled(key)) throw new HttpError(429, "Juda ko'p urinish");
    const good = state.operatorPin != null && String(body.pin ?? '') === state.operatorPin;
    if (good) S.noteSuccess(key); else S.noteFailure(key);
    return ok({ ok: good });
  });
  route('POST', '/api/agent/customer/verify-pin', 'agent', ({ station, body }) => {
    const c = customerOf(need(body.customerId, 'customerId kerak'));
    const key = 'cpin:' + c.id;
    if (S.throttled(key)) throw new HttpError(429, "Juda ko'p urinish");
    const s = S.activeSession(station.id);
    if (!s || s.customerId !== c.id) throw new HttpError(400, "Bu stansiyada mijozning session yo'q");
    if (c.pinHash == null) throw new HttpError(400, "Mijoz PIN ni o'rnatmagan");
    if (!S.pinMatches(c.pinHash, body.pin)) { S.noteFailure(key); throw new HttpError(401, "PIN noto'g'ri"); }
    S.noteSuccess(key);
    return ok({ ok: true });
  });
  route('POST', '/api/agent/checkin', 'agent', ({ station, body }) => {
    const key = 'checkin:' + station.id;
    if (S.throttled(key)) throw new HttpError(429, "Juda ko'p urinish");
    const r = station.reservation;
    if (!r) throw new HttpError(404, "Bron yo'q");
    if (String(body.code ?? '').trim() !== r.code) { S.noteFailure(key); throw new HttpError(403, "Kod noto'g'ri"); }
    S.noteSuccess(key);
    station.reservation = null;
    r.checkedInAt = iso(Date.now());
    return ok({ bookingId: r.bookingId, customer: r.customer });
  });

  // ── Customer accounts: shared by /api/agent/customer/* and /api/customer/auth/* ──
  function register(body) {
    const phone = String(body.phone ?? '').trim();
    if (S.digits(phone).length < 9) throw new HttpError(400, "Telefon raqam noto'g'ri");
    if (!String(body.name ?? '').trim()) throw new HttpError(400, 'Ism kerak');
    if (!/^[A-Za-z0-9_.]{3,32}$/.test(String(body.username ?? ''))) throw new HttpError(400, "Login noto'g'ri");
    if (String(body.password ?? '').length < 6) throw new HttpError(400, 'Parol kamida 6 belgi');
    if (S.findCustomer(phone) || S.findCustomer(body.username)) throw new HttpError(409, 'Telefon yoki login band');
    if (!S.takeOtp(phone, 'register', body.code)) throw new HttpError(400, "Tasdiqlash kodi noto'g'ri");
    const c = { id: uuid(), username: body.username, phone, password: String(body.password), name: String(body.name).trim(),
      createdAt: iso(Date.now()), level: 1, xp: 0, xpForNextLevel: 200, tier: 'BRONZE', loyaltyPoints: 0,
      balance: 0, pinHash: null, settings: {}, notifications: [] };
    state.customers.push(c);
    return ok(issueCustomerTokens(c), 201);
  }
  function login(body) {
    const c = S.findCustomer(body.login);
    if (!c || c.password !== String(body.password ?? '')) throw new HttpError(401, "Login yoki parol noto'g'ri");
    return ok(issueCustomerTokens(c));
  }
  function requestRegisterOtp(body) {
    const phone = String(body.phone ?? '').trim();
    if (S.digits(phone).length < 9) throw new HttpError(400, "Telefon raqam noto'g'ri");
    if (S.findCustomer(phone)) throw new HttpError(409, "Bu raqam ro'yxatdan o'tgan");
    S.newOtp(phone, 'register');
    return ok({ phone, expiresInSeconds: 300 });
  }
  route('POST', '/api/agent/customer/register', 'agent', ({ body }) => register(body));
  route('POST', '/api/agent/customer/login', 'agent', ({ body }) => login(body));
  route('POST', '/api/agent/customer/password/request-otp', 'agent', ({ body }) => {
    const c = S.findCustomer(String(body.phone ?? ''));
    if (!c || S.digits(body.phone).length < 9) throw new HttpError(404, "Bu raqam ro'yxatdan o'tmagan");
    S.newOtp(c.phone, 'password');
    return ok({ phone: c.phone, expiresInSeconds: 300 });
  });
  route('POST', '/api/agent/customer/password/set', 'agent', ({ body }) => {
    const c = S.findCustomer(String(body.phone ?? ''));
    if (!c) throw new HttpError(404, "Bu raqam ro'yxatdan o'tmagan");
    if (String(body.newPassword ?? '').length < 6) throw new HttpError(400, 'Parol kamida 6 belgi');
    if (!S.takeOtp(c.phone, 'password', body.code)) throw new HttpError(400, "Tasdiqlash kodi noto'g'ri");
    c.password = String(body.newPassword);
    for (const [t, id] of state.refreshTokens) if (id === c.id) state.refreshTokens.delete(t);
    return ok({ changed: true });
  });
  route('POST', '/api/customer/auth/login', null, ({ body }) => login(body));
  route('POST', '/api/customer/auth/register', null, ({ body }) => register(body));
  route('POST', '/api/customer/auth/register/request-otp', null, ({ body }) => requestRegisterOtp(body));
  route('POST', '/api/customer/auth/refresh', null, ({ body }) => {
    const id = state.refreshTokens.get(String(body.refreshToken ?? ''));
    const c = id && S.findCustomer(id);
    if (!c) throw new HttpError(401, 'Refresh token yaroqsiz');
    state.refreshTokens.delete(body.refreshToken);
    return ok(issueCustomerTokens(c));
  });
  route('POST', '/api/customer/auth/logout', null, ({ body }) => {
    state.refreshTokens.delete(String(body.refreshToken ?? ''));
    return ok({ loggedOut: true });
  });

  // ── /api/customer/* (customer Bearer) ──────────────────────────────────────
  route('GET', '/api/customer/auth/me', 'customer', ({ customer, query }) =>
    ok(S.profileDto(customer, query.get('view') === 'identity')));
  route('POST', '/api/customer/auth/me/pin', 'customer', ({ customer, body }) => {
    if (customer.password !== String(body.currentPassword ?? '')) throw new HttpError(400, "Joriy parol noto'g'ri");
    if (!/^\d{4,6}$/.test(String(body.pin ?? ''))) throw new HttpError(400, "PIN 4-6 raqam bo'lishi kerak");
    customer.pinHash = S.hashPin(body.pin);
    return ok({ hasPin: true });
  });
  const SETTINGS = { volume: 'int', brightness: 'int', micVolume: 'int', micMuted: 'bool', outputDeviceName: 'string', language: 'string' };
  const settingsDto = (c) => Object.fromEntries(Object.keys(SETTINGS).map((k) => [k, c.settings[k] ?? null]));
  route('GET', '/api/customer/settings', 'customer', ({ customer }) => ok(settingsDto(customer)));
  route('PUT', '/api/customer/settings', 'customer', ({ customer, body }) => {
    for (const [k, v] of Object.entries(body)) {
      const kind = SETTINGS[k];
      if (!kind || v == null) continue;
      const fits = kind === 'int' ? Number.isInteger(v) && v >= 0 && v <= 100 : typeof v === (kind === 'bool' ? 'boolean' : 'string');
      if (!fits) throw new HttpError(400, `${k} noto'g'ri`);
      customer.settings[k] = v;
    }
    return ok(settingsDto(customer));
  });
  route('GET', '/api/customer/sessions', 'customer', ({ customer, query }) => {
    const list = state.sessions.filter((s) => s.customerId === customer.id).sort((a, b) => b.startedAt - a.startedAt)
      .map((s) => {
        const st = state.stations.find((x) => x.id === s.stationId);
        const end = s.status === 'ACTIVE' ? Date.now() : s.endedAt;
        return { id: s.id, stationLabel: st ? st.label : null, tariffName: s.tariff.name, billingType: s.billingType,
          status: s.status, startedAt: iso(s.startedAt), endedAt: iso(s.endedAt),
          durationSeconds: Math.floor((end - s.startedAt) / 1000),
          amount: 100 * (s.status === 'ACTIVE' ? S.accrued(s, end) : s.totalAmount) }; // minor units (1/100)
      });
    return ok(S.paginate(list, query));
  });
  route('GET', '/api/customer/orders', 'customer', ({ customer, query }) =>
    ok(S.paginate(state.orders.filter((o) => o.customerId === customer.id).reverse(), query)));
  route('GET', '/api/customer/transactions', 'customer', ({ customer, query }) =>
    ok(S.paginate(state.transactions.filter((t) => t.customerId === customer.id).reverse(), query)));
  route('POST', '/api/customer/rewards/:id/redeem', 'customer', ({ customer, params }) => {
    const r = state.rewards.find((x) => x.id === params.id);
    if (!r) throw new HttpError(404, 'Sovg\'a topilmadi');
    if (r.stock <= 0) throw new HttpError(409, 'Sovg\'a qolmagan');
    if (customer.loyaltyPoints < r.costPoints) throw new HttpError(400, 'Ballar yetarli emas');
    customer.loyaltyPoints -= r.costPoints;
    r.stock -= 1;
    S.notify(customer, "Sovg'a olindi", r.title);
    return ok({ rewardId: r.id, loyaltyPoints: customer.loyaltyPoints });
  });
  route('POST', '/api/customer/tournaments/:id/register', 'customer', ({ customer, params }) => {
    const t = state.tournaments.find((x) => x.id === params.id);
    if (!t) throw new HttpError(404, 'Turnir topilmadi');
    if (t.status !== 'UPCOMING') throw new HttpError(409, "Ro'yxatga olish yopiq");
    if (t.registered.includes(customer.id)) throw new HttpError(409, "Siz allaqachon ro'yxatdasiz");
    if (t.registered.length >= t.slotsTotal) throw new HttpError(409, "Joy qolmagan");
    t.registered.push(customer.id);
    S.notify(customer, "Turnirga ro'yxatdan o'tdingiz", t.title);
    return ok({ tournamentId: t.id, slotsTaken: t.registered.length }, 201);
  });
  route('GET', '/api/customer/notifications', 'customer', ({ customer, query }) => {
    const limit = Math.min(100, Math.max(1, parseInt(query.get('limit'), 10) || 20));
    const all = [...customer.notifications].reverse();
    const items = (query.get('unreadOnly') === 'true' ? all.filter((n) => !n.readAt) : all).slice(0, limit);
    return ok({ items, unreadCount: all.filter((n) => !n.readAt).length });
  });
  route('POST', '/api/customer/notifications/read', 'customer', ({ customer, body }) => {
    const ids = Array.isArray(body.ids) ? body.ids : null;
    if (!ids && body.all !== true) throw new HttpError(400, 'ids yoki all kerak');
    let marked = 0;
    for (const n of customer.notifications)
      if (!n.readAt && (!ids || ids.includes(n.id))) { n.readAt = iso(Date.now()); marked += 1; }
    return ok({ marked });
  });

  // Per-game launcher config backup: upload-url → PUT the bytes → commit → list.
  route('POST', '/api/customer/config-sync/upload-url', 'customer', ({ customer, body, req }) => {
    need(body.gameKey, 'gameKey kerak');
    const size = Number(body.size);
    if (!Number.isInteger(size) || size < 0 || size > 10 * 1024 * 1024) throw new HttpError(400, "size noto'g'ri");
    if (!/^[0-9a-fA-F]{64}$/.test(String(body.sha256 ?? ''))) throw new HttpError(400, "sha256 noto'g'ri");
    const blob = { blobId: uuid(), customerId: customer.id, gameKey: body.gameKey, size, sha256: body.sha256.toLowerCase(),
      sig: crypto.randomBytes(16).toString('base64url'), bytes: null, committedAt: null };
    state.configBlobs.set(blob.blobId, blob);
    const base = `http://${req.headers.host}/blobs/${blob.blobId}?sig=${blob.sig}`;
    return ok({ blobId: blob.blobId, uploadUrl: base, method: 'PUT', expiresAt: iso(Date.now() + 15 * 60000) });
  });
  route('POST', '/api/customer/config-sync/commit', 'customer', ({ customer, body }) => {
    const b = state.configBlobs.get(String(body.blobId ?? ''));
    if (!b || b.customerId !== customer.id) throw new HttpError(404, 'Blob topilmadi');
    if (!b.bytes) throw new HttpError(409, 'Blob yuklanmagan');
    if (b.gameKey !== body.gameKey || b.size !== Number(body.size) || b.sha256 !== String(body.sha256 ?? '').toLowerCase())
      throw new HttpError(400, 'Blob mos kelmadi');
    for (const other of state.configBlobs.values())
      if (other !== b && other.customerId === customer.id && other.gameKey === b.gameKey && other.committedAt) state.configBlobs.delete(other.blobId);
    b.committedAt = iso(Date.now());
    return ok({ blobId: b.blobId, committedAt: b.committedAt });
  });
  route('GET', '/api/customer/config-sync', 'customer', ({ customer, req }) => ok([...state.configBlobs.values()]
    .filter((b) => b.customerId === customer.id && b.committedAt)
    .map((b) => ({ blobId: b.blobId, gameKey: b.gameKey, size: b.size, sha256: b.sha256, updatedAt: b.committedAt,
      downloadUrl: `http://${req.headers.host}/blobs/${b.blobId}?sig=${b.sig}` }))));
  route('PUT', '/blobs/:id', null, ({ params, query, raw }) => {
    const b = state.configBlobs.get(params.id);
    if (!b || query.get('sig') !== b.sig) throw new HttpError(403, 'Imzo yaroqsiz');
    if (raw.length !== b.size || crypto.createHash('sha256').update(raw).digest('hex') !== b.sha256) throw new HttpError(400, 'Hajm yoki sha256 mos emas');
    b.bytes = raw;
    return [200, { blobId: b.blobId }];
  });
  route('GET', '/blobs/:id', null, ({ params, query }) => {
    const b = state.configBlobs.get(params.id);
    if (!b || !b.bytes || query.get('sig') !== b.sig) throw new HttpError(404, 'Blob topilmadi');
    return [200, b.bytes];
  });

  return { startPayg, startPackage };
};
