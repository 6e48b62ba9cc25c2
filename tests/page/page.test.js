// Plays the window's part: serves src/wwwroot, injects desktop.js as NotebookWindow does, records posts.
const test = require('node:test');
const assert = require('node:assert');
const fs = require('node:fs');
const { chromium } = require('playwright-core');

const root = __dirname + '/../../src/wwwroot';
const webview = '{ const listeners = []; window.posted = []; ' +
  'chrome.webview = { postMessage: m => posted.push(m), addEventListener: (t, l) => listeners.push(l) }; ' +
  'window.answer = data => listeners.forEach(l => l({ data })); }';
const bridge = "if (location.origin === 'https://notebook.haru.example' && window === window.top) { " +
  "window.haruWindows = true; window.haruWindowsVersion = '1.0.0'; " + fs.readFileSync(root + '/desktop.js') + ' }';

test('the page keeps the day and talks to the window', async () => {
  const browser = await chromium.launch({ executablePath: '/usr/bin/chromium', args: ['--no-sandbox',
    '--disable-gpu', '--disable-background-networking', '--disable-component-update', '--disable-sync', '--no-first-run'] });
  try {
    const page = await browser.newPage();
    await page.route('https://notebook.haru.example/**',
      route => route.fulfill({ path: root + new URL(route.request().url()).pathname }));
    await page.addInitScript({ content: webview + bridge });
    const posted = () => page.evaluate(() => posted);
    const last = async () => (await posted()).at(-1);
    await page.goto('https://notebook.haru.example/index.html');

    await page.fill('#plan', '운동');
    await page.fill('#diary', '맑음');
    await page.reload();
    assert.equal(await page.inputValue('#plan'), '운동');
    assert.equal(await page.inputValue('#diary'), '맑음');
    assert.ok((await posted()).some(message => /^planner-height:[1-9]\d*$/.test(message)));

    await page.click('#diary-backup');
    const diary = await last();
    assert.ok(diary.startsWith('{"format":"haru-diary-backup"') && diary.includes('맑음') && !diary.includes('운동'));
    await page.click('#full-backup');
    const full = await last();
    assert.ok(full.startsWith('{"format":"harugyeol-backup"') && full.includes('맑음') && full.includes('운동'));

    await page.click('#contact');
    assert.match(await last(), /^open-external:mailto:support@haru-notebook\.example\?subject=/);

    await page.focus('#diary');
    await page.click('#voice');
    assert.equal(await last(), 'start-voice-typing');
    assert.equal(await page.evaluate(() => document.activeElement.id), 'diary');

    await page.evaluate(() => answer('backup-saved'));
    assert.equal(await page.textContent('#status'), '백업을 저장했습니다.');
  } finally {
    await browser.close();
  }
});
