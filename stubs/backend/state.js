// Stand-in for the club's backend: in-memory state and the billing rules it keeps.
// Seeded from seed.json on start; nothing is written to disk. Stations, agent keys and
// balances only come from the operator routes under /stub/ (see server.js).
// `events` tells server.js when a session starts ('started') or ends ('ended'), so it can push
// unlock/lock to the station.
'use strict';
const crypto = require('crypto');
const { EventEmitter } = require('events');
const fs = require('fs');
const path = require('path');

const seed = JSON.parse(fs.readFileSync(path.join(__dirname, 'seed.json'), 'utf8'));
const uuid = () => crypto.randomUUID();
const iso = (ms) => (ms == null ? null : new Date(ms).toISOString());
const digits = (s) => String(s ?? '').replace(/\D/g, '');

const state = {
  theme: seed.theme,
  stationDefaults: seed.stationDefaults,
  customers: seed.customers.map((c) => ({ ...c, balance: 0, pinHash: null, settings: {}, notifications: [] })),
  tariffs: seed.tariffs,
  packages: seed.packages,
  library: seed.library,
  apps: seed.apps,
  menu: seed.menu.map((m) => ({ ...m })),
  rewards: seed.rewards.map((r) => ({ ...r })),
  tournaments: seed.tournaments.map((t) => ({ ...t, registered: [...(t.registered || [])] })),
  leaderboard: seed.leaderboard,
  promos: seed.promos,
  promoCodes: seed.promoCodes,
  announcements: seed.announcements,
  i18n: seed.i18n,
  overlayConfig: seed.overlayConfig,
  restrictions: seed.restrictions,
  configSets: seed.configSets,
  cleanupPolicy: seed.cleanupPolicy,
  agentVersion: seed.agentVersion,
  stations: [],
  enrollTokens: new Map(),   // token -> { token, machineId (bound once approved) }
  enrollments: [],
  sessions: [],              // billing sessions
  transactions: [],
  orders: [],
  gameSessions: new Map(),   // clientSessionUuid -> record
  refreshTokens: new Map(),  // refresh token -> customerId
  sms: [],                   // outgoing SMS (OTP codes); the operator reads them at GET /stub/sms
  manifests: new Map(),      // gameId -> published manifest
  configBlobs: new Map(),    // blobId -> blob
  received: [],              // what stations emitted over Socket.IO
  operatorPin: null,
};

const events = new EventEmitter();

class HttpError extends Error {
  constructor(status, message, extra) { super(message); this.status = status; this.extra = extra; }
}

function findCustomer(key) {
  if (key == null || key === '') return null;
  const k = String(key).trim();
  const d = digits(k);
  return state.customers.find((c) => c.id === k || c.username.toLowerCase() === k.toLowerCase()
    || (d.length >= 9 && digits(c.phone) === d)) || null;
}

function addTransaction(customer, type, amount, description) {
  customer.balance += amount;
  const tx = { id: uuid(), customerId: customer.id, type, amount, balanceAfter: customer.balance, description, createdAt: iso(Date.now()) };
  state.transactions.push(tx);
  return tx;
}

function notify(customer, title, body) {
  customer.notifications.push({ id: uuid(), title, body, createdAt: iso(Date.now()), readAt: null });
}

// The PER_MINUTE tariff in force now: its day type and time window match, else the first one.
function paygTariff(now = new Date()) {
  const list = state.tariffs.filter((t) => t.billingType === 'PER_MINUTE')
    .sort((a, b) => (a.sortOrder ?? 0) - (b.sortOrder ?? 0));
  const hm = now.getHours() * 60 + now.getMinutes();
  const weekend = now.getDay() === 0 || now.getDay() === 6;
  const toMin = (s) => { const [h, m] = String(s).split(':').map(Number); return h * 60 + (m || 0); };
  const fits = (t) => {
    const day = (t.dayType || 'EVERYDAY').toUpperCase();
    if (day.includes('WEEKEND') && !weekend) return false;
    if (day.includes('WEEKDAY') && weekend) return false;
    if (!t.windowFrom || !t.windowTo) return true;
    const from = toMin(t.windowFrom), to = toMin(t.windowTo);
    return from <= to ? hm >= from && hm < to : hm >= from || hm < to;
  };
  return list.find(fits) || list[0] || null;
}

