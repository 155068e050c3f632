/*
 * Drives the Setup wizard's own form in this process through Wizard, which clicks buttons by their
 * text and reads the heading, status line and private result field. The first test switches the
 * language back and forth and then exits. The second checks the agreement page's formatting, saves
 * a copy, opens both linked documents, and checks that Continue waits for consent before it leads
 * on. Leaving without installing, by Exit or by Decline, is expected to set result 3 and dispose
 * the form.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class AgreementTests {
    [Fact]
    public void LanguagePageLeadsToWelcomeInThatLanguageAndExitEndsWith3() {
        using (Wizard wizard = new Wizard()) {
            Assert.NotNull(wizard.Button("Français"));
            wizard.Click("Français");
            Assert.Equal("Bienvenue", wizard.Heading);
            // This button returns from the welcome page to the language choice, so the next click
            // picks English.
            wizard.Click("Langue / Language");
            wizard.Click("English");
            Assert.Equal("Welcome", wizard.Heading);
            wizard.Click("Exit");
            Assert.True(wizard.Form.IsDisposed);
            Assert.Equal(3, wizard.Result);
        }
    }

    [Fact]
    public void LicensePageShowsTheAgreementWithBoldHeadingsAndContinueLeadsToTheSource() {
        using (Wizard wizard = new Wizard()) {
            wizard.Click("English"); wizard.Click("Install");
            Assert.Equal("License Agreement", wizard.Heading);
            RichTextBox box = wizard.Find<RichTextBox>(b => true);
            string first = box.Lines[0];
            Assert.Equal("EarthSiege II: Resurrection — Original Experience", first);
            // Selecting a range and reading SelectionFont checks formatting, not just text. The
            // first line (the heading) is bold, and the body text starting at "This is" is not.
            box.Select(0, first.Length); Assert.True(box.SelectionFont.Bold);
            box.Select(box.Text.IndexOf("This is"), 4); Assert.False(box.SelectionFont.Bold);
            string copy = Path.Combine(Harness.Folder(), "EULA.en.md");
            // Modal clicks the button while a timer passes the save dialog to SaveAs. The saved
            // file's SHA-256 must equal the one in the English consent token, so the copy holds
            // exactly the agreement's bytes.
            Wizard.Modal(() => wizard.Click("Save agreement…"), dialog => Wizard.SaveAs(dialog, copy));
            Assert.Equal("Agreement copy saved.", wizard.Status);
            Assert.Equal(Harness.Token("en"), "en:" + Harness.Hex(File.ReadAllBytes(copy)));
            File.WriteAllText(copy, "mine");
            // An existing file is refused with a message, and left as it was.
            Wizard.Modal(() => wizard.Click("Save agreement…"), dialog => Wizard.SaveAs(dialog, copy), message => message.Close());
            Assert.Equal("mine", File.ReadAllText(copy));
            // Each link opens a preview window. The handler checks its text and then closes it, so
            // that Modal's click can return.
            Wizard.Modal(() => Wizard.Follow(wizard.Find<LinkLabel>(l => l.Name == "alternative-agreement")), preview => { Assert.Contains("Ce que vous pouvez faire", Wizard.All(preview).OfType<RichTextBox>().Single().Text); preview.Close(); });
            Wizard.Modal(() => Wizard.Follow(wizard.Find<LinkLabel>(l => l.Name == "microsoft-terms")), terms => { Assert.Contains("Runtime components", Wizard.All(terms).OfType<RichTextBox>().Single().Text); terms.Close(); });
            Button onward = wizard.Button("Continue");
            // Continue stays disabled until the agreement-accept box is checked.
            Assert.False(onward.Enabled);
            wizard.Find<CheckBox>(c => c.Name == "agreement-accept").Checked = true;
            Assert.True(onward.Enabled);
            wizard.Click("Continue");
            Assert.Equal("Game Source", wizard.Heading);
            // Back returns to the agreement page, where Decline ends the wizard.
            wizard.Click("Back");
            wizard.Click("Decline");
            Assert.True(wizard.Form.IsDisposed);
            Assert.Equal(3, wizard.Result);
        }
    }
}
