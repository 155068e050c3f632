/*
 * The scenarios are internal static methods that Driver runs in a separate process as a standard
 * user. Harness.Scenario starts them through the Windows wrapper script, and the [Fact] methods at
 * the end each pass it a fresh temp folder. Each scenario creates a Wizard in that process and
 * uses ToLocation or ToConfirm to reach its page. Checks that rest on the worker's answer poll
 * with Until, because that answer arrives after the click returns. Each scenario asserts the
 * status text, headings, the result code and the files written.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// The wizard's install path, as a standard user under the Windows stand-in (see Driver).
/// </summary>
public class InstallWizardTests {
    /// <summary>
    /// Path boxes are found by AccessibleName. The source and location pages use "Selected path",
    /// and the offline page names its three boxes after their archives.
    /// </summary>
    private static TextBox PathBox(Wizard wizard, string name = "Selected path") { return wizard.Find<TextBox>(t => t.AccessibleName == name); }

    /// <summary>
    /// Picks English, accepts the agreement and validates a small game.iso in the folder. Until
    /// polls for up to 60 seconds, and if it times out the current status becomes the assertion
    /// message.
    /// </summary>
    private static Wizard ToLocation(string folder) {
        Wizard wizard = new Wizard();
        wizard.Click("English"); wizard.Click("Install");
        wizard.Find<CheckBox>(c => c.Name == "agreement-accept").Checked = true;
        wizard.Click("Continue");
        File.WriteAllText(Path.Combine(folder, "game.iso"), "iso");
        PathBox(wizard).Text = Path.Combine(folder, "game.iso");
        wizard.Click("Validate and Continue");
        Assert.True(wizard.Until(() => wizard.Heading == "Installation Location"), wizard.Status);
        return wizard;
    }

    /// <summary>
    /// folder/Game does not exist yet, which the location check expects for a new installation.
    /// </summary>
    private static Wizard ToConfirm(string folder) {
        Wizard wizard = ToLocation(folder);
        PathBox(wizard).Text = Path.Combine(folder, "Game");
        wizard.Click("Check Location");
        Assert.True(wizard.Until(() => wizard.Heading == "Ready to Install"), wizard.Status);
        return wizard;
    }

    internal static void GameSource(string folder) {
        using (Wizard wizard = new Wizard()) {
            wizard.Click("English"); wizard.Click("Install");
            wizard.Find<CheckBox>(c => c.Name == "agreement-accept").Checked = true;
            wizard.Click("Continue");
            // With the box empty, the status is checked right after the click with no polling,
            // because it is set at once.
            wizard.Click("Validate and Continue");
            Assert.Equal("Select the ISO or ZIP first.", wizard.Status);
            PathBox(wizard).Text = Path.Combine(folder, "missing.iso");
            wizard.Click("Validate and Continue");
            Assert.True(wizard.Until(() => wizard.Status.StartsWith("Authenticating the freeware game source failed. The game source was not found")), wizard.Status);
            string zip = Path.Combine(folder, "game.zip");
            // A ZIP whose only entry is ES2.iso passes source validation and moves the wizard on.
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create)) archive.CreateEntry("ES2.iso");
            PathBox(wizard).Text = zip;
            wizard.Click("Validate and Continue");
            Assert.True(wizard.Until(() => wizard.Heading == "Installation Location"), wizard.Status);
        }
    }

    internal static void Location(string folder) {
        using (Wizard wizard = ToLocation(folder)) {
            // A non-empty folder named Existing is used twice: for the name clash in the create
            // dialog and for the refused location.
            Directory.CreateDirectory(Path.Combine(folder, "Existing"));
            File.WriteAllText(Path.Combine(folder, "Existing", "file"), "");
            PathBox(wizard).Text = folder;
            // The handlers receive windows in the order they open: first the folder browser, which
            // chooses folder, then the create-folder dialog. Clicking "Use This Folder" with an
            // accepted name closes that dialog, which lets Modal return.
            Wizard.Modal(() => wizard.Click("Create New Folder"), browser => Wizard.ChooseFolder(browser, folder), create => {
                TextBox name = Wizard.All(create).OfType<TextBox>().Single();
                Label feedback = Wizard.All(create).OfType<Label>().Last();
                Button use = Wizard.All(create).OfType<Button>().Single(b => b.Text == "Use This Folder");
                // CON is a reserved Windows device name, so it is refused. "Existing" is refused
                // next because it is already taken, and "Game" is accepted.
                name.Text = "CON"; use.PerformClick();
                Assert.Equal("Enter a valid Windows folder name.", feedback.Text);
                name.Text = "Existing"; use.PerformClick();
                Assert.StartsWith("An item with that name already exists.", feedback.Text);
                name.Text = "Game"; use.PerformClick();
            });
            Assert.Equal(Path.Combine(folder, "Game"), PathBox(wizard).Text);
            Assert.Equal("Setup will create the selected folder when you install.", wizard.Status);
            // A relative path is refused at once, so no polling is needed.
            PathBox(wizard).Text = "Games/Game";
            wizard.Click("Check Location");
            Assert.Equal("Enter the full path of the final local installation folder.", wizard.Status);
            PathBox(wizard).Text = Path.Combine(folder, "Existing");
            wizard.Click("Check Location");
            // The existing, non-empty folder is refused by the worker's check, so the test polls
            // until the status ends with that message.
            Assert.True(wizard.Until(() => wizard.Status.EndsWith("failed. Choose a new or empty folder for the installation.")), wizard.Status);
            PathBox(wizard).Text = Path.Combine(folder, "Game");
            wizard.Click("Check Location");
            Assert.True(wizard.Until(() => wizard.Heading == "Ready to Install"), wizard.Status);
        }
    }

    internal static void Install(string folder) {
        using (Wizard wizard = ToConfirm(folder)) {
            string import = Path.Combine(folder, "old-data"), game = Path.Combine(folder, "Game");
            // This settings.json ("{}") is expected to be copied to Game/Data/user-data once the
            // install runs.
            Directory.CreateDirectory(Path.Combine(import, "user-data"));
            File.WriteAllText(Path.Combine(import, "user-data", "settings.json"), "{}");
            wizard.Find<CheckBox>(c => c.Text == "Create a desktop shortcut").Checked = true;
            wizard.Find<CheckBox>(c => c.Text == "Create a Start Menu shortcut").Checked = true;
            Wizard.Modal(() => wizard.Click("Import Existing Data…"), browser => Wizard.ChooseFolder(browser, import));
            Assert.NotNull(wizard.Find<Label>(l => l.Text == "Import from: " + import));
            // Clearing and then choosing again checks that both the label and the selection come
            // back before the install.
            wizard.Click("Clear Import Selection");
            Assert.NotNull(wizard.Find<Label>(l => l.Text == "Campaign import is optional."));
            Wizard.Modal(() => wizard.Click("Import Existing Data…"), browser => Wizard.ChooseFolder(browser, import));
            Wizard.Follow(wizard.Find<LinkLabel>(l => l.Text == "Advanced Offline Installation"));
            Assert.Equal("Advanced Offline Installation", wizard.Heading);
            // Empty files are enough to get past the offline page, which only requires all three
            // archives to be chosen.
            foreach (string archive in new[] { "ffmpeg.zip", "unicorn.whl", "frida.whl" }) File.WriteAllText(Path.Combine(folder, archive), "");
            PathBox(wizard, "FFmpeg archive (ZIP)").Text = Path.Combine(folder, "ffmpeg.zip"); PathBox(wizard, "Unicorn archive (WHL)").Text = Path.Combine(folder, "unicorn.whl");
            wizard.Click("Continue");
            Assert.Equal("Choose all three local archives before continuing.", wizard.Status);
            PathBox(wizard, "Frida archive (WHL)").Text = Path.Combine(folder, "frida.whl");
            wizard.Click("Continue");
            Assert.Equal("Ready to Install", wizard.Heading);
            // Switching back to automatic downloads brings the offline link back on the confirm
            // page.
            Wizard.Follow(wizard.Find<LinkLabel>(l => l.Text == "Use automatic downloads instead"));
            Assert.NotNull(wizard.Find<LinkLabel>(l => l.Text == "Advanced Offline Installation"));
            ProgressBar bar = Wizard.All(wizard.Form).OfType<ProgressBar>().Single();
            // highest records the largest bar value seen while polling, so the test can show that
            // progress moved at some point.
            int highest = 0;
            wizard.Click("Install");
            // The run counts as finished once the "Cancel Operation" button is gone.
            Assert.True(wizard.Until(() => { highest = Math.Max(highest, bar.Value); return wizard.Button("Cancel Operation") == null; }), wizard.Status);
            // Mono has no COM: the run stops at the installation-folder shortcut.
            Assert.EndsWith(" failed. Unmanaged activation is not supported", wizard.Status);
            // A run that stops on a failure leaves result 2.
            Assert.Equal(2, wizard.Result);
            Assert.True(highest > 0);
            Assert.True(File.Exists(Path.Combine(game, "Programs", "Play.exe")));
            Assert.Equal("{}", File.ReadAllText(Path.Combine(game, "Data", "user-data", "settings.json")));
            // details holds the non-empty lines of the wizard's multiline box, and log holds the
            // lines of the file named by the run's LogPath.
            string[] log = File.ReadAllLines(LogPath(wizard)), details = Wizard.All(wizard.Form).OfType<TextBox>().Single(t => t.Multiline).Lines.Where(l => l.Length > 0).ToArray();
            Assert.Contains("STEP Preparing bundled runtimes and program files", details);
            // The first line, "STEP Preparing setup", is the wizard's own; every other line is logged.
            Assert.All(details.Skip(1), line => Assert.Contains(log, entry => entry.EndsWith(" " + line)));
            // The log also holds WORK lines, which the details box need not show.
            Assert.Contains(log, entry => entry.Contains("WORK "));
            Assert.Contains(log, entry => entry.EndsWith(" STEP Verifying the installation-folder shortcut"));
        }
    }

    internal static void Cancel(string folder) {
        using (Wizard wizard = ToConfirm(folder)) {
            // Cancel follows at once, before the worker can finish.
            wizard.Button("Install").PerformClick();
            // Click pumps events after the press, so the cancel is handled while the worker is
            // still running.
            wizard.Click("Cancel Operation");
            Assert.True(wizard.Until(() => wizard.Button("Cancel Operation") == null), wizard.Status);
            Assert.Equal("Operation cancelled safely.", wizard.Status);
            Assert.Equal(3, wizard.Result);
            // A cancelled run leaves result 3 and never writes the installation record.
            Assert.False(File.Exists(Path.Combine(folder, "Game", "Data", "install.json")));
        }
    }

    private static string LogPath(Wizard wizard) {
        // run is a private field of the form, and LogPath is a public field of the object it
        // holds.
        object run = wizard.Form.GetType().GetField("run", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(wizard.Form);
        return (string)run.GetType().GetField("LogPath").GetValue(run);
    }

    /// <summary>
    /// Harness.Folder makes each folder writable by every user, so the scenario's standard user can
    /// write there.
    /// </summary>
    [Fact]
    public void GameSourceIsCheckedByTheWorker() { Harness.Scenario("InstallWizardTests.GameSource", Harness.Folder()); }

    [Fact]
    public void LocationIsPlannedAndCheckedByTheWorker() { Harness.Scenario("InstallWizardTests.Location", Harness.Folder()); }

    [Fact]
    public void InstallRunsTheWorkerAndStopsAtTheShortcut() { Harness.Scenario("InstallWizardTests.Install", Harness.Folder()); }

    [Fact]
    public void CancelDuringInstallEndsSafely() { Harness.Scenario("InstallWizardTests.Cancel", Harness.Folder()); }
}
