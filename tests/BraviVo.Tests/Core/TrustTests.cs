/*
 * Tests for the update and catalog trust checks and the worker line protocol. TestSigner makes an
 * Ed25519 key per instance and writes signed notices and package envelopes in the form
 * UpdateSignature reads. The tests then vary the product, clock, key map or stored state so that
 * each refusal code comes out in turn. The catalog test signs its own statement with RSA-PSS, and
 * the worker test checks one-line JSON parsing under a byte limit.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using BraviVo.Core;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Xunit;

namespace BraviVo.Tests.Core;

/// <summary>Signs with a key made here; the product ships no signing key.</summary>
internal sealed class TestSigner
{
    /// <summary>
    /// A new random key for each instance, so one signer's output never verifies against another
    /// signer's key map.
    /// </summary>
    private readonly Ed25519PrivateKeyParameters _private = new(new SecureRandom());

    /// <summary>
    /// GetEncoded yields the raw Ed25519 public key, stored with the signer's id and the fixed
    /// "yayin" label.
    /// </summary>
    public TestSigner(string id) => Key = new UpdateSigningKey(id, "yayin", _private.GeneratePublicKey().GetEncoded());

    public UpdateSigningKey Key { get; }

    /// <summary>
    /// A new single-entry map on each read, keyed by id, in the shape that CheckManifest,
    /// VerifyPackage and the installers take.
    /// </summary>
    public IReadOnlyDictionary<string, UpdateSigningKey> Keys => new Dictionary<string, UpdateSigningKey> { [Key.Id] = Key };

    /// <summary>
    /// Returns the Ed25519 signature over the UTF-8 bytes of text, base64-encoded.
    /// </summary>
    public string Sign(string text)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, _private);
        var bytes = Encoding.UTF8.GetBytes(text);
        signer.BlockUpdate(bytes, 0, bytes.Length);
        return Convert.ToBase64String(signer.GenerateSignature());
    }

    /// <summary>A notice: the object without "imza", compact, after the notice domain.</summary>
    public byte[] Notice(JsonObject body)
    {
        // The key id is added before signing, so it is covered by the signature. "imza" is added
        // only afterwards, so the signed text never contains it. The caller's JsonObject is
        // changed in place.
        body["anahtar_kimligi"] = Key.Id;
        body["imza"] = Sign("pusula-bildirim-v1\n" + body.ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        return Encoding.UTF8.GetBytes(body.ToJsonString());
    }

    /// <summary>
    /// The signed text puts the file name and digest on separate lines after the package prefix, so
    /// changing either one breaks the signature.
    /// </summary>
    public byte[] Package(string name, string sha) => JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, string>
    {
        ["alg"] = "ed25519", ["anahtar_kimligi"] = Key.Id, ["dosya"] = name, ["sha256"] = sha,
        ["imza"] = Sign("pusula-paket-v1\n" + name + "\n" + sha),
    });
}

public class TrustTests
{
    /// <summary>
    /// The notices below expire on 2027-01-01. That date lies ahead of this clock, and
    /// Now.AddYears(1) is past it.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 0, 0, 0, TimeSpan.Zero);

    [Fact]
    public void A_signed_notice_advances_the_sequence_and_a_replay_or_forgery_is_refused()
    {
        var signer = new TestSigner("yayin-test-1");
        var notice = signer.Notice(new JsonObject { ["urun"] = "pusula-eklentiler", ["sira"] = 5, ["son_gecerlilik"] = "2027-01-01T00:00:00Z" });
        // Starting from the empty state, the check passes and the returned NewState records
        // sequence 5 under the product name.
        var first = UpdateSignature.CheckManifest(notice, "pusula-eklentiler", UpdateSignatureState.Empty, Now, signer.Keys, false);
        Assert.True(first.Ok, first.Code);
        Assert.True(first.V2);
        Assert.Equal(5, first.NewState.Sequences["pusula-eklentiler"]);

        // Replaying the same notice against the updated state is refused: a sequence equal to the
        // stored one is not accepted. SameSequence tells this apart from a lower one.
        var replay = UpdateSignature.CheckManifest(notice, "pusula-eklentiler", first.NewState, Now, signer.Keys, false);
        Assert.Equal(("SIRA_ESKI", true), (replay.Code, replay.SameSequence));
        Assert.Equal("SURESI_DOLMUS", UpdateSignature.CheckManifest(notice, "pusula-eklentiler", UpdateSignatureState.Empty, Now.AddYears(1), signer.Keys, false).Code);
        Assert.Equal("URUN", UpdateSignature.CheckManifest(notice, "pusula-node", UpdateSignatureState.Empty, Now, signer.Keys, false).Code);
        // With no key map, the notice's key id cannot be resolved.
        Assert.Equal("ANAHTAR_BILINMIYOR", UpdateSignature.CheckManifest(notice, "pusula-eklentiler", UpdateSignatureState.Empty, Now, null, false).Code);
        // Revoked key ids live in the state next to the per-product sequences.
        var revoked = new UpdateSignatureState(new Dictionary<string, long>(), ["yayin-test-1"]);
        Assert.Equal("ANAHTAR_IPTAL", UpdateSignature.CheckManifest(notice, "pusula-eklentiler", revoked, Now, signer.Keys, false).Code);
        // The compact JSON contains "sira":5 literally. Raising it to 6 in the bytes breaks the
        // signature instead of advancing the sequence.
        var forged = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(notice).Replace("\"sira\":5", "\"sira\":6"));
        Assert.Equal("IMZA", UpdateSignature.CheckManifest(forged, "pusula-eklentiler", UpdateSignatureState.Empty, Now, signer.Keys, false).Code);
    }

    [Fact]
    public void A_package_signature_binds_its_name_and_digest()
    {
        var signer = new TestSigner("yayin-test-2");
        // Lowercase hex SHA-256, the same form the envelope carries.
        var sha = Convert.ToHexStringLower(SHA256.HashData("paket"u8));
        var envelope = signer.Package("CalvaviaPusula-1.4.0-SHA256SUMS.txt", sha);
        Assert.True(UpdateSignature.VerifyPackage(envelope, sha, "CalvaviaPusula-1.4.0-SHA256SUMS.txt", signer.Keys));
        // The envelope is bound to the 1.4.0 file name, so the identical digest under a 1.3.0 name
        // fails.
        Assert.False(UpdateSignature.VerifyPackage(envelope, sha, "CalvaviaPusula-1.3.0-SHA256SUMS.txt", signer.Keys));
        Assert.False(UpdateSignature.VerifyPackage(envelope, sha, "CalvaviaPusula-1.4.0-SHA256SUMS.txt", signer.Keys, revoked: ["yayin-test-2"]));
        // This signer's envelope passes the regular package check but is not accepted by the trial
        // check.
        Assert.False(UpdateSignature.VerifyTrialPackage(envelope, sha, "CalvaviaPusula-1.4.0-SHA256SUMS.txt", signer.Keys));
    }

    [Fact]
    public void A_signed_catalog_is_trusted_until_it_expires_or_rolls_back()
    {
        using var rsa = RSA.Create(3072);
        // The anchor is valid from a year before Now to a year after and is not revoked. The last
        // argument is the Revoked flag, as the with-expression below shows.
        var anchor = new TrustedCatalogKey("katalog-test", rsa.ExportSubjectPublicKeyInfoPem(), Now.AddYears(-1), Now.AddYears(1), false);
        var content = "{\"paketler\":[]}"u8.ToArray();
        var sha = Convert.ToHexStringLower(SHA256.HashData(content));
        var issued = Now.AddDays(-1);
        var expires = Now.AddDays(30);
        // The statement joins catalog, sequence, digest and the two times in round-trip "O" format
        // with newlines. The proof repeats the same fields, and verification passes only when they
        // rebuild this exact text.
        var statement = string.Join('\n', "packages", 7, sha, issued.ToString("O"), expires.ToString("O"));
        var signature = rsa.SignData(Encoding.UTF8.GetBytes(statement), HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        var proof = JsonSerializer.SerializeToUtf8Bytes(new
        {
            catalog = "packages", sequence = 7, sha256 = sha, issuedAt = issued, expiresAt = expires, keyId = "katalog-test",
            signature = Convert.ToBase64String(signature),
        });
        // A null state means no earlier catalog has been seen, so the rollback check has nothing
        // to compare against.
        var ok = CatalogTrust.Verify("packages", content, proof, [anchor], null, Now);
        Assert.True(ok.Trusted, ok.Code);
        Assert.Equal(expires, ok.ExpiresAt);
        // The proof expires 30 days after Now, so 31 days later it is stale.
        Assert.Equal("CATALOG_EXPIRED", CatalogTrust.Verify("packages", content, proof, [anchor], null, Now.AddDays(31)).Code);
        // The stored sequence 8 is above the proof's 7, so the proof is refused as a rollback.
        Assert.Equal("CATALOG_ROLLBACK", CatalogTrust.Verify("packages", content, proof, [anchor], new CatalogState("packages", 8, sha), Now).Code);
        // The proof's digest is that of the original content, so other bytes fail the digest check
        // before anything else.
        Assert.Equal("CATALOG_DIGEST_MISMATCH", CatalogTrust.Verify("packages", "{}"u8, proof, [anchor], null, Now).Code);
        Assert.Equal("CATALOG_KEY_UNTRUSTED", CatalogTrust.Verify("packages", content, proof, [anchor with { Revoked = true }], null, Now).Code);
    }

    [Fact]
    public void The_worker_protocol_reads_one_good_line_and_refuses_a_bad_one()
    {
        // A trailing newline is accepted. Module, which is absent from the JSON, reads back as
        // null.
        var request = WorkerProtocol.TryParse<WorkerRequest>("{\"protocolVersion\":1,\"requestId\":\"r1\",\"operation\":\"capabilities\"}\n"u8, 4096);
        Assert.Equal(("r1", "capabilities", null), (request!.RequestId, request.Operation, request.Module));
        // An unknown property makes the whole request unreadable instead of being ignored.
        Assert.Null(WorkerProtocol.TryParse<WorkerRequest>("{\"protocolVersion\":1,\"requestId\":\"r1\",\"operation\":\"x\",\"extra\":1}"u8, 4096));
        Assert.Null(WorkerProtocol.TryParse<WorkerRequest>("{\"protocolVersion\":1}"u8, 4096));
        Assert.Null(WorkerProtocol.TryParse<WorkerRequest>("not json"u8, 4096));
        // 5000 bytes exceeds the 4096 limit, so the input is refused whatever it contains.
        Assert.Null(WorkerProtocol.TryParse<WorkerRequest>(new byte[5000], 4096));
        // Serialize ends the reply with a newline, so replies are newline-delimited, and the
        // result parses back under the same limit.
        var reply = WorkerProtocol.Serialize(new WorkerResponse(1, "r1", "ok", "WORKER_READY", WorkerProtocol.ArchitectureName(WorkerArchitecture.X64),
            WorkerProtocol.Operations, [], null, null, null, null));
        Assert.Equal((byte)'\n', reply[^1]);
        Assert.Equal("WORKER_READY", WorkerProtocol.TryParse<WorkerResponse>(reply, 4096)!.Code);
    }
}
