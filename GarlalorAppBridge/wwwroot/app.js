"use strict";
// Garlalor's embedded web interface. It talks to CleaningBridge only through window.chrome.webview:
// each request is posted as an object with a fresh id; the answers come back as message events.

const bridge = window.chrome && window.chrome.webview;
const pending = new Map(); // id → { resolve, reject, onProgress }
let nextId = Date.now() % 1e9; // not 1: after a reload, ids still in flight must not be reused

// Sends one action and resolves with its result data; progress frames go to onProgress.
function call(action, fields, onProgress) {
  return new Promise((resolve, reject) => {
    if (!bridge) throw new Error("Uygulama bağlantısı yok.");
    const id = nextId++;
    pending.set(id, { resolve, reject, onProgress });
    bridge.postMessage(Object.assign({}, fields, { id, action }));
  });
}

if (bridge) bridge.addEventListener("message", event => {
  const frame = event.data;
  const waiter = frame && pending.get(frame.id);
  if (!waiter) return;
  if (frame.kind === "progress") {
    if (waiter.onProgress) waiter.onProgress(frame.message, frame.data);
    return;
  }
  pending.delete(frame.id);
  if (frame.kind === "error") {
    const error = new Error(frame.message || "Bilinmeyen hata.");
    error.fromBridge = true;
    error.data = frame.data;
    waiter.reject(error);
  } else {
    waiter.resolve(frame.data || {});
  }
});

// ---- Errors of the page itself go to the log through client_error ----

let reports = 0;
function report(text) {
  if (reports++ < 20) call("client_error", { message: String(text).slice(0, 4000) }).catch(() => {});
}
window.onerror = (message, source, line, column, error) => {
  report((error && error.stack) || `${message} (${source}:${line}:${column})`);
};
window.addEventListener("unhandledrejection", event => {
  const reason = event.reason;
  if (reason && reason.fromBridge) return showError(reason);
  report((reason && reason.stack) || String(reason));
});

// ---- Small helpers ----

const $ = id => document.getElementById(id);

// el("p", { text: "…", class: "muted" }, child, …) — text always goes in as text, never as HTML.
function el(tag, props, ...children) {
  const node = document.createElement(tag);
  for (const [key, value] of Object.entries(props || {})) {
    if (key === "text") node.textContent = value;
    else if (key === "class") node.className = value;
    else node[key] = value;
  }
  for (const child of children) if (child != null && child !== false) node.append(child);
  return node;
}

function note(text, isError) {
  const line = $("note");
  line.textContent = text;
  line.className = isError ? "error" : "ok";
  line.hidden = !text;
}

function showError(error) {
  note(error && error.message ? error.message : String(error), true);
}

// Runs a click's work: bridge errors are shown, errors of the page are shown and reported.
function guarded(handler) {
  note("");
  Promise.resolve().then(handler).catch(error => {
    showError(error);
    if (!error || !error.fromBridge) report((error && error.stack) || String(error));
  });
}

const onClick = (id, handler) => $(id).addEventListener("click", () => guarded(handler));

// The waiting screen: shown while a call runs, its text and bar follow the progress frames.
let waitCount = 0;
async function busy(action, fields, text) {
  waitCount++;
  showWait(text);
  try {
    return await call(action, fields, (message, data) => showWait(message || text, data));
  } finally {
    if (--waitCount === 0) $("wait").hidden = true;
  }
}

function showWait(text, data) {
  $("wait").hidden = false;
  let line = text || "Lütfen bekleyin…";
  const bar = $("wait-bar");
  const percent = data && typeof data.percent === "number" ? data.percent : null;
  bar.hidden = percent === null;
  if (percent !== null && percent >= 0) {
    bar.value = percent;
    line += ` %${percent}`;
  } else {
    bar.removeAttribute("value"); // size unknown: the bar just moves
    if (data && data.received) line += ` ${mb(data.received)}`;
  }
  $("wait-text").textContent = line;
}

