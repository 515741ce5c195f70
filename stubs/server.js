// Stand-in for the remote-access server, for tests and local tries: control channel and relay routing on 127.0.0.1.
'use strict';
const http = require('http');
const fs = require('fs');
const path = require('path');
const crypto = require('crypto');
const { WebSocketServer } = require('ws');

function arg(name, fallback) {
  const i = process.argv.indexOf('--' + name);
  return i >= 0 && i + 1 < process.argv.length ? process.argv[i + 1] : fallback;
}

const dataFile = path.resolve(arg('data', path.join(__dirname, 'data.json')));
const data = JSON.parse(fs.readFileSync(dataFile, 'utf8'));
const files = arg('files', null) ? path.resolve(arg('files')) : null;
const ctx = { data, files };
const controls = new Set();

const logins = new Set();       // login cookies handed out on the control channel, accepted like the auth token
const invites = new Map();      // publicid -> { nodeid, code, expireTime }
const groups = new Map();       // meshid of a temporary session group -> { lease, machine, windowsUser, sessionId }

function findNode(nodeid) { return data.nodes.find((n) => n.nodeid === nodeid) || null; }
function publicNode(n) { const c = Object.assign({}, n); delete c.sessions; delete c.access; return c; }
function token(bytes) { return crypto.randomBytes(bytes).toString('hex'); }
function newCode(digits) { let s = ''; for (let i = 0; i < digits; i++) s += crypto.randomInt(10); return s; }
function broadcast(obj) { const text = JSON.stringify(obj); for (const ws of controls) if (ws.readyState === 1) ws.send(text); }
function fail(text) { throw new Error(text); }
function requireNode(cmd) { return findNode(cmd.nodeid) || fail('Access denied'); }
function online(n) { return (Number(n.conn) & 1) !== 0; }
function sessionToken(n, s) { return crypto.createHash('sha256').update(data.auth + '|' + n.nodeid + '|' + s.SessionId).digest('hex'); }

// The node's device access: its 9-digit device ID (devid) and a 6-digit one-time code, replaced when rotated or expired.
function deviceAccess(node, rotate) {
  if (!online(node)) fail('Device offline');
  if (!/^[0-9]{9}$/.test(String(node.devid || ''))) fail('Access denied');
  const now = Date.now();
  if (!node.access) node.access = {};
  if (rotate || !node.access.accessCode || node.access.accessExpireTime <= now) {
    node.access.accessCode = newCode(6);
    node.access.accessExpireTime = now + 10 * 60 * 1000;
  }
  return { nodeid: node.nodeid, deviceCode: node.devid, accessCode: node.access.accessCode, accessExpireTime: node.access.accessExpireTime };
}

// Each handler returns the reply's data; a thrown error becomes the reply's result text. Success is "OK", as the client compares it.
const handlers = {
  getAlmetiaDeviceAccess: (cmd) => deviceAccess(requireNode(cmd), false),
  rotateAlmetiaDeviceAccess: (cmd) => deviceAccess(requireNode(cmd), true),
  createAlmetiaInvite: (cmd) => {
    const node = requireNode(cmd);
    const minutes = Number(cmd.expire);
    if (!(minutes > 0 && minutes <= 1440)) fail('Invalid expire');
    const publicid = token(8);
    const invite = { nodeid: node.nodeid, code: newCode(9), expireTime: Date.now() + minutes * 60000 };
    invites.set(publicid, invite);
    return { nodeid: node.nodeid, nodeName: node.name, publicid, inviteCode: invite.code, expireTime: invite.expireTime };
  },
  removeDeviceShare: (cmd) => {
    const invite = invites.get(cmd.publicid);
    if (!invite || invite.nodeid !== cmd.nodeid) fail('Unknown invitation');
    invites.delete(cmd.publicid);
    return { nodeid: cmd.nodeid, publicid: cmd.publicid };
  },
  // The agent's answer to a userSessions message: its Windows sessions keyed by session id.
  msg: (cmd) => {
    if (cmd.type !== 'userSessions') fail('Unknown message type');
    const node = requireNode(cmd);
    if (!online(node)) fail('Unable to route');
    const sessions = {};
    for (const s of node.sessions || []) sessions[String(s.SessionId)] = Object.assign({ AlmetiaSessionToken: sessionToken(node, s) }, s);
    return { nodeid: node.nodeid, type: 'userSessions', data: sessions };
  },
  sessions: (cmd) => {
    const node = requireNode(cmd);
    if (!online(node)) fail('Unable to route');
    return { nodeid: node.nodeid, sessions: (node.sessions || []).map((s, i) => ({
      choiceId: sessionToken(node, s).slice(0, 16), username: s.Username, domain: s.Domain, station: s.StationName, state: s.State, hasAlmetiaAgent: !!s.HasAlmetiaAgent, displayOrder: i })) };
  },
  beginAlmetiaSessionGroup: (cmd) => {
    if (!cmd.machine) fail('Missing machine');
    // The id is base64 (without '+' or '/'), and the settings name it in hex, as the client checks (AgentPackage.SameMeshId).
    let raw; do { raw = crypto.randomBytes(9); } while (/[+/]/.test(raw.toString('base64')));
    const meshid = 'mesh//' + raw.toString('base64');
    const mesh = { meshid, name: 'Session ' + cmd.machine + ' ' + (cmd.windowsUser || ''), type: 2 };
    const lease = token(16);
    data.meshes.push(mesh);
    groups.set(meshid, { lease, machine: cmd.machine, windowsUser: cmd.windowsUser, sessionId: cmd.sessionId });
    broadcast({ action: 'meshes', meshes: data.meshes });
    const msh = 'MeshName=' + mesh.name + '\r\nMeshType=2\r\nMeshID=0x' + raw.toString('hex').toUpperCase() +
      '\r\nServerID=' + crypto.createHash('sha384').update('stand-in ' + server.address().port).digest('hex').toUpperCase() +
      '\r\nMeshServer=ws://127.0.0.1:' + server.address().port + '/agent.ashx\r\n';
    return { meshid, name: mesh.name, token: lease, msh };
  },
  getAlmetiaSessionAgent: (cmd) => {
    const group = groups.get(cmd.meshid);
    if (!group || group.lease !== cmd.sessionLease) fail('Access denied');
    const node = data.nodes.find((n) => n.meshid === cmd.meshid && online(n));
    return node ? { nodeid: node.nodeid, name: node.name } : { result: 'No agent' };
  },
  endAlmetiaSessionGroup: (cmd) => {
    const group = groups.get(cmd.meshId);
    if (!group || group.lease !== cmd.lease) fail('Access denied');
    groups.delete(cmd.meshId);
    data.meshes = data.meshes.filter((m) => m.meshid !== cmd.meshId);
    data.nodes = data.nodes.filter((n) => n.meshid !== cmd.meshId);
    broadcast({ action: 'meshes', meshes: data.meshes });
    broadcast({ action: 'nodes', nodes: data.nodes.map(publicNode) });
    return { meshid: cmd.meshId };
  },
  removedevices: (cmd) => {
    const ids = Array.isArray(cmd.nodeids) ? cmd.nodeids : [];
    if (!ids.length || ids.some((id) => !findNode(id))) fail('Access denied');
    data.nodes = data.nodes.filter((n) => ids.indexOf(n.nodeid) < 0);
    broadcast({ action: 'nodes', nodes: data.nodes.map(publicNode) });
    return { nodeids: ids };
  },
};

