#!/usr/bin/env node
// Stand-in for the Electron.NET shell (the Electron host that ElectronNET.API 13.5.1 talks to).
// Electron itself can't be installed here, so this plain Node program takes its place: it lays out a
// working folder as the installer would, starts the .NET program with /electronPort and
// /electronWebPort, answers the program's socket.io bridge events, fetches each window's URL over
// HTTP as the renderer, and is driven by command lines on stdin. `node main.js --help` tells how.
'use strict';

const fs = require('fs');
const http = require('http');
const net = require('net');
const os = require('os');
const path = require('path');
const readline = require('readline');
const { spawn, execFileSync } = require('child_process');

const REPO = path.resolve(__dirname, '..', '..');
const USAGE = `Stand-in for the Electron.NET shell.

usage: node stubs/electron/main.js [options] [--] [shell switches...]

options (env var in brackets):
  --program PATH     the .NET program; a .dll is run with dotnet
                     [ELECTRON_STANDIN_PROGRAM] (default src/bin/Debug/net10.0/Lorvitor.Datastore.dll)
  --workdir DIR      working folder laid out as installed; kept between runs
                     [ELECTRON_STANDIN_WORKDIR] (default: a new folder under ${os.tmpdir()})
  --reset            empty the working folder first
  --setting K=V      set K in the Shared appsettings.json (nested keys with ':'); repeatable
  --default-data DIR the default-data recording, copied to AppData default_data/parameter-list
                     (default stubs/lorvitorcmd/parameter-list, copied once)
  --sqlserver        start the SQL Server stand-in first and store its connection string
  --timeout SEC      how long a stdin command waits for what it needs (default 60)
  --quiet            don't pass the program's own output through ([app] lines)
  --verbose          print every bridge event
  --layout-only      lay out the working folder, print it and stop
  --attach           start no program: print the bridge port and answer a program started
                     elsewhere with /electronPort=<port> (e.g. by the tests); its exit is only printed
The first argument that is not an option, and all after it, are the shell's command line that the
program reads with App.CommandLine (e.g. --arg1=sync).

stdin commands (one a line; each waits for what it needs, up to --timeout):
  ipc CHANNEL [JSON]   the main window's front end sends CHANNEL with the JSON (or text)
  dialog PATH...       answer the pending (or next) open/save dialog; quote paths with spaces
  button N             answer the pending (or next) message box with button N
  cancel               cancel the pending (or next) dialog or message box
  menu LABEL           click a menu item by label (or path "File > Reload")
  close [ID]           the user closes a window (default: the main window)
  windows              list the open windows
  wait TEXT            wait until a printed line (after the last wait's match) contains TEXT
  sleep SEC            pause
  quit                 the user closes the main window; the program is expected to exit
Everything the program does to the shell is printed as one "[shell] ..." line.`;

// ---------------------------------------------------------------- options
function parseOptions(argv) {
  const o = {
    program: process.env.ELECTRON_STANDIN_PROGRAM || path.join(REPO, 'src/bin/Debug/net10.0/Lorvitor.Datastore.dll'),
    workdir: process.env.ELECTRON_STANDIN_WORKDIR || '',
    settings: [], timeout: 60, switches: new Map(), plainArgs: [],
  };
  const withValue = { '--program': 'program', '--workdir': 'workdir', '--default-data': 'defaultData', '--timeout': 'timeout' };
  const flags = { '--reset': 'reset', '--sqlserver': 'sqlserver', '--quiet': 'quiet', '--verbose': 'verbose', '--layout-only': 'layoutOnly', '--attach': 'attach' };
  let i = 0;
  for (; i < argv.length; i++) {
    const [name, inline] = argv[i].split(/=(.*)/s);
    if (argv[i] === '--') { i++; break; }
    if (argv[i] === '--help' || argv[i] === '-h') { console.log(USAGE); process.exit(0); }
    if (flags[name] && inline === undefined) o[flags[name]] = true;
    else if (withValue[name] || name === '--setting') {
      const v = inline !== undefined ? inline : argv[++i];
      if (v === undefined) fail(`${name} needs a value`);
      if (name === '--setting') o.settings.push(v); else o[withValue[name]] = v;
    } else break;
  }
  for (const a of argv.slice(i)) {   // Chromium-style switches: --name or --name=value
    const m = /^--?([^=]+)(?:=(.*))?$/s.exec(a);
    if (m) o.switches.set(m[1].toLowerCase(), m[2] === undefined ? '' : m[2]); else o.plainArgs.push(a);
  }
  o.timeout = Number(o.timeout) * 1000 || 60000;
  o.program = path.resolve(o.program);
  return o;
}

