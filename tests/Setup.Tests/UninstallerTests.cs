/*
 * Checks that Setup.exe carries the built uninstaller byte for byte, and that an installed copy,
 * started under Mono and through the Windows harness, exits with code 2, writes a log naming the
 * step that stopped it, and leaves the installation in place.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

public class UninstallerTests {
    /// <summary>
    /// The configuration folder comes from the parent of Harness.Output: for ".../Release/net48/",
    /// trimming the slash and taking the parent's name gives "Release".
    /// </summary>
    private static readonly string Built = Path.Combine(Harness.Repository, "002_part", "Uninstall", "bin", Path.GetFileName(Path.GetDirectoryName(Harness.Output.TrimEnd('/'))), "net48", "ES2R-Uninstall.exe");

    [Fact]
    public void SetupEmbedsTheBuiltUninstaller() {
        using (Stream embedded = Assembly.LoadFrom(Path.Combine(Harness.Output, "Setup.exe")).GetManifestResourceStream("removal.exe"))
        using (MemoryStream bytes = new MemoryStream()) {
            embedded.CopyTo(bytes);
            Assert.Equal(File.ReadAllBytes(Built), bytes.ToArray());
        }
    }

    [Fact]
    public void InstalledUninstallerStopsAtItsFirstWindowsBoundStep() {
        string folder = Harness.Folder(), root = Path.Combine(folder, "Game");
        Harness.Install(folder);
        // Where Removal.Register would have put it.
        string helper = Path.Combine(root, "ES2R-Uninstall.exe");
        File.Copy(Built, helper);
        // Whether the tests run as user id 0 decides which message the direct Mono run is expected
        // to log.
        bool root0 = Harness.Run("id", "-u").Out.Trim() == "0";
        Assert.Contains(root0 ? "Run the uninstaller as the Windows user who installed the program." : "Select the final installation folder on a local fixed drive.", Uninstall(() => Harness.Run("mono", Harness.Quote(helper) + " --quiet")));
        Assert.Contains("FAILURE System.IO.IOException: Select the final installation folder on a local fixed drive.", Uninstall(() => Harness.Windows("--program", helper, "--quiet")));
        Assert.True(File.Exists(Path.Combine(root, "Programs", "Play.exe")));
    }

    /// <summary>
    /// Runs the uninstaller, which must fail with code 2, and returns the log it wrote to the temp folder.
    /// </summary>
    private static string Uninstall(Func<Harness.Result> run) {
        // Logs present beforehand are excluded, so Single fails unless this run wrote exactly one
        // new log.
        string[] before = Directory.GetFiles(Path.GetTempPath(), "ES2R-Uninstall-*.log");
        Assert.Equal(2, run().Code);
        return File.ReadAllText(Directory.GetFiles(Path.GetTempPath(), "ES2R-Uninstall-*.log").Except(before).Single());
    }
}
