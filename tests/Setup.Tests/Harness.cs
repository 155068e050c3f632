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
        // Open to the standard user that stubs/windows.sh runs the programs as.
        Directory.CreateDirectory(path); Run("chmod", "777 " + Quote(path)); return path;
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

    /// <summary>
    /// Runs a program under the Windows stand-in (stubs/windows.sh): Setup.exe by default.
    /// </summary>
    internal static Result Windows(params string[] args) {
        return Run("bash", Quote(Path.Combine(Repository, "stubs", "windows.sh")) + " " + string.Join(" ", args.Select(Quote)));
    }

    /// <summary>
    /// Runs a scenario of this assembly (Class.Method, see Driver) under the Windows stand-in, where
    /// Setup's own checks pass, and fails with its output if the scenario fails.
    /// </summary>
    internal static void Scenario(string name, params string[] args) {
        Result result = Windows(new[] { "--program", Path.Combine(Output, "Setup.Tests.exe"), name }.Concat(args).ToArray());
        Xunit.Assert.True(result.Code == 0, result.Out + result.Error);
    }

    /// <summary>
    /// The agreement's consent token, as --show-license prints it on its last line.
    /// </summary>
    internal static string Token(string lang) { return Setup("--show-license", lang).Out.TrimEnd('\n').Split('\n').Last(); }

    internal static string Hex(byte[] bytes) { using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }

    /// <summary>
    /// Installs into folder/Game from a game.iso there, through the Windows stand-in; the run stops
    /// at the shortcut step, after the worker has laid the installation down.
    /// </summary>
    internal static Result Install(string folder) {
        File.WriteAllText(Path.Combine(folder, "game.iso"), "iso");
        return Windows("install", Path.Combine(folder, "Game"), Path.Combine(folder, "game.iso"), "auto", "--accept-license", Token("fr"));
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
    /// Runs an action that opens modal windows, and hands each window to the next handler once it
    /// shows. A handler closes its window, or clicks the button that does.
    /// </summary>
    internal static void Modal(Action open, params Action<Form>[] handlers) {
        HashSet<Form> seen = new HashSet<Form>(Application.OpenForms.Cast<Form>());
        int next = 0; Exception failure = null;
        using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 }) {
            timer.Tick += delegate {
                Form shown = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !seen.Contains(f) && f.Visible);
                if (shown == null || next == handlers.Length) return;
                seen.Add(shown);
                try { handlers[next++](shown); } catch (Exception e) { failure = failure ?? e; shown.Close(); }
            };
            timer.Start(); open(); timer.Stop();
        }
        Pump();
        if (failure != null) throw failure;
        if (next != handlers.Length) throw new InvalidOperationException("A window did not open.");
    }

    /// <summary>
    /// Chooses a folder in an open folder dialog (Mono's own window) and confirms it.
    /// </summary>
    internal static void ChooseFolder(Form browser, string path) {
        Control tree = All(browser).Single(c => c.GetType().Name == "FolderBrowserTreeView");
        // Browsing from the computer's root reaches any folder, as a user would.
        tree.GetType().GetProperty("RootFolder").SetValue(tree, Environment.SpecialFolder.MyComputer);
        tree.GetType().GetProperty("SelectedPath").SetValue(tree, path);
        ((FolderBrowserDialog)tree.GetType().GetField("parentDialog", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(tree)).SelectedPath = path;
        All(browser).OfType<Button>().Single(b => b.Text == "OK").PerformClick();
    }

    /// <summary>
    /// Types a full path as the file name in an open save dialog (Mono's own window) and saves.
    /// </summary>
    internal static void SaveAs(Form dialog, string path) {
        All(dialog).OfType<ComboBox>().Single(c => c.Text.StartsWith("EULA.")).Text = path;
        All(dialog).OfType<Button>().Single(b => b.Text == "Save").PerformClick();
    }

    internal static void Follow(LinkLabel link) {
        typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
    }

    public void Dispose() { if (!Form.IsDisposed) Form.Dispose(); }
}