const perMinute = (t) => t.effPerMinute ?? Math.ceil((t.effHourly ?? t.effPerHour ?? 0) / 60);
const activeSession = (stationId) => state.sessions.find((s) => s.stationId === stationId && s.status === 'ACTIVE') || null;
const customerSession = (customerId) => state.sessions.find((s) => s.customerId === customerId && s.status === 'ACTIVE') || null;

// Pay-as-you-go sessions are charged per started minute (from meteredFrom) when they end; packages
// are paid up front, and a package continued per minute keeps what was prepaid.
function accrued(s, atMs) {
  if (s.billingType !== 'PER_MINUTE') return s.prepaid;
  return s.prepaid + Math.ceil(Math.max(0, atMs - s.meteredFrom) / 60000) * perMinute(s.tariff);
}

function endSession(s, endMs, reason, requestId) {
  const customer = findCustomer(s.customerId);
  if (s.billingType === 'PER_MINUTE' && customer) {
    const charge = Math.min(accrued(s, endMs) - s.prepaid, Math.max(0, customer.balance));
    if (charge > 0) addTransaction(customer, 'SESSION', -charge, `${s.tariff.name}: ${Math.ceil((endMs - s.meteredFrom) / 60000)} min`);
    s.totalAmount = s.prepaid + charge;
  } else {
    s.totalAmount = s.prepaid;
  }
  s.status = 'ENDED';
  s.endedAt = endMs;
  s.endReason = reason;
  s.endRequestId = requestId || null;
  events.emit('ended', s);
  return s;
}

// Ends what has run out by now: a package past its end time, or a pay-as-you-go session
// whose customer's balance is used up. A package whose customer's balance covers per-minute play
// goes on per minute instead (wallet continuation: PER_MINUTE, no end time).
function settle(now = Date.now()) {
  for (const s of state.sessions) {
    if (s.status !== 'ACTIVE') continue;
    if (s.endTime != null && now >= s.endTime) {
      const customer = findCustomer(s.customerId);
      const t = paygTariff();
      if (!t || !customer || customer.balance < perMinute(t)) { endSession(s, s.endTime, 'package_expired'); continue; }
      Object.assign(s, { tariff: t, billingType: 'PER_MINUTE', meteredFrom: s.endTime, endTime: null, endTimeSource: null });
    }
    if (s.billingType === 'PER_MINUTE') {
      const customer = findCustomer(s.customerId);
      const affordable = Math.floor(Math.max(0, customer ? customer.balance : 0) / perMinute(s.tariff));
      const until = s.meteredFrom + affordable * 60000;
      if (now > until) endSession(s, until, 'balance_exhausted');
    }
  }
}

// origin: 'station' (the agent's own start) or 'operator' (a walk-in the operator opened).
function startSession(station, customer, tariff, billingType, prepaid, endTime, origin = 'station') {
  const now = Date.now();
  const s = {
    id: uuid(), stationId: station.id, customerId: customer.id, tariff, billingType,
    startedAt: now, meteredFrom: now, endTime, endTimeSource: endTime != null ? 'PACKAGE' : null,
    prepaid, status: 'ACTIVE', endedAt: null, endReason: null, totalAmount: 0, origin,
  };
  state.sessions.push(s);
  events.emit('started', s);
  return s;
}

function billingDto(s, now = Date.now()) {
  const customer = findCustomer(s.customerId);
  const activeMs = Math.max(0, (s.status === 'ACTIVE' ? now : s.endedAt) - s.startedAt);
  const t = s.tariff;
  return {
    sessionId: s.id,
    status: s.status,
    billingType: s.billingType,
    tariffId: t.id,
    tariff: {
      id: t.id, name: t.name, billingType: s.billingType, packageDuration: t.packageDuration ?? null,
      effHourly: t.effHourly ?? null, effPackage: t.packagePrice ?? t.effPackage ?? null, effWindow: t.effWindow ?? null,
    },
    customer: customer ? { id: customer.id, name: customer.name } : null,
    startedAt: iso(s.startedAt),
    endTime: iso(s.endTime),
    endTimeSource: s.endTimeSource,
    pausedMs: 0,
    activeMs,
    totalAmount: s.status === 'ACTIVE' ? accrued(s, now) : s.totalAmount,
    totalMinutes: Math.floor(activeMs / 60000),
  };
}