function fail(msg) { console.error(`[shell] ${msg}`); process.exit(2); }

const opt = parseOptions(process.argv.slice(2));

// ---------------------------------------------------------------- output and waiting
const printed = [];       // every printed line, for `wait`
let waitCursor = 0;
const waiters = new Set();

function out(line) {
  console.log(line);
  printed.push(line);
  changed();
}
function say(msg) { out(`[shell] ${msg}`); }
function q(s) { return JSON.stringify(s === undefined || s === null ? '' : String(s)); }
function json(v) { return typeof v === 'string' ? v : JSON.stringify(v); }

// Resolves when pred() turns true (checked after every state change), or with false on timeout.
function until(pred, ms = opt.timeout) {
  if (pred()) return Promise.resolve(true);
  return new Promise((resolve) => {
    const w = { pred, resolve, timer: setTimeout(() => { waiters.delete(w); resolve(false); }, ms) };
    waiters.add(w);
  });
}
function changed() {
  for (const w of [...waiters]) {
    if (w.pred()) { waiters.delete(w); clearTimeout(w.timer); w.resolve(true); }
  }
}
const sleep = (ms) => new Promise((r) => setTimeout(r, ms));

// ---------------------------------------------------------------- working folder layout
// The program finds its files through .NET special folders, which on Linux are:
//   ProgramFilesX86 = ""  -> "Lorvitor Medical/BelroNia/Shared" is relative to the cwd (= workdir)
//   ApplicationData = $HOME/.config, MyDocuments = $HOME/Documents (both only if the folder exists)
//   CommonApplicationData = /usr/share (fixed; not redirected here)
// and it starts the analysis tool with WorkingDirectory @"c:\", a folder named `c:\` in the cwd.
// layoutWorkdir() makes all of that and returns the environment for the program.
function layoutWorkdir(dir) {
  if (opt.reset) fs.rmSync(dir, { recursive: true, force: true });
  const home = path.join(dir, 'home');
  const shared = path.join(dir, 'Lorvitor Medical', 'BelroNia', 'Shared');
  const appData = path.join(home, '.config', 'Lorvitor Medical', 'BelroNia');
  for (const d of [shared, path.join(home, 'Documents'), appData, path.join(dir, 'c:\\')]) fs.mkdirSync(d, { recursive: true });

  // The installed program's content root: the web host's content root is the cwd, so the
  // program folder's own files are linked into the working folder.
  const progDir = path.dirname(opt.program);
  for (const name of ['appsettings.json', 'wwwroot', 'ClientApp']) {
    const from = path.join(progDir, name), to = path.join(dir, name);
    if (fs.existsSync(from) && !fs.existsSync(to)) fs.symlinkSync(from, to);
  }

  // Shared appsettings.json, as a fresh install leaves it: the program's settings, with the
  // connection string token that the Database screen replaces.
  const settingsFile = path.join(shared, 'appsettings.json');
  if (!fs.existsSync(settingsFile)) {
    let base = {};
    try { base = JSON.parse(fs.readFileSync(path.join(progDir, 'appsettings.json'), 'utf8')); } catch { /* none */ }
    writeSettings(settingsFile, base);
  }
  for (const kv of opt.settings) {
    const at = kv.indexOf('=');
    if (at < 1) fail(`--setting needs KEY=VALUE, got ${kv}`);
    setSetting(settingsFile, kv.slice(0, at), kv.slice(at + 1));
  }

  const registry = layoutRegistry(dir);
  layoutDefaultData(appData);

  // cmd.exe (which starts the analysis tool) is stubs/cmd's, found on the PATH.
  const PATH = [path.join(REPO, 'stubs', 'cmd'), process.env.PATH].join(path.delimiter);
  return { settingsFile, env: { HOME: home, XDG_CONFIG_HOME: path.join(home, '.config'), PATH, ...registry } };
}

