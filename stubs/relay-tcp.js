// Stand-in for the device's agent on a TCP relay: connects to 127.0.0.1:tcpport and copies bytes both ways.
'use strict';
const net = require('net');

// Writes made while the socket is still connecting are buffered by net.Socket; either side closing closes the other.
module.exports = function (ws, params, ctx) {
  const tcp = net.connect(Number(params.get('tcpport')), '127.0.0.1');
  tcp.on('data', (chunk) => { if (ws.readyState === 1) ws.send(chunk, { binary: true }); });
  tcp.on('close', () => ws.close());
  tcp.on('error', () => tcp.destroy());
  ws.on('message', (msg) => tcp.write(msg));
  ws.on('close', () => tcp.end(() => tcp.destroy()));
  ws.on('error', () => tcp.destroy());
};
