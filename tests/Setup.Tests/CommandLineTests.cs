using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public class CommandLineTests {
    private static string Hex(byte[] bytes) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }

    [Fact]
    public void ShowLicenseWritesTheAgreementThenItsToken() {
        foreach (string lang in new[] { "fr", "en" }) {
            Harness.Result shown = Harness.Setup("--show-license", lang);
            Assert.Equal(0, shown.Code);
            string[] lines = shown.Out.TrimEnd('\n').Split('\n');
            byte[] agreement = Encoding.UTF8.GetBytes(string.Join("\n", lines.Take(lines.Length - 1)) + "\n");
            Assert.StartsWith("# ", lines[0]);
            Assert.Equal(lang + ":" + Hex(agreement), lines.Last());
        }
        Harness.Result unknown = Harness.Setup("--show-license", "de");
        Assert.Equal(2, unknown.Code); Assert.Equal("", unknown.Out);
    }

    [Fact]
    public void ExportsWriteNewCopiesAndRefuseExistingOrRelativePaths() {
        string folder = Harness.Folder(), copy = Path.Combine(folder, "EULA.en.md"), french = Path.Combine(folder, "EULA.fr.md"), terms = Path.Combine(folder, "terms.rtf");
        Harness.Result exported = Harness.Setup("--export-license", "en", copy);
        Assert.Equal(0, exported.Code);
        Assert.Equal("en:" + Hex(File.ReadAllBytes(copy)), exported.Out.Trim());
        Assert.Equal(0, Harness.Setup("--export-french-license", french).Code);
        Assert.Contains("Ce que vous pouvez faire", File.ReadAllText(french));
        Assert.Equal(0, Harness.Setup("--export-microsoft-terms", "fr", terms).Code);
        Assert.StartsWith("{\\rtf1", File.ReadAllText(terms));
        byte[] before = File.ReadAllBytes(copy);
        Assert.Equal(2, Harness.Setup("--export-license", "fr", copy).Code);
        Assert.Equal(before, File.ReadAllBytes(copy));
        Assert.Equal(2, Harness.Setup("--export-license", "en", "EULA.md").Code);
        Assert.False(File.Exists(Path.Combine(Harness.Output, "EULA.md")));
        Assert.Equal(2, Harness.Setup("--export-microsoft-terms", "de", Path.Combine(folder, "de.rtf")).Code);
        Assert.False(File.Exists(Path.Combine(folder, "de.rtf")));
    }

    [Fact]
    public void InstallWithoutTheFrenchTokenIsRefusedBeforeExtracting() {
        string folder = Harness.Folder(), english = Harness.Setup("--show-license", "en").Out.TrimEnd('\n').Split('\n').Last();
        foreach (string[] args in new[] { new[] { "install", Path.Combine(folder, "game"), Path.Combine(folder, "game.iso"), "auto" },
            new[] { "install", Path.Combine(folder, "game"), Path.Combine(folder, "game.iso"), "auto", "--accept-license", english } }) {
            Harness.Result refused = Harness.Setup(args);
            Assert.Equal(2, refused.Code);
            Assert.Contains("--accept-license fr:<sha256>", refused.Out);
            Assert.DoesNotContain("STEP", refused.Out);
        }
    }
}