const mb = bytes => (bytes / 1048576).toFixed(1) + " MB";
const day = iso => (iso ? new Date(iso).toLocaleDateString("tr-TR") : "");
const checkedIds = box => [...$(box).querySelectorAll("input[type=checkbox][value]:checked")].map(b => b.value);

// One candidate line with a checkbox: scan items and the assistant's proposal share it.
function itemRow(item, checked) {
  return el("label", { class: "item", title: item.path || "" },
    el("input", { type: "checkbox", value: item.id, checked: !!checked }),
    el("span", { class: "name", text: item.name }),
    el("span", { class: "size", text: item.sizeLabel || "" }),
    el("small", { class: "muted", text: [item.note, item.path].filter(Boolean).join(" · ") }));
}

// Links (login page, download page) open in the browser through open_url, never in this window.
document.addEventListener("click", event => {
  const link = event.target.closest("a[href]");
  if (!link) return;
  event.preventDefault();
  if (link.dataset.url) call("open_url", { url: link.dataset.url }).catch(showError);
});

function setLink(link, url) {
  link.dataset.url = url || "";
  link.textContent = url || "";
  link.hidden = !url;
}

// ---- Screens ----

const onShow = {
  quarantine: loadQuarantine,
  account: loadAccount,
  support: loadAppInfo,
};

function show(screen) {
  for (const section of document.querySelectorAll("main > section")) section.hidden = section.id !== screen;
  for (const button of document.querySelectorAll("nav button")) button.classList.toggle("active", button.dataset.screen === screen);
  $("drivebar").hidden = screen !== "cleaning" && screen !== "disk";
  if (onShow[screen]) guarded(onShow[screen]);
  else note("");
}

for (const button of document.querySelectorAll("nav button")) {
  button.addEventListener("click", () => show(button.dataset.screen));
}

// The picked drive, or no field at all so the bridge uses the system drive.
function driveField() {
  const drive = $("drive").value;
  return drive ? { drive } : {};
}

// ---- Account ----

let pollTimer = null;

async function loadAccount() {
  const session = await call("session");
  const states = {
    authenticated: "Giriş yapıldı",
    anonymous: "Giriş yapılmadı",
    locked: "Kayıtlı oturum bu kullanıcıyla açılamıyor",
  };
  const signedIn = session.state === "authenticated";
  $("acc-state").textContent = states[session.state] || session.state;
  $("acc-who").textContent = [session.name, session.email].filter(Boolean).join(" · ");
  $("login").hidden = signedIn || pollTimer !== null; // hidden while a sign-in is waiting
  $("logout").hidden = !signedIn;
  $("acc-paid").hidden = !signedIn;
  if (signedIn) {
    stopPolling();
    await loadEntitlement();
  }
}

async function loadEntitlement() {
  $("acc-ent").textContent = "…";
  const ent = await call("get_entitlement");
  const plans = { month: "aylık", year: "yıllık" };
  $("acc-ent").textContent = ent.active
    ? ["Etkin", plans[ent.plan] || ent.plan, ent.until && day(ent.until) + " tarihine kadar"].filter(Boolean).join(" · ")
    : "Etkin abonelik yok.";
  $("sub-month").hidden = $("sub-year").hidden = !!ent.active;
}

async function login() {
  const answer = await busy("login", {}, "Giriş başlatılıyor…");
  $("login-code").textContent = answer.code;
  setLink($("login-url"), answer.url);
  $("login-qr-line").hidden = !answer.qr;
  if (answer.qr) $("login-qr").src = answer.qr;
  $("login-box").hidden = false;
  $("login").hidden = true;
  note(answer.opened ? "Giriş sayfası tarayıcıda açıldı." : "Tarayıcı açılamadı; bağlantıyı ya da QR kodunu kullanın.");
  schedulePoll(answer.interval);
}

function schedulePoll(seconds) {
  clearTimeout(pollTimer);
  pollTimer = setTimeout(poll, Math.max(1, seconds || 5) * 1000);
}

function stopPolling() {
  clearTimeout(pollTimer);
  pollTimer = null;
  $("login-box").hidden = true;
}

