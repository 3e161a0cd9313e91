// Stand-in for the real SolnoVex local service, which is not in this repository. It only serves
// the front end next to it and speaks the start and stop protocol that SolnoVexWindow expects.
import http from 'node:http';
import fs from 'node:fs';
import path from 'node:path';
import { fileURLToPath } from 'node:url';

const origin = 'http://127.0.0.1:47831';
const root = path.resolve(path.dirname(fileURLToPath(import.meta.url)), '..', 'frontend');
const types = { '.html': 'text/html; charset=utf-8', '.js': 'text/javascript', '.css': 'text/css', '.svg': 'image/svg+xml', '.png': 'image/png', '.ico': 'image/x-icon' };

const server = http.createServer((request, response) => {
  let file;
  try {
    // The window adds ?v=… to bust the cache; the query never picks the file.
    const name = decodeURIComponent(new URL(request.url, origin).pathname);
    file = path.join(root, name === '/' ? 'index.html' : name);
  } catch {
    file = null;
  }
  if (!file || !file.startsWith(root + path.sep)) return notFound(response);
  fs.readFile(file, (error, data) => {
    if (error) return notFound(response);
    response.writeHead(200, { 'Content-Type': types[path.extname(file)] || 'application/octet-stream' });
    response.end(data);
  });
});

function notFound(response) {
  response.writeHead(404, { 'Content-Type': 'text/plain' });
  response.end('Not found');
}

// A port already taken ends the process; the window then reports its own startup error.
server.on('error', (error) => {
  console.error(error.message);
  process.exit(1);
});
server.listen(47831, '127.0.0.1', () => console.log('SOLNOVEX_READY ' + origin));

// The window closes stdin to ask the service to stop.
process.stdin.on('end', () => process.exit(0));
process.stdin.resume();
