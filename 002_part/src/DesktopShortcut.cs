using System;
using System.IO;
using System.Reflection;
using System.Web.Script.Serialization;

/// <summary>
/// The optional Desktop and Start Menu links. They point where the installation-folder link does,
/// and a sha256 receipt in Data marks the ones setup wrote, so that uninstall removes only those.
/// Shortcut problems are warnings only: Apply never throws.
/// </summary>
internal static class DesktopShortcut {
    public sealed class Outcome {
        public string operation, location, path, action = "none";
        public bool? selected;
        public bool shortcutVerified;
        public string error;
        /// <summary>
        /// The full exception for the log. It is kept out of the JSON, which cannot serialise it.
        /// </summary>
        [ScriptIgnore] public Exception Failure;
    }

    public static Outcome Apply(string root, string operation, bool? selected, Func<string> resolveDesktop, bool startMenu = false) {
        Outcome outcome = new Outcome { operation = operation, selected = selected, location = startMenu ? "startMenu" : "desktop" };
        string label = startMenu ? "Start Menu" : "Desktop";
        try {
            string receipt = Path.Combine(root, "Data", startMenu ? "setup-start-menu-shortcut.sha256" : "setup-desktop-shortcut.sha256");
            bool recorded = Removal.Ordinary(receipt) && File.Exists(receipt);
            if (operation == "install") {
                // An unchecked box drops an earlier choice. A checked one is recorded as "" before
                // anything can fail, so that repair can still restore it.
                if (selected != true) { if (recorded) File.Delete(receipt); return outcome; }
                Record(root, receipt, "");
            } else if (!recorded) return outcome;
            string folder = startMenu ? Environment.GetFolderPath(Environment.SpecialFolder.Programs)
                : resolveDesktop != null ? resolveDesktop() : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (string.IsNullOrEmpty(folder) || !Path.IsPathRooted(folder)) throw new IOException("The " + label + " folder was not found.");
            outcome.path = Path.Combine(folder, Removal.FolderLink);
            bool exists = Removal.Ordinary(outcome.path);
            if (operation == "uninstall") {
                // Only a link whose hash equals the receipt was written by setup. Anything else
                // stays where it is.
                if (exists && File.ReadAllText(receipt) != Removal.Digest(outcome.path))
                    throw new IOException("A " + label + " shortcut without a verified ownership receipt was left in place.");
                if (exists) { File.Delete(outcome.path); outcome.action = "removed"; }
                File.Delete(receipt); return outcome;
            }
            if (operation != "install" && operation != "repair") throw new ArgumentException("Unrecognised shortcut operation.");
            Link(outcome.path, root, !exists);
            outcome.shortcutVerified = true; outcome.action = exists ? "verified" : "created";
            if (!exists) Record(root, receipt, Removal.Digest(outcome.path));
        } catch (Exception error) { outcome.Failure = error; outcome.error = error.Message; }
        return outcome;
    }

    private static void Record(string root, string receipt, string text) {
        // Written to a unique temporary file, then moved or replaced, as RecordFolderLink does.
        string temp = Path.Combine(root, "Data", ".shortcut-receipt-" + Guid.NewGuid().ToString("N"));
        using (StreamWriter writer = new StreamWriter(File.Open(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)))
            writer.Write(text);
        if (Removal.Ordinary(receipt)) File.Replace(temp, receipt, null); else File.Move(temp, receipt);
    }

    private static object Property(object obj, string name, BindingFlags flags, params object[] value) { return obj.GetType().InvokeMember(name, flags, null, obj, value); }

    private static void Link(string link, string root, bool create) {
        // The same link as the installation-folder shortcut. An existing link is only read back.
        string directory = Path.Combine(root, "Programs"), target = Path.Combine(directory, "Play.exe");
        object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
        object shortcut = Property(shell, "CreateShortcut", BindingFlags.InvokeMethod, link);
        if (create) {
            if (!File.Exists(target)) throw new IOException("The installed launcher was not found.");
            Property(shortcut, "TargetPath", BindingFlags.SetProperty, target);
            Property(shortcut, "WorkingDirectory", BindingFlags.SetProperty, directory);
            Property(shortcut, "Description", BindingFlags.SetProperty, Removal.Label);
            Property(shortcut, "Save", BindingFlags.InvokeMethod);
            shortcut = Property(shell, "CreateShortcut", BindingFlags.InvokeMethod, link);
        }
        if (!string.Equals((string)Property(shortcut, "TargetPath", BindingFlags.GetProperty), target, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals((string)Property(shortcut, "WorkingDirectory", BindingFlags.GetProperty), directory, StringComparison.OrdinalIgnoreCase) ||
            !string.IsNullOrEmpty((string)Property(shortcut, "Arguments", BindingFlags.GetProperty)) || !File.Exists(link))
            throw new IOException("The shortcut is missing or points to another program.");
    }
}
