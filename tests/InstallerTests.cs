/*
 * The window's install job under Xvfb, with a stand-in Edge that cannot start: 安装 extracts the
 * package, shows the path and Edge's status line, and enables 已完成安装; 复制路径 copies the path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public sealed class InstallerTests
{
    /// <summary>
    /// Walks depth first, each parent before its children, so lookups by text reach nested
    /// controls.
    /// </summary>
    static IEnumerable<Control> All(Control parent) {
        return parent.Controls.Cast<Control>().SelectMany(control => new[] { control }.Concat(All(control)));
    }

    [Fact]
    public void InstallShowsPathAndStatusThenCopiesPath() {
        // XDG_DATA_HOME points the package into a fresh folder, and edge, an empty temp file, is
        // what the msedge.exe registration will name.
        string data = Path.Combine(Path.GetTempPath(), "installer-" + Guid.NewGuid().ToString("N")), edge = Path.GetTempFileName();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\msedge.exe")) {
            // The machine's own registration, such as stubs/start's, is put back afterwards.
            object earlier = key.GetValue(null);
            key.SetValue(null, edge);
            try {
                // Work posted to this thread's UI context runs while DoEvents pumps messages
                // below.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                using (var installer = new Installer()) {
                    installer.Show();
                    // The controls are gathered once, right after Show, so the path box and status
                    // label must already exist; the job only changes them.
                    var controls = All(installer).ToList();
                    Func<string, Button> button = text => controls.OfType<Button>().Single(found => found.Text == text);
                    button("安装").PerformClick();
                    // Polls every 20 ms for up to 30 s. 已完成安装 becoming enabled marks the end of
                    // the job.
                    for (var clock = Stopwatch.StartNew(); !button("已完成安装").Enabled && clock.ElapsedMilliseconds < 30000; Thread.Sleep(20)) Application.DoEvents();
                    string path = controls.OfType<TextBox>().Single().Text;
                    Assert.Equal(Path.Combine(data, "ralmetor", "ChaoxingCourseware", "extension"), path);
                    Assert.Contains(controls, control => control.Text == "Edge · 请打开 edge://extensions/，用上方路径加载扩展。");
                    // Checked again because the loop also stops at the 30 s limit.
                    Assert.True(button("已完成安装").Enabled);
                    button("复制路径").PerformClick();
                    Assert.Equal(path, Clipboard.GetText());
                }
            } finally {
                // An empty name also means the default value, and false keeps a missing value from
                // throwing.
                if (earlier == null) key.DeleteValue("", false); else key.SetValue(null, earlier);
            }
        }
    }
}
