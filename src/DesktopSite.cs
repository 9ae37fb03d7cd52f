/*
 * Serves a fixed set of resource files over HTTP on the loopback interface and hands POST requests
 * under /mcp/vault/ to the Mcp delegate. The constructor loads a route table from routes.json that
 * maps request paths to content types, binds a listener to the recorded port or a system-chosen
 * one, writes the bound port back, and starts the accept loop without awaiting it. Each accepted
 * connection runs Respond on its own. Respond reads the header, checks the Host line against
 * Origin, answers one request and closes the connection. Dispose stops the listener, which ends
 * the accept loop through its caught exceptions.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Kousei;

internal sealed class DesktopSite : IDisposable
{
    readonly string root;
    /// <summary>
    /// Maps request path to Content-Type; only paths listed here are ever opened from disk.
    /// </summary>
    readonly Dictionary<string, string> routes;
    readonly TcpListener listener;

    public Uri Origin { get; }
    /// <summary>
    /// Receives the path after /mcp/vault/, the Authorization value or an empty string, and a
    /// detached JSON body, and returns a status code and body bytes. While it is null, POSTs fall
    /// through to the GET check and are closed without a reply.
    /// </summary>
    public Func<string, string, JsonElement, Task<(int, byte[])>>? Mcp { get; set; }

    public DesktopSite(string resources, string storage)
    {
        root = resources;
        var text = File.ReadAllText(Path.Combine(root, "routes.json"));
        routes = JsonSerializer.Deserialize<Dictionary<string, string>>(text)!;
        var record = Path.Combine(storage, "core.port");
        // Reusing the recorded port keeps Origin stable across runs; 0 lets the system pick one,
        // also when the recorded port is taken, which is read back and recorded.
        var offered = File.Exists(record) ? int.Parse(File.ReadAllText(record).Trim()) : 0;
        listener = new TcpListener(IPAddress.Loopback, offered);
        // The retry on port 0 happens only for a recorded port, so a failure with port 0
        // propagates out of the constructor.
        try { listener.Start(); }
        catch (SocketException) when (offered != 0)
        {
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
        }
        offered = ((IPEndPoint)listener.LocalEndpoint).Port;
        Origin = new($"http://127.0.0.1:{offered}/");
        File.WriteAllText(record, offered.ToString());
        // Fire-and-forget, so the constructor returns while the accept loop keeps running.
        _ = Serve();
    }

    async Task Serve()
    {
        try
        {
            while (true) _ = Respond(await listener.AcceptTcpClientAsync());
        }
        catch (SocketException) when (!listener.Server.IsBound) { }
        catch (ObjectDisposedException) { }
    }

    async Task Respond(TcpClient client)
    {
        // One 20-second token covers every read and write of the exchange.
        using (client)
        using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
        try
        {
            var stream = client.GetStream();
            using var buffer = new MemoryStream();
            var chunk = new byte[4096];
            string header;
            do
            {
                var got = await stream.ReadAsync(chunk, timeout.Token);
                // A closed peer, or a header growing past 32 KiB, drops the connection: eight full
                // 4096-byte chunks reach exactly 32768 bytes and pass, and any further byte fails.
                if (got == 0 || buffer.Length + got > 32 * 1024) return;
                buffer.Write(chunk, 0, got);
                // The whole buffer is decoded, so body bytes that arrived with the header are
                // included, which is why the body start is located by searching below.
                header = Encoding.ASCII.GetString(buffer.GetBuffer(), 0, (int)buffer.Length);
            }
            while (!header.Contains("\r\n\r\n", StringComparison.Ordinal));
            var lines = header.Split("\r\n");
            var first = lines[0].Split(' ');
            if (first.Length != 3 || !lines.Any(x => x.Equals("Host: " + Origin.Authority, StringComparison.OrdinalIgnoreCase)))
                return;
            var path = first[1].Split('?')[0];
            if (first[0] == "POST" && path.StartsWith("/mcp/vault/", StringComparison.Ordinal) && Mcp != null)
            {
                // Lines are split at their first colon and lines without one are dropped.
                // Duplicate names make ToDictionary throw ArgumentException, which is caught below
                // and closes the connection.
                var fields = lines.Skip(1).TakeWhile(l => l.Length != 0).Select(l => l.Split(':', 2))
                    .Where(pair => pair.Length == 2).ToDictionary(pair => pair[0], pair => pair[1].Trim(), StringComparer.OrdinalIgnoreCase);
                // Because && binds tighter than ||, an absent Origin header passes, while a
                // present one must match. Content-Length must parse to 1 through 2 MiB.
                if (fields.ContainsKey("Transfer-Encoding") || fields.TryGetValue("Origin", out var from) &&
                    from != Origin.GetLeftPart(UriPartial.Authority) || !int.TryParse(fields.GetValueOrDefault("Content-Length"), out var expected) ||
                    expected < 1 || expected > 2 * 1024 * 1024) return;
                var start = header.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4;
                var payload = new byte[expected];
                // Body bytes already buffered are copied first and the rest is read exactly. For
                // example, with 100 expected and 30 buffered, 70 more are read. An early end of
                // stream throws an IOException.
                var copied = Math.Min(expected, (int)buffer.Length - start);
                Array.Copy(buffer.GetBuffer(), start, payload, 0, copied);
                await stream.ReadExactlyAsync(payload.AsMemory(copied), timeout.Token);
                using var rpc = JsonDocument.Parse(payload);
                // "/mcp/vault/" is 11 characters, so "/mcp/vault/notes" passes "notes". Clone
                // detaches the element from rpc, which is disposed when this block ends.
                var (code, body) = await Mcp(path[11..], fields.GetValueOrDefault("Authorization", ""), rpc.RootElement.Clone());
                var reply = $"HTTP/1.1 {code} Reply\r\nContent-Type: application/json\r\nConnection: close\r\nContent-Length: {body.Length}\r\nCache-Control: no-store\r\n\r\n";
                await stream.WriteAsync(Encoding.ASCII.GetBytes(reply), timeout.Token);
                await stream.WriteAsync(body, timeout.Token);
                return;
            }
            if (first[0] != "GET") return;
            var route = routes.TryGetValue(path, out var type);
            // The disk path is built only for listed routes, with URL slashes turned into the
            // platform separator.
            var file = route ? Path.Combine(root, path.TrimStart('/').Replace('/', Path.DirectorySeparatorChar)) : null;
            // The file is opened before the head is written so its length can fill Content-Length.
            // If a listed file is missing, the IOException closes the connection with no response.
            using var contents = file == null ? null : File.OpenRead(file);
            var csp = "default-src 'self'; script-src 'self' 'wasm-unsafe-eval'; style-src 'self' 'unsafe-inline'; img-src 'self' data: blob:; frame-ancestors 'self'; object-src 'none'; base-uri 'self'";
            var head = $"HTTP/1.1 {(route ? "200 OK" : "404 Not Found")}\r\nContent-Type: {type ?? "text/plain"}\r\nContent-Length: {contents?.Length ?? 0}\r\nContent-Security-Policy: {csp}\r\n";
            head += "Cache-Control: no-store\r\nConnection: close\r\nX-Content-Type-Options: nosniff\r\n\r\n";
            await stream.WriteAsync(Encoding.ASCII.GetBytes(head), timeout.Token);
            if (contents != null) await contents.CopyToAsync(stream, timeout.Token);
        }
        catch (Exception error) when (error is IOException or SocketException or OperationCanceledException or ArgumentException or JsonException) { }
    }

    /// <summary>
    /// Stopping the listener makes the pending accept throw, which ends Serve.
    /// </summary>
    public void Dispose() => listener.Stop();
}
