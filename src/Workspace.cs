/*
 * Runs an editor web page and a print-capture page in two WebView2 views, both served from the
 * local Site folder through a virtual host, and backs the editor with a SQLite article table, a
 * restricted HTTP relay and bundled license text. The editor posts requests with an id, method and
 * args; Handle answers them and the result goes back through hostReply. The host also runs script
 * in either view through Call, which matches replies by a (view, Guid) key in the shared calls
 * dictionary. SavePdf drives export: the editor describes the paper, each sheet is mounted in the
 * capture view, printed to a one-page PDF and appended, then the finished file replaces the chosen
 * one. Save stays disabled until both views have loaded and the editor has reported ready.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Wpf = Microsoft.Web.WebView2.Wpf;

namespace Kousei;

internal sealed class Workspace : Window {
  readonly Wpf.WebView2 editor;
  readonly Wpf.WebView2 capture;
  readonly Button save;
  readonly string storage;
  readonly string assets;
  /// <summary>
  /// Pending host-to-page calls, keyed by view and id so that a reply from one view cannot complete
  /// a call made to the other. Entries leave on reply in the message handler or in Call's finally.
  /// </summary>
  readonly Dictionary<(Wpf.WebView2 View, Guid Id), TaskCompletionSource<JsonElement>> calls = [];
  /// <summary>
  /// With redirects and cookies off, a relayed request reaches only the URL built in Handle and
  /// carries no stored cookies.
  /// </summary>
  readonly HttpClient http = new(new HttpClientHandler {AllowAutoRedirect = false, UseCookies = false});
  SqliteConnection? library;
  /// <summary>
  /// Set by the editor's "cancel" request and checked between pages in WritePdf; SavePdf clears it
  /// at the start of each export.
  /// </summary>
  bool cancelled;
  /// <summary>
  /// Save is enabled only once both flags are true, so whichever of Initialize and the "ready"
  /// request finishes last turns it on.
  /// </summary>
  bool editorReady;
  bool viewsReady;
  const string Origin = "https://kousei.internal";

  /// <summary>
  /// When libraryDirectory is given, it replaces the per-user folder for both the article database
  /// and the WebView2 profile.
  /// </summary>
  public Workspace(string? libraryDirectory = null) {
    editor = new();
    capture = new();
    save = new Button {Content = "PDFを保存", Padding = new(12, 5, 12, 5), IsEnabled = false};
    // Native WebView2 uses the user's directory, never Velopack's package directory.
    storage = libraryDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
      "Kousei", "Native");
    Title = "Kousei";
    Width = 1040;
    Height = 760;
    assets = Path.Combine(AppContext.BaseDirectory, "Site");
    DockPanel root = new();
    DockPanel header = new() {Margin = new(10, 5, 10, 5)};
    DockPanel.SetDock(save, Dock.Right);
    header.Children.Add(save);
    header.Children.Add(new TextBlock {Text = "Kousei", FontSize = 18, VerticalAlignment = VerticalAlignment.Center});
    DockPanel.SetDock(header, Dock.Top);
    root.Children.Add(header);
    // Both views share one grid cell. The editor is added last, so it is drawn over the capture
    // view, which still loads and prints.
    Grid layers = new();
    layers.Children.Add(capture);
    layers.Children.Add(editor);
    root.Children.Add(layers);
    Content = root;
    // If Initialize fails, the message is shown and viewsReady never becomes true, so Save stays
    // disabled.
    Loaded += async (_, _) => {
      try {
        await Initialize();
      } catch (Exception error) {
        MessageBox.Show(this, error.Message, Title);
      }
    };
    save.Click += async (_, _) => await SavePdf();
    Closed += (_, _) => {
      library?.Dispose();
      http.Dispose();
      capture.Dispose();
      editor.Dispose();
    };
  }

  async Task Initialize() {
    Directory.CreateDirectory(storage);
    SQLitePCL.Batteries_V2.Init();
    string database = Path.Combine(storage, "articles.sqlite3");
    library = new(new SqliteConnectionStringBuilder {DataSource = database}.ToString());
    library.Open();
    using SqliteCommand sql = library.CreateCommand();
    // Because key is the primary key, a "write" with an existing key replaces that row.
    sql.CommandText = "CREATE TABLE IF NOT EXISTS articles(key TEXT PRIMARY KEY,title TEXT NOT NULL,data TEXT NOT NULL)";
    sql.ExecuteNonQuery();
    CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(
      null, Path.Combine(storage, "WebView2"));
    // Both pages load concurrently under one environment, and viewsReady is set only after both
    // navigations succeed.
    await Task.WhenAll(Open(editor, environment, "index.html"), Open(capture, environment, "capture.html"));
    viewsReady = true;
    save.IsEnabled = editorReady;
  }

  async Task Open(Wpf.WebView2 view, CoreWebView2Environment environment, string name) {
    await view.EnsureCoreWebView2Async(environment);
    CoreWebView2 core = view.CoreWebView2;
    string url = Origin + "/" + name;
    core.SetVirtualHostNameToFolderMapping("kousei.internal", assets, CoreWebView2HostResourceAccessKind.DenyCors);
    // Every navigation except to the page's own URL is cancelled, and new windows are swallowed,
    // so each view stays on its one page.
    core.NavigationStarting += (_, e) => e.Cancel = e.Uri != url;
    core.NewWindowRequested += (_, e) => e.Handled = true;
    core.WebMessageReceived += async (_, e) => {
      if (e.Source != url) return;
      using JsonDocument message = JsonDocument.Parse(e.WebMessageAsJson);
      JsonElement data = message.RootElement;
      // Messages carrying "call" are replies to Call. An unknown id, such as one that already
      // timed out, is dropped, and an "error" reply faults the waiting task with an IOException.
      if (data.TryGetProperty("call", out JsonElement callId)) {
        if (!Guid.TryParse(callId.GetString(), out Guid call) ||
            !calls.Remove((view, call), out var pending)) return;
        if (data.TryGetProperty("error", out JsonElement failure)) {
          pending.TrySetException(new IOException(failure.GetString()));
        } else {
          pending.TrySetResult(data.GetProperty("value").Clone());
        }
        return;
      }
      // Only the editor may issue requests. Failures, including a missing property, become the
      // error text, so hostReply always gets the id, a value (null on error) and an error string
      // that is empty on success.
      if (view != editor || !data.TryGetProperty("id", out JsonElement request)) return;
      int id = request.GetInt32();
      object? value = null;
      string error = "";
      try {
        value = await Handle(data.GetProperty("method").GetString()!, data.GetProperty("args"));
      } catch (Exception exception) {
        error = exception.Message;
      }
      await core.ExecuteScriptAsync($"hostReply({id},{JsonSerializer.Serialize(value)},{JsonSerializer.Serialize(error)})");
    };
    TaskCompletionSource ready = new();
    core.NavigationCompleted += (_, e) => {
      if (e.IsSuccess) ready.TrySetResult();
      else ready.TrySetException(new IOException(e.WebErrorStatus.ToString()));
    };
    core.Navigate(url);
    await ready.Task;
  }

  async Task<object?> Handle(string method, JsonElement args) {
    string arg(string key) => args.GetProperty(key).GetString()!;
    using SqliteCommand sql = library!.CreateCommand();
    switch (method) {
      case "list":
        // INSERT OR REPLACE deletes and reinserts a row with a new rowid, so a rewritten article
        // lists first.
        sql.CommandText = "SELECT key,title FROM articles ORDER BY rowid DESC";
        using (SqliteDataReader rows = sql.ExecuteReader()) {
          List<object> result = [];
          while (rows.Read()) result.Add(new {key = rows.GetString(0), title = rows.GetString(1)});
          return result;
        }
      case "read":
        sql.CommandText = "SELECT data FROM articles WHERE key=$key";
        sql.Parameters.AddWithValue("$key", arg("key"));
        // ExecuteScalar returns null when no row matches, which becomes an error.
        return sql.ExecuteScalar() ?? throw new IOException("Article unavailable.");
      case "write":
        sql.CommandText = "INSERT OR REPLACE INTO articles(key,title,data) VALUES($key,$title,$data)";
        foreach (string key in new[] {"key", "title", "data"}) sql.Parameters.AddWithValue("$" + key, arg(key));
        sql.ExecuteNonQuery();
        return null;
      case "get": {
        Uri origin = new(arg("origin"));
        string path = arg("path");
        if ((origin.Scheme != "https" &&
            (origin.Scheme != "http" || !origin.IsLoopback)) || origin.UserInfo.Length > 0 ||
            !System.Text.RegularExpressions.Regex.IsMatch(path,
              "^/api/(workspace|settings|sync/status|sections|outline/(children|path)|sections/[a-zA-Z0-9_-]{1,80})$"))
          throw new IOException("Enter an HTTPS Core address or localhost.");
        using HttpRequestMessage req = new(HttpMethod.Get, new Uri(origin, path));
        // These paths are sent as POST with the body argument as JSON; "/api/sections/page" passes
        // the filter through the sections/{name} pattern.
        if (path is "/api/outline/children" or "/api/outline/path" or "/api/sections/page") {
          req.Method = HttpMethod.Post;
          req.Content = new StringContent(arg("body"), System.Text.Encoding.UTF8, "application/json");
        }
        if (arg("token").Length > 0) req.Headers.Authorization = new("Bearer", arg("token"));
        using HttpResponseMessage response = await http.SendAsync(req);
        // A non-success status throws, and its message reaches the editor as the error.
        response.EnsureSuccessStatusCode();
        using JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStreamAsync());
        // The clone outlives the disposed document.
        return document.RootElement.Clone();
      }
      case "licenses":
        List<string> texts = [await File.ReadAllTextAsync(Path.Combine(assets, "licenses.txt"))];
        // Notice files are appended in name order, each headed by its file name.
        foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Notices"), "*.txt").Order())
          texts.Add(Path.GetFileNameWithoutExtension(file) + "\n" + await File.ReadAllTextAsync(file));
        return string.Join("\n\n", texts);
      case "ready":
        editorReady = true;
        save.IsEnabled = viewsReady;
        return null;
      case "cancel":
        cancelled = true;
        return null;
      default:
        throw new IOException("Unknown editor request.");
    }
  }

  async Task<JsonElement> Call(Wpf.WebView2 view, string expression) {
    Guid id = Guid.NewGuid();
    // Continuations run asynchronously, so completing the task inside the message handler does not
    // run Call's caller inline there.
    TaskCompletionSource<JsonElement> done = new(TaskCreationOptions.RunContinuationsAsynchronously);
    calls.Add((view, id), done);
    try {
      // The promise chain resolves both plain values and promises, posts thrown errors and
      // rejections as "error", and turns undefined into null.
      string script = "Promise.resolve().then(()=>(" + expression + "))" +
        ".then(v=>chrome.webview.postMessage({call:'" + id + "',value:v??null}),e=>chrome.webview.postMessage({call:'" + id + "',error:String(e)}))";
      await view.ExecuteScriptAsync(script);
      // After four minutes a TimeoutException is thrown, which SavePdf reports like any other
      // error.
      return await done.Task.WaitAsync(TimeSpan.FromMinutes(4));
    } finally {
      calls.Remove((view, id));
    }
  }

  async Task SavePdf() {
    save.IsEnabled = false;
    cancelled = false;
    string result = "保存を取り消しました";
    string? stagedPending = null;
    try {
      JsonElement info = await Call(editor, "nativePaper.begin()");
      string title = info.GetProperty("title").GetString() ?? "Kousei";
      // Characters that are invalid in file names become underscores, so "a/b" suggests "a_b.pdf".
      foreach (char value in Path.GetInvalidFileNameChars()) title = title.Replace(value, '_');
      SaveFileDialog dialog = new() {Filter = "PDF (*.pdf)|*.pdf", FileName = title + ".pdf", DefaultExt = ".pdf"};
      if (dialog.ShowDialog(this) == true) {
        string? directory = Path.GetDirectoryName(dialog.FileName);
        // Staging in the target folder lets File.Move replace the target in one step. A failed or
        // cancelled export leaves the chosen file untouched.
        stagedPending = Path.Combine(directory!, ".kousei-" + Guid.NewGuid() + ".tmp");
        await WritePdf(info, stagedPending);
        File.Move(stagedPending, dialog.FileName, true);
        result = "PDFを保存しました";
      }
    } catch (OperationCanceledException) {
    } catch (Exception error) {
      result = error.Message;
      MessageBox.Show(this, result, Title);
    } finally {
      // After a successful move, the staged path no longer exists, and deleting a missing file
      // does not throw.
      if (stagedPending != null) File.Delete(stagedPending);
      try {
        // The editor is always told the outcome, and Save is re-enabled even if that call fails.
        await Call(editor, "nativePaper.finish(" + JsonSerializer.Serialize(result) + ")");
      } finally {
        save.IsEnabled = true;
      }
    }
  }

  internal async Task WritePdf(JsonElement info, string destination) {
    int count = info.GetProperty("count").GetInt32();
    int digits = info.GetProperty("digits").GetInt32();
    double width = info.GetProperty("width").GetDouble();
    double height = info.GetProperty("height").GetDouble();
    CoreWebView2PrintSettings settings = capture.CoreWebView2.Environment.CreatePrintSettings();
    // Sizes arrive in millimetres but print settings take inches, so 210 mm becomes about 8.27 in.
    settings.PageWidth = width / 25.4;
    settings.PageHeight = height / 25.4;
    settings.MarginTop = settings.MarginRight = settings.MarginBottom = settings.MarginLeft = 0;
    settings.ShouldPrintHeaderAndFooter = false;
    settings.ShouldPrintBackgrounds = true;
    settings.ScaleFactor = 1;
    // One temporary file is overwritten for every page and deleted in the finally.
    string pageFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
    using PdfDocument output = new();
    try {
      for (int i = 0; i < count; i++) {
        if (cancelled) throw new OperationCanceledException();
        await Call(editor, $"nativePaper.progress({i + 1},{count})");
        JsonElement sheet = await Call(editor, $"nativePaper.sheet({i})");
        // Invariant formatting writes 210.5 with a dot in the script whatever the culture.
        await Call(capture, FormattableString.Invariant($"mountSheet({sheet.GetRawText()},{width},{height},{digits})"));
        if (!await capture.CoreWebView2.PrintToPdfAsync(pageFile, settings))
          throw new IOException("PDF printing failed.");
        using PdfDocument page = PdfReader.Open(pageFile, PdfDocumentOpenMode.Import);
        // Never trust the printed PDF's MediaBox blindly: WebView2 might print at another scale.
        if (page.PageCount != 1) throw new IOException("The print engine changed the page count.");
        // The page is forced to the exact millimetre size, with the crop box matching it.
        PdfPage imported = output.AddPage(page.Pages[0]);
        imported.Width = XUnit.FromMillimeter(width);
        imported.Height = XUnit.FromMillimeter(height);
        imported.CropBox = imported.MediaBox;
      }
      if (cancelled) throw new OperationCanceledException();
      output.Save(destination);
      using PdfDocument written = PdfReader.Open(destination, PdfDocumentOpenMode.Import);
      // Reopening the saved file confirms its page count, and a zero count is rejected, so an
      // empty PDF never replaces the chosen file.
      if (count < 1 || written.PageCount != count) throw new IOException("Incomplete PDF.");
    } finally {
      File.Delete(pageFile);
    }
  }
}
