using System.Text.RegularExpressions;
using BraviVo.Core;
using BraviVo.Windows;

/// <summary>Hizmet olmayan, isimli boru üzerinden tek bir istemciye yanıt veren yönetici yardımcı süreç.</summary>
internal sealed class Program
{
    private static async Task<int> Main(string[] args)
    {
        // --pipe ya da --parent eksik veya bozuksa çalışmak güvenli olmaz.
        if (args.Length < 4 || args[0] != "--pipe" || args[2] != "--parent"
            || !Regex.IsMatch(args[1], @"\ABraviVo\.Broker\.[0-9a-f]{32}\z")
            || !int.TryParse(args[3], out int parentId) || parentId <= 0)
        {
            return 2;
        }

        string? clientPath = null, installSlot = null, releaseProduct = null, releaseRing = null, releaseVersion = null;
        // Each option may appear once; a repeat, an unknown flag or a flag missing its value ends
        // with exit code 2. --kanit takes two values, product then ring, so the ring is always set
        // together with the product.
        for (int i = 4; i < args.Length; i++)
        {
            if (args[i] == "--istemci" && clientPath == null && i + 1 < args.Length)
            {
                clientPath = args[++i];
            }
            else if (args[i] == "--yerlestir" && installSlot == null && i + 1 < args.Length)
            {
                installSlot = args[++i];
            }
            else if (args[i] == "--surum" && releaseVersion == null && i + 1 < args.Length)
            {
                releaseVersion = args[++i];
            }
            else if (args[i] == "--kanit" && releaseProduct == null && i + 2 < args.Length)
            {
                releaseProduct = args[++i];
                releaseRing = args[++i];
            }
            else
            {
                return 2;
            }
        }

        // Yerleştirme üçlüyse tamamı: tek başına bir kayda güvenilmez.
        if (installSlot != null && (releaseVersion == null || releaseProduct == null || clientPath == null))
        {
            return 2;
        }

        // Without --istemci, the client is expected in the broker's own folder.
        string baseDirectory = Path.GetFullPath(AppContext.BaseDirectory);
        string expectedClient = Path.Combine(baseDirectory, AppIdentity.ExeName);
        // Kabul, meşru bir göreli yoldan farklı çözümlenebilmiş olan ebeveyni
        // geri çevirmesin diye istemci komut satırından gelir ve ebeveynle aynı
        // klasörde bulunur. Göreli bir yol kabul edilmez.
        if (clientPath != null)
        {
            if (!Path.IsPathFullyQualified(clientPath)
                || !string.Equals(Path.GetFileName(clientPath), AppIdentity.ExeName, StringComparison.OrdinalIgnoreCase))
            {
                return 2;
            }
            expectedClient = Path.GetFullPath(clientPath);
        }

        // Broker yalnızca görüntü yolu beklenen istemci yoluyla AYNI olan
        // ebeveyni kabul eder.
        if (!ProcessIdentity.SamePath(ProcessIdentity.ImagePath(parentId), expectedClient))
        {
            return 3;
        }

        // Etkinleştirme kapalıysa broker hiçbir şey yapmaz.
        if (!BrokerActivation.Enabled)
        {
            return 5;
        }

        // İzin verilmiş bir sürümü yerleştir. Yerleştirme yazılamasa da broker
        // isteğe yanıt vermeyi sürdürür.
        if (installSlot != null)
        {
            // Yalnız tam nitelikli bir yol denenir.
            if (Path.IsPathFullyQualified(installSlot))
            {
                // Only IO and access errors are absorbed here; any other exception ends the
                // process before the pipe opens.
                try
                {
                    BrokerInstaller.InstallVerified(installSlot, BrokerInstaller.ProtectedRoot,
                        releaseVersion, releaseProduct, releaseRing,
                        BrokerLauncher.StoredSignatureState(), ReleaseTrust.Anchors,
                        DateTimeOffset.UtcNow, BrokerInstaller.CheckProtected,
                        keys: null);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                }
            }
        }

        NonceLedger? machineLedger = NonceLedger.OpenMachineLedger();
        // Without a machine ledger, every repair is refused with NONCE_LEDGER_UNTRUSTED instead of
        // running unchecked.
        IRepairExecutor executor = machineLedger is null
            ? new RefusingExecutor("NONCE_LEDGER_UNTRUSTED")
            : new DisabledRepairExecutor(machineLedger);
        // The catalogue is read from beside the accepted client, so an --istemci path moves it as
        // well.
        string catalogDirectory = Path.Combine(Path.GetDirectoryName(expectedClient)!, "catalog");
        BrokerService broker = new(
            new VerifiedCatalogPlanSource(() => LoadCatalog(catalogDirectory)),
            executor,
            () => DateTimeOffset.UtcNow);
        // Only the launching parent is answered: the connecting pid must equal parentId and its
        // image path must still match the expected client. Exit code 4 means no client connected
        // within 30 seconds; any other outcome returns 0.
        return await BrokerPipeServer.ServeOnceAsync(
            args[1],
            pid => pid == parentId && ProcessIdentity.SamePath(ProcessIdentity.ImagePath(pid), expectedClient),
            broker,
            TimeSpan.FromSeconds(30),
            default) == "BROKER_NO_CLIENT" ? 4 : 0;
    }

    /// <summary>Paket kataloğunu ve imzalı kanıtını okuyup doğrular.</summary>
    internal static (CatalogVerification, PackageCatalog?) LoadCatalog(string directory)
    {
        string catalogPath = Path.Combine(directory, "packages.json");
        string proofPath = Path.Combine(directory, "packages.sig.json");
        if (!File.Exists(catalogPath) || !File.Exists(proofPath))
        {
            // If either file is missing, no catalogue is returned and it is reported as untrusted.
            return (new CatalogVerification(false, "CATALOG_UNTRUSTED", "packages", -1, null), null);
        }

        byte[] catalog = File.ReadAllBytes(catalogPath);
        byte[] proof = File.ReadAllBytes(proofPath);
        return CatalogTrust.LoadVerifiedPackages(
            catalog, proof, CatalogTrust.ProductionAnchors, null, DateTimeOffset.UtcNow);
    }
}

/// <summary>Nonce defterine güvenilemediğinde her onarımı reddeden yürütücü.</summary>
internal sealed class RefusingExecutor(string code) : IRepairExecutor
{
    /// <summary>
    /// Both overloads refuse with the same code.
    /// </summary>
    public Task<ExecutionResult> ExecuteAsync(string planId, CancellationToken cancellationToken)
        => Task.FromResult(new ExecutionResult(false, code));

    public Task<ExecutionResult> ExecuteAsync(RepairPlan plan, Consent consent, DateTimeOffset now, CancellationToken cancellationToken)
        => Task.FromResult(new ExecutionResult(false, code));
}
