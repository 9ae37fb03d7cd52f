"use strict";
const owner = "0123456789abcdef0123456789abcdef";
const object = "fedcba9876543210fedcba9876543210";
const server = "https://server.example";
const provider = {origin: server, owner, endpoint: "http://127.0.0.1:11434/v1", profileId: "local"};
const base64 = size => btoa(String.fromCharCode(...crypto.getRandomValues(new Uint8Array(size))));
// Every other host action, each with a valid example of its fields.
const examples = [
  ["folderID", {}],
  ["legacy", {}],
  ["saveKey", {value: "library key"}],
  ["saveDocument", {name: "Kousei.txt", data: btoa("Kousei")}],
  ["folder", {data: {action: "create", folderID: "", manifest: {owner, wrapped: base64(60)}}}],
  ["folder", {data: {action: "manifest"}}],
  ["folder", {data: {action: "control-put", owner, item: {id: object}}}],
  ["folder", {data: {action: "control-list", owner}}],
  ["folder", {data: {action: "push", owner, id: object, parent: "", body: base64(29)}}],
  ["folder", {data: {action: "list", owner}}],
  ["folder", {data: {action: "pull", owner, id: object}}],
  ["relay", {data: {origin: server, path: "/auth/login", data: {}, headers: {"X-Kousei-Device": "device"}}}],
  ["relay", {data: {origin: server, path: "/auth/session"}}],
  ["forget-session", {data: {origin: server}}],
  ["credential", {data: {...provider, operation: "has"}}],
  ["credential", {data: {...provider, operation: "set", value: "key"}}],
  ["credential", {data: {...provider, operation: "delete"}}],
  ["complete", {data: {...provider, body: {model: "llama3.2", response_format: {type: "json_object"},
    messages: [{role: "user", content: "Answer with the JSON object {\"ok\": true}."}]}}}],
];

async function host(action, fields = {}) {
  const value = await request("host", {...fields, action});
  // The last successful sign-in names the server that desktopMcp relays to.
  if (action === "relay" && fields.data.path === "/auth/login" && value.status >= 200 && value.status < 300)
    localStorage.setItem("server", JSON.stringify({origin: fields.data.origin, headers: fields.data.headers ?? {}}));
  return value;
}

const pin = host("localPin");

async function desktopMcp(name, authorization, rpc) {
  if (authorization !== "Bearer " + await pin) return {status: 401, body: {error: "The PIN does not match."}};
  const signedIn = JSON.parse(localStorage.getItem("server"));
  if (!signedIn) return {status: 503, body: {error: "No Kousei server is signed in."}};
  return await host("relay", {data: {origin: signedIn.origin, path: "/vault/" + name, data: rpc, headers: signedIn.headers}});
}

function updateChanged(status) {
  $("version").textContent = status.version;
  $("revision").textContent = status.revision;
  $("phase").textContent = status.phase;
  $("detail").textContent = status.detail;
  $("percent").textContent = status.percent == null ? "" : status.percent + "%";
  $("automatic").checked = status.automatic;
  $("download").disabled = status.phase !== "available";
  $("install").disabled = status.phase !== "ready";
}

const update = (method, args) => request(method, args).then(updateChanged, error => $("detail").textContent = error.message);
const fail = error => alert(error.message);
update("update");
$("check").onclick = () => update("check");
$("download").onclick = () => update("download");
$("install").onclick = () => update("apply");
$("automatic").onchange = () => update("automatic", {enabled: $("automatic").checked});
host("folderName").then(name => $("folder").textContent = name, fail);
$("pick").onclick = () => host("pick").then(name => { if (name != null) $("folder").textContent = name; }, fail);
$("mcp").textContent = location.origin + "/mcp/vault/";
pin.then(value => $("pin").textContent = value, error => $("pin").textContent = error.message);
examples.forEach(([action, fields], index) => {
  const data = fields.data ?? {};
  $("action").add(new Option([action, data.action ?? data.operation ?? data.path].filter(Boolean).join(" "), index));
});
$("action").onchange = () => $("fields").value = JSON.stringify(examples[$("action").value][1], null, 2);
$("action").onchange();
$("run").onclick = async () => {
  try {
    $("result").textContent = JSON.stringify(await host(examples[$("action").value][0], JSON.parse($("fields").value)), null, 2);
  } catch (error) {
    $("result").textContent = error.message;
  }
};
$("workspace").onclick = () => request("workspace").catch(fail);
