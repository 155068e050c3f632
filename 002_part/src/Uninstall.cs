/*
 * Removes the installation in two stages. Started without --root, the installed copy checks that
 * it runs from its installation's own tool path, copies itself into the temp folder, checks the
 * copy's digest and starts it with --root and the installation folder, then exits. The temporary
 * copy checks that it sits directly in the temp folder and hashes the same as the installed tool,
 * waits until that tool can be opened exclusively, validates the root, asks (unless quiet) whether
 * to remove saved data too, and runs the removal under the setup lock. Exit code 0 means done or
 * handed over, 3 means cancelled and 2 means failed.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// The uninstaller that Removal.Register copies to the installation as ES2R-Uninstall.exe. A
/// running program cannot delete itself, so the installed copy starts a verified temporary copy
/// with the installation folder and exits; the temporary copy does the removal.
/// </summary>
internal static class Uninstall {
    [STAThread]
    private static int Main(string[] args) {
        // Any UI language other than French falls back to English.
        string lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "fr" ? "fr" : "en";
        Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo("en-US"); UiText.Select(lang);
        bool quiet = args.Contains("--quiet");
        string self = Path.GetFullPath(Application.ExecutablePath);
        // UTC time to the second plus eight hex digits of a new GUID, so two runs in the same
        // second still get separate log files.
        string log = Path.Combine(Path.GetTempPath(), "ES2R-Uninstall-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".log");
        Action<string> write = line => File.AppendAllText(log, DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture) + " " + line + Environment.NewLine);
        try {
            // An administrator token is refused before either stage does anything.
            if (new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
                throw new IOException("Run the uninstaller as the Windows user who installed the program.");
            // Whether --root is present tells the two stages apart. Its value is the next
            // argument, so a trailing --root with no value throws and ends with exit code 2.
            int at = Array.IndexOf(args, "--root");
            if (at < 0) {
                // The installed copy: it must run from its own installation, then hands over.
                string home = Removal.Root(Path.GetDirectoryName(self));
                // Compared case-insensitively, as Windows paths are.
                if (!string.Equals(self, Path.Combine(home, Removal.ToolName), StringComparison.OrdinalIgnoreCase))
                    throw new IOException("The copied uninstaller or its launch path could not be verified.");
                string copy = Path.Combine(Path.GetTempPath(), "ES2R-Uninstall-" + Guid.NewGuid().ToString("N") + ".exe");
                File.Copy(self, copy);
                // The copy must hash the same as the running executable it was copied from.
                if (Removal.Digest(copy) != Removal.Digest(self)) throw new IOException("The temporary uninstaller did not verify.");
                Process.Start(new ProcessStartInfo(copy, "--root " + Removal.Quote(home) + (quiet ? " --quiet" : "")) { UseShellExecute = false });
                return 0;
            }
            // The temporary copy: it must be identical to the installed uninstaller it replaces.
            string root = Removal.Root(args[at + 1]), helper = Path.Combine(root, Removal.ToolName), hash = Removal.Digest(self);
            // The temp path is trimmed of its trailing separator so that it compares equal to
            // GetDirectoryName's result, which has none.
            if (!string.Equals(Path.GetDirectoryName(self), Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)
                || !File.Exists(helper) || Removal.Digest(helper) != hash)
                throw new IOException("The copied uninstaller or its launch path could not be verified.");
            // The original can be opened for writing only once it has exited.
            for (int i = 0; ; i++) {
                // Up to 51 tries, 200 ms apart (about ten seconds), for the installed copy to exit
                // and release its file.
                try { using (File.Open(helper, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) break; }
                catch (IOException) { if (i == 50) throw new IOException("Close the original uninstaller and try again."); Thread.Sleep(200); }
            }
            Removal.Validate(root);
            // The quiet form always keeps saved data.
            bool purge = false;
            if (!quiet) {
                bool? choice = Choose(root);
                // Cancelling, or choosing removal of data and then declining the confirmation,
                // returns 3 before anything is removed.
                if (choice == null || (choice == true && !Removal.ConfirmPurge(null, root))) return 3;
                purge = choice.Value;
            }
            // The setup lock is released when Run returns or throws, and the failure then reaches
            // the catch below.
            using (Removal.SetupLock(root)) Removal.Run(root, hash, write, delegate { }, purge);
            if (!quiet) MessageBox.Show((purge ? UiText.T("The program and saved data were removed.") : UiText.T("The program was removed. Saved games and preferences remain in:\r\n") + Path.Combine(root, "Data")) + UiText.T("\r\n\r\nLog: ") + log, Removal.Label);
            return 0;
        } catch (Exception error) {
            try { write("FAILURE " + error); } catch (Exception) { }
            if (!quiet) MessageBox.Show(UiText.Detail(error.Message) + UiText.T("\r\n\r\nLog: ") + log, Removal.Label, MessageBoxButtons.OK, MessageBoxIcon.Error);
            // A cancellation thrown from inside the removal also maps to 3. Any other failure maps
            // to 2.
            return error is OperationCanceledException ? 3 : 2;
        }
    }

    /// <summary>
    /// Asks whether to keep the saved data. Null means cancelled, true means remove it too.
    /// </summary>
    private static bool? Choose(string root) {
        // Closing the dialog from its title bar also yields Cancel, and so null.
        using (Form form = new Form { Text = Removal.Label, Width = 650, Height = 260, Font = new Font("Segoe UI", 10.0F),
            StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false }) {
            Label message = new Label { Left = 22, Top = 17, Width = 595, Height = 80,
                Text = UiText.T("Uninstall from:\r\n") + root + UiText.T("\r\nChoose whether to keep the saved data.") };
            RadioButton keep = new RadioButton { Left = 22, Top = 100, Width = 595, Checked = true, Text = UiText.T("Remove program and keep saved data") };
            RadioButton purge = new RadioButton { Left = 22, Top = 128, Width = 595, Text = UiText.T("Remove program and saved data") };
            Button cancel = new Button { Left = 284, Top = 168, Width = 105, Height = 34, Text = UiText.T("Cancel"), DialogResult = DialogResult.Cancel };
            Button proceed = new Button { Left = 399, Top = 168, Width = 216, Height = 34, Text = UiText.T("Continue Uninstall"), DialogResult = DialogResult.OK };
            form.Controls.AddRange(new Control[] { message, keep, purge, cancel, proceed });
            form.AcceptButton = proceed; form.CancelButton = cancel;
            if (form.ShowDialog() != DialogResult.OK) return null;
            // Keep starts checked, so the result is true only when the user picked the purge
            // option.
            return purge.Checked;
        }
    }
}
