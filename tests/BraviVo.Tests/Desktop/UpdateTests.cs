/*
 * Drives the program's own update engine end to end against an in-process feed whose files the
 * tests set directly, signing every catalog with an RSA key made for each test instance. Publish
 * puts a manifest, a signed envelope over that manifest and a zipped package on the feed; the
 * engine is then asked to check, to stage and to apply, and each step returns a string code that
 * the tests assert. The engine's saved verifications, its kept catalog state and its process
 * starts all pass through callbacks into fields of this class, so tests can inspect or change them
 * between calls. The last test reuses the signing helper for the provider catalog loader.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BraviVo.Core;
using BraviVo.Stubs;
using BraviVo.Windows;
using Xunit;

namespace BraviVo.Tests.Desktop;

/// <summary>The program's own update against the stand-in feed, with a catalog key made here.</summary>
public sealed class UpdateTests : IDisposable
{
    /// <summary>
    /// Fixed clock shared by the engine, the proofs and the anchor's validity window, so expiry
    /// checks give the same result on every run: the anchor spans a year either side, and each
    /// proof is issued a day before and expires thirty days after.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 0, 0, 0, TimeSpan.Zero);
    private const string Folder = "/indir/pusula/";
    /// <summary>
    /// The private half signs every proof; the public half is the only anchor that engines built by
    /// Engine trust.
    /// </summary>
    private readonly RSA _rsa = RSA.Create(3072);
    private readonly UpdateFeedServer _feed = new();
    /// <summary>
    /// Scratch root holding both the install folder and the staging folder; Dispose deletes it with
    /// everything below it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("guncelleme-").FullName;
    private readonly string _install;
    /// <summary>
    /// Receives each verification the engine hands to its save callback, so tests can count saves
    /// and read the accepted sequence.
    /// </summary>
    private readonly List<CatalogVerification> _saved = [];
    /// <summary>
    /// Kept state the engine reads through its state callback; null means nothing has been kept
    /// yet, and the rollback check sets a higher sequence here.
    /// </summary>
    private CatalogState? _state;
    private readonly List<ProcessStartInfo> _started = [];

    public UpdateTests()
    {
        _install = Directory.CreateDirectory(Path.Combine(_root, "kurulu")).FullName;
        // An empty sums file makes the install folder count as a release package tree; when the
        // last test deletes it, Prepare answers UPDATE_INSTALL_NOT_PACKAGED.
        File.WriteAllText(Path.Combine(_install, ReleasePackage.SumsFile), "");
    }

    /// <summary>
    /// One anchor under key id yayin-test, the same id Proof writes into every envelope.
    /// </summary>
    private TrustedCatalogKey[] Anchors => [new("yayin-test", _rsa.ExportSubjectPublicKeyInfoPem(), Now.AddYears(-1), Now.AddYears(1), false)];

    /// <summary>
    /// Every engine shares the install folder, staging folder, kept state, save list, clock and
    /// feed handler, so a second engine sees what the first left on disk; only the installed
    /// version differs between calls.
    /// </summary>
    private AppUpdateEngine Engine(string installedVersion = "1.4.0") => new(installedVersion, _install, Path.Combine(_root, "guncelleme"),
        () => _state, v => _saved.Add(v), () => Now, _feed.Handler())
    {
        Anchors = Anchors,
        StartUpdater = start => { _started.Add(start); return true; },
    };

    /// <summary>
    /// Signs any catalog bytes: the catalog name, sequence, lowercase hex SHA-256 of the content,
    /// issue time and expiry time are joined with newlines, signed with RSA-PSS over SHA-256 and
    /// serialized to JSON with the Base64 signature. Content changed after signing no longer
    /// matches the envelope's sha256, which the digest test relies on.
    /// </summary>
    private byte[] Proof(string catalog, byte[] content, long sequence)
    {
        var sha = Convert.ToHexStringLower(SHA256.HashData(content));
        string issued = Now.AddDays(-1).ToString("O"), expires = Now.AddDays(30).ToString("O");
        var statement = string.Join('\n', catalog, sequence, sha, issued, expires);
        var signature = _rsa.SignData(Encoding.UTF8.GetBytes(statement), HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            catalog, sequence, sha256 = sha, issuedAt = issued, expiresAt = expires, keyId = "yayin-test",
            signature = Convert.ToBase64String(signature),
        });
    }

    /// <summary>A release package: the updater, one program file and their SHA256SUMS.txt.</summary>
    private static byte[] Package(string version)
    {
        var files = new Dictionary<string, byte[]>
        {
            [AppUpdateEngine.UpdaterExe] = Encoding.UTF8.GetBytes("güncelleyici " + version),
            ["CalvaviaPusula.dll"] = Encoding.UTF8.GetBytes("program " + version),
        };
        // One line per file, hash then two spaces then name; the sums file is added to the zip
        // afterwards and so never lists itself.
        var sums = string.Concat(files.Select(f => Convert.ToHexStringLower(SHA256.HashData(f.Value)) + "  " + f.Key + "\n"));
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            foreach (var (name, body) in files.Append(new(ReleasePackage.SumsFile, Encoding.UTF8.GetBytes(sums))))
                using (var entry = zip.CreateEntry(name).Open()) entry.Write(body);
        // Read only after the inner using has closed the archive, since ZipArchive writes its
        // central directory when disposed.
        return stream.ToArray();
    }

    /// <summary>
    /// The manifest records the package's length and hash, the envelope signs the manifest as
    /// catalog releases with the given sequence, and the zip is served under a name built from the
    /// version. Passing served puts different bytes on the feed than the manifest describes.
    /// </summary>
    private void Publish(string version, long sequence = 5, byte[]? package = null, byte[]? served = null)
    {
        package ??= Package(version);
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new
        {
            version, notes = "Yenilikler", size = package.Length, sha256 = Convert.ToHexStringLower(SHA256.HashData(package)),
        });
        _feed.Files[Folder + ReleaseTrust.ManifestName] = manifest;
        _feed.Files[Folder + ReleaseTrust.EnvelopeName] = Proof("releases", manifest, sequence);
        _feed.Files[Folder + "CalvaviaPusula-" + version + "-win-x64.zip"] = served ?? package;
    }

    [Fact]
    public async Task A_published_release_is_checked_staged_and_handed_to_the_updater()
    {
        // Defaults give sequence 5 and a 1.5.0 package while the engine reports 1.4.0 installed,
        // so an update is offered.
        Publish("1.5.0");
        var engine = Engine();

        var check = await engine.CheckAsync(default);
        Assert.Equal("UPDATE_AVAILABLE", check.Code);
        Assert.Equal(new ReleaseOffer("1.5.0", "Yenilikler", check.Offer!.Size), check.Offer);
        // A successful check saves exactly one verification, carrying the envelope's sequence.
        Assert.Equal(5, Assert.Single(_saved).Sequence);

        var staged = await engine.PrepareAsync(check.Offer, null, default);
        Assert.Equal("UPDATE_READY", staged.Code);
        // The stage carries the hash of its own sums file, which is what Apply later checks and
        // passes to the updater as --sums.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Path.Combine(staged.Directory!, ReleasePackage.SumsFile)))),
            staged.SumsSha256);

        // The two numbers come back on the updater's command line as --pid and --pid-start.
        Assert.Equal("UPDATE_APPLY_STARTED", engine.Apply(staged, 4242, 99));
        var start = Assert.Single(_started);
        var args = start.ArgumentList;
        string Arg(string name) => args[args.IndexOf(name) + 1];
        Assert.Equal(Path.Combine(staged.Directory!, AppUpdateEngine.UpdaterExe), start.FileName);
        Assert.Equal(("4242", "99", staged.SumsSha256, _install, "1.5.0", "yes"),
            (Arg("--pid"), Arg("--pid-start"), Arg("--sums"), Arg("--target"), Arg("--version"), Arg("--restart")));

        // The updater's result file is read once, on the next start.
        Assert.Null(engine.TakeLastOutcome());
        // Writing the file named by --result plays the part of the finished updater.
        File.WriteAllText(Arg("--result"), """{"code":"UPDATE_APPLIED","version":"1.5.0","time":"2026-12-01T00:00:00Z"}""");
        // A fresh engine that already reports 1.5.0 reads the outcome.
        Assert.Equal(new UpdateOutcome("UPDATE_APPLIED", "1.5.0"), Engine("1.5.0").TakeLastOutcome());
        Assert.Null(engine.TakeLastOutcome());
    }

    [Fact]
    public async Task Only_a_signed_newer_manifest_offers_a_release()
    {
        var engine = Engine();
        Assert.Equal("UPDATE_NOT_PUBLISHED", (await engine.CheckAsync(default)).Code);

        Publish("1.4.0");
        // A signed manifest for the installed version yields UP_TO_DATE and no offer.
        Assert.Equal(("UP_TO_DATE", (ReleaseOffer?)null), ((await engine.CheckAsync(default)).Code, (await engine.CheckAsync(default)).Offer));

        // A manifest changed after signing, one signed by another key and one older than the kept state are refused.
        Publish("1.5.0", sequence: 6);
        var signed = _feed.Files[Folder + ReleaseTrust.ManifestName];
        // Editing the version after signing changes the manifest bytes, so their hash no longer
        // matches the envelope's sha256.
        _feed.Files[Folder + ReleaseTrust.ManifestName] = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(signed).Replace("1.5.0", "1.9.0"));
        Assert.Equal("CATALOG_DIGEST_MISMATCH", (await engine.CheckAsync(default)).Code);
        // Restored so the next two checks fail for their own reason and not for this edit.
        _feed.Files[Folder + ReleaseTrust.ManifestName] = signed;
        // Built without the Anchors assignment, so the test key is not among its anchors; its
        // state is null and its saves are dropped.
        var foreign = new AppUpdateEngine("1.4.0", _install, Path.Combine(_root, "guncelleme"), () => null, _ => { }, () => Now, _feed.Handler());
        Assert.Equal("CATALOG_KEY_UNTRUSTED", (await foreign.CheckAsync(default)).Code);
        // The kept state claims sequence 7 while the envelope carries 6, so accepting it would
        // step backwards.
        _state = new CatalogState("releases", 7, new string('0', 64));
        Assert.Equal("CATALOG_ROLLBACK", (await engine.CheckAsync(default)).Code);
        // The refused sequence-6 checks never reached the save callback; only the earlier
        // sequence-5 checks did.
        Assert.All(_saved, s => Assert.Equal(5, s.Sequence));

        // An offer the engine has not verified is not downloaded.
        Assert.Equal("UPDATE_PACKAGE_VERSION_MISMATCH", (await engine.PrepareAsync(new ReleaseOffer("1.5.0", "", 1), null, default)).Code);
    }

    [Fact]
    public async Task A_package_that_differs_from_the_manifest_or_changes_after_staging_is_not_applied()
    {
        var package = Package("1.5.0");
        var tampered = (byte[])package.Clone();
        // Flipping one byte keeps the length equal to the manifest's size, so only the hash
        // comparison can catch it.
        tampered[^30] ^= 0xFF;
        Publish("1.5.0", package: package, served: tampered);
        var engine = Engine();
        var offer = (await engine.CheckAsync(default)).Offer!;
        Assert.Equal("UPDATE_HASH_MISMATCH", (await engine.PrepareAsync(offer, null, default)).Code);
        // The staging folder exists but holds no files at its top level after the failed download.
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(_root, "guncelleme")));

        _feed.Files[Folder + "CalvaviaPusula-1.5.0-win-x64.zip"] = package;
        var staged = await engine.PrepareAsync(offer, null, default);
        // Changing a staged file after Prepare makes Apply refuse it against the sums.
        File.AppendAllText(Path.Combine(staged.Directory!, "CalvaviaPusula.dll"), "!");
        Assert.Equal("UPDATE_FILE_CHANGED", engine.Apply(staged, 1, 0));
        staged = await engine.PrepareAsync(offer, null, default);
        // The files are intact but the record's sums hash is replaced, so the record and the
        // staged sums file disagree.
        Assert.Equal("UPDATE_STAGE_CHANGED", engine.Apply(staged with { SumsSha256 = new string('a', 64) }, 1, 0));
        Assert.Empty(_started);

        // A copy that is not a release package's tree can't be updated in place.
        File.Delete(Path.Combine(_install, ReleasePackage.SumsFile));
        Assert.Equal("UPDATE_INSTALL_NOT_PACKAGED", (await engine.PrepareAsync(offer, null, default)).Code);
    }

    [Fact]
    public void A_provider_catalog_from_disk_is_used_only_when_signed_and_readable()
    {
        var catalog = Encoding.UTF8.GetBytes("""{"sequence":9,"providers":[],"certificate_policies":[]}""");
        var (trusted, loaded) = ProviderCatalogLoader.LoadVerified(catalog, Proof("providers", catalog, 9), Anchors, null, Now);
        Assert.True(trusted.Trusted);
        Assert.Equal(9, loaded!.Sequence);

        // A valid signature over the same bytes under catalog name packages is not accepted for
        // providers, so the name is part of what is checked.
        Assert.Null(ProviderCatalogLoader.LoadVerified(catalog, Proof("packages", catalog, 9), Anchors, null, Now).Catalog);
        var unreadable = "{"u8.ToArray();
        // The is var pattern always matches and only lets the tuple be built inline; the signature
        // holds but the lone brace does not parse, giving PROVIDER_CATALOG_INVALID and no catalog.
        Assert.Equal(("PROVIDER_CATALOG_INVALID", (ProviderCatalog?)null),
            ProviderCatalogLoader.LoadVerified(unreadable, Proof("providers", unreadable, 9), Anchors, null, Now) is var r
                ? (r.Verification.Code, r.Catalog) : default);
    }

    public void Dispose()
    {
        // The feed is stopped and the key released before the scratch root is deleted recursively.
        _feed.Dispose();
        _rsa.Dispose();
        Directory.Delete(_root, true);
    }
}