async function poll() {
  try {
    const answer = await call("loginPoll");
    if (answer.state !== "authenticated") return schedulePoll(answer.interval);
    stopPolling();
    note("Giriş yapıldı.");
    await loadAccount();
  } catch (error) {
    stopPolling();
    $("login").hidden = false;
    showError(error);
  }
}

async function logout() {
  stopPolling();
  await call("logout");
  await loadAccount();
  note("Çıkış yapıldı.");
}

// Subscribing and the billing portal open Stripe's page in the browser.
async function billing(action, fields) {
  const answer = await busy(action, fields, "Ödeme sayfası açılıyor…");
  note(answer.opened ? "Ödeme sayfası tarayıcıda açıldı." : "Tarayıcı açılamadı. Adres: " + answer.url);
}

onClick("login", login);
onClick("logout", logout);
onClick("sub-month", () => billing("subscribe", { plan: "month" }));
onClick("sub-year", () => billing("subscribe", { plan: "year" }));
onClick("portal", () => billing("open_portal"));

// ---- Cleaning ----

async function loadVolumes() {
  const { volumes } = await call("get_volumes");
  const options = volumes.map(v => el("option", {
    value: v.root,
    selected: v.system,
    text: `${v.root}${v.label && v.label !== v.root ? " " + v.label : ""} · boş ${v.freeLabel} / ${v.totalLabel}`,
  }));
  if (!options.length) options.push(el("option", { value: "", text: "Sistem sürücüsü" }));
  $("drive").replaceChildren(...options);
}

async function scan() {
  renderScan(await busy("scan", driveField(), "Taranıyor…"));
}

function renderScan(result) {
  $("scan-total").textContent = result.count
    ? `${result.drive} · ${result.count} öğe · toplam ${result.totalLabel}`
    : `${result.drive} · temizlenecek bir şey bulunamadı.`;
  $("categories").replaceChildren(...result.categories.map(category => {
    const rows = category.items.map(item => itemRow(item, false));
    const all = el("input", { type: "checkbox" });
    all.addEventListener("change", () => rows.forEach(row => (row.firstChild.checked = all.checked)));
    return el("div", { class: "category" },
      el("label", { class: "head" }, all, el("b", { text: category.label }), el("span", { class: "size", text: category.sizeLabel })),
      el("p", { class: "muted", text: category.description }),
      el("details", null, el("summary", { text: `${category.items.length} öğe` }), ...rows));
  }));
  $("quarantine-selected").disabled = !result.count;
}

function outcomeText(o) {
  return `${o.quarantined} öğe karantinaya taşındı (${o.moved} dosya, ${o.bytesLabel}).` +
    (o.skipped ? ` ${o.skipped} öğe atlandı.` : "");
}

async function quarantineSelected() {
  const ids = checkedIds("categories");
  if (!ids.length) return note("Önce öğe seçin.", true);
  const outcome = await busy("quarantine_selected", Object.assign({ ids }, driveField()), "Karantinaya taşınıyor…");
  $("clean-summary").textContent = outcomeText(outcome);
  $("clean-summary").hidden = false;
  // The list is scanned again so it shows what is really left on the drive.
  await scan();
}

onClick("scan", () => { $("clean-summary").hidden = true; return scan(); });
onClick("quarantine-selected", quarantineSelected);

// ---- Quarantine ----

async function loadQuarantine() {
  const { items } = await call("get_quarantine_items");
  $("q-empty").hidden = items.length > 0;
  $("q-list").replaceChildren(...items.map(item => el("div", { class: "row" },
    el("label", { class: "item", title: item.path },
      el("input", { type: "checkbox", value: item.id }),
      el("span", { class: "name", text: item.name }),
      el("span", { class: "size", text: item.sizeLabel }),
      el("small", { class: "muted", text: `${item.categoryLabel} · ${item.daysLeft} gün kaldı · ${item.path}` })),
    el("button", { text: "Geri yükle", onclick: () => guarded(() => restore(item.id)) }),
    el("button", { text: "Kalıcı sil", class: "danger", onclick: () => guarded(() => purgeOne(item)) }))));
}

