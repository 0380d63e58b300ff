using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BraviVo.Core;
using Xunit;

namespace BraviVo.Tests.Programs;

/// <summary>Starts a program the build put beside the tests, feeding one stdin text.</summary>
internal static class ProgramRun
{
    /// <summary>
    /// Runs the program through the dotnet host. Closing stdin gives it end of input. Stdout is
    /// read to the end before waiting, so a full pipe buffer cannot stall the child.
    /// </summary>
    public static (int Exit, string Output) Start(string dll, string input, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }
}

public sealed class UpdaterTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("bravivo-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void Bad_arguments_write_the_result_file_and_exit_1()
    {
        var result = Path.Combine(_root, "result.json");
        // "12x" is not a process id. The result file must still be written and must carry the
        // requested version.
        var (exit, _) = ProgramRun.Start("BraviVo.Updater.dll", "", "--pid", "12x", "--staged", _root, "--target", _root,
            "--sums", "00", "--backup", _root, "--result", result, "--version", "2.0.0", "--restart", "yes");
        Assert.Equal(1, exit);
        using var json = JsonDocument.Parse(File.ReadAllBytes(result));
        Assert.Equal("UPDATE_ARGUMENTS_INVALID", json.RootElement.GetProperty("code").GetString());
        Assert.Equal("2.0.0", json.RootElement.GetProperty("version").GetString());
    }

    [Fact]
    public void A_staged_release_that_matches_its_sums_replaces_the_installed_one_and_a_tampered_one_is_refused()
    {
        var target = Release(Path.Combine(_root, "app"), (AppIdentity.ExeName, "old exe"), ("lib/old.dll", "old lib"));
        var staged = Release(Path.Combine(_root, "staged"), (AppIdentity.ExeName, "new exe"), ("lib/new.dll", "new lib"));
        var tampered = Release(Path.Combine(_root, "tampered"), (AppIdentity.ExeName, "new exe"));
        // The text changes after the sums were written, so the hash no longer matches.
        File.AppendAllText(Path.Combine(tampered, AppIdentity.ExeName), "!");
        Assert.Equal("UPDATE_FILE_CHANGED", ReleasePackage.VerifyDirectory(tampered, out _, out _));

        // Null means the directory matches its sums. The file list and release id come back
        // through the out parameters.
        Assert.Null(ReleasePackage.VerifyDirectory(staged, out var files, out var stagedId));
        var backup = Path.Combine(_root, "backup");
        Assert.Equal("UPDATE_APPLIED", Apply(staged, files!, target, backup));
        Assert.Equal("new exe", File.ReadAllText(Path.Combine(target, AppIdentity.ExeName)));
        // Files absent from the new release leave the target and are kept in the backup.
        Assert.False(File.Exists(Path.Combine(target, "lib", "old.dll")));
        Assert.Equal("old lib", File.ReadAllText(Path.Combine(backup, "lib", "old.dll")));
        // The installed tree now carries the staged sums, so both report the same release id.
        Assert.Null(ReleasePackage.VerifyDirectory(target, out _, out var installedId));
        Assert.Equal(stagedId, installedId);
    }

    [Fact]
    public void A_failed_copy_puts_the_old_release_back()
    {
        var target = Release(Path.Combine(_root, "app"), (AppIdentity.ExeName, "old exe"), ("plugins", "old plugins"));
        var before = File.ReadAllText(Path.Combine(target, ReleasePackage.SumsFile));
        // The new release turns the file plugins into a folder, and a file the old release does not list
        // stands where a later new one goes.
        Directory.CreateDirectory(Path.Combine(target, "lib"));
        File.WriteAllText(Path.Combine(target, "lib", "new.dll"), "not ours");
        var staged = Release(Path.Combine(_root, "staged"), (AppIdentity.ExeName, "new exe"), ("plugins/x.dll", "new plugin"), ("lib/new.dll", "new lib"));
        Assert.Null(ReleasePackage.VerifyDirectory(staged, out var files, out _));

        // The rollback must restore the old files, keep the unlisted file, and put back the sums
        // file byte for byte.
        Assert.Equal("UPDATE_ROLLED_BACK", Apply(staged, files!, target, Path.Combine(_root, "backup")));
        Assert.Equal("old exe", File.ReadAllText(Path.Combine(target, AppIdentity.ExeName)));
        Assert.Equal("old plugins", File.ReadAllText(Path.Combine(target, "plugins")));
        Assert.Equal("not ours", File.ReadAllText(Path.Combine(target, "lib", "new.dll")));
        Assert.Equal(before, File.ReadAllText(Path.Combine(target, ReleasePackage.SumsFile)));
    }

    /// <summary>
    /// The old release's file list comes from the sums file in the target.
    /// </summary>
    static string Apply(string staged, IReadOnlyList<(string relative, string hash)> files, string target, string backup)
    {
        var old = ReleasePackage.ParseSums(File.ReadAllText(Path.Combine(target, ReleasePackage.SumsFile)))!;
        return UpdateInstaller.Apply(staged, files.Select(f => f.relative).ToArray(), target, old.Select(f => f.Path).ToArray(), backup);
    }

    /// <summary>
    /// Writes each file and a sums file with one line per file: the lowercase hex SHA-256 of its
    /// UTF-8 text, two spaces, the relative path, then '\n'.
    /// </summary>
    static string Release(string dir, params (string Path, string Text)[] files)
    {
        var sums = new StringBuilder();
        foreach (var (path, text) in files)
        {
            var full = Path.Combine(dir, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, text);
            sums.Append(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)))).Append("  ").Append(path).Append('\n');
        }
        File.WriteAllText(Path.Combine(dir, ReleasePackage.SumsFile), sums.ToString());
        return dir;
    }
}