// HOOK (registry): stubs/registry reads the .reg file named by LORVITOR_REGISTRY_FILE; the program
// looks up the Noxturnal uninstall key for InstallLocation (folder of LorvitorCmd.exe) and version.
function layoutRegistry(dir) {
  const file = path.join(dir, 'registry.reg');
  if (!fs.existsSync(file)) {
    const tool = path.join(REPO, 'stubs', 'lorvitorcmd', 'bin', 'Debug', 'net10.0') + path.sep;
    fs.writeFileSync(file, ['Windows Registry Editor Version 5.00', '',
      '[HKEY_LOCAL_MACHINE\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Noxturnal_is1]',
      '"DisplayName"="Lorvitor Medical Noxturnal 6.3.1.34323"', '"DisplayVersion"="6.3.1.34323"',
      `"InstallLocation"="${tool.replace(/\\/g, '\\\\')}"`, ''].join('\r\n'));
  }
  return { LORVITOR_REGISTRY_FILE: file };
}

// HOOK (default data): the recording the program runs the analysis tool on for the default
// parameters, AppData/default_data/parameter-list (default: the one stubs/lorvitorcmd ships).
function layoutDefaultData(appData) {
  const from = opt.defaultData ? path.resolve(opt.defaultData) : path.join(REPO, 'stubs', 'lorvitorcmd', 'parameter-list');
  const to = path.join(appData, 'default_data', 'parameter-list');
  if (fs.existsSync(from) && (opt.defaultData || !fs.existsSync(to))) fs.cpSync(from, to, { recursive: true });
}

function writeSettings(file, obj) { fs.writeFileSync(file, JSON.stringify(obj, null, 2) + '\n'); }
function setSetting(file, key, value) {
  const obj = JSON.parse(fs.readFileSync(file, 'utf8'));
  const parts = key.split(':');
  let node = obj;
  for (const p of parts.slice(0, -1)) node = node[p] = (node[p] && typeof node[p] === 'object') ? node[p] : {};
  node[parts[parts.length - 1]] = value;
  writeSettings(file, obj);
}

// ---------------------------------------------------------------- child processes
const children = [];   // the processes this stand-in started

function startChild(name, cmd, args, options, showOutput) {
  const proc = spawn(cmd, args, { ...options, stdio: ['ignore', 'pipe', 'pipe'], detached: true });
  const child = { name, proc, exited: false, code: null, tail: [] };
  for (const stream of [proc.stdout, proc.stderr]) {
    readline.createInterface({ input: stream }).on('line', (l) => {
      if (showOutput) out(`[${name}] ${l}`);
      child.tail = [...child.tail.slice(-19), l];
    });
  }
  proc.on('error', (e) => { say(`${name} could not start: ${e.message}`); child.exited = true; changed(); });
  proc.on('exit', (code, signal) => { child.exited = true; child.code = code === null ? 1 : code; child.signal = signal; changed(); });
  children.push(child);
  return child;
}

// Ends a child this stand-in started (its process group), politely first.
async function stopChild(child) {
  if (child.exited) return;
  const kill = (sig) => { try { process.kill(-child.proc.pid, sig); } catch { /* gone */ } };
  kill('SIGTERM');
  if (!(await until(() => child.exited, 10000))) kill('SIGKILL');
  await until(() => child.exited, 5000);
}

function freePort() {
  return new Promise((resolve, reject) => {
    const s = net.createServer();
    s.on('error', reject);
    s.listen(0, '127.0.0.1', () => { const { port } = s.address(); s.close(() => resolve(port)); });
  });
}

function canConnect(port) {
  return new Promise((resolve) => {
    const s = net.connect(port, '127.0.0.1');
    s.on('connect', () => { s.destroy(); resolve(true); });
    s.on('error', () => resolve(false));
  });
}

// HOOK (SQL Server stand-in): starts stubs/sqlserver on a free port, waits until it listens and
// stores its connection string in the Shared appsettings.json. Adjust the command and the string
// to the stand-in once it has landed. The string uses the keywords the program writes and parses
// back (Data Source, Initial Catalog, User ID, Password).
async function startSqlServer(workdir, settingsFile) {
  const port = await freePort();
  const dataDir = path.join(workdir, 'sqlserver-data');
  const password = 'Shell-Stand1n!';
  fs.mkdirSync(dataDir, { recursive: true });
  say(`starting SQL Server stand-in on port ${port}`);
  const child = startChild('sql', 'dotnet', ['run', '--project', path.join(REPO, 'stubs', 'sqlserver'), '--', String(port), dataDir, password],
    { cwd: REPO, env: process.env }, opt.verbose);
  const deadline = Date.now() + 300000;
  while (!(await canConnect(port))) {
    if (child.exited || Date.now() > deadline) {
      for (const l of child.tail) out(`[sql] ${l}`);
      throw new Error('the SQL Server stand-in did not start');
    }
    await sleep(500);
  }
  const cs = `Data Source=127.0.0.1,${port};Initial Catalog=BelroNia;User ID=sa;Password=${password};TrustServerCertificate=True;Encrypt=False`;
  setSetting(settingsFile, 'ConnectionStrings:productionDB', cs);
  say(`SQL Server stand-in ready: ${cs}`);
  return child;
}

