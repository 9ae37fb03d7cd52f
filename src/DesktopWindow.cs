/*
 * Hosts the local site's page in a WebView2 control and bridges it to native code in both
 * directions. Page requests arrive as web messages carrying an "id", are dispatched by Handle to
 * host, update and workspace actions, and are answered by running hostReply in the page. Native
 * calls into the page, such as MCP requests forwarded by the site, go through Call, which runs a
 * script and waits for a message carrying the same Guid; the calls table links the two sides. The
 * ready flag gates every script run so none happens before the view exists or after the window
 * closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Wpf = Microsoft.Web.WebView2.Wpf;

namespace Kousei;

internal sealed class DesktopWindow : Window {
  readonly Wpf.WebView2 view;
  readonly string storage;
  readonly DesktopHost host;
  readonly DesktopSite site;
  readonly DesktopUpdate update;
  readonly string url;
  /// <summary>
  /// Pending page calls by Guid; Call adds each entry and removes it in its finally, and an answer
  /// from the page removes it earlier, so a timed-out call leaves nothing behind.
  /// </summary>
  readonly Dictionary<Guid, TaskCompletionSource<JsonElement>> calls = [];
  /// <summary>
  /// True while the view can run scripts: after it has been created and until the window closes.
  /// </summary>
  bool ready;

  public DesktopWindow() {
    // The host, site, update and WebView2 profile all keep their state under this one folder.
    storage = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Kousei", "Native");
    Directory.CreateDirectory(storage);
    host = new(storage);
    site = new(Path.Combine(AppContext.BaseDirectory, "Site"), storage);
    // The update gets Notify for status changes and a marshaller that posts its callbacks to the
    // UI thread, where the view may be scripted.
    update = new(storage, Notify, action => Dispatcher.BeginInvoke(action));
    // The only page the view may show; the origin's text is joined directly to the file name.
    url = site.Origin + "desktop.html";
    view = new();
    Title = "Kousei";
    Width = 1040;
    Height = 760;
    Content = view;
    // The site calls from its own threads; the page is asked on the UI thread.
    site.Mcp = (name, authorization, rpc) => Dispatcher.InvokeAsync(() => Mcp(name, authorization, rpc)).Task.Unwrap();
    // If setup fails the error is shown and the window stays open with an empty view.
    Loaded += async (_, _) => {
      try {
        await Initialize();
      } catch (Exception error) {
        MessageBox.Show(this, error.Message, Title);
      }
    };
    // Check itself throttles automatic checks and honours the opt-out.
    Activated += async (_, _) => await update.Check(false);
    Closed += (_, _) => {
      // Cleared before disposal so Notify and late replies skip the disposed view.
      ready = false;
      site.Dispose();
      view.Dispose();
    };
  }

  async Task Initialize() {
    // A null browser folder selects the installed runtime; the user data folder keeps the page's
    // profile under storage.
    CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(
      null, Path.Combine(storage, "WebView2"));
    await view.EnsureCoreWebView2Async(environment);
    CoreWebView2 core = view.CoreWebView2;
    ready = true;
    // Any navigation away from the page is cancelled, and so are new windows.
    core.NavigationStarting += (_, e) => e.Cancel = e.Uri != url;
    core.NewWindowRequested += (_, e) => e.Handled = true;
    core.WebMessageReceived += async (_, e) => {
      // Messages from any other page are ignored.
      if (e.Source != url) return;
      using JsonDocument message = JsonDocument.Parse(e.WebMessageAsJson);
      JsonElement data = message.RootElement;
      // Answers to Call carry "call"; requests from the page carry "id".
      if (data.TryGetProperty("call", out JsonElement callId)) {
        // Unknown or already removed ids, such as after Call timed out, are dropped.
        if (!Guid.TryParse(callId.GetString(), out Guid call) || !calls.Remove(call, out var pending)) return;
        if (data.TryGetProperty("error", out JsonElement failure)) {
          pending.TrySetException(new IOException(failure.GetString()));
        } else {
          // Cloned because the message is disposed when this handler returns.
          pending.TrySetResult(data.GetProperty("value").Clone());
        }
        return;
      }
      if (!data.TryGetProperty("id", out JsonElement request)) return;
      int id = request.GetInt32();
      object? value = null;
      // An empty error tells hostReply the request succeeded; on failure the value stays null.
      string error = "";
      try {
        value = await Handle(data.GetProperty("method").GetString()!, data.GetProperty("args"));
      } catch (Exception exception) {
        error = exception.Message;
      }
      // "apply" closes the window, and a closed view takes no reply.
      if (ready) await core.ExecuteScriptAsync($"hostReply({id},{JsonSerializer.Serialize(value)},{JsonSerializer.Serialize(error)})");
    };
    // Navigation starts only after the handlers are attached, so the first load already passes the
    // filter.
    core.Navigate(url);
  }

  /// <summary>
  /// Each update case returns a fresh Status, so the page sees the state after the action; an
  /// unknown method's message becomes the reply's error.
  /// </summary>
  async Task<object?> Handle(string method, JsonElement args) {
    switch (method) {
      case "host":
        return await host.Run(this, args);
      case "update":
        return update.Status();
      case "check":
        await update.Check(true);
        return update.Status();
      case "automatic":
        update.Automatic(args.GetProperty("enabled").GetBoolean());
        return update.Status();
      case "download":
        await update.Download();
        return update.Status();
      case "apply":
        // The window closes so that the installer can replace the files.
        await update.Apply();
        Close();
        return update.Status();
      case "workspace":
        // Opens a separate window on the same storage and returns nothing to the page.
        new Workspace(storage).Show();
        return null;
      default:
        throw new IOException("Unknown desktop request.");
    }
  }

  void Notify() {
    // Fire-and-forget: pushes the serialized status to the page's updateChanged.
    if (ready) _ = view.ExecuteScriptAsync("updateChanged(" + JsonSerializer.Serialize(update.Status()) + ")");
  }

  /// <summary>
  /// Name and authorization are serialized as string literals and the rpc is inserted raw. A reply
  /// of {"status":202,"body":{"result":1}} yields 202 and the UTF-8 bytes of {"result":1}.
  /// </summary>
  async Task<(int, byte[])> Mcp(string name, string authorization, JsonElement rpc) {
    JsonElement reply = await Call("desktopMcp(" + JsonSerializer.Serialize(name) + "," +
      JsonSerializer.Serialize(authorization) + "," + rpc.GetRawText() + ")");
    return (reply.GetProperty("status").GetInt32(), Encoding.UTF8.GetBytes(reply.GetProperty("body").GetRawText()));
  }

  async Task<JsonElement> Call(string expression) {
    Guid id = Guid.NewGuid();
    // Continuations run asynchronously, so completing this from the message handler does not run
    // the waiting caller inside that handler.
    TaskCompletionSource<JsonElement> done = new(TaskCreationOptions.RunContinuationsAsynchronously);
    calls.Add(id, done);
    try {
      string script = "Promise.resolve().then(()=>(" + expression + "))" +
        ".then(v=>chrome.webview.postMessage({call:'" + id + "',value:v??null}),e=>chrome.webview.postMessage({call:'" + id + "',error:String(e)}))";
      // This completes once the script has run; the answer arrives later as a web message, or
      // WaitAsync throws TimeoutException after four minutes.
      await view.ExecuteScriptAsync(script);
      return await done.Task.WaitAsync(TimeSpan.FromMinutes(4));
    } finally {
      calls.Remove(id);
    }
  }
}