async function restore(itemId) {
  const answer = await busy("restore_item", { itemId }, "Geri yükleniyor…");
  await loadQuarantine();
  note("Geri yüklendi: " + answer.restoredTo);
}

async function purgeOne(item) {
  if (!confirm(`"${item.name}" kalıcı olarak silinsin mi? Bu geri alınamaz.`)) return;
  await busy("purge_item", { itemId: item.id }, "Siliniyor…");
  await loadQuarantine();
  note("Kalıcı olarak silindi.");
}

async function purgeSelected() {
  const ids = checkedIds("q-list");
  if (!ids.length) return note("Önce öğe seçin.", true);
  if (!confirm(`${ids.length} öğe kalıcı olarak silinsin mi? Bu geri alınamaz.`)) return;
  const answer = await busy("purge_items", { ids }, "Siliniyor…");
  await loadQuarantine();
  // removed is always true; count and failed tell what really happened.
  note(`${answer.count} öğe kalıcı olarak silindi.` + (answer.failed ? ` ${answer.failed} öğe silinemedi.` : ""), answer.failed > 0);
}

onClick("q-refresh", loadQuarantine);
onClick("q-purge-selected", purgeSelected);

// ---- Disk ----

async function loadDisk() {
  const summary = await busy("get_disk_summary", driveField(), "Disk özeti hazırlanıyor…");
  $("disk-head").textContent = summary.capacity
    ? `${summary.drive} · boş ${summary.freeLabel} / ${summary.capacityLabel}`
    : `${summary.drive} · kapasite okunamadı`;
  const largest = Math.max(1, ...summary.entries.map(e => e.size));
  $("disk-table").tBodies[0].replaceChildren(...summary.entries.map(entry => el("tr", { title: entry.path },
    el("td", { text: entry.name }),
    el("td", { class: "muted", text: entry.isDir ? `klasör · ${entry.files} dosya` : "dosya" }),
    el("td", { class: "size", text: entry.sizeLabel }),
    el("td", null, el("progress", { max: largest, value: entry.size })))));
  $("disk-table").hidden = summary.entries.length === 0;
}

onClick("disk-load", loadDisk);

// ---- Assistant ----

function renderChat(history) {
  const log = $("chat-log");
  log.replaceChildren(...(history || []).map(m => el("div", { class: "msg " + m.role, text: m.text })));
  log.scrollTop = log.scrollHeight;
}

function renderProposal(proposal) {
  $("proposal").hidden = !proposal;
  if (!proposal) return;
  $("prop-summary").textContent = proposal.summary || "Asistanın önerisi:";
  $("prop-items").replaceChildren(...proposal.items.map(item => itemRow(item, true)));
}

async function send() {
  const input = $("chat-input");
  const message = input.value.trim();
  if (!message) return;
  input.value = "";
  $("paywall").hidden = true;
  $("chat-log").append(el("div", { class: "msg user", text: message }));
  const progress = $("chat-progress");
  progress.textContent = "…";
  progress.hidden = false;
  $("chat-send").disabled = true;
  try {
    const answer = await call("chat", { message, locale: "tr" }, text => (progress.textContent = text));
    renderChat(answer.history);
    renderProposal(answer.proposal);
  } catch (error) {
    // A chat error still carries the history, and paywall when a subscription is needed.
    if (error.data) {
      renderChat(error.data.history);
      $("paywall").hidden = !error.data.paywall;
    }
    throw error;
  } finally {
    progress.hidden = true;
    $("chat-send").disabled = false;
  }
}

async function clearChat() {
  const answer = await call("chat_clear");
  renderChat(answer.history);
  renderProposal(null);
  $("paywall").hidden = true;
}

async function approve() {
  const ids = checkedIds("prop-items");
  if (!ids.length) return note("Önce öğe seçin.", true);
  const outcome = await busy("chat_approve", { ids }, "Karantinaya taşınıyor…");
  renderProposal(null);
  note(outcomeText(outcome));
}

