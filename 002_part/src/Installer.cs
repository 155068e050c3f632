/*
 * A Windows Forms setup wizard collects a language, license consent, a game source, a destination
 * and options, then hands the chosen operation to the nested SetupRun class. SetupRun writes a
 * timestamped log in the temp folder. It extracts an embedded zip payload to a scratch folder,
 * checks the listed files against an embedded hash list, and runs the bundled Python worker with
 * the arguments, streaming its output lines back. Lines starting with "STEP " or "WORK " drive the
 * status label and progress bar; other lines only reach the details box and the log. Main sends
 * any command-line arguments to the same runner and skips the form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Every page reuses one set of controls. Each page method calls Page to clear body and actions,
/// then adds its own controls and buttons. The fields below carry the user's choices from page to
/// page, and Begin resets them.
/// </summary>
internal sealed class Installer : Form {
    private const string Product = "EarthSiege II: Resurrection — Original Experience";
    private const string LinkName = "EarthSiege II Resurrection - Original Experience.lnk";

    /// <summary>
    /// Null means no campaign import. When set, install passes it to the worker after
    /// --import-data.
    /// </summary>
    private string importData;
    /// <summary>
    /// These hold either "auto" or a rooted path to a local wheel chosen on the offline page.
    /// Install always passes both to the worker.
    /// </summary>
    private string unicornWheel;
    private string fridaWheel;
    /// <summary>
    /// One of "install", "repair" or "uninstall", set by Begin. The shared location and confirm
    /// pages read it to choose their text, buttons and next page.
    /// </summary>
    private string operation;
    private string destination;
    private string source;
    /// <summary>
    /// Text from the most recent "STEP " line. It prefixes percentage and failure messages, and
    /// Page clears it.
    /// </summary>
    private string step;
    /// <summary>
    /// busy is true only while Work awaits the runner. During that time, closing the form becomes a
    /// cancel request.
    /// </summary>
    private bool busy, cancellationRequested, desktopSelected, startMenuSelected, purgeSelected;
    /// <summary>
    /// Set to the LicenseTerms token only when the box is ticked and Continue is pressed. The
    /// language, license, back and decline paths reset it to null, and Work passes it to Execute as
    /// the consent.
    /// </summary>
    private string acceptedAgreement;
    /// <summary>
    /// True only when the English agreement was accepted. Execute requires it whenever the consent
    /// starts with "en:".
    /// </summary>
    private bool englishElected;
    /// <summary>
    /// The language chosen on the language page. LicensePage returns to that page when asked for a
    /// different language.
    /// </summary>
    private string installerLanguage;
    /// <summary>
    /// These hold the full wizard size while the smaller language page is shown. A non-null value
    /// means the form is currently shrunk.
    /// </summary>
    private Size? fullWizardSize;
    private Size? fullWizardMinimum;
    private readonly Label heading = new Label(), status = new Label();
    private readonly FlowLayoutPanel body = new FlowLayoutPanel(), actions = new FlowLayoutPanel();
    private readonly ProgressBar bar = new ProgressBar();
    private readonly TextBox details = new TextBox();
    /// <summary>
    /// One runner serves every operation of this form. Its LogPath is fixed when it is created, so
    /// each operation appends to the same log file.
    /// </summary>
    private readonly SetupRun run = new SetupRun();
    /// <summary>
    /// Either "auto" for downloaded dependencies or the rooted path of a local archive. The confirm
    /// page and its link switch on this value.
    /// </summary>
    private string codec = "auto";
    /// <summary>
    /// The exit code Main returns after the form closes. It is 0 after a completed operation, 2
    /// after a failure, and 3 after a cancel, a decline, or closing before any success (the
    /// starting value).
    /// </summary>
    private int result = 3;

    /// <summary>
    /// All controls get fixed bounds here. Later pages move status and resize body, and Page puts
    /// the defaults back.
    /// </summary>
    private Installer() {
        Text = Product; Font = new Font("Segoe UI", 10F); MinimumSize = new Size(740, 510); ClientSize = new Size(760, 520); StartPosition = FormStartPosition.CenterScreen;
        heading.SetBounds(24, 18, 700, 40); heading.Font = new Font(Font.FontFamily, 19F); body.SetBounds(24, 70, 704, 166); body.FlowDirection = FlowDirection.TopDown; body.WrapContents = false;
        status.SetBounds(24, 240, 704, 56); bar.SetBounds(24, 305, 704, 18); details.SetBounds(24, 337, 704, 118); details.Multiline = details.ReadOnly = true; details.ScrollBars = ScrollBars.Vertical;
        actions.SetBounds(20, 464, 720, 48);
        heading.Anchor = body.Anchor = status.Anchor = bar.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        details.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right; actions.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        Controls.AddRange(new Control[] { heading, body, status, bar, details, actions });
        // While busy, closing is refused and turned into a cancel request, so the runner can stop
        // and remove its scratch folder. The user has to close again after Work finishes.
        FormClosing += delegate(Object sender, FormClosingEventArgs e) {
            if (!busy) return;
            e.Cancel = true; RequestCancel();
        };
        // The wizard starts on the language page, which also shrinks the form until a language is
        // picked.
        LanguagePage();
    }

    /// <summary>
    /// Page restores the layout that other pages change: body height, scrolling, status position
    /// and the hidden progress widgets. The text label it adds is always body.Controls[0];
    /// LanguagePage and LicensePage dispose it when they don't want it.
    /// </summary>
    private void Page(string title, string text) {
        heading.Text = UiText.T(title);
        // The controls are copied to an array first, because disposing a control removes it from
        // the collection being enumerated.
        foreach (Control c in body.Controls.Cast<Control>().ToArray()) c.Dispose();
        foreach (Control c in actions.Controls.Cast<Control>().ToArray()) c.Dispose();
        body.Height = 166; body.AutoScroll = false; status.Top = 240; status.Text = ""; step = "";
        bar.Visible = details.Visible = false;
        body.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(670, 0), Text = UiText.T(text) });
    }
    /// <summary>
    /// Buttons are appended to actions in call order, so the newest one is at the last index. Work
    /// and LicensePage rely on this to take hold of the button they just added.
    /// </summary>
    private void Button(string text, Action action, bool enabled = true) {
        Button b = new Button { Text = UiText.T(text), AutoSize = true, MinimumSize = new Size(90, 34), Enabled = enabled };
        b.Click += delegate { action(); };
        actions.Controls.Add(b);
    }
    /// <summary>
    /// This adds a row with a text box and a Browse button to body and returns the box. The browse
    /// callback writes its choice into that same box.
    /// </summary>
    private TextBox PathEntry(string value, Action<TextBox> browse) {
        FlowLayoutPanel panel = new FlowLayoutPanel { Width = 700, Height = 41, WrapContents = false, Margin = new Padding(0, 7, 0, 0) };
        TextBox box = new TextBox { Text = value ?? "", Width = 570, AccessibleName = UiText.T("Selected path") };
        Button picker = new Button { Text = UiText.T("Browse…"), AutoSize = true };
        picker.Click += delegate { browse(box); };
        panel.Controls.AddRange(new Control[] { box, picker }); body.Controls.Add(panel); return box;
    }
    /// <summary>
    /// The box changes only when the dialog returns OK. Cancelling leaves whatever path was typed.
    /// </summary>
    private void PickFile(TextBox box, string title, string filter) {
        using (OpenFileDialog dialog = new OpenFileDialog()) {
            dialog.Title = title; dialog.Filter = filter; dialog.CheckFileExists = true; dialog.RestoreDirectory = true;
            if (dialog.ShowDialog(this) == DialogResult.OK) box.Text = dialog.FileName;
        }
    }

    private void Welcome() {
        Page("Welcome", UiText.T("Version 1.0 — Independent project by BrisaTia.") + "\r\n" + UiText.T("Install a new copy, check and repair an existing installation, or remove the program. Uninstall keeps saved data unless you choose to remove it."));
        Button("Install", delegate { Begin("install"); });
        Button("Repair Existing Installation", delegate { Begin("repair"); });
        Button("Uninstall…", delegate { Begin("uninstall"); });
        Button("Langue / Language", LanguagePage);
        Button("Exit", Close);
    }
    /// <summary>
    /// Every choice from an earlier run is cleared, so switching operation never carries over stale
    /// paths, options or consent. Install goes through the license page first; repair and uninstall
    /// go straight to the location page.
    /// </summary>
    private void Begin(string op) {
        operation = op; destination = null; source = null; importData = null; unicornWheel = fridaWheel = "auto";
        desktopSelected = startMenuSelected = purgeSelected = false; codec = "auto"; acceptedAgreement = null;
        if (op == "install") LicensePage(UiText.Language);
        else LocationPage();
    }
    private void SourcePage() {
        Page(UiText.T("Game Source"), UiText.T("Choose the recognised Hi-Rez freeware ISO or a ZIP containing that ISO. Setup checks the contents before continuing."));
        TextBox box = PathEntry(source, delegate(TextBox b) { PickFile(b, UiText.T("Select the Hi-Rez freeware game source"), UiText.T("Game source (*.iso;*.zip)|*.iso;*.zip")); });
        Button("Back", delegate { LicensePage(UiText.Language); });
        Button("Validate and Continue", async delegate {
            source = box.Text.Trim();
            if (source.Length == 0) { status.Text = UiText.T("Select the ISO or ZIP first."); return; }
            // The empty second argument tells Execute that no destination is chosen yet. Execute
            // then uses its scratch folder as the destination.
            if (await Work(new[] { "validate-media", "", source }, false)) LocationPage();
        });
        Button("View Installation Log", OpenLog);
    }
    private void LocationPage() {
        Page(UiText.T("Installation Location"), UiText.T("Install for the current Windows user. Choose the final folder. Programs and saved games are stored in separate subfolders."));
        TextBox box = PathEntry(destination, delegate(TextBox b) {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = UiText.T("Select the final installation folder") }) {
                // The dialog starts in the typed folder only if that folder exists. Its new-folder
                // button is hidden; new folders go through SelectNewFolder, which only plans a
                // path.
                dialog.SelectedPath = Directory.Exists(b.Text) ? b.Text : string.Empty; dialog.RootFolder = Environment.SpecialFolder.MyComputer; dialog.ShowNewFolderButton = false;
                if (dialog.ShowDialog(this) == DialogResult.OK) b.Text = dialog.SelectedPath;
            }
        });
        if (operation == "install") Button("Create New Folder", delegate { SelectNewFolder(box); });
        // The Back target depends on the operation: install returns to the source page, repair and
        // uninstall to Welcome.
        Button("Back", operation == "install" ? (Action)SourcePage : Welcome);
        Button("Check Location", async delegate {
            // FullPath rejects blank or relative text and redirected paths before the runner is
            // called. Its message goes to status, and the page stays open.
            try { destination = SetupRun.FullPath(box.Text); } catch (Exception error) { status.Text = UiText.Detail(error.Message); return; }
            if (!await Work(new[] { "validate-location", destination, operation }, false)) return;
            // Only install runs the local Windows requirements check here. Repair and uninstall go
            // straight to confirmation.
            if (operation == "install") RequirementsPage(); else ConfirmPage();
        });
        Button("View Installation Log", OpenLog);
    }
    /// <summary>
    /// Nothing is created on disk here. The user picks a parent and types a name, PlanFolder
    /// validates it, and the planned path goes into the destination box; the install creates the
    /// folder later.
    /// </summary>
    private void SelectNewFolder(TextBox destinationBox) {
        string parent = String.Empty;
        try {
            // The picker starts in the typed folder if it exists, else in its parent if that
            // exists, else nowhere. Exceptions from malformed text are swallowed so the picker
            // still opens.
            if (Path.IsPathRooted(destinationBox.Text)) {
                string candidate = Path.GetFullPath(destinationBox.Text);
                if (Directory.Exists(candidate)) parent = candidate;
                else if (Directory.Exists(Path.GetDirectoryName(candidate))) parent = Path.GetDirectoryName(candidate);
            }
        } catch (ArgumentException) { } catch (NotSupportedException) { } catch (PathTooLongException) { }
        using (FolderBrowserDialog picker = new FolderBrowserDialog {
            Description = UiText.T("Select the parent of the new folder"),
            SelectedPath = parent,
            RootFolder = Environment.SpecialFolder.MyComputer,
            ShowNewFolderButton = false
        }) {
            if (picker.ShowDialog(this) != DialogResult.OK) return;
            parent = picker.SelectedPath;
        }

        using (Form dialog = new Form {
            Text = UiText.T("Create New Folder"), Width = 595, Height = 202,
            StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false, Font = Font
        }) {
            Label prompt = new Label { Left = 12, Top = 12, Width = 545, Height = 40,
                Text = UiText.T("Create a folder inside:\r\n") + parent };
            TextBox name = new TextBox { Left = 12, Top = 57, Width = 545, AccessibleName = UiText.T("New folder name") };
            Label feedback = new Label { Left = 12, Top = 86, Width = 545, Height = 26 };
            Button ok = new Button { Left = 12, Top = 119, Width = 138, Text = UiText.T("Use This Folder") };
            Button cancel = new Button { Left = 160, Top = 119, Width = 85, Text = UiText.T("Cancel"),
                DialogResult = DialogResult.Cancel };
            // DialogResult is set only after PlanFolder returns. On an error the dialog stays open
            // and shows the reason under the name box.
            ok.Click += delegate {
                try {
                    destinationBox.Text = PlanFolder(parent, name.Text);
                    dialog.DialogResult = DialogResult.OK;
                } catch (Exception error) { feedback.Text = UiText.Detail(error.Message); }
            };
            dialog.Controls.AddRange(new Control[] { prompt, name, feedback, ok, cancel });
            dialog.AcceptButton = ok; dialog.CancelButton = cancel;
            if (dialog.ShowDialog(this) == DialogResult.OK)
                status.Text = UiText.T("Setup will create the selected folder when you install.");
        }
    }
    /// <summary>
    /// PlanFolder returns the full path of a new, not yet existing folder inside parent, or throws.
    /// For example, "Games " fails the trim check, "Data." fails the trailing-dot check, and
    /// "com1.txt" matches the reserved-name pattern because the pattern allows a dot after the
    /// device name.
    /// </summary>
    internal static string PlanFolder(string parent, string name) {
        if (String.IsNullOrWhiteSpace(name) || name != name.Trim() || name == "." || name == ".." ||
            name.EndsWith(".", StringComparison.Ordinal) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            Regex.IsMatch(name, "^(CON|PRN|AUX|NUL|COM[1-9¹²³]|LPT[1-9¹²³]|CONIN\\$|CONOUT\\$)(\\.|$)", RegexOptions.IgnoreCase))
            throw new ArgumentException(UiText.T("Enter a valid Windows folder name."));
        // The parent is checked again because it may have been removed since the picker closed.
        if (!Directory.Exists(parent))
            throw new IOException(UiText.T("The parent folder no longer exists."));
        // FullPath also rejects any redirected folder along the way and trims a trailing
        // separator.
        string path = SetupRun.FullPath(Path.Combine(parent, name));
        if (Directory.Exists(path) || File.Exists(path))
            throw new IOException(UiText.T("An item with that name already exists. Use Browse to select an existing folder."));
        return path;
    }
    /// <summary>
    /// On failure this shows the reason with Back and Check Again, and nothing else moves forward.
    /// On success the confirm page follows at once.
    /// </summary>
    private void RequirementsPage() {
        try { SetupRun.Requirements(); }
        catch (Exception error) {
            Page("Windows checks need attention", UiText.Detail(error.Message));
            Button("Back", LocationPage); Button("Check Again", RequirementsPage); Button("View Installation Log", OpenLog);
            return;
        }
        ConfirmPage();
    }
    /// <summary>
    /// The boxes are prefilled with the current paths unless the value is "auto". body is enlarged
    /// and made scrollable to fit three entries.
    /// </summary>
    private void OfflinePage() {
        Page("Advanced Offline Installation", "Choose the three official archives to install without downloading dependencies.");
        body.Height = 333; body.AutoScroll = true; status.Top = 407;
        body.Controls.Add(new Label { Text = UiText.T("FFmpeg archive (ZIP)"), AutoSize = true });
        TextBox ffmpeg = PathEntry(codec == "auto" ? "" : codec, delegate(TextBox b) { PickFile(b, UiText.T("Select the pinned offline FFmpeg archive"), "FFmpeg ZIP (*.zip)|*.zip"); }); ffmpeg.AccessibleName = UiText.T("FFmpeg archive (ZIP)");
        body.Controls.Add(new Label { Text = UiText.T("Unicorn archive (WHL)"), AutoSize = true });
        TextBox unicorn = PathEntry(unicornWheel == "auto" ? "" : unicornWheel, delegate(TextBox b) { PickFile(b, UiText.T("Select the pinned Unicorn wheel"), "Wheel (*.whl)|*.whl"); }); unicorn.AccessibleName = UiText.T("Unicorn archive (WHL)");
        body.Controls.Add(new Label { Text = UiText.T("Frida archive (WHL)"), AutoSize = true });
        TextBox frida = PathEntry(fridaWheel == "auto" ? "" : fridaWheel, delegate(TextBox b) { PickFile(b, UiText.T("Select the pinned Frida wheel"), "Wheel (*.whl)|*.whl"); }); frida.AccessibleName = UiText.T("Frida archive (WHL)");
        Button("Back", ConfirmPage);
        Button("Continue", delegate {
            string ffmpegPath = ffmpeg.Text.Trim(), unicornPath = unicorn.Text.Trim(), fridaPath = frida.Text.Trim();
            // All three paths must be rooted and exist, or nothing is stored. This way codec and
            // the two wheels always change together.
            if (!Path.IsPathRooted(ffmpegPath) || !File.Exists(ffmpegPath) || !Path.IsPathRooted(unicornPath) || !File.Exists(unicornPath) || !Path.IsPathRooted(fridaPath) || !File.Exists(fridaPath)) { status.Text = UiText.T("Choose all three local archives before continuing."); return; }
            codec = ffmpegPath; unicornWheel = unicornPath; fridaWheel = fridaPath; ConfirmPage();
        });
        Button("View Installation Log", OpenLog);
    }
    /// <summary>
    /// All three return to "auto" together, mirroring the offline page's all-or-nothing rule.
    /// </summary>
    private void UseAutomaticDependencies() {
        codec = unicornWheel = fridaWheel = "auto"; ConfirmPage();
    }
    /// <summary>
    /// Builds the last page before running an operation. Its main button runs the operation and
    /// then turns the page into a progress page and, on success, a completion page.
    /// </summary>
    private void ConfirmPage() {
        if (operation == "install") Page(UiText.T("Ready to Install"), UiText.T("Destination: ") + destination + UiText.T("\r\nGame source: ") + source + (codec == "auto" ? UiText.T("\r\nWhen you select Install, Setup will download FFmpeg from GitHub and Unicorn and Frida from PyPI (about 147 MB total).") : UiText.T("\r\nOffline: all three dependency files will be checked locally. No dependency downloads.")));
        else if (operation == "repair") Page(UiText.T("Repair Existing Installation"), destination + UiText.T("\r\nSetup verifies the installed files and restores missing selected shortcuts. Saved games are retained."));
        else Page(UiText.T("Uninstall Options"), destination + UiText.T("\r\nChoose whether to keep the Data folder. Keeping saved data is the default."));
        if (operation == "uninstall") {
            // Only the purge button's change is tracked. The two radio buttons share body as their
            // parent and are mutually exclusive, so purgeSelected always matches the visible
            // choice.
            RadioButton keep = new RadioButton { Text = UiText.T("Remove program and keep saved data"), Checked = !purgeSelected, AutoSize = true };
            RadioButton purge = new RadioButton { Text = UiText.T("Remove program and saved data"), Checked = purgeSelected, AutoSize = true };
            purge.CheckedChanged += delegate { purgeSelected = purge.Checked; };
            body.Controls.Add(keep); body.Controls.Add(purge);
        }
        if (operation == "install") {
            CheckBox selected = new CheckBox { Text = UiText.T("Create a desktop shortcut"), Checked = desktopSelected, AutoSize = true };
            selected.CheckedChanged += delegate { desktopSelected = selected.Checked; };
            // The install options need more height than the default body, so it grows, scrolls,
            // and status moves below it.
            body.Height = 321; body.AutoScroll = true; status.Top = 400; body.Controls.Add(selected);
            CheckBox startSelected = new CheckBox { Text = UiText.T("Create a Start Menu shortcut"), Checked = startMenuSelected, AutoSize = true };
            startSelected.CheckedChanged += delegate { startMenuSelected = startSelected.Checked; };
            body.Controls.Add(startSelected);
            Label importStatus = new Label { AutoSize = true, MaximumSize = new Size(670, 0), Text = importData == null ? UiText.T("Campaign import is optional.") : UiText.T("Import from: ") + importData };
            FlowLayoutPanel importActions = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = new Padding(0) };
            Button clear = new Button { AutoSize = true, Text = UiText.T("Clear Import Selection"), Enabled = importData != null };
            Button inputButton = new Button { AutoSize = true, Text = UiText.T("Import Existing Data…") };
            // A chosen folder is stored at once and enables Clear. Cancelling the picker keeps the
            // previous choice.
            inputButton.Click += delegate {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = UiText.T("Select the old Data folder or a backup of that folder."), ShowNewFolderButton = false }) {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    importData = dialog.SelectedPath; importStatus.Text = UiText.T("Import from: ") + importData; clear.Enabled = true;
                }
            };
            clear.Click += delegate { importData = null; importStatus.Text = UiText.T("Campaign import is optional."); clear.Enabled = false; };
            importActions.Controls.AddRange(new Control[] { inputButton, clear }); body.Controls.Add(importActions); body.Controls.Add(importStatus);
            LinkLabel offline = new LinkLabel { AutoSize = true, Text = UiText.T(codec == "auto" ? "Advanced Offline Installation" : "Use automatic downloads instead") };
            // The link switches between the offline page and automatic downloads based on the
            // current codec value.
            offline.LinkClicked += delegate { if (codec == "auto") OfflinePage(); else UseAutomaticDependencies(); };
            body.Controls.Add(offline);
        }
        Button("Back", LocationPage);
        Button(operation == "install" ? UiText.T("Install") : operation == "repair" ? UiText.T("Verify and Repair") : UiText.T("Continue Uninstall"), async delegate {
            // Saved data is removed only for an uninstall with purge chosen, and only after
            // Removal.ConfirmPurge returns true. Returning false leaves the confirm page as it
            // was.
            bool removeSavedData = operation == "uninstall" && purgeSelected;
            if (removeSavedData && !Removal.ConfirmPurge(this, destination)) return;
            // Work disables these buttons while it runs and re-enables them after a failure, so
            // the user can go back or switch to offline archives and try again.
            Page(operation == "install" ? UiText.T("Installing") : operation == "repair" ? UiText.T("Repairing") : UiText.T("Uninstalling"), destination);
            Button("Back", ConfirmPage);
            if (operation == "install") Button("Advanced Offline Installation", OfflinePage);
            Button("View Installation Log", OpenLog);
            // Install arguments follow the order operation, destination, source, codec.
            // ReadShortcutOptions expects this order when it requires shortcut options at index 4
            // or later.
            string[] args = operation == "install" ? new[] { operation, destination, source, codec } : new[] { operation, destination };
            // The wheel options are always sent on install, holding either "auto" or local paths.
            if (operation == "install") args = args.Concat(new[] { "--unicorn-wheel", unicornWheel, "--frida-wheel", fridaWheel }).ToArray();
            if (operation == "install" && importData != null) args = args.Concat(new[] { "--import-data", importData }).ToArray();
            // On failure, Work has already set the status text and result, and the progress page
            // stays open.
            if (!await Work(args, removeSavedData)) return;
            result = 0;
            bool removing = operation == "uninstall";
            // Uninstall reports where the Data folder remains unless it was purged. Install and
            // repair list only the shortcuts whose outcome reported shortcutVerified.
            Page("Complete", removing ? removeSavedData ? UiText.T("Program and saved data removed.") : UiText.T("Program removed. Your saved games remain in:\r\n") + Path.Combine(destination, "Data") : (operation == "install" ? UiText.T("Installation complete.") : UiText.T("Installation verified.")) + "\r\n" + destination + UiText.T("\r\nInstallation-folder shortcut: ") + LinkName + (run.DesktopResult != null && run.DesktopResult.shortcutVerified ? UiText.T("\r\nDesktop shortcut verified.") : "") + (run.StartMenuResult != null && run.StartMenuResult.shortcutVerified ? UiText.T("\r\nStart Menu shortcut verified.") : ""));
            if (!removing) Button("Launch EarthSiege II: Resurrection", delegate { OpenTarget(Path.Combine(destination, LinkName)); });
            Button("Open Installation Folder", delegate { OpenTarget(destination); });
            Button("View Installation Log", OpenLog);
            // The warning is set after Page, because Page clears the status text.
            if (run.ShortcutWarning != null) status.Text = UiText.Detail(run.ShortcutWarning);
            Button("Finish", Close);
        });
        Button("Exit", Close);
    }
    /// <summary>
    /// Work disables the page, adds a cancel button, shows progress and awaits Execute, then
    /// returns true on success. Failures are caught here and become status text and result 2, or 3
    /// when cancelled. The finally block removes the cancel button and re-enables the controls.
    /// </summary>
    private async Task<bool> Work(string[] args, bool purgeData = false) {
        busy = true; cancellationRequested = false; body.Enabled = false;
        foreach (Control c in actions.Controls) c.Enabled = false;
        // The cancel button is taken by index right after Button adds it, while it is still the
        // last control.
        Button("Cancel Operation", RequestCancel); Control cancel = actions.Controls[actions.Controls.Count - 1]; details.Clear();
        details.Visible = bar.Visible = true; Render("STEP Preparing setup");
        // Progress<string> is created on the UI thread, so it posts Render calls back to that
        // thread even when the runner reports from pool threads.
        IProgress<string> updates = new Progress<string>(Render);
        // Shortcut choices are sent only for install; other operations pass null.
        try { await run.Execute(args, updates, false, args[0] == "install" ? (bool?)desktopSelected : null, args[0] == "install" ? (bool?)startMenuSelected : null, purgeData, acceptedAgreement, englishElected); return true; }
        catch (Exception error) { result = error is OperationCanceledException ? 3 : 2; status.Text = error is OperationCanceledException ? UiText.T("Operation cancelled safely.") : (UiText.French ? "Échec. " : step + " failed. ") + UiText.Detail(error.Message); return false; }
        finally { cancel.Dispose(); bar.Visible = false; busy = false; body.Enabled = true; foreach (Control c in actions.Controls) c.Enabled = true; }
    }
    /// <summary>
    /// For "WORK 50 200" the bar becomes 25 and the line is not added to details. "STEP " lines set
    /// step and a marquee bar, then are appended like any other line. Lines that arrive after Work
    /// ends are dropped, since Progress posts them asynchronously.
    /// </summary>
    private void Render(string line) {
        if (IsDisposed || !busy) return;
        if (line.StartsWith("WORK ", StringComparison.Ordinal)) {
            string[] parts = line.Split(' ');
            // Malformed counts are ignored. Requiring 0 <= value <= total with total > 0 keeps the
            // computed percentage between 0 and 100.
            if (parts.Length != 3 || !long.TryParse(parts[1], out long value) || !long.TryParse(parts[2], out long total) || value < 0 || total <= 0 || value > total) return;
            bar.Style = ProgressBarStyle.Continuous;
            bar.Value = (int)(100.0 * value / total);
            // After a cancel request the status keeps the cancellation notice instead of the
            // percentage.
            if (!cancellationRequested) status.Text = step + " (" + bar.Value + (UiText.French ? " % de cette étape)" : "% of this step)");
            return;
        }
        if (line.StartsWith("STEP ", StringComparison.Ordinal)) {
            step = UiText.T(line.Substring(5)); if (!cancellationRequested) status.Text = step + "…"; bar.Style = ProgressBarStyle.Marquee;
        }
        // Each line is cut to 1500 characters, and the box is emptied once it passes 24000
        // characters, so the details box stays bounded during long runs.
        if (line.Length > 1500) line = line.Substring(0, 1500);
        if (details.TextLength > 24000) details.Clear();
        details.AppendText(line + Environment.NewLine);
    }
    /// <summary>
    /// Repeated requests, from the button or from closing the form, do nothing after the first.
    /// </summary>
    private void RequestCancel() {
        if (cancellationRequested) return;
        cancellationRequested = true; run.Cancel();
        status.Text = UiText.T("Cancellation requested. Setup is waiting for a safe stopping point.");
    }
    /// <summary>
    /// The log file appears only once Execute has opened it for the first time.
    /// </summary>
    private void OpenLog() { if (File.Exists(run.LogPath)) OpenTarget(run.LogPath); else status.Text = UiText.T("The log becomes available after the first setup check."); }
    /// <summary>
    /// Shell execution opens the target with its default handler: a folder, the .lnk shortcut or
    /// the log file.
    /// </summary>
    private void OpenTarget(string target) {
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception error) { status.Text = UiText.T("Windows could not open the selected item. ") + UiText.Detail(error.Message); }
    }
    /// <summary>
    /// Main runs in one of three modes. It handles the license export and display switches, sends
    /// any other arguments to the runner in command-line mode, or shows the wizard when there are
    /// no arguments. The exit code is 0 on success, 3 on cancellation and 2 on any other exception.
    /// </summary>
    [STAThread]
    private static int Main(string[] args) {
        // The UI culture is fixed to en-US so that exception messages are not localised by the
        // framework.
        Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo("en-US");
        try {
            if (args.Length == 2 && args[0] == "--show-license") {
                byte[] bytes = LicenseTerms.Read(args[1]);
                byte[] choice = Encoding.UTF8.GetBytes(LicenseTerms.Token(args[1]) + Environment.NewLine);
                // The agreement bytes go straight to the raw stdout stream, followed by the token
                // line, so the console encoding cannot alter the text.
                using (Stream output = Console.OpenStandardOutput()) { output.Write(bytes, 0, bytes.Length); output.Write(choice, 0, choice.Length); output.Flush(); }
                return 0;
            }
            if (args.Length == 3 && args[0] == "--export-microsoft-terms") { LicenseTerms.SaveMicrosoft(args[1], args[2]); return 0; }
            if (args.Length == 3 && args[0] == "--export-license") { LicenseTerms.Save(args[1], args[2]); Console.WriteLine(LicenseTerms.Token(args[1])); return 0; }
            if (args.Length == 2 && args[0] == "--export-french-license") { LicenseTerms.Save("fr", args[1]); Console.WriteLine(LicenseTerms.Token("fr")); return 0; }
            // Command-line runs block on Execute. Its exceptions reach the catch below, which
            // returns 3 or 2 without showing a message box.
            if (args.Length != 0) { new SetupRun().Execute(args, null, true).GetAwaiter().GetResult(); return 0; }
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            // result is read after Application.Run returns and before the form is disposed.
            using (Installer form = new Installer()) { Application.Run(form); return form.result; }
        } catch (Exception error) { if (args.Length == 0) MessageBox.Show(UiText.Detail(error.Message), Product, MessageBoxButtons.OK, MessageBoxIcon.Error); return error is OperationCanceledException ? 3 : 2; }
    }

    /// <summary>
    /// Reaching this page clears any consent and language choice. The form shrinks and the action
    /// buttons move inside body so they sit under the centred labels.
    /// </summary>
    private void LanguagePage() {
        acceptedAgreement = null; englishElected = false; installerLanguage = null;
        // The full size is saved only when the form is not already shrunk, so a second visit
        // cannot overwrite it with the small size.
        if (fullWizardSize == null) { fullWizardSize = ClientSize; fullWizardMinimum = MinimumSize; }
        MinimumSize = new Size(580, 315); ClientSize = new Size(600, 302);
        Page("EarthSiege II: Resurrection", "Original Experience — BrisaTia");
        // The default label from Page is removed; the labels below replace it.
        body.Controls[0].Dispose();
        heading.TextAlign = ContentAlignment.MiddleCenter;
        body.Padding = new Padding(16, 0, 0, 0);
        status.Visible = false;
        body.Height = 208; actions.Padding = new Padding(20, 0, 0, 0);
        actions.Anchor = AnchorStyles.Top | AnchorStyles.Left; actions.Size = new Size(520, 48);
        body.Controls.Add(new Label { Width = 520, Height = 28, Text = "Original Experience — BrisaTia", TextAlign = ContentAlignment.MiddleCenter });
        body.Controls.Add(new Label { Width = 520, Height = 44, TextAlign = ContentAlignment.MiddleCenter,
            Text = "Langue de l’installation et du contrat / Installation and agreement language" });
        body.Controls.Add(new Label { Width = 520, Height = 56, TextAlign = ContentAlignment.MiddleCenter,
            Text = "Le jeu est disponible uniquement en anglais." + Environment.NewLine +
                   "The game is available in English only." });
        Button("Français", delegate { SelectLanguage("fr"); });
        Button("English", delegate { SelectLanguage("en"); });
        Button("Annuler / Cancel", Close);
        foreach (Control c in actions.Controls) c.MinimumSize = new Size(155, 34);
        // actions becomes a child of body here. SelectLanguage adds it back to the form and
        // restores its anchors and bounds.
        body.Controls.Add(actions);
    }

    /// <summary>
    /// The form size is restored only if it was shrunk. For the default 760 by 520 client size,
    /// actions returns to (20, 464, 720, 48), the constructor's bounds.
    /// </summary>
    private void SelectLanguage(string lang) {
        UiText.Select(lang); installerLanguage = lang; acceptedAgreement = null; englishElected = false;
        if (fullWizardSize != null) {
            MinimumSize = fullWizardMinimum.Value; ClientSize = fullWizardSize.Value;
            Controls.Add(actions); actions.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            actions.SetBounds(20, ClientSize.Height - 56, ClientSize.Width - 40, 48);
            fullWizardSize = fullWizardMinimum = null;
        }
        status.Visible = true; heading.TextAlign = ContentAlignment.TopLeft; body.Padding = actions.Padding = Padding.Empty;
        Welcome();
    }

    /// <summary>
    /// The agreement bytes are decoded as strict UTF-8, which throws on invalid bytes. Lines
    /// starting with "# " or "## " lose that prefix, and their offset and length are recorded so
    /// the heading text can be made bold after the box is filled.
    /// </summary>
    private RichTextBox AgreementView(string lang) {
        RichTextBox box = new RichTextBox { Width = 654, Height = 239, ReadOnly = true,
            BackColor = Color.White, ForeColor = Color.Black, DetectUrls = false, WordWrap = true,
            ScrollBars = RichTextBoxScrollBars.Vertical, AccessibleName = UiText.T("Agreement text") };
        string[] lines = new UTF8Encoding(false, true).GetString(LicenseTerms.Read(lang))
            .Replace("\r\n", "\n").Split('\n');
        StringBuilder text = new StringBuilder();
        List<Tuple<int, int>> headings = new List<Tuple<int, int>>();
        for (int i = 0; i < lines.Length; i++) {
            string line = lines[i];
            int markup = line.StartsWith("## ", StringComparison.Ordinal) ? 3 :
                line.StartsWith("# ", StringComparison.Ordinal) ? 2 : 0;
            // The offset is the text length before this line is appended. For "## Terms" at offset
            // 120, the pair (120, 5) is stored and "Terms" is appended.
            if (markup != 0) { line = line.Substring(markup); headings.Add(Tuple.Create(text.Length, line.Length)); }
            text.Append(line); if (i + 1 < lines.Length) text.Append('\n');
        }
        // The font is set and the handle made before the text is formatted. Mono drops formatting
        // made before either, so the headings would lose their bold once the box is shown.
        box.Font = Font; box.CreateControl();
        box.Text = text.ToString();
        // The bold font lives as long as the box, which keeps using it after the selection.
        Font bold = new Font(Font, FontStyle.Bold); box.Disposed += delegate { bold.Dispose(); };
            foreach (Tuple<int, int> position in headings) { box.Select(position.Item1, position.Item2); box.SelectionFont = bold; }
        // Collapsing the selection to the start leaves no heading highlighted and the caret at the
        // top.
        box.Select(0, 0);
        return box;
    }

    /// <summary>
    /// Any earlier consent is cleared on entry. Continue stays disabled until the acceptance box is
    /// ticked.
    /// </summary>
    private void LicensePage(string lang) {
        acceptedAgreement = null; englishElected = false;
        // The agreement must match the chosen installer language; otherwise the language page is
        // shown again.
        if (lang != installerLanguage) { LanguagePage(); return; }
        bool fr = lang == "fr";
        Page("License Agreement", "");
        // The default label is removed, and body grows and scrolls to hold the agreement view and
        // its controls.
        body.Controls[0].Dispose(); body.Height = 344; body.AutoScroll = true; status.Top = 418;
        body.Controls.Add(AgreementView(lang));
        FlowLayoutPanel agreementActions = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        Button agreementSave = new Button { Name = "save-agreement", AutoSize = true, Text = fr ? "Enregistrer le contrat…" : "Save agreement…" };
        agreementSave.Click += delegate { SaveAgreement(lang); };
        LinkLabel alternativeText = new LinkLabel { Name = "alternative-agreement", AutoSize = true,
            Margin = new Padding(12, 7, 0, 0), Text = fr ? "Consulter le contrat en anglais" : "Consulter le contrat en français" };
        alternativeText.LinkClicked += delegate {
            using (Form preview = AlternateAgreement(lang)) preview.ShowDialog(this);
        };
        agreementActions.Controls.AddRange(new Control[] { agreementSave, alternativeText,
            MicrosoftLink(lang) });
        body.Controls.Add(agreementActions);
        CheckBox accept = new CheckBox { Name = "agreement-accept", AutoSize = true, Checked = false,
            Text = UiText.T("I choose the English version of this agreement and accept its terms.") };
        body.Controls.Add(accept);
        Button("Continue", delegate {
            // The checks are repeated on click, so Continue does nothing if the box was unticked
            // or the language changed.
            if (!accept.Checked || installerLanguage != lang) return;
            // englishElected follows the agreement's language, and the token recorded here is what
            // Execute later checks as consent.
            englishElected = !fr; acceptedAgreement = LicenseTerms.Token(lang); SourcePage();
        }, false);
        // The Continue button just added is the last action; its enabled state follows the
        // checkbox.
        Control onward = actions.Controls[actions.Controls.Count - 1];
        accept.CheckedChanged += delegate { onward.Enabled = accept.Checked; };
        Button("Back", delegate { acceptedAgreement = null; Welcome(); });
        // Decline and Cancel both close the wizard with result 3.
        Button("Decline", DeclineAgreement);
        Button("Cancel", DeclineAgreement);
    }

    /// <summary>
    /// The terms window is owned by whichever form holds the link, either the wizard or an
    /// agreement preview.
    /// </summary>
    private LinkLabel MicrosoftLink(string lang) {
        LinkLabel link = new LinkLabel { Name = "microsoft-terms", AutoSize = true,
            Margin = new Padding(12, 7, 0, 0), Text = lang == "fr" ? "Conditions Microsoft" : "Microsoft runtime terms" };
        link.LinkClicked += delegate {
            using (Form terms = MicrosoftAgreement(lang, link.Text)) terms.ShowDialog(link.FindForm());
        };
        return link;
    }

    /// <summary>
    /// RTF bytes from LicenseTerms are loaded into a read-only box. The caller disposes the window
    /// after ShowDialog.
    /// </summary>
    private Form MicrosoftAgreement(string lang, string title) {
        Form window = new Form { ClientSize = new Size(620, 430), MinimumSize = new Size(430, 300),
            StartPosition = FormStartPosition.CenterParent, Font = Font, Text = title, ShowInTaskbar = false };
        RichTextBox text = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, DetectUrls = false,
            BackColor = Color.White, ForeColor = Color.Black };
        window.Controls.Add(text);
        using (MemoryStream bytes = new MemoryStream(LicenseTerms.MicrosoftTerms(lang)))
            text.LoadFile(bytes, RichTextBoxStreamType.RichText);
        FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 42 };
        Button save = new Button { AutoSize = true, Text = lang == "fr" ? "Enregistrer…" : "Save…" };
        save.Click += delegate { SaveAgreement(lang, window, true); };
        Button close = new Button { AutoSize = true, Text = lang == "fr" ? "Fermer" : "Close",
            DialogResult = DialogResult.Cancel };
        actions.Controls.AddRange(new Control[] { save, close });
        window.Controls.Add(actions); window.CancelButton = close;
        return window;
    }

    /// <summary>
    /// Shows the agreement in the other language, with its own save button and terms link. Viewing
    /// it does not change the installer language or the consent.
    /// </summary>
    private Form AlternateAgreement(string installerLang) {
        bool fr = installerLang == "fr";
        string translated = fr ? "en" : "fr";
        Form preview = new Form { ClientSize = new Size(620, 430), MinimumSize = new Size(430, 300),
            StartPosition = FormStartPosition.CenterParent, Font = Font,
            Text = fr ? "Contrat — version anglaise" : "Agreement — French version",
            MinimizeBox = false, ShowInTaskbar = false };
        RichTextBox text = AgreementView(translated); text.Dock = DockStyle.Fill;
        FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 42, Padding = new Padding(4) };
        Button save = new Button { Name = "save-alternative", AutoSize = true,
            Text = fr ? "Enregistrer la version anglaise…" : "Save French version…" };
        save.Click += delegate { SaveAgreement(translated, preview); };
        Button close = new Button { AutoSize = true, Text = fr ? "Fermer" : "Close",
            DialogResult = DialogResult.Cancel };
        actions.Controls.AddRange(new Control[] { save, MicrosoftLink(translated), close });
        preview.Controls.Add(text); preview.Controls.Add(actions); preview.CancelButton = close;
        return preview;
    }

    private void DeclineAgreement() {
        acceptedAgreement = null; result = 3; Close();
    }

    /// <summary>
    /// The suggested file name depends on the kind and language, for example "EULA.fr.md" or
    /// "Microsoft-VC-runtime.en.rtf". Errors go to a message box owned by the calling window. A
    /// success is reported in the wizard's status label even when the caller is a preview window.
    /// </summary>
    private void SaveAgreement(string lang, IWin32Window owner = null, bool microsoft = false) {
        using (SaveFileDialog save = new SaveFileDialog {
            Title = UiText.T("Save the agreement"), FileName = microsoft ? "Microsoft-VC-runtime." + lang + ".rtf" : "EULA." + lang + ".md",
            Filter = microsoft ? "RTF (*.rtf)|*.rtf" : "Markdown (*.md)|*.md", OverwritePrompt = false, RestoreDirectory = true
        }) {
            if (save.ShowDialog(owner ?? this) != DialogResult.OK) return;
            try {
                if (microsoft) LicenseTerms.SaveMicrosoft(lang, save.FileName);
                else LicenseTerms.Save(lang, save.FileName);
                status.Text = UiText.T("Agreement copy saved.");
            } catch (Exception error) {
                MessageBox.Show(owner ?? this, UiText.T("The copy was not saved. ") + error.Message, Text);
            }
        }
    }

    /// <summary>
    /// Runs one operation at a time for the wizard or the command line. gate guards cancel and
    /// scratch, which the UI thread and the pool thread running the worker both touch.
    /// </summary>
    private sealed class SetupRun {
        readonly object gate = new object();
        /// <summary>
        /// The log name combines a UTC timestamp with eight hex characters of a new GUID.
        /// </summary>
        public readonly string LogPath = Path.Combine(Path.GetTempPath(), "ES2R-Original-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".log");
        /// <summary>
        /// Non-null only while the current run's scratch folder exists; Cancel uses it to place the
        /// request file.
        /// </summary>
        string scratch;
        bool cancel;
        public string ShortcutWarning { get; private set; }
        public DesktopShortcut.Outcome DesktopResult { get; private set; }
        public DesktopShortcut.Outcome StartMenuResult { get; private set; }
        /// <summary>
        /// If the scratch folder exists, a cancel.request file is written for the worker process to
        /// notice. If it doesn't exist yet, Execute writes the file when it creates the folder.
        /// </summary>
        public void Cancel() { lock (gate) { cancel = true; if (scratch != null) RequestFile(); } }
        private void RequestFile() { File.WriteAllText(Path.Combine(scratch, "cancel.request"), "cancel"); }
        /// <summary>
        /// Called between payload entries and steps, so cancellation takes effect only at those
        /// points.
        /// </summary>
        private void CheckCancel() { lock (gate) if (cancel) throw new OperationCanceledException(); }
        /// <summary>
        /// For "C:\Games\" this returns "C:\Games", while "C:\" stays "C:\". Any existing item
        /// along the path that is a reparse point is rejected.
        /// </summary>
        public static string FullPath(string text) {
            if (string.IsNullOrWhiteSpace(text) || !Path.IsPathRooted(text)) throw new ArgumentException("Enter the full path of the final local installation folder.");
            // The trailing separator is trimmed, so C:\Games\ and C:\Games give the same result. A
            // drive root keeps it, because C: alone names that drive's current folder.
            string path = Path.GetFullPath(text); OrdinaryPath(path); return path == Path.GetPathRoot(path) ? path : path.TrimEnd(Path.DirectorySeparatorChar);
        }
        /// <summary>
        /// Requires a 64-bit OS, a user who is not an administrator, a .NET Framework Release value
        /// of at least 528040, and three files in the system folder. Each failure throws with a
        /// message the wizard shows.
        /// </summary>
        public static void Requirements() {
            if (!Environment.Is64BitOperatingSystem) throw new InvalidOperationException("64-bit Windows is required.");
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                if (new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)) throw new InvalidOperationException("Run setup as a standard Windows user.");
            // The 32-bit registry view is read explicitly, whatever the bitness of this process.
            using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (RegistryKey runtime = machine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                if (runtime == null || Convert.ToInt32(runtime.GetValue("Release", 0)) < 528040) throw new InvalidOperationException("Install .NET Framework 4.8 or later before continuing.");
            foreach (string file in new[] { "mfplat.dll", "mfreadwrite.dll", "tar.exe" })
                if (!File.Exists(Path.Combine(Environment.SystemDirectory, file))) throw new InvalidOperationException("Required Windows component is missing: " + file + ". On Windows N, install the Media Feature Pack for Media Foundation.");
        }
        /// <summary>
        /// Walks from the path up to its root. For C:\Games\ES it checks C:\Games\ES, C:\Games and
        /// C:\, skipping parts that don't exist yet.
        /// </summary>
        private static void OrdinaryPath(string path) {
            for (string item = Path.GetFullPath(path); item != null; item = Path.GetDirectoryName(item))
                if ((Directory.Exists(item) || File.Exists(item)) && (File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("A redirected path is not supported: " + item);
        }
        /// <summary>
        /// The argument is wrapped in quotes, and trailing backslashes are doubled so they cannot
        /// escape the closing quote; "C:\Dir\" becomes "C:\Dir\\" in quotes. Quotes and line breaks
        /// are rejected, since this scheme cannot represent them.
        /// </summary>
        private static string Quote(string value) {
            if (value.IndexOfAny(new[] { '"', '\r', '\n' }) >= 0) throw new ArgumentException("The path contains an invalid character.");
            return "\"" + value + new string('\\', value.Length - value.TrimEnd('\\').Length) + "\"";
        }
        /// <summary>
        /// Returns the SHA-256 as lowercase hex with no separators, the form compared against the
        /// hash list.
        /// </summary>
        private static string Digest(string path) { using (FileStream stream = File.OpenRead(path)) using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Unpacks the embedded "beta.payload" zip into folder. The summed entry size must be above
        /// 0 and at most 512 MiB, and a "WORK" line reports the running total after each entry.
        /// </summary>
        private void Extract(string folder, Action<string> message) {
            // root ends in a separator so that a sibling such as "folder2" cannot pass the
            // StartsWith test.
            string root = folder + Path.DirectorySeparatorChar; HashSet<string> members = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("beta.payload"))
            using (System.IO.Compression.ZipArchive archive = new System.IO.Compression.ZipArchive(resource, System.IO.Compression.ZipArchiveMode.Read)) {
                long total = archive.Entries.Sum(item => item.Length);
                if (total <= 0 || total > 512L * 1024L * 1024L) throw new InvalidDataException("Invalid setup package size.");
                long written = 0;
                foreach (var entry in archive.Entries) {
                    CheckCancel();
                    string[] names = entry.FullName.Split('/');
                    // Every path component must be non-empty and a plain file name. A directory
                    // entry such as "dir/" splits into an empty last part, so the payload may
                    // contain only file entries.
                    if (names.Any(p => p.Length == 0 || p == "." || p == ".." || p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)) throw new InvalidDataException("Unsafe setup package member.");
                    string target = Path.GetFullPath(Path.Combine(folder, string.Join("\\", names)));
                    // The target must stay under root, and two entries that differ only in case
                    // are rejected as duplicates.
                    if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !members.Add(target)) throw new InvalidDataException("Invalid setup package path.");
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // CreateNew throws if the file already exists, so an entry never overwrites
                    // another.
                    using (FileStream output = File.Open(target, FileMode.CreateNew, FileAccess.Write, FileShare.None)) using (Stream input = entry.Open()) input.CopyTo(output);
                    written += entry.Length; message("WORK " + written + " " + total);
                }
            }
        }
        /// <summary>
        /// Forwards each line as it arrives and returns the last non-blank one. For stderr, that
        /// line becomes the error text when the worker fails.
        /// </summary>
        private static async Task<string> Drain(StreamReader reader, Action<string> message) { string last = "", line; while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null) { message(line); if (!string.IsNullOrWhiteSpace(line)) last = line; } return last; }
        /// <summary>
        /// Starts the bundled python.exe with -I -B -X utf8, the quoted script and the quoted
        /// arguments. Both output streams are drained at the same time so a full pipe cannot stall
        /// the child. The call blocks its thread until exit, so Execute runs it inside Task.Run.
        /// </summary>
        private static int Worker(string folder, string[] args, Action<string> message, out string error) {
            string runtime = Path.Combine(folder, "programs", "Python", "python.exe"), script = Path.Combine(folder, "install.py");
            Process process = Process.Start(new ProcessStartInfo(runtime, "-I -B -X utf8 " + Quote(script) + " " + string.Join(" ", args.Select(Quote))) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 });
            try { Task<string> output = Drain(process.StandardOutput, message), errors = Drain(process.StandardError, message); Task.WaitAll(output, errors); process.WaitForExit(); error = errors.Result; return process.ExitCode; }
            finally { process.Dispose(); }
        }
        /// <summary>
        /// Late-bound call on a COM object; the flags choose between method call, property get and
        /// property set.
        /// </summary>
        private static object ShortcutProperty(object obj, string name, BindingFlags flags, params object[] value) { return obj.GetType().InvokeMember(name, flags, null, obj, value); }
        /// <summary>
        /// Creates the installation-folder shortcut only if the .lnk is missing, then verifies its
        /// target, working directory, empty arguments and presence on disk. An existing shortcut
        /// that points elsewhere throws instead of being overwritten.
        /// </summary>
        private static void Shortcut(string folder) {
            string link = Path.Combine(folder, LinkName), directory = Path.Combine(folder, "Programs"), target = Path.Combine(directory, "Play.exe"); OrdinaryPath(link);
            object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
            object shortcut = ShortcutProperty(shell, "CreateShortcut", BindingFlags.InvokeMethod, link);
            if (!File.Exists(link)) {
                if (!File.Exists(target)) throw new IOException("The installed launcher was not found.");
                ShortcutProperty(shortcut, "TargetPath", BindingFlags.SetProperty, target);
                ShortcutProperty(shortcut, "WorkingDirectory", BindingFlags.SetProperty, directory);
                ShortcutProperty(shortcut, "Description", BindingFlags.SetProperty, Product);
                ShortcutProperty(shortcut, "Save", BindingFlags.InvokeMethod);
                // The shortcut is opened again after Save, so the checks below read what was
                // written to disk.
                shortcut = ShortcutProperty(shell, "CreateShortcut", BindingFlags.InvokeMethod, link);
            }
            string actual = (string)ShortcutProperty(shortcut, "TargetPath", BindingFlags.GetProperty), work = (string)ShortcutProperty(shortcut, "WorkingDirectory", BindingFlags.GetProperty);
            if (!string.Equals(actual, target, StringComparison.OrdinalIgnoreCase) || !string.Equals(work, directory, StringComparison.OrdinalIgnoreCase) || !string.IsNullOrEmpty((string)ShortcutProperty(shortcut, "Arguments", BindingFlags.GetProperty)) || !File.Exists(link)) throw new IOException("The shortcut is missing or points to another program.");
        }
        /// <summary>
        /// Removes "--desktop-shortcut on|off" and "--start-menu-shortcut on|off" from command-line
        /// arguments. For "install D S auto --desktop-shortcut on" it returns the first four
        /// arguments and sets desktop to true. Each option is allowed once, only on install and
        /// only at index 4 or later.
        /// </summary>
        private static string[] ReadShortcutOptions(string[] args, ref bool? desktop, ref bool? startMenu) {
            List<string> arguments = new List<string>();
            for (int index = 0; index < args.Length; index++) {
                string arg = args[index];
                if (arg != "--desktop-shortcut" && arg != "--start-menu-shortcut") { arguments.Add(arg); continue; }
                bool startMenuOption = arg == "--start-menu-shortcut";
                if (args[0] != "install" || index < 4 || index + 1 == args.Length || (startMenuOption ? startMenu.HasValue : desktop.HasValue))
                    throw new ArgumentException("Shortcut options may be set once on install after the destination, source and codec arguments.");
                string value = args[++index];
                if (value != "on" && value != "off") throw new ArgumentException("Choose on or off for " + arg + ".");
                if (startMenuOption) startMenu = value == "on"; else desktop = value == "on";
            }
            return arguments.ToArray();
        }
        /// <summary>
        /// Execute checks the arguments, then either runs uninstall directly or extracts and
        /// verifies the payload and runs the worker. Install and repair then finish the shortcuts
        /// and register the uninstaller. Every line goes to the log, the progress sink and, on the
        /// command line, the console. Every exception is logged as FAILURE and rethrown, and the
        /// scratch folder is removed afterwards.
        /// </summary>
        public async Task Execute(string[] args, IProgress<string> updates, bool cli, bool? desktop = null, bool? startMenu = null, bool purgeData = false, string consent = null, bool englishElection = false) {
            // The per-run state is reset so results and warnings from an earlier operation don't
            // show up in this one.
            lock (gate) cancel = false; ShortcutWarning = null; DesktopResult = StartMenuResult = null;
            // The temp path is checked because the scratch folder is created inside it.
            OrdinaryPath(Path.GetTempPath());
            // Append mode with ReadWrite sharing lets later runs add to the same log and lets the
            // log be opened while a run is active.
            using (StreamWriter log = new StreamWriter(File.Open(LogPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(false)) { AutoFlush = true }) {
                long? factoryStarted = null; double? factorySeconds = null;
                // The log lock serialises lines from the two stream readers. The time between the
                // factory-state step and the copy step is measured here for the FACTORY_GENERATION
                // line.
                Action<string> message = line => { lock (log) { if (line == "STEP Generating factory campaign states") factoryStarted = Stopwatch.GetTimestamp(); if (line == "STEP Copying authenticated game files" && factoryStarted != null) factorySeconds = (double)(Stopwatch.GetTimestamp() - factoryStarted.Value) / Stopwatch.Frequency; log.WriteLine(DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture) + " " + line); } if (updates != null) updates.Report(line); if (cli) Console.WriteLine(line); };
                string folder = Path.Combine(Path.GetTempPath(), "ES2RS-" + Guid.NewGuid().ToString("N").Substring(0, 10));
                FileStream destinationLock = null;
                try {
                    if (cli) args = ReadShortcutOptions(args, ref desktop, ref startMenu);
                    if (args.Length < 2) throw new ArgumentException("An operation and a final installation path are required.");
                    string op = args[0];
                    if (op == "install") {
                        if (cli) {
                            // The consent must follow --accept-license as the last argument, after
                            // at least three others. For "install D S auto --accept-license fr:x",
                            // marker is 4 and the length is 6.
                            int marker = Array.IndexOf(args, "--accept-license");
                            if (marker < 3 || marker + 2 != args.Length) throw new IOException("Use --show-license fr to read the agreement, then supply --accept-license fr:<sha256> only if you accept.");
                            consent = args[marker + 1]; args = args.Take(marker).ToArray();
                        }
                        // LicenseTerms.Require returns the consent passed to the worker. English
                        // consent additionally needs the explicit election flag.
                        consent = LicenseTerms.Require(consent, cli);
                        if (consent.StartsWith("en:", StringComparison.Ordinal)) {
                            if (!englishElection) throw new IOException("Explicit election of English is required.");
                            args = args.Concat(new[] { "--english-election" }).ToArray();
                        }
                        args = args.Concat(new[] { "--license-consent", consent }).ToArray();
                    }
                    // This check runs after the install handling, so the operation name is
                    // validated for every path.
                    if (!new[] { "install", "repair", "uninstall", "validate-media", "validate-location", "validate-codecs", "validate-unicorn" }.Contains(op)) throw new ArgumentException("Unrecognised setup operation.");
                    // On the command line, uninstall accepts only a folder, optionally followed by
                    // --quiet, or by --quiet and then --purge-data. Purging happens only in the
                    // last form.
                    if (op == "uninstall" && cli && !(args.Length == 2 || (args.Length == 3 && args[2] == "--quiet") || (args.Length == 4 && args[2] == "--quiet" && args[3] == "--purge-data"))) throw new ArgumentException("Use uninstall <folder> or uninstall <folder> --quiet --purge-data.");
                    if (op == "uninstall" && cli) purgeData = args.Length == 4;
                    if ((op == "install" || op.StartsWith("validate-", StringComparison.Ordinal)) && args.Length < 3) throw new ArgumentException("Select the required source or location operation.");
                    // With no destination, the scratch folder path stands in as args[1], so
                    // FullPath and the worker still receive a rooted path.
                    if (op == "validate-media" && string.IsNullOrWhiteSpace(args[1])) {
                        args[1] = FullPath(folder);
                        message("Operation: validate-media | No installation destination selected");
                    } else {
                        args[1] = FullPath(args[1]);
                        message("Operation: " + op + " | Destination: " + args[1]);
                    }
                    if (op == "install") message("Desktop shortcut checkbox: " + (desktop.HasValue ? (desktop.Value ? "checked" : "unchecked") : "no explicit choice"));
                    if (op == "install") message("Start Menu shortcut checkbox: " + (startMenu.HasValue ? (startMenu.Value ? "checked" : "unchecked") : "no explicit choice"));
                    // Uninstall, and the location check before it, never extract the payload; they
                    // run only in a non-administrator session.
                    if (op == "uninstall" || (op == "validate-location" && args[2] == "uninstall")) {
                        if (new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
                            throw new IOException("Run Setup as the Windows user who installed the program.");
                        string target = Removal.Root(args[1]);
                        if (op == "uninstall") {
                            // The setup lock on the target is held for the whole removal, which
                            // runs on a pool thread.
                            using (Removal.SetupLock(target)) { await Task.Run(() => Removal.Run(target, Removal.EmbeddedHelperHash(), message, CheckCancel, purgeData)); return; }
                        }
                        Removal.Validate(target); message("SUCCESS validate-location"); return;
                    }
                    message("STEP Checking Windows requirements");
                    Requirements();
                    // Only operations that change the destination take its lock; validations run
                    // without it.
                    if (!op.StartsWith("validate-", StringComparison.Ordinal)) destinationLock = Removal.SetupLock(args[1]);
                    await Task.Run(() => {
                        CheckCancel();
                        // 700 MiB is 700 × 1024 × 1024 = 734003200 bytes, checked on the temp
                        // folder's drive.
                        if (new DriveInfo(Path.GetPathRoot(folder)).AvailableFreeSpace < 734003200L) throw new IOException("Setup requires at least 700 MiB of free space in the local Windows temporary folder.");
                        // The folder is published under gate, so a Cancel arriving at the same
                        // moment either sees scratch and writes the request file, or has already
                        // set cancel, which is caught here.
                        lock (gate) { Directory.CreateDirectory(folder); scratch = folder; if (cancel) RequestFile(); }
                        message("STEP Extracting the setup package"); Extract(folder, message);
                        message("STEP Verifying the bundled setup components"); VerifyPayload(folder);
                        CheckCancel(); message("STEP Starting " + op.Replace('-', ' '));
                        string error;
                        int code = Worker(folder, args, message, out error); message("Worker exit code: " + code);
                        // Worker exit code 3 means cancelled. Any other non-zero code fails with
                        // the last stderr line, or a generic message if that is empty.
                        if (code == 3) throw new OperationCanceledException();
                        if (code != 0) throw new IOException(string.IsNullOrWhiteSpace(error) ? "The setup worker ended without a success receipt. See the installation log." : error);
                    });
                    if (op == "install" || op == "repair") {
                        message("STEP Verifying the installation-folder shortcut");
                        // Checked before Shortcut runs, so RecordFolderLink is called only for a
                        // link this run created.
                        bool created = !File.Exists(Path.Combine(args[1], LinkName));
                        Shortcut(args[1]); if (created) Removal.RecordFolderLink(args[1]);
                        CompleteDesktop(args[1], op, desktop, message);
                        CompleteStartMenu(args[1], op, startMenu, message);
                        message("STEP Registering the Windows uninstaller"); Removal.Register(args[1], message);
                    }
                    // "required" records whether the factory-state step was seen; "seconds" stays
                    // null unless the copy step followed it.
                    if (op == "install") message("FACTORY_GENERATION " + new JavaScriptSerializer().Serialize(new { required = factoryStarted.HasValue, seconds = factorySeconds }));
                    message("SUCCESS " + op);
                }
                catch (Exception error) { message("FAILURE " + error); throw; }
                finally {
                    // The lock is released and scratch is cleared under gate before deletion, so a
                    // late Cancel no longer writes into the folder. Deletion errors are logged and
                    // not thrown.
                    if (destinationLock != null) destinationLock.Dispose();
                    lock (gate) scratch = null;
                    try { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
                    catch (IOException cleanup) { message("Temporary files retained: " + cleanup.Message); }
                    catch (UnauthorizedAccessException cleanup) { message("Temporary files retained: " + cleanup.Message); }
                }
            }
        }
        /// <summary>
        /// The outcome is kept for the completion page. A failure sets the warning text and
        /// replaces any earlier one.
        /// </summary>
        internal void CompleteDesktop(string root, string operation, bool? selected, Action<string> message, Func<string> resolveDesktop = null) {
            message("STEP Processing the optional Desktop shortcut");
            DesktopResult = DesktopShortcut.Apply(root, operation, selected, resolveDesktop);
            message("DESKTOP_SHORTCUT " + new JavaScriptSerializer().Serialize(DesktopResult));
            if (DesktopResult.Failure != null) {
                ShortcutWarning = "Installation files are ready. The optional Desktop shortcut could not be updated. " + DesktopResult.error;
                if (operation == "uninstall") ShortcutWarning = "The program was removed, but setup could not remove the optional Desktop shortcut. " + DesktopResult.error;
                message("WARNING: " + DesktopResult.Failure);
            }
        }
        /// <summary>
        /// A failure here is added to any Desktop warning rather than replacing it.
        /// </summary>
        private void CompleteStartMenu(string root, string operation, bool? selected, Action<string> message) {
            message("STEP Processing the optional Start Menu shortcut");
            StartMenuResult = DesktopShortcut.Apply(root, operation, selected, null, true);
            message("START_MENU_SHORTCUT " + new JavaScriptSerializer().Serialize(StartMenuResult));
            if (StartMenuResult.Failure != null) {
                string text = "The optional Start Menu shortcut could not be updated. " + StartMenuResult.error;
                ShortcutWarning = string.IsNullOrEmpty(ShortcutWarning) ? text : ShortcutWarning + " " + text;
                message("WARNING: " + StartMenuResult.Failure);
            }
        }
        /// <summary>
        /// Each line of "beta.hashes" holds 64 hex characters, one separator, then a relative path
        /// with '/' separators. Every listed file must exist and match its hash; files not listed
        /// are not checked.
        /// </summary>
        private static void VerifyPayload(string folder) { using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("beta.hashes")) using (StreamReader reader = new StreamReader(stream, Encoding.ASCII)) { string line; while ((line = reader.ReadLine()) != null) { string path = Path.Combine(folder, line.Substring(65).Replace('/', '\\')); OrdinaryPath(path); if (!string.Equals(Digest(path), line.Substring(0, 64), StringComparison.Ordinal)) throw new InvalidDataException("Bundled component differs: " + Path.GetFileName(path)); } } }
    }
}