// ---------------------------------------------------------------- the bridge
let bridge = null;                 // the program's socket
const registered = new Set();      // "register-<event>" requests, as "<event><id>"
const ipcChannels = new Set();
const ipcOnce = new Set();
let ipcNew = [];
let quitOnAllClosed = true;
let exitCode = null;
let shuttingDown = false;

function emit(event, ...args) {
  if (opt.verbose) say(`-> ${event} ${JSON.stringify(args)}`);
  if (bridge) bridge.emit(event, ...args);
}

// Answers to what ElectronNET.API emits; names and payloads as in its 13.5.1 host.
const on = {
  // windows
  createBrowserWindow(options = {}, loadUrl) { createWindow(options, loadUrl); },
  'webContents-session-clearCache'(id, guid) {
    say(`window ${id} cache cleared`);
    emit('webContents-session-clearCache-completed' + guid);
  },
  'webContents-loadURL'(id, url) {
    const w = windows.get(id);
    if (w) { w.url = url; load(w, 'loaded').then(() => emit('webContents-loadURL-complete' + id)); }
  },
  browserWindowShow(id) { withWindow(id, (w) => { w.visible = true; say(`window ${id} shown`); }); },
  browserWindowHide(id) { withWindow(id, (w) => { w.visible = false; say(`window ${id} hidden`); }); },
  browserWindowMaximize(id) { withWindow(id, () => say(`window ${id} maximized`)); },
  browserWindowMinimize(id) { withWindow(id, () => say(`window ${id} minimized`)); },
  browserWindowFocus(id) { withWindow(id, () => say(`window ${id} focused`)); },
  browserWindowSetTitle(id, title) { withWindow(id, (w) => { w.title = title; say(`window ${id} title ${q(title)}`); }); },
  browserWindowSetAlwaysOnTop(id, flag) { withWindow(id, () => say(`window ${id} always on top: ${flag}`)); },
  browserWindowRemoveMenu(id) { withWindow(id, () => say(`window ${id} menu removed`)); },
  browserWindowReload(id) { withWindow(id, (w) => load(w, 'reloaded')); },
  browserWindowClose(id) { closeWindow(id, 'closed by the program'); },
  browserWindowDestroy(id) { closeWindow(id, 'destroyed by the program', true); },
  // menu
  'menu-setApplicationMenu'(items) {
    appMenu = items || [];
    say(`menu set: ${appMenu.map((m) => m.submenu ? `${m.label} [${m.submenu.map(menuText).join(', ')}]` : menuText(m)).join(' | ')}`);
  },
  // dialogs
  showOpenDialog(win, options = {}, guid) { addDialog('open', win, options, guid); },
  showSaveDialog(win, options = {}, guid) { addDialog('save', win, options, guid); },
  showMessageBox(a, b, c) {
    if (typeof c === 'string') addDialog('box', a, b || {}, c); else addDialog('box', null, a || {}, b);
  },
  showErrorBox(title, content) { say(`error box ${q(title)}: ${q(content)}`); },
  createNotification(options = {}) {
    say(`notification ${q(options.title)}: ${q(options.body)}`);
    if (options.showID) emit('NotificationEventShow', options.showID);
  },
  notificationIsSupported() { emit('notificationIsSupportedComplete', true); },
  // command line
  appCommandLineHasSwitch(name) {
    const has = opt.switches.has(String(name).toLowerCase());
    say(`command line: has --${name}: ${has}`);
    emit('appCommandLineHasSwitchCompleted', has);
  },
  appCommandLineGetSwitchValue(name) {
    const value = opt.switches.get(String(name).toLowerCase()) || '';
    say(`command line: --${name} = ${q(value)}`);
    emit('appCommandLineGetSwitchValueCompleted', value);
  },
  appCommandLineAppendSwitch(name, value) { opt.switches.set(String(name).toLowerCase(), value || ''); say(`command line: appended --${name}${value ? '=' + value : ''}`); },
  appCommandLineAppendArgument(value) { opt.plainArgs.push(value); say(`command line: appended ${q(value)}`); },
  // app
  appExit(code = 0) { appEnds(`app exit ${code}`, Number(code) || 0); },
  appQuit() { appEnds('app quit', 0); },
  'quit-app-window-all-closed-event'(flag) { quitOnAllClosed = !!flag; },
  // ipc
  registerIpcMainChannel(ch) { addChannel(ch); },
  registerSyncIpcMainChannel(ch) { addChannel(ch); },
  registerOnceIpcMainChannel(ch) { addChannel(ch); ipcOnce.add(ch); },
  removeAllListenersIpcMainChannel(ch) { ipcChannels.delete(ch); say(`ipc channel removed: ${ch}`); },
  sendToIpcRenderer(win, channel, ...data) {
    if (data.length === 1 && Array.isArray(data[0])) data = data[0];   // Send(window, channel, params data)
    const text = data.length ? data.map((d) => (d === '' ? '""' : json(d))).join(' ') : '(no data)';
    say(`ipc reply ${channel} to window ${win && win.id}: ${text}`);
  },
};

