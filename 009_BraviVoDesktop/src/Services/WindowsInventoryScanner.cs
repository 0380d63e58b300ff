/*
 * Builds a read-only picture of the machine: smart-card reader presence over PC/SC, locally
 * observed helper programs, uninstall-registry entries matching catalog helpers plus Java, and
 * certificates read from cards. WindowsInventoryScanner runs the probes one after another and
 * packs their results into an InventorySnapshot. Null helper or certificate inputs make that part
 * of the snapshot null. CertificateProbe starts one worker process per provider profile, sends one
 * JSON request and reads one reply line. It then judges each returned certificate locally: kind by
 * policy OID, chain against the catalog's anchors only, and revocation online.
 */
using System.Diagnostics;
using System.Formats.Asn1;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using BraviVo.Core;
using BraviVo.Presentation;
using BraviVo.Windows;

namespace BraviVo.Desktop.Services;

/// <summary>
/// The read-only computer check: readers and cards, helper programs, install traces in the
/// uninstall keys and Java, and the certificates the certificate worker reads from the cards.
/// </summary>
internal sealed class WindowsInventoryScanner(CertificateProbe? certificates, HelperCatalog? helpers,
    IReadOnlyList<CardFamilyAtrs>? cardFamilies) : IInventoryScanner
{
    public async Task<InventorySnapshot> ScanAsync(CancellationToken cancellationToken)
    {
        // The probes are awaited in sequence, each on a pool thread. The token can stop a probe
        // only before it starts, not while it runs.
        var pcsc = await Task.Run(() => PcscPresenceProbe.Scan(cardFamilies), cancellationToken);
        var observed = helpers is null ? null : await Task.Run(() => LocalHelperProbe.Observe(helpers), cancellationToken);
        var components = await Task.Run(Components, cancellationToken);
        var warnings = new List<string>();
        // A PC/SC state other than OK is the only source of warnings, and it adds the probe's own
        // code.
        if (pcsc.State != CheckState.OK) warnings.Add(pcsc.Code);
        // Without a certificate probe the snapshot carries a null scan, and without a helper
        // catalog a null observation.
        var scan = certificates is null ? null : await certificates.ScanAsync(cancellationToken);
        return new InventorySnapshot(DateTimeOffset.UtcNow, "windows",
            RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(), components, pcsc, warnings, scan, observed);
    }

    /// <summary>Uninstall entries named like a catalog helper, and 64- and 32-bit Java.</summary>
    private List<InstalledComponent> Components()
    {
        // Walks four combinations: the machine and user hives, each in the 64-bit and 32-bit
        // registry view. Nothing is de-duplicated, so an entry visible in both views is added once
        // per view.
        var found = new List<InstalledComponent>();
        foreach (var (hive, scope) in (ReadOnlySpan<(RegistryHive, string)>)[(RegistryHive.LocalMachine, "machine"), (RegistryHive.CurrentUser, "user")])
        foreach (var view in (RegistryView[])[RegistryView.Registry64, RegistryView.Registry32])
        {
            using var root = RegistryKey.OpenBaseKey(hive, view);
            using (var uninstall = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
            {
                // A missing Uninstall key yields no names. The loop body, and the null-forgiving
                // use of uninstall inside it, therefore runs only when the key opened.
                foreach (var name in uninstall?.GetSubKeyNames() ?? [])
                {
                    using var entry = uninstall!.OpenSubKey(name);
                    if (entry?.GetValue("DisplayName") is not string display) continue;
                    // A helper matches when the DisplayName begins with its Name, ignoring case,
                    // and the first such helper in catalog order wins. For example, DisplayName
                    // "Card Tool 4.2 (x64)" matches Name "Card Tool". Entries that match no helper
                    // are skipped.
                    var helper = helpers?.Helpers.FirstOrDefault(h => display.StartsWith(h.Name, StringComparison.OrdinalIgnoreCase));
                    if (helper is not null)
                        found.Add(new InstalledComponent(helper.Id, display, entry.GetValue("DisplayVersion") as string ?? "", scope, view.ToString()));
                }
            }
            // Java is looked up only in the machine hive, once per registry view.
            if (hive != RegistryHive.LocalMachine) continue;
            // The second key is opened only when the first is absent. A first key that exists but
            // has no string CurrentVersion does not fall back to the second.
            using var java = root.OpenSubKey(@"Software\JavaSoft\Java Runtime Environment") ?? root.OpenSubKey(@"Software\JavaSoft\JRE");
            if (java?.GetValue("CurrentVersion") is string version)
                found.Add(new InstalledComponent(Requirement.Java, "Java", version, scope, view.ToString()));
        }
        return found;
    }
}

/// <summary>
/// Asks the certificate worker (<c>BraviVo.CertificateWorker.exe --stdio</c>, one JSON line in and
/// out) for the public certificates each provider module sees, and judges them here: kind from the
/// catalog's policy mappings, chain against the catalog's trust anchors, revocation online.
/// The x86 worker sits in the <c>x86</c> folder beside the program.
/// </summary>
internal sealed class CertificateProbe(ProviderCatalog providers, string workerFolder)
{
    public const string WorkerExe = "BraviVo.CertificateWorker.exe";
    /// <summary>
    /// The upper bound in bytes passed to the reply parser, 1 MiB.
    /// </summary>
    private const int MaxReplyBytes = 1024 * 1024;

    /// <summary>
    /// The workers are expected beside the running program, with the x86 worker in an x86
    /// subfolder.
    /// </summary>
    public static CertificateProbe ForInstalledWorkers(ProviderCatalog providers) => new(providers, AppContext.BaseDirectory);

    public async Task<CertificateScan> ScanAsync(CancellationToken cancellationToken)
    {
        var candidates = new List<CertificateCandidate>();
        string? failure = null;
        // Providers are asked one at a time, in catalog order.
        foreach (var profile in providers.Providers)
        {
            var reply = await AskAsync(profile, cancellationToken);
            if (reply is not { State: "ok" })
            {
                // Only the first failure code is kept. A null reply counts as WORKER_FAILED,
                // whether it comes from a missing worker file, no process, a timeout, or an
                // unparsable or mismatched reply.
                failure ??= reply?.Code ?? "WORKER_FAILED";
                continue;
            }
            var slots = reply.Slots ?? [];
            foreach (var certificate in reply.Certificates ?? [])
            {
                using var x509 = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certificate.Der));
                // The hardware flag comes from the reply's slot with the same index, and is false
                // when that slot isn't listed.
                var hardware = slots.FirstOrDefault(s => s.Index == certificate.Slot)?.Hardware ?? false;
                candidates.Add(Candidate(x509, profile, certificate.Slot, hardware));
            }
        }
        // Any certificate found makes the scan OK even if other providers failed. For example,
        // provider A failing with code X and provider B returning two certificates gives OK with
        // two candidates. If every provider fails, the scan is Unknown with the first code. No
        // providers at all gives OK with no candidates.
        return candidates.Count > 0 || failure is null
            ? new CertificateScan(CheckState.OK, "OK", candidates)
            : new CertificateScan(CheckState.Unknown, failure, candidates);
    }

    private async Task<WorkerResponse?> AskAsync(ProviderProfile profile, CancellationToken cancellationToken)
    {
        var exe = profile.Architecture == WorkerArchitecture.X86
            ? Path.Combine(workerFolder, "x86", WorkerExe)
            : Path.Combine(workerFolder, WorkerExe);
        if (!File.Exists(exe)) return null;
        // The worker talks over redirected standard input and output with no window. Shell
        // execution must be off for the redirection to work.
        var start = new ProcessStartInfo(exe, "--stdio")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        using var process = Process.Start(start);
        if (process is null) return null;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The 30-second timeout is linked to the caller's token and covers writing the request,
        // reading the reply and waiting for exit.
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        try
        {
            // A fresh request id in 32-digit hex form ties the reply to this request.
            var request = new WorkerRequest(1, Guid.NewGuid().ToString("N"), "list-public-certificates", WorkerModule.From(profile));
            await process.StandardInput.BaseStream.WriteAsync(WorkerProtocol.Serialize(request), timeout.Token);
            // Closing the input marks the end of the request, so the worker can answer and exit.
            process.StandardInput.Close();
            var line = await process.StandardOutput.ReadLineAsync(timeout.Token);
            await process.WaitForExitAsync(timeout.Token);
            var reply = line is null ? null : WorkerProtocol.TryParse<WorkerResponse>(System.Text.Encoding.UTF8.GetBytes(line), MaxReplyBytes);
            // A reply whose id differs from the request's is discarded.
            return reply?.RequestId == request.RequestId ? reply : null;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            process.Kill();
            return null;
        }
    }

    private CertificateCandidate Candidate(X509Certificate2 certificate, ProviderProfile profile, int slot, bool hardware)
    {
        var now = DateTimeOffset.UtcNow;
        var policies = Policies(certificate);
        // The kind comes from the first catalog mapping, in catalog order, whose OID appears among
        // the certificate's policies. If none matches, the kind is Unknown.
        var kind = providers.CertificatePolicies.FirstOrDefault(m => policies.Contains(m.Oid))?.Kind ?? CertificateKind.Unknown;
        var (chain, revocation) = Trust(certificate);
        var serial = certificate.SubjectName.EnumerateRelativeDistinguishedNames()
            .FirstOrDefault(n => n.GetSingleElementType().Value == "2.5.4.5")?.GetSingleElementValue();
        var identity = CertificateSubject.Identity(serial);
        var email = certificate.GetNameInfo(X509NameType.EmailName, false);
        // The evidence id joins provider id, slot and thumbprint, for example "p1-0-" followed by
        // the thumbprint. The evidence is stamped now and stays valid for five minutes. The first
        // cleaned name is the issuer's simple name, the second the subject's.
        return new CertificateCandidate(
            new CertificateEvidence(profile.Id + "-" + slot + "-" + certificate.Thumbprint, kind, hardware, certificate.NotBefore.ToUniversalTime(),
                certificate.NotAfter.ToUniversalTime(), chain, revocation, true, now, now.AddMinutes(5)),
            CertificateSubject.CleanName(certificate.GetNameInfo(X509NameType.SimpleName, true), 120) ?? "",
            CertificateSubject.CleanName(certificate.GetNameInfo(X509NameType.SimpleName, false), 120) ?? "",
            RegisterHash.SerialDigest(certificate.Issuer, certificate.SerialNumberBytes.Span),
            RegisterHash.HolderDigest(serial),
            identity?.Number,
            identity?.TaxNumber ?? false,
            string.IsNullOrEmpty(email) ? null : email,
            null,
            profile.Family);
    }

    /// <summary>The policy identifiers of the certificate-policies extension (2.5.29.32).</summary>
    private static HashSet<string> Policies(X509Certificate2 certificate)
    {
        // The extension value is a DER SEQUENCE of policy entries, each a SEQUENCE that starts
        // with the policy OID. Only that OID is read, and any qualifiers are skipped.
        var found = new HashSet<string>(StringComparer.Ordinal);
        if (certificate.Extensions["2.5.29.32"] is not { } extension) return found;
        try
        {
            var sequence = new AsnReader(extension.RawData, AsnEncodingRules.DER).ReadSequence();
            while (sequence.HasData)
                found.Add(sequence.ReadSequence().ReadObjectIdentifier());
        }
        catch (AsnContentException)
        {
        }
        // On a malformed encoding, the OIDs read before the error are kept. A certificate without
        // the extension gives an empty set.
        return found;
    }

    /// <summary>The chain against the catalog's anchors only, and the revocation status online.</summary>
    private (TrustState Chain, TrustState Revocation) Trust(X509Certificate2 certificate)
    {
        using var chain = new X509Chain();
        // Custom root trust makes only the catalog's anchors count as roots, and the machine's
        // root store is ignored.
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        foreach (var anchor in providers.TrustAnchors)
            chain.ChainPolicy.CustomTrustStore.Add(X509CertificateLoader.LoadCertificate(anchor.Der));
        chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
        // Revocation is fetched online for the chain, with 10 seconds allowed per URL retrieval.
        chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(10);
        var built = chain.Build(certificate);
        var statuses = chain.ChainStatus.Select(s => s.Status).ToArray();
        // A revoked status anywhere in the chain marks both the chain and the revocation as
        // revoked.
        if (statuses.Contains(X509ChainStatusFlags.Revoked)) return (TrustState.Revoked, TrustState.Revoked);
        var unknown = statuses.Any(s => s is X509ChainStatusFlags.RevocationStatusUnknown or X509ChainStatusFlags.OfflineRevocation);
        // The chain still counts as OK when its only problems are unknown or offline revocation.
        // For example, a chain that reaches an anchor but has an unreachable CRL gives chain OK
        // and revocation Indeterminate. Any other problem makes both Indeterminate.
        var chainOk = built || statuses.All(s => s is X509ChainStatusFlags.RevocationStatusUnknown or X509ChainStatusFlags.OfflineRevocation);
        return (chainOk ? TrustState.OK : TrustState.Indeterminate, unknown || !chainOk ? TrustState.Indeterminate : TrustState.OK);
    }
}
