using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

// The wizard's windows share one X connection, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the built programs as a user does: as processes, or the wizard's own form in this process,
/// driven through its buttons.
/// </summary>
internal static class Harness {
    internal static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;
    internal static readonly string Repository = Path.GetFullPath(Path.Combine(Output, "../../../../.."));

    internal static string Folder() {
        string path = Path.Combine(Path.GetTempPath(), "es2r-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(path); return path;
    }

    internal sealed class Result { public int Code; public string Out, Error; }

    internal static Result Run(string file, string arguments, string workingDirectory = null) {
        ProcessStartInfo start = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = workingDirectory ?? Output };
        using (Process process = Process.Start(start)) {
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return new Result { Code = process.ExitCode, Out = output, Error = error.Result };
        }
    }

    internal static Result Setup(params string[] args) {
        return Run("mono", Quote(Path.Combine(Output, "Setup.exe")) + " " + string.Join(" ", args.Select(Quote)));
    }

    internal static string Quote(string value) { return "\"" + value + "\""; }
}

/// <summary>
/// The Installer form, created through its private constructor and driven with its own buttons.
/// </summary>
internal sealed class Wizard : IDisposable {
    private static readonly Type Installer = Assembly.LoadFrom(Path.Combine(Harness.Output, "Setup.exe")).GetType("Installer");
    internal readonly Form Form = (Form)Activator.CreateInstance(Installer, true);

    internal Wizard() { Form.Show(); Pump(); }

    internal static void Pump() { for (int i = 0; i < 5; i++) { Application.DoEvents(); Thread.Sleep(10); } }

    internal bool Until(Func<bool> done, int seconds = 60) {
        for (DateTime end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Pump()) if (done()) return true;
        return false;
    }

    internal static IEnumerable<Control> All(Control parent) {
        foreach (Control child in parent.Controls) { yield return child; foreach (Control inner in All(child)) yield return inner; }
    }

    internal T Find<T>(Func<T, bool> match) where T : Control { return All(Form).OfType<T>().FirstOrDefault(match); }
    internal Button Button(string text) { return Find<Button>(b => b.Text == text); }
    internal void Click(string text) { Button button = Button(text); if (button == null) throw new InvalidOperationException("No button " + text + " on " + Heading); button.PerformClick(); Pump(); }
    internal string Heading { get { return Form.Controls[0].Text; } }
    internal string Status { get { return Form.Controls[2].Text; } }
    internal int Result { get { return (int)Installer.GetField("result", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Form); } }

    /// <summary>
    /// Clicks a link that opens a modal window, hands that window to inspect once it is shown, then
    /// closes it.
    /// </summary>
    internal void OpenModal(LinkLabel link, Action<Form> inspect) {
        Form[] before = Application.OpenForms.Cast<Form>().ToArray();
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
        Exception failure = null;
        timer.Tick += delegate {
            Form shown = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !before.Contains(f) && f.Visible);
            if (shown == null) return;
            timer.Stop();
            try { inspect(shown); } catch (Exception e) { failure = e; }
            shown.Close();
        };
        timer.Start();
        typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
        timer.Dispose(); Pump();
        if (failure != null) throw failure;
    }

    public void Dispose() { if (!Form.IsDisposed) Form.Dispose(); }
}
