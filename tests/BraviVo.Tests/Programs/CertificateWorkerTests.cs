using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using BraviVo.Core;
using BraviVo.Providers;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Xunit;

namespace BraviVo.Tests.Programs;

public sealed class CertificateWorkerTests : IDisposable
{
    /// <summary>
    /// One temporary folder per test, removed with all its contents in Dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("bravivo-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// The SoftHSM module path as installed by the Debian package. The test fails rather than skips
    /// when it is missing.
    /// </summary>
    const string SoftHsm = "/usr/lib/softhsm/libsofthsm2.so";

    [Fact]
    public void The_worker_answers_one_request_line()
    {
        // An unknown argument exits 64.
        Assert.Equal(64, ProgramRun.Start("BraviVo.CertificateWorker.dll", "", "--stdio", "--more").Exit);
        // Only x64 and x86 processes are served. Any other architecture exits 65 before a request
        // is read.
        var own = RuntimeInformation.ProcessArchitecture switch { Architecture.X64 => "x64", Architecture.X86 => "x86", _ => null };
        if (own is null)
        {
            Assert.Equal(65, ProgramRun.Start("BraviVo.CertificateWorker.dll", "", "--stdio").Exit);
            return;
        }
        // Builds a JSON fragment with a leading comma, meant to be appended inside a request
        // object.
        string Module(string root, string arch) =>
            $",\"module\":{{\"moduleRoot\":\"{root}\",\"modulePath\":\"Vendor/p11.dll\",\"architecture\":\"{arch}\",\"publisherSha256\":[]}}";
        // Malformed or refused requests exit 2 with state "error". Module gate refusals exit 0
        // with state "unknown".
        var cases = new (string Line, int Exit, string State, string Code)[]
        {
            ("{\"protocolVersion\":1,\"requestId\":\"r\",\"operation\":\"capabilities\"}", 0, "ok", "WORKER_READY"),
            ("{\"protocolVersion\":1,\"requestId\":\"r\",\"operation\":\"capabilities\",\"extra\":1}", 2, "error", "REQUEST_INVALID"),
            ("{\"protocolVersion\":2,\"requestId\":\"r\",\"operation\":\"capabilities\"}", 2, "error", "PROTOCOL_UNSUPPORTED"),
            ("{\"protocolVersion\":1,\"requestId\":\"r\",\"operation\":\"list-public-certificates\"}", 2, "error", "PROVIDER_PROFILE_MISSING"),
            ("{\"protocolVersion\":1,\"requestId\":\"r\",\"operation\":\"sign\"}", 2, "error", "OPERATION_NOT_ALLOWED"),
            ("{\"protocolVersion\":1,\"requestId\":\"r\",\"operation\":\"list-public-certificates\"" + Module("Home", own) + "}", 2, "error", "PROVIDER_PROFILE_INVALID"),
            ("{\"protocolVersion\":1,\"requestId\":\"r\",\"operation\":\"list-public-certificates\"" + Module("ProgramFiles", own == "x64" ? "x86" : "x64") + "}", 0, "unknown", "NATIVE_ARCH_MISMATCH"),
            // The gate admits modules from Windows folders only; elsewhere it refuses before reading a file.
            ("{\"protocolVersion\":1,\"requestId\":\"r\",\"operation\":\"list-public-certificates\"" + Module("ProgramFiles", own) + "}", 0, "unknown",
                OperatingSystem.IsWindows() ? "MODULE_NOT_FOUND" : "MODULE_ROOT_MISSING"),
        };
        foreach (var (line, exit, state, code) in cases)
        {
            var run = ProgramRun.Start("BraviVo.CertificateWorker.dll", line + "\n", "--stdio");
            // The reply is parsed with a 4096-byte limit. A missing reply gives null state and
            // code, and the tuple check fails.
            var reply = WorkerProtocol.TryParse<WorkerResponse>(System.Text.Encoding.UTF8.GetBytes(run.Output), 4096);
            Assert.Equal((exit, state, code), (run.Exit, reply?.State, reply?.Code));
        }
    }

    // Pkcs11Interop imports dlopen from "libdl"; glibc 2.34+ ships it only as libdl.so.2.
    static CertificateWorkerTests() => NativeLibrary.SetDllImportResolver(typeof(Pkcs11InteropFactories).Assembly,
        (name, _, _) => name == "libdl" && OperatingSystem.IsLinux() ? NativeLibrary.Load("libdl.so.2") : 0);

    /// <summary>
    /// Goes through libc because the native module reads the process environment. The argument 1
    /// overwrites an earlier value.
    /// </summary>
    [DllImport("libc", EntryPoint = "setenv")]
    static extern int SetEnv(string name, string value, int overwrite);

    [Fact]
    public void The_reader_lists_the_public_certificate_on_a_softhsm_token()
    {
        Assert.True(File.Exists(SoftHsm), "SoftHSM is not installed (Debian package softhsm2).");
        var conf = Path.Combine(_dir, "softhsm2.conf");
        Directory.CreateDirectory(Path.Combine(_dir, "tokens"));
        // Token files live under the test folder, so Dispose removes them.
        File.WriteAllText(conf, $"directories.tokendir = {_dir}/tokens\nobjectstore.backend = file\nlog.level = ERROR\n");
        // --free takes the first free slot. The user PIN 1234 is the one used for login below.
        var init = new ProcessStartInfo("softhsm2-util", "--init-token --free --label bravivo --so-pin 12345678 --pin 1234")
            { Environment = { ["SOFTHSM2_CONF"] = conf }, RedirectStandardOutput = true };
        using (var process = Process.Start(init)!) { process.WaitForExit(); Assert.Equal(0, process.ExitCode); }
        // The module reads its configuration from the native environment.
        Assert.Equal(0, SetEnv("SOFTHSM2_CONF", conf, 1));

        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var certificate = new CertificateRequest("CN=BraviVo Test", key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddYears(1));
        var factories = new Pkcs11InteropFactories();
        // Objects created with CKA_TOKEN true are stored on the token. The library is disposed
        // before the reader loads the module again and reads the stored certificate.
        using (var library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, SoftHsm, AppType.MultiThreaded))
        {
            var slot = library.GetSlotList(SlotsType.WithTokenPresent).First(s => s.GetTokenInfo().Label == "bravivo");
            using var session = slot.OpenSession(SessionType.ReadWrite);
            session.Login(CKU.CKU_USER, "1234");
            var attribute = factories.ObjectAttributeFactory;
            session.CreateObject([attribute.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE), attribute.Create(CKA.CKA_TOKEN, true),
                attribute.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509), attribute.Create(CKA.CKA_SUBJECT, certificate.SubjectName.RawData),
                attribute.Create(CKA.CKA_VALUE, certificate.RawData)]);
        }

        var listing = Pkcs11ReadOnly.Enumerate(NativeLibrary.Load(SoftHsm));
        Assert.Equal(("ok", "CERTIFICATES_LISTED"), (listing.State, listing.Code));
        Assert.Contains("SoftHSM", listing.Library!.Manufacturer);
        // The initialized token is read; the blank token SoftHSM always offers is not recognized.
        var read = Assert.Single(listing.Slots, s => s.Recognized);
        Assert.Contains(listing.Slots, s => s.TokenPresent && !s.Recognized);
        var found = Assert.Single(listing.Certificates);
        // The certificate must be reported under the slot that was recognized.
        Assert.Equal(read.Index, found.Slot);
        Assert.Equal(certificate.RawData, found.Der);
    }
}
