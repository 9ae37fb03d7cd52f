/*
 * Tests the update flow end to end against an in-process HttpListener standing in for the update
 * server at SignedSource.Origin, with Velopack pointed at a temporary install through a test
 * locator. Publish builds a feed for the next build, signs it with the development key and places
 * the feed and package bytes in Served, optionally altering one field or the signed bytes. Each
 * test makes a DesktopUpdate with its own storage, a counter for notifications and an inline
 * dispatcher, then reads the phase from Status. The locator, listener and Served are static and
 * shared by every test in the class.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Velopack;
using Velopack.Locators;
using Xunit;

namespace Kousei.Tests;

public sealed class UpdateTests {
  static readonly string Root = Directory.CreateTempSubdirectory("kousei-install").FullName;
  static readonly string Packages = Directory.CreateDirectory(Path.Combine(Root, "packages")).FullName;
  /// <summary>
  /// Random package bytes, so the hashes in each feed are new for each run.
  /// </summary>
  static readonly byte[] Package = RandomNumberGenerator.GetBytes(4096);
  // What the update server answers, by path; anything else is 404.
  static readonly Dictionary<string, byte[]> Served = [];
  static readonly HttpListener Server = new();
  readonly string storage = Directory.CreateTempSubdirectory("kousei-storage").FullName;
  /// <summary>
  /// Counts Notify calls; a fresh instance per test starts it at zero.
  /// </summary>
  int notified;

  // Velopack's locator is process-wide, so the install it describes is set once, with automatic
  // apply off as in App.Main.
  static UpdateTests() {
    string version = SignedSource.Product + "." + SignedSource.Local.FilePrivatePart;
    VelopackApp.Build().SetLocator(new TestVelopackLocator("Kousei", version, Packages, Root, Root,
      Path.Combine(Root, "Update.exe"), "win-" + SignedSource.Cpu, null!, null!, null!)).SetAutoApplyOnStartup(false).Run();
    // Bound to the origin the update code checks against, so its requests land on this listener.
    Server.Prefixes.Add(SignedSource.Origin.ToString());
    Server.Start();
    // The serving loop runs for the rest of the process; a path missing from Served gets 404 with
    // an empty body.
    _ = Task.Run(async () => {
      while (true) {
        HttpListenerContext context = await Server.GetContextAsync();
        if (Served.TryGetValue(context.Request.Url!.AbsolutePath, out byte[]? body)) {
          await context.Response.OutputStream.WriteAsync(body);
        } else {
          context.Response.StatusCode = 404;
        }
        context.Response.Close();
      }
    });
  }

  /// <summary>
  /// The marshaller runs each callback inline in place of the window's dispatcher.
  /// </summary>
  DesktopUpdate Update() => new(storage, () => notified++, action => action());

  /// <summary>
  /// Status is read through its JSON form, so only its "phase" property matters here.
  /// </summary>
  static string Phase(DesktopUpdate update) => JsonSerializer.SerializeToElement(update.Status()).GetProperty("phase").GetString()!;

  static string Name(int build) => $"Kousei-{SignedSource.Product}.{build}-full.nupkg";

  // Serves a feed for the build after this one, signed with the development key; a change alters
  // one signed field, or the payload after signing.
  static void Publish(string change = "") {
    // The next build by default; "same build" publishes the installed build number itself.
    int build = SignedSource.Local.FilePrivatePart + (change == "same build" ? 0 : 1);
    byte[] payload = JsonSerializer.SerializeToUtf8Bytes(new {
      build, product = SignedSource.Product,
      target = change == "other target" ? "windows-x86" : SignedSource.Target,
      origin = change == "other origin" ? "https://example.com" : SignedSource.Origin.GetLeftPart(UriPartial.Authority),
      feed = new {Assets = new[] {new {PackageId = "Kousei", Version = SignedSource.Product + "." + build, Type = "Full",
        FileName = Name(build), SHA1 = Convert.ToHexString(SHA1.HashData(Package)),
        SHA256 = Convert.ToHexString(SHA256.HashData(Package)), Size = Package.Length}}},
    });
    using ECDsa key = ECDsa.Create();
    key.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "update-signing.pem")));
    // The signature is a DER sequence over the payload bytes; "bad signature" flips the low bit of
    // the second-last byte afterwards, so the signature no longer matches.
    byte[] signature = key.SignData(payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
    if (change == "bad signature") payload[^2] ^= 1;
    // Each Publish replaces what the previous test served.
    Served.Clear();
    // Both byte arrays serialize as base64 strings inside the feed.
    Served["/downloads/updates/" + SignedSource.Target + ".json"] = JsonSerializer.SerializeToUtf8Bytes(new {payload, signature});
    Served["/downloads/files/" + Name(build)] = Package;
  }

  [Fact]
  public async Task CheckThenDownloadLeavesThePackageReady() {
    Publish();
    DesktopUpdate update = Update();
    await update.Check(true);
    Assert.Equal("available", Phase(update));
    await update.Download();
    Assert.Equal("ready", Phase(update));
    Assert.Equal(Package, File.ReadAllBytes(Path.Combine(Packages, Name(SignedSource.Local.FilePrivatePart + 1))));
    // Check and download together must notify at least three times.
    Assert.True(notified >= 3);
  }

  [Theory]
  [InlineData("bad signature")]
  [InlineData("other target")]
  [InlineData("other origin")]
  public async Task AFeedNotMadeForThisInstallIsAnError(string change) {
    Publish(change);
    DesktopUpdate update = Update();
    await update.Check(true);
    Assert.Equal("error", Phase(update));
    // After a failed check, Download refuses with an IOException.
    await Assert.ThrowsAsync<IOException>(update.Download);
  }

  [Theory]
  [InlineData("no feed")]
  [InlineData("same build")]
  public async Task NoNewerBuildIsCurrent(string change) {
    Publish(change);
    // With nothing served, every request gets 404.
    if (change == "no feed") Served.Clear();
    DesktopUpdate update = Update();
    await update.Check(true);
    Assert.Equal("current", Phase(update));
  }

  [Fact]
  public async Task AutomaticChecksStopWhenTurnedOff() {
    Publish();
    DesktopUpdate update = Update();
    update.Automatic(false);
    await update.Check(false);
    // With automatic checks off, a non-forced check changes nothing and notifies no one.
    Assert.Equal("idle", Phase(update));
    Assert.Equal(0, notified);
  }

  [Fact]
  public async Task APackageChangedAfterItsDownloadIsNotInstalled() {
    Publish();
    DesktopUpdate update = Update();
    await update.Check(true);
    await update.Download();
    string path = Path.Combine(Packages, Name(SignedSource.Local.FilePrivatePart + 1));
    // Same length, different bytes, so only the hash can tell the change.
    File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(Package.Length));
    await Assert.ThrowsAsync<InvalidDataException>(update.Apply);
    // A rejected package sends the phase back to available and deletes the file.
    Assert.Equal("available", Phase(update));
    Assert.False(File.Exists(path));
  }
}