function appEnds(what, code) {
  if (shuttingDown) return;   // e.g. the program's Dispose asking again while it stops
  say(what);
  if (opt.attach) return;
  exitCode = code;
  shutdown('the program asked to exit');
}

function addChannel(ch) {
  ipcChannels.add(ch);
  ipcNew.push(ch);
  if (ipcNew.length === 1) setTimeout(() => { say(`ipc channels registered: ${ipcNew.join(', ')}`); ipcNew = []; }, 200);
}

function dispatch(event, args) {
  if (opt.verbose) say(`<- ${event} ${JSON.stringify(args)}`);
  if (Object.prototype.hasOwnProperty.call(on, event)) {
    try { on[event](...args); } catch (e) { say(`error answering ${event}: ${e.stack}`); }
  } else if (event.startsWith('register-')) {
    registered.add(event.slice('register-'.length) + args[0]);
    for (const w of windows.values()) readyToShow(w);
  } else {
    say(`unanswered event ${event} ${JSON.stringify(args)}`);
  }
  changed();
}

async function startBridge() {
  let io;
  try { io = require('socket.io'); } catch {
    console.error('[shell] installing socket.io (npm ci) ...');
    execFileSync('npm', ['ci', '--no-audit', '--no-fund'], { cwd: __dirname, stdio: ['ignore', 2, 2] });
    io = require('socket.io');
  }
  const server = http.createServer();
  // Polling only: SocketIoClientDotNet stalls ~10 s while upgrading to a websocket (the events are
  // the same on either transport). A ping every 10 s keeps it from dropping an idle connection.
  const ioServer = io(server, { serveClient: false, allowUpgrades: false, pingInterval: 10000 });
  ioServer.on('connection', (socket) => {
    bridge = socket;
    say('program connected to the bridge'); if (opt.verbose) { say('transport ' + socket.conn.transport.name); socket.conn.on('upgrade', (t) => say('upgraded to ' + t.name)); }
    socket.use((packet, next) => { dispatch(packet[0], packet.slice(1)); next(); });
    socket.on('disconnect', (reason) => { if (!shuttingDown) say(`program disconnected (${reason})`); });
  });
  await new Promise((resolve) => server.listen(0, '127.0.0.1', resolve));
  return { server, ioServer, port: server.address().port };
}

// ---------------------------------------------------------------- windows and the renderer
const windows = new Map();
let nextWindowId = 1;
let mainWindowId = null;
let appMenu = [];

function createWindow(options, loadUrl) {
  const id = nextWindowId++;
  const w = { id, url: loadUrl || '', title: options.title || '', visible: options.show !== false, loaded: false, readySent: false };
  windows.set(id, w);
  if (mainWindowId === null) mainWindowId = id;
  const traits = [options.show === false ? 'hidden' : 'visible'];
  if (options.frame === false) traits.push('frameless');
  if (options.width || options.height) traits.push(`${options.width || '?'}x${options.height || '?'}`);
  say(`window ${id} created: ${w.url || '(no url)'} title ${q(w.title)} (${traits.join(', ')})`);
  emit('BrowserWindowCreated', id);
  if (w.url) load(w, 'loaded'); else { w.loaded = true; readyToShow(w); }
}

function withWindow(id, fn) {
  const w = windows.get(id);
  if (w) fn(w); else say(`no window ${id} (asked by the program)`);
}

// Electron raises ready-to-show once, after the first load; the program may register late.
function readyToShow(w) {
  if (w.loaded && !w.readySent && registered.has('browserWindow-ready-to-show' + w.id)) {
    w.readySent = true;
    emit('browserWindow-ready-to-show' + w.id);
  }
}

