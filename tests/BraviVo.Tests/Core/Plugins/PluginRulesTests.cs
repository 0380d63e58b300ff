/*
 * Tests for plugin rules: manifest parsing, the signed plugin catalog and the install policy built
 * on it, the framed message protocol between host and plugin, the handshake MAC, package
 * extraction, data reset and chunked file export. Each instance gets its own temporary folder,
 * which Dispose deletes with everything in it. The catalog tests sign notices with a fresh Ed25519
 * key and pass its public half to the check, so each notice verifies only against the key made in
 * that run. Fixed times all derive from Now, so expiry is tested by moving the clock passed in.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using BraviVo.Core;
using BraviVo.Core.Plugins;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Xunit;

namespace BraviVo.Tests.Core.Plugins;

public sealed class PluginRulesTests : IDisposable
{
    private const string Id = "ornek-eklenti";
    private static readonly DateTimeOffset Now = new(2026, 3, 2, 9, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Made per test instance; the package, store and export tests write only under it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("eklenti-test-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    // ---- manifest ----

    private static JsonObject Manifest() => new()
    {
        ["manifest_surumu"] = 1, ["kimlik"] = Id, ["ad"] = "Örnek", ["ozet"] = "Örnek eklenti", ["yayinci"] = "BraviVo",
        ["surum"] = "1.2.0", ["min_pusula"] = "1.0.0", ["eklenti_api"] = 1,
        ["calisma_zamani"] = new JsonObject { ["tur"] = "node", ["surum"] = "20.11", ["bilesen"] = "pusula-node", ["min_bilesen"] = "20.0.0" },
        ["veri"] = new JsonObject { ["motor"] = "sqlite", ["sema_surumu"] = 1, ["saklama"] = new JsonArray(), ["kaldirmada"] = "sor" },
        ["bagimliliklar"] = new JsonArray(), ["izinler"] = new JsonArray(),
        ["giris"] = new JsonObject
        {
            ["arka_uc"] = new JsonObject { ["dosya"] = "kod/index.js" },
            ["arayuz"] = new JsonObject { ["kok"] = "arayuz", ["belge"] = "index.html", ["api_oneki"] = "/api" },
            ["menu"] = new JsonArray(),
        },
        ["yasam_dongusu"] = new JsonObject { ["bosta_dk"] = 10, ["arka_planda"] = false, ["bellek_mb"] = 256 },
        ["yasal"] = new JsonObject { ["aydinlatma"] = "yasal/aydinlatma.md", ["aydinlatma_surumu"] = "1.0" },
        ["deneme"] = false,
    };

    /// <summary>
    /// Serializes the builder and parses the UTF-8 bytes, as a manifest file would arrive.
    /// </summary>
    private static PluginManifestResult Parse(JsonObject manifest) =>
        PluginManifestValidator.Parse(Encoding.UTF8.GetBytes(manifest.ToJsonString()));

    [Fact]
    public void ManifestIsReadAndRefusedByItsRules()
    {
        var good = Parse(Manifest());
        Assert.True(good.Ok, good.Detail);
        Assert.Equal(AppDataEngine.Sqlite, good.Manifest!.Data.Engine);
        // The schema name comes from the plugin id: the hyphen in "ornek-eklenti" becomes an
        // underscore, behind a fixed prefix.
        Assert.Equal("yerel_ornek_eklenti", good.Manifest.Data.Schema);

        var unknown = Manifest();
        unknown["fazla"] = 1;
        var refused = Parse(unknown);
        // The detail names the offending field.
        Assert.Equal(("EKLENTI_MANIFEST_GECERSIZ", "fazla: bilinmeyen alan"), (refused.Code, refused.Detail));
        var reserved = Manifest();
        reserved["kimlik"] = "pusula";
        Assert.Equal("EKLENTI_KIMLIK_AYRILMIS", Parse(reserved).Code);
        // Without "motor" the engine is postgresql, which a node box may not use.
        var engine = Manifest();
        engine["veri"]!.AsObject().Remove("motor");
        // Removing the engine field falls back to postgresql, which the node runtime does not
        // allow.
        Assert.Contains("node yalnız sqlite", Parse(engine).Detail);
        var background = Manifest();
        background["yasam_dongusu"]!["arka_planda"] = true;
        // Running in the background without the matching permission is refused.
        Assert.Equal("EKLENTI_IZIN_GEREKLI", Parse(background).Code);
    }

    // ---- signed catalog and install policy ----

    private static JsonObject Row(string version) => new()
    {
        ["kimlik"] = Id, ["ad"] = "Örnek", ["surum"] = version, ["min_pusula"] = "1.0.0", ["eklenti_api"] = 1,
        ["zip"] = PluginTrust.PackageName(Id, version), ["boyut"] = 1000, ["sha256"] = new string('a', 64),
        ["yayin_tarihi"] = "2026-01-01", ["notlar"] = new JsonArray("ilk"), ["min_guvenli"] = "1.0.0", ["geri_cekildi"] = false,
        ["ozet"] = "Özet", ["acilis"] = "kutu-agrus", ["calistirici"] = "python", ["veri"] = "postgresql",
    };

    /// <summary>
    /// Expires seven days after Now and revokes this plugin's versions up to 1.1.0.
    /// </summary>
    private static JsonObject Notice(params JsonObject[] rows) => new()
    {
        ["urun"] = PluginTrust.Product, ["sira"] = 5, ["son_gecerlilik"] = Now.AddDays(7).ToString("O"),
        ["anahtar_kimligi"] = "test-1", ["katalog_surumu"] = 1, ["eklentiler"] = new JsonArray(rows),
        ["iptal_surumleri"] = new JsonArray(new JsonObject { ["kimlik"] = Id, ["en_fazla"] = "1.1.0", ["eylem"] = "kapat", ["kod"] = "GUVENLIK" }),
    };

    private static byte[] Sign(JsonObject notice, Ed25519PrivateKeyParameters key)
    {
        // The signed bytes are a fixed prefix line plus compact JSON with non-ASCII left
        // unescaped, so characters such as "Ö" go in as UTF-8. Verification must rebuild exactly
        // these bytes.
        var message = Encoding.UTF8.GetBytes("pusula-bildirim-v1\n"
            + notice.ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        var signer = new Ed25519Signer();
        signer.Init(true, key);
        signer.BlockUpdate(message, 0, message.Length);
        // The signature is added only after signing, so it is not part of the signed content.
        notice["imza"] = Convert.ToBase64String(signer.GenerateSignature());
        return Encoding.UTF8.GetBytes(notice.ToJsonString());
    }

    [Fact]
    public void SignedCatalogGatesInstallByExpiryAndRevocation()
    {
        var key = new Ed25519PrivateKeyParameters(new SecureRandom());
        // The key id matches the notice's key id, and the key is given a purpose.
        var keys = new Dictionary<string, UpdateSigningKey> { ["test-1"] = new("test-1", "eklenti", key.GeneratePublicKey().GetEncoded()) };
        var notice = Sign(Notice(Row("1.2.0")), key);

        // An empty previous state accepts any sequence.
        var check = PluginCatalogCheck.Evaluate(notice, UpdateSignatureState.Empty, Now, keys);
        Assert.True(check.Ok, check.Code);
        var catalog = check.Catalog!;
        Assert.Equal(5, catalog.Sequence);
        // The runtime comes from the catalog row's runner field.
        Assert.Equal(AppRuntimeKind.Python, catalog.Find(Id).Runtime);
        Assert.True(PluginPolicy.CanInstall(catalog, Id, null, "1.0.0", Now).Ok);
        // Eight days on is past the seven-day expiry.
        Assert.Equal("EKLENTI_KATALOG_SURESI_DOLMUS", PluginPolicy.CanInstall(catalog, Id, null, "1.0.0", Now.AddDays(8)).Code);
        Assert.Equal("EKLENTI_MIN_PUSULA", PluginPolicy.CanInstall(catalog, Id, null, "0.9.0", Now).Code);
        // 1.1.0 is at the revocation's upper bound and is closed; 1.2.0 is above it.
        Assert.Equal(PluginStanding.Closed, PluginPolicy.Standing(catalog, Id, "1.1.0"));
        Assert.Equal(PluginStanding.Fine, PluginPolicy.Standing(catalog, Id, "1.2.0"));
        var revoked = catalog with { Revocations = [new PluginRevocation(Id, "1.2.0", "kapat", "GUVENLIK")] };
        // A revocation naming the exact version blocks its install.
        Assert.Equal("EKLENTI_SURUM_IPTAL", PluginPolicy.CanInstall(revoked, Id, null, "1.0.0", Now).Code);

        // The same notice again is stale against the state it produced, but told apart as current.
        var again = PluginCatalogCheck.Evaluate(notice, check.Signature!.NewState, Now, keys);
        Assert.Equal(("EKLENTI_KATALOG_SIRA_ESKI", true), (again.Code, again.AlreadyCurrent));
        // Any edit to the signed text breaks the signature.
        var tampered = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(notice).Replace("1.2.0", "1.3.0"));
        Assert.False(PluginCatalogCheck.Evaluate(tampered, UpdateSignatureState.Empty, Now, keys).Ok);
        // Without the named key the notice cannot be verified.
        Assert.False(PluginCatalogCheck.Evaluate(notice, UpdateSignatureState.Empty, Now, new Dictionary<string, UpdateSigningKey>()).Ok);
    }

    [Fact]
    public void CatalogRowsWithoutOpeningAreV1AndNeverInstall()
    {
        var v1 = Row("1.2.0");
        foreach (var name in new[] { "ozet", "acilis", "calistirici", "veri" }) v1.Remove(name);
        var bytes = Encoding.UTF8.GetBytes(Notice(v1).ToJsonString());
        // Rows lacking the four newer fields are refused unless v1 rows are accepted.
        Assert.Null(PluginCatalog.Parse(bytes, 5, Now.AddDays(7).ToString("O"), acceptV1Rows: false));
        var catalog = PluginCatalog.Parse(bytes, 5, Now.AddDays(7).ToString("O"), acceptV1Rows: true)!;
        Assert.True(catalog.V1Rows);
        // A catalog with v1 rows counts as expired even before its date, so nothing installs from
        // it.
        Assert.True(PluginPolicy.CatalogExpired(catalog, Now));

        var unknown = Notice(Row("1.2.0"));
        unknown["eklentiler"]![0]!["fazla"] = 1;
        // An undeclared field in a row makes the whole catalog fail to parse.
        Assert.Null(PluginCatalog.Parse(Encoding.UTF8.GetBytes(unknown.ToJsonString()), 5, "", true));
        var mismatched = Row("1.2.0");
        mismatched["veri"] = "sqlite";
        // Changing only the row's data engine to sqlite, while its runner stays python, makes the
        // catalog fail to parse.
        Assert.Null(PluginCatalog.Parse(Encoding.UTF8.GetBytes(Notice(mismatched).ToJsonString()), 5, "", true));
    }

    // ---- wire protocol ----

    private static Dictionary<string, JsonElement> Fields(params (string Name, object Value)[] fields) =>
        fields.ToDictionary(f => f.Name, f => JsonSerializer.SerializeToElement(f.Value));

    [Fact]
    public async Task FramesRoundTripAndRefuseWhatTheTableForbids()
    {
        var body = Encoding.UTF8.GetBytes("<p>merhaba</p>");
        var sent = new PluginMessage("yanit", 7, Fields(("id", 3), ("durum", 200)), body);
        using var stream = new MemoryStream(PluginFrameCodec.Encode(sent));
        // Reads as if sent by the plugin, so the side that sends this message type is checked.
        var read = await PluginFrameCodec.ReadAsync(stream, PluginSender.Plugin, CancellationToken.None);
        Assert.Equal(("yanit", 7L, 200L), (read!.Type, read.Seq, read.Int("durum")));
        Assert.Equal(body, read.Body);
        // At end of stream the read returns null rather than throwing.
        Assert.Null(await PluginFrameCodec.ReadAsync(stream, PluginSender.Plugin, CancellationToken.None));

        var big = Assert.Throws<PluginProtocolException>(() => PluginFrameCodec.Encode(
            new PluginMessage("yanit", 8, Fields(("id", 3), ("durum", 200)), new byte[PluginChannelLimits.MaxBody + 1])));
        Assert.Equal(("EKLENTI_KANAL_COK_BUYUK", false), (big.Code, big.Recoverable));

        void Refused(PluginMessage message, PluginSender sender)
        {
            // Drops the first four bytes of the encoded frame and decodes the rest; schema faults
            // are recoverable.
            var error = Assert.Throws<PluginProtocolException>(() => PluginFrameCodec.Decode(PluginFrameCodec.Encode(message)[4..], sender));
            Assert.Equal(("EKLENTI_KANAL_SEMA", true), (error.Code, error.Recoverable));
        }
        // A host message from the plugin, a missing required field, an undeclared field, a body where none belongs.
        Refused(new PluginMessage("istek", 1, Fields(("id", 1), ("yontem", "GET"), ("yol", "/")), PluginMessage.NoBody), PluginSender.Plugin);
        Refused(new PluginMessage("yanit", 1, Fields(("id", 1)), PluginMessage.NoBody), PluginSender.Plugin);
        Refused(new PluginMessage("hazir", 1, Fields(("api_surumu", 1), ("fazla", 1)), PluginMessage.NoBody), PluginSender.Plugin);
        Refused(new PluginMessage("hazir", 1, Fields(("api_surumu", 1)), [1]), PluginSender.Plugin);
    }

    [Fact]
    public void HandshakeMacBindsNonceAndProcess()
    {
        var secret = PluginHandshake.NewSecret();
        var nonce = PluginHandshake.NewNonce();
        // The MAC covers the secret, nonce, id, version, hash and process id; changing any of the
        // last three tested inputs breaks it.
        var mac = PluginHandshake.ComputeMac(secret, nonce, Id, "1.2.0", new string('b', 64), 4242);
        Assert.True(PluginHandshake.Verify(secret, nonce, Id, "1.2.0", new string('b', 64), 4242, mac));
        Assert.False(PluginHandshake.Verify(secret, nonce, Id, "1.2.0", new string('b', 64), 4243, mac));
        Assert.False(PluginHandshake.Verify(secret, PluginHandshake.NewNonce(), Id, "1.2.0", new string('b', 64), 4242, mac));
        Assert.False(PluginHandshake.Verify(PluginHandshake.NewSecret(), nonce, Id, "1.2.0", new string('b', 64), 4242, mac));
    }

    // ---- package, store and export ----

    private string Zip(params string[] names)
    {
        // A unique name per call, so several archives can share the test folder.
        var path = Path.Combine(_root, Guid.NewGuid().ToString("N") + ".zip");
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var name in names)
        {
            // Each entry holds "icerik " followed by its name, so an extracted file shows where it
            // came from.
            using var writer = new StreamWriter(archive.CreateEntry(name).Open());
            writer.Write("icerik " + name);
        }
        return path;
    }

    [Fact]
    public void PackageExtractsOnlySafePaths()
    {
        var good = Path.Combine(_root, "iyi");
        // A null result means success.
        Assert.Null(PluginPackage.Extract(Zip("eklenti.json", "kod/index.js", "yasal/aydinlatma.md"), good));
        Assert.Equal("icerik kod/index.js", File.ReadAllText(Path.Combine(good, "kod", "index.js")));

        var slip = Path.Combine(_root, "kayma", "dosyalar");
        Assert.Equal("EKLENTI_PAKET_YOL", PluginPackage.Extract(Zip("eklenti.json", "../disari.txt"), slip));
        // A path that climbs out is refused, and nothing is written above the target folder.
        Assert.False(File.Exists(Path.Combine(_root, "kayma", "disari.txt")));
        Assert.Equal("EKLENTI_PAKET_YASAKLI_ICERIK", PluginPackage.Extract(Zip("kod/yerel.dll"), Path.Combine(_root, "dll")));
        // A Markdown file at the package root is refused, while the one under the legal folder
        // above is allowed.
        Assert.Equal("EKLENTI_PAKET_YASAKLI_ICERIK", PluginPackage.Extract(Zip("notlar.md"), Path.Combine(_root, "md")));
        // Two names differing only in case are refused as a path error.
        Assert.Equal("EKLENTI_PAKET_YOL", PluginPackage.Extract(Zip("a.txt", "A.TXT"), Path.Combine(_root, "harf")));
    }

    [Fact]
    public void DataResetNeedsItsMarkerAndClearsIt()
    {
        var store = new PluginStore(Path.Combine(_root, "eklentiler"));
        Directory.CreateDirectory(store.DataDirectory(Id));
        File.WriteAllText(Path.Combine(store.DataDirectory(Id), "veri.db"), "x");
        // Data exists but no deletion marker is set, so the reset is refused.
        Assert.Equal("EKLENTI_VERI_SILINEMEDI", store.ResetData(Id));

        store.MarkForDeletion(new PluginDeletion(Id, "yerel_ornek_eklenti", "Örnek", PluginStore.ResetStage));
        Assert.Equal(PluginStore.ResetStage, store.PendingDeletion(Id)?.Stage);
        // With the reset-stage marker set, the reset succeeds, removes the folder and clears the
        // marker.
        Assert.Null(store.ResetData(Id));
        Assert.False(Directory.Exists(store.DataDirectory(Id)));
        Assert.Null(store.PendingDeletion(Id));
    }

    /// <summary>
    /// The save dialog always answers with the fixed path; opening files is not part of these
    /// tests.
    /// </summary>
    private sealed class SaveTo(string path) : IPluginFileDialogs
    {
        public Task<string> PickFileToOpenAsync(string pluginId, IReadOnlyList<string> extensions, CancellationToken cancellationToken) =>
            throw new NotSupportedException();
        public Task<string> PickFileToSaveAsync(string pluginId, long totalBytes, string extension, string suggestedName, CancellationToken cancellationToken) =>
            Task.FromResult(path);
    }

    [Fact]
    public async Task ExportIsWrittenWhenTheLastChunkArrives()
    {
        var target = Path.Combine(_root, "liste.csv");
        // The clock is fixed at Now.
        var export = new FileOutCapability(new SaveTo(target), () => Now);
        CapabilityCall Call(string operation, object parameters, string body) => new(Id, "oturum", 1, "dosya.disa_ver", operation,
            JsonSerializer.SerializeToElement(parameters), null, Encoding.UTF8.GetBytes(body));

        // The first chunk carries 3 of the 6 announced bytes, so the next offset is 3 and the file
        // is not written yet.
        var first = await export.HandleAsync(Call("kaydet", new { toplam = 6, uzanti = "csv", ad = "liste.csv" }, "a;b"), CancellationToken.None);
        Assert.Equal("tamam", first.Status);
        Assert.Equal(3, first.Result!.Value.GetProperty("ofset").GetInt64());
        Assert.False(File.Exists(target));
        var token = first.Result.Value.GetProperty("dosya_jeton").GetString()!;

        // Offset 2 does not match the expected 3 and is refused; the token still works for the
        // correct chunk below.
        Assert.Equal("EKLENTI_PARAMETRE", (await export.HandleAsync(Call("kaydet_parca", new { dosya_jeton = token, ofset = 2 }, "x"), CancellationToken.None)).Code);
        // 3 + 3 bytes reach the announced total of 6, so the file is written in full.
        var last = await export.HandleAsync(Call("kaydet_parca", new { dosya_jeton = token, ofset = 3 }, "\nc;"), CancellationToken.None);
        Assert.Equal("tamam", last.Status);
        Assert.Equal("a;b\nc;", File.ReadAllText(target));
        // The token is spent with the last chunk.
        Assert.Equal("EKLENTI_JETON", (await export.HandleAsync(Call("kaydet_parca", new { dosya_jeton = token, ofset = 6 }, "d"), CancellationToken.None)).Code);
        // The extension is checked on the first call, before any chunk is stored.
        Assert.Equal("EKLENTI_PARAMETRE", (await export.HandleAsync(Call("kaydet", new { toplam = 6, uzanti = "exe" }, "a"), CancellationToken.None)).Code);
    }
}