function onControlMessage(ws, text) {
  let cmd;
  try { cmd = JSON.parse(text); } catch (e) { return; }
  if (!cmd || typeof cmd.action !== 'string') return;
  const reply = { action: cmd.action };
  const handler = Object.prototype.hasOwnProperty.call(handlers, cmd.action) ? handlers[cmd.action] : null;
  if (!handler) reply.result = 'Unknown action';
  else {
    try { Object.assign(reply, handler(cmd, ws) || {}); if (reply.result === undefined) reply.result = 'OK'; }
    catch (e) { reply.result = e.message; }
  }
  if (cmd.responseid !== undefined) reply.responseid = cmd.responseid;
  if (ws.readyState === 1) ws.send(JSON.stringify(reply));
}

function refuse(socket, code, text) {
  socket.write('HTTP/1.1 ' + code + ' ' + text + '\r\nConnection: close\r\nContent-Length: 0\r\n\r\n');
  socket.destroy();
}

const wss = new WebSocketServer({ noServer: true });
const server = http.createServer((req, res) => { res.statusCode = 404; res.end(); });
server.on('upgrade', (req, socket, head) => {
  const url = new URL(req.url, 'http://127.0.0.1');
  const params = url.searchParams;
  if (params.get('auth') !== data.auth && !logins.has(params.get('auth'))) return refuse(socket, 401, 'Unauthorized');
  if (url.pathname === '/control.ashx') {
    wss.handleUpgrade(req, socket, head, (ws) => {
      controls.add(ws);
      ws.on('close', () => controls.delete(ws));
      ws.on('error', () => controls.delete(ws));
      ws.on('message', (msg, isBinary) => { if (!isBinary) onControlMessage(ws, msg.toString('utf8')); });
      ws.send(JSON.stringify({ action: 'userinfo', userinfo: data.userinfo }));
      ws.send(JSON.stringify({ action: 'meshes', meshes: data.meshes }));
      ws.send(JSON.stringify({ action: 'nodes', nodes: data.nodes.map(publicNode) }));
      const login = token(16);
      logins.add(login);
      ws.send(JSON.stringify({ action: 'session', currentnode: data.currentnode || null, embeddedconsole: !!data.embeddedConsole, logincookie: login }));
    });
  } else if (url.pathname === '/meshrelay.ashx') {
    const files = params.get('p') === '5';
    // A file relay without a nodeid is the guest session's device (the --files folder); a nodeid given must be known.
    if ((!files || params.has('nodeid')) && !findNode(params.get('nodeid'))) return refuse(socket, 404, 'Not Found');
    if (!files && !params.get('tcpport')) return refuse(socket, 400, 'Bad Request');
    let relay;
    try { relay = require(files ? './relay-files' : './relay-tcp'); } catch (e) { return refuse(socket, 501, 'Not Implemented'); }
    wss.handleUpgrade(req, socket, head, (ws) => relay(ws, params, ctx));
  } else refuse(socket, 404, 'Not Found');
});

// --exit-with-stdin: a test starts it so; it ends when the test process that holds its stdin goes away.
if (process.argv.indexOf('--exit-with-stdin') >= 0) { process.stdin.on('end', () => process.exit(0)); process.stdin.resume(); }

server.listen(Number(arg('port', '0')), '127.0.0.1', () => {
  process.stdout.write('listening ' + server.address().port + '\n');
});
