/*
 * Covers the broker program from three sides: its command-line check, run as a separate process,
 * and the catalog trust and consent checks it relies on. A throwaway RSA key acts as the only
 * trusted catalog key, and Proof signs a statement about given content with it. BrokerService and
 * DisabledRepairExecutor are then driven at a fixed clock. A shared HashSet passed to the executor
 * shows which calls got far enough to spend a consent nonce: it stays empty through every earlier
 * refusal.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BraviVo.Core;
using Xunit;

namespace BraviVo.Tests.Programs;

public class BrokerTests
{
    /// <summary>
    /// A fixed clock keeps every expiry comparison exact.
    /// </summary>
    static readonly DateTimeOffset Now = new(2026, 12, 1, 0, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// The well-formed pipe name that the argument cases vary from.
    /// </summary>
    const string Pipe = "BraviVo.Broker.0123456789abcdef0123456789abcdef";

    [Fact]
    public void Bad_arguments_exit_2_and_a_well_formed_call_passes_the_argument_check()
    {
        var me = Environment.ProcessId.ToString();
        // Each case must exit with code 2: no arguments, a malformed pipe name, parent 0, a
        // missing or repeated --surum value, --yerlestir combined with --surum, and a client given
        // as the bare exe name or as another program.
        string[][] bad =
        [
            [], ["--pipe", "BraviVo.Broker.XYZ", "--parent", me], ["--pipe", Pipe, "--parent", "0"],
            ["--pipe", Pipe, "--parent", me, "--surum"], ["--pipe", Pipe, "--parent", me, "--surum", "1.0.0", "--surum", "1.0.0"],
            ["--pipe", Pipe, "--parent", me, "--yerlestir", "/x", "--surum", "1.0.0"],
            ["--pipe", Pipe, "--parent", me, "--istemci", AppIdentity.ExeName], ["--pipe", Pipe, "--parent", me, "--istemci", "/x/Other.exe"],
        ];
        foreach (var args in bad) Assert.Equal(2, ProgramRun.Start("BraviVo.Broker.dll", "", args).Exit);
        // The client named as AppIdentity.ExeName passes; the parent check that follows reads the image path
        // through kernel32, so the closed gate (exit 5) is reached on Windows only.
        Assert.NotEqual(2, ProgramRun.Start("BraviVo.Broker.dll", "", "--pipe", Pipe, "--parent", me,
            "--istemci", Path.Combine(Path.GetTempPath(), AppIdentity.ExeName)).Exit);
    }

    [Fact]
    public async Task Only_a_trusted_package_catalog_is_read_and_its_refusal_reaches_the_client()
    {
        using var rsa = RSA.Create(3072);
        TrustedCatalogKey[] anchors = [new("katalog-test", rsa.ExportSubjectPublicKeyInfoPem(), Now.AddYears(-1), Now.AddYears(1), false)];
        // The statement joins catalog name, sequence 3, the lowercase hex SHA-256 of the content
        // and the issue and expiry times in round-trip format with newlines. It is signed with
        // RSA-PSS over SHA-256 and sent as JSON under the trusted key's id.
        byte[] Proof(byte[] content)
        {
            var sha = Convert.ToHexStringLower(SHA256.HashData(content));
            var statement = string.Join('\n', "packages", 3, sha, Now.AddDays(-1).ToString("O"), Now.AddDays(30).ToString("O"));
            var signature = rsa.SignData(Encoding.UTF8.GetBytes(statement), HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
            return JsonSerializer.SerializeToUtf8Bytes(new { catalog = "packages", sequence = 3, sha256 = sha, issuedAt = Now.AddDays(-1),
                expiresAt = Now.AddDays(30), keyId = "katalog-test", signature = Convert.ToBase64String(signature) });
        }
        var good = "{\"packages\":[{\"id\":\"java\",\"name\":\"Java\"}]}"u8.ToArray();
        var (trusted, catalog) = CatalogTrust.LoadVerifiedPackages(good, Proof(good), anchors, null, Now);
        Assert.True(trusted.Trusted, trusted.Code);
        Assert.Equal("java", Assert.Single(catalog!.Packages).Id);
        // The signature is valid but the JSON lacks a "packages" array, so the catalog is reported
        // invalid, untrusted and not returned.
        var unreadable = "{\"paketler\":[]}"u8.ToArray();
        var (invalid, unread) = CatalogTrust.LoadVerifiedPackages(unreadable, Proof(unreadable), anchors, null, Now);
        Assert.Equal(("PACKAGE_CATALOG_INVALID", false, true), (invalid.Code, invalid.Trusted, unread is null));
        using var other = RSA.Create(3072);
        // The same proof checked against a different public key fails on the signature, and a
        // revoked anchor makes the key untrusted.
        var (foreign, none) = CatalogTrust.LoadVerifiedPackages(good, Proof(good), [anchors[0] with { PublicKeyPem = other.ExportSubjectPublicKeyInfoPem() }], null, Now);
        Assert.Equal(("CATALOG_SIGNATURE_INVALID", true), (foreign.Code, none is null));
        var (revoked, _) = CatalogTrust.LoadVerifiedPackages(good, Proof(good), [anchors[0] with { Revoked = true }], null, Now);
        Assert.Equal("CATALOG_KEY_UNTRUSTED", revoked.Code);

        var ledger = new HashSet<string>();
        // The proof is always made for the good content, so the unreadable content no longer
        // matches the signed digest.
        BrokerService Broker(byte[] content) => new(new VerifiedCatalogPlanSource(
            () => CatalogTrust.LoadVerifiedPackages(content, Proof(good), anchors, null, Now)), new DisabledRepairExecutor(ledger), () => Now);
        // The consent lasts five minutes and the request one minute from the fixed time.
        var consent = new Consent("p", "h", new string('a', 64), Now, Now.AddMinutes(5));
        var request = new BrokerRequest(1, "r", "execute", "p", "h", consent, Now.AddMinutes(1));
        Assert.Equal("CATALOG_DIGEST_MISMATCH", (await Broker(unreadable).HandleAsync(request, default)).Code);
        Assert.Equal("BROKER_PROTOCOL_UNSUPPORTED", (await Broker(good).HandleAsync(request with { ProtocolVersion = 2 }, default)).Code);
        // A request expiring exactly now counts as expired.
        Assert.Equal("BROKER_REQUEST_EXPIRED", (await Broker(good).HandleAsync(request with { ExpiresAt = Now }, default)).Code);
        // None of these refusals reached the executor, so no nonce was spent.
        Assert.Empty(ledger);
    }

    [Fact]
    public async Task A_consent_is_spent_once_and_only_for_its_plan_within_its_lifetime()
    {
        // The consent is bound to this plan's hash, and the plan lives for RepairPlans.Lifetime.
        var plan = new RepairPlan("p", Now, Now.Add(RepairPlans.Lifetime),
            [new PlannedAction(1, "java", "repair", RiskLevel.R2, "8", "ab", "Oracle", true, false, RollbackSupport.ManualOnly, ["gib"], [])]);
        var consent = new Consent("p", plan.Hash, new string('a', 64), Now, Now.AddMinutes(5));
        var ledger = new HashSet<string>();
        var executor = new DisabledRepairExecutor(ledger);
        async Task<string> Run(RepairPlan p, Consent c, DateTimeOffset at) => (await executor.ExecuteAsync(p, c, at, default)).Code;
        // With its actions emptied the plan no longer matches the consent's plan hash. Reaching
        // exactly the plan's or the consent's expiry counts as expired.
        Assert.Equal("CONSENT_PLAN_MISMATCH", await Run(plan with { Actions = [] }, consent, Now));
        Assert.Equal("PLAN_EXPIRED", await Run(plan, consent, plan.ExpiresAt));
        Assert.Equal("CONSENT_EXPIRED", await Run(plan, consent, Now.AddMinutes(5)));
        // A consent made to last 16 minutes is refused even at its start, while the five-minute
        // one passes.
        Assert.Equal("CONSENT_EXPIRED", await Run(plan, consent with { ExpiresAt = Now.AddMinutes(16) }, Now));
        Assert.Empty(ledger);
        // The first call to pass every check spends the nonce even though repair is disabled, so
        // the next call with the same consent is refused as reused.
        Assert.Equal("BROKER_REPAIR_DISABLED", await Run(plan, consent, Now.AddMinutes(1)));
        Assert.Equal("CONSENT_NONCE_REUSED", await Run(plan, consent, Now.AddMinutes(2)));
    }
}
