// Stand-in for the device's agent on a file relay (p=5): answers the file commands over the --files folder, paths kept inside it.
'use strict';
const fs = require('fs');
const path = require('path');

const messages = { ENOENT: 'Not found', EEXIST: 'Already exists', ENOTDIR: 'Not a folder', EISDIR: 'Is a folder', ENOTEMPTY: 'Folder not empty' };

module.exports = function (ws, params, ctx) {
  const root = ctx.files ? path.resolve(ctx.files) : null;
  // A path relative to the served folder ("" = the folder itself); one that leaves it is refused.
  function inside(...parts) {
    if (!root) throw new Error('No files folder');
    const full = path.resolve(root, ...parts.map((p) => String(p == null ? '' : p)));
    if (full !== root && !full.startsWith(root + path.sep)) throw new Error('Access denied');
    return full;
  }
  function entry(name) {
    const n = String(name || '');
    if (!n || n === '.' || n === '..' || /[\\/]/.test(n)) throw new Error('Invalid name');
    return n;
  }
  const commands = {
    ls: (c) => {
      const dir = inside(c.path);
      return { dir: fs.readdirSync(dir).map((n) => {
        const st = fs.statSync(path.join(dir, n));
        return { n, t: st.isDirectory() ? 'd' : 'f', s: st.isDirectory() ? 0 : st.size, d: st.mtime.toISOString() };
      }) };
    },
    download: (c) => ({ data: fs.readFileSync(inside(c.path)).toString('base64') }),
    upload: (c) => { fs.writeFileSync(inside(c.path, entry(c.name)), Buffer.from(String(c.data || ''), 'base64')); },
    rm: (c) => { fs.rmSync(inside(c.path, entry(c.name)), { recursive: true }); },
    rename: (c) => {
      const to = inside(c.path, entry(c.newname));
      if (fs.existsSync(to)) throw Object.assign(new Error('exists'), { code: 'EEXIST' });
      fs.renameSync(inside(c.path, entry(c.oldname)), to);
    },
    mkdir: (c) => { fs.mkdirSync(inside(c.path)); },
  };
  ws.on('message', (msg, isBinary) => {
    if (isBinary) return;
    let cmd;
    try { cmd = JSON.parse(msg.toString('utf8')); } catch (e) { return; }
    if (!cmd || typeof cmd !== 'object') return;
    const reply = { reqid: cmd.reqid };
    const handler = Object.prototype.hasOwnProperty.call(commands, cmd.action) ? commands[cmd.action] : null;
    if (!handler) reply.error = 'Unknown action';
    else {
      try { Object.assign(reply, handler(cmd) || { result: 'ok' }); }
      catch (e) { reply.error = messages[e.code] || e.message; }
    }
    if (ws.readyState === 1) ws.send(JSON.stringify(reply));
  });
};
