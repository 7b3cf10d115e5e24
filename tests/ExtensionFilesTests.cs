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

    /// <summary>
    /// Installs a package that holds the manifest but not manager.js.
    /// </summary>
    void InstallBroken() {
        var stream = new MemoryStream();
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true)) archive.CreateEntry("extension/manifest.json");
        using (var broken = new ZipArchive(stream, ZipArchiveMode.Read)) ExtensionFiles.Install(root, broken);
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
        // The broken package stops the run after the leftover is handled, so what stands in
        // extension shows which copy was kept.
        Directory.CreateDirectory(Path.Combine(root, "extension.previous"));
        File.WriteAllText(Path.Combine(root, "extension.previous", "copy"), "previous");
        if (extensionThere) {
            Directory.CreateDirectory(Path.Combine(root, "extension"));
            File.WriteAllText(Path.Combine(root, "extension", "copy"), "current");
        }
        Assert.Throws<IOException>(() => InstallBroken());
        Assert.Equal(extensionThere ? "current" : "previous", File.ReadAllText(Path.Combine(root, "extension", "copy")));
        Assert.False(Directory.Exists(Path.Combine(root, "extension.previous")));
        Assert.True(File.Exists(Path.Combine(Install(), "manager.js")));
    }

    [Fact]
    public void BrokenPackageKeepsEarlierExtension() {
        Install();
        Assert.Throws<IOException>(() => InstallBroken());
        Assert.Empty(Directory.GetDirectories(root, "setup-*"));
        Assert.True(File.Exists(Path.Combine(root, "extension", "manager.js")));
    }

    [Fact]
    public void HeldLockRefusesSecondInstall() {
        Directory.CreateDirectory(root);
        using (File.Open(Path.Combine(root, "setup.lock"), FileMode.OpenOrCreate, FileAccess.Write, FileShare.None)) Assert.Throws<IOException>(() => Install());
    }
}
