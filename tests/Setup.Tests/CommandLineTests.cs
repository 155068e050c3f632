/*
 * Runs Setup.exe as separate processes through Harness. Command-line options run directly under
 * mono, while validate, install and repair run through the Windows wrapper script
 * (stubs/windows.sh). Each test checks the exit code, the printed output and the files left on
 * disk. In these cases 0 means success and 2 means a refusal or failure. A consent token has the
 * form lang:sha256-hex of the agreement's bytes, and it ties --show-license, the export commands
 * and --accept-license together.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public class CommandLineTests {
    [Fact]
    public void ShowLicenseWritesTheAgreementThenItsToken() {
        foreach (string lang in new[] { "fr", "en" }) {
            Harness.Result shown = Harness.Setup("--show-license", lang);
            Assert.Equal(0, shown.Code);
            // The output is split at \n. The last line is the token, and every line before it,
            // rejoined with \n plus a final \n, is the agreement being hashed. For example, output
            // "# T\nbody\nfr:…" hashes the bytes of "# T\nbody\n".
            string[] lines = shown.Out.TrimEnd('\n').Split('\n');
            byte[] agreement = Encoding.UTF8.GetBytes(string.Join("\n", lines.Take(lines.Length - 1)) + "\n");
            Assert.StartsWith("# ", lines[0]);
            Assert.Equal(lang + ":" + Harness.Hex(agreement), lines.Last());
        }
        // An unknown language exits with 2 and prints nothing at all.
        Harness.Result unknown = Harness.Setup("--show-license", "de");
        Assert.Equal(2, unknown.Code); Assert.Equal("", unknown.Out);
    }

    [Fact]
    public void ExportsWriteNewCopiesAndRefuseExistingOrRelativePaths() {
        string folder = Harness.Folder(), copy = Path.Combine(folder, "EULA.en.md"), french = Path.Combine(folder, "EULA.fr.md"), terms = Path.Combine(folder, "terms.rtf");
        Harness.Result exported = Harness.Setup("--export-license", "en", copy);
        Assert.Equal(0, exported.Code);
        // The printed token must hash the exported file itself, so the export writes the same
        // bytes the token covers.
        Assert.Equal("en:" + Harness.Hex(File.ReadAllBytes(copy)), exported.Out.Trim());
        Assert.Equal(0, Harness.Setup("--export-french-license", french).Code);
        Assert.Contains("Ce que vous pouvez faire", File.ReadAllText(french));
        Assert.Equal(0, Harness.Setup("--export-microsoft-terms", "fr", terms).Code);
        Assert.StartsWith("{\\rtf1", File.ReadAllText(terms));
        byte[] before = File.ReadAllBytes(copy);
        // Exporting over an existing file is refused, even in another language, and its bytes stay
        // untouched.
        Assert.Equal(2, Harness.Setup("--export-license", "fr", copy).Code);
        Assert.Equal(before, File.ReadAllBytes(copy));
        // A relative path is refused. Run starts processes in Output, so that is where such a file
        // would have appeared.
        Assert.Equal(2, Harness.Setup("--export-license", "en", "EULA.md").Code);
        Assert.False(File.Exists(Path.Combine(Harness.Output, "EULA.md")));
        // An unknown language for the terms export is refused, and no file is created.
        Assert.Equal(2, Harness.Setup("--export-microsoft-terms", "de", Path.Combine(folder, "de.rtf")).Code);
        Assert.False(File.Exists(Path.Combine(folder, "de.rtf")));
    }

    [Fact]
    public void InstallWithoutTheFrenchTokenIsRefusedBeforeExtracting() {
        // Installing is refused both with no token and with the English token, so only the French
        // token is accepted. The message shows the expected argument, and no STEP line appears,
        // which means the refusal comes before any step runs.
        string folder = Harness.Folder(), english = Harness.Token("en");
        foreach (string[] args in new[] { new[] { "install", Path.Combine(folder, "game"), Path.Combine(folder, "game.iso"), "auto" },
            new[] { "install", Path.Combine(folder, "game"), Path.Combine(folder, "game.iso"), "auto", "--accept-license", english } }) {
            Harness.Result refused = Harness.Setup(args);
            Assert.Equal(2, refused.Code);
            Assert.Contains("--accept-license fr:<sha256>", refused.Out);
            Assert.DoesNotContain("STEP", refused.Out);
        }
    }

    [Fact]
    public void ValidateCommandsSucceedOnGoodInputAndReportTheWorkersErrorOtherwise() {
        string folder = Harness.Folder(), iso = Path.Combine(folder, "game.iso"), zip = Path.Combine(folder, "ffmpeg.zip"), wheel = Path.Combine(folder, "unicorn.whl"), empty = Path.Combine(folder, "empty.zip");
        File.WriteAllText(iso, "iso"); File.WriteAllText(zip, ""); File.WriteAllText(wheel, "");
        // This archive holds only readme.txt, so it is a valid ZIP with no ISO image inside.
        using (System.IO.Compression.ZipArchive archive = System.IO.Compression.ZipFile.Open(empty, System.IO.Compression.ZipArchiveMode.Create)) archive.CreateEntry("readme.txt");
        // Each good case is expected to exit with 0 and print "SUCCESS" followed by its command
        // name. The codecs and unicorn checks take a folder followed by an archive.
        foreach (string[] good in new[] { new[] { "validate-media", "", iso }, new[] { "validate-location", Path.Combine(folder, "Game"), "install" },
            new[] { "validate-codecs", folder, zip }, new[] { "validate-unicorn", folder, wheel } }) {
            Harness.Result result = Harness.Windows(good);
            // Passing the output as the message shows what the worker printed if this check fails.
            Assert.True(result.Code == 0, result.Out);
            Assert.Contains("SUCCESS " + good[0], result.Out);
        }
        // The fourth element is the expected message, and Take(3) passes only the command and its
        // two arguments. The folder already holds files, and a drive root is also refused for
        // install. Repair needs an installation record, and swapping the two archives makes each
        // one fail its own check.
        foreach (string[] bad in new[] { new[] { "validate-media", "", Path.Combine(folder, "missing.iso"), "The game source was not found" },
            new[] { "validate-media", "", empty, "The ZIP file holds no ISO image" }, new[] { "validate-location", folder, "install", "Choose a new or empty folder" }, new[] { "validate-location", Path.GetPathRoot(folder), "install", "Choose a new or empty folder" },
            new[] { "validate-location", folder, "repair", "No verified installation record was found." },
            new[] { "validate-codecs", folder, wheel, "FFmpeg: The file does not match" }, new[] { "validate-unicorn", folder, zip, "Unicorn: The file does not match" } }) {
            Harness.Result result = Harness.Windows(bad.Take(3).ToArray());
            Assert.Equal(2, result.Code);
            // Failures are reported as FAILURE, then the exception type, then its message.
            Assert.Contains("FAILURE System.IO.IOException: " + bad[3], result.Out);
        }
    }

    [Fact]
    public void InstallLaysDownTheRecordsThatRemovalReadsAndRepairRestoresAProgramFile() {
        string folder = Harness.Folder(), root = Path.Combine(folder, "Game");
        // The run ends with code 2 because the shortcut step throws NotImplementedException. The
        // worker itself exits with 0, so the files it laid down can still be checked.
        Harness.Result install = Harness.Install(folder);
        Assert.Equal(2, install.Code);
        Assert.Contains("Worker exit code: 0", install.Out);
        Assert.Contains("STEP Verifying the installation-folder shortcut\nFAILURE System.NotImplementedException", install.Out);
        var json = new System.Web.Script.Serialization.JavaScriptSerializer();
        // JavaScriptSerializer gives a Dictionary with JSON arrays as ArrayList, which is why
        // programFiles is cast below.
        var record = json.Deserialize<System.Collections.Generic.Dictionary<string, object>>(File.ReadAllText(Path.Combine(root, "Data", "install.json")));
        var profile = json.Deserialize<System.Collections.Generic.Dictionary<string, object>>(File.ReadAllText(Path.Combine(root, "Data", "user-data", "profile.json")));
        // removal.members lists the entries under Programs. An entry ending in "/" is a directory,
        // as the loop further down checks.
        string[] members = File.ReadAllLines(Path.Combine(Harness.Repository, "002_part", "res", "removal.members"));
        Assert.Equal("es2r.beta.installed.v1", record["schema"]);
        Assert.Equal(root, record["root"]);
        Assert.Contains((string)record["package"], File.ReadAllLines(Path.Combine(Harness.Repository, "002_part", "res", "removal.packages")));
        // The profile id must be a GUID written as 32 hex digits with no separators (format "N").
        Assert.True(Guid.TryParseExact((string)record["profile"], "N", out Guid unused));
        // The manifest field is the SHA-256 hex of candidate-manifest.json as installed.
        Assert.Equal(Harness.Hex(File.ReadAllBytes(Path.Combine(root, "Programs", "Game", "candidate-manifest.json"))), record["manifest"]);
        Assert.Equal(members, ((System.Collections.ArrayList)record["programFiles"]).Cast<string>());
        Assert.Equal("es2r.clean.playtest-readiness.r1", profile["schema"]);
        // install.json and profile.json must carry the same profile id and manifest hash.
        Assert.Equal(record["profile"], profile["profile"]); Assert.Equal(record["manifest"], profile["manifest"]);
        Assert.True(Directory.Exists(Path.Combine(root, "Data", "run")));
        foreach (string member in members) Assert.True(member.EndsWith("/") ? Directory.Exists(Path.Combine(root, "Programs", member)) : File.Exists(Path.Combine(root, "Programs", member)), member);
        string play = Path.Combine(root, "Programs", "Play.exe"); byte[] launcher = File.ReadAllBytes(play);
        string before = File.ReadAllText(Path.Combine(root, "Data", "install.json"));
        // After Play.exe is deleted, repair must restore the same bytes and leave install.json's
        // text exactly as it was.
        File.Delete(play);
        Harness.Result repair = Harness.Windows("repair", root);
        Assert.Contains("Worker exit code: 0", repair.Out);
        Assert.Equal(launcher, File.ReadAllBytes(play));
        Assert.Equal(before, File.ReadAllText(Path.Combine(root, "Data", "install.json")));
    }
}