// The renderer: fetch the URL (the web host may still be starting), print status and <title>.
async function load(w, verb) {
  const deadline = Date.now() + opt.timeout;
  let res;
  for (;;) {
    try { res = await fetchPage(w.url, 5); break; } catch (e) {
      if (!['ECONNREFUSED', 'ECONNRESET'].includes(e.code) || Date.now() > deadline || shuttingDown) { res = { error: e.message }; break; }
      await sleep(250);
    }
  }
  if (!windows.has(w.id) || shuttingDown) return;
  if (res.error) say(`window ${w.id} ${verb}: ${w.url} -> failed: ${res.error}`);
  else say(`window ${w.id} ${verb}: ${res.url} -> ${res.status} ${res.title === null ? '(no title)' : q(res.title)}`);
  w.loaded = true;
  readyToShow(w);
}

function fetchPage(url, redirects) {
  return new Promise((resolve, reject) => {
    const req = http.get(url, { headers: { 'User-Agent': 'Mozilla/5.0 Electron/13.5.1 (Electron.NET shell stand-in)', Accept: 'text/html,*/*' } }, (res) => {
      const loc = res.headers.location;
      if (res.statusCode >= 300 && res.statusCode < 400 && loc && redirects > 0 && /^(http:|\/)/.test(loc)) {
        res.resume();
        return fetchPage(new URL(loc, url).toString(), redirects - 1).then(resolve, reject);
      }
      let body = '';
      res.setEncoding('utf8');
      res.on('data', (c) => { if (body.length < 4e6) body += c; });
      res.on('end', () => {
        const m = /<title[^>]*>([\s\S]*?)<\/title>/i.exec(body);
        const title = m ? m[1].replace(/\s+/g, ' ').trim().replace(/&amp;/g, '&').replace(/&lt;/g, '<').replace(/&gt;/g, '>').replace(/&quot;/g, '"').replace(/&#39;/g, "'") : null;
        resolve({ url, status: res.statusCode, title });
      });
    });
    req.setTimeout(opt.timeout, () => req.destroy(new Error('timed out')));
    req.on('error', reject);
  });
}

// Closing as Electron does: 'close' (if the program listens), gone, 'closed', the id list, and
// quitting when the last window went.
function closeWindow(id, how, destroy) {
  const w = windows.get(id);
  if (!w) { say(`no window ${id} to close`); return; }
  if (!destroy && registered.has('browserWindow-close' + id)) emit('browserWindow-close' + id);
  windows.delete(id);
  say(`window ${id} ${how} (title ${q(w.title)})`);
  if (registered.has('browserWindow-closed' + id)) emit('browserWindow-closed' + id);
  emit('BrowserWindowClosed', [...windows.keys()]);
  if (windows.size === 0 && quitOnAllClosed) { say('all windows closed'); shutdown('all windows closed'); }
}

function menuText(m) {
  if (m.type === 'separator') return '---';
  return (m.label || m.role || '?') + (m.accelerator ? ` (${m.accelerator})` : '') + (m.submenu ? ' >' : '');
}

// A single label is looked for anywhere in the menu; a path ("File > Reload") from the top.
function findMenuItem(items, labels) {
  const same = (m, label) => String(m.label || m.role || '').toLowerCase() === label.toLowerCase();
  for (const m of items || []) {
    if (same(m, labels[0])) {
      if (labels.length === 1) return m;
      const found = findMenuItem(m.submenu, labels.slice(1));
      if (found) return found;
    }
    if (labels.length === 1 && m.submenu) {
      const found = findMenuItem(m.submenu, labels);
      if (found) return found;
    }
  }
  return null;
}

// ---------------------------------------------------------------- dialogs
const pending = [];   // dialogs waiting for the user, oldest first
let dialogCount = 0;

function addDialog(kind, win, options, guid) {
  const d = { n: ++dialogCount, kind, options, guid, win: win && win.id };
  pending.push(d);
  const parts = [];
  if (kind === 'box') {
    const buttons = options.buttons && options.buttons.length ? options.buttons : ['OK'];
    parts.push(`message box ${d.n}: ${options.type || 'none'} ${q(options.title)} ${q(options.message)}`);
    if (options.detail) parts.push(`detail ${q(options.detail)}`);
    parts.push(`buttons [${buttons.map((b, i) => `${i} ${b}`).join(', ')}]`);
    if (options.defaultId) parts.push(`default ${options.defaultId}`);
    parts.push('(answer: button N | cancel)');
  } else {
    const props = (options.properties || []).join(', ');
    parts.push(`dialog ${d.n}: ${kind === 'open' ? 'open' : 'save'}${props ? ` (${props})` : ''} title ${q(options.title)}`);
    if (options.filters) parts.push(`filters ${options.filters.map((f) => `${f.name} (${(f.extensions || []).map((e) => '*.' + e).join(' ')})`).join(', ')}`);
    if (options.defaultPath) parts.push(`default path ${q(options.defaultPath)}`);
    parts.push(kind === 'open' ? '(answer: dialog PATH... | cancel)' : '(answer: dialog PATH | cancel)');
  }
  say(parts.join(' '));
}

function answerDialog(d, answer) {
  pending.splice(pending.indexOf(d), 1);
  const o = d.options;
  if (d.kind === 'box') {
    const buttons = o.buttons && o.buttons.length ? o.buttons : ['OK'];
    let i = answer.button;
    if (answer.cancel) {
      i = o.cancelId !== undefined ? o.cancelId : buttons.findIndex((b) => /^(cancel|no)$/i.test(b));
      if (i < 0) i = 0;
    }
    say(`message box ${d.n} answered: button ${i} (${buttons[i] || '?'})`);
    emit('showMessageBoxComplete' + d.guid, [i, !!o.checkboxChecked]);
  } else if (d.kind === 'open') {
    let paths = answer.cancel ? [] : answer.paths;
    if (paths.length > 1 && !(o.properties || []).includes('multiSelections')) paths = paths.slice(0, 1);
    say(`dialog ${d.n} answered: ${paths.length ? paths.map(q).join(' ') : 'cancelled'}`);
    emit('showOpenDialogComplete' + d.guid, paths);
  } else {
    const file = answer.cancel ? '' : answer.paths[0];
    say(`dialog ${d.n} answered: ${file ? q(file) : 'cancelled'}`);
    emit('showSaveDialogComplete' + d.guid, file);
  }
}

// ---------------------------------------------------------------- stdin commands
function words(s) {
  const out = [];
  const re = /"((?:[^"\\]|\\.)*)"|'([^']*)'|(\S+)/g;
  let m;
  while ((m = re.exec(s))) out.push(m[1] !== undefined ? m[1].replace(/\\(.)/g, '$1') : m[2] !== undefined ? m[2] : m[3]);
  return out;
}

