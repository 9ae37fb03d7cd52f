/*
 * Backs a WPF window with local storage, file dialogs, a shared folder of encrypted library
 * objects, a cookie-carrying relay to a sync server and calls to an AI completion endpoint. Run
 * reads the "action" string from a JSON request and dispatches to one branch, and most branches
 * return an object that the caller serializes back. Secrets are stored two ways: Secret keeps
 * per-user DPAPI-encrypted files under storage, and ProviderSecret keeps API keys in Windows
 * Credential Manager. Shared folder paths are remembered through text files in storage keyed by a
 * 32-character hash ID, and server sessions are cached in the sessions dictionary and mirrored
 * into Secret.
 */
using System.Data.Common;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;

namespace Kousei;

sealed class DesktopHost
{
    /// <summary>
    /// Returned by branches that have no result; a bare object serializes as an empty JSON object.
    /// </summary>
    static readonly object Empty = new();
    /// <summary>
    /// Root directory for every file this class writes: credentials, folder mappings, the selected
    /// folder and SQLite databases.
    /// </summary>
    private string storage;
    /// <summary>
    /// Redirects and automatic cookies are off, so a 3xx reply reaches the caller unchanged and
    /// Set-Cookie headers stay visible to Run, which manages the session cookie by hand.
    /// </summary>
    private readonly HttpClient network =
        new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
    /// <summary>
    /// Maps a server origin to its "name=value" session cookie, caching what Secret persists under
    /// "session/" + origin.
    /// </summary>
    private readonly Dictionary<string, string> sessions = new();

    public DesktopHost(string storage)
    {
        this.storage = storage;
    }

    /// <summary>
    /// Missing keys and non-string values both yield "", so callers test Length rather than null.
    /// </summary>
    private static string Text(JsonElement data, string key) =>
        data.TryGetProperty(key, out JsonElement value) && value.ValueKind == JsonValueKind.String ?
            value.GetString()! :
            "";

