/*
 * BrowserGuide against the stand-in UI Automation and stubs/browser, each test on a desktop folder
 * of its own, with short timeouts: one test for each result and one for a cancelled wait.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

public sealed class BrowserGuideTests
{
    const string Page = "edge://extensions/";
    /// <summary>
    /// Four levels up from the test output folder is the folder that holds stubs/browser.
    /// </summary>
    static readonly string Browser = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/browser"));
    /// <summary>
    /// Each test gets a fresh folder, and the constructor points UIA_DESKTOP at it, so one test's
    /// windows and loaded list never show up in another.
    /// </summary>
    readonly string desktop = Path.Combine(Path.GetTempPath(), "uia-desktop-" + Guid.NewGuid().ToString("N"));
    readonly string folder = Path.Combine(Path.GetTempPath(), "extension-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Each guide argument in call order. Without the developer-mode file, Open passes false, then
    /// true, and then times out.
    /// </summary>
    readonly List<bool> guided = new List<bool>();
    bool askedForPage;

    public BrowserGuideTests() {
        Environment.SetEnvironmentVariable("UIA_DESKTOP", desktop);
        Directory.CreateDirectory(desktop);
        Directory.CreateDirectory(folder);
    }

    /// <summary>
    /// Open's failure passes through Install unchanged, so this one call yields every result. The
    /// timeout bounds only Open's waits, because Install's waits use ShortWait.
    /// </summary>
    BrowserGuide.Result Guide(string exe = null, string opened = Page, CancellationToken cancellation = default(CancellationToken), int timeout = 1500) {
        return BrowserGuide.Open(BrowserGuide.NewWindow(exe ?? Browser, opened), Page, folder, guided.Add, cancellation, timeout, delegate { askedForPage = true; }).Install(Page, folder, cancellation);
    }

    [Fact]
    public void InstalledOnceDeveloperModeIsOn() {
        // With developer-mode present, the load button shows at once, so guide(true) never comes.
        File.WriteAllText(Path.Combine(desktop, "developer-mode"), "");
        File.WriteAllText(Path.Combine(folder, "manifest.json"), "{}");
        Assert.Equal(BrowserGuide.Result.Installed, Guide());
        Assert.Equal(new[] { folder }, File.ReadAllLines(Path.Combine(desktop, "loaded")));
        Assert.Equal(new[] { false }, guided);
    }

    [Fact]
    public void DeveloperModeTimesOutAfterGuiding() {
        Assert.Equal(BrowserGuide.Result.DeveloperModeTimedOut, Guide());
        Assert.Equal(new[] { false, true }, guided);
    }

    [Fact]
    public void WindowOnAnotherAddressAsksForPage() {
        // about:blank never matches Page, so Open asks for the page and waits out the timeout.
        Assert.Equal(BrowserGuide.Result.PageUnavailable, Guide(opened: "about:blank"));
        Assert.True(askedForPage);
    }

    [Fact]
    public void ProgramWithoutWindow() {
        Assert.Equal(BrowserGuide.Result.WindowUnavailable, Guide("/bin/true"));
    }

    [Fact]
    public void MissingBrowserFailsToOpen() {
        Assert.Equal(BrowserGuide.Result.OpenFailed, Guide(Path.Combine(desktop, "missing")));
    }

    [Fact]
    public void FolderWithoutManifestIsUnverified() {
        File.WriteAllText(Path.Combine(desktop, "developer-mode"), "");
        // Without manifest.json, Confirm closes the picker but lists nothing, so the listing wait
        // runs out.
        Assert.Equal(BrowserGuide.Result.Unverified, Guide());
    }

    [Fact]
    public void CancelledWaitThrows() {
        // Cancelling after 300 ms, well inside the 60000 ms timeout, shows that the throw comes
        // from Wait's token check and not from a timeout.
        using (var cancellation = new CancellationTokenSource(300)) Assert.Throws<OperationCanceledException>(() => Guide(cancellation: cancellation.Token, timeout: 60000));
    }
}
