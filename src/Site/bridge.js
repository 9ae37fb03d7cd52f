"use strict";
// The native window answers each {id, method, args} message by running hostReply(id, value, error).
const pending = new Map();
let lastRequest = 0;

function request(method, args = {}) {
  return new Promise((resolve, reject) => {
    const id = ++lastRequest;
    pending.set(id, {resolve, reject});
    chrome.webview.postMessage({id, method, args});
  });
}

function hostReply(id, value, error) {
  const call = pending.get(id);
  if (!call) return;
  pending.delete(id);
  if (error) call.reject(new Error(error));
  else call.resolve(value);
}

const $ = id => document.getElementById(id);
