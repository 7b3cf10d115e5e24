/*
 * The package check through Program's entry point, and ExtensionFiles.Install on the embedded
 * package: a fresh install, a leftover backup from a broken run, a broken package and a held lock.
 */
using System;
using System.IO;
using System.IO.Compression;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class ExtensionFilesTests
{
    readonly string root = Path.Combine(Path.GetTempPath(), "extension-files-" + Guid.NewGuid().ToString("N"));

    string Install() {
        using (var package = Program.ReadPackage()) return ExtensionFiles.Install(root, package);
    }

    [Fact]
    public void VerifyPackageFindsBothEntries() {
        Assert.Equal(0, typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "--verify-package" } }));
    }

    [Fact]
    public void InstallsIntoEmptyRoot() {
        string installed = Install();
        Assert.Equal(Path.Combine(root, "extension"), installed);
        Assert.True(File.Exists(Path.Combine(installed, "manifest.json")) && File.Exists(Path.Combine(installed, "manager.js")));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void LeftoverBackupIsRestoredOrDropped(bool extensionThere) {
        Directory.CreateDirectory(Path.Combine(root, "extension.previous"));
        if (extensionThere) Directory.CreateDirectory(Path.Combine(root, "extension"));
        string installed = Install();
        Assert.True(File.Exists(Path.Combine(installed, "manager.js")));
        Assert.False(Directory.Exists(Path.Combine(root, "extension.previous")));
    }

    [Fact]
    public void BrokenPackageKeepsEarlierExtension() {
        Install();
        var stream = new MemoryStream();
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true)) archive.CreateEntry("extension/manifest.json");
        using (var broken = new ZipArchive(stream, ZipArchiveMode.Read)) Assert.Throws<IOException>(() => ExtensionFiles.Install(root, broken));
        Assert.Empty(Directory.GetDirectories(root, "setup-*"));
        Assert.True(File.Exists(Path.Combine(root, "extension", "manager.js")));
    }

    [Fact]
    public void HeldLockRefusesSecondInstall() {
        Directory.CreateDirectory(root);
        using (File.Open(Path.Combine(root, "setup.lock"), FileMode.OpenOrCreate, FileAccess.Write, FileShare.None)) Assert.Throws<IOException>(() => Install());
    }
}
