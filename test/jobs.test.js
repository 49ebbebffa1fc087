// One test a job of CadRotHelper.ConnectionManager, called through edge-js as the example calls
// it, against stand-in CADs that the tests start; then the error paths those jobs rest on.
const test = require('node:test');
const assert = require('node:assert');
const fs = require('fs');
const os = require('os');
const path = require('path');
const { startCad, callHelper } = require('../example');

const lispTmp = path.join(os.homedir(), '@lisp', 'tmp');
const folder = fs.mkdtempSync(path.join(os.tmpdir(), 'cadrothelper-'));
let started = 0;

// Starts a stand-in CAD under a moniker of its own and connects a key of its own to it.
async function connect(options = {}) {
  const moniker = `!AutoCAD.Application.test${++started}`;
  const key = `key${started}`;
  await startCad({ moniker, name: 'AutoCAD 2024', version: '24.3', ...options });
  return { key, moniker, connected: await callHelper('RotConnect', { key, moniker }) };
}

const lisp = (key, code, encoding = null) => callHelper('RotSendWithResult', { key, code, encoding });

test('RotConnect finds each CAD of the table under its moniker', async () => {
  const acad = await connect();
  const zcad = await connect({ name: 'ZWCAD 2024', version: '2024.1' });
  assert.deepStrictEqual(acad.connected, { success: true, platform: 'AutoCAD', version: '24.3', pid: process.pid });
  assert.deepStrictEqual(zcad.connected, { success: true, platform: 'ZWCAD', version: '2024.1', pid: process.pid });

  // A failed scan drops the key's old connection.
  const missing = await callHelper('RotConnect', { key: acad.key, moniker: '!NoSuch.Application' });
  assert.deepStrictEqual(missing, { success: false, error: 'ROT moniker not found: !NoSuch.Application' });
  assert.strictEqual((await callHelper('RotHasDoc', { key: acad.key })).hasDoc, false);
});

test('RotDisconnect forgets the key', async () => {
  const { key } = await connect();
  await callHelper('RotSendCommand', { key, code: 'LINE' });
  assert.deepStrictEqual(await callHelper('RotDisconnect', { key }), { success: true });
  assert.deepStrictEqual(await callHelper('RotSendCommand', { key, code: 'LINE' }), { success: false, error: 'Not connected' });
  assert.deepStrictEqual(await callHelper('RotHasDoc', { key }), { hasDoc: false, docCount: 0 });
  assert.deepStrictEqual(await callHelper('RotIsBusy', { key }), { isBusy: false });
});

test('RotSendCommand runs AutoLISP in the active drawing', async () => {
  const { key } = await connect();
  assert.deepStrictEqual(await callHelper('RotSendCommand', { key, code: '(setq x "1")' }), { success: true });
  assert.deepStrictEqual(await lisp(key, 'x'), { success: true, result: '1' });
});

test('RotSendWithResult answers the value of the code', async (t) => {
  await t.test('through .lsp files in a trusted path', async () => {
    const { key } = await connect();
    assert.deepStrictEqual(await lisp(key, '(strcat "a" "b")'), { success: true, result: 'ab' });
    // The result file is opened after the code has run, so code that sets f leaves it alone.
    assert.deepStrictEqual(await lisp(key, '(setq f 5)'), { success: true, result: '5' });
    assert.deepStrictEqual(await lisp(key, '(foo)'), { success: false, error: 'no function definition: FOO' });
  });

  await t.test('in chunks without TRUSTEDPATHS, returned exactly', async () => {
    const { key } = await connect({ trustedPaths: false });
    const text = 'say "hi" \\ to C:\\tmp; '.repeat(10) + 'end';
    const code = `(progn\n  (setq s "${text.replace(/\\/g, '\\\\').replace(/"/g, '\\"')}")\n  s)`;
    assert.ok(code.length > 180);
    assert.deepStrictEqual(await lisp(key, code), { success: true, result: text });
    assert.deepStrictEqual(await lisp(key, '(foo)'), { success: false, error: 'no function definition: FOO' });
  });

  await t.test('an explicit encoding wins over the ANSI code page', async () => {
    const { key } = await connect();
    assert.strictEqual((await lisp(key, '"caf\u00e9"')).result, 'caf\u00e9');
    assert.strictEqual((await lisp(key, '"caf\u00e9"', 'utf-8')).result, 'caf\ufffd');
  });

  assert.deepStrictEqual(fs.readdirSync(lispTmp).filter((name) => name.startsWith('atlisp_')), []);
});

test('RotIsBusy and RotSendEsc follow a command on each platform', async () => {
  for (const name of ['AutoCAD 2024', 'ZWCAD 2024']) {
    const { key } = await connect({ name });
    assert.deepStrictEqual(await callHelper('RotIsBusy', { key }), { isBusy: false });
    await callHelper('RotSendCommand', { key, code: 'LINE' });
    assert.deepStrictEqual(await callHelper('RotIsBusy', { key }), { isBusy: true });
    assert.deepStrictEqual(await callHelper('RotSendEsc', { key, front: true }), { success: true });
    assert.deepStrictEqual(await callHelper('RotIsBusy', { key }), { isBusy: false });
  }
});

test('RotBringToFront', async () => {
  const { key } = await connect();
  assert.deepStrictEqual(await callHelper('RotBringToFront', { key }), { success: true });
});

test('RotHasDoc, RotNewDoc and RotGetActiveDocInfo', async () => {
  const { key } = await connect({ documents: 0 });
  assert.deepStrictEqual(await callHelper('RotHasDoc', { key }), { hasDoc: false, docCount: 0 });
  assert.deepStrictEqual(await callHelper('RotSendCommand', { key, code: 'LINE' }), { success: false, error: 'No active document' });
  assert.deepStrictEqual(await callHelper('RotSaveDoc', { key, filePath: '' }), { success: false, error: 'No active document' });

  assert.deepStrictEqual(await callHelper('RotNewDoc', { key }), { success: true });
  assert.deepStrictEqual(await callHelper('RotHasDoc', { key }), { hasDoc: true, docCount: 1 });
  assert.deepStrictEqual(await callHelper('RotGetActiveDocInfo', { key }),
    { hasDoc: true, docCount: 1, docName: 'Drawing1.dwg', docPath: '' });
});

test('RotOpenDoc', async () => {
  const { key } = await connect();
  const existing = path.join(folder, 'existing.dwg');
  const missing = path.join(folder, 'missing.dwg');
  fs.writeFileSync(existing, '');
  assert.deepStrictEqual(await callHelper('RotOpenDoc', { key, filePath: '' }), { success: false, error: 'filePath is required' });
  assert.deepStrictEqual(await callHelper('RotOpenDoc', { key, filePath: missing }), { success: false, error: `File not found: ${missing}` });
  assert.deepStrictEqual(await callHelper('RotOpenDoc', { key, filePath: existing }), { success: true, name: existing });
  assert.deepStrictEqual(await callHelper('RotGetActiveDocInfo', { key }),
    { hasDoc: true, docCount: 2, docName: 'existing.dwg', docPath: existing });
});

test('RotSaveDoc under a new path, then under its own', async () => {
  const { key } = await connect();
  const saved = path.join(folder, 'saved.dwg');
  assert.deepStrictEqual(await callHelper('RotSaveDoc', { key, filePath: saved }), { success: true, name: saved });
  fs.unlinkSync(saved);
  assert.deepStrictEqual(await callHelper('RotSaveDoc', { key, filePath: '' }), { success: true, name: saved });
  assert.ok(fs.existsSync(saved));
});
