/*
 * Guides one Chromium-based browser through loading the unpacked extension with Windows UI
 * Automation. Open starts a new window on the extensions page, steps the user through typing the
 * address and switching developer mode on, and returns an instance that carries that window, or the
 * failed result. Install then presses the load-unpacked button, types the folder into the folder
 * picker and waits for the page to list where the extension was loaded from. Every wait polls and
 * throws OperationCanceledException once the installer cancels.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Automation;

sealed class BrowserGuide
{
    internal enum Result { Installed, Unverified, DeveloperModeTimedOut, PickerOpen, OpenFailed, WindowUnavailable, PageUnavailable }

    /// <summary>
    /// The load-unpacked button's name in Edge, in Chrome and in either browser's English UI.
    /// </summary>
    static readonly string[] LoadButtonNames = { "加载解压缩的扩展", "加载已解压的扩展程序", "Load unpacked" };
    const int Poll = 250;
    /// <summary>
    /// The picker follows the button press, and the page's list the picker, within moments, so
    /// neither needs the user's timeout.
    /// </summary>
    const int ShortWait = 5000;

    /// <summary>
    /// Null when Open failed; failed then holds the result that Install hands back as it is.
    /// </summary>
    readonly AutomationElement window;
    readonly Result failed;

    BrowserGuide(AutomationElement window, Result failed) {
        this.window = window;
        this.failed = failed;
    }

    internal static ProcessStartInfo NewWindow(string exe, string page) {
        return new ProcessStartInfo(exe, "--new-window " + page) { UseShellExecute = false };
    }

    /// <summary>
    /// guide(false) hands the screen to the browser; guide(true) asks the installer to show the
    /// developer mode instructions while the load-unpacked button is missing.
    /// </summary>
    internal static BrowserGuide Open(ProcessStartInfo start, string page, string folder, Action<bool> guide, CancellationToken cancellation, int timeout, Action askForPage) {
        // A running browser hands the request to its own process and opens the window there, so
        // the new window is the one missing from this list, not one owned by the started process.
        var before = Windows();
        try { using (Process.Start(start)) { } } catch (Win32Exception) { return new BrowserGuide(null, Result.OpenFailed); }
        var window = Wait(() => Windows().FirstOrDefault(opened => !before.Contains(opened)), timeout, cancellation);
        if (window == null) return new BrowserGuide(null, Result.WindowUnavailable);
        guide(false);
        if (!OnPage(window, page)) {
            askForPage();
            if (Wait(() => OnPage(window, page) ? window : null, timeout, cancellation) == null) return new BrowserGuide(null, Result.PageUnavailable);
        }
        if (LoadButton(window) == null) {
            // The page offers the button only once developer mode is on.
            guide(true);
            if (Wait(() => LoadButton(window), timeout, cancellation) == null) return new BrowserGuide(null, Result.DeveloperModeTimedOut);
            guide(false);
        }
        return new BrowserGuide(window, Result.Installed);
    }

    internal Result Install(string page, string folder, CancellationToken cancellation) {
        if (window == null) return failed;
        Invoke(LoadButton(window));
        var picker = Wait(() => window.FindFirst(TreeScope.Children, WindowOfClass("#32770")), ShortWait, cancellation);
        if (picker == null) return Result.OpenFailed;
        // The picker is left open on any refusal, so the user can paste the path shown above it.
        object edit = Pattern(picker, "1152", ValuePattern.Pattern), confirm = Pattern(picker, "1", InvokePattern.Pattern);
        if (edit == null || confirm == null) return Result.PickerOpen;
        try {
            ((ValuePattern)edit).SetValue(folder);
            ((InvokePattern)confirm).Invoke();
        } catch (InvalidOperationException) {
            return Result.PickerOpen;
        }
        // The page lists the folder an unpacked extension was loaded from.
        var listed = Wait(() => window.FindAll(TreeScope.Descendants, Condition.TrueCondition).Cast<AutomationElement>().FirstOrDefault(element => element.Current.Name.Contains(folder)), ShortWait, cancellation);
        return listed == null ? Result.Unverified : Result.Installed;
    }

    static List<AutomationElement> Windows() {
        return AutomationElement.RootElement.FindAll(TreeScope.Children, WindowOfClass("Chrome_WidgetWin_1")).Cast<AutomationElement>().ToList();
    }

    static Condition WindowOfClass(string className) {
        return new AndCondition(new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Window), new PropertyCondition(AutomationElement.ClassNameProperty, className));
    }

    /// <summary>
    /// The address bar is the window's first Edit with a value; a trailing slash and case are
    /// ignored, as the browser may show the address either way.
    /// </summary>
    static bool OnPage(AutomationElement window, string page) {
        foreach (AutomationElement edit in window.FindAll(TreeScope.Descendants, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit))) {
            object value;
            if (edit.TryGetCurrentPattern(ValuePattern.Pattern, out value)) return string.Equals(((ValuePattern)value).Current.Value.TrimEnd('/'), page.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    static AutomationElement LoadButton(AutomationElement window) {
        return window.FindAll(TreeScope.Descendants, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button)).Cast<AutomationElement>().FirstOrDefault(button => LoadButtonNames.Contains(button.Current.Name));
    }

    static void Invoke(AutomationElement element) {
        object invoke;
        if (element != null && element.TryGetCurrentPattern(InvokePattern.Pattern, out invoke)) ((InvokePattern)invoke).Invoke();
    }

    /// <summary>
    /// The pattern of the picker's control with this AutomationId, or null when the control or the
    /// pattern is missing.
    /// </summary>
    static object Pattern(AutomationElement picker, string id, AutomationPattern pattern) {
        var element = picker.FindFirst(TreeScope.Descendants, new PropertyCondition(AutomationElement.AutomationIdProperty, id));
        object found;
        return element != null && element.TryGetCurrentPattern(pattern, out found) ? found : null;
    }

    /// <summary>
    /// Polls find until it gives an element or timeout milliseconds pass; null means it timed out.
    /// </summary>
    static T Wait<T>(Func<T> find, int timeout, CancellationToken cancellation) where T : class {
        var clock = Stopwatch.StartNew();
        while (true) {
            cancellation.ThrowIfCancellationRequested();
            var found = find();
            if (found != null || clock.ElapsedMilliseconds >= timeout) return found;
            cancellation.WaitHandle.WaitOne(Poll);
        }
    }
}
