/*
 * Tests for the local PostgreSQL layout, config and credentials, and for installing signed
 * components. PgLayout.Choose picks a base directory and PgConfig writes socket-only settings.
 * PgCredentials is stored through a protector interface, here an XOR one. Release builds a zip
 * with its SHA256SUMS listing, a signed notice and a package envelope, and serves them from a
 * StaticHandler. Installer wires a Release into a ComponentInstaller with a fixed clock, so each
 * failing test changes one piece and reads the result code.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using BraviVo.Core;
using BraviVo.Database;
using BraviVo.Tests.Core;
using BraviVo.Tests.Windows;
using Xunit;

namespace BraviVo.Tests.Database;

public sealed class DatabaseTests : IDisposable
{
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 0, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own temp directory, and Dispose
    /// deletes it recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("bravivo-db-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void The_layout_takes_the_first_usable_base_and_names_why_the_others_are_blocked()
    {
        var component = Path.Combine(_dir, "bilesen", "17.2");
        // The first candidate contains 'ü', so the second is chosen. Blocked stays null because a
        // usable base was found.
        var (layout, blocked) = PgLayout.Choose([Path.Combine(_dir, "veri-ü"), Path.Combine(_dir, "p")], component);
        Assert.Null(blocked);
        Assert.Equal((Path.Combine(_dir, "p"), 54329), (layout!.BaseDirectory, layout.Port));
        // Data lives under the chosen base; executables come from the component directory with
        // ".exe" appended.
        Assert.Equal(Path.Combine(_dir, "p", "pg", "data"), layout.DataDirectory);
        Assert.Equal(Path.Combine(component, "bin", "initdb.exe"), layout.Executable("initdb"));
        // Forward turns the path into forward slashes. The socket file follows PostgreSQL's
        // ".s.PGSQL.<port>" naming.
        Assert.EndsWith("/.s.PGSQL.54329", PgLayout.Forward(layout.SocketFile));
        // Only the binaries move on an update; data, sockets and port stay.
        var updated = layout with { ComponentDirectory = Path.Combine(_dir, "bilesen", "17.3") };
        Assert.Equal((layout.DataDirectory, layout.SocketFile), (updated.DataDirectory, updated.SocketFile));

        // With no usable candidate, the layout is null and the reason is given. For a single
        // candidate, the reason is that candidate's own problem.
        Assert.Equal((null, "PG_PATH_NOT_ASCII"), PgLayout.Choose([Path.Combine(_dir, "veri-ü")], component));
        // A 90-character directory name pushes the socket path past the Unix socket path length
        // limit.
        Assert.Equal("PG_SOCKET_PATH_TOO_LONG", PgLayout.Choose([Path.Combine(_dir, new string('u', 90))], component).Blocked);
        // A relative path and an empty candidate list both give PG_PATH_INVALID.
        Assert.Equal("PG_PATH_INVALID", PgLayout.Choose(["goreli"], component).Blocked);
        Assert.Equal("PG_PATH_INVALID", PgLayout.Choose([], component).Blocked);
        Assert.Equal("PG_PORT_INVALID", PgLayout.Validate(_dir, component, 80));
        // Validate applies the ASCII rule to the component path as well as the base.
        Assert.Equal("PG_PATH_NOT_ASCII", PgLayout.Validate(_dir, component + "ç", 54329));
    }

    [Fact]
    public void The_config_closes_tcp_lists_both_sockets_and_adds_the_plugin_socket_once()
    {
        // The apostrophe in the base path checks that single quotes are doubled inside the quoted
        // config values.
        var layout = new PgLayout(Path.Combine(_dir, "o'b"), Path.Combine(_dir, "c"), 54330);
        var settings = PgConfig.Settings(layout);
        // An empty listen_addresses turns off TCP in PostgreSQL, so only the sockets accept
        // connections.
        Assert.Contains("listen_addresses = ''\n", settings);
        Assert.Contains("port = 54330\n", settings);
        Assert.Contains($"unix_socket_directories = '{layout.SocketDirectoryForward.Replace("'", "''")},{layout.PluginSocketDirectoryForward.Replace("'", "''")}'", settings);
        Assert.DoesNotContain('\\', settings);
        // HasSettings finds the generated block after other lines, but a lone port line does not
        // count.
        Assert.True(PgConfig.HasSettings("# eski\n" + settings));
        Assert.False(PgConfig.HasSettings("port = 5432\n"));

        var conf = Path.Combine(_dir, "postgresql.conf");
        File.WriteAllText(conf, "port = 54330\nunix_socket_directories = 'eski'\n");
        // Called twice on purpose: the plugin socket directory must end up on exactly one line.
        PgConfig.EnsurePluginSocket(conf, layout);
        PgConfig.EnsurePluginSocket(conf, layout);
        Assert.Single(File.ReadAllLines(conf), l => l.Contains(layout.PluginSocketDirectoryForward.Replace("'", "''")));
    }

    [Fact]
    public void Credentials_are_stored_protected_and_a_blob_that_does_not_unprotect_is_lost()
    {
        // The "pg" folder does not exist yet, so Save has to create it.
        var file = Path.Combine(_dir, "pg", "kimlik.dpapi");
        var created = PgCredentials.Create();
        created.Save(file, new XorProtector(7));
        // The password must not appear in plain text in the saved file.
        Assert.DoesNotContain(created.SuperPassword, File.ReadAllText(file));
        var loaded = PgCredentials.Load(file, new XorProtector(7))!;
        Assert.Equal((created.SuperUser, created.SuperPassword, created.AppPassword), (loaded.SuperUser, loaded.SuperPassword, loaded.AppPassword));
        // A wrong key or a missing file gives null rather than an exception.
        Assert.Null(PgCredentials.Load(file, new XorProtector(8)));
        Assert.Null(PgCredentials.Load(file + ".yok", new XorProtector(7)));

        // The host connects as the superuser, the app as its own role, both over the app socket.
        Assert.Contains("Username=" + created.SuperUser, loaded.ConnectionString(new PgLayout(_dir, _dir, 54329), true, "postgres"));
        Assert.Contains("Username=pusula_uyg", loaded.ConnectionString(new PgLayout(_dir, _dir, 54329), false, "pusula"));
    }

    /// <summary>Reversible stand-in for DPAPI: a wrong key reads as garbage, which then fails to parse.</summary>
    private sealed class XorProtector(byte key) : IPgSecretProtector
    {
        /// <summary>
        /// XOR with one byte is its own inverse, so Unprotect is Protect. Reading key-7 data with
        /// key 8 leaves every byte XORed with 15, which then fails to parse.
        /// </summary>
        public byte[] Protect(byte[] plain) => plain.Select(b => (byte)(b ^ key)).ToArray();
        public byte[]? Unprotect(byte[] blob) => Protect(blob);
    }

    /// <summary>
    /// One signed release of the Node component: the zip, its notice and its package envelope,
    /// served from Handler under the profile's URLs.
    /// </summary>
    private sealed class Release
    {
        public readonly TestSigner Signer = new("bilesen-test-1");
        public readonly StaticHandler Handler = new();
        public byte[] Package = [];
        public byte[] Notice = [];

        public Release(string version = "22.5.1", Action<ZipArchive>? extra = null)
        {
            var profile = ComponentProfile.Node;
            var files = new Dictionary<string, byte[]> { ["node.exe"] = RandomNumberGenerator.GetBytes(400), ["pusula_calistir.js"] = "calis()"u8.ToArray() };
            // The ZipArchive is disposed before ToArray, because the archive's central directory
            // is written only on dispose.
            using (var memory = new MemoryStream())
            {
                using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
                {
                    var sums = new StringBuilder();
                    foreach (var (name, bytes) in files)
                    {
                        Add(zip, name, bytes);
                        // Each listing line is "<lowercase hex>  <name>" with two spaces, ending
                        // in a newline.
                        sums.Append(Convert.ToHexStringLower(SHA256.HashData(bytes))).Append("  ").Append(name).Append('\n');
                    }
                    // The listing does not include itself.
                    Add(zip, "SHA256SUMS.txt", Encoding.UTF8.GetBytes(sums.ToString()));
                    // The extra callback runs after the listing is written, so any entry it adds
                    // is missing from SHA256SUMS.
                    extra?.Invoke(zip);
                }
                Package = memory.ToArray();
            }
            // The digest of the whole zip goes into both the notice and the package envelope.
            var sha = Convert.ToHexStringLower(SHA256.HashData(Package));
            // Sequence 3 and the 2027-06-01 expiry are what the success test expects back. The
            // expiry lies ahead of the fixed clock.
            Notice = Signer.Notice(new JsonObject
            {
                ["urun"] = profile.Product, ["sira"] = 3, ["son_gecerlilik"] = "2027-06-01T00:00:00Z",
                ["surum"] = version, ["dosya"] = profile.PackageName(version), ["dosya_url"] = profile.PackageUrl(version),
                ["sha256"] = sha, ["boyut"] = Package.Length, ["acik_boyut"] = 4096, ["node_ana"] = 22,
                ["en_az_pusula"] = "1.0.0", ["sema_en_az"] = 0,
            });
            Handler.Serve(profile.ManifestUrl, Notice);
            Handler.Serve(profile.SignatureUrl(version), Signer.Package(profile.PackageName(version), sha));
            Handler.Serve(profile.PackageUrl(version), Package);
        }

        public static void Add(ZipArchive zip, string name, byte[] bytes)
        {
            using var stream = zip.CreateEntry(name).Open();
            stream.Write(bytes);
        }
    }

    /// <summary>
    /// Installs into _dir/node with a fixed clock and the release's own keys. The two trailing
    /// lambdas return long.MaxValue and TimeSpan.Zero for any input.
    /// </summary>
    private ComponentInstaller Installer(Release release, ComponentState state) =>
        new(Path.Combine(_dir, "node"), state, "1.4.0", 1, release.Handler, () => Now, release.Signer.Keys,
            _ => long.MaxValue, _ => TimeSpan.Zero, ComponentProfile.Node);

    [Fact]
    public async Task A_signed_component_is_downloaded_verified_unpacked_and_activated()
    {
        var release = new Release();
        var statePath = Path.Combine(_dir, "node-bilesen.json");
        var state = ComponentState.Load(statePath, ComponentProfile.Node);
        using var installer = Installer(release, state);

        var result = await installer.InstallAsync(null, CancellationToken.None);

        // The code is passed as the assertion message, so a failure shows the refusal reason.
        Assert.True(result.Ok, result.Code);
        Assert.Equal(("22.5.1", 3L, 22), (result.Installed!.Version, result.Installed.Sequence, result.Installed.PgMajor));
        // Reloading from disk shows that the install persisted the Active stage and the version.
        var reloaded = ComponentState.Load(statePath, ComponentProfile.Node);
        Assert.Equal((ComponentStage.Active, "22.5.1"), (reloaded.Stage, reloaded.Installed!.Version));
        // Dispose whatever VerifyAndHold returns, even when no error is reported.
        var (error, held) = ComponentRuntime.VerifyAndHold(result.Directory!, ComponentProfile.Node, "pusula_calistir.js");
        using (held) Assert.Null(error);
        // The signature is rechecked from the installed directory. Listing the signer's id as
        // revoked makes it fail.
        Assert.True(ComponentRuntime.SignatureStands(result.Directory!, [], release.Signer.Keys));
        Assert.False(ComponentRuntime.SignatureStands(result.Directory!, [release.Signer.Key.Id], release.Signer.Keys));

        // A second install from the saved state reports that the component is already current
        // instead of reinstalling.
        var again = await Installer(release, reloaded).InstallAsync(null, CancellationToken.None);
        Assert.Equal(("COMPONENT_ALREADY_CURRENT", true), (again.Code, again.AlreadyCurrent));
    }

    [Fact]
    public async Task A_changed_package_signature_or_listing_is_refused_and_nothing_is_activated()
    {
        // Each attempt gets a fresh state file from a new Guid, and asserts afterwards that
        // nothing was recorded as installed.
        async Task<string> Install(Release release, ComponentInstallOptions? options = null)
        {
            var state = ComponentState.Load(Path.Combine(_dir, Guid.NewGuid() + ".json"), ComponentProfile.Node);
            var result = await Installer(release, state).InstallAsync(null, CancellationToken.None, options);
            Assert.Null(state.Installed);
            return result.Code;
        }

        var swapped = new Release();
        // The reversed bytes no longer match the digest in the notice.
        swapped.Handler.Serve(ComponentProfile.Node.PackageUrl("22.5.1"), swapped.Package.Reverse().ToArray());
        Assert.Equal("COMPONENT_HASH_MISMATCH", await Install(swapped));

        var foreign = new Release();
        var other = new TestSigner("baska-anahtar");
        // The envelope carries the right digest but comes from a key missing from the installer's
        // key map.
        foreign.Handler.Serve(ComponentProfile.Node.SignatureUrl("22.5.1"),
            other.Package(ComponentProfile.Node.PackageName("22.5.1"), Convert.ToHexStringLower(SHA256.HashData(foreign.Package))));
        Assert.Equal("COMPONENT_SIGNATURE_INVALID", await Install(foreign));

        Assert.Equal("COMPONENT_PACKAGE_UNLISTED_FILE",
            await Install(new Release(extra: zip => Release.Add(zip, "ek.dll", [1]))));
        // Asking for a trial install with this regular manifest is refused.
        Assert.Equal("COMPONENT_MANIFEST_NOT_TRIAL", await Install(new Release(), new ComponentInstallOptions(true)));
        // A code returned by the options callback stops the install and becomes the result code.
        Assert.Equal("COMPONENT_MAJOR_UPDATE", await Install(new Release(), new ComponentInstallOptions(false, _ => "COMPONENT_MAJOR_UPDATE")));

        var redirected = new Release();
        // Redirecting the package URL to another host is refused before anything is unpacked.
        redirected.Handler.Redirect(ComponentProfile.Node.PackageUrl("22.5.1"), "https://evil.example/node.zip");
        Assert.Equal("COMPONENT_DOWNLOAD_HOST_NOT_ALLOWED", await Install(redirected));
    }
}
