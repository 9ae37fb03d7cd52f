/*
 * Tests the local site over raw TCP: each test writes a hand-built HTTP/1.1 request and reads
 * until the server closes the connection, so status lines, headers and bodies are compared byte
 * for byte. An empty reply means the site closed without answering. The MCP tests swap in their
 * own handler to see what reaches it and what it sends back. HostTests checks folder ids and
 * symbolic link refusal directly.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Kousei.Tests;

public sealed class SiteTests : IDisposable {
  static readonly string Resources = Path.Combine(AppContext.BaseDirectory, "Site");
  /// <summary>
  /// Each test instance gets its own temporary storage, so a recorded port does not carry over
  /// between tests.
  /// </summary>
  readonly string storage = Directory.CreateTempSubdirectory("kousei-site").FullName;
  readonly DesktopSite site;

  // Started on the built Site folder, as DesktopWindow starts it.
  public SiteTests() => site = new(Resources, storage);

  public void Dispose() => site.Dispose();

  // Sends a raw request and returns all that comes back before the site closes the connection.
  static async Task<string> Send(DesktopSite site, string request) {
    using TcpClient client = new();
    await client.ConnectAsync("127.0.0.1", site.Origin.Port);
    NetworkStream stream = client.GetStream();
    await stream.WriteAsync(Encoding.UTF8.GetBytes(request));
    using MemoryStream reply = new();
    await stream.CopyToAsync(reply);
    return Encoding.UTF8.GetString(reply.ToArray());
  }

  /// <summary>
  /// The Host header defaults to the site's own authority; a test passes another to check that
  /// requests for other hosts are refused.
  /// </summary>
  string Get(string path, string? host = null) =>
    $"GET {path} HTTP/1.1\r\nHost: {host ?? site.Origin.Authority}\r\n\r\n";

  /// <summary>
  /// Extra headers go before Content-Length and must each end in CRLF; the length counts UTF-8
  /// bytes, not characters.
  /// </summary>
  string Post(string body, string headers = "") =>
    $"POST /mcp/vault/search HTTP/1.1\r\nHost: {site.Origin.Authority}\r\nAuthorization: Bearer pin\r\n{headers}" +
    $"Content-Length: {Encoding.UTF8.GetByteCount(body)}\r\n\r\n{body}";

  [Fact]
  public async Task ServesEveryRouteFromItsFileAndNothingElse() {
    // routes.json maps each served path to its content type.
    Dictionary<string, string> routes = JsonSerializer.Deserialize<Dictionary<string, string>>(
      File.ReadAllText(Path.Combine(Resources, "routes.json")))!;
    Assert.Contains("/desktop.html", routes.Keys);
    foreach ((string path, string type) in routes) {
      string reply = await Send(site, Get(path));
      Assert.StartsWith("HTTP/1.1 200 OK\r\n", reply);
      Assert.Contains("\r\nContent-Type: " + type + "\r\n", reply);
      // The body after the blank line must equal the file exactly.
      Assert.EndsWith("\r\n\r\n" + File.ReadAllText(Path.Combine(Resources, path.TrimStart('/'))), reply);
    }
    // The route table itself is not a route, so the site returns 404 for it.
    Assert.StartsWith("HTTP/1.1 404 Not Found\r\n", await Send(site, Get("/routes.json")));
  }

  [Fact]
  public async Task AnotherHostGetsNoReply() {
    // Same port, different host name: the site closes without even a 404.
    Assert.Equal("", await Send(site, Get("/desktop.html", "localhost:" + site.Origin.Port)));
  }

  [Fact]
  public void TheRecordedPortIsKeptWhileItIsFree() {
    Uri first = site.Origin;
    // Disposing frees the port, so the next site on the same storage can take the recorded one
    // again.
    site.Dispose();
    using DesktopSite second = new(Resources, storage);
    Assert.Equal(first, second.Origin);
    using DesktopSite third = new(Resources, storage);
    // While the second site holds the port, a third one on the same storage gets a different
    // origin.
    Assert.NotEqual(first, third.Origin);
  }

  [Fact]
  public async Task McpRequestsReachTheHandlerAndItsAnswerComesBack() {
    (string, string, string)? received = null;
    site.Mcp = (name, authorization, rpc) => {
      received = (name, authorization, rpc.GetRawText());
      // Returns 202 rather than 200 to show that the handler's status passes through unchanged.
      return Task.FromResult((202, Encoding.UTF8.GetBytes("{\"result\":1}")));
    };
    string reply = await Send(site, Post("{\"method\":\"tools/list\"}"));
    // The name is the last path segment, and the authorization is the whole header value, scheme
    // included.
    Assert.Equal(("search", "Bearer pin", "{\"method\":\"tools/list\"}"), received);
    Assert.StartsWith("HTTP/1.1 202 ", reply);
    Assert.EndsWith("\r\n\r\n{\"result\":1}", reply);
  }

  [Theory]
  [InlineData("{}", "Transfer-Encoding: chunked\r\n")]
  [InlineData("{}", "Origin: https://example.com\r\n")]
  [InlineData("", "")]
  public async Task RefusedMcpRequestsNeverReachTheHandler(string body, string headers) {
    bool reached = false;
    site.Mcp = (_, _, _) => {
      reached = true;
      return Task.FromResult((200, Array.Empty<byte>()));
    };
    Assert.Equal("", await Send(site, Post(body, headers)));
    Assert.False(reached);
  }
}

public sealed class HostTests {
  [Fact]
  public void FolderIdsAreLowercaseHexAndTellCaseApart() {
    // Folder ids are 32 lowercase hex digits, and paths differing only in case get different ids.
    string id = DesktopHost.FolderIdFor("/Shared/Library");
    Assert.Matches(@"\A[0-9a-f]{32}\z", id);
    Assert.NotEqual(id, DesktopHost.FolderIdFor("/shared/library"));
  }

  [Fact]
  public void SymbolicLinksAreRefused() {
    string folder = Directory.CreateTempSubdirectory("kousei-host").FullName;
    string target = Directory.CreateDirectory(Path.Combine(folder, "target")).FullName;
    // A real directory passes without an exception; only the link to it is refused.
    DesktopHost.RejectSymlink(target);
    string link = Path.Combine(folder, "link");
    Directory.CreateSymbolicLink(link, target);
    Assert.Throws<IOException>(() => DesktopHost.RejectSymlink(link));
  }
}