async function dialogCommand(kinds, answer, line) {
  if (!(await until(() => pending.some((d) => kinds.includes(d.kind))))) return say(`no dialog came for: ${line}`);
  answerDialog(pending.find((d) => kinds.includes(d.kind)), answer);
}

const commands = {
  async ipc(rest) {
    const m = /^(\S+)\s*([\s\S]*)$/.exec(rest);
    if (!m) return say('usage: ipc CHANNEL [JSON]');
    const [, ch, text] = m;
    let data = text === '' ? null : text;
    if (text !== '') try { data = JSON.parse(text); } catch { /* send the text as it is */ }
    const ready = () => ipcChannels.has(ch) && windows.has(mainWindowId) && windows.get(mainWindowId).loaded;
    if (!(await until(ready))) return say(`ipc ${ch}: no loaded main window or the program has not registered this channel`);
    if (ipcOnce.has(ch)) { ipcOnce.delete(ch); ipcChannels.delete(ch); }
    say(`ipc ${ch} sent by window ${mainWindowId}: ${text === '' ? '(no data)' : json(data)}`);
    emit(ch, [null, data]);   // as the host forwards ipcMain events: [event.preventDefault(), args]
  },
  dialog(rest, line) {
    const paths = words(rest).map((p) => path.resolve(p));
    if (!paths.length) return say('usage: dialog PATH...');
    return dialogCommand(['open', 'save'], { paths }, line);
  },
  button(rest, line) {
    const n = Number(rest.trim());
    if (!Number.isInteger(n) || n < 0) return say('usage: button N');
    return dialogCommand(['box'], { button: n }, line);
  },
  cancel(rest, line) { return dialogCommand(['open', 'save', 'box'], { cancel: true }, line); },
  async menu(rest) {
    const labels = rest.split('>').map((s) => s.trim()).filter(Boolean);
    if (!labels.length) return say('usage: menu LABEL');
    let item = null;
    if (!(await until(() => (item = findMenuItem(appMenu, labels)) !== null))) return say(`no menu item ${q(rest.trim())}`);
    if (!item.id) return say(`menu item ${q(item.label)} has no click action`);
    say(`menu ${q(item.label)} clicked`);
    emit('menuItemClicked', item.id);
  },
  close(rest) {
    const id = rest.trim() ? Number(rest.trim()) : mainWindowId;
    closeWindow(id, 'closed by the user');
  },
  windows() {
    if (!windows.size) return say('no windows');
    for (const w of windows.values()) say(`window ${w.id}: ${q(w.title)} ${w.url} ${w.visible ? 'visible' : 'hidden'}`);
  },
  async wait(rest) {
    const text = rest.trim();
    const found = () => {
      const i = printed.findIndex((l, k) => k >= waitCursor && l.includes(text) && !l.startsWith('[shell] > '));
      if (i >= 0) waitCursor = i + 1;
      return i >= 0;
    };
    if (!(await until(found))) say(`wait timed out: ${q(text)}`);
  },
  sleep(rest) { return sleep((Number(rest) || 1) * 1000); },
  async quit() {
    if (windows.has(mainWindowId)) closeWindow(mainWindowId, 'closed by the user');
    if (!(await until(() => shuttingDown, 15000))) { say('the program did not exit; ending it'); shutdown('quit'); }
  },
  help() { console.log(USAGE); },
};