const DEBIT_TYPES = new Set(['SESSION', 'PACKAGE', 'EXTEND', 'ORDER']);
function totalSpent(customerId, sinceMs = 0) {
  return state.transactions
    .filter((t) => t.customerId === customerId && DEBIT_TYPES.has(t.type) && Date.parse(t.createdAt) >= sinceMs)
    .reduce((sum, t) => sum - t.amount, 0);
}
function playSeconds(customerId, sinceMs = 0, now = Date.now()) {
  return state.sessions.filter((s) => s.customerId === customerId)
    .reduce((sum, s) => {
      const from = Math.max(s.startedAt, sinceMs), to = s.status === 'ACTIVE' ? now : s.endedAt;
      return sum + Math.max(0, Math.floor((to - from) / 1000));
    }, 0);
}

function profileDto(c, identityOnly) {
  const identity = { id: c.id, username: c.username, name: c.name, phone: c.phone, createdAt: c.createdAt };
  if (identityOnly) return identity;
  const ranked = [...state.customers].sort((a, b) => totalSpent(b.id) - totalSpent(a.id));
  return {
    ...identity,
    level: c.level, xp: c.xp, xpForNextLevel: c.xpForNextLevel, tier: c.tier,
    loyaltyPoints: c.loyaltyPoints, totalSpent: totalSpent(c.id),
    globalRank: ranked.findIndex((x) => x.id === c.id) + 1,
    balance: c.balance, hasPin: c.pinHash != null,
  };
}

function stationDto(st) {
  const r = st.reservation;
  return {
    id: st.id,
    label: st.label,
    number: st.number,
    status: activeSession(st.id) ? 'ACTIVE' : 'IDLE',
    logRetentionEnabled: state.stationDefaults.logRetentionEnabled,
    logRetentionDays: state.stationDefaults.logRetentionDays,
    iBronLocationId: st.iBronLocationId ?? null,
    theme: { ...state.theme, loginStats: st.loginStats },
    reservation: r ? {
      bookingId: r.bookingId, startTime: iso(r.startTime), endTime: iso(r.endTime),
      customer: r.customer, source: r.source,
    } : null,
  };
}

function paginate(list, query) {
  const page = Math.max(1, parseInt(query.get('page'), 10) || 1);
  const limit = Math.min(100, Math.max(1, parseInt(query.get('limit') ?? query.get('pageSize'), 10) || 20));
  const total = list.length;
  return {
    items: list.slice((page - 1) * limit, page * limit),
    pagination: { page, limit, total, totalPages: Math.max(1, Math.ceil(total / limit)) },
  };
}

function newOtp(phone, purpose) {
  const code = String(crypto.randomInt(0, 1000000)).padStart(6, '0');
  state.sms.push({ phone, purpose, code, sentAt: iso(Date.now()), used: false });
  return code;
}
function takeOtp(phone, purpose, code) {
  const d = digits(phone);
  const hit = [...state.sms].reverse().find((m) => digits(m.phone) === d && m.purpose === purpose && !m.used);
  if (!hit || hit.code !== String(code ?? '').trim() || Date.now() - Date.parse(hit.sentAt) > 5 * 60000) return false;
  hit.used = true;
  return true;
}

// Five wrong tries lock the key for a minute (answered with 429).
const throttles = new Map();
function throttled(key) {
  const t = throttles.get(key);
  return t != null && t.until > Date.now();
}
function noteFailure(key) {
  const t = throttles.get(key) || { fails: 0, until: 0 };
  t.fails += 1;
  if (t.fails >= 5) { t.fails = 0; t.until = Date.now() + 60000; }
  throttles.set(key, t);
}
const noteSuccess = (key) => throttles.delete(key);

const hashPin = (pin, salt = crypto.randomBytes(8).toString('hex')) =>
  salt + ':' + crypto.createHash('sha256').update(salt + String(pin)).digest('hex');
const pinMatches = (stored, pin) => stored != null && hashPin(pin, stored.split(':')[0]) === stored;

module.exports = {
  state, events, HttpError, uuid, iso, digits, findCustomer, addTransaction, notify, paygTariff, perMinute,
  activeSession, customerSession, accrued, endSession, settle, startSession, billingDto, totalSpent,
  playSeconds, profileDto, stationDto, paginate, newOtp, takeOtp, throttled, noteFailure, noteSuccess,
  hashPin, pinMatches,
};
