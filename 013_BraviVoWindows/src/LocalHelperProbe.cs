/*
 * Gives each helper in a catalog a runtime state and a code string, going only through an
 * IHelperHost. Program helpers resolve a path under their root, pass PathTrust (except under
 * LocalAppData) and need a pinned signer hash; then the listener file is checked, licence evidence
 * is gathered, and the port is matched to that exact image path. Browser bridges check the
 * manifest location, its registration, its JSON and the host program it names. Java Web Start
 * accepts javaws.exe only under a Program Files root with a pinned signer. The class keeps no
 * state, so calls need no order.
 */
using System.Net.Sockets;
using BraviVo.Core;
using System.Text.Json;

namespace BraviVo.Windows;

public static class LocalHelperProbe
{
    /// <summary>
    /// The public entry uses the native host; the internal overload takes any IHelperHost so the
    /// checks can run against a substitute.
    /// </summary>
    public static IReadOnlyList<HelperObservation> Observe(HelperCatalog catalog) => Observe(catalog, NativeHelperHost.Instance);

    /// <summary>
    /// Any Kind other than the three named ones falls to the Java Web Start check, and ToArray runs
    /// every observation once, at call time.
    /// </summary>
    internal static IReadOnlyList<HelperObservation> Observe(HelperCatalog catalog, IHelperHost host) =>
        catalog.Helpers.Select(helper => helper.Kind switch
        {
            HelperKind.Program      => ObserveProgram(helper, host),
            HelperKind.Service      => ObserveService(helper, host),
            HelperKind.BrowserBridge => ObserveBridge(helper, host),
            _                       => ObserveJavaWebStart(helper, catalog, host),
        }).ToArray();

    internal static HelperObservation ObserveProgram(HelperProfile helper, IHelperHost host)
    {
        // Only HELPER_NOT_FOUND maps to NotInstalled; a bad path, failed PathTrust or unpinned
        // signer gives NotAvailable with that code.
        var program = VerifiedProgram(helper, host, out var code);
        if (program is null)
            return new(helper.Id, code == "HELPER_NOT_FOUND" ? HelperRuntime.NotInstalled : HelperRuntime.NotAvailable, code);
        var listener = VerifiedListener(helper, program, host, out code);
        if (listener is null) return new(helper.Id, HelperRuntime.NotAvailable, code);

        // Reached only after VerifiedUnderRoot succeeded, which needs Root and its RootDirectory
        // to be non-null. The licence is gathered whether or not the port is listening.
        var license = helper.License is { } spec
            ? ObserveLicense(program, spec, host.RootDirectory(helper.Root!.Value)!, host)
            : null;
        // Live needs a process on the port whose image path equals the verified listener path,
        // ignoring case; any other listener, or none, gives Reachable.
        return IsListening(listener, helper.ListenPort!.Value, host)
            ? new(helper.Id, HelperRuntime.Live, "HELPER_LISTENING", license)
            : new(helper.Id, HelperRuntime.Reachable, "HELPER_NOT_LISTENING", license);
    }

    /// <summary>
    /// Services get no file or signature check: a null port, or a port with no listening process,
    /// gives NotAvailable.
    /// </summary>
    internal static HelperObservation ObserveService(HelperProfile helper, IHelperHost host) =>
        helper.ListenPort is int port && host.ListeningProcesses(port).Count > 0
            ? new(helper.Id, HelperRuntime.Live, "SERVICE_LISTENING")
            : new(helper.Id, HelperRuntime.NotAvailable, "SERVICE_NOT_LISTENING");