onClick("chat-send", send);
onClick("chat-clear", clearChat);
onClick("prop-approve", approve);
onClick("pay-month", () => billing("subscribe", { plan: "month" }));
onClick("pay-year", () => billing("subscribe", { plan: "year" }));
$("chat-input").addEventListener("keydown", event => {
  if (event.key === "Enter" && !event.shiftKey) {
    event.preventDefault();
    $("chat-send").click();
  }
});

// ---- Updates ----

let update = null;     // the last check_update answer
let downloaded = null; // the last update_download answer

async function checkUpdate(quiet) {
  update = quiet ? await call("check_update") : await busy("check_update", {}, "Güncelleme denetleniyor…");
  downloaded = null;
  renderUpdate();
  return update;
}

function renderUpdate() {
  const u = update;
  let text = `Yüklü sürüm: ${u.current}. `;
  if (!u.latest) text += "Sunucudan sürüm bilgisi alınamadı.";
  else if (u.updateAvailable) text += `Yeni sürüm: ${u.latest}.`;
  else if (u.latest !== u.current) text += `Yayındaki sürüm: ${u.latest}.`; // e.g. a skipped version
  else text += "Güncel.";
  if (u.required) text += " Bu güncelleme zorunlu: kurun ya da uygulamayı kapatın.";
  if (u.updateAvailable && !u.canInstall) text += " Bu güncelleme uygulama içinden kurulamıyor.";
  $("upd-state").textContent = text;
  $("upd-download").hidden = !u.updateAvailable || !u.canInstall || !!downloaded;
  $("upd-install").hidden = !downloaded;
  $("upd-skip").hidden = !u.updateAvailable || u.required;
  $("upd-quit").hidden = !u.required;
  $("upd-link").hidden = true;
  if (u.updateAvailable && !u.canInstall && u.downloadUrl) setLink($("upd-link"), u.downloadUrl);
}

async function download() {
  downloaded = await busy("update_download", {}, "İndiriliyor…");
  renderUpdate();
  note(`${downloaded.version || "Güncelleme"} indirildi ve doğrulandı. Kurmak için "Kur"a basın.`);
}

async function install() {
  await busy("update_install", { path: downloaded.path, sha256: downloaded.sha256 }, "Kurulum başlatılıyor…");
  note("Kurulum başlatıldı; uygulama kapanıyor.");
}

async function skip() {
  const answer = await call("update_skip", { version: update.latest });
  update = Object.assign({}, update, { updateAvailable: false });
  renderUpdate();
  note(`${answer.skipped} sürümü atlandı.`);
}

async function quit() {
  await call("quit");
  note("Uygulama kapanıyor.");
}

onClick("upd-check", () => checkUpdate(false));
onClick("upd-download", download);
onClick("upd-install", install);
onClick("upd-skip", skip);
onClick("upd-quit", quit);

// ---- Support ----

async function loadAppInfo() {
  const info = await call("app_info");
  const rows = [
    ["Ürün", info.product], ["Sürüm", info.version], ["Kanal", info.channel],
    ["Platform", info.platform], ["Yayıncı", info.publisher], ["Kimlik", info.identifier], ["Telif", info.copyright],
  ];
  $("app-info").replaceChildren(...rows.flatMap(([k, v]) => [el("dt", { text: k }), el("dd", { text: v || "" })]));
}

onClick("sup-bundle", async () => {
  const answer = await busy("create_support_bundle", {}, "Destek paketi hazırlanıyor…");
  $("sup-out").textContent = "Destek paketi: " + answer.path;
});
onClick("sup-logs", async () => {
  const answer = await call("open_log_folder");
  $("sup-out").textContent = "Günlük klasörü: " + answer.path;
});

// ---- Start ----

show("cleaning");
guarded(loadVolumes);
// A required update is shown at once: the user installs it or quits.
guarded(async () => { if ((await checkUpdate(true)).required) show("updates"); });