    /// <summary>
    /// Stores one string per scope in a file named by the uppercase hex SHA-256 of the scope (64
    /// characters), encrypted with DPAPI for the current user. Any op other than "delete" or "set"
    /// reads, and a read of an absent file returns null despite the non-nullable signature.
    /// </summary>
    private string Secret(string scope, string op, string? val = null)
    {
        string folder = Path.Combine(storage, "Credentials");
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(scope))));
        if (op == "delete")
        {
            File.Delete(path);
            return null!;
        }
        if (op == "set")
        {
            byte[] protectedData = ProtectedData.Protect(Encoding.UTF8.GetBytes(val!), null, DataProtectionScope.CurrentUser);
            // Writing to a unique sibling and then moving it over the target means a reader sees
            // either the old ciphertext or the new, never a partial file.
            string temporary = path + "." + Guid.NewGuid();
            try
            {
                File.WriteAllBytes(temporary, protectedData);
                File.Move(temporary, path, true);
            }
            finally
            {
                // After a successful move the temporary name no longer exists and File.Delete
                // ignores a missing file; after a failure it removes the leftover.
                File.Delete(temporary);
            }
            return val!;
        }
        return File.Exists(path) ?
            Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser)) :
            null!;
    }

    [DllImport("Advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CredReadW(string target, uint type, uint flags, out nint result);

    [DllImport("Advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CredWriteW(ref Credential value, uint flags);

    [DllImport("Advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CredDeleteW(string target, uint type, uint flags);

    [DllImport("Advapi32.dll", EntryPoint = "CredFree")]
    static extern void CredFree(nint value);

    /// <summary>
    /// Laid out sequentially to match the native credential record that CredReadW returns and
    /// CredWriteW expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct Credential
    {
        public uint Flags;
        public uint Type;
        public string Target;
        public nint Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME Written;
        public uint Size;
        public nint Blob;
        public uint Persist;
        public uint Count;
        public nint Attributes;
        public nint Alias;
        public string User;
    }

    /// <summary>
    /// Reads, writes or deletes a Credential Manager entry named by target; any operation other
    /// than "delete" or "set" (such as "has") reads it. Reads return null when the native call
    /// fails with the one error code treated as an absent entry, and any other failure throws.
    /// </summary>
    static string? ProviderSecret(string target, string operation, string? value = null)
    {
        if (operation == "delete")
        {
            // Deleting an entry that is already absent fails with that same code and is tolerated,
            // so delete can be repeated.
            if (!CredDeleteW(target, 1, 0) && Marshal.GetLastWin32Error() != 1168)
                throw new IOException("Could not remove the provider key.");
            return null;
        }
        if (operation == "set")
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
            // The blob pointer handed to CredWriteW must stay valid during the call, so the byte
            // array is pinned until the finally block.
            var pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                var credential = new Credential
                {
                    Type = 1,
                    Target = target,
                    Size = (uint)bytes.Length,
                    Blob = pin.AddrOfPinnedObject(),
                    Persist = 2,
                    User = "Kousei",
                };
                if (!CredWriteW(ref credential, 0))
                    throw new IOException("Could not save the provider key.");
                return value;
            }
            finally
            {
                // The plaintext key bytes are zeroed before unpinning so the managed copy does not
                // linger.
                CryptographicOperations.ZeroMemory(bytes);
                pin.Free();
            }
        }
        if (!CredReadW(target, 1, 0, out nint result))
        {
            if (Marshal.GetLastWin32Error() == 1168) return null;
            throw new IOException("Windows Credential Manager is unavailable.");
        }
        try
        {
            var credential = Marshal.PtrToStructure<Credential>(result);
            // The blob is read as exactly Size bytes of UTF-8, mirroring how it was written.
            return Marshal.PtrToStringUTF8(credential.Blob, (int)credential.Size);
        }
        finally
        {
            // The native buffer from CredReadW must be released with CredFree even if marshalling
            // throws.
            CredFree(result);
        }
    }

    internal static void RejectSymlink(string path)
    {
        // Only reparse points that resolve to a link target are rejected; other reparse points
        // have a null LinkTarget and pass.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 && new FileInfo(path).LinkTarget != null)
            throw new IOException("Symbolic links are unsupported in a shared library.");
    }

    internal static async Task<JsonElement> ReadJsonElement(string file)
    {
        // Checked before reading so an oversized file in the shared folder never gets loaded into
        // memory.
        if (new FileInfo(file).Length > 100663296)
            throw new IOException("The shared object is too large.");
        return JsonSerializer.Deserialize<JsonElement>(await File.ReadAllBytesAsync(file));
    }

    /// <summary>
    /// Lowercase hex of SHA-256 over the path, cut to its first 32 characters so the result passes
    /// Id.
    /// </summary>
    internal static string FolderIdFor(string path) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path))).ToLowerInvariant()[..32];

    private string FolderMappingPath(string id) =>
        Path.Combine(storage, "folder-" + Id(id) + ".txt");

    /// <summary>
    /// Accepts exactly 32 lowercase hex characters; \A and \z reject any leading or trailing text,
    /// including a newline.
    /// </summary>
    private static string Id(string id)
    {
        if (!Regex.IsMatch(id, @"\A[0-9a-f]{32}\z"))
            throw new IOException("Invalid object ID.");
        return id;
    }

    /// <summary>
    /// Handles every shared-folder action under folder/Kousei-encrypted-v1: creating and reading
    /// the manifest, listing and storing control records, and listing, pulling and pushing sealed
    /// revisions. Every call first validates the directory contents.
    /// </summary>
    private static async Task<object> Shared(string folder, JsonElement data)
    {
        if (!Directory.Exists(folder)) throw new IOException("Choose the shared folder again.");
        string root = Path.Combine(folder, "Kousei-encrypted-v1");
        // Only "create" makes the root; a "manifest" request for a folder never initialised
        // returns Empty rather than failing.
        if (Text(data, "action") == "create") Directory.CreateDirectory(root);
        else if (!Directory.Exists(root) && Text(data, "action") == "manifest") return Empty;
        RejectSymlink(root);
        string manifest = Path.Combine(root, "library.json");
        // Any stray .json file besides library.json, or a .sealed file whose stem is not an object
        // ID, blocks every action until a person resolves it; .partial and .ks-control files pass
        // this check.
        foreach (string path in Directory.EnumerateFiles(root))
        {
            RejectSymlink(path);
            string extension = Path.GetExtension(path), stem = Path.GetFileNameWithoutExtension(path);
            if ((extension == ".json" && path != manifest) ||
                (extension == ".sealed" && !Regex.IsMatch(stem, "^[a-f0-9]{32}$")))
                throw new IOException("Review the conflicting file in the shared folder.");
        }

        // The move never overwrites: if the target already exists and holds the same JSON, the
        // write counts as done, so repeated pushes of identical content succeed while a differing
        // one throws.
        async Task WriteAtomically(string file, object value)
        {
            string tmp = Path.Combine(root, Guid.NewGuid() + ".partial");
            try
            {
                await File.WriteAllBytesAsync(tmp, JsonSerializer.SerializeToUtf8Bytes(value));
                try { File.Move(tmp, file); }
                catch (IOException) when (File.Exists(file))
                {
                    if (!JsonElement.DeepEquals(await ReadJsonElement(file), JsonSerializer.SerializeToElement(value)))
                        throw new IOException("A different shared object already exists.");
                }
            }
            finally { File.Delete(tmp); }
        }

        string action = Text(data, "action");
        if (action == "create")
        {
            JsonElement receivedManifest = data.GetProperty("manifest");
            string owner = Id(Text(receivedManifest, "owner")),
                   wrapped = Text(receivedManifest, "wrapped");
            // The key envelope must decode to exactly 60 bytes; invalid base64 throws a
            // FormatException here.
            if (Convert.FromBase64String(wrapped).Length != 60)
                throw new IOException("Invalid key envelope.");
            await WriteAtomically(manifest, new
            {
                owner,
                wrapped,
            });
        }
        if (action is "create" or "manifest")
        {
            // Sealed objects without a manifest mean the manifest has not arrived in this copy
            // yet, so the caller is told to wait instead of creating a new one.
            if (!File.Exists(manifest) && Directory.EnumerateFiles(root, "*.sealed").Any())
                throw new IOException("Waiting for the shared manifest.");
            return File.Exists(manifest) ? await ReadJsonElement(manifest) : Empty;
        }
        // Every action past this point needs an existing manifest whose owner equals the requested
        // owner ID.
        if (Text(await ReadJsonElement(manifest), "owner") != Id(Text(data, "owner")))
            throw new IOException("The library owner changed.");
        if (action == "control-list")
        {
            var items = new List<object>();
            foreach (string path in Directory.EnumerateFiles(root, "*.ks-control"))
            {
                // Each control record is capped at 16384 bytes on disk, the same limit control-put
                // applies when writing.
                if (new FileInfo(path).Length > 16384)
                    throw new IOException("Invalid library control record.");
                items.Add(await ReadJsonElement(path));
            }
            return new { items };
        }
        if (action == "control-put")
        {
            JsonElement item = data.GetProperty("item");
            if (JsonSerializer.SerializeToUtf8Bytes(item).Length > 16384)
                throw new IOException("Invalid library control record.");
            // The record's file name comes from its own "id" field, so putting the same id with
            // different content is rejected by WriteAtomically.
            await WriteAtomically(Path.Combine(root, Id(Text(item, "id")) + ".ks-control"), item);
            return Empty;
        }
        if (action == "list")
            return new { ids = Directory.EnumerateFiles(root, "*.sealed").Select(Path.GetFileNameWithoutExtension).ToArray() };

        string objectID = Id(Text(data, "id")), file = Path.Combine(root, objectID + ".sealed");
        if (action == "pull") return await ReadJsonElement(file);
        if (action != "push") throw new IOException("Unknown shared folder operation.");
        string body = Text(data, "body"), parent = Text(data, "parent");
        // An empty parent marks a first revision; a non-empty one must be a valid object ID.
        if (parent.Length != 0) Id(parent);
        // The body is capped at 90000000 base64 characters and must decode to at least 29 bytes.
        if (body.Length > 90000000 || Convert.FromBase64String(body).Length < 29)
            throw new IOException("Invalid encrypted revision.");
        await WriteAtomically(
            file,
            new { record = objectID, parent, body }
        );
        return Empty;
    }

    /// <summary>
    /// Dispatches a request from the window. The pick, folderName, folderID, localPin, legacy and
    /// saveKey/saveDocument branches need no "data" property; every later branch calls
    /// GetProperty("data"), which throws if it is absent.
    /// </summary>
    public async Task<object?> Run(Window window, JsonElement args)
    {
        string action = Text(args, "action");
        string selectedFolder = Path.Combine(storage, "selected-folder.txt");
        string currentFolder = File.Exists(selectedFolder) ? File.ReadAllText(selectedFolder) : "";
        if (action == "pick")
        {
            var picker = new OpenFolderDialog();
            if (picker.ShowDialog(window) != true) return null!;
            // Before switching, the outgoing folder is recorded in a mapping file under its ID, so
            // later "folder" requests carrying that ID can still reach it.
            if (currentFolder.Length > 0) File.WriteAllText(FolderMappingPath(FolderIdFor(currentFolder)), currentFolder);
            File.WriteAllText(selectedFolder, picker.FolderName);
            return Path.GetFileName(picker.FolderName);
        }
        if (action == "folderName") return Path.GetFileName(currentFolder);
        if (action == "folderID") return currentFolder.Length > 0 ? FolderIdFor(currentFolder) : "";
        // Reads the device PIN, or on first use generates 32 random bytes, stores them
        // base64-encoded and returns them.
        if (action == "localPin") return Secret("local-pin", "get") ??
            Secret("local-pin", "set", Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
        if (action == "legacy")
        {
            // When kousei.sqlite3 does not yet exist, the rows of the older articles.sqlite3 are
            // returned as strings in rowid order, or an empty array if neither file exists.
            string current = Path.Combine(storage, "kousei.sqlite3");
            if (!File.Exists(current))
            {
                string legacyFile = Path.Combine(storage, "articles.sqlite3");
                if (!File.Exists(legacyFile)) return Array.Empty<object>();
                var sourceBuilder = new SqliteConnectionStringBuilder
                {
                    DataSource = legacyFile,
                    Mode = SqliteOpenMode.ReadOnly,
                    Pooling = false,
                };
                using var source = new SqliteConnection(sourceBuilder.ToString());
                source.Open();
                using var legacyCommand = source.CreateCommand();
                legacyCommand.CommandText = "SELECT data FROM articles ORDER BY rowid";
                using var legacyRows = legacyCommand.ExecuteReader();
                var legacyArticles = new List<string>();
                while (legacyRows.Read()) legacyArticles.Add(legacyRows.GetString(0));
                return legacyArticles;
            }
            string temporary = Path.Combine(storage, Guid.NewGuid() + ".migration");
            try
            {
                var sourceBuilder = new SqliteConnectionStringBuilder
                {
                    DataSource = current,
                    Mode = SqliteOpenMode.ReadOnly,
                    Pooling = false,
                };
                // The backup runs inside its own using block so both unpooled connections close
                // and release the temporary file before it is read and deleted.
                using (var source = new SqliteConnection(sourceBuilder.ToString()))
                {
                    var destinationBuilder = new SqliteConnectionStringBuilder
                    {
                        DataSource = temporary,
                        Pooling = false,
                    };
                    using var destination = new SqliteConnection(destinationBuilder.ToString());
                    source.Open();
                    destination.Open();
                    source.BackupDatabase(destination);
                }
                // The snapshot is returned as base64 of the whole database file, for example
                // {"database":"U1FM..."}.
                return new { database = Convert.ToBase64String(await File.ReadAllBytesAsync(temporary)) };
            }
            finally { File.Delete(temporary); }
        }
        if (action == "saveKey" || action == "saveDocument")
        {
            var picker = new SaveFileDialog
            {
                FileName = action == "saveKey" ? "Kousei-Library-Key.txt" : Path.GetFileName(Text(args, "name")),
            };
            if (picker.ShowDialog(window) != true) return false;
            byte[] bytes = action == "saveKey" ?
                Encoding.UTF8.GetBytes(Text(args, "value") + "\n") :
                Convert.FromBase64String(Text(args, "data"));
            string temporary = picker.FileName + "." + Guid.NewGuid() + ".partial";
            // Writes beside the chosen file first and then overwrites it, so a failed write leaves
            // the existing file intact.
            try { await File.WriteAllBytesAsync(temporary, bytes); File.Move(temporary, picker.FileName, true); }
            finally { File.Delete(temporary); }
            return true;
        }

        JsonElement data = args.GetProperty("data");
        if (action == "folder")
        {
            string requestedFolder = Text(data, "folderID");
            // A request for a folder other than the selected one is resolved through the mapping
            // file saved by "pick"; an unknown ID asks the user to choose again.
            if (requestedFolder.Length > 0 && requestedFolder != FolderIdFor(currentFolder))
            {
                string mapping = FolderMappingPath(requestedFolder);
                if (!File.Exists(mapping)) throw new IOException("Choose the shared folder again.");
                currentFolder = File.ReadAllText(mapping);
            }
            return await Shared(currentFolder, data);
        }
        string origin = Text(data, "origin");
        if (action == "forget-session")
        {
            sessions.Remove(origin);
            // Clears both the in-memory and the persisted cookie for this origin.
            Secret("session/" + origin, "delete");
            return Empty;
        }
        if (action == "relay")
        {
            var site = new Uri(origin);
            string path = Text(data, "path");
            if (site.Scheme != "https" || site.UserInfo != "" ||
                origin != site.GetLeftPart(UriPartial.Authority) ||
                !Regex.IsMatch(path, @"\A/(auth/(login|logout|session|register|setup)|vault/([a-z-]+|admin/[a-z-]+))\z"))
                throw new IOException("Invalid Kousei server address.");
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(site, path));
            // An object "data" turns the GET into a JSON POST; any other value leaves a bodiless
            // GET.
            if (data.TryGetProperty("data", out JsonElement body) && body.ValueKind == JsonValueKind.Object)
            {
                request.Method = HttpMethod.Post;
                request.Content = JsonContent.Create(body);
            }
            request.Headers.Add("Origin", origin);
            if (data.TryGetProperty("headers", out JsonElement security))
                foreach (string name in new[] { "X-Kousei-Account", "X-Kousei-Device", "X-Kousei-Device-Key" })
                {
                    string value = Text(security, name);
                    // Only the three known headers are forwarded, and each value must be 1 to 120
                    // characters from the base64/URL-safe set.
                    if (value is { Length: > 0 } && Regex.IsMatch(value, @"\A[A-Za-z0-9/+=_-]{1,120}\z"))
                        request.Headers.Add(name, value);
                }
            string? current = sessions.GetValueOrDefault(origin) ?? Secret("session/" + origin, "get");
            // Login is sent without the stored cookie so the server issues a fresh session.
            if (current is not null && path != "/auth/login") request.Headers.Add("Cookie", current);
            using HttpResponseMessage reply = await network.SendAsync(request);
            // Cookies are processed only on successful replies from the three session routes that
            // carry Set-Cookie.
            if (reply.IsSuccessStatusCode && path is "/auth/login" or "/auth/session" or "/auth/logout" &&
                reply.Headers.TryGetValues("Set-Cookie", out var cookieHeaders))
            {
                var temporaryCookies = new CookieContainer();
                foreach (string header in cookieHeaders) temporaryCookies.SetCookies(site, header);
                Cookie? result = temporaryCookies.GetCookies(site)["__Host-kousei_session"];
                if (path == "/auth/logout")
                {
                    sessions.Remove(origin);
                    Secret("session/" + origin, "delete");
                }
                else if (result is not null && Regex.IsMatch(result.Value, "^[a-f0-9]{64}$"))
                {
                    sessions[origin] = result.Name + "=" + result.Value;
                    Secret(
                        "session/" + origin,
                        result.Expires == DateTime.MinValue ? "delete" : "set",
                        sessions[origin]
                    );
                }
            }
            return new { status = (int)reply.StatusCode, body = await reply.Content.ReadFromJsonAsync<JsonElement>() };
        }
        var endpoint = new Uri(Text(data, "endpoint"));
        // Exactly one hosted URL counts as remote; anything else must be plain http on a loopback
        // host with path "/v1" and no fragment or user info.
        bool remote = endpoint.AbsoluteUri == "https://api.openai.com/v1";
        if (!remote && (endpoint.Scheme != "http" || !endpoint.IsLoopback ||
            endpoint.PathAndQuery != "/v1" || endpoint.Fragment != "" || endpoint.UserInfo != ""))
            throw new IOException("Unknown AI provider.");
        // The credential name is the lowercase SHA-256 hex of the JSON array [origin, owner,
        // endpoint, profileId], so each combination keeps its own key.
        string profile = JsonSerializer.Serialize(new[]
            { origin, Id(Text(data, "owner")), endpoint.AbsoluteUri, Text(data, "profileId") });
        string credential = "Kousei/provider-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(profile))).ToLowerInvariant();
        if (action == "credential")
        {
            string operation = Text(data, "operation");
            if (operation is not ("has" or "set" or "delete")) throw new IOException("Unknown credential operation.");
            // "has" falls through to a read. "set" returns the stored text, which is "" rather
            // than null when no value was sent, so it reports true, and "delete" reports false.
            return new { has = ProviderSecret(credential, operation, Text(data, "value")) != null };
        }
        if (action != "complete") throw new IOException("Unknown device operation.");
        JsonElement bodyData = data.GetProperty("body");
        if (!remote)
        {
            string model = Text(bodyData, "model");
            // The absolute path replaces "/v1", so this queries /api/show on the same host and
            // port.
            using var show = await network.PostAsJsonAsync(new Uri(endpoint, "/api/show"), new { name = model });
            show.EnsureSuccessStatusCode();
            JsonElement metadata = await show.Content.ReadFromJsonAsync<JsonElement>();
            // The model must report model_info and must not report remote_model or remote_host,
            // which keeps completions on this device.
            if (!metadata.TryGetProperty("model_info", out _) || metadata.TryGetProperty("remote_model", out _) ||
                metadata.TryGetProperty("remote_host", out _))
                throw new IOException("Select a model installed on this device.");
        }
        using var call = new HttpRequestMessage(HttpMethod.Post, endpoint.AbsoluteUri + "/chat/completions")
        {
            Content = JsonContent.Create(bodyData),
        };
        if (remote)
            call.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                "Bearer", ProviderSecret(credential, "get") ?? throw new IOException("Save the API key on this device.")
            );
        using var answer = await network.SendAsync(call);
        answer.EnsureSuccessStatusCode();
        JsonElement completion = await answer.Content.ReadFromJsonAsync<JsonElement>();
        // The assistant message's content must itself be JSON text, which is parsed and returned
        // as the result.
        return JsonSerializer.Deserialize<JsonElement>(Text(completion.GetProperty("choices")[0].GetProperty("message"), "content"));
    }
}