    internal static HelperObservation ObserveBridge(HelperProfile helper, IHelperHost host)
    {
        // A missing root or a RelativePath that fails the ".json" rule gives the same code as a
        // path that escapes the root.
        if ((helper.Root is { } kind ? host.RootDirectory(kind) : null) is not { } root ||
            !HelperCatalogLoader.IsSafeRelativePath(helper.RelativePath, ".json"))
            return new(helper.Id, HelperRuntime.NotAvailable, "BRIDGE_PATH_INVALID");
        var manifest = Path.GetFullPath(Path.Combine(root, helper.RelativePath));
        // The trailing backslash stops prefix matches on sibling folders: root C:\A does not
        // contain C:\AB\x.json, because "C:\A\" is not its prefix.
        if (!manifest.StartsWith(root.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
            return new(helper.Id, HelperRuntime.NotAvailable, "BRIDGE_PATH_INVALID");

        if (!host.FileExists(manifest)) return new(helper.Id, HelperRuntime.NotInstalled, "BRIDGE_NOT_FOUND");
        // A registration counts only if one listed manifest resolves to this same full path,
        // compared without case.
        if (!host.NativeMessagingManifests(helper.Browser, helper.HostName).Any(p => SamePath(p, manifest)))
            return new(helper.Id, HelperRuntime.NotInstalled, "BRIDGE_NOT_REGISTERED");
        // PathTrust returns null when it finds no problem; any non-null result rejects the
        // manifest.
        if (host.PathTrust(manifest, root) is not null)
            return new(helper.Id, HelperRuntime.NotAvailable, "BRIDGE_PATH_UNTRUSTED");
        // A null here covers an unreadable, malformed or mismatching manifest, and a host path
        // outside the manifest folder.
        var hostProgram = BridgeHost(manifest, helper, host);
        if (hostProgram is null) return new(helper.Id, HelperRuntime.NotAvailable, "BRIDGE_MANIFEST_INVALID");
        if (!host.FileExists(hostProgram) || host.PathTrust(hostProgram, root) is not null)
            return new(helper.Id, HelperRuntime.NotAvailable, "BRIDGE_HOST_UNTRUSTED");
        // Java is checked only after the bridge files pass, so a bridge with a bad manifest
        // reports that first.
        if (helper.RequiresJava && string.IsNullOrWhiteSpace(host.JavaHome()))
            return new(helper.Id, HelperRuntime.JavaRequired, "JAVA_NOT_FOUND");
        // Both results are Ready; only the code shows whether the browser extension was found.
        return host.BrowserExtensionPresent(helper.Browser, helper.ExtensionId)
            ? new(helper.Id, HelperRuntime.Ready, "BRIDGE_REGISTERED")
            : new(helper.Id, HelperRuntime.Ready, "BRIDGE_EXTENSION_NOT_FOUND");
    }

    private static string? BridgeHost(string manifest, HelperProfile helper, IHelperHost host)
    {
        // Reads at most 16 KiB; a null read is treated like an invalid manifest.
        var bytes = host.ReadFile(manifest, 16 * 1024);
        if (bytes is null) return null;
        var json = bytes.AsMemory();
        // A UTF-8 byte order mark is cut off, since JsonDocument.Parse on bytes does not accept
        // one.
        if (json.Span.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF })) json = json[3..];
        try
        {
            // Comments are skipped and nesting above 4 levels throws, which the catch turns into
            // null.
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                MaxDepth = 4
            });
            var root = document.RootElement;
            // A missing property throws KeyNotFoundException and a value of the wrong kind throws
            // InvalidOperationException; both end as null below.
            if (root.GetProperty("name").GetString() != helper.HostName ||
                root.GetProperty("type").GetString() != "stdio")
                return null;
            var origin = "chrome-extension://" + helper.ExtensionId + "/";
            if (!root.GetProperty("allowed_origins").EnumerateArray()
                .Any(o => o.GetString() == origin)) return null;
            var value = root.GetProperty("path").GetString();
            // The host path must be relative, non-empty, at most 260 characters and free of "..".
            if (string.IsNullOrEmpty(value) || value.Length > 260 ||
                Path.IsPathRooted(value) || value.Contains("..", StringComparison.Ordinal)) return null;
            var folder = Path.GetDirectoryName(manifest)!;
            var full = Path.GetFullPath(Path.Combine(folder, value));
            // Example: manifest folder C:\R\b and path host.exe resolve to C:\R\b\host.exe, which
            // is accepted.
            return full.StartsWith(folder.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase) ? full : null;
        }
        catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException or ArgumentException)
        {
            return null;
        }
    }

    private static bool SamePath(string left, string right)
    {
        // Paths that GetFullPath rejects count as different rather than throwing.
        try { return string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase); }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>Lisans kanıtını toplar; burası yalnız durumu açıklar (AC§5).</summary>
    internal static HelperLicenseEvidence? ObserveLicense(string program, HelperLicenseSpec spec, string root, IHelperHost host)
    {
        // If either the licence file or its carrier resolves outside the program folder, no
        // evidence is returned at all.
        var filePath = InsideProgramFolder(program, spec.File);
        var carrier = InsideProgramFolder(program, spec.EmbeddedIn);
        if (filePath is null || carrier is null) return null;

        // A file that exists but fails PathTrust is still reported as present, with null validity
        // because it is never read.
        LicenseRead file = new(false, null);       // 1. dosya
        if (host.FileExists(filePath))
        {
            byte[]? data = null;
            var present = true;
            if (host.PathTrust(filePath, root) is null)
                data = host.ReadFile(filePath, 256 * 1024);
            file = new(present, data is null ? null : Ma3License.TryReadValidity(data));
        }

        LicenseRead? embedded = null;              // 2. gömülü kaynak
        // Embedded stays null when the carrier is missing, fails PathTrust or yields no resource;
        // a resource with no bytes keeps its flag but gets null validity.
        if (host.FileExists(carrier) && host.PathTrust(carrier, root) is null)
            if (host.ReadManifestResource(carrier, spec.EmbeddedResource, 256 * 1024) is { } resource)
                embedded = new(resource.Item1, resource.Item2 is null ? null : Ma3License.TryReadValidity(resource.Item2));

        return new(file, embedded);
    }

    /// <summary>Lisans dosyası yolu program dizininin dışına çıkamaz.</summary>
    internal static string? LicenseFilePath(string program, HelperLicenseSpec spec)
        => InsideProgramFolder(program, spec.File);

    /// <summary>
    /// Example: program C:\P\app.exe with relative ..\x.lic gives C:\x.lic, which lacks the C:\P\
    /// prefix, so null.
    /// </summary>
    private static string? InsideProgramFolder(string program, string relative)
    {
        var folder = Path.GetDirectoryName(program);
        if (folder is null) return null;
        var full = Path.GetFullPath(Path.Combine(folder, relative));
        return full.StartsWith(folder.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase) ? full : null;
    }

    /// <summary>
    /// The check is catalog-wide: the helper supplies only its Id, and every failure code maps to
    /// JavaRequired.
    /// </summary>
    internal static HelperObservation ObserveJavaWebStart(HelperProfile helper, HelperCatalog catalog, IHelperHost host) =>
        VerifiedJavaWebStart(catalog, host, out var code) is not null
            ? new(helper.Id, HelperRuntime.Ready, "JAVA_WEB_START_VERIFIED")
            : new(helper.Id, HelperRuntime.JavaRequired, code);

    internal static string? VerifiedProgram(HelperProfile helper, IHelperHost host, out string code)
        => VerifiedUnderRoot(helper, helper.RelativePath, host, out code);

    /// <summary>
    /// Dinleyici ikinci dosyada olabilir; güven kuralı aynı: aynı ağaç, aynı
    /// imzacı.
    /// </summary>
    internal static string? VerifiedListener(HelperProfile helper, string program, IHelperHost host, out string code)
    {
        // Equal relative paths (ordinal, so case matters) reuse the already verified program
        // without checking it again.
        if (string.Equals(helper.ListenerRelativePath, helper.RelativePath, StringComparison.Ordinal))
        {
            code = "HELPER_VERIFIED";
            return program;
        }
        return VerifiedUnderRoot(helper, helper.ListenerRelativePath, host, out code);
    }

    private static string? VerifiedUnderRoot(HelperProfile helper, string relativePath, IHelperHost host,
        out string code)
    {
        if ((helper.Root is { } kind ? host.RootDirectory(kind) : null) is not { } root ||
            !HelperCatalogLoader.IsSafeProgramPath(relativePath))
        {
            code = "HELPER_PATH_INVALID";
            return null;
        }
        var full = Path.GetFullPath(Path.Combine(root, relativePath));
        if (!full.StartsWith(root.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
        {
            code = "HELPER_PATH_INVALID";
            return null;
        }

        // Under LocalAppData the PathTrust step is skipped, but the file must still exist and
        // carry a pinned signer.
        return VerifiedFile(full, root, helper.PublisherSha256, host, "HELPER", out code,
            protectedFolder: helper.Root != HelperRoot.LocalAppData);
    }

    /// <summary>javaws.exe yalnız Program Files altında ve pinlenmiş imzacıyla kabul edilir.</summary>
    internal static string? VerifiedJavaWebStart(HelperCatalog catalog, IHelperHost host, out string code)
    {
        // An empty JAVA_HOME and a malformed path both report NOT_FOUND, not a PathTrust failure.
        var javaHome = host.JavaHome();
        if (string.IsNullOrWhiteSpace(javaHome)) { code = "JAVA_WEB_START_NOT_FOUND"; return null; }
        string full;
        try { full = Path.GetFullPath(Path.Combine(javaHome, "bin", "javaws.exe")); }
        catch (Exception error) when (error is ArgumentException or NotSupportedException
            or PathTooLongException) { code = "JAVA_WEB_START_NOT_FOUND"; return null; }
        // ProgramFiles is tried before ProgramFilesX86, and a root that RootDirectory returns as
        // null is skipped.
        var root = new[] { HelperRoot.ProgramFiles, HelperRoot.ProgramFilesX86 }
            .Select(host.RootDirectory).FirstOrDefault(r => r is not null && full.StartsWith(r.TrimEnd('\\') + "\\",
                StringComparison.OrdinalIgnoreCase));
        if (root is null) { code = "JAVA_WEB_START_PATH_UNTRUSTED"; return null; }
        return VerifiedFile(full, root, catalog.JavaWebStartPublisherSha256, host,
            "JAVA_WEB_START", out code);
    }

    /// <summary>Eski çağırma biçimi: programın imzasını denetler.</summary>
    internal static bool SignedByPinned(string full, IReadOnlyList<string> pins, IHelperHost host)
    {
        // Same signer test as VerifiedFile, but without the existence and PathTrust steps.
        var result = host.VerifySignature(full);
        return result is { Trusted: true, SignerSha256: { } sha } && pins.Contains(sha, StringComparer.Ordinal);
    }

    /// <summary>
    /// Calısan işlem bilinmeyen ikinci kopyalar olabildiğinden yola bakılır:
    /// yalnız güvenilir ağacın altındaki ve imzacısı pinlenmiş kopya sayılır
    /// (BT denetimi 6).
    /// </summary>
    internal static bool IsListening(string program, int port, IHelperHost host) =>
        host.ListeningProcesses(port).Any(pid => string.Equals(host.ProcessImagePath(pid), program,
            StringComparison.OrdinalIgnoreCase));

    /// <summary>Tek doğruluk kaynağı; hem HelperCatalog hem JavaWebStart yolu buradan geçirilir.</summary>
    private static string? VerifiedFile(string full, string root, IReadOnlyList<string> pins, IHelperHost host,
        string prefix, out string code, bool protectedFolder = true)
    {
        // Checks run in order: existence, PathTrust, then signature. The first failure sets the
        // code from the prefix, e.g. HELPER_NOT_FOUND or JAVA_WEB_START_SIGNATURE_UNTRUSTED. Pins
        // are compared ordinally, so hash case must match.
        if (!host.FileExists(full)) { code = prefix + "_NOT_FOUND"; return null; }
        if (protectedFolder && host.PathTrust(full, root) is not null) { code = prefix + "_PATH_UNTRUSTED"; return null; }
        var signature = host.VerifySignature(full);
        if (!signature.Trusted || signature.SignerSha256 is null ||
            !pins.Contains(signature.SignerSha256, StringComparer.Ordinal))
        { code = prefix + "_SIGNATURE_UNTRUSTED"; return null; }
        code = prefix + "_VERIFIED";
        return full;
    }
}
