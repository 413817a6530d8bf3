// Stand-in for the relay server and the technician's console, for running and
// testing the agent on this machine; not the real relay.
// Usage: node relais.js PORT [DOSSIER]   (DOSSIER default: ./relais-sortie)
'use strict';
const fs = require('fs');
const path = require('path');
const readline = require('readline');
const { WebSocketServer } = require('ws');

const port = Number(process.argv[2]);
if (!Number.isInteger(port) || port <= 0 || port > 65535) {
  console.error('usage: node relais.js PORT [DOSSIER]');
  process.exit(2);
}
const dossier = path.resolve(process.argv[3] || 'relais-sortie');
const dirFichiers = path.join(dossier, 'fichiers');
const dirImages = path.join(dossier, 'images');
fs.mkdirSync(dirFichiers, { recursive: true });
fs.mkdirSync(dirImages, { recursive: true });

let agent = null;   // most recent connected agent
let nPaquet = 0;    // binary packet counter
const recents = []; // files written per packet, last 20 packets

const envoyer = (ws, obj) => ws.send(JSON.stringify(obj));

function resume(msg) {
  const r = { ...msg };
  if (r.t === 'fichier' && typeof r.donnees === 'string') r.donnees = Buffer.from(r.donnees, 'base64').length;
  if (r.t === 'processus') {
    for (const k of Object.keys(r)) {
      if (Array.isArray(r[k])) r[k] = { nombre: r[k].length, premiers: r[k].slice(0, 3) };
    }
  }
  return JSON.stringify(r);
}

function surTexte(ws, texte) {
  let msg;
  try { msg = JSON.parse(texte); } catch { msg = undefined; }
  if (!msg || typeof msg !== 'object' || Array.isArray(msg)) {
    console.log('relais: message non JSON de l\'agent: ' + texte.replace(/\s+/g, ' ').slice(0, 200));
    return;
  }
  console.log('agent: ' + resume(msg));
  if (msg.t === 'bonjour') envoyer(ws, { t: 'ok' });
  else if (msg.t === 'fichier') {
    const nom = path.basename(String(msg.nom || '')) || 'sans-nom';
    const octets = Buffer.from(String(msg.donnees || ''), 'base64');
    const cible = path.join(dirFichiers, nom);
    try {
      fs.writeFileSync(cible, octets);
      console.log(`relais: fichier reçu ${cible} (${octets.length} octets)`);
    } catch (e) {
      console.log(`relais: erreur fichier ${cible}: ${e.message}`);
    }
  }
}

// Screen packet: u8 version(1), u16 W, u16 H, then zones: u16 X, u16 Y, u32 LEN, LEN bytes of JPEG (LE).
function lirePaquet(b) {
  if (b.length < 5) throw new Error('trop court');
  if (b[0] !== 1) throw new Error('version ' + b[0]);
  const W = b.readUInt16LE(1), H = b.readUInt16LE(3), zones = [];
  let o = 5;
  while (o < b.length) {
    if (b.length - o < 8) throw new Error('en-tête de zone tronqué à ' + o);
    const X = b.readUInt16LE(o), Y = b.readUInt16LE(o + 2), LEN = b.readUInt32LE(o + 4);
    o += 8;
    if (LEN > b.length - o) throw new Error(`zone tronquée à ${o} (LEN=${LEN})`);
    zones.push({ X, Y, jpeg: b.subarray(o, o + LEN) });
    o += LEN;
  }
  return { W, H, zones };
}

function surBinaire(ws, b) {
  const n = ++nPaquet;
  try {
    const { W, H, zones } = lirePaquet(b);
    const ecrits = zones.map((z, i) => {
      const f = path.join(dirImages, `${n}-${i}-${z.X}x${z.Y}.jpg`);
      fs.writeFileSync(f, z.jpeg);
      return f;
    });
    recents.push(ecrits);
    while (recents.length > 20) for (const f of recents.shift()) fs.rmSync(f, { force: true });
    const complete = zones.length === 1 && zones[0].X === 0 && zones[0].Y === 0;
    console.log(`relais: image n=${n} ${W}x${H} zones=${zones.length} octets=${b.length} complete=${complete}`);
  } catch (e) {
    console.log(`relais: image n=${n} invalide (${b.length} octets): ${e.message}`);
  }
  envoyer(ws, { t: 'ack' });
}

const wss = new WebSocketServer({ host: '127.0.0.1', port });
wss.on('listening', () => console.log(`relais: écoute sur ws://127.0.0.1:${port}/ws`));
wss.on('error', (e) => { console.error('relais: ' + e.message); process.exit(1); });
wss.on('connection', (ws) => {
  agent = ws;
  console.log('relais: agent connecté');
  ws.on('message', (data, estBinaire) => {
    if (estBinaire) surBinaire(ws, Buffer.isBuffer(data) ? data : Buffer.concat([].concat(data)));
    else surTexte(ws, data.toString('utf8'));
  });
  ws.on('close', () => {
    if (agent === ws) agent = null;
    console.log('relais: agent déconnecté');
  });
  ws.on('error', (e) => console.log('relais: erreur websocket: ' + e.message));
});

// Technician's console: each non-empty stdin line is sent as is to the current agent.
readline.createInterface({ input: process.stdin }).on('line', (ligne) => {
  if (!ligne.trim()) return;
  try { JSON.parse(ligne); } catch { console.log('relais: JSON invalide'); return; }
  if (!agent || agent.readyState !== agent.OPEN) { console.log('relais: aucun agent'); return; }
  agent.send(ligne);
});
// stdin closing does not stop the relay; only SIGTERM/SIGINT do.
for (const s of ['SIGTERM', 'SIGINT']) process.on(s, () => { wss.close(); process.exit(0); });
