/*
 * Runs as a one-shot worker that reads one request from standard input, writes one response to
 * standard output and exits. It accepts only the single argument "--stdio" and only an X64 or X86
 * process. A "capabilities" request without a module reports readiness. A
 * "list-public-certificates" request with a module passes through catalog parsing, an architecture
 * check, process hardening, the module gate and library loading, then PKCS#11 enumeration. Each
 * failure along that path becomes a response built by Fail.
 */
using System;
using System.Linq;
using BraviVo.Core;
using BraviVo.Providers;
using System.Runtime.InteropServices;

internal class Program
{
    private static int Main(string[] args)
    {
        // Any other argument list exits with 64 before standard input is read.
        if (args.Length != 1 || args[0] != "--stdio")
        {
            return 64;
        }

        var architecture = RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.X64 => WorkerArchitecture.X64,
            Architecture.X86 => WorkerArchitecture.X86,
            _ => (WorkerArchitecture?)null
        };
        if (architecture is null)
        {
            return 65;
        }

        using var stdin = Console.OpenStandardInput();
        // The buffer holds one byte more than the 4096 limit given to TryParse, so input longer
        // than the limit reaches the parser instead of being cut to exactly the limit.
        var buffer = new byte[4096 + 1];
        var total = 0;
        while (total < buffer.Length)
        {
            var read = stdin.Read(buffer, total, buffer.Length - total);
            if (read == 0)
            {
                break;
            }
            total += read;
            // Reading stops at the first newline, but bytes after it from the same read stay in
            // the span handed to TryParse.
            if (Array.IndexOf(buffer, (byte)'\n', 0, total) >= 0)
            {
                break;
            }
        }

        var request = WorkerProtocol.TryParse<WorkerRequest>(buffer.AsSpan(0, total), 4096);
        var name = WorkerProtocol.ArchitectureName(architecture.Value);
        var response = request is null
            ? Fail("error", "REQUEST_INVALID")
            : request.ProtocolVersion != 1
                ? Fail("error", "PROTOCOL_UNSUPPORTED")
                : request.Operation switch
                {
                    "capabilities" when request.Module is null => Fail("ok", "WORKER_READY"),
                    "list-public-certificates" when request.Module is { } module =>
                        List(module),
                    "list-public-certificates" => Fail("error", "PROVIDER_PROFILE_MISSING"),
                    _ => Fail("error", "OPERATION_NOT_ALLOWED")
                };

        using var stdout = Console.OpenStandardOutput();
        stdout.Write(WorkerProtocol.Serialize(response));
        stdout.Flush();
        // Only the "error" state gives exit code 2, so "ok" and "unknown" both exit with 0.
        return response.State == "error" ? 2 : 0;

        // When parsing failed, request is null and the response carries an empty request id.
        WorkerResponse Fail(string state, string code, string? detail = null)
            => new(1,
                request?.RequestId ?? "", state, code, name, WorkerProtocol.Operations,
                [], detail, null, null, null);

        WorkerResponse List(WorkerModule module)
        {
            var parsed = ProviderCatalogLoader.ParseModule(module, out var missing);
            if (parsed is null)
            {
                return Fail("error", missing!);
            }
            // A module built for the other architecture is reported as "unknown" rather than
            // "error".
            if (parsed.Value.Architecture != architecture)
            {
                return Fail("unknown", "NATIVE_ARCH_MISMATCH");
            }
            ProviderLibraryLoader.HardenProcess();
            var verified = ProviderModuleGate.Open(parsed.Value.Root, module.ModulePath,
                parsed.Value.Architecture, module.PublisherSha256);
            if (verified.Module is null)
            {
                return Fail("unknown", verified.Detail!);
            }
            var loaded = ProviderLibraryLoader.Load(verified.Module);
            if (loaded.Module == 0)
            {
                return Fail("unknown", loaded.Detail!);
            }
            var result = Pkcs11ReadOnly.Enumerate(loaded.Module);
            // Empty slot or certificate lists are sent as null, and each certificate's DER bytes
            // are sent as Base64.
            return new WorkerResponse(1,
                request!.RequestId, result.State, result.Code, name, WorkerProtocol.Operations,
                [], result.Detail, result.Library,
                result.Slots.Count == 0 ? null : result.Slots,
                result.Certificates.Count == 0
                    ? null
                    : result.Certificates.Select(c => new WorkerCertificate(c.Slot, Convert.ToBase64String(c.Der))).ToArray());
        }
    }
}
