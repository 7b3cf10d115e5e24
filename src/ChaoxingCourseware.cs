/*
 * Runs either as a package check or as a Windows Forms setup wizard. With the single argument
 * --verify-package, Main opens the embedded extension.zip resource and returns 0 only when both
 * the manifest and manager script entries exist, otherwise 1. Otherwise the Installer form
 * extracts that same archive through ExtensionFiles.Install into a per-user LocalApplicationData
 * folder, then hands each checked browser to BrowserGuide on a worker thread and turns each
 * outcome into a status line. The installation field is the cancellation handle shared between
 * Prepare and OnFormClosing, and Finish can start a hidden PowerShell script that deletes the
 * executable after this process exits.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // Any other argument list, including an empty one or the flag plus extra arguments, falls
        // through to the UI.
        if (args.Length == 1 && args[0] == "--verify-package")
        {
            using (var archive = ReadPackage())
            {
                return archive.GetEntry("extension/manifest.json") != null && archive.GetEntry("extension/manager.js") != null ? 0 : 1;
            }
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Installer());
        return 0;
    }

    /// <summary>
    /// The caller owns the returned archive and must dispose it; disposing a ZipArchive opened this
    /// way also closes the resource stream.
    /// </summary>
    internal static ZipArchive ReadPackage()
    {
        var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("extension.zip");
        return new ZipArchive(stream, ZipArchiveMode.Read);
    }
}

sealed class Installer : Form
{
    /// <summary>
    /// Non-null only while Prepare is running, so OnFormClosing has something to cancel only during
    /// an installation.
    /// </summary>
    CancellationTokenSource installation;
    readonly CheckBox edge = new CheckBox { Text = "Microsoft Edge", AutoSize = true };
    readonly CheckBox chrome = new CheckBox { Text = "Google Chrome", AutoSize = true };
    readonly CheckBox cleanup = new CheckBox { Text = "完成后删除这个安装器", AutoSize = true };
    readonly Button prepare = new Button { Text = "安装", AutoSize = true };
    readonly Button finish = new Button { Text = "已完成安装", AutoSize = true, Enabled = false };
    readonly Button copy = new Button { Text = "复制路径", AutoSize = true, Enabled = false };
    readonly TextBox installPath = new TextBox { ReadOnly = true, Dock = DockStyle.Fill };
    readonly Label status = new Label { AutoSize = true, MaximumSize = new Size(530, 0) };
    /// <summary>
    /// Resolved once when the form is built; null means the browser was not found, and its checkbox
    /// then stays disabled for the life of the form.
    /// </summary>
    readonly string edgeExe = FindBrowser("msedge.exe", @"Microsoft\Edge\Application");
    readonly string chromeExe = FindBrowser("chrome.exe", @"Google\Chrome\Application");

    internal Installer() {
        Text = "超星课件下载 · 安装助手";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(580, 405);
        MinimumSize = new Size(480, 440);
        AutoScaleMode = AutoScaleMode.Font;
        Font = new Font("Microsoft YaHei UI", 10);
        BackColor = Color.White;
        ForeColor = Color.FromArgb(31, 43, 62);

        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, AutoScroll = true };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Controls.Add(panel);
        Add(panel, new Label { Text = "超星课件下载", AutoSize = true, Font = new Font(Font.FontFamily, 20, FontStyle.Bold) });
        var repository = new LinkLabel { Text = "GitHub / @ralmetor", AutoSize = true };
        repository.LinkClicked += delegate { Process.Start("https://github.com/ralmetor/chaoxing-pdfdownloader-courseware"); };
        Add(panel, repository);
        Add(panel, new Label { Text = "勾选浏览器后点击「安装」。首次使用时，按提示在浏览器中开启开发人员模式，助手会自动继续。", AutoSize = true, MaximumSize = new Size(530, 0) });
        edge.Enabled = edgeExe != null;
        chrome.Enabled = chromeExe != null;
        // Edge is preselected when found, and Chrome only when Edge is missing, so by default one
        // browser is guided: with both found, Edge is checked and Chrome is not.
        edge.Checked = edge.Enabled;
        chrome.Checked = !edge.Enabled && chrome.Enabled;
        if (!edge.Enabled) edge.Text += "（未找到）";
        if (!chrome.Enabled) chrome.Text += "（未找到）";
        Add(panel, Row(edge, chrome));
        Add(panel, cleanup);
        var path = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Top };
        path.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        path.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        path.Controls.Add(installPath);
        path.Controls.Add(copy);
        Add(panel, path);
        prepare.BackColor = Color.FromArgb(31, 88, 180);
        prepare.ForeColor = Color.White;
        prepare.FlatStyle = FlatStyle.Flat;
        // Install is clickable only while at least one browser is checked; the two CheckedChanged
        // handlers below keep this rule in force.
        prepare.Enabled = edge.Checked || chrome.Checked;
        Add(panel, Row(prepare, finish));
        status.Text = "文件随安装器提供，解压到当前用户的应用数据文件夹，无需管理员权限。";
        Add(panel, status);
        edge.CheckedChanged += delegate { prepare.Enabled = edge.Checked || chrome.Checked; };
        chrome.CheckedChanged += delegate { prepare.Enabled = edge.Checked || chrome.Checked; };
        prepare.Click += delegate { Prepare(); };
        copy.Click += delegate { CopyPath(); };
        finish.Click += delegate { Finish(); };
    }

    static FlowLayoutPanel Row(params Control[] controls) {
        var panel = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top };
        panel.Controls.AddRange(controls);
        return panel;
    }

    static void Add(TableLayoutPanel panel, Control control) {
        control.Margin = new Padding(0, 0, 0, 10);
        panel.Controls.Add(control);
    }

    /// <summary>
    /// Tries the default value of the App Paths key under the current user, then the machine hive,
    /// and only then fixed folders under Program Files, Program Files (x86) and local app data; the
    /// first path that exists on disk wins. A missing key or a non-string value gives null, which
    /// File.Exists rejects.
    /// </summary>
    static string FindBrowser(string exe, string folder) {
        foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine }) {
            using (var key = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\" + exe)) {
                var path = key == null ? null : key.GetValue(null) as string;
                if (File.Exists(path)) return path;
            }
        }
        foreach (var root in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.LocalApplicationData }) {
            var path = Path.Combine(Environment.GetFolderPath(root), folder, exe);
            if (File.Exists(path)) return path;
        }
        return null;
    }

    /// <summary>
    /// Declared async void so it can be wired straight to the click handler; because nothing can be
    /// awaited by a caller, every exception is handled inside.
    /// </summary>
    async void Prepare() {
        // The choices are read before the checkboxes are disabled, so the selection made at click
        // time is the one used after each await.
        bool useEdge = edge.Checked, useChrome = chrome.Checked;
        var cancellation = new CancellationTokenSource();
        // The local reference is the one disposed in finally, because the field is cleared there.
        installation = cancellation;
        prepare.Enabled = edge.Enabled = chrome.Enabled = finish.Enabled = false;
        cleanup.Enabled = false;
        try {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ralmetor", "ChaoxingCourseware");
            string copied;
            // Extraction finishes before any browser opens; the path it returns is what is shown,
            // copied and passed to each browser.
            using (var archive = Program.ReadPackage()) copied = ExtensionFiles.Install(folder, archive);
            installPath.Text = copied;
            copy.Enabled = true;

            status.Text = "正在打开浏览器扩展页…";
            var summaries = new List<string>();
            // Starts true and is ANDed with each browser's outcome, so a single outcome other than
            // Installed keeps the window open instead of finishing.
            bool installed = true;
            if (useEdge) {
                var result = await GuideBrowser("Edge", edgeExe, "edge://extensions/", copied, cancellation.Token);
                summaries.Add("Edge · " + Describe(result, "edge://extensions/"));
                installed &= result == BrowserGuide.Result.Installed;
            }
            if (useChrome) {
                // Stops before the Chrome step when closing the form cancelled during the Edge
                // step.
                cancellation.Token.ThrowIfCancellationRequested();
                status.Text = "正在打开 Chrome 扩展页…";
                var result = await GuideBrowser("Chrome", chromeExe, "chrome://extensions/", copied, cancellation.Token);
                summaries.Add("Chrome · " + Describe(result, "chrome://extensions/"));
                installed &= result == BrowserGuide.Result.Installed;
            }
            status.Text = string.Join(Environment.NewLine, summaries);
            if (installed) {
                MessageBox.Show(status.Text, "安装成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Finish();
            } else {
                // The guide callback may have hidden the form, so it is shown again for the user
                // to read the summary.
                Show();
                Activate();
            }
        } catch (OperationCanceledException) {
        } catch (Exception error) {
            // Closing disposes the form while an await is pending, so the error is only reported
            // on a live form.
            if (!IsDisposed) {
                status.Text = "安装失败。 " + error.Message;
                Show();
            }
        } finally {
            installation = null;
            cancellation.Dispose();
            // Finish becomes available once a path has been filled, so it still works after a
            // browser step failed.
            if (!IsDisposed) {
                edge.Enabled = edgeExe != null;
                chrome.Enabled = chromeExe != null;
                prepare.Enabled = edge.Checked || chrome.Checked;
                finish.Enabled = installPath.Text.Length != 0;
                cleanup.Enabled = true;
            }
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e) {
        base.OnFormClosing(e);
        // Cancels only when no handler vetoed the close, so a vetoed close leaves the installation
        // running.
        if (!e.Cancel && installation != null) installation.Cancel();
    }

    /// <summary>
    /// The Progress objects are created here on the UI thread so their callbacks run back on it
    /// while BrowserGuide works on a thread-pool thread.
    /// </summary>
    Task<BrowserGuide.Result> GuideBrowser(string name, string exe, string page, string folder, CancellationToken cancellation) {
        var start = BrowserGuide.NewWindow(exe, page);
        IProgress<bool> guide = new Progress<bool>(delegate(bool waiting) {
            if (IsDisposed || cancellation.IsCancellationRequested) return;
            // A false report hides the form; a true report shows the developer mode instructions,
            // and the 90 seconds they promise matches the 90000 ms passed below.
            if (!waiting) { Hide(); return; }
            string where = name == "Edge" ? "扩展页左侧（窄窗口先展开「扩展」菜单）" : "扩展页右上角";
            status.Text = "请切到 " + name + "，在" + where + "开启「开发人员模式」。" + Environment.NewLine + "开启后自动继续，最多等待 90 秒。";
            Show();
        });
        IProgress<string> openPage = new Progress<string>(delegate(string address) {
            if (IsDisposed || cancellation.IsCancellationRequested) return;
            status.Text = "请切到刚打开的 " + name + " 窗口，在地址栏输入 " + address + "。" + Environment.NewLine + "扩展页打开后会自动继续，最多等待 90 秒。";
            Show();
        });
        return Task.Run(() => {
            try {
                // The chained Open and Install calls run entirely off the UI thread; the final
                // delegate asks the user to type the extensions page address.
                return BrowserGuide.Open(start, page, folder, guide.Report, cancellation, 90000, delegate { openPage.Report(page); }).Install(page, folder, cancellation);
            } catch (OperationCanceledException) {
                // Cancellation is rethrown so Prepare's catch ends quietly; any other failure
                // becomes Unverified, so the remaining browser is still tried.
                throw;
            } catch (Exception) {
                return BrowserGuide.Result.Unverified;
            }
        });
    }

    void CopyPath() {
        // Clipboard access can throw while another process holds it; the read-only path box
        // remains for manual copying.
        try { Clipboard.SetText(installPath.Text); } catch { status.Text = "剪贴板正忙，请手动复制路径框里的内容。"; }
    }

    /// <summary>
    /// Maps each outcome to the text shown after the browser name; any value not listed falls to
    /// the default instruction for loading the extension by hand.
    /// </summary>
    static string Describe(BrowserGuide.Result result, string page) {
        switch (result) {
            case BrowserGuide.Result.Installed: return "安装成功";
            case BrowserGuide.Result.Unverified: return "未能核对安装结果，请在 " + page + " 查看扩展和浏览器提示。";
            case BrowserGuide.Result.DeveloperModeTimedOut: return "等待开发人员模式超时。请在 " + page + " 开启后重试；若开关不可用，请查看浏览器的管理提示。";
            case BrowserGuide.Result.PickerOpen: return "请将上方路径粘贴到文件夹窗口的地址栏，回车后选择文件夹。";
            case BrowserGuide.Result.OpenFailed: return "请打开 " + page + "，用上方路径加载扩展。";
            case BrowserGuide.Result.WindowUnavailable: return "未找到新浏览器窗口。请先打开浏览器并处理首次启动或选用户的提示，再重试。";
            case BrowserGuide.Result.PageUnavailable: return "浏览器已打开，但未能进入扩展页。请在地址栏打开 " + page + "，用上方路径手动加载。";
            default: return "在 " + page + " 打开开发人员模式，点「加载解压缩的扩展」，再粘贴上方路径。";
        }
    }

    void Finish() {
        if (cleanup.Checked) {
            // When the cleanup script cannot be started, the form stays open showing the error and
            // Close is skipped.
            try { ScheduleCleanup(); } catch (Exception error) { status.Text = "安装器未能自动删除，可手动删除。 " + error.Message; Show(); Activate(); return; }
        }
        Close();
    }

    /// <summary>
    /// Hashes the running executable now so the script deletes the file only if it is still
    /// byte-for-byte the same when the script runs.
    /// </summary>
    static void ScheduleCleanup() {
        string installer = Application.ExecutablePath, hash;
        using (var file = File.OpenRead(installer)) using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "");
        // Doubling single quotes makes a PowerShell single-quoted literal, so C:\a'b.exe becomes
        // 'C:\a''b.exe'.
        string literal = "'" + installer.Replace("'", "''") + "'";
        string wait;
        using (var installerProcess = Process.GetCurrentProcess()) {
            // Waits up to 20 seconds only when the process found by this id has the same start
            // time, so a reused id is not waited on; if no process has the id, the installer has
            // already exited.
            wait = "try { $p=[Diagnostics.Process]::GetProcessById(" + installerProcess.Id + ") } catch [ArgumentException] { $p=$null }\nif ($p) { try { if ($p.StartTime.ToFileTimeUtc() -eq " + installerProcess.StartTime.ToFileTimeUtc() + " -and -not $p.WaitForExit(20000)) { throw '等待安装器退出超时。' } } finally { $p.Dispose() } }\n";
        }
        // Any error, including the wait timeout, ends in a message box and exit code 1 rather than
        // failing silently.
        string script = "$ErrorActionPreference='Stop'\ntry {\n" + wait + "$installer=" + literal + "\nif ([IO.File]::Exists($installer)) {\n  $file=[IO.File]::OpenRead($installer); $sha=[Security.Cryptography.SHA256]::Create()\n  try { $hash=[BitConverter]::ToString($sha.ComputeHash($file)).Replace('-','') } finally { $file.Dispose(); $sha.Dispose() }\n  if ($hash -eq '" + hash + "') { [IO.File]::Delete($installer) }\n}\n} catch {\n  [void][Reflection.Assembly]::LoadWithPartialName('System.Windows.Forms')\n  [void][Windows.Forms.MessageBox]::Show('未能自动删除安装器，可手动删除。','超星课件下载')\n  exit 1\n}";
        // EncodedCommand takes Base64 of UTF-16LE text, which Encoding.Unicode supplies, so the
        // script needs no quoting on the command line.
        string encoded = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script));
        string shell = Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe");
        var start = new ProcessStartInfo(shell, "-NoProfile -NonInteractive -EncodedCommand " + encoded) {
            UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden
        };
        // The process handle is released at once; the script keeps running after this installer
        // closes.
        using (Process.Start(start)) { }
    }
}