function readCommands() {
  const queue = [];
  let busy = false;
  const pump = async () => {
    if (busy) return;
    busy = true;
    while (queue.length && !shuttingDown) {
      const line = queue.shift();
      const m = /^\s*(\S+)\s*([\s\S]*)$/.exec(line);
      if (!m || m[1].startsWith('#')) continue;
      if (!process.stdin.isTTY) say(`> ${line.trim()}`);
      const cmd = commands[m[1].toLowerCase()];
      if (!cmd) { say(`unknown command ${q(m[1])} (try: help)`); continue; }
      try { await cmd(m[2], line.trim()); } catch (e) { say(`command failed: ${e.message}`); }
    }
    busy = false;
  };
  readline.createInterface({ input: process.stdin }).on('line', (l) => { queue.push(l); pump(); })
    .on('close', () => { if (opt.attach) shutdown('input closed'); });
}

// ---------------------------------------------------------------- start and stop
let bridgeServer = null;

async function shutdown(reason) {
  if (shuttingDown) return;
  shuttingDown = true;
  changed();
  say(`shutting down: ${reason}`);
  const app = children.find((c) => c.name === 'app');
  for (const c of [...children].reverse()) await stopChild(c);
  if (bridgeServer) bridgeServer.ioServer.close();
  const code = exitCode !== null ? exitCode : (app && !app.signal ? app.code : 0) || 0;
  say(`exit ${code}`);
  process.exit(code);
}

async function main() {
  if (opt.attach) {
    bridgeServer = await startBridge();
    say(`bridge listening on port ${bridgeServer.port}`);
    readCommands();
    return;
  }
  const workdir = path.resolve(opt.workdir || fs.mkdtempSync(path.join(os.tmpdir(), 'lorvitor-shell-')));
  if (!opt.layoutOnly && !fs.existsSync(opt.program)) fail(`no program at ${opt.program} (build it: dotnet build src)`);
  fs.mkdirSync(workdir, { recursive: true });
  const layout = layoutWorkdir(workdir);
  say(`working folder ${workdir}`);
  if (opt.layoutOnly) return;

  if (opt.sqlserver) await startSqlServer(workdir, layout.settingsFile);

  bridgeServer = await startBridge();
  const webPort = await freePort();
  const bridgeArgs = [`/electronPort=${bridgeServer.port}`, `/electronWebPort=${webPort}`];
  const [cmd, args] = opt.program.endsWith('.dll') ? ['dotnet', [opt.program, ...bridgeArgs]] : [opt.program, bridgeArgs];
  say(`starting ${cmd} ${args.join(' ')}`);
  const app = startChild('app', cmd, args, { cwd: workdir, env: { ...process.env, ...layout.env } }, !opt.quiet);
  app.proc.on('exit', () => {
    if (!shuttingDown) { say(`program exited (${app.signal || 'code ' + app.code})`); shutdown('the program ended'); }
  });
  readCommands();
}

process.on('SIGINT', () => shutdown('interrupted'));
process.on('SIGTERM', () => shutdown('terminated'));
main().catch((e) => { say(`start failed: ${e.message}`); exitCode = 2; shutdown('start failed'); });
