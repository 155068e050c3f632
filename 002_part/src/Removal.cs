/*
 * Uninstalls a game installation after proving that the folder, its records and its files belong
 * to it. Setup calls Register to install the helper executable and the per-user Windows uninstall
 * entry, and RecordFolderLink to store a receipt for the folder shortcut. Removal goes through
 * Run. Run first calls Root and Validate, then checks the program members, takes the runtime
 * locks, deletes the listed files and empty folders, removes shortcuts, optionally purges Data,
 * and finally deletes the registry entry and helper. Every file step goes through Ordinary or
 * SingleFile, so reparse points, hard links and redirected paths stop the work instead of being
 * followed.
 */
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class Removal {
    internal const string Label = "EarthSiege II: Resurrection — Original Experience";
    internal const string ToolName = "ES2R-Uninstall.exe";
    internal const string FolderLink = "EarthSiege II Resurrection - Original Experience.lnk";
    private const string RegistryParent =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    private const string Preferences = "Game/EarthSiege2/DATA/PREFS.CFG";
    /// <summary>
    /// Relative program paths read from an embedded resource when the type loads, one per line with
    /// blank lines dropped. Entries use '/' separators, and a trailing '/' marks a directory.
    /// </summary>
    private static readonly string[] Members = ResourceLines("removal.members");
    /// <summary>
    /// Package identifiers accepted in install.json, compared case-sensitively.
    /// </summary>
    private static readonly HashSet<string> Packages = new HashSet<string>(
        ResourceLines("removal.packages"), StringComparer.Ordinal);

    /// <summary>
    /// Property names are lower-case to match the JSON keys that JavaScriptSerializer maps by name.
    /// </summary>
    public sealed class Installed {
        public string schema { get; set; }
        public string root { get; set; }
        public string package { get; set; }
        public string profile { get; set; }
        public string manifest { get; set; }
        public string[] programFiles { get; set; }
    }

    public sealed class Profile {
        public string schema { get; set; }
        public string profile { get; set; }
        public string manifest { get; set; }
    }

    /// <summary>
    /// Splits on both CR and LF with empty entries removed, so CRLF files give no blank lines.
    /// </summary>
    private static string[] ResourceLines(string name) {
        using (StreamReader reader = new StreamReader(
            Assembly.GetExecutingAssembly().GetManifestResourceStream(name))) {
            return reader.ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }

    private static bool Equal(string a, string b) {
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns lower-case hex SHA-256 with no dashes, 64 characters. Install records and receipts
    /// are compared against this form with ordinal string equality.
    /// </summary>
    private static string Digest(Stream stream) {
        using (SHA256 hash = SHA256.Create())
            return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "")
                .ToLowerInvariant();
    }

    internal static string Digest(string file) {
        using (FileStream stream = File.OpenRead(file))
            return Digest(stream);
    }

    /// <summary>
    /// Walks from the drive root down to the path itself and checks each level. It throws on any
    /// reparse point and returns false as soon as a level is missing. For C:\A\B it checks C:\,
    /// then C:\A, then C:\A\B. A true result therefore means the whole chain exists with no
    /// junction or symlink in it.
    /// </summary>
    internal static bool Ordinary(string path) {
        Stack<string> ancestors = new Stack<string>();
        for (string current = path; current != null; current = Path.GetDirectoryName(current))
            ancestors.Push(current);
        while (ancestors.Count > 0) {
            string item = ancestors.Pop();
            try {
                if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("A redirected path was left in place: " + item);
            } catch (FileNotFoundException) {
                return false;
            } catch (DirectoryNotFoundException) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Normalises and restricts the installation root. A trailing separator is trimmed, so
    /// C:\Games\ES2\ becomes C:\Games\ES2.
    /// </summary>
    internal static string Root(string argument) {
        if (String.IsNullOrWhiteSpace(argument) || !Path.IsPathRooted(argument))
            throw new IOException("Select the full local installation path.");
        string full = Path.GetFullPath(argument).TrimEnd(Path.DirectorySeparatorChar);
        string drive = Path.GetPathRoot(full);
        // A three-character root such as C:\ excludes UNC and device paths. The parent check
        // rejects the drive root itself, which after trimming becomes "C:" and fails the length
        // test anyway.
        if (String.IsNullOrEmpty(drive) || drive.Length != 3 ||
            new DriveInfo(drive).DriveType != DriveType.Fixed || Path.GetDirectoryName(full) == null)
            throw new IOException("Select the final installation folder on a local fixed drive.");
        RejectCloud(full); Ordinary(full); return full;
    }

    /// <summary>
    /// Rejects any path with a segment beginning "OneDrive", or one that lies inside a folder named
    /// by the OneDrive environment variables.
    /// </summary>
    internal static void RejectCloud(string path) {
        if (path.Split(Path.DirectorySeparatorChar).Any(
            part => part.StartsWith("OneDrive", StringComparison.OrdinalIgnoreCase)))
            throw new IOException("Setup leaves OneDrive content in place.");
        foreach (string variable in new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" }) {
            string root = Environment.GetEnvironmentVariable(variable);
            if (String.IsNullOrWhiteSpace(root)) continue;
            root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            // Appending the separator before the prefix test keeps C:\Users\x\OneDriveX from
            // matching a root of C:\Users\x\OneDrive.
            if (Equal(path, root) || path.StartsWith(root + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
                throw new IOException("Setup leaves OneDrive content in place.");
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(
        string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(
        SafeFileHandle file, out NativeFileInformation info);

    /// <summary>
    /// Sequential layout matching BY_HANDLE_FILE_INFORMATION. Links is the hard-link count.
    /// </summary>
    private struct NativeFileInformation {
        public uint Attributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME Creation, Access, Write;
        public uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
    }

    /// <summary>
    /// Returns false when the path is missing, and true only for an existing non-directory,
    /// non-reparse file with exactly one hard link. Anything else throws.
    /// </summary>
    private static bool SingleFile(string path) {
        if (!Ordinary(path)) return false;
        // Opens with FILE_READ_ATTRIBUTES, full sharing, OPEN_EXISTING and
        // FILE_FLAG_OPEN_REPARSE_POINT, so the handle describes the entry itself rather than a
        // link target.
        using (SafeFileHandle handle = CreateFileW(path, 0x80, 7, IntPtr.Zero, 3, 0x00200000, IntPtr.Zero)) {
            NativeFileInformation info;
            if (handle.IsInvalid || !GetFileInformationByHandle(handle, out info))
                throw new IOException("An ordinary file could not be verified: " + path);
            // 0x410 is FILE_ATTRIBUTE_DIRECTORY plus FILE_ATTRIBUTE_REPARSE_POINT. A link count
            // above one means the same data is reachable through another name.
            if ((info.Attributes & 0x00000410) != 0 || info.Links != 1)
                throw new IOException("A linked or redirected file was left in place: " + path);
            return true;
        }
    }

    private static Form PurgeConfirmation(string root) {
        Form form = new Form {
            Text = UiText.T("Permanently remove saved data?"),
            Width = 650, Height = 248,
            Font = new Font("Segoe UI", 10.0F),
            StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false,
        };
        Label message = new Label {
            Left = 22, Top = 17, Width = 595, Height = 117,
            Text = UiText.T("Permanently delete all saved games, profiles, settings and other files in:\r\n") +
                Path.Combine(root, "Data") + UiText.T("\r\n\r\nThis cannot be undone."),
        };
        Button cancel = new Button {
            Left = 284, Top = 147, Width = 105, Height = 34,
            Text = UiText.T("No"), DialogResult = DialogResult.No,
        };
        Button confirm = new Button {
            Left = 399, Top = 147, Width = 216, Height = 34,
            Text = UiText.T("Yes, remove saved data"), DialogResult = DialogResult.Yes,
        };
        form.Controls.AddRange(new Control[] { message, cancel, confirm });
        // Enter, Escape and the initial focus all map to No, so only an explicit click on the Yes
        // button confirms the purge.
        form.AcceptButton = cancel; form.CancelButton = cancel; form.ActiveControl = cancel;
        return form;
    }

    internal static bool ConfirmPurge(IWin32Window owner, string root) {
        using (Form form = PurgeConfirmation(root))
            return (owner == null ? form.ShowDialog() : form.ShowDialog(owner)) == DialogResult.Yes;
    }

    /// <summary>
    /// The record must be a single ordinary file no larger than 2 MiB before it is read and
    /// deserialised.
    /// </summary>
    private static T Read<T>(string path) {
        if (!SingleFile(path)) throw new IOException("Required installation record is missing: " + path);
        if (new FileInfo(path).Length > 2 * 1024 * 1024)
            throw new IOException("The installation record is too large.");
        return Json.Deserialize<T>(File.ReadAllText(path));
    }

    /// <summary>
    /// Throws unless install.json and profile.json agree with each other and with this root. The
    /// program list must match Members exactly, in order, and any candidate manifest found must
    /// hash to the recorded value.
    /// </summary>
    internal static void Validate(string root) {
        string record = Path.Combine(root, "Data", "install.json");
        if (!Ordinary(record) || !File.Exists(record))
            throw new IOException("No verified installation record was found. Any incomplete setup files were left in place.");
        Installed install = Read<Installed>(record);
        Guid profile;
        // The profile field must be 32 hex digits (Guid format "N"). programFiles is compared
        // element by element with ordinal case, so a reordered list fails.
        if (install == null || install.schema != "es2r.beta.installed.v1" ||
            !Equal(install.root, root) || !Packages.Contains(install.package) ||
            !Guid.TryParseExact(install.profile, "N", out profile) ||
            String.IsNullOrEmpty(install.manifest) || install.programFiles == null ||
            !Members.SequenceEqual(install.programFiles, StringComparer.Ordinal))
            throw new IOException("This folder does not match a supported installation and its program manifest.");
        Profile user = Read<Profile>(Path.Combine(root, "Data", "user-data", "profile.json"));
        if (user == null || user.schema != "es2r.clean.playtest-readiness.r1" ||
            user.profile != install.profile || user.manifest != install.manifest)
            throw new IOException("The profile binding differs from the installation record.");
        // Both the active and the retired program folders are checked. A missing manifest is
        // skipped, because SingleFile returns false for it.
        foreach (string name in new[] { "Programs", ".removed-programs" }) {
            string manifest = Path.Combine(root, name, "Game", "candidate-manifest.json");
            if (SingleFile(manifest) && Digest(manifest) != install.manifest)
                throw new IOException("The installed candidate manifest differs from the installation record.");
        }
    }

    /// <summary>
    /// Hashes the upper-cased root, so C:\Games\ES2 and c:\games\es2 give the same key. This
    /// matches the case-insensitive root comparisons elsewhere.
    /// </summary>
    internal static string RootKey(string root) {
        using (MemoryStream stream = new MemoryStream(
            Encoding.UTF8.GetBytes(root.ToUpperInvariant())))
            return Digest(stream);
    }

    /// <summary>
    /// One lock file per root in the temp folder. FileShare.None makes a second open for the same
    /// root fail while this stream is held, and DeleteOnClose removes the file when it is disposed.
    /// </summary>
    internal static FileStream SetupLock(string root) {
        string path = Path.Combine(Path.GetTempPath(),
            "ES2R-Setup-" + RootKey(root).ToUpperInvariant() + ".lock");
        Ordinary(path);
        return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite,
            FileShare.None, 1, FileOptions.DeleteOnClose);
    }

    /// <summary>
    /// The open allows sharing so it succeeds alongside the game. Only the one-byte range lock
    /// decides whether another process still holds it.
    /// </summary>
    private static FileStream RuntimeLock(string path) {
        SingleFile(path);
        FileStream stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite,
            FileShare.ReadWrite);
        try {
            stream.Lock(0, 1);
            return stream;
        } catch {
            stream.Dispose();
            throw new IOException("Close the game and its launcher before uninstalling.");
        }
    }

    internal static string Quote(string path) {
        return "\"" + path + "\"";
    }

    private static string KeyName(string root) {
        return "ES2R-Original-" + RootKey(root);
    }

    private static string Command(string root) {
        return Quote(Path.Combine(root, ToolName));
    }

    /// <summary>
    /// An entry counts as ours only when location, uninstall command and display name all match,
    /// compared case-insensitively.
    /// </summary>
    private static void VerifyEntry(RegistryKey key, string root) {
        if (!Equal(key.GetValue("InstallLocation") as string, root) ||
            !Equal(key.GetValue("UninstallString") as string, Command(root)) ||
            !Equal(key.GetValue("DisplayName") as string, Label))
            throw new IOException("An unrelated Windows uninstall entry was left in place.");
    }

    /// <summary>
    /// Copies the embedded uninstaller into the root, or accepts an existing copy only if its
    /// digest matches. It then writes the HKCU uninstall entry, refusing to overwrite an entry that
    /// points elsewhere.
    /// </summary>
    internal static void Register(string root, Action<string> log) {
        root = Root(root);
        Validate(root);
        string helper = Path.Combine(root, ToolName);
        using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream("removal.exe")) {
            string expected = Digest(source);
            // Digest read the stream to the end, so it must be rewound before copying.
            source.Position = 0;
            if (Ordinary(helper)) {
                if (Digest(helper) != expected)
                    throw new IOException("An unrelated maintenance file was left in place: " + helper);
            } else {
                // CreateNew fails rather than overwriting if a file appeared after the Ordinary
                // check.
                using (FileStream output = File.Open(helper, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None))
                    source.CopyTo(output);
                if (Digest(helper) != expected)
                    throw new IOException("The installed uninstaller did not verify.");
            }
        }
        string keyPath = RegistryParent + "\\" + KeyName(root);
        using (RegistryKey existing = Registry.CurrentUser.OpenSubKey(keyPath))
            if (existing != null) VerifyEntry(existing, root);
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyPath)) {
            key.SetValue("DisplayName", Label);
            key.SetValue("DisplayVersion", "1.0");
            key.SetValue("Publisher", "EarthSiege II: Resurrection");
            key.SetValue("InstallLocation", root);
            key.SetValue("UninstallString", Command(root));
            key.SetValue("QuietUninstallString", Command(root) + " --quiet");
            key.SetValue("DisplayIcon", Path.Combine(root, "Programs", "Play.exe"));
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // Rereads the written values to confirm the key now passes the same check Run applies
            // before deleting it.
            VerifyEntry(key, root);
        }
        log("UNINSTALL_REGISTERED HKCU\\" + keyPath);
    }

    /// <summary>
    /// Stores the shortcut's digest as an ownership receipt. It writes to a uniquely named temp
    /// file first and then replaces or moves it, so the receipt is never seen half-written. Nothing
    /// is recorded when no shortcut exists.
    /// </summary>
    internal static void RecordFolderLink(string root) {
        string link = Path.Combine(root, FolderLink);
        string receipt = Path.Combine(root, "Data", "setup-folder-shortcut.sha256");
        if (!Ordinary(link)) return;
        string temp = Path.Combine(root, "Data", ".shortcut-receipt-" + Guid.NewGuid().ToString("N"));
        using (StreamWriter writer = new StreamWriter(File.Open(
            temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)))
            writer.Write(Digest(link));
        if (Ordinary(receipt)) File.Replace(temp, receipt, null); else File.Move(temp, receipt);
    }

    private static void RemoveLinks(string root, Action<string> log) {
        string folderLink = Path.Combine(root, FolderLink);
        string receipt = Path.Combine(root, "Data", "setup-folder-shortcut.sha256");
        if (SingleFile(folderLink)) {
            // The folder shortcut is deleted only when the receipt matches its current content, so
            // a shortcut edited or created by someone else stays.
            if (SingleFile(receipt) && File.ReadAllText(receipt) == Digest(folderLink))
                File.Delete(folderLink);
            else log("WARNING: An installation-folder shortcut without a verified ownership receipt was left in place.");
        }
        // Calls DesktopShortcut.Apply once for the desktop and once for the Start menu. Failures
        // are logged as warnings rather than thrown.
        foreach (bool startMenu in new[] { false, true }) {
            DesktopShortcut.Outcome outcome = DesktopShortcut.Apply(root, "uninstall", null,
                null, startMenu);
            log((startMenu ? "START_MENU_SHORTCUT " : "DESKTOP_SHORTCUT ") + Removal.Json.Serialize(outcome));
            if (outcome.error != null) log("WARNING: " + outcome.error);
        }
    }

    /// <summary>
    /// Game/A/ becomes folder\Game\A: the trailing slash is trimmed and '/' becomes the platform
    /// separator.
    /// </summary>
    private static string MemberPath(string folder, string member) {
        return Path.Combine(folder, member.TrimEnd('/').Replace('/', Path.DirectorySeparatorChar));
    }

    private sealed class DataPlan {
        public readonly List<string> Files = new List<string>();
        public readonly List<string> Directories = new List<string>();
    }

    /// <summary>
    /// Walks the tree depth-first with an explicit stack. Each directory is added before its
    /// children, so deleting in descending path length removes children first. Every entry must
    /// resolve inside Data, sit directly under the directory being listed, appear once and contain
    /// no reparse point. Every file must be a single-link, writable file.
    /// </summary>
    private static DataPlan InspectData(string data) {
        if (!Ordinary(data) || !Directory.Exists(data))
            throw new IOException("Saved data directory is missing.");
        DataPlan plan = new DataPlan();
        Stack<string> pending = new Stack<string>();
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string boundary = data + Path.DirectorySeparatorChar;
        pending.Push(data);
        while (pending.Count > 0) {
            string directory = pending.Pop();
            if (!Ordinary(directory) || !Directory.Exists(directory))
                throw new IOException("Saved data changed while checking paths: " + directory);
            plan.Directories.Add(directory);
            foreach (string entry in Directory.EnumerateFileSystemEntries(directory)) {
                string full = Path.GetFullPath(entry);
                if (!full.StartsWith(boundary, StringComparison.OrdinalIgnoreCase) ||
                    !Equal(Path.GetDirectoryName(full), directory) || !seen.Add(full) ||
                    !Ordinary(full))
                    throw new IOException("A saved data path could not be verified: " + entry);
                FileAttributes attributes = File.GetAttributes(full);
                if ((attributes & FileAttributes.Directory) != 0) {
                    pending.Push(full);
                } else {
                    if (!SingleFile(full) || (attributes & FileAttributes.ReadOnly) != 0)
                        throw new IOException("A linked or read-only saved data file was left in place: " + full);
                    plan.Files.Add(full);
                }
            }
        }
        return plan;
    }

    private static void DeleteFile(string path) {
        if (SingleFile(path)) File.Delete(path);
    }

    /// <summary>
    /// GetFullPath collapses any ".." in a member, so the prefix test catches entries that would
    /// escape the folder. Existing items must match their listed type; missing ones are allowed.
    /// </summary>
    private static void CheckOwnedMembers(string folder) {
        foreach (string member in Members) {
            string path = Path.GetFullPath(MemberPath(folder, member));
            if (!path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new IOException("The recorded program member falls outside the installation.");
            bool directory = member.EndsWith("/", StringComparison.Ordinal);
            if (Ordinary(path) && (Directory.Exists(path) != directory ||
                (!directory && !SingleFile(path))))
                throw new IOException("A recorded item has the wrong type: " + path);
        }
    }

    /// <summary>
    /// Order matters throughout. Every check that can refuse runs before the first deletion, the
    /// locks are held while files go, and the lock and record files are deleted only after the
    /// locks are released.
    /// </summary>
    internal static void Run(string root, string helperHash, Action<string> log,
        Action checkCancel, bool purgeData = false) {
        root = Root(root);
        string data = Path.Combine(root, "Data");
        Validate(root);
        // This early inspection only checks. It makes an unverifiable Data tree stop the run
        // before anything changes.
        if (purgeData) InspectData(data);
        string active = Path.Combine(root, "Programs");
        string retired = Path.Combine(root, ".removed-programs");
        // Ordinary returns true only for existing paths, so this fires when both folders exist.
        if (Ordinary(active) && Ordinary(retired))
            throw new IOException("Both active and previously retired program folders exist. No files were removed.");
        // A retired folder takes precedence. With neither present, folder is Programs and the
        // member loops simply find nothing.
        string folder = Directory.Exists(retired) ? retired : active;
        if (Ordinary(folder) && !Directory.Exists(folder))
            throw new IOException("The program folder is not a directory.");
        CheckOwnedMembers(folder);
        string helper = Path.Combine(root, ToolName);
        string current = SingleFile(helper) ? Digest(helper) : null;
        // The helper is deleted at the end only if its digest now equals the hash the caller
        // passed.
        bool ownHelper = current != null && current == helperHash;
        if (current != null && !ownHelper)
            log("WARNING: An unrecognized maintenance executable was left in place.");
        string keyPath = RegistryParent + "\\" + KeyName(root);
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyPath))
            if (key != null) VerifyEntry(key, root);
        string launcherLock = Path.Combine(data, "run", "launcher.lock");
        string ownerLock = Path.Combine(data, "run", "owner.lock");
        string installRecord = Path.Combine(data, "install.json");
        string profileRecord = Path.Combine(data, "user-data", "profile.json");
        // These files are kept until the locks are released. The locks are open streams on two of
        // them, and keeping the records lets Validate pass on a rerun after a failure.
        HashSet<string> last = new HashSet<string>(new[] {
            launcherLock, ownerLock, profileRecord, installRecord
        }, StringComparer.OrdinalIgnoreCase);
        SingleFile(launcherLock); SingleFile(ownerLock);
        // Throws if the game or launcher holds either lock. The second lock is tried only after
        // the first succeeds.
        using (FileStream first = RuntimeLock(launcherLock))
        using (FileStream second = RuntimeLock(ownerLock)) {
            // Inspects Data again under the locks; this plan is the one used for deletion.
            DataPlan purgePlan = purgeData ? InspectData(data) : null;
            // Last cancellation point. After this, files start to be removed.
            checkCancel();
            string prefs = MemberPath(folder, Preferences);
            // When saved data is kept, the native preferences file is copied into Data. It must be
            // exactly 54 bytes, byte 6 no greater than 1 and byte 7 no greater than 2, or removal
            // stops before any program file is deleted.
            if (!purgeData && SingleFile(prefs)) {
                byte[] bytes = File.ReadAllBytes(prefs);
                if (bytes.Length != 54 || bytes[6] > 1 || bytes[7] > 2)
                    throw new IOException("The native preferences could not be verified. No program files were removed.");
                string native = Path.Combine(data, "native-preferences.cfg");
                bool replace = SingleFile(native);
                string temp = Path.Combine(data, ".native-preferences-" + Guid.NewGuid().ToString("N"));
                using (FileStream output = File.Open(temp, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None)) output.Write(bytes, 0, bytes.Length);
                if (replace) File.Replace(temp, native, null); else File.Move(temp, native);
            }
            int removed = 0;
            // OrderBy is stable: Play.exe sorts to key 0 and is deleted first, and the other files
            // keep their listed order.
            foreach (string member in Members.Where(m => !m.EndsWith("/")).OrderBy(m => m == "Play.exe" ? 0 : 1)) {
                string path = MemberPath(folder, member);
                if (SingleFile(path)) { File.Delete(path); removed++; }
            }
            // Longer paths are nested deeper, so emptied subfolders go before their parents.
            // RemoveEmpty leaves any folder that still has content.
            foreach (string member in Members.Where(m => m.EndsWith("/")).OrderByDescending(m => m.Length))
                RemoveEmpty(MemberPath(folder, member));
            RemoveEmpty(folder);
            if (Directory.Exists(folder)) log("WARNING: Unlisted files were left in " + folder);
            log("Owned program files removed: " + removed.ToString(CultureInfo.InvariantCulture));
            // A shortcut failure is logged, so the program removal still counts as done.
            try { RemoveLinks(root, log); }
            catch (Exception ex) { log("WARNING: A shortcut was left in place. " + ex.Message); }
            if (purgeData)
                foreach (string file in purgePlan.Files.Where(file => !last.Contains(file)))
                    DeleteFile(file);
        }
        // Outside the locks, Data is inspected once more. Any file other than the four held back
        // means new data appeared, and the run stops with that data intact.
        if (purgeData) {
            DataPlan finalData = InspectData(data);
            if (finalData.Files.Any(file => !last.Contains(file)))
                throw new IOException("Saved data changed while uninstalling. Unlisted files were left in place.");
            foreach (string file in new[] { launcherLock, ownerLock, profileRecord, installRecord })
                DeleteFile(file);
            // Directories come from the walk in parent-first order, so sorting by length
            // descending empties children before parents.
            foreach (string directory in finalData.Directories.OrderByDescending(name => name.Length))
                RemoveEmpty(directory);
            if (Directory.Exists(data))
                throw new IOException("Saved data changed while uninstalling. The Data folder was left in place.");
        }
        // The entry is checked again just before deletion. A key that belongs to another root is
        // never deleted; VerifyEntry throws instead.
        using (RegistryKey parent = Registry.CurrentUser.OpenSubKey(RegistryParent, true))
            if (parent != null) {
                bool exists;
                using (RegistryKey key = parent.OpenSubKey(KeyName(root))) {
                    exists = key != null; if (exists) VerifyEntry(key, root);
                }
                if (exists) parent.DeleteSubKey(KeyName(root));
            }
        // Comparing against the digest taken at the start means a helper replaced during the run
        // is left.
        if (ownHelper && SingleFile(helper) && Digest(helper) == current) File.Delete(helper);
        if (purgeData) {
            try { RemoveEmpty(root); }
            catch (IOException ex) when ((ex.HResult & 0xFFFF) == 32) {
                if (!Directory.Exists(root) || Directory.EnumerateFileSystemEntries(root).Any()) throw;
                log("Windows is still using the empty installation folder.");
            }
            log("SUCCESS uninstall | Program and saved data removed from " + root);
        } else log("SUCCESS uninstall | Saved games, profiles and preferences retained in " + data);
    }

    /// <summary>
    /// Deletes only an existing, link-free, empty directory. It does nothing when the directory is
    /// missing or still has content.
    /// </summary>
    private static void RemoveEmpty(string path) {
        if (Ordinary(path) && Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any())
            Directory.Delete(path, false);
    }

    /// <summary>
    /// SHA-256 of the embedded uninstaller. It is the same digest Register checks the copied helper
    /// against.
    /// </summary>
    internal static string EmbeddedHelperHash() {
        using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream("removal.exe")) {
            return Digest(source);
        }
    }
}
