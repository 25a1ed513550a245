/*
 * Drives UpdateService through a whole update against a local file server and an ECDSA P-256 key
 * made per test instance. Publish signs and writes latest.json, and Service builds an updater that
 * fetches it and stages the download. The static InstallStaged and RollBack then swap the program
 * file. InitializeAsync writes the old program and the new file before each test, and DisposeAsync
 * stops the server. The new file is a shell script, so the install tests start it with /bin/sh.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using SpeakLord.Stubs;
using SpeakLord.Updates;

namespace SpeakLord.Tests;

/// <summary>Check, download, staging, install and rollback against the stand-in file server, with a
/// key pair of the test's own (the program's private key is not in the repository).</summary>
public sealed class UpdateTests : IAsyncLifetime
{
    private static readonly Version Installed = new(1, 0, 0);
    /// <summary>
    /// A new key per test instance; the service only ever sees its public half, through PublicKey.
    /// </summary>
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly string _site = TestEnvironment.NewFolder(), _staging = TestEnvironment.NewFolder();
    private readonly string _exe = Path.Combine(TestEnvironment.NewFolder(), "SpeakLord.exe");
    // The new "program": a script that exits at once, padded to the 1 MiB minimum size.
    private readonly byte[] _program = Encoding.ASCII.GetBytes("#!/bin/sh\nexit 3\n#" + new string('x', 1 << 20));
    private WebApplication _server = null!;

    public async Task InitializeAsync()
    {
        File.WriteAllText(_exe, "alte Version");
        File.WriteAllBytes(Path.Combine(_site, "SpeakLord-1.2.0.exe"), _program);
        _server = await StubServer.StartAsync(["--port", "0", "--files", _site]);
    }

    public async Task DisposeAsync()
    {
        await _server.StopAsync();
        _key.Dispose();
    }

    private void Publish(string version = "1.2.0", long size = 0, string? sha256 = null, bool badSignature = false)
    {
        // The manifest is built twice: once with an empty signature to obtain SignedText, which is
        // what gets signed, and once carrying the signature.
        UpdateManifest Manifest(string signature) => new()
        {
            Version = version, Url = "SpeakLord-1.2.0.exe", Size = size > 0 ? size : _program.Length,
            Sha256 = sha256 ?? Convert.ToHexStringLower(SHA256.HashData(_program)), Notes = "Neu", Signature = signature,
        };
        byte[] signature = _key.SignData(Encoding.UTF8.GetBytes(Manifest("").SignedText), HashAlgorithmName.SHA256);
        // Flipping one bit of the signature makes verification with the public key fail.
        if (badSignature) signature[^1] ^= 1;
        File.WriteAllText(Path.Combine(_site, "latest.json"), Manifest(Convert.ToBase64String(signature)).ToJson());
    }

    /// <summary>
    /// Only the public parameters are exported, so the service can verify but not sign.
    /// </summary>
    private ECDsa PublicKey() => ECDsa.Create(_key.ExportParameters(false));

    private UpdateService Service()
        => new(null, new HttpClient(), PublicKey(), Installed, StubServer.UrlOf(_server) + "/latest.json", _exe, _staging)
        { IsOffline = () => false };

    /// <summary>A background check (no storage: Auto mode) finds, downloads and stages the update.</summary>
    private async Task StageAsync()
    {
        Publish();
        using var updates = Service();
        // The background check, with manual false, also downloads and stages the file here.
        await updates.CheckAsync(manual: false);
        Assert.Equal(UpdateState.Ready, updates.State);
    }

    private async Task AssertNotOfferedAgainAsync()
    {
        using var updates = Service();
        await updates.CheckAsync(manual: false);
        Assert.Equal((UpdateState.Failed, UpdateFailure.Skipped), (updates.State, updates.Failure));
    }

    [Fact]
    public async Task Check_stages_a_newer_signed_version_that_a_new_service_finds_again()
    {
        await StageAsync();
        // The staged file is named after the manifest's Url.
        Assert.Equal(_program, File.ReadAllBytes(Path.Combine(_staging, "SpeakLord-1.2.0.exe")));

        // Through pending.json: the new service takes the staged file without downloading it again.
        File.Delete(Path.Combine(_site, "SpeakLord-1.2.0.exe"));
        using var restarted = Service();
        // The file on the site is gone, so Ready can only come from the staged copy.
        await restarted.CheckAsync(manual: true);
        Assert.Equal((UpdateState.Ready, "1.2.0"), (restarted.State, restarted.Latest?.Version));
    }

    [Theory]
    [InlineData("0.9.0", 0L, false, UpdateState.UpToDate, UpdateFailure.None)]
    [InlineData("1.2.0", 0L, true, UpdateState.Failed, UpdateFailure.Check)]
    [InlineData("1.2.0", 1000L, false, UpdateState.Failed, UpdateFailure.Check)]
    [InlineData("1.2.0", 700L * 1024 * 1024, false, UpdateState.Failed, UpdateFailure.Check)]
    public async Task Check_refuses_older_versions_bad_signatures_and_implausible_sizes(
        string version, long size, bool badSignature, UpdateState state, UpdateFailure failure)
    {
        // An older version gives UpToDate; a bad signature or a size of 1000 bytes or 700 MiB
        // fails the check. None of the cases writes pending.json.
        Publish(version, size, badSignature: badSignature);
        using var updates = Service();
        await updates.CheckAsync(manual: true);
        Assert.Equal((state, failure), (updates.State, updates.Failure));
        Assert.False(File.Exists(Path.Combine(_staging, "pending.json")));
    }

    [Fact]
    public async Task Download_refuses_a_file_whose_hash_differs()
    {
        Publish(sha256: new string('0', 64));
        using var updates = Service();
        await updates.CheckAsync(manual: true);
        Assert.Equal((UpdateState.Failed, UpdateFailure.Download), (updates.State, updates.Failure));
        // A hash mismatch leaves nothing in staging, neither the download nor pending.json.
        Assert.Empty(Directory.GetFiles(_staging));
    }

    [Fact]
    public async Task Install_swaps_the_program_and_starts_it_after_update_and_RollBack_undoes_it()
    {
        await StageAsync();
        var started = new List<string>();
        // Records the arguments and reports success when the file exists, without starting
        // anything.
        bool Start(string path, string arguments) { started.Add(arguments); return File.Exists(path); }

        using (var key = PublicKey())
            Assert.True(UpdateService.InstallStaged(_exe, _staging, Installed, key, Start));
        Assert.Equal(_program, File.ReadAllBytes(_exe));
        Assert.Equal("alte Version", File.ReadAllText(_exe + ".old"));

        // The first start of the new version failed: the old one comes back and is told so.
        Assert.True(UpdateService.RollBack(_exe, _staging, "1.2.0", Start));
        // RollBack restores the .old file, keeps the new program as .failed, and starts the old
        // program with --update-failed and the failed version.
        Assert.Equal(["--after-update 1.0.0", "--update-failed 1.2.0"], started);
        Assert.Equal("alte Version", File.ReadAllText(_exe));
        Assert.Equal(_program, File.ReadAllBytes(_exe + ".failed"));
        // After a rollback, the same version is reported as Skipped instead of being staged again.
        await AssertNotOfferedAgainAsync();
    }

    [Fact]
    public async Task A_new_program_that_exits_at_once_is_put_back_and_not_offered_again()
    {
        await StageAsync();
        using (var key = PublicKey())
            Assert.False(UpdateService.InstallStaged(_exe, _staging, Installed, key, (path, arguments) =>
            {
                using var process = Process.Start("/bin/sh", $"\"{path}\" {arguments}");
                // The script exits at once with code 3, so StaysAlive returns false within the
                // four seconds and InstallStaged puts the old file back.
                return UpdateService.StaysAlive(process.WaitForExit, () => process.ExitCode, TimeSpan.FromSeconds(4));
            }));
        Assert.Equal("alte Version", File.ReadAllText(_exe));
        // The .old copy is moved back into place, so no .old file remains.
        Assert.False(File.Exists(_exe + ".old"));
        await AssertNotOfferedAgainAsync();
    }
}
